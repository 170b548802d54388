/*
 * Describes a fence model: Configure registers Fence as the root, FenceControls as the panel,
 * Settings with Persist and a Rhino logger. Fence is made of Posts and Flag, whose computed values
 * read the signals of Settings, and the panel's controls edit those signals. Posts takes its count
 * from Settings.Count, and each Post takes its line, position and attributes from its ArrayIndex
 * and the settings. Flag follows the first point among the document's objects named Anchor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig;
using Rig.Logging;
using Rig.UI;

namespace Sample;

/// <summary>A fence: a row of posts, and a flag over the document's point named "Anchor".</summary>
public sealed class SampleModel : Model
{
    protected override void Configure(ModelBuilder builder)
    {
        builder.Root<Fence>();
        builder.Controls<FenceControls>();
        builder.Persist<Settings>();
        builder.Logging.AddRhinoLogger();
    }

    /// <summary>
    /// Resolved from Services on every read rather than cached, so each log call looks up
    /// ILogger&lt;SampleModel&gt; again.
    /// </summary>
    private ILogger Logger => Services.GetRequiredService<ILogger<SampleModel>>();

    public override void OnActivated() => Logger.LogInformation("Sample: OnActivated");

    public override void OnReloaded() => Logger.LogInformation("Sample: OnReloaded");

    public override void OnRebuilt() => Logger.LogInformation("Sample: OnRebuilt");
}

/// <summary>
/// Picks the axis along which Post spaces the posts.
/// </summary>
public enum Direction
{
    X,
    Y,
}

/// <summary>The values the panel edits; persisted to Sample.json on save.</summary>
public sealed class Settings : Component
{
    /// <summary>
    /// Held as a double although posts are counted whole; Posts rounds it.
    /// </summary>
    public Signal<double> Count { get; } = new(4);
    public Signal<double> Height { get; } = new(10);
    public Signal<bool> Wide { get; } = new(false);
    public Signal<string> Label { get; } = new("Post");
    public Signal<System.Drawing.Color> Colour { get; } = new(System.Drawing.Color.SaddleBrown);
    public Signal<Direction> Direction { get; } = new(Sample.Direction.X);
}

public sealed class Fence(Posts posts, Flag flag) : Component
{
    public Posts Posts => posts;
    public Flag Flag => flag;
}

public sealed class Posts(Settings settings) : PartArray<Post>
{
    /// <summary>
    /// Math.Round rounds halves to even: a Count of 4.5 gives 4 posts, 5.5 gives 6, and 4.6 gives
    /// 5.
    /// </summary>
    public override Computed<int> Count { get; } = new(() => (int)Math.Round(settings.Count.Value));
}

public sealed class Post(ArrayIndex index, Settings settings) : Part
{
    /// <summary>
    /// Every post is the same vertical line from the origin up to Height; Transform moves it into
    /// place.
    /// </summary>
    public override Computed<GeometryBase> Geometry { get; } =
        new(() => new LineCurve(Point3d.Origin, new Point3d(0, 0, settings.Height.Value)));

    public override Computed<Transform> Transform { get; } = new(() =>
    {
        // Posts are 2 units apart, or 4 when Wide: index 3 gives a step of 6, or 12, so that post
        // stands at (6, 0, 0) along X or at (0, 6, 0) along Y.
        var step = index.Value * (settings.Wide.Value ? 4.0 : 2.0);
        return settings.Direction.Value == Direction.X
            ? Rhino.Geometry.Transform.Translation(step, 0, 0)
            : Rhino.Geometry.Transform.Translation(0, step, 0);
    });

    /// <summary>
    /// Names are 1-based, so index 0 with the label Post is named Post 1; ColorFromObject makes
    /// Rhino use ObjectColor rather than the layer's colour.
    /// </summary>
    public override Computed<ObjectAttributes>? Attributes { get; } = new(() => new ObjectAttributes
    {
        Name = $"{settings.Label.Value} {index.Value + 1}",
        ObjectColor = settings.Colour.Value,
        ColorSource = ObjectColorSource.ColorFromObject,
    });
}

/// <summary>The document's objects named "Anchor", as the generated Document.Anchor would serve them.</summary>
public sealed class AnchorInput(RhinoDoc doc, ObjectChangeHub hub) : RhinoInput("Anchor", doc, hub);

/// <summary>A line up from the point named "Anchor", if the document has one; it follows the point.</summary>
public sealed class Flag(AnchorInput anchor, Settings settings) : Part
{
    // Parts set their values in initializers: the session tracks a part while its base constructor runs.
    public override Computed<GeometryBase> Geometry { get; } = new(() =>
        anchor.Geometries<Point>().FirstOrDefault() is { } point
            ? new LineCurve(point.Location, new Point3d(point.Location.X, point.Location.Y, point.Location.Z + settings.Height.Value))
            : null!);
}

public sealed class FenceControls(Settings settings) : IControls
{
    public IEnumerable<Eto.Forms.Control> Controls()
    {
        // The Direction drop-down gets the enum's values, boxed to object, as its items in
        // declaration order, X then Y, so item i is the Direction whose value is i.
        yield return new Section("Fence", true,
            Section.Row("Count", new NumericSetter.For(settings.Count)),
            Section.Row("Height", new Slider.For(settings.Height)),
            Section.Row("Wide", new CheckBox.For(settings.Wide)),
            Section.Row("Label", new TextBox.For(settings.Label)),
            Section.Row("Colour", new ColorPicker.For(settings.Colour)),
            Section.Row("Direction", new DropDown.For<Direction>(settings.Direction)
            {
                DataStore = Enum.GetValues<Direction>().Cast<object>(),
            }));
    }
}
