/*
 * Asks the project loader's active live-reload service to build the project and reload its
 * assembly, and logs a warning when no such service exists.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rig.Logging;

namespace Rig.Commands;

/// <summary>
/// <c>RigReload</c> — triggers a build-and-reload cycle on the active live-reload service.
/// </summary>
public class RigReloadCommand : Command
{
    private static readonly ILogger<RigReloadCommand> _logger =
        Log.For<RigReloadCommand>();

    public override string EnglishName => "RigReload";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The null-conditional on Instance makes a missing plugin instance take the same path as a
        // missing service.
        var service = Plugin.RigPlugIn.Instance?.ProjectLoader.ActiveLiveReloadService;

        if (service is null)
        {
            _logger.LogWarning("[RigReload] No live-reload service is active. Open a Rig project first.");
            return Result.Nothing;
        }

        _logger.LogInformation("[RigReload] Building project and reloading assembly...");
        // Success is returned once this call returns; the outcome of the build is not examined
        // here.
        service.TriggerBuildAndReload();
        return Result.Success;
    }
}
