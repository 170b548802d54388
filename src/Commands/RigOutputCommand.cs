/*
 * Asks the user for the session's default output mode, which is None, Preview, Reference or
 * Document, and stores it on the plugin session's DefaultOutputMode, using null for None. When a
 * model is active, it then calls RebuildAll so the model is rebuilt under the new mode. Cancelling
 * leaves the setting as it was.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rig.Logging;
using Rig.Rendering;

namespace Rig.Commands;

/// <summary>
/// <c>RigOutput</c> -- sets the session's default output mode (none, preview, reference or
/// document) and rebuilds the active model, if any.
/// </summary>
public class RigOutputCommand : Command
{
    private static readonly ILogger<RigOutputCommand> _logger =
        Log.For<RigOutputCommand>();

    public override string EnglishName => "RigOutput";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var session = Plugin.RigPlugIn.Instance.Session;

        // DefaultOutputMode is nullable; a null value is logged as "None".
        _logger.LogInformation(
            "[RigOutput] Current default display mode: {Mode}",
            session.DefaultOutputMode?.ToString() ?? "None");

        var getOption = new GetOption();
        getOption.SetCommandPrompt("Select default display mode");
        int noneIndex = getOption.AddOption("None");
        int previewIndex = getOption.AddOption("Preview");
        int referenceIndex = getOption.AddOption("Reference");
        int documentIndex = getOption.AddOption("Document");

        Rhino.Input.GetResult result = getOption.Get();
        if (result != Rhino.Input.GetResult.Option)
        {
            return Result.Cancel;
        }

        int selectedIndex = getOption.OptionIndex();

        // None is stored as null rather than as a RenderTarget value. If the index matches no
        // branch, the previous mode is kept.
        if (selectedIndex == noneIndex)
        {
            session.DefaultOutputMode = null;
        }
        else if (selectedIndex == previewIndex)
        {
            session.DefaultOutputMode = RenderTarget.Preview;
        }
        else if (selectedIndex == referenceIndex)
        {
            session.DefaultOutputMode = RenderTarget.Reference;
        }
        else if (selectedIndex == documentIndex)
        {
            session.DefaultOutputMode = RenderTarget.Document;
        }

        _logger.LogInformation(
            "[RigOutput] Default display mode set to: {Mode}",
            session.DefaultOutputMode?.ToString() ?? "None");

        // With no active model, the new default is only stored and nothing is rebuilt.
        if (session.ActiveModel is not null)
        {
            session.RebuildAll();
        }

        return Result.Success;
    }
}
