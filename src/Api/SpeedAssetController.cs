/*
 * Serves the plugin's JavaScript, read from an embedded assembly resource, at GET
 * JellySpeed/jellyspeed.js without authentication, so that injected script tags and loaders can
 * fetch it.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JellySpeed.Api;

[ApiController]
[Route("JellySpeed")]
public class SpeedAssetController : ControllerBase
{
    [HttpGet("jellyspeed.js")]
    [AllowAnonymous]
    public IActionResult GetScript()
    {
        var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("JellySpeed.web.jellyspeed.js");
        if (stream == null) return NotFound();
        return File(stream, "application/javascript");
    }
}
