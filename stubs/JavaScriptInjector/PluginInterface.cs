// Stand-in for the JavaScript Injector plugin, which can't be had here: it only keeps the scripts
// that other plugins register, one per id, with the two members that ScriptInjector calls.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Jellyfin.Plugin.JavaScriptInjector;

public static class PluginInterface
{
    public static readonly Dictionary<string, JObject> Scripts = new();

    public static bool RegisterScript(JObject script)
    {
        Scripts[(string)script["id"]!] = script;
        return true;
    }

    public static void UnregisterAllScriptsFromPlugin(string pluginId)
    {
        foreach (var id in Scripts.Where(s => (string?)s.Value["pluginId"] == pluginId).Select(s => s.Key).ToList())
        {
            Scripts.Remove(id);
        }
    }
}
