/*
 * Plugin settings type that adds no properties to the base configuration.
 */
using MediaBrowser.Model.Plugins;

namespace JellySpeed.Configuration;

public class PluginConfiguration : BasePluginConfiguration
{
}
