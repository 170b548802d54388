/*
 * Tests the Eto user interface side. RigPanel shows the active model's controls, and the bound
 * controls (CheckBox.For, ColorPicker.For, Slider.For and others) keep an Eto control and a Signal
 * in step in both directions. The three small IControls types give models whose controls yield
 * nothing, throw, or need a service that is never registered; each case ends in the "No controls
 * found" label. Panels follow the session of the current RigPlugIn instance, so NewSession creates
 * a plug-in and turns its output off.
 */
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rig.Logging;
using Rig.Plugin;
using Rig.UI;
using Xunit;
using Ef = Eto.Forms;

namespace Rig.Tests;

public sealed class EmptyControls : IControls
{
    public IEnumerable<Ef.Control> Controls() => [];
}

public sealed class FailingControls : IControls
{
    public IEnumerable<Ef.Control> Controls() => throw new InvalidOperationException("broken controls");
}

public sealed class UnresolvableControls(IDisposable missing) : IControls
{
    /// <summary>
    /// Nothing registers an IDisposable, so these controls cannot be resolved from the model's
    /// services.
    /// </summary>
    public IEnumerable<Ef.Control> Controls() => [new Ef.Label { Text = missing.ToString() }];
}

/// <summary>
/// Lets each test pick the controls type through the type argument.
/// </summary>
public sealed class ControlsModel<TControls> : Model where TControls : IControls
{
    protected override void Configure(ModelBuilder builder)
    {
        builder.Root<TestBeam>();
        builder.Controls<TControls>();
        builder.Logging.AddRhinoLogger();
    }
}

public class PanelTests
{
    /// <summary>
    /// Lists every nested control in pre-order, with each child before its own descendants. A
    /// control that is not a container has none.
    /// </summary>
    private static IEnumerable<Ef.Control> Descendants(Ef.Control control)
        => control is Ef.Container c ? c.Controls.SelectMany(x => Descendants(x).Prepend(x)) : [];

    /// <summary>
    /// Fails the test unless the panel's content is a plain label.
    /// </summary>
    private static string LabelText(RigPanel panel) => Assert.IsType<Ef.Label>(panel.Content).Text;

    private static RigSession NewSession()
    {
        var session = new RigPlugIn().Session; // RigPlugIn.Instance, which new panels join
        session.DefaultOutputMode = null;      // nothing drawn, no conduit left enabled
        return session;
    }

    [Fact]
    public void RigPanel_ShowsTheModelsControlsAndIsRebuiltAtEachActivation()
    {
        var session = NewSession();
        var doc = RhinoDoc.CreateHeadless(null);
        var panel = new RigPanel();
        // A panel created before any activation shows the placeholder label.
        Assert.Equal("No model loaded", LabelText(panel));

        var model = new TestModel();
        session.Activate(model, doc);
        var first = Assert.IsType<Ef.Scrollable>(panel.Content);
        var section = Assert.Single(Descendants(first).OfType<Section>());
        // the controls come from the model's services: they drive its settings
        Assert.Single(Descendants(section).OfType<Slider.For>()).Value = 4;
        // Setting the slider's value writes 4 into Height through the bound signal.
        Assert.Equal(4, model.Provider.GetRequiredService<PostSettings>().Height.Value);

        session.Activate(new TestModel { WithControls = false }, doc);
        Assert.Equal("No controls found", LabelText(panel));

        // A reload builds new content even for the same kind of model.
        session.Activate(new TestModel(), doc, isReload: true);
        var reloaded = Assert.IsType<Ef.Scrollable>(panel.Content);
        Assert.NotSame(first, reloaded);
        Assert.Single(Descendants(reloaded).OfType<Section>());

        // a panel opened after the activation shows the controls at once
        Assert.IsType<Ef.Scrollable>(new RigPanel().Content);
    }

    [Fact]
    public void RigPanel_ShowsNoControlsFound_WhenTheControlsYieldNothingOrFail()
    {
        var session = NewSession();
        var doc = RhinoDoc.CreateHeadless(null);
        var panel = new RigPanel();

        // Each activation replaces the previous model, and each must fall back to the same label.
        foreach (var model in new Model[] { new ControlsModel<EmptyControls>(), new ControlsModel<FailingControls>(), new ControlsModel<UnresolvableControls>() })
        {
            session.Activate(model, doc);
            Assert.Equal("No controls found", LabelText(panel));
        }
    }

    [Fact]
    public void BoundControls_FollowAndSetTheirSignals()
    {
        var on = new Signal<bool>(true);
        var check = new CheckBox.For(on);
        Assert.True(check.Checked);
        on.Value = false;
        Assert.False(check.Checked);
        check.Checked = true;
        Assert.True(on.Value);
        // An indeterminate (null) check state writes false to the signal.
        check.Checked = null;
        Assert.False(on.Value);

        // System.Drawing.Color.FromArgb takes alpha first, while Eto's takes it last, so (128, 10,
        // 20, 30) maps to Eto (10, 20, 30, 128). An opaque colour maps to Eto's three-argument
        // form.
        var colour = new Signal<System.Drawing.Color>(System.Drawing.Color.FromArgb(128, 10, 20, 30));
        var picker = new ColorPicker.For(colour);
        Assert.Equal(Eto.Drawing.Color.FromArgb(10, 20, 30, 128), picker.Value);
        colour.Value = System.Drawing.Color.FromArgb(255, 40, 50, 60);
        Assert.Equal(Eto.Drawing.Color.FromArgb(40, 50, 60), picker.Value);
        picker.Value = Eto.Drawing.Color.FromArgb(1, 2, 3, 4);
        // Eto (1, 2, 3, 4) comes back with alpha 4. ToArgb compares only the channels, because
        // System.Drawing.Color equality also compares other state such as the colour's name.
        Assert.Equal(System.Drawing.Color.FromArgb(4, 1, 2, 3).ToArgb(), colour.Value.ToArgb());

        var number = new Signal<double>(0.5);
        var stepper = new NumericSetter.For(number);
        Assert.Equal(0.5, stepper.Value);
        number.Value = 1.25;
        Assert.Equal(1.25, stepper.Value);
        stepper.Value = 2.75;
        Assert.Equal(2.75, number.Value);

        var text = new Signal<string>("a");
        var box = new TextBox.For(text);
        Assert.Equal("a", box.Text);
        text.Value = "b";
        Assert.Equal("b", box.Text);
        box.Text = "c";
        Assert.Equal("c", text.Value);
    }

    [Fact]
    public void Slider_RoundsTheSignalToItsIntegerSteps()
    {
        var signal = new Signal<double>(2.6);
        var slider = new Slider.For(signal);
        // 2.6 rounds to the slider step 3, and 4.4 to 4, while a slider value goes back as an
        // exact double.
        Assert.Equal(3, slider.Value);
        signal.Value = 4.4;
        Assert.Equal(4, slider.Value);
        slider.Value = 7;
        Assert.Equal(7.0, signal.Value);
    }

    [Fact]
    public void DropDown_SelectsTheSignalsItemOnLoadAndOnChange()
    {
        var signal = new Signal<string>("b");
        var dropDown = new DropDown.For<string>(signal) { DataStore = ["a", "b", "c"] };
        // With no item selected before loading, SelectedIndex stays -1.
        Assert.Equal(-1, dropDown.SelectedIndex);

        // Loading selects "b", the signal's current item, at index 1.
        dropDown.OnLoadComplete();
        Assert.Equal(1, dropDown.SelectedIndex);
        signal.Value = "c";
        Assert.Equal(2, dropDown.SelectedIndex);
        dropDown.SelectedIndex = 0;
        Assert.Equal("a", signal.Value);
    }

    [Fact]
    public void Section_HeaderClickHidesAndShowsItsRows()
    {
        var field = new Ef.TextBox();
        var section = new Section("Posts", true, Section.Row("Name", field));
        // A section holds two panels, the clickable header label and the panel of rows.
        var parts = section.Controls.Cast<Ef.Panel>().ToArray();
        var header = Assert.IsType<Ef.Label>(parts[0].Content);
        var rows = parts[1];
        Assert.Contains(field, Descendants(rows));
        Assert.Equal("▼ Posts", header.Text);
        Assert.True(rows.Visible);

        // Each click flips both the arrow in the header and the rows' visibility.
        header.OnMouseDown(new Ef.MouseEventArgs());
        Assert.Equal("▶ Posts", header.Text);
        Assert.False(rows.Visible);

        header.OnMouseDown(new Ef.MouseEventArgs());
        Assert.Equal("▼ Posts", header.Text);
        Assert.True(rows.Visible);

        // A section created with false starts collapsed, with the right-pointing arrow and its
        // rows hidden.
        var collapsed = new Section("Beams", false).Controls.Cast<Ef.Panel>().ToArray();
        Assert.Equal("▶ Beams", ((Ef.Label)collapsed[0].Content).Text);
        Assert.False(collapsed[1].Visible);
    }
}
