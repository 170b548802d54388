/*
 * Checks a session's three output modes on a headless document. Preview draws parts into the
 * view's frame without adding objects. Document and Reference place objects tagged with the
 * Rig.Managed user string and update them in place when only attributes change. WithModel
 * activates TestModel and waits for the first frame, and Settle waits for the redraw that follows
 * each change batch. Switch sets the mode and rebuilds everything, which removes tagged objects
 * left from before.
 */
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig.Plugin;
using Rig.Rendering;
using Xunit;
using Color = System.Drawing.Color;

namespace Rig.Tests;

public class OutputTests
{
    /// <summary>
    /// Post 0 at the default height of 1, in red.
    /// </summary>
    private const string Post0 = "Curve 0,0,0 to 0,0,1 colour 255,0,0";

    // Activates TestModel (Preview) and lets the first batch (the posts' creation) land.
    private static void WithModel(Action<RigSession, RhinoDoc, PostSettings> test, Action<RhinoDoc> prepare = null)
    {
        var doc = RhinoDoc.CreateHeadless(null);
        prepare?.Invoke(doc);
        var session = new RigSession();
        try
        {
            var services = session.Activate(new TestModel(), doc);
            var frame = doc.Views.LastFrame;
            // Waits up to a second for the frame drawn for the first batch. SpinUntil returns
            // without failing if none arrives.
            SpinWait.SpinUntil(() => doc.Views.LastFrame != frame, 1000);
            test(session, doc, services.GetRequiredService<PostSettings>());
        }
        finally
        {
            session.DefaultOutputMode = null;
            session.DisablePreview(doc);
        }
    }

    // Waits for the next change batch: the session redraws after each.
    private static void Settle(RhinoDoc doc, Action write)
    {
        // The frame is captured before the write, so a frame drawn earlier cannot count as the
        // redraw.
        var frame = doc.Views.LastFrame;
        write();
        TestSupport.Until(() => doc.Views.LastFrame != frame);
    }

    /// <summary>
    /// Objects count as managed only when their Rig.Managed user string is "1".
    /// </summary>
    private static RhinoObject[] Managed(RhinoDoc doc)
        => doc.Objects.Where(o => o.Attributes.GetUserString("Rig.Managed") == "1").ToArray();

    private static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.Single(o => o.Attributes.Name == name);

    private static void Switch(RigSession session, RenderTarget? mode)
    {
        session.DefaultOutputMode = mode;
        session.RebuildAll();
    }

    [Fact]
    public void Preview_DrawsEachPartInItsColourAndReportsTheirBounds()
    {
        WithModel((_, doc, settings) =>
        {
            var frame = doc.Views.LastFrame;
            Assert.Contains(Post0, frame.Drawn);
            Assert.Contains("Curve 2,0,0 to 2,0,1 colour 255,0,0", frame.Drawn);
            Assert.Contains("Curve 0,0,5 to 10,0,5 colour 30,144,255", frame.Drawn); // no attributes: the layer's colour
            // The bounds span the posts and the beam, from the origin to x = 10 and z = 5.
            Assert.Equal("0,0,0 to 10,0,5", frame.BoundingBox.ToString());
            Assert.Empty(doc.Objects);

            Settle(doc, () => settings.Colour.Value = Color.Blue); // attributes only
            Assert.Contains("Curve 0,0,0 to 0,0,1 colour 0,0,255", doc.Views.LastFrame.Drawn);
        });
    }

    [Fact]
    public void ReferenceAndDocument_PlaceTaggedObjectsAndUpdateThemIncrementally()
    {
        // Both modes run the same checks. They differ only in whether the placed objects are
        // reference objects.
        foreach (var mode in new[] { RenderTarget.Document, RenderTarget.Reference })
        {
            WithModel((session, doc, settings) =>
            {
                Switch(session, mode);
                Assert.Equal(["Post0", "Post1", "TestBeam"], Managed(doc).Select(o => o.Attributes.Name).Order());
                Assert.All(Managed(doc), o => Assert.Equal(mode == RenderTarget.Reference, o.IsReference));
                Assert.DoesNotContain(Post0, doc.Views.LastFrame.Drawn);
                var (post, beam) = (Named(doc, "Post0").Id, Named(doc, "TestBeam").Id);

                // Height changes the post's geometry, so Post0 is replaced by an object with a new
                // Id. The beam does not depend on Height and keeps its Id.
                Settle(doc, () => settings.Height.Value = 2);
                Assert.Equal(3, Managed(doc).Length);
                Assert.NotEqual(post, Named(doc, "Post0").Id);
                Assert.Equal("0,0,0 to 0,0,2", Named(doc, "Post0").Geometry.GetBoundingBox(true).ToString());
                Assert.Equal(beam, Named(doc, "TestBeam").Id);
                post = Named(doc, "Post0").Id;

                // Label and colour only change attributes, so the same object is modified in place
                // and now carries the name Pole0.
                Settle(doc, () => { settings.Label.Value = "Pole"; settings.Colour.Value = Color.Blue; });
                var pole = Named(doc, "Pole0");
                Assert.Equal(post, pole.Id);
                Assert.Equal(Color.Blue.ToArgb(), pole.Attributes.ObjectColor.ToArgb());
                Assert.Equal(3, Managed(doc).Length);
            });
        }
    }

    [Fact]
    public void ModeChange_RemovesEveryManagedObjectFirstAndNonePlacesNothing()
    {
        // Adds two stale tagged objects, one of them a reference object, and one untagged object
        // that the session must leave alone.
        void Leftovers(RhinoDoc doc)
        {
            var tagged = new ObjectAttributes { Name = "stale" };
            tagged.SetUserString("Rig.Managed", "1");
            doc.Objects.Add(new Point(Point3d.Origin), tagged, null, false);
            doc.Objects.Add(new Point(Point3d.Origin), tagged, null, true);
            doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = "mine" }, null, false);
        }

        WithModel((session, doc, _) =>
        {
            // The first switch removes both stale objects, including the reference one, and places
            // exactly the three parts.
            Switch(session, RenderTarget.Reference);
            Assert.DoesNotContain(doc.Objects, o => o.Attributes.Name == "stale");
            Assert.All(Managed(doc), o => Assert.True(o.IsReference));
            Assert.Equal(3, Managed(doc).Length);

            Switch(session, RenderTarget.Document);
            Assert.All(Managed(doc), o => Assert.False(o.IsReference));
            Assert.Equal(3, Managed(doc).Length);

            Switch(session, RenderTarget.Preview);
            Assert.Empty(Managed(doc));
            Assert.Contains(Post0, doc.Views.LastFrame.Drawn);

            // With no mode, nothing is placed or drawn, and only the untagged object survives.
            Switch(session, null);
            Assert.Empty(Managed(doc));
            Assert.DoesNotContain(Post0, doc.Views.LastFrame.Drawn);
            Assert.Equal("mine", Assert.Single(doc.Objects).Attributes.Name);
        }, Leftovers);
    }
}
