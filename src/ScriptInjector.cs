/*
 * Makes the web client load a plugin script, and optionally a stylesheet, by one of two routes.
 * Inject first tries to register a loader snippet with the JavaScript Injector plugin, which it
 * finds by reflection among the loaded assemblies. Only if that fails does it rewrite the web
 * root's index.html to add marker-tagged elements before </body>. Remove undoes both routes
 * separately: it unregisters by plugin id and strips the marked tags from index.html. The
 * pluginName string serves as the marker in both routes, so it must match between Inject and
 * Remove.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace JellySpeed;

public static class ScriptInjector
{
    public static void Inject(string pluginName, string pluginId, string scriptSrc, string cssSrc,
        IApplicationPaths appPaths, ILogger logger)
    {
        var loaderScript = BuildLoaderScript(pluginName, scriptSrc, cssSrc);
        // Returning here means index.html is modified only when registration returns false or
        // throws.
        if (TryRegisterWithJsInjector(pluginName, pluginId, loaderScript, logger))
        {
            logger.LogInformation("[{Plugin}] Registered via JavaScript Injector plugin.", pluginName);
            return;
        }

        TryPatchIndexHtml(pluginName, scriptSrc, cssSrc, appPaths, logger);
    }

    /// <summary>
    /// Returns true only when RegisterScript returns boolean true. A missing assembly, type or
    /// method, or any exception, yields false, so the caller falls back to patching.
    /// </summary>
    private static bool TryRegisterWithJsInjector(string pluginName, string pluginId, string loaderScript, ILogger logger)
    {
        try
        {
            // Scans the assemblies of every load context and matches the injector by a
            // case-insensitive substring of its full name; the first match is used.
            var asm = AssemblyLoadContext.All.SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains("Jellyfin.Plugin.JavaScriptInjector", StringComparison.OrdinalIgnoreCase) == true);
            if (asm == null) return false;

            var type = asm.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            if (type == null) return false;

            // The ids are derived from the arguments, so pluginId "abc" gives the id "abc-loader"
            // and the name gains the suffix " loader". requiresAuthentication is false because the
            // loader runs before sign-in as well.
            var json = JsonSerializer.Serialize(new
            {
                id = pluginId + "-loader",
                name = pluginName + " loader",
                script = loaderScript,
                enabled = true,
                requiresAuthentication = false,
                pluginId,
                pluginName,
                pluginVersion = "1.0.0.0",
            });

            // The payload is passed as a Newtonsoft JObject, built by reflectively calling
            // JObject.Parse(string) on the text above. If no Newtonsoft assembly is loaded,
            // registration is abandoned.
            var newtonAsm = AssemblyLoadContext.All.SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.StartsWith("Newtonsoft.Json", StringComparison.OrdinalIgnoreCase) == true);
            if (newtonAsm == null) return false;

            var jObjType = newtonAsm.GetType("Newtonsoft.Json.Linq.JObject");
            var parseMethod = jObjType?.GetMethod("Parse", new[] { typeof(string) });
            var jsonObj = parseMethod?.Invoke(null, new object[] { json });
            if (jsonObj == null) return false;

            var registerMethod = type.GetMethod("RegisterScript");
            // The method is invoked as static (null target), with the parsed object as its only
            // argument.
            var result = registerMethod?.Invoke(null, new object[] { jsonObj });
            return result is bool b && b;
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "[{Plugin}] JavaScript Injector registration failed.", pluginName);
            return false;
        }
    }

    /// <summary>
    /// Every early return and caught exception here only logs, so a failed patch never stops plugin
    /// construction.
    /// </summary>
    private static void TryPatchIndexHtml(string pluginName, string scriptSrc, string cssSrc,
        IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            var webPath = appPaths.WebPath;
            if (string.IsNullOrEmpty(webPath))
            {
                logger.LogWarning("[{Plugin}] WebPath empty.", pluginName);
                return;
            }

            var htmlPath = Path.Combine(webPath, "index.html");
            if (!File.Exists(htmlPath))
            {
                logger.LogWarning("[{Plugin}] index.html not found at {P}.", pluginName, htmlPath);
                return;
            }

            var html = File.ReadAllText(htmlPath);
            // The plugin="name" attribute is the marker that makes patching idempotent: a later
            // startup finds it and leaves the file alone, and Remove deletes by the same marker.
            if (html.Contains(@$"plugin=""{pluginName}"""))
            {
                logger.LogInformation("[{Plugin}] Already patched.", pluginName);
                return;
            }

            // With JellySpeed and /JellySpeed/jellyspeed.js this gives <script plugin="JellySpeed"
            // src="/JellySpeed/jellyspeed.js" defer></script>. A stylesheet link, when given, goes
            // on the line before it.
            var scriptTag = $@"<script plugin=""{pluginName}"" src=""{scriptSrc}"" defer></script>";
            var cssTag = string.IsNullOrEmpty(cssSrc) ? "" : $@"<link plugin=""{pluginName}"" rel=""stylesheet"" href=""{cssSrc}"">";
            var injection = (cssTag.Length > 0 ? cssTag + "\n" : "") + scriptTag;
            // The tags are inserted before every case-insensitive </body> match. If there is none,
            // the text is unchanged but is still written back.
            html = html.Replace("</body>", injection + "\n</body>", StringComparison.OrdinalIgnoreCase);

            File.WriteAllText(htmlPath, html);

            // Remove stale gzip/brotli copies so the server serves the patched file
            foreach (var ext in new[] { ".gz", ".br" })
            {
                var comp = htmlPath + ext;
                if (File.Exists(comp))
                {
                    File.Delete(comp);
                    logger.LogInformation("[{Plugin}] Deleted stale {File}.", pluginName, Path.GetFileName(comp));
                }
            }

            logger.LogInformation("[{Plugin}] Patched index.html.", pluginName);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission errors get a dedicated message that points to the injector plugin as the
            // route that needs no write access to the web directory.
            logger.LogError("[{Plugin}] Permission denied patching index.html. "
                + "Install Jellyfin-JavaScript-Injector for automatic injection: "
                + "https://plugins.example/jellyfin-plugins/main/10.9/manifest.json", pluginName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{Plugin}] Failed to patch index.html.", pluginName);
        }
    }

    /// <summary>
    /// Both steps sit in separate try blocks, so a failed unregister doesn't stop the index.html
    /// cleanup, and neither exception reaches the caller.
    /// </summary>
    public static void Remove(string pluginName, string pluginId,
        IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            var type = AssemblyLoadContext.All.SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains("Jellyfin.Plugin.JavaScriptInjector", StringComparison.OrdinalIgnoreCase) == true)
                ?.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            // Unregisters by pluginId rather than by the "-loader" id. When the injector isn't
            // loaded, the null-conditional chain makes this a no-op.
            type?.GetMethod("UnregisterAllScriptsFromPlugin")?.Invoke(null, new object[] { pluginId });
        }
        catch { /* JS Injector not installed */ }

        try
        {
            var htmlPath = Path.Combine(appPaths.WebPath ?? "", "index.html");
            if (!File.Exists(htmlPath)) return;
            // Drops every tag carrying this plugin's marker, with the line break the patch put after
            // it, and keeps any markup that shares its line.
            var html = Regex.Replace(File.ReadAllText(htmlPath),
                @$"<(?:script|link) plugin=""{Regex.Escape(pluginName)}""[^>]*>(?:</script>)?\n?", "");
            File.WriteAllText(htmlPath, html);
        }
        catch { /* File may be locked */ }
    }

    /// <summary>
    /// Returns an immediately invoked function that appends the script, plus the stylesheet when
    /// cssSrc is non-empty, to document.head. A data-plugin guard means repeated runs add the
    /// script only once. Its markers use data-plugin, while the index.html route uses a plugin
    /// attribute, so neither route detects the other's tags. The values are spliced unescaped into
    /// single-quoted strings and selectors, so they must not contain quotes.
    /// </summary>
    private static string BuildLoaderScript(string pluginName, string scriptSrc, string cssSrc)
    {
        // The stylesheet has its own duplicate check, but that check only runs once the script
        // guard has passed.
        var cssImport = string.IsNullOrEmpty(cssSrc) ? "" : $@"
        if (!document.querySelector('link[data-plugin=""{pluginName}""]')){{
            var l=document.createElement('link');l.rel='stylesheet';
            l.href='{cssSrc}';l.setAttribute('data-plugin','{pluginName}');
            document.head.appendChild(l);
        }}";
        return $@"(function(){{
        if(document.querySelector('script[data-plugin=""{pluginName}""]'))return;
        {cssImport}
        var s=document.createElement('script');
        s.src='{scriptSrc}';s.defer=true;
        s.setAttribute('data-plugin','{pluginName}');
        document.head.appendChild(s);
    }})();";
    }
}
