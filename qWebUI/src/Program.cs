using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
// Controllers serialize JSON with Newtonsoft instead of System.Text.Json.
builder.Services.AddMvc().AddNewtonsoftJson(options =>
{
});
builder.Services.AddSingleton<WeatherForecastService>();
builder.Services.AddSingleton<qWebUI.LoggerMod>();
builder.Services.AddScoped<HttpClient>();
builder.Services.AddMudServices();

var app = builder.Build();
ConfigurationManager configuration = builder.Configuration;

// Configure the HTTP request pipeline.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
    // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
    app.UseHsts();
}

// If this is the first timer, dont use https
bool useHttpsRedirection = configuration.GetValue<bool>("AppSettings:FirstTimer") == false;
if (useHttpsRedirection == true)
{
    app.UseHttpsRedirection();
}
app.UseStaticFiles();

app.UseRouting();

app.MapBlazorHub();
// Pages that match no other endpoint are served by /_Host, where the Blazor app then routes them.
app.MapFallbackToPage("/_Host");

app.UseEndpoints(endpoints =>
{
    endpoints.MapControllers();
});

ConfigurationManager cm = builder.Configuration;
string environmentName = "Production";
var env = builder.Environment;
if (env != null)
{
    if (env.IsDevelopment())
    {
        environmentName = env.EnvironmentName; //Provide Environment Name
    }
}

// The file name is "Production" unless the environment is Development. It is added after Build, so
// configuration already read during startup doesn't see it.
cm.AddJsonFile($"appsettings.{environmentName}.json", optional: true, reloadOnChange: true);

app.Run();

/// <summary>
/// Registered at start-up; no page uses it.
/// </summary>
class WeatherForecastService
{
}
