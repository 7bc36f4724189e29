/*
 * Wraps the exported functions of DorveLioConnect.dll, through which the plug-in streams cameras,
 * groups, materials, triangle meshes and trimmed NURBS surfaces either into a file (openFile to
 * closeFile) or to a renderer (connect to disconnect). Each text argument goes through a private
 * extern whose public wrapper first copies the bytes with a zero appended. Numbers and arrays pass
 * straight through. The order of the begin, set and end calls can be read from the traces the
 * tests check.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorveLio
{
  /// <summary>
  /// Calls into the renderer's connection library. Names, paths and texts come in as UTF-8 bytes
  /// without a terminating zero; zeroTerminated appends it so the native side reads them whole.
  /// Bool results and arguments are the native side's int.
  /// </summary>
  static class UnsafeNativeMethods
  {
    /// <summary>
    /// Every import names only this bare file name, while setup hands LoadLibrary the full path
    /// beside the plug-in.
    /// </summary>
    const string Lib = "DorveLioConnect.dll";

    /// <summary>
    /// Loads the connection library from the plug-in assembly's own folder. Returns false when it
    /// cannot be loaded.
    /// </summary>
    public static bool setup()
    {
      DllLoadUtils loader = new DllLoadUtilsWindows();
      // Assembly.Location is the full path of the loaded plug-in file, so dir is the folder it was
      // loaded from.
      string dir = Path.GetDirectoryName(typeof(UnsafeNativeMethods).Assembly.Location);
      // IntPtr.Zero is a failed load; the module handle is not kept.
      return loader.LoadLibrary(Path.Combine(dir, Lib)) != IntPtr.Zero;
    }

    /// <summary>
    /// New byte arrays start zeroed, so the extra last byte is the terminator: the 3 bytes of "Top"
    /// become 4, the last one 0. An empty array gives a single zero byte, an empty C string. A null
    /// array throws NullReferenceException at text.Length before any native call.
    /// </summary>
    static byte[] zeroTerminated(byte[] text)
    {
      byte[] result = new byte[text.Length + 1];
      Buffer.BlockCopy(text, 0, result, 0, text.Length);
      return result;
    }

    /// <summary>
    /// The extern is private under a Z name, and EntryPoint keeps the native name, so callers can
    /// only reach it through the wrapper that adds the terminator.
    /// </summary>
    [DllImport(Lib, EntryPoint = "openFile")] static extern void openFileZ(byte[] path);
    public static void openFile(byte[] path) { openFileZ(zeroTerminated(path)); }
    [DllImport(Lib)] public static extern void closeFile();

    [DllImport(Lib, EntryPoint = "connect")]
    static extern bool connectZ(byte[] docName, int version, int b, bool flag, byte[] hostVersion);
    /// <summary>
    /// Only the two texts get terminators; version, b and flag go as they are. In the tests'
    /// traces, Render passes an empty document name with flag 0 and Update passes the name with
    /// flag 1.
    /// </summary>
    public static bool connect(byte[] docName, int version, int b, bool flag, byte[] hostVersion)
    {
      return connectZ(zeroTerminated(docName), version, b, flag, zeroTerminated(hostVersion));
    }
    [DllImport(Lib)] public static extern bool hadModel();
    [DllImport(Lib)] public static extern void disconnect();

    [DllImport(Lib)] public static extern void setMeterScale(float scale);
    [DllImport(Lib, EntryPoint = "setActiveCam")] static extern void setActiveCamZ(byte[] name);
    public static void setActiveCam(byte[] name) { setActiveCamZ(zeroTerminated(name)); }

    [DllImport(Lib, EntryPoint = "beginCamera")] static extern void beginCameraZ(byte[] name);
    public static void beginCamera(byte[] name) { beginCameraZ(zeroTerminated(name)); }
    [DllImport(Lib)] public static extern void setLocation(double x, double y, double z);
    [DllImport(Lib)] public static extern void setDirection(double x, double y, double z);
    [DllImport(Lib)] public static extern void setUp(double x, double y, double z);
    [DllImport(Lib)] public static extern void setProjection(bool parallel);
    [DllImport(Lib)] public static extern void setFov(double fov);
    [DllImport(Lib)] public static extern void endCamera();

    [DllImport(Lib, EntryPoint = "beginGroup")] static extern void beginGroupZ(byte[] name);
    public static void beginGroup(byte[] name) { beginGroupZ(zeroTerminated(name)); }
    [DllImport(Lib)] public static extern void setFlags(int flags);
    /// <summary>
    /// No count travels with the matrix. The traced call shows 16 values with the translation at
    /// positions 12 to 14, which is the column-after-column layout of
    /// Transform.ToFloatArray(false).
    /// </summary>
    [DllImport(Lib)] public static extern void transform(float[] matrix);
    [DllImport(Lib)] public static extern void endGroup();

    [DllImport(Lib, EntryPoint = "setMaterialName")] static extern void setMaterialNameZ(byte[] name);
    public static void setMaterialName(byte[] name) { setMaterialNameZ(zeroTerminated(name)); }
    [DllImport(Lib)] public static extern void setDiffuse(float r, float g, float b);
    [DllImport(Lib)] public static extern void setSpecular(float r, float g, float b);
    [DllImport(Lib, EntryPoint = "setDiffuseTexture")] static extern void setDiffuseTextureZ(byte[] path);
    public static void setDiffuseTexture(byte[] path) { setDiffuseTextureZ(zeroTerminated(path)); }
    [DllImport(Lib)] public static extern void setDiffuseTextureScale(float u, float v);
    [DllImport(Lib, EntryPoint = "setBumpTexture")] static extern void setBumpTextureZ(byte[] path);
    public static void setBumpTexture(byte[] path) { setBumpTextureZ(zeroTerminated(path)); }
    [DllImport(Lib)] public static extern void setBumpTextureScale(float u, float v);
    [DllImport(Lib, EntryPoint = "setOpacityTexture")] static extern void setOpacityTextureZ(byte[] path);
    public static void setOpacityTexture(byte[] path) { setOpacityTextureZ(zeroTerminated(path)); }
    [DllImport(Lib)] public static extern void setOpacityTextureScale(float u, float v);

    [DllImport(Lib, EntryPoint = "beginTriangleObject")] static extern void beginTriangleObjectZ(byte[] name);
    public static void beginTriangleObject(byte[] name) { beginTriangleObjectZ(zeroTerminated(name)); }
    /// <summary>
    /// A marshalled array is a pointer to its first element and carries no length, so count is what
    /// bounds it. For addIndices, the traces show count as the number of ints, for example 9 for
    /// three triangles.
    /// </summary>
    [DllImport(Lib)] public static extern void addVertices(float[] vertices, int count);
    [DllImport(Lib)] public static extern void addIndices(int[] indices, int count);
    [DllImport(Lib)] public static extern void addNormals(float[] normals, int count);
    [DllImport(Lib)] public static extern void addUvs(float[] uvs, int count);
    [DllImport(Lib)] public static extern void endTriangleObject();

    [DllImport(Lib, EntryPoint = "beginNURBSObject")] static extern void beginNURBSObjectZ(byte[] name);
    public static void beginNURBSObject(byte[] name) { beginNURBSObjectZ(zeroTerminated(name)); }
    /// <summary>
    /// In the traced face, the arguments are the u domain, then the v domain, then the two orders:
    /// 0 10 0 20 2 2.
    /// </summary>
    [DllImport(Lib)]
    public static extern void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int orderU, int orderV);
    [DllImport(Lib)]
    public static extern void addSurfaceKnots(double[] knotsU, int countU, double[] knotsV, int countV);
    [DllImport(Lib)] public static extern void addSurfaceControlPoint(double x, double y, double z, double w);
    /// <summary>
    /// Per loop, addTrimCount gives its number of trims and addTrimInside flags it, 1 for the outer
    /// loop and 0 for an inner one in the traces. Each trim then sends its order, knots, domain and
    /// control points as x, y and weight.
    /// </summary>
    [DllImport(Lib)] public static extern void addTrimCount(int count);
    [DllImport(Lib)] public static extern void addTrimInside(int inside);
    [DllImport(Lib)] public static extern void addTrimOrder(int order);
    [DllImport(Lib)] public static extern void addTrimKnots(double[] knots, int count);
    [DllImport(Lib)] public static extern void addTrimDomain(double min, double max);
    [DllImport(Lib)] public static extern void addTrimControlPoint(double x, double y, double w);
    [DllImport(Lib)] public static extern void endNURBSObject();
  }
}
