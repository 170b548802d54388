/*
 * Tests the reactive core behind models. RigSession.Activate builds a model through dependency
 * injection, ChangeTracker turns signal writes into throttled ChangeBatch objects, Computed values
 * rerun only when what they last read changes, and named Rhino objects become keyed services. The
 * tracker tests collect batches in a BlockingCollection and take them with a five-second timeout.
 * After each batch they read the parts' values again, because a part is only notified of a change
 * after its values have been read. Session tests end by clearing the output mode and disabling the
 * preview.
 */
using System.Collections.Concurrent;
using Color = System.Drawing.Color;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig.Plugin;
using Xunit;

namespace Rig.Tests;

public class ModelTests
{
    /// <summary>
    /// Fails the test if no batch arrives within five seconds.
    /// </summary>
    private static ChangeBatch Next(BlockingCollection<ChangeBatch> batches)
    {
        Assert.True(batches.TryTake(out var batch, 5000), "no batch");
        return batch;
    }

    // What the renderer does after a batch: read the values, so the next change notifies again.
    private static void Read(params TestPost[] posts)
    {
        // Reading all three values re-arms the tracking for each post.
        foreach (var p in posts) _ = (p.Geometry.Value, p.Transform.Value, p.Attributes.Value);
    }

    [Fact]
    public void Activate_BuildsTheModelThroughDiAndRendersSignalChanges()
    {
        // The Initialized counters are static and shared with other tests, so they are recorded
        // first and only differences are checked.
        var (roots, posts) = (TestRoot.Initialized, TestPost.Initialized);
        var doc = RhinoDoc.CreateHeadless(null);
        var session = new RigSession();
        var model = new TestModel();
        try
        {
            var services = session.Activate(model, doc);

            var root = Assert.IsType<TestRoot>(session.ActiveModel);
            Assert.Same(services.GetRequiredService<PostSettings>(), root.Settings);
            // One root and two posts are built, matching the default Count of 2.
            Assert.Equal(1, TestRoot.Initialized - roots);
            Assert.Equal(2, TestPost.Initialized - posts);
            // Each post's Index comes from the ArrayIndex it was created with.
            Assert.Equal([0, 1], new[] { root.Posts[0].Index, root.Posts[1].Index });
            Assert.Equal(1, model.Activated);

            root.Settings.Height.Value = 3;
            // With Height 3, the post at x = 2 runs from z = 0 to z = 3. The redraw happens after
            // a throttled batch, so the test polls the last frame instead of checking at once.
            TestSupport.Until(() => doc.Views.LastFrame.Drawn.Contains("Curve 2,0,0 to 2,0,3 colour 255,0,0"));
        }
        finally
        {
            // Turning the output off before disabling the preview leaves no drawing active after
            // the test.
            session.DefaultOutputMode = null;
            session.DisablePreview(doc);
        }
    }

    [Fact]
    public void ChangeTracker_CollapsesQuickWritesIntoOneBatch()
    {
        var settings = new PostSettings();
        // Both posts share one PostSettings, so each write below affects both.
        TestPost a = new(new ArrayIndex(0), settings), b = new(new ArrayIndex(1), settings);
        var batches = new BlockingCollection<ChangeBatch>();
        var tracker = new ChangeTracker(batches.Add);
        tracker.Track(a);
        tracker.Track(b);
        // The first read subscribes the posts to the signals they use.
        Read(a, b);

        // Height is written twice and Offset once, with reads in between. All three writes fall
        // inside the throttle window.
        settings.Height.Value = 2;
        Read(a, b);
        settings.Height.Value = 3;
        Read(a, b);
        settings.Offset.Value = 1;
        Assert.Empty(batches); // throttled, not sent at once

        // The single batch lists each post once. It is ordered by Index only so it can be
        // compared.
        var batch = Next(batches);
        Assert.Equal(new Part[] { a, b }, batch.Dirty.OrderBy(p => ((TestPost)p).Index));
        Assert.Null(batch.AttributeDirty);
        // Nothing more arrives 300 ms later, which shows the three writes produced just one batch.
        Thread.Sleep(300);
        Assert.Empty(batches);
    }

    [Fact]
    public void ChangeTracker_SendsTransformChangesToDirtyAndAttributeChangesToAttributeDirty()
    {
        var settings = new PostSettings();
        var post = new TestPost(new ArrayIndex(0), settings);
        var batches = new BlockingCollection<ChangeBatch>();
        var tracker = new ChangeTracker(batches.Add);
        tracker.Track(post);
        // Reads the post, applies one write and returns the batch that follows.
        ChangeBatch After(Action write)
        {
            Read(post);
            write();
            return Next(batches);
        }

        // Offset moves the post, so the post lands in Dirty.
        var batch = After(() => settings.Offset.Value = 1);
        Assert.Equal([post], batch.Dirty);
        Assert.Null(batch.AttributeDirty);

        // Label only changes attributes, so the post lands in AttributeDirty and Dirty stays null.
        batch = After(() => settings.Label.Value = "Pole");
        Assert.Null(batch.Dirty);
        Assert.Equal([post], batch.AttributeDirty);

        // attributes and transform in one burst: the part is re-rendered, not also modified
        batch = After(() => { settings.Offset.Value = 2; settings.Colour.Value = Color.Blue; });
        Assert.Equal([post], batch.Dirty);
        Assert.Null(batch.AttributeDirty);
    }

    [Fact]
    public void ChangeTracker_CreatesAndDestroysPartArrayItemsWithTheCount()
    {
        var settings = new PostSettings();
        var services = new ServiceCollection().AddSingleton(settings).BuildServiceProvider();
        TestPosts posts;
        // TestPosts is constructed inside a ComponentActivator scope over a provider that holds
        // the settings. The using block ends that scope right after construction.
        using (ComponentActivator.Activate(services)) posts = new TestPosts(settings);
        var batches = new BlockingCollection<ChangeBatch>();
        var tracker = new ChangeTracker(batches.Add);
        var (initialized, destroyed) = (TestPost.Initialized, TestPost.Destroyed);
        int[] Indices(Part[] parts) => parts.Select(p => ((TestPost)p).Index).Order().ToArray();

        // Tracking the array sends its initial items, indices 0 and 1 for Count 2, as the first
        // batch.
        tracker.Track(posts);
        Assert.Equal([0, 1], Indices(Next(batches).Dirty));
        // Growing to 4 creates only the items at indices 2 and 3, which brings the total created
        // to 4.
        settings.Count.Value = 4;
        Assert.Equal([2, 3], Indices(Next(batches).Dirty));
        Assert.Equal(4, TestPost.Initialized - initialized);
        var grown = tracker.RegisteredComponents.ToArray();

        // Shrinking to 1 removes and destroys the three items from index 1 up. Only the first item
        // stays registered, and Dirty is null because nothing remaining changed.
        settings.Count.Value = 1;
        var batch = Next(batches);
        Assert.Equal([1, 2, 3], Indices(batch.Removed));
        Assert.All(batch.Removed, p => Assert.Contains(p, grown));
        Assert.Null(batch.Dirty);
        Assert.Equal(3, TestPost.Destroyed - destroyed);
        Assert.Equal([grown[0]], tracker.RegisteredComponents);

        // Growing back to 2 creates a fresh item at index 1 rather than reusing a removed one,
        // making 5 created in all.
        settings.Count.Value = 2;
        var item = Assert.Single(Next(batches).Dirty);
        Assert.DoesNotContain(item, grown);
        Assert.Equal(1, ((TestPost)item).Index);
        Assert.Equal(5, TestPost.Initialized - initialized);
    }

    [Fact]
    public void Computed_RerunsOnlyAfterAChangeOfWhatItLastRead()
    {
        var useA = new Signal<bool>(true);
        Signal<int> a = new(1), b = new(10);
        var runs = 0;
        // c reads either a or b, depending on useA, so what it depends on changes between runs.
        var c = new Computed<int>(() => { runs++; return useA.Value ? a.Value : b.Value; });
        var doubled = new Computed<int>(() => 2 * c.Value);

        Assert.Equal(2, doubled.Value);
        a.Value = 1;                      // the same value: no notification
        Assert.Equal(2, doubled.Value);
        Assert.Equal(1, runs);
        // The new value of a reruns c once, and doubled becomes 4.
        a.Value = 2;
        Assert.Equal(4, doubled.Value);
        Assert.Equal(2, runs);
        // c now reads b (10) instead of a, so doubled is 20 after a third run.
        useA.Value = false;
        Assert.Equal(20, doubled.Value);
        a.Value = 3;                      // no longer read
        Assert.Equal(20, doubled.Value);
        Assert.Equal(3, runs);
        // b is now a dependency, so writing 11 reruns c and doubled becomes 22.
        b.Value = 11;
        Assert.Equal(22, doubled.Value);
        Assert.Equal(4, runs);
    }

    /// <summary>
    /// Two points are named A and one line curve is named B, added in that order, so the test can
    /// index them as objects[0..2].
    /// </summary>
    private static RhinoDoc DocWithAAndB()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        doc.Objects.Add(new Point(new Point3d(1, 0, 0)), new ObjectAttributes { Name = "A" }, null, false);
        doc.Objects.Add(new Point(new Point3d(2, 0, 0)), new ObjectAttributes { Name = "A" }, null, false);
        doc.Objects.Add(new LineCurve(Point3d.Origin, new Point3d(0, 1, 0)), new ObjectAttributes { Name = "B" }, null, false);
        return doc;
    }

    private static void ActivateOn(RhinoDoc doc, Action<IServiceProvider> test)
    {
        var session = new RigSession();
        try
        {
            test(session.Activate(new TestModel(), doc));
        }
        finally
        {
            session.DefaultOutputMode = null;
            session.DisablePreview(doc);
        }
    }

    [Fact]
    public void Activate_RegistersKeyedServicesForNamedObjects()
    {
        var doc = DocWithAAndB();
        var objects = doc.Objects.ToArray();
        ActivateOn(doc, sp =>
        {
            // A single-object key resolves to the first object of that name, and an array key
            // resolves to all of them in document order.
            Assert.Same(objects[0], sp.GetRequiredKeyedService<RhinoObject>("A"));
            Assert.Equal(objects[..2], sp.GetRequiredKeyedService<RhinoObject[]>("A"));
            Assert.Equal(objects[..2], sp.GetRequiredKeyedService<RhinoInput>("A").Objects);
            Assert.Equal(2, sp.GetRequiredKeyedService<RhinoInput[]>("A").Length);
            // Geometry resolves by its own type or any base type. No object named A is a Curve, so
            // that lookup gives null, while B's LineCurve also answers to Curve and GeometryBase.
            Assert.Same(objects[0].Geometry, sp.GetRequiredKeyedService<Point>("A"));
            Assert.Equal(2, sp.GetRequiredKeyedService<Point[]>("A").Length);
            Assert.Equal(2, sp.GetRequiredKeyedService<GeometryBase[]>("A").Length);
            Assert.Null(sp.GetKeyedService<Curve>("A"));
            Assert.Same(objects[2].Geometry, sp.GetRequiredKeyedService<LineCurve>("B"));
            Assert.Same(objects[2].Geometry, sp.GetRequiredKeyedService<Curve>("B"));
            Assert.Same(objects[2].Geometry, sp.GetRequiredKeyedService<GeometryBase>("B"));
            Assert.Single(sp.GetRequiredKeyedService<Curve[]>("B"));
            Assert.Single(sp.GetRequiredKeyedService<LineCurve[]>("B"));
        });
    }

    [Fact]
    public void RhinoInput_RerunsComputationsOnChangesToObjectsOfItsName()
    {
        var doc = DocWithAAndB();
        ActivateOn(doc, sp =>
        {
            var input = sp.GetRequiredKeyedService<RhinoInput>("A");
            var runs = 0;
            // runs counts how often the computation executes, so each Expect checks both the
            // result and whether a rerun happened.
            var count = new Computed<int>(() => { runs++; return input.Objects.Length; });
            void Expect(int objects, int expectedRuns)
            {
                Assert.Equal(objects, count.Value);
                Assert.Equal(expectedRuns, runs);
            }
            void Rename(RhinoObject obj, string name)
            {
                var attributes = obj.Attributes.Duplicate();
                attributes.Name = name;
                doc.Objects.ModifyAttributes(obj.Id, attributes, true);
            }
            RhinoObject Named(string name) => doc.Objects.First(o => o.Attributes.Name == name);
            // The first read runs the computation once and finds both A points.
            Expect(2, 1);

            // Adding C, renaming B to D, and replacing or deleting D touch no object named A, so
            // nothing reruns.
            var c = doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = "C" }, null, false);
            Rename(Named("B"), "D");
            doc.Objects.Replace(Named("D").Id, new Point(Point3d.Origin));
            doc.Objects.Delete(Named("D"), true);
            Expect(2, 1);                                   // other names

            doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = "A" }, null, false);
            Expect(3, 2);
            // Renaming C to A brings it into the input, which now holds 4 objects.
            Rename(doc.Objects.FindId(c), "A");
            Expect(4, 3);
            // Renaming an A away drops it from the input, leaving 3.
            Rename(Named("A"), "E");
            Expect(3, 4);
            // Replacing an A's geometry keeps the count at 3 but still reruns, and the input then
            // holds the new geometry.
            doc.Objects.Replace(Named("A").Id, new Point(new Point3d(5, 5, 5)));
            Expect(3, 5);
            Assert.Contains(input.Objects, o => o.Geometry.GetBoundingBox(true).Min.X == 5);
            doc.Objects.Delete(Named("A"), true);
            Expect(2, 6);
            doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = "A" }, null, true);
            Assert.Equal(2, count.Value);                   // reference objects are not inputs
        });
    }
}
