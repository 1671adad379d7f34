// Stand-in for Rhino's API (RhinoCommon): the document's objects, layers, materials, views and
// tables, as plain data that whoever builds the document fills in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Display
{
  public class RhinoView
  {
    public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
  }

  public class RhinoViewport : Rhino.DocObjects.ViewportInfo
  {
    public string Name { get; set; }
  }

  public struct Color4f
  {
    public Color4f(float r, float g, float b) { R = r; G = g; B = b; }
    public float R { get; }
    public float G { get; }
    public float B { get; }
  }
}

namespace Rhino.DocObjects
{
  public enum ObjectType { Brep, Mesh, InstanceReference, Extrusion, SubD }

  public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

  public enum TextureType { Bitmap, Bump, Transparency }

  public class ObjectAttributes
  {
    public Guid ObjectId { get; } = Guid.NewGuid();
    public int LayerIndex { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; }
  }

  public abstract class RhinoObject
  {
    static uint serialNumbers;

    protected RhinoObject(ObjectType objectType) { ObjectType = objectType; }

    public ObjectType ObjectType { get; }
    public Guid Id { get { return Attributes.ObjectId; } }
    public string Name { get; set; }
    public ObjectAttributes Attributes { get; } = new ObjectAttributes();
    public bool Visible { get; set; } = true;
    public uint RuntimeSerialNumber { get; } = ++serialNumbers;
    public Material Material { get; set; }
    public RenderMaterial RenderMaterial { get; set; }
    public List<Mesh> RenderMeshes { get; } = new List<Mesh>();

    /// <summary>
    /// This stub ignores frontMaterial and returns whatever Material was assigned, possibly null.
    /// Rhino instead works the material out from the object's material source.
    /// </summary>
    public Material GetMaterial(bool frontMaterial) { return Material; }

    public RenderMaterial GetRenderMaterial(bool frontMaterial) { return RenderMaterial; }

    /// <summary>
    /// This stub ignores meshType and returns the given render meshes.
    /// </summary>
    public Mesh[] GetMeshes(MeshType meshType) { return RenderMeshes.ToArray(); }

    /// <summary>Nothing is meshed here: the count is that of the render meshes already given.</summary>
    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
    {
      return RenderMeshes.Count;
    }
  }

  public class BrepObject : RhinoObject
  {
    public BrepObject(Brep brep) : base(ObjectType.Brep) { BrepGeometry = brep; }
    public Brep BrepGeometry { get; }
  }

  public class ExtrusionObject : RhinoObject
  {
    public ExtrusionObject(Extrusion extrusion) : base(ObjectType.Extrusion) { ExtrusionGeometry = extrusion; }
    public Extrusion ExtrusionGeometry { get; }
  }

  public class MeshObject : RhinoObject
  {
    public MeshObject(Mesh mesh) : base(ObjectType.Mesh) { MeshGeometry = mesh; }
    public Mesh MeshGeometry { get; }
  }

  public class SubDObject : RhinoObject
  {
    public SubDObject() : base(ObjectType.SubD) { }
  }

  public class InstanceObject : RhinoObject
  {
    public InstanceObject(InstanceDefinition definition, Transform xform) : base(ObjectType.InstanceReference)
    {
      InstanceDefinition = definition;
      InstanceXform = xform;
    }
    public InstanceDefinition InstanceDefinition { get; }
    public Transform InstanceXform { get; }
  }

  public class InstanceDefinition
  {
    readonly RhinoObject[] objects;

    public InstanceDefinition(string name, params RhinoObject[] objects)
    {
      Name = name;
      this.objects = objects;
    }
    public string Name { get; }
    public int ObjectCount { get { return objects.Length; } }

    public RhinoObject Object(int index) { return objects[index]; }
  }

  public class Layer
  {
    internal LayerTable Table;

    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; }
    public string Name { get; set; }
    public Color Color { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsDeleted { get; set; }
    public Guid ParentLayerId { get; set; }
    public RenderMaterial RenderMaterial { get; set; }

    /// <summary>The layers of the same document whose parent this layer is.</summary>
    public Layer[] GetChildren()
    {
      // When there are no children, this gives an empty array, where Rhino gives null.
      return Table.Where(layer => layer.ParentLayerId == Id).ToArray();
    }
  }

  public class Material
  {
    readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsDefaultMaterial { get; set; }
    public string Name { get; set; }
    public Color DiffuseColor { get; set; }
    public Color SpecularColor { get; set; }
    public double Reflectivity { get; set; }
    public double Shine { get; set; }
    public PhysicallyBasedMaterial PhysicallyBased { get; set; }
    public bool IsPhysicallyBased { get { return PhysicallyBased != null; } }
    public RenderMaterial RenderMaterial { get; set; }

    public Texture GetTexture(TextureType which)
    {
      Texture texture;
      textures.TryGetValue(which, out texture);
      return texture;
    }

    public void SetTexture(Texture texture, TextureType which) { textures[which] = texture; }
  }

  public class PhysicallyBasedMaterial
  {
    public Rhino.Display.Color4f BaseColor { get; set; }
    public Rhino.Display.Color4f Emission { get; set; }
    public double Specular { get; set; }
    public double Roughness { get; set; }
    public double Metallic { get; set; }
    public double OpacityIOR { get; set; }
  }

  public class Texture
  {
    public bool Enabled { get; set; } = true;
    public string FileName { get; set; }
    public Transform UvwTransform { get; } = Transform.Identity;
  }

  public class ViewInfo
  {
    public string Name { get; set; }
    public ViewportInfo Viewport { get; } = new ViewportInfo();
  }

  public class ViewportInfo
  {
    public bool IsPerspectiveProjection { get; set; }
    public bool IsParallelProjection { get { return !IsPerspectiveProjection; } }
    public Point3d CameraLocation { get; set; }
    public Vector3d CameraDirection { get; set; }
    public Vector3d CameraUp { get; set; }
    public double FrustumAspect { get; set; } = 1;
    public double Camera35mmLensLength { get; set; } = 50;
  }
}

namespace Rhino.DocObjects.Tables
{
  public class ViewTable : List<Rhino.Display.RhinoView>
  {
    public Rhino.Display.RhinoView ActiveView { get; set; }
  }

  public class NamedViewTable : List<ViewInfo> { }

  public class LayerTable : List<Layer>
  {
    /// <summary>Adds the layer to this document and gives its index.</summary>
    public new int Add(Layer layer)
    {
      // Here the name is not checked, unlike Rhino, which refuses a layer whose name is already
      // taken and returns -1.
      layer.Table = this;
      layer.Index = Count;
      base.Add(layer);
      return layer.Index;
    }
  }

  public class ObjectTable : List<RhinoObject>
  {
    public RhinoObject[] FindByLayer(Layer layer)
    {
      return FindAll(obj => obj.Attributes.LayerIndex == layer.Index).ToArray();
    }
  }

  public class BitmapTable
  {
    /// <summary>Gives the full path of an existing bitmap file, else null.</summary>
    public bool Find(string name, bool createFile, out string fileName)
    {
      // This stub ignores createFile and looks only on disk. Rhino searches the document's bitmap
      // table and can write an embedded bitmap out to a file.
      fileName = File.Exists(name) ? Path.GetFullPath(name) : null;
      return fileName != null;
    }
  }
}

namespace Rhino.Render
{
  public class RenderMaterial
  {
    readonly Material simulation;

    /// <summary>A render material of the given type that stands for a plain material.</summary>
    public RenderMaterial(string typeName, Material simulation)
    {
      TypeName = typeName;
      this.simulation = simulation;
      simulation.RenderMaterial = this;
    }
    public Guid Id { get; } = Guid.NewGuid();
    public string TypeName { get; }

    public void SimulateMaterial(ref Material material, RenderTexture.TextureGeneration textureGeneration)
    {
      // Here textureGeneration is ignored, and the one Material the render material was built with
      // is handed back.
      material = simulation;
    }
  }

  public abstract class RenderTexture
  {
    public enum TextureGeneration { Allow, Disallow }
  }
}
