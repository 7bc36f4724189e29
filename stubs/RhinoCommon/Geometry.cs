// Stand-in for the CAD host's SDK (RhinoCommon): points, transforms, meshes, NURBS surfaces and
// curves, breps and extrusions, holding the data they are given.
using System.Collections.Generic;

namespace Rhino.Geometry
{
  public struct Point3d
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X, Y, Z;
  }

  public struct Vector3d
  {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X, Y, Z;
  }

  public struct Point3f
  {
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X, Y, Z;
  }

  public struct Vector3f
  {
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X, Y, Z;
  }

  public struct Point2f
  {
    public Point2f(float x, float y) { X = x; Y = y; }
    public float X, Y;
  }

  public struct Interval
  {
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0, T1;
    public double this[int index] { get { return index == 0 ? T0 : T1; } }
    public double Min { get { return System.Math.Min(T0, T1); } }
    public double Max { get { return System.Math.Max(T0, T1); } }
  }

  /// <summary>A 4x4 matrix, indexed [row, column].</summary>
  public class Transform
  {
    /// <summary>
    /// Transform is a class in this stub but a struct in RhinoCommon. Here a Transform read from a
    /// property is the held object itself, so writing through it changes the owner's matrix, and
    /// Identity gives a fresh instance on each read.
    /// </summary>
    readonly double[] m = new double[16];

    public double this[int row, int column]
    {
      get { return m[row * 4 + column]; }
      set { m[row * 4 + column] = value; }
    }

    public static Transform Identity
    {
      get
      {
        var xform = new Transform();
        for (int i = 0; i < 4; i++)
          xform[i, i] = 1.0;
        return xform;
      }
    }

    /// <summary>Row after row when rowDominant, else column after column.</summary>
    public float[] ToFloatArray(bool rowDominant)
    {
      var result = new float[16];
      for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
          result[rowDominant ? row * 4 + column : column * 4 + row] = (float)this[row, column];
      return result;
    }
  }

  public struct ControlPoint
  {
    public ControlPoint(double x, double y, double z, double weight)
    {
      Location = new Point3d(x, y, z);
      Weight = weight;
    }
    public Point3d Location;
    public double Weight;
  }

  public abstract class GeometryBase { }

  public enum MeshType { Render }

  public class MeshingParameters
  {
    public static MeshingParameters Default { get { return new MeshingParameters(); } }
  }

  /// <summary>A triangle repeats C as D.</summary>
  public struct MeshFace
  {
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A, B, C, D;
    public bool IsQuad { get { return C != D; } }
  }

  public class MeshVertexList : List<Point3f>
  {
    public int Add(float x, float y, float z)
    {
      Add(new Point3f(x, y, z));
      return Count - 1;
    }

    /// <summary>x, y and z of each vertex in turn.</summary>
    public float[] ToFloatArray()
    {
      var result = new float[Count * 3];
      for (int i = 0; i < Count; i++)
      {
        result[i * 3] = this[i].X;
        result[i * 3 + 1] = this[i].Y;
        result[i * 3 + 2] = this[i].Z;
      }
      return result;
    }
  }

  public class MeshFaceList : List<MeshFace>
  {
    public int AddFace(int a, int b, int c) { return AddFace(a, b, c, c); }
    public int AddFace(int a, int b, int c, int d)
    {
      Add(new MeshFace(a, b, c, d));
      return Count - 1;
    }
  }

  public class Mesh : GeometryBase
  {
    public MeshVertexList Vertices { get; } = new MeshVertexList();
    public MeshFaceList Faces { get; } = new MeshFaceList();
    public List<Vector3f> Normals { get; } = new List<Vector3f>();
    public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
  }

  public class NurbsCurveKnotList : List<double> { }

  public class NurbsSurfaceKnotList : List<double>
  {
    /// <summary>The knot that the full knot vector repeats at that end.</summary>
    public double SuperfluousKnot(bool start)
    {
      return start ? this[0] : this[Count - 1];
    }
  }

  public class NurbsSurfacePointList
  {
    readonly ControlPoint[,] points;

    internal NurbsSurfacePointList(int countU, int countV) { points = new ControlPoint[countU, countV]; }
    public int CountU { get { return points.GetLength(0); } }
    public int CountV { get { return points.GetLength(1); } }
    public ControlPoint GetControlPoint(int u, int v) { return points[u, v]; }
    public void SetControlPoint(int u, int v, ControlPoint cp) { points[u, v] = cp; }
  }

  /// <summary>
  /// Knots without the superfluous end knots: point count plus order minus 2 of them.
  /// </summary>
  public class NurbsSurface : GeometryBase
  {
    NurbsSurface(int orderU, int orderV, int pointCountU, int pointCountV)
    {
      OrderU = orderU;
      OrderV = orderV;
      Points = new NurbsSurfacePointList(pointCountU, pointCountV);
    }

    public static NurbsSurface Create(int dimension, bool isRational, int orderU, int orderV, int pointCountU, int pointCountV)
    {
      // Here dimension is ignored and no argument is checked, unlike RhinoCommon, which returns
      // null for invalid orders or point counts.
      return new NurbsSurface(orderU, orderV, pointCountU, pointCountV) { IsRational = isRational };
    }

    public int OrderU { get; }
    public int OrderV { get; }
    public bool IsRational { get; private set; }
    public NurbsSurfaceKnotList KnotsU { get; } = new NurbsSurfaceKnotList();
    public NurbsSurfaceKnotList KnotsV { get; } = new NurbsSurfaceKnotList();
    public NurbsSurfacePointList Points { get; }

    public bool MakeRational()
    {
      // Only the flag changes in this stub; RhinoCommon also converts the control points to
      // rational form.
      IsRational = true;
      return true;
    }

    public Interval Domain(int direction)
    {
      var knots = direction == 0 ? KnotsU : KnotsV;
      int order = direction == 0 ? OrderU : OrderV;
      return new Interval(knots[order - 2], knots[knots.Count - order + 1]);
    }
  }

  public class NurbsCurve : GeometryBase
  {
    public NurbsCurve(int order) { Order = order; }
    public int Order { get; }
    public NurbsCurveKnotList Knots { get; } = new NurbsCurveKnotList();
    public List<ControlPoint> Points { get; } = new List<ControlPoint>();
    public Interval Domain
    {
      get { return new Interval(Knots[Order - 2], Knots[Knots.Count - Order + 1]); }
    }
  }

  public enum BrepLoopType { Outer, Inner }

  public class BrepTrim
  {
    readonly NurbsCurve curve;

    public BrepTrim(NurbsCurve curve) { this.curve = curve; }
    public NurbsCurve ToNurbsCurve() { return curve; }
  }

  public class BrepLoop
  {
    public BrepLoop(BrepLoopType loopType) { LoopType = loopType; }
    public BrepLoopType LoopType { get; }
    public List<BrepTrim> Trims { get; } = new List<BrepTrim>();
  }

  public class BrepFace
  {
    readonly NurbsSurface surface;

    public BrepFace(NurbsSurface surface) { this.surface = surface; }
    public List<BrepLoop> Loops { get; } = new List<BrepLoop>();
    public NurbsSurface ToNurbsSurface() { return surface; }
  }

  public class Brep : GeometryBase
  {
    public List<BrepFace> Faces { get; } = new List<BrepFace>();

    public static Brep TryConvertBrep(GeometryBase geometry)
    {
      var extrusion = geometry as Extrusion;
      return extrusion != null ? extrusion.ToBrep() : geometry as Brep;
    }
  }

  /// <summary>Holds its brep form, which ToBrep returns.</summary>
  public class Extrusion : GeometryBase
  {
    readonly Brep brepForm;

    public Extrusion(Brep brepForm) { this.brepForm = brepForm; }
    public bool HasBrepForm { get { return brepForm != null; } }
    public Brep ToBrep() { return brepForm; }
  }
}
