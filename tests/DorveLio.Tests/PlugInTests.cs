/*
 * Runs the plug-in end to end through the host example. Each test gets its own temporary folder,
 * config root and freshly built sample document, then runs commands by name through
 * RhinoApp.RunScript, feeding standard input to the console save dialog. Exports are checked by
 * reading the written .bip file line by line. Renders are checked by reading only the lines a
 * command appended to the scene trace named by DORVELIO_RENDERER; removing that variable makes the
 * renderer unreachable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EltaLor;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoHost;
using Xunit;

// The plug-in, its commands and the active document are static, as in the host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveLio.Tests
{
  /// <summary>
  /// Loads the plug-in and runs its commands on the host example's sample model as the host does,
  /// then reads the trace that the connection library's stand-in writes.
  /// </summary>
  public class PlugInTests : IDisposable
  {
    /// <summary>
    /// Kept so Capture and Dispose can restore it; Dispose also covers a capture whose action threw
    /// before Capture put the writer back.
    /// </summary>
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// A new Guid in the 32-digit N format for each test instance, so no two tests share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dorvelio-" + Guid.NewGuid().ToString("N"));
    readonly string scene;
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts from an unchanged sample model
    /// even though tests hide objects, rename layers and add loops.
    /// </summary>
    readonly RhinoDoc doc = Program.SampleModel("Sample.3dm");

    public PlugInTests()
    {
      Directory.CreateDirectory(dir);
      scene = Path.Combine(dir, "scene.txt");
      // The load test shows that stale toolbar files are looked for under this root, so the
      // cleanup at load only reaches the temporary folder.
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
      Environment.SetEnvironmentVariable("DORVELIO_RENDERER", scene);
      Program.LoadPlugIn(typeof(DorveLioPlugin).Assembly);
      RhinoDoc.ActiveDoc = doc;
    }

    public void Dispose()
    {
      Console.SetOut(console);
      Directory.Delete(dir, true);
    }

    /// <summary>Runs the action with the given standard input and returns what it printed.</summary>
    string Capture(Action action, string input = "")
    {
      var output = new StringWriter();
      // With the default empty input, ReadLine returns null at once, which the save dialog takes
      // as cancel.
      Console.SetIn(new StringReader(input));
      Console.SetOut(output);
      action();
      Console.SetOut(console);
      return output.ToString();
    }

    string Run(string command, string input = "")
    {
      return Capture(() => RhinoApp.RunScript(command, false), input);
    }

    string[] Export()
    {
      // The answer has no extension; the file read below shows that the command adds .bip.
      Run("DorveLioExport", Path.Combine(dir, "model") + "\n");
      Assert.Equal(Result.Success, Command.LastCommandResult);
      return File.ReadAllLines(Path.Combine(dir, "model.bip"));
    }

    /// <summary>Runs the command and returns the lines it added to the renderer's scene.</summary>
    string[] Render(string command)
    {
      // The scene file grows across renders within one test, so the lines already there are
      // counted and skipped.
      int sent = File.Exists(scene) ? File.ReadAllLines(scene).Length : 0;
      Run(command);
      Assert.Equal(Result.Success, Command.LastCommandResult);
      return File.ReadAllLines(scene).Skip(sent).ToArray();
    }

    /// <summary>Runs the command with no renderer running, checks that it fails and returns what it printed.</summary>
    string RunWithoutRenderer(string command)
    {
      // Null removes the variable from the process; it is restored so later renders in the same
      // test still have their trace.
      Environment.SetEnvironmentVariable("DORVELIO_RENDERER", null);
      string output = Run(command);
      Assert.Equal(Result.Failure, Command.LastCommandResult);
      Environment.SetEnvironmentVariable("DORVELIO_RENDERER", scene);
      return output;
    }

    /// <summary>The lines from the first that starts with first up to the next that starts with last.</summary>
    static string[] Section(string[] lines, string first, string last)
    {
      var from = lines.SkipWhile(l => !l.StartsWith(first)).ToList();
      // FindIndex starts at 1, so the opening line cannot also close the section, and Take(index +
      // 1) keeps the closing line: "beginGroup Sample" to "setFlags 5" gives 4 lines. A missing
      // closing line gives -1 and an empty result. A missing opening line leaves an empty list, on
      // which FindIndex(1, ...) throws ArgumentOutOfRangeException.
      return from.Take(from.FindIndex(1, l => l.StartsWith(last)) + 1).ToArray();
    }

    [Fact]
    public void Load_DeletesStaleToolbarFilesOncePerVersion()
    {
      string config = Path.Combine(dir, "fresh");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
      var id = (GuidAttribute)typeof(DorveLioPlugin).Assembly.GetCustomAttributes(typeof(GuidAttribute), false)[0];
      string[] ruiFiles =
      {
        Path.Combine(config, "McNeel/Rhinoceros/6.0/UI/Plug-ins/DorveLio.rui"),
        Path.Combine(config, "McNeel/Rhinoceros/5.0/Plug-ins/DorveLio (" + id.Value + ")/settings/DorveLio.rui")
      };
      foreach (string rui in ruiFiles)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(rui));
        File.WriteAllText(rui, "");
      }

      Assert.Equal("", Capture(() => Program.LoadPlugIn(typeof(DorveLioPlugin).Assembly)));
      Assert.All(ruiFiles, rui => Assert.False(File.Exists(rui)));

      // Recreated after the first load, the file survives a second load of the same version.
      File.WriteAllText(ruiFiles[0], "");
      Program.LoadPlugIn(typeof(DorveLioPlugin).Assembly);
      Assert.True(File.Exists(ruiFiles[0]));
    }

    [Fact]
    public void Export_WritesTheDocumentToTheChosenFileAndNothingWhenCancelled()
    {
      string[] trace = Export();

      string bip = Path.Combine(dir, "model.bip");
      Assert.Equal(new[] { "openFile " + bip, "setMeterScale 1000", "beginCamera Top" }, trace.Take(3));
      Assert.True(Array.IndexOf(trace, "endCamera") < Array.IndexOf(trace, "beginGroup Sample"));
      // Flags add up GroupFlags bits: the document group Sample gets 1 (luxGROUP_SKIP), and the
      // layer group Model gets 5, SKIP plus NOT_VISIBLE_TO_CAMERA (1 + 4).
      Assert.Equal(new[] { "beginGroup Sample", "setFlags 1", "beginGroup Model", "setFlags 5" },
                   Section(trace, "beginGroup Sample", "setFlags 5"));
      // The id is appended in the default hyphenated Guid form, upper-cased. Flags 14 are
      // NOT_LONG_LIVE, NOT_VISIBLE_TO_CAMERA and REMOVE_UNUSED_OBJECTS (2 + 4 + 8).
      string panelGroup = "beginGroup Panel(" + doc.Objects.First().Id.ToString().ToUpper() + ")";
      Assert.Equal(new[] { panelGroup, "setFlags 14", "beginTriangleObject Panel" }, Section(trace, panelGroup, "beginTriangleObject"));
      // Nine indices make three triangles: 0 1 2 and 0 2 3 share the diagonal 0-2, as a quad 0 1 2
      // 3 splits, then 1 4 2.
      Assert.Contains("addIndices 9 0 1 2 0 2 3 1 4 2", trace);
      Assert.Contains("setMaterialName Plastic", trace);
      Assert.Equal("closeFile", trace.Last());

      File.Delete(bip);
      Run("DorveLioExport", "");
      Assert.Equal(Result.Failure, Command.LastCommandResult);
      Assert.Empty(Directory.GetFiles(dir, "*.bip"));
    }

    [Fact]
    public void Render_SendsOnlyChangedObjectsWhileTheRendererHoldsTheModel()
    {
      Assert.Equal("", RunWithoutRenderer("DorveLioRender"));

      string[] first = Render("DorveLioRender");
      // The empty document name leaves two spaces. The last field, 7, is the stub's
      // RhinoApp.ExeVersion.
      Assert.Equal(new[] { "connect  12 99 0 7", "setMeterScale 1000", "setActiveCam Perspective" }, first.Take(3));
      Assert.Contains("beginTriangleObject Panel", first);

      string[] second = Render("DorveLioRender");
      // Skip(1) drops the group line, whose id varies. The unchanged object gets flags 6 (2 + 4),
      // without REMOVE_UNUSED_OBJECTS, and no geometry.
      Assert.Equal(new[] { "setFlags 6", "endGroup" }, Section(second, "beginGroup Panel(", "endGroup").Skip(1));
      Assert.DoesNotContain(second, l => l.StartsWith("beginTriangleObject") || l.StartsWith("beginNURBSObject"));

      // With the trace emptied, the renderer holds nothing, so the next render sends the geometry
      // again.
      File.WriteAllText(scene, "");
      Assert.Contains("beginTriangleObject Panel", Render("DorveLioRender"));
    }

    [Fact]
    public void Update_SendsTheDocumentNameAndShowsAMessageWithoutRenderer()
    {
      Assert.Contains("A connection error occurred", RunWithoutRenderer("DorveLioUpdate"));
      Assert.Equal("connect Sample 12 99 1 7", Render("DorveLioUpdate")[0]);
    }

    [Fact]
    public void Export_TakesTheObjectsMaterialThenItsColourThenItsLayersColour()
    {
      string image = Path.Combine(dir, "wood.png");
      File.WriteAllText(image, "");
      var wood = new Texture { FileName = image };
      // The UV scale of 2 by 4 shows up below as the texture scale 0.5 0.25, its reciprocals.
      wood.UvwTransform[0, 0] = 2;
      wood.UvwTransform[1, 1] = 4;
      Material plastic = doc.Objects.First().GetMaterial(true);
      plastic.SetTexture(wood, TextureType.Bitmap);
      // This file does not exist, so no setBumpTexture line is written, though setBumpTextureScale
      // 1 1 still is.
      plastic.SetTexture(new Texture { FileName = Path.Combine(dir, "missing.png") }, TextureType.Bump);

      string[] trace = Export();

      // 0.784314 and 0.117647 are 200/255 and 30/255 rounded to six digits.
      Assert.Equal(new[]
      {
        "setMaterialName Plastic", "setDiffuse 0.784314 0.117647 0.117647", "setSpecular 0.5 0.5 0.5",
        "setDiffuseTexture " + image, "setDiffuseTextureScale 0.5 0.25", "setBumpTextureScale 1 1", "endTriangleObject"
      }, Section(trace, "setMaterialName Plastic", "endTriangleObject"));
      // An object with its own colour gets a material named after that colour; one using its
      // layer's colour gets one named after the layer and that colour.
      Assert.Contains("setMaterialName Color:0:0:255", trace);
      Assert.Contains("setMaterialName Model:128:128:128", trace);
    }

    [Fact]
    public void Export_LeavesOutHiddenLayersAndObjects()
    {
      doc.Objects.First().Attributes.Visible = false;

      string[] trace = Export();

      Assert.DoesNotContain(trace, l => l.StartsWith("beginGroup Hidden") || l.StartsWith("beginGroup Panel"));
      Assert.Contains("beginGroup Details", trace);
    }

    [Fact]
    public void Render_SendsGeometryAgainAfterALayerOrMaterialChange()
    {
      Render("DorveLioRender");
      // Objects on the renamed layer are sent again under the new name, while Panel, unchanged, is
      // not.
      doc.Layers.First(l => l.Name == "Details").Name = "Trim";

      string[] renamed = Render("DorveLioRender");
      Assert.Contains("beginTriangleObject Trim", renamed);
      Assert.DoesNotContain("beginTriangleObject Panel", renamed);

      doc.Objects.First(o => o.Attributes.ColorSource == ObjectColorSource.ColorFromObject).Attributes.ObjectColor = Color.Lime;
      string[] recoloured = Render("DorveLioRender");
      Assert.Contains("setMaterialName Color:0:255:0", recoloured);
      Assert.DoesNotContain("beginTriangleObject Panel", recoloured);

      Layer trim = doc.Layers.First(l => l.Name == "Trim");
      // A hidden layer's group is left out; once the layer is shown again, its objects are sent in
      // full.
      trim.IsVisible = false;
      Assert.DoesNotContain("beginGroup Trim", Render("DorveLioRender"));
      trim.IsVisible = true;
      Assert.Contains("beginTriangleObject Trim", Render("DorveLioRender"));

      string image = Path.Combine(dir, "wood.png");
      File.WriteAllText(image, "");
      doc.Objects.First().GetMaterial(true).SetTexture(new Texture { FileName = image }, TextureType.Bitmap);
      Assert.Contains("setDiffuseTexture " + image, Render("DorveLioRender"));
    }

    [Fact]
    public void Export_WritesNurbsFacesWithPaddedKnotsAndFlaggedTrimLoops()
    {
      BrepFace face = doc.Objects.OfType<BrepObject>().Single().BrepGeometry.Faces[0];
      // Domain takes knots[order - 2] and knots[count - order + 1], here knots[0] and knots[1], so
      // the v domain becomes 0 to 20.
      face.ToNurbsSurface().KnotsV[1] = 20;
      var hole = new NurbsCurve(2);
      // Order 2 with two points stores two knots (point count plus order minus 2); the trace pads
      // them to 0 0 3 3, with domain 0 to 3.
      hole.Knots.AddRange(new[] { 0.0, 3.0 });
      hole.Points.Add(new ControlPoint(2, 2, 0, 1));
      hole.Points.Add(new ControlPoint(4, 4, 0, 1));
      var inner = new BrepLoop(BrepLoopType.Inner);
      inner.Trims.Add(new BrepTrim(hole));
      face.Loops.Add(inner);

      string[] trace = Export();

      Assert.Equal(new[]
      {
        "beginNURBSObject Model", "setNURBSParams 0 10 0 20 2 2", "addSurfaceKnots 4 0 0 10 10 4 0 0 20 20",
        "addSurfaceControlPoint 0 0 5 1", "addSurfaceControlPoint 10 0 5 1",
        "addSurfaceControlPoint 0 10 5 1", "addSurfaceControlPoint 10 10 5 1", "addTrimCount 4", "addTrimInside 1"
      }, Section(trace, "beginNURBSObject", "addTrimInside"));
      // The added inner loop is flagged 0, and its trim points drop z, leaving x, y and weight.
      Assert.Equal(new[]
      {
        "addTrimCount 1", "addTrimInside 0", "addTrimOrder 2", "addTrimKnots 4 0 0 3 3", "addTrimDomain 0 3",
        "addTrimControlPoint 2 2 1", "addTrimControlPoint 4 4 1", "setMaterialName Model:128:128:128"
      }, Section(trace, "addTrimCount 1", "setMaterialName"));
    }

    [Fact]
    public void Export_WritesABlockInstanceWithItsTransform()
    {
      // The part shares the sample mesh object's geometry and is reachable only through the
      // block's definition, not through the document.
      var part = new MeshObject(doc.Objects.OfType<MeshObject>().First().MeshGeometry);
      Transform move = Transform.Identity;
      move[0, 3] = 5;
      move[1, 3] = 6;
      move[2, 3] = 7;
      var block = new InstanceObject(new InstanceDefinition(new[] { part }), move);
      block.Attributes.Name = "Block";
      doc.Objects.Add(block);

      string[] group = Section(Export(), "beginGroup Block(", "transform");

      Assert.Contains("beginTriangleObject Model", group);
      // The matrix goes column after column, so the translation 5 6 7 in column 3 lands at
      // positions 12 to 14 of the 16 values.
      Assert.Equal("transform 16 1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1", group.Last());
    }

    [Fact]
    public void Export_WritesEachCameraNameOnceWithTheFieldOfViewOfItsShape()
    {
      doc.Views.First(v => v.ActiveViewport.Name == "Top").ActiveViewport.FrustumAspect = 0.5;
      doc.NamedViews.Add(new ViewInfo("Top", new ViewportInfo()));

      string[] trace = Export();

      // Top appears once with 26.9915, so the viewport's camera is the one kept; the named view,
      // at aspect 1, would give 39.5978.
      Assert.Single(trace, l => l == "beginCamera Top");
      // Both values fit a 50 mm lens on a 36 by 24 mm frame: 2·atan(18/50) gives 39.5978 degrees
      // at aspect 1, and 2·atan(12/50) gives 26.9915 degrees at aspect 0.5.
      Assert.Contains("setFov 26.9915", Section(trace, "beginCamera Top", "endCamera"));
      Assert.Contains("setFov 39.5978", Section(trace, "beginCamera Perspective", "endCamera"));
    }
  }
}
