// Stand-in for Eto.Forms written for Rig's build and host (only what Rig, its host and tests use); this is not Eto itself.
using System.Collections.Concurrent;
using Eto.Drawing;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RhinoCommon")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Rhino")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Rig.Tests")]

namespace Eto.Forms;

public class MouseEventArgs : EventArgs { }

public class Control
{
    public bool Visible { get; set; } = true;
    public Color BackgroundColor { get; set; }

    /// <summary>True once the host (or a loaded parent) has loaded this control.</summary>
    public bool Loaded { get; private set; }

    public event EventHandler<EventArgs> LoadComplete;
    public event EventHandler<MouseEventArgs> MouseDown;

    /// <summary>Marks this control and all its descendants loaded, raising LoadComplete on each (children first).</summary>
    internal void OnLoadComplete()
    {
        Loaded = true;
        if (this is Container container)
            foreach (var child in container.Controls.ToList())
                child.OnLoadComplete();
        LoadComplete?.Invoke(this, EventArgs.Empty);
    }

    protected internal virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);

    /// <summary>Sets a value, raising its change event only when the value changes.</summary>
    private protected void Change<T>(ref T field, T value, EventHandler<EventArgs> changed)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        changed?.Invoke(this, EventArgs.Empty);
    }
}

public abstract class Container : Control
{
    /// <summary>The direct children.</summary>
    public abstract IEnumerable<Control> Controls { get; }
}

public class Panel : Container
{
    private Control _content;

    /// <summary>Content joining an already loaded panel gets LoadComplete raised.</summary>
    public Control Content
    {
        get => _content;
        set
        {
            if (ReferenceEquals(_content, value)) return;
            _content = value;
            if (Loaded) value?.OnLoadComplete();
        }
    }

    public Padding Padding { get; set; }

    public override IEnumerable<Control> Controls => _content is null ? [] : [_content];
}

public class Scrollable : Panel
{
    public bool ExpandContentWidth { get; set; }
    public bool ExpandContentHeight { get; set; }
}

public enum VerticalAlignment
{
    Stretch,
    Top,
    Center,
    Bottom,
}

public class Label : Control
{
    public string Text { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public Font Font { get; set; }
    public Color TextColor { get; set; } = SystemColors.ControlText;
}

public class TableCell
{
    public TableCell(Control control, bool expand = false) => Control = control;

    public Control Control { get; }
}

public class TableRow
{
    public TableRow(params TableCell[] cells) => Cells = cells is null ? [] : [.. cells];

    public List<TableCell> Cells { get; }
}

public class TableLayout : Container
{
    public Size Spacing { get; set; }
    public Padding Padding { get; set; }
    public List<TableRow> Rows { get; } = [];

    public override IEnumerable<Control> Controls =>
        Rows.Where(r => r is not null).SelectMany(r => r.Cells).Select(c => c?.Control).Where(c => c is not null);
}

public class DynamicLayout : Container
{
    private readonly List<Control[]> _rows = [];

    public Size DefaultSpacing { get; set; }
    public Padding Padding { get; set; }

    /// <summary>Adds one row holding the given controls (nulls are kept as empty slots).</summary>
    public void AddRow(params Control[] controls)
    {
        var row = controls is null ? [] : (Control[])controls.Clone();
        _rows.Add(row);
        if (Loaded)
            foreach (var control in row)
                control?.OnLoadComplete();
    }

    /// <summary>Adds a single item on its own row; a null control is an empty (spacer) item.</summary>
    public void Add(Control control, bool? xscale = null, bool? yscale = null)
    {
        _rows.Add([control]);
        if (Loaded) control?.OnLoadComplete();
    }

    public override IEnumerable<Control> Controls => _rows.SelectMany(r => r).Where(c => c is not null);
}

public class CheckBox : Control
{
    private bool? _checked = false;

    public bool? Checked
    {
        get => _checked;
        set => Change(ref _checked, value, CheckedChanged);
    }

    public event EventHandler<EventArgs> CheckedChanged;
}

public class ColorPicker : Control
{
    private Color _value;

    public Color Value
    {
        get => _value;
        set => Change(ref _value, value, ValueChanged);
    }

    public event EventHandler<EventArgs> ValueChanged;
}

public class DropDown : Control
{
    private List<object> _items;
    private int _selectedIndex = -1;

    /// <summary>The items, copied to a list when set. Setting it clears the selection (index -1).</summary>
    public IEnumerable<object> DataStore
    {
        get => _items;
        set
        {
            _items = value?.ToList();
            SelectedIndex = -1;
        }
    }

    /// <summary>-1 for no selection; otherwise must index into DataStore.</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (value < -1 || value >= (_items?.Count ?? 0))
                throw new ArgumentOutOfRangeException(nameof(value), value, "SelectedIndex must be -1 or index an item of DataStore.");
            Change(ref _selectedIndex, value, SelectedIndexChanged);
        }
    }

    public event EventHandler<EventArgs> SelectedIndexChanged;
}

public class NumericStepper : Control
{
    private double _value;

    public double Value
    {
        get => _value;
        set => Change(ref _value, value, ValueChanged);
    }

    public event EventHandler<EventArgs> ValueChanged;
}

public class Slider : Control
{
    private int _value;

    public int Value
    {
        get => _value;
        set => Change(ref _value, value, ValueChanged);
    }

    public event EventHandler<EventArgs> ValueChanged;
}

public class TextBox : Control
{
    private string _text = string.Empty;

    /// <summary>Never null: setting null stores the empty string.</summary>
    public string Text
    {
        get => _text;
        set => Change(ref _text, value ?? string.Empty, TextChanged);
    }

    public event EventHandler<EventArgs> TextChanged;
}

public class Application
{
    private readonly ConcurrentQueue<Action> _queue = new();

    /// <summary>The most recently constructed application; null until the host creates one.</summary>
    public static Application Instance { get; private set; }

    public Application() => Instance = this;

    /// <summary>Queues an action for the host loop; safe to call from any thread.</summary>
    public void AsyncInvoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _queue.Enqueue(action);
    }

    /// <summary>Runs, on the calling thread, the actions queued before this call; later ones wait for the next call.</summary>
    public void RunIteration()
    {
        for (var pending = _queue.Count; pending > 0 && _queue.TryDequeue(out var action); pending--)
            action();
    }
}
