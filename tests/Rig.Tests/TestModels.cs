/*
 * Defines a small model for the tests: a row of posts and one beam. A settings component holds
 * signals, and each post computes its geometry, position and attributes from them. The number of
 * posts comes from the Count signal. TestModel registers the root, an optional panel with a height
 * slider and persistence of the settings. It also counts its activation, reload and rebuild
 * callbacks. Static counters on the posts and the root let tests check how many were initialized
 * or destroyed.
 */
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig.Logging;
using Rig.UI;

namespace Rig.Tests;

// A user's model, as a test defines it: a row of posts and one beam.

public sealed class PostSettings : Component
{
    /// <summary>
    /// Count is a double; TestPosts casts it to int, so 2.9 gives 2 posts.
    /// </summary>
    public Signal<double> Count { get; } = new(2);
    public Signal<double> Height { get; } = new(1);
    public Signal<double> Offset { get; } = new(0);
    public Signal<Color> Colour { get; } = new(Color.Red);
    public Signal<string> Label { get; } = new("Post");
}

public sealed class TestPost(ArrayIndex index, PostSettings settings) : Part
{
    /// <summary>
    /// These counters are static, so they add up across every TestPost and every test in the run.
    /// </summary>
    public static int Initialized, Destroyed;

    public int Index => index.Value;

    public override Computed<GeometryBase> Geometry { get; } =
        new(() => new LineCurve(Point3d.Origin, new Point3d(0, 0, settings.Height.Value)));

    /// <summary>
    /// Posts are 2 units apart along x, shifted by Offset: index 1 with Offset 0.5 sits at x = 2.5.
    /// </summary>
    public override Computed<Transform> Transform { get; } =
        new(() => Rhino.Geometry.Transform.Translation(2 * index.Value + settings.Offset.Value, 0, 0));

    /// <summary>
    /// Names are Label plus index, such as "Post0"; ColorFromObject makes ObjectColor the colour
    /// shown.
    /// </summary>
    public override Computed<ObjectAttributes> Attributes { get; } = new(() => new ObjectAttributes
    {
        Name = $"{settings.Label.Value}{index.Value}",
        ObjectColor = settings.Colour.Value,
        ColorSource = ObjectColorSource.ColorFromObject,
    });

    public override void Initialize() => Initialized++;

    public override void Destroy() => Destroyed++;
}

public sealed class TestPosts(PostSettings settings) : PartArray<TestPost>
{
    public override Computed<int> Count { get; } = new(() => (int)settings.Count.Value);
}

public sealed class TestBeam : Part
{
    public override Computed<GeometryBase> Geometry { get; } =
        new(() => new LineCurve(new Point3d(0, 0, 5), new Point3d(10, 0, 5)));
}

public sealed class TestRoot(TestPosts posts, TestBeam beam, PostSettings settings) : Component
{
    public static int Initialized;

    public TestPosts Posts => posts;
    public TestBeam Beam => beam;
    public PostSettings Settings => settings;

    public override void Initialize() => Initialized++;
}

public sealed class TestControls(PostSettings settings) : IControls
{
    public IEnumerable<Eto.Forms.Control> Controls()
    {
        yield return new Section("Posts", true, Section.Row("Height", new Slider.For(settings.Height)));
    }
}

public class TestModel : Model
{
    public int Activated, Reloaded, Rebuilt;

    public bool WithControls { get; init; } = true;

    protected override void Configure(ModelBuilder builder)
    {
        builder.Root<TestRoot>();
        if (WithControls) builder.Controls<TestControls>();
        // Persisting PostSettings is what puts the "PostSettings" entry into the JSON written when
        // the document is saved.
        builder.Persist<PostSettings>();
        builder.Logging.AddRhinoLogger(); // Rig's loggers made after activation write where the model says
    }

    public IServiceProvider Provider => Services;

    public override void OnActivated() => Activated++;

    public override void OnReloaded() => Reloaded++;

    public override void OnRebuilt() => Rebuilt++;
}
