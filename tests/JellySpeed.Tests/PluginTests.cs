/*
 * Tests drive the plugin against a temporary data folder and check the files and registrations it
 * leaves. Each test builds the plugin directly through Start, as the server would at start, and
 * construction alone is expected to patch web/index.html, or to register a loader script when the
 * injector is loaded. OnUninstalling is then expected to undo either change, and the asset
 * controller is checked on its own.
 */
using System.Text.RegularExpressions;
using JellySpeed.Api;
using JellyfinHost;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

// The injector stand-in, once loaded, is seen by every test that runs beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellySpeed.Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    private string IndexPath => Path.Combine(_root, "web", "index.html");

    public void Dispose() => Directory.Delete(_root, true);

    // Constructs the plugin as the server does at start.
    private Plugin Start(HostPaths? paths = null)
        => new(paths ?? new HostPaths(_root), new HostXmlSerializer(), NullLogger<Plugin>.Instance);

    private void WriteIndex(string html)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
        File.WriteAllText(IndexPath, html);
    }

    [Fact]
    public void StartPatchesIndexHtmlOnceAndDropsCompressedCopies()
    {
        WriteIndex("<html><body>\n</body></html>");
        // Empty compressed copies are enough, since the test only checks that starting removes
        // them.
        File.WriteAllText(IndexPath + ".gz", "");
        File.WriteAllText(IndexPath + ".br", "");

        // Starting twice shows the patch is applied once; Assert.Single fails if the second start
        // adds another tag.
        Start();
        Start();

        var html = File.ReadAllText(IndexPath);
        Assert.Single(Regex.Matches(html, "<script plugin=\"JellySpeed\" src=\"/JellySpeed/jellyspeed.js\" defer></script>\n</body>"));
        Assert.False(File.Exists(IndexPath + ".gz") || File.Exists(IndexPath + ".br"));
    }

    [Fact]
    public void StartWritesNothingWithoutWebPathOrIndexHtml()
    {
        // Neither an empty WebPath nor a missing index.html may create anything, not even the web
        // folder.
        Start(new HostPaths(_root) { WebPath = "" });
        Start();

        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void StartRegistersLoaderWithInjectorAndUninstallDropsIt()
    {
        WriteIndex("<html><body></body></html>");
        // Collectible so the finally block can unload it; loading it before Start lets the plugin
        // find the injector.
        var injector = InjectorLoader.Load(collectible: true);
        try
        {
            var plugin = Start();

            // Reflection reads the Scripts dictionary of the copy loaded in this context, which
            // holds what the plugin registered.
            var scripts = (Dictionary<string, JObject>)injector.LoadFromAssemblyName(new("Jellyfin.Plugin.JavaScriptInjector"))
                .GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface")!.GetField("Scripts")!.GetValue(null)!;
            var (id, script) = Assert.Single(scripts);
            Assert.Equal(plugin.Id + "-loader", id);
            Assert.Contains("s.src='/JellySpeed/jellyspeed.js'", (string?)script["script"]);
            // With the injector present, index.html must stay untouched.
            Assert.Equal("<html><body></body></html>", File.ReadAllText(IndexPath));

            plugin.OnUninstalling();
            Assert.Empty(scripts);
        }
        finally
        {
            injector.Unload();
        }
    }

    [Fact]
    public void UninstallTakesTheTagOutOfAOneLineIndexHtml()
    {
        // The page is one line, so the tag must come out even with no newline before </body>.
        const string Page = "<html><head></head><body><div id=\"root\"></div></body></html>";
        WriteIndex(Page);

        var plugin = Start();
        Assert.Contains("plugin=\"JellySpeed\"", File.ReadAllText(IndexPath));
        plugin.OnUninstalling();

        Assert.Equal(Page, File.ReadAllText(IndexPath));
    }

    [Fact]
    public void GetScriptAnswersTheEmbeddedScript()
    {
        var result = Assert.IsType<FileStreamResult>(new SpeedAssetController().GetScript());

        Assert.Equal("application/javascript", result.ContentType);
        Assert.Contains("window.fetch=function", new StreamReader(result.FileStream).ReadToEnd());
    }
}
