// Stand-in for the Jellyfin server, which can't be had here: it does the host's part for this
// plugin and no more. Usage: JellyfinHost DATA_FOLDER [--injector] [--uninstall] [--urls URL]
using JellySpeed;
using JellyfinHost;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.FileProviders;

var flags = new[] { "--injector", "--uninstall" };
if (args.Contains("--injector"))
{
    InjectorLoader.Load(collectible: false);
}

var builder = WebApplication.CreateBuilder(args.Skip(1).Except(flags).ToArray());
if (builder.Configuration["urls"] == null)
{
    builder.WebHost.UseUrls("http://127.0.0.1:8096");
}

var paths = new HostPaths(Path.GetFullPath(args[0]));
builder.Services.AddSingleton<IApplicationPaths>(paths);
builder.Services.AddSingleton<IXmlSerializer, HostXmlSerializer>();
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
var app = builder.Build();

// The server constructs each plugin through its service container at start.
var plugin = ActivatorUtilities.CreateInstance<Plugin>(app.Services);
if (args.Contains("--uninstall"))
{
    plugin.OnUninstalling();
    return;
}

app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(paths.WebPath), RequestPath = "/web" });
app.MapControllers();
app.Run();
