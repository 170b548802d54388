// Stand-in for RhinoCommon's commands, prompts, plug-ins and panels (Rhino.Commands, Rhino.Input,
// Rhino.Input.Custom, Rhino.PlugIns, Rhino.UI), written for Rig's build and the stand-in host. Not Rhino's SDK.
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
        Scripted,
    }

    /// <summary>A command; constructing it registers it by <see cref="EnglishName"/> for <see cref="RhinoApp.RunScript"/>.</summary>
    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);

        protected Command() => Registered[EnglishName] = this;

        public abstract string EnglishName { get; }

        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Option,
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>Prompts for one of its options, read from the command line.</summary>
    public class GetOption
    {
        private readonly List<string> _options = new();
        private string _prompt;
        private int _optionIndex = -1;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        /// <summary>Adds an option; indices start at 1, as in Rhino.</summary>
        public int AddOption(string englishOption)
        {
            _options.Add(englishOption);
            return _options.Count;
        }

        public GetResult Get()
        {
            RhinoApp.WriteLine($"{_prompt} ( {string.Join(" ", _options)} ):");
            var answer = RhinoApp.ReadAnswer();
            _optionIndex = _options.FindIndex(o => string.Equals(o, answer, StringComparison.OrdinalIgnoreCase)) + 1;
            return _optionIndex > 0 ? GetResult.Option : GetResult.Cancel;
        }

        public int OptionIndex() => _optionIndex;
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        Disabled,
        AtStartup,
        WhenNeeded,
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog,
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    }
}

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc,
        System,
    }

    /// <summary>Registered panel types and the panels open in the stand-in's single panel dock.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> s_registered = new();
        private static readonly Dictionary<Guid, object> s_open = new();

        /// <summary>Registers a panel type; its icon is loaded from the given assembly's resources and must exist.</summary>
        public static void RegisterPanel(PlugIns.PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceName, PanelType panelStyle)
        {
            using var icon = iconAssembly.GetManifestResourceStream(iconResourceName)
                ?? throw new ArgumentException($"No icon resource '{iconResourceName}' in {iconAssembly.GetName().Name}");
            s_registered[panelType.GUID] = panelType;
        }

        /// <summary>Creates the registered panel the first time, and shows it.</summary>
        public static void OpenPanel(Type panelType)
        {
            if (!s_registered.ContainsKey(panelType.GUID) || s_open.ContainsKey(panelType.GUID)) return;
            var panel = Activator.CreateInstance(panelType);
            s_open[panelType.GUID] = panel;
            (panel as Eto.Forms.Control)?.OnLoadComplete();
        }

        public static Guid[] GetOpenPanelIds() => s_open.Keys.ToArray();

        public static object GetPanel(Guid panelId) => s_open.GetValueOrDefault(panelId);
    }
}
