/*
 * Builds the app's root render tree: a Router that looks up routable components in this assembly
 * and renders a match through RouteView with MainLayout as the default layout. An unmatched
 * address gets the page title "Not found" and an alert paragraph inside MainLayout. The integer
 * passed to each builder call is a fixed sequence number that the renderer uses to diff frames, so
 * each one must stay unique and unchanged within this method.
 */
using qWebUI.Shared;
using System.Reflection.Metadata;

namespace qWebUI
{
    public class App : Microsoft.AspNetCore.Components.ComponentBase
{
	protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
		// Route discovery scans only this assembly, so pages in any other assembly are never
		// matched.
		__builder.AddAttribute(1, "AppAssembly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(qWebUI.App).Assembly));
		// Runs once per matched address, receiving the route's component type and parameters in
		// routeData.
		__builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
{
	__builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(3);
	__builder2.AddAttribute(4, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(routeData));
	__builder2.AddAttribute(5, "DefaultLayout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::qWebUI.Shared.MainLayout)));
	__builder2.CloseComponent();
}
)));
		// NotFound fills both the page title and the layout body, so the browser tab also reads
		// "Not found".
		__builder.AddAttribute(6, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
			__builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(7);
			__builder2.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
				__builder3.AddContent(9, "Not found");
			}
			));
			__builder2.CloseComponent();
			// Whitespace markup between the title and the layout view; it renders as text only.
			__builder2.AddMarkupContent(10, "\r\n        ");
			__builder2.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(11);
			__builder2.AddAttribute(12, "Layout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::qWebUI.Shared.MainLayout)));
			__builder2.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
				__builder3.AddMarkupContent(14, "<p role=\"alert\">Sorry, there\'s nothing at this address.</p>");
			}
			));
			__builder2.CloseComponent();
		}
		));
		__builder.CloseComponent();
	}
}
}
