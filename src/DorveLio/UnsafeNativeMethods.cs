/*
 * Declares the entry points of the native connection library and wraps each one that takes a
 * string, so callers pass only the UTF-8 byte array. setup loads the library by its full path from
 * the plug-in's folder, choosing the loader and the file name by platform, while every extern
 * declaration names it only by its bare name. Most entry points come as begin and end pairs with
 * set and add calls between them, for groups, cameras, triangle objects, instances and NURBS
 * objects.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorveLio
{
  /// <summary>
  /// The entry points of the DorveLio Studio connection library. Strings come as UTF-8 bytes with
  /// no terminating zero, so each is passed on with its length.
  /// </summary>
  internal static class UnsafeNativeMethods
  {
    private const string Lib = "DorveLioLink";

    /// <summary>
    /// Loads the connection library from the folder of the plug-in file, and tells whether it
    /// loaded.
    /// </summary>
    public static bool setup()
    {
      // Assembly.Location is the path of the plug-in file, so the connection library is looked for
      // right beside it.
      string folder = Path.GetDirectoryName(typeof(UnsafeNativeMethods).Assembly.Location);
      DllLoadUtils loader;
      string fileName;
      // Every platform other than Windows takes the dlopen loader and the lib prefix with .so, so
      // on Linux the file is libDorveLioLink.so and on Windows DorveLioLink.dll.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        loader = new DllLoadUtilsWindows();
        fileName = Lib + ".dll";
      }
      else
      {
        loader = new DllLoadUtilsLinux();
        fileName = "lib" + Lib + ".so";
      }
      // The handle is only tested against IntPtr.Zero and is not kept. On Linux a missing file
      // gives false here rather than an exception.
      return loader.LoadLibrary(Path.Combine(folder, fileName)) != IntPtr.Zero;
    }

    [DllImport(Lib)] public static extern void setMeterScale(float scale);
    /// <summary>
    /// Each private overload takes the byte count, and its public wrapper fills it in from the
    /// array. The length is therefore in bytes, not characters: a path holding "é" counts 2 for it
    /// in UTF-8.
    /// </summary>
    [DllImport(Lib)] private static extern void openFile(byte[] path, int length);
    public static void openFile(byte[] path) { openFile(path, path.Length); }
    [DllImport(Lib)] public static extern void closeFile();
    [DllImport(Lib)] private static extern void setActiveCam(byte[] name, int length);
    public static void setActiveCam(byte[] name) { setActiveCam(name, name.Length); }

    /// <summary>
    /// Since no MarshalAs is given, bool parameters and results are marshalled as 4-byte Win32 BOOL
    /// values by default; a and b pass through unchanged.
    /// </summary>
    [DllImport(Lib)] private static extern bool connect(byte[] name, int nameLength, int a, int b, bool update, byte[] version, int versionLength);
    public static bool connect(byte[] name, int a, int b, bool update, byte[] version)
    {
      // A null name or version throws NullReferenceException here, before the library is called.
      return connect(name, name.Length, a, b, update, version, version.Length);
    }
    [DllImport(Lib)] public static extern bool hadModel();
    [DllImport(Lib)] public static extern void disconnect();

    [DllImport(Lib)] private static extern void beginGroup(byte[] name, int length);
    public static void beginGroup(byte[] name) { beginGroup(name, name.Length); }
    [DllImport(Lib)] public static extern void endGroup();
    /// <summary>
    /// GroupFlags converts to int implicitly, so GroupFlags.luxOBJECT_GROUP_VISIBLE +
    /// GroupFlags.luxGROUP_IS_LAYER gives 1 + 2 = 3.
    /// </summary>
    [DllImport(Lib)] public static extern void setFlags(int flags);
    /// <summary>
    /// The array goes as a pointer with no length. Transform.ToFloatArray yields the 16 values of a
    /// 4x4 matrix, row by row when rowDominant is true.
    /// </summary>
    [DllImport(Lib)] public static extern void transform(float[] xform);

    [DllImport(Lib)] private static extern void beginCamera(byte[] name, int length);
    public static void beginCamera(byte[] name) { beginCamera(name, name.Length); }
    [DllImport(Lib)] public static extern void endCamera();
    [DllImport(Lib)] public static extern void setLocation(double x, double y, double z);
    [DllImport(Lib)] public static extern void setDirection(double x, double y, double z);
    [DllImport(Lib)] public static extern void setUp(double x, double y, double z);
    [DllImport(Lib)] public static extern void setProjection(bool parallel);
    [DllImport(Lib)] public static extern void setFov(double degrees);

    [DllImport(Lib)] private static extern void beginTriangleObject(byte[] name, int length);
    public static void beginTriangleObject(byte[] name) { beginTriangleObject(name, name.Length); }
    /// <summary>
    /// Unlike the string wrappers, these take the length from the caller instead of the array.
    /// MeshVertexList.ToFloatArray gives 3 floats per vertex, which is 18 for the six-vertex plate.
    /// </summary>
    [DllImport(Lib)] public static extern void addVertices(float[] vertices, int length);
    [DllImport(Lib)] public static extern void addNormals(float[] normals, int length);
    [DllImport(Lib)] public static extern void addUvs(float[] uvs, int length);
    [DllImport(Lib)] public static extern void addIndices(int[] indices, int length);
    /// <summary>
    /// The int is passed by reference, so the library can write a value back into the caller's
    /// variable.
    /// </summary>
    [DllImport(Lib)] public static extern void endTriangleObject(ref int index);

    [DllImport(Lib)] private static extern void beginInstanceObject(byte[] name, int length);
    public static void beginInstanceObject(byte[] name) { beginInstanceObject(name, name.Length); }
    [DllImport(Lib)] public static extern void endInstanceObject();
    [DllImport(Lib)] public static extern void setInstanceId(int id);

    [DllImport(Lib)] private static extern void beginNURBSObject(byte[] name, int length);
    public static void beginNURBSObject(byte[] name) { beginNURBSObject(name, name.Length); }
    /// <summary>
    /// For the example face, NurbsSurface.Domain gives 0 to 1 in u, because knots 0,0,1,1 at order
    /// 3 pick knots 1 and 2. It also gives 0 to 1 in v, with orders 3 and 2.
    /// </summary>
    [DllImport(Lib)] public static extern void setNURBSParams(double u0, double u1, double v0, double v1, int uOrder, int vOrder);
    /// <summary>
    /// A KnotList holds control point count + order - 2 knots, so the example face sends 3 + 3 - 2
    /// = 4 in u and 2 + 2 - 2 = 2 in v.
    /// </summary>
    [DllImport(Lib)] public static extern void addSurfaceKnots(double[] uKnots, int uLength, double[] vKnots, int vLength);
    [DllImport(Lib)] public static extern void addSurfaceControlPoint(double x, double y, double z, double w);
    [DllImport(Lib)] public static extern void addTrimCount(int count);
    [DllImport(Lib)] public static extern void addTrimInside(int inside);
    [DllImport(Lib)] public static extern void addTrimOrder(int order);
    [DllImport(Lib)] public static extern void addTrimKnots(double[] knots, int length);
    [DllImport(Lib)] public static extern void addTrimDomain(double min, double max);
    /// <summary>
    /// Trim points carry no z because trims lie in the face's parameter plane; the example loops
    /// use parameters between 0 and 1.
    /// </summary>
    [DllImport(Lib)] public static extern void addTrimControlPoint(double x, double y, double w);
    [DllImport(Lib)] public static extern void endNURBSObject(ref int index);
    [DllImport(Lib)] private static extern void beginNURBSInstance(byte[] name, int length);
    public static void beginNURBSInstance(byte[] name) { beginNURBSInstance(name, name.Length); }
    [DllImport(Lib)] public static extern void endNURBSInstance();

    [DllImport(Lib)] private static extern void setMaterialName(byte[] name, int length);
    public static void setMaterialName(byte[] name) { setMaterialName(name, name.Length); }
    [DllImport(Lib)] public static extern void setDiffuse(float r, float g, float b);
    [DllImport(Lib)] public static extern void setSpecular(float specular);
    [DllImport(Lib)] public static extern void setRoughness(float roughness);
    [DllImport(Lib)] public static extern void setMetallic(float metallic);
    [DllImport(Lib)] public static extern void setIOR(float ior);
    [DllImport(Lib)] public static extern void setMaterialType(int type);
    [DllImport(Lib)] private static extern void setDiffuseTexture(byte[] path, int length);
    public static void setDiffuseTexture(byte[] path) { setDiffuseTexture(path, path.Length); }
    [DllImport(Lib)] private static extern void setBumpTexture(byte[] path, int length);
    public static void setBumpTexture(byte[] path) { setBumpTexture(path, path.Length); }
    [DllImport(Lib)] private static extern void setOpacityTexture(byte[] path, int length);
    public static void setOpacityTexture(byte[] path) { setOpacityTexture(path, path.Length); }
    [DllImport(Lib)] public static extern void setDiffuseTextureScale(float u, float v);
    [DllImport(Lib)] public static extern void setBumpTextureScale(float u, float v);
    [DllImport(Lib)] public static extern void setOpacityTextureScale(float u, float v);
  }
}
