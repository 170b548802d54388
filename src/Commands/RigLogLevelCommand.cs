/*
 * Shows the current Rig minimum log level, asks the user to pick one of seven levels, stores the
 * choice on RigLoggerProvider.MinimumLevel and then passes that same value to Log.Configure before
 * logging the result. Cancelling or leaving the prompt without choosing an option leaves the level
 * unchanged.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rig.Logging;

namespace Rig.Commands;

/// <summary>
/// <c>RigLogLevel</c> -- sets Rig's diagnostic log level, which controls whether Rig chatters
/// to the Rhino command line about schema inspection, generation, and so on. The level is
/// plugin-scoped and applied immediately via <see cref="RigLoggerProvider.MinimumLevel"/>.
/// </summary>
public class RigLogLevelCommand : Command
{
    private static readonly ILogger<RigLogLevelCommand> _logger =
        Log.For<RigLogLevelCommand>();

    public override string EnglishName => "RigLogLevel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The level is read and logged before the prompt so the user sees what they are changing
        // from.
        LogLevel current = RigLoggerProvider.MinimumLevel;
        _logger.LogInformation("[RigLogLevel] Current Rig log level: {Level}", current);

        var getOption = new GetOption();
        getOption.SetCommandPrompt("Select new log level");
        int traceIndex       = getOption.AddOption("Trace");
        int debugIndex       = getOption.AddOption("Debug");
        int informationIndex = getOption.AddOption("Information");
        int warningIndex     = getOption.AddOption("Warning");
        int errorIndex       = getOption.AddOption("Error");
        int criticalIndex    = getOption.AddOption("Critical");
        int noneIndex        = getOption.AddOption("None");

        // Any result other than a chosen option, such as Cancel, ends the command here without
        // touching the level.
        if (getOption.Get() != Rhino.Input.GetResult.Option)
        {
            return Result.Cancel;
        }

        int selectedIndex = getOption.OptionIndex();
        // Maps the chosen index back to a level by comparing it with the indices AddOption
        // returned. The last branch falls through to None, so both noneIndex and any unmatched
        // index give None. For example, picking "Warning", the fourth option added, matches
        // warningIndex.
        LogLevel newLevel =
            selectedIndex == traceIndex ? LogLevel.Trace :
            selectedIndex == debugIndex ? LogLevel.Debug :
            selectedIndex == informationIndex ? LogLevel.Information :
            selectedIndex == warningIndex ? LogLevel.Warning :
            selectedIndex == errorIndex ? LogLevel.Error :
            selectedIndex == criticalIndex ? LogLevel.Critical :
            LogLevel.None;

        // The provider's static level is set first, and Log.Configure then reads it back, so both
        // places hold the same value.
        RigLoggerProvider.MinimumLevel = newLevel;
        Log.Configure(builder => builder.SetMinimumLevel(RigLoggerProvider.MinimumLevel));
        _logger.LogInformation("[RigLogLevel] Rig log level set to: {Level}", RigLoggerProvider.MinimumLevel);
        return Result.Success;
    }
}
