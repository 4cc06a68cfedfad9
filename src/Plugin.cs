using System;
using System.Collections.Generic;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using JellySpeed.Configuration;
using Microsoft.Extensions.Logging;

namespace JellySpeed;

/// <summary>
/// Speed plugin. At server startup it registers a loader with the JavaScript Injector plugin,
/// or patches index.html with a script tag, so the main JS is loaded from /JellySpeed/jellyspeed.js.
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    private readonly ILogger<Plugin> _logger;

    public static Plugin? Instance { get; private set; }
    public override string Name => "JellySpeed";
    public override Guid Id => Guid.Parse("a7c3e9f1-b2d4-4e6a-8c0e-2f4a6b8d0e2c");
    public override string Description => "Client-side fetch cache and hover prefetch that makes Jellyfin page navigation significantly faster by eliminating redundant API calls.";

    public Plugin(IApplicationPaths appPaths, MediaBrowser.Model.Serialization.IXmlSerializer xmlSerializer,
        ILogger<Plugin> logger)
        : base(appPaths, xmlSerializer)
    {
        // Set before injection so the instance is reachable as soon as construction begins
        // registering the loader; the empty string means no stylesheet is added.
        Instance = this;
        _logger = logger;
        ScriptInjector.Inject(Name, Id.ToString(), "/JellySpeed/jellyspeed.js", "", appPaths, logger);
    }

    /// <summary>
    /// Called by the server when the plugin is uninstalled: undoes the injection.
    /// </summary>
    public override void OnUninstalling()
    {
        ScriptInjector.Remove(Name, Id.ToString(), ApplicationPaths, _logger);
        base.OnUninstalling();
    }

    /// <summary>
    /// No configuration pages are exposed, so an empty sequence is returned.
    /// </summary>
    public IEnumerable<PluginPageInfo> GetPages()
    {
        return [];
    }
}
