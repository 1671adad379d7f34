/*
 * Drives the plug-in end to end through the console. Each test instance builds a fresh example
 * document, makes it active, loads the plug-in file and then runs commands by name with scripted
 * console input, capturing what they print. Export writes a .bip file into a shared temp folder,
 * and its lines are read back. Render and Update append to a studio file named by an environment
 * variable, and only the lines one run adds are taken as that connection's output. The console
 * streams, environment variables and the printed text are process-wide state that every test
 * overwrites.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DorveLioCommand;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Xunit;

// Each test loads the plug-in from its file as Rhino does, runs its commands by name on the example
// host's document, changed where the test says, and reads what the connection library wrote.
public class PlugInTests
{
  /// <summary>
  /// A new Guid makes the folder unique to this run. It holds exports, studios, the opened-address
  /// file and the redirected config.
  /// </summary>
  static readonly string folder = Path.Combine(Path.GetTempPath(), "dorvelio-tests-" + Guid.NewGuid());
  /// <summary>
  /// xUnit creates a new class instance for each test, so every test gets its own document, and the
  /// changes one test makes to objects, layers or materials stay out of the others.
  /// </summary>
  readonly RhinoDoc doc = Program.ExampleDocument();

  /// <summary>
  /// Runs once before the first instance is built. The config location is therefore set before any
  /// plug-in load in the instance constructor reads it.
  /// </summary>
  static PlugInTests()
  {
    Directory.CreateDirectory(folder);
    // The per-user folders that OnLoad cleans and the settings file live here.
    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
  }

  public PlugInTests()
  {
    // Set before the load, so commands run by this test see this test's document rather than the
    // previous one.
    RhinoDoc.ActiveDoc = doc;
    // Loaded again for every test. LoadFindsTheLibraryAndRemovesAStaleRuiOncePerVersion shows that
    // a load after the version is recorded keeps the .rui file.
    PlugIn.LoadPlugIn(Program.PlugInFile);
  }

  // What the last command printed.
  static string printed;

  static bool Run(string command, string input = "")
  {
    // Dialogs read from standard input. With the default empty input, ReadLine returns null at
    // once, so SaveFileDialog returns false and the command is cancelled.
    Console.SetIn(new StringReader(input));
    bool succeeded = false;
    // The lambda stores RunScript's result in the captured local, while Printed collects
    // everything the command wrote.
    printed = Printed(() => succeeded = RhinoApp.RunScript(command));
    return succeeded;
  }

  static string Printed(Action action)
  {
    TextWriter console = Console.Out;
    StringWriter output = new StringWriter();
    // The finally block puts the original writer back even if the action throws, so later output
    // is not swallowed by a discarded StringWriter.
    Console.SetOut(output);
    try { action(); }
    finally { Console.SetOut(console); }
    return output.ToString();
  }

  static string[] Export()
  {
    // A fresh name per call, answered to the save dialog followed by a newline, so repeated
    // exports in one test never read an older file.
    string file = Path.Combine(folder, Guid.NewGuid() + ".bip");
    Assert.True(Run("DorveLioExport", file + "\n"));
    return File.ReadAllLines(file);
  }

  // The lines of the plate's instance: its id and its material.
  static string[] PlateInstance()
  {
    // SkipWhile stops at the begin line and keeps it, and TakeWhile drops endInstanceObject. Index
    // 0 is therefore the begin line, and the tests read the material line at index 2.
    return Export().SkipWhile(line => line != "beginInstanceObject \"Plate\"").TakeWhile(line => line != "endInstanceObject").ToArray();
  }

  // Runs Render or Update with the studio standing in the given file; gives this connection's lines.
  static string[] Send(string command, string studio)
  {
    Environment.SetEnvironmentVariable("DORVELIO_STUDIO", studio);
    int before = File.Exists(studio) ? File.ReadAllLines(studio).Length : 0;
    Assert.True(Run(command));
    return File.ReadAllLines(studio).Skip(before).ToArray();
  }

  // The geometry objects that the example document gives, with their indices.
  static readonly string[] WholeDocument = { "endTriangleObject 0", "endTriangleObject 1", "endNURBSObject 2" };

  static string[] Geometry(string[] lines)
  {
    // "endTriangleObject 0" passes the filter. "endGroup" fails it, and so does
    // "endInstanceObject", because it has no space after "Object".
    return lines.Where(line => line.StartsWith("end") && line.Contains("Object ")).ToArray();
  }

  /// <summary>
  /// The path does not exist yet, so Send counts 0 earlier lines and the studio starts without a
  /// model.
  /// </summary>
  static string NewStudio() { return Path.Combine(folder, Guid.NewGuid() + ".studio"); }

  [Fact]
  public void LoadFindsTheLibraryAndRemovesAStaleRuiOncePerVersion()
  {
    string rui = Path.Combine(folder, "config", "McNeel", "Rhinoceros", "8.0", "UI", "Plug-ins", "DorveLio.rui");
    string settings = Path.Combine(folder, "config", "RhinoStandIn", "DorveLio.settings");
    // With no settings file the load behaves as the first load of this version.
    File.Delete(settings);
    Directory.CreateDirectory(Path.GetDirectoryName(rui));
    File.WriteAllText(rui, "stale");
    Assert.DoesNotContain("Unable to load", Printed(() => PlugIn.LoadPlugIn(Program.PlugInFile)));
    Assert.False(File.Exists(rui));
    Assert.Contains("PlugInVersion=1.0.0.0", File.ReadAllLines(settings));
    // After the version is recorded, a rewritten .rui survives the next load.
    File.WriteAllText(rui, "new");
    PlugIn.LoadPlugIn(Program.PlugInFile);
    Assert.True(File.Exists(rui));
  }

  [Fact]
  public void ExportAddsBipAndWritesTheDocument()
  {
    // No extension is typed, so the export must append .bip itself.
    string name = Path.Combine(folder, "typed");
    Assert.True(Run("DorveLioExport", name + "\n"));
    string[] lines = File.ReadAllLines(name + ".bip");
    Assert.Equal(new[] { "openFile \"" + name + ".bip\"", "setMeterScale 1000" }, lines.Take(2));
    Assert.Equal("closeFile", lines.Last());
    // Field of view from a 50 mm lens: 2 atan(1.5 * 12 / 50) for the wide views, 2 atan(12 / 50) for the tall one.
    Assert.Equal(new[] { 39.5978, 39.5978, 26.9915 }, lines.Where(line => line.StartsWith("setFov ")).Select(line => Math.Round(double.Parse(line.Substring(7), CultureInfo.InvariantCulture), 4)));
    Assert.Contains("setProjection true", lines);
    // Quads split A-B-C and A-C-D.
    Assert.Contains("addIndices 12 0 1 4 0 4 3 1 2 5 1 5 4", lines);
    Assert.Equal(WholeDocument, Geometry(lines));
    // Knots padded to control points + order; outer loops 1 and inner ones 0.
    Assert.Contains("addSurfaceKnots 6 0 0 0 1 1 1 4 0 0 1 1", lines);
    Assert.Equal(7, lines.Count(line => line == "addTrimKnots 4 0 0 1 1"));
    Assert.Equal(new[] { "addTrimInside 1", "addTrimInside 0" }, lines.Where(line => line.StartsWith("addTrimInside")));
  }

  [Fact]
  public void CancelledExportFailsAndWritesNothing()
  {
    // A unique document name means any file found below can only come from this run.
    doc.Name = Guid.NewGuid() + ".3dm";
    // No input, so the dialog gets null and the command fails.
    Assert.False(Run("DorveLioExport"));
    Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), doc.Name.Replace(".3dm", ".bip"))));
  }

  [Fact]
  public void RenderSendsTheWholeDocumentWithThePerspectiveCamera()
  {
    string[] lines = Send("DorveLioRender", NewStudio());
    Assert.Equal("connect \"\" 8 99 false \"8\"", lines[0]);
    // What was set before connecting follows the connect line; the last camera set is the one used.
    Assert.Equal("setActiveCam \"Perspective\"", lines.Last(line => line.StartsWith("setActiveCam")));
    Assert.Equal(WholeDocument, Geometry(lines));
    Assert.Equal("disconnect", lines.Last());
    // Without a studio to connect to, Render reports failure.
    Environment.SetEnvironmentVariable("DORVELIO_STUDIO", null);
    Assert.False(Run("DorveLioRender"));
  }

  [Fact]
  public void UpdateSendsOnlyWhatChanged()
  {
    string studio = NewStudio();
    // The first Update on a fresh studio sends the whole document.
    string[] first = Send("DorveLioUpdate", studio);
    Assert.Equal(new[] { "connect \"Example\" 12 99 true \"8\"" }, first.Take(1));
    Assert.Contains("hadModel false", first);
    // Group flags: the document 1, layers 3, objects 1 and updated objects 5.
    Assert.Equal(new[] { "setFlags 1", "setFlags 3", "setFlags 5", "setFlags 3", "setFlags 5" }, first.Where(line => line.StartsWith("setFlags")));
    // Only the plate changes, so the second Update sends only its triangle object, and the last
    // flag drops from 5 to 1.
    doc.Objects[0].Attributes.ObjectColor = Color.Red;
    string[] second = Send("DorveLioUpdate", studio);
    Assert.Contains("hadModel true", second);
    Assert.Equal(new[] { "beginTriangleObject \"Plate\"", "endTriangleObject 0" }, second.Where(line => line.Contains("TriangleObject") || line.Contains("NURBSObject")));
    Assert.Equal(new[] { "setFlags 1", "setFlags 3", "setFlags 5", "setFlags 3", "setFlags 1" }, second.Where(line => line.StartsWith("setFlags")));
    // A studio without a model gets the whole document again.
    Assert.Equal(WholeDocument, Geometry(Send("DorveLioUpdate", NewStudio())));
    Environment.SetEnvironmentVariable("DORVELIO_STUDIO", null);
    // A missing studio makes Update fail, and the message appears in what the command printed.
    Assert.False(Run("DorveLioUpdate"));
    Assert.Contains("A connection error occurred", printed);
  }

  [Fact]
  public void HelpOpensTheHelpAddress()
  {
    string opened = Path.Combine(folder, "opened");
    // Opening the help address records it in this file.
    Environment.SetEnvironmentVariable("DORVELIO_OPENED", opened);
    Assert.True(Run("DorveLioHelp"));
    // Polls up to 100 times at 100 ms (about ten seconds) until the file ends with a newline,
    // since it may be written after the command returns.
    for (int wait = 0; wait < 100 && !(File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n")); wait++) Thread.Sleep(100);
    Assert.Equal("https://www.render-help.example/rhino/\n", File.ReadAllText(opened));
  }

  [Fact]
  public void MaterialComesFromObjectThenRenderMaterialsThenColours()
  {
    RhinoObject plate = doc.Objects[0];
    Layer layer = doc.Layers[0];
    plate.Material = new Material { Name = "Steel" };
    plate.RenderMaterial = new RenderMaterial("Plastic", new Material { Name = "Object render" });
    layer.RenderMaterial = new RenderMaterial("Plastic", new Material { Name = "Layer render" });
    Assert.Equal("setMaterialName \"Steel\"", PlateInstance()[2]);
    // A default object material falls through to the object's render material.
    plate.Material.IsDefaultMaterial = true;
    Assert.Equal("setMaterialName \"Object render\"", PlateInstance()[2]);
    // With no object render material, the layer's render material is used.
    plate.RenderMaterial = null;
    Assert.Equal("setMaterialName \"Layer render\"", PlateInstance()[2]);
    layer.RenderMaterial = null;
    Assert.Equal("setMaterialName \"Color:255:140:0\"", PlateInstance()[2]);
    // Once the colour comes from the layer, the material name is built from that colour instead of
    // the object colour.
    plate.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
    Assert.Equal("setMaterialName \"Model:128:128:128\"", PlateInstance()[2]);
  }

  [Fact]
  public void PhysicallyBasedTypesBecomeNumbersAndEmissionSendsItsColour()
  {
    string[] types = { "Plastic", "Metal", "Glass", "Emission", "Custom", "Paint", "Gem" };
    // The expected type number is the position in the list, so "Emission" is checked as 3.
    for (int number = 0; number < types.Length; number++)
    {
      PhysicallyBasedMaterial physical = new PhysicallyBasedMaterial { BaseColor = new Color4f(0.5f, 0.5f, 0.5f), Emission = new Color4f(1, 0.25f, 0) };
      doc.Objects[0].RenderMaterial = new RenderMaterial(types[number], new Material { PhysicallyBased = physical });
      string[] lines = PlateInstance();
      Assert.Contains("setMaterialType " + number, lines);
      // Only the emission type sends its emission colour (1, 0.25, 0) as diffuse; every other type
      // sends the base colour.
      Assert.Equal(number == 3 ? "setDiffuse 1 0.25 0" : "setDiffuse 0.5 0.5 0.5", lines.Last(line => line.StartsWith("setDiffuse")));
    }
  }

  [Fact]
  public void TexturesSendTheirFullPathAndReciprocalScales()
  {
    string bitmap = Path.Combine(folder, "wood.png");
    // An empty file gives the texture a path that exists.
    File.WriteAllText(bitmap, "");
    Material material = new Material { Name = "Wood" };
    foreach (TextureType type in new[] { TextureType.Bitmap, TextureType.Bump, TextureType.Transparency })
    {
      Texture texture = new Texture { FileName = bitmap };
      // Scales of 2 in U and 4 in V must be reported as their reciprocals, 0.5 and 0.25, for each
      // of the diffuse, bump and opacity textures.
      texture.UvwTransform[0, 0] = 2;
      texture.UvwTransform[1, 1] = 4;
      material.SetTexture(texture, type);
    }
    doc.Objects[0].Material = material;
    string[] lines = PlateInstance();
    foreach (string kind in new[] { "Diffuse", "Bump", "Opacity" })
    {
      Assert.Contains("set" + kind + "Texture \"" + bitmap + "\"", lines);
      Assert.Contains("set" + kind + "TextureScale 0.5 0.25", lines);
    }
  }

  [Fact]
  public void MeshesOfOneObjectShareOneVertexListAndEmptyOnesAreSkipped()
  {
    // One vertex and no faces: this mesh is expected to add neither indices nor vertices.
    Mesh empty = new Mesh();
    empty.Vertices.Add(new Point3f(0, 0, 0));
    Mesh triangle = new Mesh();
    triangle.Vertices.AddRange(new[] { new Point3f(0, 0, 0), new Point3f(1, 0, 0), new Point3f(0, 1, 0) });
    triangle.Faces.Add(new MeshFace(0, 1, 2));
    doc.Objects[1].RenderMeshes.Add(empty);
    doc.Objects[1].RenderMeshes.Add(triangle);
    // Skip(1) drops the first object's list. The triangle's indices follow the four vertices of
    // the earlier list as 4 5 6; if the skipped mesh's vertex were counted, they would be 5 6 7.
    Assert.Equal(new[] { "addIndices 6 0 1 2 0 2 3", "addIndices 3 4 5 6" }, Export().Where(line => line.StartsWith("addIndices")).Skip(1));
  }

  [Fact]
  public void ACameraNameIsSentOncePerExport()
  {
    // After the first named view is renamed "Top", the export still has exactly one "Top" camera
    // and two cameras in all.
    doc.NamedViews[0].Name = "Top";
    Assert.Equal(1, Export().Count(line => line == "beginCamera \"Top\""));
    Assert.Equal(2, Export().Count(line => line.StartsWith("beginCamera")));
  }

  [Fact]
  public void HiddenLayersAndObjectsAreSkipped()
  {
    doc.Objects[0].Visible = false;
    doc.Layers[1].IsVisible = false;
    string[] lines = Export();
    Assert.Contains("beginGroup \"Model\"", lines);
    // The "Plate prefix also catches group names that begin with the plate's name.
    Assert.DoesNotContain(lines, line => line.StartsWith("beginGroup \"Parts\"") || line.StartsWith("beginGroup \"Plate"));
  }

  [Fact]
  public void BlockChildrenSitInTheBlockGroupWithItsTransform()
  {
    InstanceDefinition bolt = new InstanceDefinition("Bolt", new MeshObject(((MeshObject)doc.Objects[0]).MeshGeometry));
    Transform move = Transform.Identity;
    // A translation of 10 along x. The transform is printed column by column, so the 10 appears as
    // the thirteenth number.
    move[0, 3] = 10;
    doc.Objects.Add(new InstanceObject(bolt, move));
    doc.Objects.Add(new InstanceObject(bolt, move));
    string[] lines = Export();
    int group = Array.IndexOf(lines, "beginGroup \"Bolt\"");
    int transform = Array.IndexOf(lines, "transform 1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1");
    // The line right after the block group opens a per-instance group whose name begins with
    // "Bolt(".
    Assert.StartsWith("beginGroup \"Bolt(", lines[group + 1]);
    Assert.Contains("beginTriangleObject \"Bolt\"", lines.Skip(group).Take(transform - group));
    // Each transform line sits between the endGroup lines that close the instance group and the
    // block group.
    Assert.Equal(new[] { "endGroup", "endGroup" }, new[] { lines[transform - 1], lines[transform + 1] });
    // The second instance refers to the first one's triangles.
    Assert.Equal(1, lines.Count(line => line == "beginTriangleObject \"Bolt\""));
    Assert.Equal(2, lines.Count(line => line.StartsWith("transform")));
  }

  [Fact]
  public void ObjectDataNoticesEachComparedField()
  {
    Func<ObjectData> make = () => new ObjectData { name = "a", serialNumber = 1, material = new Material { Name = "m", DiffuseColor = Color.Red, SpecularColor = Color.White, Reflectivity = 0.5 } };
    Action<ObjectData>[] changes =
    {
      data => data.name = "b", data => data.serialNumber = 2, data => data.visible = false,
      data => data.material.DiffuseColor = Color.Blue, data => data.material.SpecularColor = Color.Black,
      data => data.material.Name = "n", data => data.material.Reflectivity = 1,
      data => data.material.SetTexture(new Texture { FileName = "a.png" }, TextureType.Bitmap),
    };
    // A snapshot copied from an equal object reports no update. Each change below alters exactly
    // one compared field, and each must be noticed.
    Assert.False(new ObjectData(make()).isUpdated(make()));
    foreach (Action<ObjectData> change in changes)
    {
      ObjectData changed = make();
      change(changed);
      Assert.True(new ObjectData(make()).isUpdated(changed));
    }
    // With a bitmap on both sides only its file name counts; a bitmap only on the old side is a change too.
    ObjectData textured = make();
    textured.material.SetTexture(new Texture { FileName = "a.png" }, TextureType.Bitmap);
    ObjectData committed = new ObjectData(textured);
    Assert.False(committed.isUpdated(textured));
    ObjectData otherFile = make();
    otherFile.material.SetTexture(new Texture { FileName = "b.png" }, TextureType.Bitmap);
    Assert.True(committed.isUpdated(otherFile));
    Assert.True(committed.isUpdated(make()));
    // A snapshot without a material differs from one with it, and two without are alike.
    ObjectData bare = new ObjectData { name = "a", serialNumber = 1 };
    Assert.True(new ObjectData(bare).isUpdated(make()));
    Assert.True(committed.isUpdated(bare));
    Assert.False(new ObjectData(bare).isUpdated(bare));
  }
}
