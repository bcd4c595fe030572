/*
 * Hosts web UI components for tests in a bUnit context with MudBlazor services, a logger and an
 * HttpClient registered. The popover and dialog providers are rendered at construction, so
 * components rendered afterwards can open popovers and dialogs; dialog markup then appears in
 * Dialogs rather than in the component. Static helpers reach private instance members by
 * reflection and write preference files into a shared application data folder.
 */
using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace system_test
{
    /// <summary>
    /// Renders the web UI's components as its host page does, with MudBlazor's providers.
    /// </summary>
    public class WebUI : IDisposable
    {
        public readonly BunitContext Context = new BunitContext();
        public readonly IRenderedComponent<MudPopoverProvider> Popovers;
        public readonly IRenderedComponent<MudDialogProvider> Dialogs;
        static readonly string PreferenceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorrarelFlow");

        public WebUI()
        {
            // Loose mode makes JS interop calls that no test has set up return defaults instead of
            // throwing.
            Context.JSInterop.Mode = JSRuntimeMode.Loose;
            Context.Services.AddMudServices();
            Context.Services.AddSingleton<qWebUI.LoggerMod>();
            Context.Services.AddScoped<HttpClient>();
            Popovers = Context.Render<MudPopoverProvider>();
            Dialogs = Context.Render<MudDialogProvider>();
        }

        public static void SetPreference(string key, string value)
        {
            Directory.CreateDirectory(PreferenceFolder);
            File.WriteAllText(Path.Combine(PreferenceFolder, key + ".txt"), value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Only non-public instance methods are looked up. A returned Task is waited on, so
            // async handlers have finished before the caller asserts.
            object result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            (result as Task)?.Wait();
            return result;
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public void Dispose()
        {
            // Disposal is asynchronous and is blocked on here, so the renderer is gone before the
            // next test starts.
            Context.DisposeAsync().AsTask().Wait();
        }
    }
}
