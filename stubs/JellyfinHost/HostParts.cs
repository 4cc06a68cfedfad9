// Stand-ins for the parts that the Jellyfin server hands a plugin; only what the plugin calls works.
using System.Reflection;
using System.Runtime.Loader;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;

namespace JellyfinHost;

/// <summary>
/// Application paths rooted at one data folder; the web client lies in its web/ folder.
/// </summary>
public class HostPaths(string root) : IApplicationPaths
{
    public string WebPath { get; init; } = Path.Combine(root, "web");
    public string PluginsPath => Path.Combine(root, "plugins");
    public string ProgramDataPath => throw new NotSupportedException();
    public string ProgramSystemPath => throw new NotSupportedException();
    public string DataPath => throw new NotSupportedException();
    public string ImageCachePath => throw new NotSupportedException();
    public string PluginConfigurationsPath => throw new NotSupportedException();
    public string LogDirectoryPath => throw new NotSupportedException();
    public string ConfigurationDirectoryPath => throw new NotSupportedException();
    public string SystemConfigurationFilePath => throw new NotSupportedException();
    public string CachePath => throw new NotSupportedException();
    public string TempDirectory => throw new NotSupportedException();
    public string VirtualDataPath => throw new NotSupportedException();
    public string TrickplayPath => throw new NotSupportedException();
    public string BackupPath => throw new NotSupportedException();
    public void MakeSanityCheckOrThrow() => throw new NotSupportedException();
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => throw new NotSupportedException();
}

/// <summary>
/// The plugin keeps no settings, so nothing is ever serialized.
/// </summary>
public class HostXmlSerializer : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => throw new NotSupportedException();
    public void SerializeToStream(object obj, Stream stream) => throw new NotSupportedException();
    public void SerializeToFile(object obj, string file) => throw new NotSupportedException();
    public object? DeserializeFromFile(Type type, string file) => throw new NotSupportedException();
    public object? DeserializeFromBytes(Type type, byte[] buffer) => throw new NotSupportedException();
}

/// <summary>
/// Loads the JavaScript Injector stand-in into a load context of its own, as the server loads a
/// plugin. Its Newtonsoft.Json is the one of the default context, where a test host may have
/// loaded it already, so that both sides see one JObject type.
/// </summary>
public static class InjectorLoader
{
    public static AssemblyLoadContext Load(bool collectible)
    {
        var context = new AssemblyLoadContext("Jellyfin.Plugin.JavaScriptInjector", collectible);
        context.LoadFromAssemblyName(new AssemblyName("Newtonsoft.Json"));
        context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Jellyfin.Plugin.JavaScriptInjector.dll"));
        return context;
    }
}
