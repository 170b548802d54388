/*
 * Checks document code generation and the lookups that generated code calls. Each generation test
 * makes a temporary directory holding an empty Fence.csproj and a headless document, runs
 * DocumentCodeGenerator.Generate with the namespace "Fence", and reads back Document.cs, getting
 * null when no file was written. The tests assert exact emitted accessor lines, suffixes for
 * clashing identifiers, names that are skipped, and when the file is left untouched. The
 * identifier policy is also tested on its own. The last test opens a document so it becomes
 * active, then calls the lookup bases through a nested subclass.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig.Generation;
using Xunit;

namespace Rig.Tests;

public class GenerationTests
{
    private static (RhinoDoc Doc, string Dir) ProjectWithDocument()
    {
        // The csproj written here is what lets Generate write anything; the last generation test
        // shows that a directory without one gets no Document.cs.
        var dir = TestSupport.TempDirectory();
        File.WriteAllText(Path.Combine(dir, "Fence.csproj"), "<Project />");
        return (RhinoDoc.CreateHeadless(null), dir);
    }

    private static string Generate(RhinoDoc doc, string dir)
    {
        // The generator's return value is ignored; whether a file was written is judged only by
        // Document.cs existing afterwards.
        DocumentCodeGenerator.Generate(doc, dir, "Fence");
        var path = Path.Combine(dir, "Document.cs");
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Every point sits at the origin; only the name and the reference flag vary, and these are
    /// what decide whether the generator emits an accessor.
    /// </summary>
    private static void AddPoint(RhinoDoc doc, string name, bool reference = false)
        => doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = name }, null, reference);

    [Fact]
    public void Generate_EmitsEverySectionOfTheDocument()
    {
        // Only the directory is taken from the helper; the document comes from TestSupport, so the
        // csproj is the sole thing reused here.
        var dir = ProjectWithDocument().Dir;
        var doc = TestSupport.DocumentWithEveryKindOfName();

        var source = Generate(doc, dir);

        Assert.Contains("namespace Fence;", source);
        Assert.Contains("public class Document : Rig.Document", source);
        // Expected lines are exact text: "gate post" is pascalized to GatePost while the raw name
        // stays in the string literal, and "sheet 1" becomes Sheet1 the same way.
        Assert.Contains("public sealed class GatePost(RhinoDoc doc, ObjectChangeHub objectChangeHub) : RhinoInput(\"gate post\", doc, objectChangeHub);", source);
        Assert.Contains("public sealed class GatePosts(", source);
        Assert.Contains("public static Layer Walls => FindByName(\"walls\");", source);
        Assert.Contains("public static Material Oak => FindByName(\"oak\");", source);
        Assert.Contains("public static InstanceDefinition Chair => FindByName(\"chair\");", source);
        Assert.Contains("public static ViewInfo Front => FindByName(\"front\");", source);
        Assert.Contains("public static ConstructionPlane Tilted => FindByName(\"tilted\");", source);
        Assert.Contains("public static Group Posts => FindByName(\"posts\");", source);
        Assert.Contains("public static DimensionStyle Metric => FindByName(\"metric\");", source);
        Assert.Contains("public static Linetype Dashed => FindByName(\"dashed\");", source);
        Assert.Contains("public static HatchPattern Grid => FindByName(\"grid\");", source);
        Assert.Contains("public static RhinoPageView Sheet1 => FindByName(\"sheet 1\");", source);
        Assert.Contains("public static string Client => GetValue(\"client\");", source);
    }

    [Fact]
    public void Generate_MakesIdentifiersUniqueAndSkipsWhatItCannotName()
    {
        var (doc, dir) = ProjectWithDocument();
        AddPoint(doc, "post");
        AddPoint(doc, "post");          // a duplicate name: the getter could not tell them apart
        AddPoint(doc, "linked", reference: true);
        AddPoint(doc, "***");           // no identifier
        doc.Layers.Add(new Layer { Name = "my layer" });
        doc.Layers.Add(new Layer { Name = "My-Layer" });
        doc.Layers.Add(new Layer { Name = "gone", IsDeleted = true });

        var source = Generate(doc, dir);

        // Counts the lines containing exactly "class Post(", so the two "post" points must yield a
        // single such declaration.
        Assert.Single(source.Split('\n'), l => l.Contains("class Post("));
        // A reference object and a name without letters or digits both leave no trace in the
        // output, and neither does the deleted layer below.
        Assert.DoesNotContain("linked", source);
        Assert.DoesNotContain("***", source);
        Assert.Contains("public static Layer MyLayer => FindByName(\"my layer\");", source);
        // "my layer" and "My-Layer" both pascalize to MyLayer, so the second gets the _2 suffix,
        // while FindByName still gets each raw name.
        Assert.Contains("public static Layer MyLayer_2 => FindByName(\"My-Layer\");", source);
        Assert.DoesNotContain("gone", source);
    }

    [Fact]
    public void Generate_LeavesAnUnchangedFileAloneAndWritesNothingWithoutTheCsproj()
    {
        var (doc, dir) = ProjectWithDocument();
        AddPoint(doc, "post");
        Generate(doc, dir);
        var path = Path.Combine(dir, "Document.cs");
        // Backdating the file lets the next run show whether it was rewritten: identical output
        // must leave the 2020 time in place.
        File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));

        Generate(doc, dir);
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(path));

        // A new object changes the output, so this run must rewrite the file.
        AddPoint(doc, "rail");
        Assert.Contains("class Rail(", Generate(doc, dir));

        var noProject = TestSupport.TempDirectory();
        Assert.Null(Generate(doc, noProject));
    }

    [Fact]
    public void IdentifierPolicy_PascalizesNamesAndRefusesNamesWithoutLettersOrDigits()
    {
        var policy = CSharpIdentifierPolicy.Instance;
        // Maps a refused name to null so each case fits on one line.
        string Identifier(string raw) => policy.TryCreate(raw, out var identifier, out _) ? identifier : null;

        Assert.Equal("FrontWall", Identifier("front wall"));
        Assert.Equal("FrontWall", Identifier("front_wall"));
        // Traced: the runs "Layer", "a" and "1" become "Layer", "A" and "1", giving LayerA1;
        // upper-casing a digit changes nothing.
        Assert.Equal("LayerA1", Identifier("Layer::a-1"));
        Assert.Equal("MyLayer", Identifier("myLayer"));      // the casing inside a word is kept
        Assert.Equal("_3dView", Identifier("3d view"));     // an identifier cannot start with a digit
        // char.IsLetterOrDigit accepts non-ASCII letters, so "ö" and "ß" are kept and only the
        // first letter is upper-cased.
        Assert.Equal("Größe", Identifier("größe"));

        // Only separators means an empty builder, so TryCreate returns false with a null
        // identifier and a non-empty diagnostic.
        Assert.False(policy.TryCreate("--- ***", out var none, out var diagnostic));
        Assert.Null(none);
        Assert.NotEmpty(diagnostic);
    }

    [Fact]
    public void DocumentBases_LookTheNamesUpInTheActiveDocument()
    {
        // Open makes the document active, which the lookups read; a headless document would not be
        // active.
        var doc = RhinoDoc.Open(Path.Combine(TestSupport.TempDirectory(), "Lookup.3dm"), out _);
        doc.Layers.Add(new Layer { Name = "walls" });
        doc.Materials.Add(new Material { Name = "oak" });
        doc.NamedViews.Add(new ViewInfo { Name = "front" });
        doc.Views.AddPageView("sheet");
        doc.Strings.SetString("client", "Acme");

        // Index 0 is each table's only entry in this fresh document.
        Assert.Same(doc.Layers[0], Lookups.Layer("walls"));
        Assert.Same(doc.Materials[0], Lookups.Material("oak"));
        Assert.Same(doc.NamedViews[0], Lookups.View("front"));
        // The page view from AddPageView is not kept, so the result is checked through its
        // PageName.
        Assert.Equal("sheet", Lookups.Layout("sheet").PageName);
        Assert.Equal("Acme", Lookups.String("client"));
        // A name with no entry gives null rather than an exception.
        Assert.Null(Lookups.Layer("roof"));
        Assert.Null(Lookups.Material("pine"));
    }

    // What the generated accessors call.
    private sealed class Lookups : Document
    {
        public static Layer Layer(string name) => LayerLookup.Find(name);
        public static Material Material(string name) => MaterialLookup.Find(name);
        public static ViewInfo View(string name) => ViewLookup.Find(name);
        public static Rhino.Display.RhinoPageView Layout(string name) => LayoutLookup.Find(name);
        public static string String(string key) => StringLookup.Find(key);

        /// <summary>
        /// Each nested class derives from one lookup base so it can call FindByName or GetValue the
        /// same way generated accessors do.
        /// </summary>
        private sealed class LayerLookup : LayersBase { public static Layer Find(string n) => FindByName(n); }
        private sealed class MaterialLookup : MaterialsBase { public static Material Find(string n) => FindByName(n); }
        private sealed class ViewLookup : NamedViewsBase { public static ViewInfo Find(string n) => FindByName(n); }
        private sealed class LayoutLookup : LayoutsBase { public static Rhino.Display.RhinoPageView Find(string n) => FindByName(n); }
        private sealed class StringLookup : DocumentStringsBase { public static string Find(string k) => GetValue(k); }
    }
}
