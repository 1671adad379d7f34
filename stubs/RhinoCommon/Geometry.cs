// Stand-in for Rhino's API (RhinoCommon): geometry as plain data that whoever builds the document
// fills in (surfaces, trims, render meshes, an extrusion's brep form). Nothing is meshed here.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public enum MeshType { Default, Render }

  public class MeshingParameters
  {
    public static MeshingParameters Default { get; } = new MeshingParameters();
  }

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
    /// <summary>
    /// Any index other than 0 gives T1 here, where Rhino throws for indices outside 0 and 1.
    /// </summary>
    public double this[int index] { get { return index == 0 ? T0 : T1; } }
    public double Min { get { return System.Math.Min(T0, T1); } }
    public double Max { get { return System.Math.Max(T0, T1); } }
  }

  /// <summary>A 4x4 matrix, the identity unless set otherwise.</summary>
  public class Transform
  {
    /// <summary>
    /// Transform is a class here, so copies share one matrix. Rhino's Transform is a struct, so
    /// each copy has its own values.
    /// </summary>
    readonly double[,] m = new double[4, 4];

    public static Transform Identity
    {
      get
      {
        Transform identity = new Transform();
        for (int i = 0; i < 4; i++) identity[i, i] = 1;
        return identity;
      }
    }

    public double this[int row, int column] { get { return m[row, column]; } set { m[row, column] = value; } }

    public float[] ToFloatArray(bool rowDominant)
    {
      float[] values = new float[16];
      for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
          values[rowDominant ? row * 4 + column : column * 4 + row] = (float)m[row, column];
      return values;
    }
  }

  public abstract class GeometryBase { }

  /// <summary>A triangle repeats C as D.</summary>
  public struct MeshFace
  {
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A, B, C, D;
    public bool IsQuad { get { return C != D; } }
  }

  public class MeshVertexList : List<Point3f>
  {
    public float[] ToFloatArray() { return this.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray(); }
  }

  public class Mesh : GeometryBase
  {
    public MeshVertexList Vertices { get; } = new MeshVertexList();
    public List<MeshFace> Faces { get; } = new List<MeshFace>();
    public List<Vector3f> Normals { get; } = new List<Vector3f>();
    public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
  }

  /// <summary>Knots as Rhino keeps them: control point count + order - 2 of them.</summary>
  public class KnotList : List<double>
  {
    public double SuperfluousKnot(bool start) { return start ? this[0] : this[Count - 1]; }

    internal Interval Domain(int order) { return new Interval(this[order - 2], this[Count - order + 1]); }
  }

  public struct ControlPoint
  {
    public ControlPoint(double x, double y, double z, double weight) { Location = new Point3d(x, y, z); Weight = weight; }
    public Point3d Location;
    public double Weight;
  }

  public class NurbsSurfacePointList
  {
    readonly ControlPoint[,] points;

    internal NurbsSurfacePointList(int countU, int countV) { points = new ControlPoint[countU, countV]; }
    public int CountU { get { return points.GetLength(0); } }
    public int CountV { get { return points.GetLength(1); } }

    public ControlPoint GetControlPoint(int u, int v) { return points[u, v]; }

    public void SetControlPoint(int u, int v, ControlPoint point) { points[u, v] = point; }
  }

  public class NurbsSurface : GeometryBase
  {
    public NurbsSurface(int orderU, int orderV, int countU, int countV)
    {
      OrderU = orderU;
      OrderV = orderV;
      Points = new NurbsSurfacePointList(countU, countV);
    }
    public int OrderU { get; }
    public int OrderV { get; }
    public KnotList KnotsU { get; } = new KnotList();
    public KnotList KnotsV { get; } = new KnotList();
    public NurbsSurfacePointList Points { get; }

    /// <summary>Every control point here carries its weight already.</summary>
    public bool MakeRational() { return true; }

    public Interval Domain(int direction) { return direction == 0 ? KnotsU.Domain(OrderU) : KnotsV.Domain(OrderV); }
  }

  public class NurbsCurve : GeometryBase
  {
    public NurbsCurve(int order) { Order = order; }
    public int Order { get; }
    public KnotList Knots { get; } = new KnotList();
    public List<ControlPoint> Points { get; } = new List<ControlPoint>();
    public Interval Domain { get { return Knots.Domain(Order); } }
  }

  public enum BrepLoopType { Unknown, Outer, Inner }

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

    /// <summary>
    /// This only casts, so it gives a Brep for a Brep and null for anything else, where Rhino also
    /// converts extrusions and surfaces.
    /// </summary>
    public static Brep TryConvertBrep(GeometryBase geometry) { return geometry as Brep; }
  }

  public class Extrusion : GeometryBase
  {
    public Brep BrepForm { get; set; }
    public bool HasBrepForm { get { return BrepForm != null; } }

    /// <summary>
    /// This returns only a brep set beforehand, or null if none was set. Rhino builds one from the
    /// extrusion.
    /// </summary>
    public Brep ToBrep() { return BrepForm; }
  }
}
