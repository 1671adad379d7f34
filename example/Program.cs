// Example host: does Rhino's part for the plug-in on a machine without Rhino. It makes a small
// document the active one, loads the plug-in from its file, then runs each command name read from
// standard input until the input ends.
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

public static class Program
{
  public static readonly string PlugInFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorveLio.dll");

  public static void Main()
  {
    RhinoDoc.ActiveDoc = ExampleDocument();
    PlugIn.LoadPlugIn(PlugInFile);
    string line;
    while ((line = Console.ReadLine()) != null)
    {
      if (line.Trim().Length > 0) RhinoApp.RunScript(line);
    }
  }

  /// <summary>
  /// Example.3dm in millimeters: a perspective view (the active one), a Top view and a named view;
  /// a layer with a child layer; a mesh of two quads coloured by object, and a brep of one trimmed
  /// NURBS face, with a triangular hole, and its render mesh.
  /// </summary>
  public static RhinoDoc ExampleDocument()
  {
    RhinoDoc doc = new RhinoDoc { Name = "Example.3dm", ModelUnitSystem = UnitSystem.Millimeters };
    RhinoView perspective = View(doc, "Perspective", true, new Point3d(300, -300, 200), new Vector3d(-3, 3, -2), 1.5);
    View(doc, "Top", false, new Point3d(50, 50, 500), new Vector3d(0, 0, -1), 1.5);
    doc.Views.ActiveView = perspective;
    ViewInfo named = new ViewInfo { Name = "Detail" };
    named.Viewport.IsPerspectiveProjection = true;
    named.Viewport.CameraLocation = new Point3d(100, -50, 40);
    named.Viewport.CameraDirection = new Vector3d(-1, 1, -0.5);
    named.Viewport.CameraUp = new Vector3d(0, 0, 1);
    named.Viewport.FrustumAspect = 0.75;
    doc.NamedViews.Add(named);

    Layer model = new Layer { Name = "Model", Color = Color.FromArgb(128, 128, 128) };
    doc.Layers.Add(model);
    int parts = doc.Layers.Add(new Layer { Name = "Parts", Color = Color.FromArgb(40, 90, 200), ParentLayerId = model.Id });

    Mesh plate = new Mesh();
    for (int i = 0; i < 6; i++) plate.Vertices.Add(new Point3f(i % 3 * 50, i / 3 * 50, 0));
    plate.Faces.Add(new MeshFace(0, 1, 4, 3));
    plate.Faces.Add(new MeshFace(1, 2, 5, 4));
    MeshObject plateObject = new MeshObject(plate) { Name = "Plate" };
    plateObject.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
    plateObject.Attributes.ObjectColor = Color.FromArgb(255, 140, 0);
    doc.Objects.Add(plateObject);

    // A flat 100 x 100 face at height 20, order 3 by 2, trimmed by its border and a triangle.
    NurbsSurface surface = new NurbsSurface(3, 2, 3, 2);
    surface.KnotsU.AddRange(new double[] { 0, 0, 1, 1 });
    surface.KnotsV.AddRange(new double[] { 0, 1 });
    for (int u = 0; u < 3; u++)
      for (int v = 0; v < 2; v++)
        surface.Points.SetControlPoint(u, v, new ControlPoint(u * 50, v * 100, 20, 1));
    BrepFace face = new BrepFace(surface);
    face.Loops.Add(Loop(BrepLoopType.Outer, 0, 0, 1, 0, 1, 1, 0, 1));
    face.Loops.Add(Loop(BrepLoopType.Inner, 0.25, 0.25, 0.75, 0.25, 0.5, 0.75));
    Brep brep = new Brep();
    brep.Faces.Add(face);
    BrepObject cover = new BrepObject(brep) { Name = "Cover" };
    cover.Attributes.LayerIndex = parts;
    Mesh render = new Mesh();
    render.Vertices.AddRange(new[] { new Point3f(0, 0, 20), new Point3f(100, 0, 20), new Point3f(100, 100, 20), new Point3f(0, 100, 20) });
    render.Faces.Add(new MeshFace(0, 1, 2));
    render.Faces.Add(new MeshFace(0, 2, 3));
    cover.RenderMeshes.Add(render);
    doc.Objects.Add(cover);
    return doc;
  }

  static RhinoView View(RhinoDoc doc, string name, bool perspective, Point3d location, Vector3d direction, double aspect)
  {
    RhinoView view = new RhinoView();
    view.ActiveViewport.Name = name;
    view.ActiveViewport.IsPerspectiveProjection = perspective;
    view.ActiveViewport.CameraLocation = location;
    view.ActiveViewport.CameraDirection = direction;
    view.ActiveViewport.CameraUp = new Vector3d(0, perspective ? 0 : 1, perspective ? 1 : 0);
    view.ActiveViewport.FrustumAspect = aspect;
    doc.Views.Add(view);
    return view;
  }

  // A closed loop of straight trims through the given parameter points (u0, v0, u1, v1, ...).
  static BrepLoop Loop(BrepLoopType loopType, params double[] uv)
  {
    BrepLoop loop = new BrepLoop(loopType);
    for (int i = 0; i < uv.Length; i += 2)
    {
      NurbsCurve line = new NurbsCurve(2);
      line.Knots.AddRange(new double[] { 0, 1 });
      line.Points.Add(new ControlPoint(uv[i], uv[i + 1], 0, 1));
      line.Points.Add(new ControlPoint(uv[(i + 2) % uv.Length], uv[(i + 3) % uv.Length], 0, 1));
      loop.Trims.Add(new BrepTrim(line));
    }
    return loop;
  }
}
