// Stand-in for the Rhino program, written for Rig: a console host that opens a document, loads a
// plug-in the way Rhino loads a .rhp, and runs Rhino's command line on standard input. It is not
// Rhino: it reads no .3dm and renders nothing; what conduits draw is printed by the View command.
//   dotnet run --project stubs/Rhino -- <plug-in dll> [<document path>]
using System.Globalization;
using System.Runtime.Loader;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Rhino <plug-in dll> [<document path>]");
    return 2;
}

// Rhino shows no console: what a plug-in prints there is lost, its command line is RhinoApp.WriteLine.
Console.SetOut(TextWriter.Null);
var application = new Application();

if (args.Length > 1)
    RhinoDoc.Open(Path.GetFullPath(args[1]), out _);

// One copy of the plug-in and of its dependencies in the default load context, found in its folder.
var plugInPath = Path.GetFullPath(args[0]);
AssemblyLoadContext.Default.Resolving += (context, name) =>
{
    var candidate = Path.Combine(Path.GetDirectoryName(plugInPath)!, name.Name + ".dll");
    return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
};
var plugInTypes = AssemblyLoadContext.Default.LoadFromAssemblyPath(plugInPath).GetTypes().Where(t => !t.IsAbstract).ToArray();
var plugIn = (PlugIn)Activator.CreateInstance(plugInTypes.Single(t => typeof(PlugIn).IsAssignableFrom(t)));
string loadError = null;
if (plugIn.OnLoad(ref loadError) != LoadReturnCode.Success)
{
    RhinoApp.WriteLine($"Unable to load {Path.GetFileName(plugInPath)}: {loadError}");
    return 1;
}
foreach (var commandType in plugInTypes.Where(t => typeof(Command).IsAssignableFrom(t)))
    Activator.CreateInstance(commandType); // a Command registers itself by EnglishName

new Thread(() =>
{
    string typed;
    while ((typed = Console.In.ReadLine()) != null)
        RhinoApp.SendKeystrokes(typed, true);
    RhinoApp.SendKeystrokes("Exit", true);
}) { IsBackground = true }.Start();

// The loop: typed lines, then the work queued for the UI thread, then Idle.
var waitUntil = DateTime.MinValue;
var running = true;
while (running)
{
    if (DateTime.UtcNow >= waitUntil && RhinoApp.TryTakeTypedLine(out var line, 10))
    {
        try
        {
            running = Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"{line}: {ex.Message}");
        }
    }
    else if (DateTime.UtcNow < waitUntil)
    {
        Thread.Sleep(10);
    }
    RhinoApp.Wait();
    application.RunIteration();
    RhinoApp.RaiseIdle();
}
return 0;

bool Run(string[] words, string line)
{
    if (words.Length == 0) return true;
    var doc = RhinoDoc.ActiveDoc;
    double Number(int i) => double.Parse(words[i], CultureInfo.InvariantCulture);
    Point3d At(int i) => new(Number(i), Number(i + 1), Number(i + 2));
    RhinoObject Named(string name) => doc.Objects.FirstOrDefault(o => o.Attributes.Name == name)
        ?? throw new ArgumentException($"no object named {name}");
    void AddNamed(GeometryBase geometry) => doc.Objects.Add(geometry, new ObjectAttributes { Name = words[1] }, null, false);

    switch (words[0].ToLowerInvariant())
    {
        case "exit":
            return false;
        case "open":
            RhinoDoc.Open(Path.GetFullPath(line.Substring(line.IndexOf(' ') + 1)), out _);
            break;
        case "save":
            doc.Save();
            break;
        // Unlike Rhino's Point and Line commands, which prompt for locations, these read an object
        // name and then the coordinates from the same line, and add the object under that name
        // without prompting.
        case "point":
            AddNamed(new Rhino.Geometry.Point(At(2)));
            break;
        case "line":
            AddNamed(new LineCurve(At(2), At(5)));
            break;
        case "move":
            var moved = Named(words[1]).Geometry.Duplicate();
            moved.Transform(Transform.Translation(Number(2), Number(3), Number(4)));
            doc.Objects.Replace(Named(words[1]).Id, moved);
            break;
        case "rename":
            var attributes = Named(words[1]).Attributes.Duplicate();
            attributes.Name = words[2];
            doc.Objects.ModifyAttributes(Named(words[1]).Id, attributes, true);
            break;
        case "delete":
            doc.Objects.Delete(Named(words[1]), true);
            break;
        case "add":
            AddToTable(doc, words[1].ToLowerInvariant(), words[2], string.Join(' ', words.Skip(3)));
            break;
        case "objects":
            foreach (var obj in doc.Objects)
            {
                var userStrings = obj.Attributes.GetUserStrings();
                RhinoApp.WriteLine($"{obj.Attributes.Name} {obj.Geometry.GetType().Name} {obj.Geometry.GetBoundingBox(true)}"
                    + (obj.IsReference ? " reference" : "")
                    + string.Concat(userStrings.AllKeys.Select(k => $" {k}={userStrings[k]}")));
            }
            break;
        case "view":
            foreach (var drawn in doc.Views.LastFrame.Drawn)
                RhinoApp.WriteLine(drawn);
            RhinoApp.WriteLine($"bounding box {doc.Views.LastFrame.BoundingBox}");
            break;
        case "panel":
            foreach (var id in Panels.GetOpenPanelIds())
                PrintControl(Panels.GetPanel(id) as Control, 0);
            break;
        case "set":
            SetInput(InputControls().ElementAt(int.Parse(words[1]) - 1), string.Join(' ', words.Skip(2)));
            break;
        case "click":
            var text = string.Join(' ', words.Skip(1));
            OpenControls().OfType<Label>().First(l => l.Text.EndsWith(text)).OnMouseDown(new MouseEventArgs());
            break;
        case "wait":
            waitUntil = DateTime.UtcNow.AddSeconds(Number(1));
            break;
        default:
            if (!Command.Registered.ContainsKey(words[0]))
                RhinoApp.WriteLine($"Unknown command: {words[0]}");
            else
                RhinoApp.RunScript(line, true);
            break;
    }
    return true;
}

static void AddToTable(RhinoDoc doc, string table, string name, string value)
{
    switch (table)
    {
        case "layer": doc.Layers.Add(new Layer { Name = name }); break;
        case "material": doc.Materials.Add(new Material { Name = name }); break;
        case "block": doc.InstanceDefinitions.Add(new InstanceDefinition { Name = name }); break;
        case "view": doc.NamedViews.Add(new ViewInfo { Name = name }); break;
        case "cplane": doc.NamedConstructionPlanes.Add(new ConstructionPlane { Name = name }); break;
        case "group": doc.Groups.Add(new Group { Name = name }); break;
        case "dimstyle": doc.DimStyles.Add(new DimensionStyle { Name = name }); break;
        case "linetype": doc.Linetypes.Add(new Linetype { Name = name }); break;
        case "hatch": doc.HatchPatterns.Add(new HatchPattern { Name = name }); break;
        case "layout": doc.Views.AddPageView(name); break;
        case "string": doc.Strings.SetString(name, value); break;
        default: throw new ArgumentException($"no table {table}");
    }
}

// The controls of the open panels, in the order Panel prints them.
static IEnumerable<Control> OpenControls()
{
    IEnumerable<Control> Walk(Control control) =>
        new[] { control }.Concat(control is Container container ? container.Controls.SelectMany(Walk) : []);
    return Panels.GetOpenPanelIds().SelectMany(id => Walk((Control)Panels.GetPanel(id)));
}

// The input controls of the open panels, in the order Panel numbers them.
static IEnumerable<Control> InputControls() =>
    OpenControls().Where(c => c is CheckBox or ColorPicker or DropDown or NumericStepper or Slider or TextBox);

static void PrintControl(Control control, int depth)
{
    var inputs = InputControls().ToList();
    var number = inputs.Contains(control) ? $"[{inputs.IndexOf(control) + 1}] " : "";
    var value = control switch
    {
        Label label => label.Text,
        CheckBox checkBox => $"{checkBox.Checked}",
        ColorPicker picker => $"{picker.Value.Rb},{picker.Value.Gb},{picker.Value.Bb}",
        DropDown dropDown => dropDown.SelectedIndex < 0 ? "(none)" : $"{dropDown.DataStore.ElementAt(dropDown.SelectedIndex)}",
        NumericStepper stepper => stepper.Value.ToString(CultureInfo.InvariantCulture),
        Slider slider => $"{slider.Value}",
        TextBox textBox => textBox.Text,
        _ => "",
    };
    var type = control.GetType();
    while (type.Assembly != typeof(Control).Assembly) type = type.BaseType; // the Eto control it is
    RhinoApp.WriteLine($"{new string(' ', depth * 2)}{number}{type.Name} {value}{(control.Visible ? "" : " (hidden)")}");
    if (control is Container container)
        foreach (var child in container.Controls)
            PrintControl(child, depth + 1);
}

// Changes an input control as a user would.
static void SetInput(Control control, string value)
{
    switch (control)
    {
        case CheckBox checkBox: checkBox.Checked = bool.Parse(value); break;
        case ColorPicker picker:
            var rgb = value.Split(',').Select(int.Parse).ToArray();
            picker.Value = Eto.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            break;
        case DropDown dropDown: dropDown.SelectedIndex = dropDown.DataStore.Select(i => i.ToString()).ToList().IndexOf(value); break;
        case NumericStepper stepper: stepper.Value = double.Parse(value, CultureInfo.InvariantCulture); break;
        case Slider slider: slider.Value = int.Parse(value); break;
        case TextBox textBox: textBox.Text = value; break;
    }
}
