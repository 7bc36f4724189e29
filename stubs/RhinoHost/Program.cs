// Host example: stands in for the CAD host program. It loads the plug-in as the host does, makes a
// small model the active document and runs each command named on a line of standard input.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
  /// <summary>
  /// Unlike the real host, this example never loads a plug-in whose load time is WhenNeeded when
  /// one of its commands is first run, so such a plug-in's OnLoad is never called here and only an
  /// AtStartup plug-in gets its settings and other start-up work done before commands run.
  /// </summary>
  public static class Program
  {
    static int Main(string[] args)
    {
      if (args.Length < 1)
      {
        Console.Error.WriteLine("usage: mono RhinoHost.exe <path of DorveLio.dll> [model name]");
        return 2;
      }
      LoadPlugIn(Assembly.LoadFrom(args[0]));
      RhinoDoc.ActiveDoc = SampleModel(args.Length > 1 ? args[1] : "Sample.3dm");
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        if (line.Trim().Length > 0 && RhinoApp.RunScript(line, true))
          Console.WriteLine("{0}: {1}", line.Trim(), Command.LastCommandResult);
      }
      return 0;
    }

    /// <summary>
    /// Creates the assembly's plug-in, calls its OnLoad when it loads at start-up, then creates its
    /// commands.
    /// </summary>
    public static PlugIn LoadPlugIn(Assembly assembly)
    {
      Type[] types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();
      var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
      string errorMessage = "";
      // A failed OnLoad only prints its message here, and the loop below still creates the
      // commands, whereas the real host does not load a plug-in whose OnLoad fails.
      if (plugIn.LoadTime == PlugInLoadTime.AtStartup && plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
        Console.WriteLine(errorMessage);
      foreach (Type type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
        Activator.CreateInstance(type);
      return plugIn;
    }

    /// <summary>
    /// A model in millimetres: a layer with a mesh object and a one-face brep object, a child layer
    /// with an object coloured by object, a hidden layer with an object, the four standard views and
    /// one named view.
    /// </summary>
    public static RhinoDoc SampleModel(string name)
    {
      var doc = new RhinoDoc { Name = name, ModelUnitSystem = UnitSystem.Millimeters };
      var model = new Layer { Name = "Model", Color = Color.FromArgb(128, 128, 128) };
      doc.Layers.Add(model);
      var details = new Layer { Name = "Details", ParentLayerId = model.Id };
      doc.Layers.Add(details);
      var hidden = new Layer { Name = "Hidden", IsVisible = false };
      doc.Layers.Add(hidden);

      Mesh mesh = Square(10);
      mesh.Vertices.Add(20, 0, 0);
      mesh.Faces.AddFace(1, 4, 2);
      mesh.Normals.Add(new Vector3f(0, 0, 1));
      mesh.TextureCoordinates.Add(new Point2f(2, 0));
      var plastic = new Material { Name = "Plastic", DiffuseColor = Color.FromArgb(200, 30, 30), Reflectivity = 0.5 };
      var meshObject = new MeshObject(mesh) { Material = plastic };
      meshObject.Attributes.Name = "Panel";
      meshObject.Attributes.LayerIndex = model.Index;
      doc.Objects.Add(meshObject);

      var surface = NurbsSurface.Create(3, false, 2, 2, 2, 2);
      surface.KnotsU.AddRange(new[] { 0.0, 10.0 });
      surface.KnotsV.AddRange(new[] { 0.0, 10.0 });
      for (int u = 0; u < 2; u++)
        for (int v = 0; v < 2; v++)
          surface.Points.SetControlPoint(u, v, new ControlPoint(u * 10, v * 10, 5, 1));
      var face = new BrepFace(surface);
      var outer = new BrepLoop(BrepLoopType.Outer);
      double[] corners = { 0, 0, 10, 0, 10, 10, 0, 10, 0, 0 };
      for (int i = 0; i < 8; i += 2)
      {
        var trim = new NurbsCurve(2);
        trim.Knots.AddRange(new[] { 0.0, 1.0 });
        trim.Points.Add(new ControlPoint(corners[i], corners[i + 1], 0, 1));
        trim.Points.Add(new ControlPoint(corners[i + 2], corners[i + 3], 0, 1));
        outer.Trims.Add(new BrepTrim(trim));
      }
      face.Loops.Add(outer);
      var brep = new Brep();
      brep.Faces.Add(face);
      var brepObject = new BrepObject(brep);
      brepObject.RenderMeshes.Add(Square(10));
      brepObject.Attributes.LayerIndex = model.Index;
      doc.Objects.Add(brepObject);

      var detail = new MeshObject(Square(2));
      detail.Attributes.LayerIndex = details.Index;
      detail.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
      detail.Attributes.ObjectColor = Color.FromArgb(0, 0, 255);
      doc.Objects.Add(detail);
      var unseen = new MeshObject(Square(3));
      unseen.Attributes.LayerIndex = hidden.Index;
      doc.Objects.Add(unseen);

      doc.Views.Add(View("Top", true, new Point3d(0, 0, 100), new Vector3d(0, 0, -1), new Vector3d(0, 1, 0)));
      doc.Views.Add(View("Front", true, new Point3d(0, -100, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1)));
      doc.Views.Add(View("Right", true, new Point3d(100, 0, 0), new Vector3d(-1, 0, 0), new Vector3d(0, 0, 1)));
      RhinoView perspective = View("Perspective", false, new Point3d(60, -60, 40), new Vector3d(-1, 1, -0.5), new Vector3d(0, 0, 1));
      doc.Views.Add(perspective);
      doc.Views.ActiveView = perspective;
      var closeUp = new ViewportInfo { CameraLocation = new Point3d(5, -20, 10), CameraDirection = new Vector3d(0, 1, -0.5), CameraUp = new Vector3d(0, 0, 1) };
      doc.NamedViews.Add(new ViewInfo("Close-up", closeUp));
      return doc;
    }

    /// <summary>A size by size square in the xy plane, as one quad with normals and texture coordinates.</summary>
    static Mesh Square(float size)
    {
      var mesh = new Mesh();
      mesh.Vertices.Add(0, 0, 0);
      mesh.Vertices.Add(size, 0, 0);
      mesh.Vertices.Add(size, size, 0);
      mesh.Vertices.Add(0, size, 0);
      mesh.Faces.AddFace(0, 1, 2, 3);
      for (int i = 0; i < 4; i++)
      {
        mesh.Normals.Add(new Vector3f(0, 0, 1));
        mesh.TextureCoordinates.Add(new Point2f(i == 1 || i == 2 ? 1 : 0, i >= 2 ? 1 : 0));
      }
      return mesh;
    }

    static RhinoView View(string name, bool parallel, Point3d location, Vector3d direction, Vector3d up)
    {
      return new RhinoView(new RhinoViewport
      {
        Name = name, IsParallelProjection = parallel, CameraLocation = location,
        CameraDirection = direction, CameraUp = up, FrustumAspect = 1.5
      });
    }
  }
}
