/*
 * Rebuilds the active model through the plugin session's RebuildAll and logs before and after the
 * rebuild.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rig.Logging;

namespace Rig.Commands;

/// <summary>
/// <c>RigRebuild</c> — convenience wrapper around
/// <see cref="Rig.Plugin.RigSession.RebuildAll"/> that rebuilds the active model.
/// </summary>
public class RigRebuildCommand : Command
{
    private static readonly ILogger<RigRebuildCommand> _logger =
        Log.For<RigRebuildCommand>();

    public override string EnglishName => "RigRebuild";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var session = Plugin.RigPlugIn.Instance.Session;

        // With no active model, it logs a warning and returns Result.Nothing, so RebuildAll is
        // never called.
        if (session.ActiveModel is null)
        {
            _logger.LogWarning("[RigRebuild] No active model to rebuild.");
            return Result.Nothing;
        }

        _logger.LogInformation("[RigRebuild] Rebuilding model...");
        session.RebuildAll();
        // This is logged only after RebuildAll has returned.
        _logger.LogInformation("[RigRebuild] Rebuild complete.");

        return Result.Success;
    }
}
