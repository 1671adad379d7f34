/*
 * Keeps per-layer and per-object snapshots so two states can be compared. LayerData holds a
 * committed state next to a staged set of new* fields. Callers fill the staged fields, can test
 * ObjectData entries against each other with isUpdated, and then call update to commit. ObjectData
 * records name, serial number, visibility and a partial copy of a material.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace DorveLioCommand
{
  public class ObjectData
  {   
    public bool visible;
    public string name;
    public uint serialNumber;
    public Material material;

    public ObjectData()
    {
      name = "";
      serialNumber = 0;
      material = null;
      visible = true;
    }

    public ObjectData(ObjectData newObjectData)
    {
      name = newObjectData.name;
      serialNumber = newObjectData.serialNumber;
      visible = newObjectData.visible;

      // material is always null at this point, so a copy is made whenever the source has a
      // material; only diffuse and specular colour, name, bitmap texture and reflectivity are
      // carried over.
      if (material == null && newObjectData.material != null)
      {
        material = new Material();
        material.DiffuseColor = newObjectData.material.DiffuseColor;
        material.SpecularColor = newObjectData.material.SpecularColor;
        material.Name = newObjectData.material.Name;

        if (newObjectData.material.GetTexture(TextureType.Bitmap) != null)
        {
          material.SetTexture(newObjectData.material.GetTexture(TextureType.Bitmap), TextureType.Bitmap);
        }
        material.Reflectivity = newObjectData.material.Reflectivity;
      }
    }

    /// <summary>
    /// Check if a new ObjectData instance is updated. 
    /// </summary>
    /// <param name="newObjectData">The new instance to test against.</param>
    public bool isUpdated(ObjectData newObjectData)
    {
      // Every field is checked with no early return. Through material?, two null materials compare
      // equal, while a null on one side only counts as a change because the nullable values then
      // differ.
      bool updated = false;
      if (name != newObjectData.name) updated = true;
      if (serialNumber != newObjectData.serialNumber) updated = true;
      if (material?.DiffuseColor != newObjectData.material?.DiffuseColor) updated = true;
      if (material?.SpecularColor != newObjectData.material?.SpecularColor) updated = true;
      if (material?.Name != newObjectData.material?.Name) updated = true;
      if (visible != newObjectData.visible) updated = true;
      // Bitmap textures are compared by FileName alone; a texture present on only one side counts
      // as a change.
      if (newObjectData.material?.GetTexture(TextureType.Bitmap) != null) {
        if(material?.GetTexture(TextureType.Bitmap) != null) {
          if(newObjectData.material.GetTexture(TextureType.Bitmap).FileName != 
            material.GetTexture(TextureType.Bitmap).FileName) {
            updated = true;
          }
        }
        else {
          updated = true;
        }
      }
      else {
        if(material?.GetTexture(TextureType.Bitmap) != null)
          updated = true;
      }

      if (material?.Reflectivity != newObjectData.material?.Reflectivity) updated = true;

      return updated;
    }

  }

  /// <summary>
  /// Each committed field has a new* counterpart that holds the staged value until update runs.
  /// </summary>
  public class LayerData
  {
    public System.Collections.Generic.Dictionary<System.Guid, ObjectData> objectDatas;
    public System.Collections.Generic.Dictionary<System.Guid, ObjectData> newObjectDatas;
    public System.Guid parentId;
    public System.Guid newParentId;
    public bool visibility;
    public bool newVisibility;
    public string name;
    public string newName;
    
    public LayerData()
    {
      objectDatas = new System.Collections.Generic.Dictionary<System.Guid, ObjectData>();
      newObjectDatas = new System.Collections.Generic.Dictionary<System.Guid, ObjectData>();
      parentId = newParentId = System.Guid.Empty;
      visibility = newVisibility = true;
      name = newName = "";
    }
    /// <summary>
    /// objectDatas is rebuilt only from newObjectDatas, so objects not staged since the last call
    /// are dropped. Each entry goes through the copy constructor, so committed entries are separate
    /// ObjectData instances from the staged ones.
    /// </summary>
    public void update()
    {
      objectDatas.Clear();
      foreach(System.Guid id in newObjectDatas.Keys)
      {
        objectDatas[id] = new ObjectData(newObjectDatas[id]);
      }
      
      // Emptying the staging dictionary means every object must be staged again before the next
      // commit.
      newObjectDatas.Clear();
      parentId = newParentId;
      visibility = newVisibility;
      name = newName;
    }
  }
}
