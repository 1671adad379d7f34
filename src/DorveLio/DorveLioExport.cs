/*
 * Walks the active Rhino document and streams its cameras, layer tree and visible objects to a
 * native renderer through nested begin/end calls on UnsafeNativeMethods. outputDocument drives the
 * pass: viewport and named-view cameras first, then one document group holding every root layer,
 * which recurses through outputLayer into objects and child layers. Brep and extrusion objects go
 * out as a triangle object and as trimmed NURBS surfaces, while mesh and SubD objects go out as
 * triangle objects only. Each is followed by an instance that references the returned index and
 * carries a material picked by getMaterial. Geometry indices are cached per object id in the
 * plugin's instanceMap and nurbsInstanceMap so repeats within one pass reuse geometry; those maps
 * and cameraNames are cleared at the end, while LayerDatas persist and drive change detection
 * across exports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting.Contexts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Render;
using Rhino.Display;
using DorveLioCommand;

namespace DorveLio
{
    /// <summary>
    /// All members are static, so the camera list and the plugin-wide maps it touches are shared by
    /// every export call and must be reset by outputDocument between passes.
    /// </summary>
    class DorveLioExport
    {
        /// <summary>
        /// Names of cameras already emitted in the current pass; viewports are added before named
        /// views, so a named view sharing a viewport's name is skipped.
        /// </summary>
        static List<String> cameraNames = new List<string>();

        /// <summary>
        /// Resolves one material for an object by trying sources in a fixed priority order and
        /// returning the first usable one: the object's own material, its render material, the
        /// layer's render material, the object colour, and finally the layer colour. The last step
        /// always builds a material, so a caller gets a non-null result whenever the layer is
        /// valid.
        /// </summary>
        private static Material getMaterial(RhinoObject obj, Layer layer)
        {
            Material material = null;
            bool fromLayer = false;

            // first check object material
            Material objMaterial = obj.GetMaterial(true);
            // An object material counts only if it is not the default material and has a real id;
            // otherwise the search falls through to render materials.
            if (
                null != objMaterial          &&
                false == objMaterial.IsDefaultMaterial &&
                Guid.Empty != objMaterial.Id)
            {
                return objMaterial;
            }

            if (false == fromLayer)
            {
                // Render materials are turned into a plain Material with SimulateMaterial, with
                // texture generation disallowed, and accepted only if the simulated result carries
                // a non-empty id.
                RenderMaterial objRM = obj.GetRenderMaterial(true);
                if (null != objRM &&
                    Guid.Empty != objRM.Id)
                {
                    Material newMaterial = new Material();
                    objRM.SimulateMaterial(ref newMaterial, RenderTexture.TextureGeneration.Disallow);
                    if (newMaterial != null && newMaterial.Id != Guid.Empty)
                    {
                        return newMaterial;
                    }
                }
            }


            if (false == fromLayer)
            {
                // check layer material
                RenderMaterial layerRM = layer.RenderMaterial;
                // Unlike the object render material, a layer render material is accepted without
                // checking the id of the simulated result.
                if (null != layerRM)
                {
                    Material newMaterial = new Material();
                    layerRM.SimulateMaterial(ref newMaterial, RenderTexture.TextureGeneration.Disallow);
                    if (newMaterial != null)
                    {
                        return newMaterial;
                    }
                }
            }
            
            if (false == fromLayer)
            {
                // Only an explicit per-object colour is used here; any other colour source falls
                // through to the layer colour below.
                if (obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
                {
                    material = new Material();
                    material.DiffuseColor = obj.Attributes.ObjectColor;
                    material.SpecularColor = Color.FromArgb(255, 255, 255);
                    material.Reflectivity = 1.0;
                    material.Shine = 255;
                    // The name encodes the colour so identical colours share a name, e.g. pure red
                    // gives "Color:255:0:0".
                    material.Name = String.Format("Color:{0}:{1}:{2}", material.DiffuseColor.R, material.DiffuseColor.G, material.DiffuseColor.B);
                    return material;
                }
            }
            if (false == fromLayer)
            {
                // create a material from the layer color
                material = new Material();
                material.DiffuseColor = layer.Color;
                material.SpecularColor = Color.FromArgb(255, 255, 255);
                material.Reflectivity = 1.0;
                material.Shine = 255;
                // The layer name is prefixed, so a grey layer "Walls" gives "Walls:128:128:128",
                // keeping same-coloured layers apart by name.
                material.Name = String.Format("{0}:{1}:{2}:{3}", layer.Name, material.DiffuseColor.R, material.DiffuseColor.G, material.DiffuseColor.B);
                return material;
            }
            return material;
        }

        /// <summary>
        /// Sends one material to the native side: its name, then either physically based parameters
        /// plus a type code or a plain diffuse colour, then any bitmap, bump and transparency
        /// textures. It has to be called between a begin and end instance pair, as every caller
        /// does.
        /// </summary>
        private static void outputMaterial(Material material)
        {
            String name = "(unnamed)";
            // An empty or null name is sent as "(unnamed)".
            if (!String.IsNullOrEmpty(material.Name))
                name = material.Name;

            UnsafeNativeMethods.setMaterialName(System.Text.Encoding.UTF8.GetBytes(name));

            if (material.IsPhysicallyBased)
            {
                PhysicallyBasedMaterial pbMaterial = material.PhysicallyBased;

                // Physically based colours are already floats, so they are passed straight
                // through, unlike the 0–255 branch below.
                UnsafeNativeMethods.setDiffuse(pbMaterial.BaseColor.R, pbMaterial.BaseColor.G, pbMaterial.BaseColor.B);
                UnsafeNativeMethods.setSpecular((float)pbMaterial.Specular);
                UnsafeNativeMethods.setRoughness((float)pbMaterial.Roughness);
                UnsafeNativeMethods.setMetallic((float)pbMaterial.Metallic);
                UnsafeNativeMethods.setIOR((float)pbMaterial.OpacityIOR);

                RenderMaterial renderMat = material.RenderMaterial;

                if (renderMat != null)
                {
                    // The render material's type name picks the numeric type code, with 4 for any
                    // name not listed; with no render material, no type code is sent at all.
                    String typeName = renderMat.TypeName;

                    if (typeName == "Plastic")
                    {
                        UnsafeNativeMethods.setMaterialType(0);
                    }
                    else if (typeName == "Metal")
                    {
                        UnsafeNativeMethods.setMaterialType(1);
                    }
                    else if (typeName == "Glass")
                    {
                        UnsafeNativeMethods.setMaterialType(2);
                    }
                    else if (typeName == "Emission")
                    {
                        // Emission materials send the emission colour as the diffuse colour,
                        // overriding the base colour sent above.
                        UnsafeNativeMethods.setDiffuse(pbMaterial.Emission.R, pbMaterial.Emission.G, pbMaterial.Emission.B);
                        UnsafeNativeMethods.setMaterialType(3);
                    }
                    else if (typeName == "Paint")
                    {
                        UnsafeNativeMethods.setMaterialType(5);
                    }
                    else if (typeName == "Gem")
                    {
                        UnsafeNativeMethods.setMaterialType(6);
                    }
                    else
                    {
                        UnsafeNativeMethods.setMaterialType(4);
                    }
                }
            }
            else
            {
                // Classic materials store bytes, so each channel is scaled to 0–1, e.g. 128
                // becomes about 0.502.
                UnsafeNativeMethods.setDiffuse(material.DiffuseColor.R/255.0f, material.DiffuseColor.G/255.0f, material.DiffuseColor.B/255.0f);
            }

            // check for textures
            Rhino.DocObjects.Texture diffTexture = material.GetTexture(TextureType.Bitmap);

            // A texture is used only if present, enabled and given a file name.
            if (diffTexture != null && diffTexture.Enabled && diffTexture.FileName.Length > 0)
            {
                // find the full path
                string fullPath = null;
                // The bitmap table resolves the stored file name to a full path on disk; the path
                // is sent only if one is found.
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(diffTexture.FileName, true, out fullPath);

                if (fullPath != null && fullPath.Length > 0)
                {
                    UnsafeNativeMethods.setDiffuseTexture(System.Text.Encoding.UTF8.GetBytes(fullPath));
                }

                // The scale is the reciprocal of the UVW transform's diagonal and is sent even
                // when no path was found, e.g. a U entry of 0.25 becomes a scale of 4.
                UnsafeNativeMethods.setDiffuseTextureScale(1.0f/(float)diffTexture.UvwTransform[0, 0], 1.0f/(float)diffTexture.UvwTransform[1, 1]);
            }

            Rhino.DocObjects.Texture bumpTex = material.GetTexture(TextureType.Bump);

            if (bumpTex != null && bumpTex.Enabled && bumpTex.FileName.Length > 0)
            {
                // find the full path
                string fullPath = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTex.FileName, true, out fullPath);

                if (fullPath != null && fullPath.Length > 0)
                {
                    UnsafeNativeMethods.setBumpTexture(System.Text.Encoding.UTF8.GetBytes(fullPath));
                }
                // Same reciprocal scaling as the diffuse texture.
                UnsafeNativeMethods.setBumpTextureScale(1.0f/(float)bumpTex.UvwTransform[0, 0], 1.0f/(float)bumpTex.UvwTransform[1, 1]);
            }

            Rhino.DocObjects.Texture alphaTex = material.GetTexture(TextureType.Transparency);

            if (alphaTex != null && alphaTex.Enabled && alphaTex.FileName.Length > 0)
            {
                // find the full path
                string fullPath = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(alphaTex.FileName, true, out fullPath);

                if (fullPath != null && fullPath.Length > 0)
                {
                    UnsafeNativeMethods.setOpacityTexture(System.Text.Encoding.UTF8.GetBytes(fullPath));
                }

                // Same reciprocal scaling as the diffuse texture.
                UnsafeNativeMethods.setOpacityTextureScale(1.0f/(float)alphaTex.UvwTransform[0, 0], 1.0f/(float)alphaTex.UvwTransform[1, 1]);
            }
        }

        /// <summary>
        /// Appends one mesh to the triangle object currently open on the native side. offset is the
        /// number of vertices already sent for that object; indices are shifted by it and it is
        /// then advanced, so several meshes can share one vertex array.
        /// </summary>
        private static void outputMesh(Mesh mesh, ref int offset)
        {
            // Vertices go out as a flat x,y,z float array, so its length is three times the vertex
            // count.
            float[] verts = mesh.Vertices.ToFloatArray();
            UnsafeNativeMethods.addVertices(verts, verts.Length);

            List<int> rightHandIndices = new List<int>();

            foreach (MeshFace face in mesh.Faces)
            {
                // Quads are split along the A–C diagonal into triangles ABC and ACD, so a quad
                // with corners 0,1,2,3 emits 0,1,2 and 0,2,3.
                if (face.IsQuad)
                {
                    // With offset 100, a face index 0 from this mesh is sent as 100, pointing past
                    // the vertices of earlier meshes.
                    rightHandIndices.Add(face.A + offset);
                    rightHandIndices.Add(face.B + offset);
                    rightHandIndices.Add(face.C + offset);

                    rightHandIndices.Add(face.A + offset);
                    rightHandIndices.Add(face.C + offset);
                    rightHandIndices.Add(face.D + offset);
                }
                else
                {
                    rightHandIndices.Add(face.A + offset);
                    rightHandIndices.Add(face.B + offset);
                    rightHandIndices.Add(face.C + offset);
                }
            }

            int[] faces = rightHandIndices.ToArray();
            UnsafeNativeMethods.addIndices(faces, faces.Length);

            // Advanced only after the indices are built, so this mesh's indices use the offset of
            // its own first vertex.
            offset += mesh.Vertices.Count;

            List<float> normalsList = new List<float>();
            foreach (Vector3f normal in mesh.Normals)
            {
                normalsList.Add(normal.X);
                normalsList.Add(normal.Y);
                normalsList.Add(normal.Z);
            }

            // sometimes there are no normals
            float[] normals = normalsList.ToArray();
            // The array may be empty; it is still sent, with length zero.
            UnsafeNativeMethods.addNormals(normals, normals.Length);

            List<float> uvList = new List<float>();
            foreach (Point2f uv in mesh.TextureCoordinates)
            {
                uvList.Add(uv.X);
                uvList.Add(uv.Y);
            }
            // sometimes there are no textures
            float[] uvs = uvList.ToArray();
            // Texture coordinates are flattened to u,v pairs and sent even when empty.
            UnsafeNativeMethods.addUvs(uvs, uvs.Length);
        }

        /// <summary>
        /// Sends the surface currently open as a NURBS object: domains and orders, then both knot
        /// vectors, then control points in v-major order. The surface is made rational first, so
        /// every control point has a weight.
        /// </summary>
        private static void outputNURBS(NurbsSurface nurbsSurf)
        {
            nurbsSurf.MakeRational();

            Interval uDomain = nurbsSurf.Domain(0);
            Interval vDomain = nurbsSurf.Domain(1);

            double u0 = uDomain[0];
            double u1 = uDomain[1];
            double v0 = vDomain[0];
            double v1 = vDomain[1];
            int uOrder = nurbsSurf.OrderU;
            int vOrder = nurbsSurf.OrderV;

            UnsafeNativeMethods.setNURBSParams(u0, u1, v0, v1, uOrder, vOrder);

            nurbsSurf.KnotsU.SuperfluousKnot(true);

            List<double> uKnotsList = new List<double>();
            // The first and last knots are repeated once, so the vector grows by two; a cubic span
            // with knots 0,0,0,1,1,1 is sent as 0,0,0,0,1,1,1,1, which equals order plus
            // control-point count.
            uKnotsList.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; i++)
            {
                uKnotsList.Add(nurbsSurf.KnotsU[i]);
            }
            uKnotsList.Add(nurbsSurf.KnotsU[(nurbsSurf.KnotsU.Count - 1)]);
            double[] uKnots = uKnotsList.ToArray();

            List<double> vKnotsList = new List<double>();
            vKnotsList.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; i++) { vKnotsList.Add(nurbsSurf.KnotsV[i]); }
            vKnotsList.Add(nurbsSurf.KnotsV[(nurbsSurf.KnotsV.Count - 1)]);
            double[] vKnots = vKnotsList.ToArray();

            UnsafeNativeMethods.addSurfaceKnots(uKnots, uKnots.Length, vKnots, vKnots.Length);

            // The outer loop runs over v, so all u points of one row are sent before the next row.
            for (int v = 0; v < nurbsSurf.Points.CountV; v++)
            {
                for (int u = 0; u < nurbsSurf.Points.CountU; u++)
                {
                    ControlPoint cp = nurbsSurf.Points.GetControlPoint(u, v);
                    UnsafeNativeMethods.addSurfaceControlPoint(cp.Location.X, cp.Location.Y, cp.Location.Z, cp.Weight);
                }
            }
        }

        /// <summary>
        /// Emits each face of a Brep as its own NURBS object with its trim loops, then a NURBS
        /// instance with the object's material, and appends the returned index to nurbsInstanceMap
        /// for the object. It relies on that map entry already existing, which outputBrepObject and
        /// outputExtrusion both create before calling.
        /// </summary>
        public static void outputBrep(Rhino.Geometry.Brep brep, Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer, String objectName)
        {
            foreach (BrepFace brepFace in brep.Faces)
            {
                NurbsSurface nurbsSurf = brepFace.ToNurbsSurface();
                // Faces that cannot be converted are skipped, so the count of indices stored may
                // be lower than the face count.
                if(nurbsSurf is null)
                {
                    continue;
                }

                UnsafeNativeMethods.beginNURBSObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                outputNURBS(nurbsSurf);

                foreach (BrepLoop loop in brepFace.Loops)
                {
                    // For each loop the trim count goes first, then the loop flag, then each
                    // trim's order, knots, domain and control points, in that order.
                    UnsafeNativeMethods.addTrimCount(loop.Trims.Count);

                    int inside = 0;
                    // Inner loops are sent as 0; outer and any other loop type are sent as 1.
                    if (loop.LoopType == BrepLoopType.Inner) inside = 0;
                    else inside = 1;
                   
                    UnsafeNativeMethods.addTrimInside(inside);

                    foreach (BrepTrim brepTrim in loop.Trims)
                    {
                        NurbsCurve trimCurve = brepTrim.ToNurbsCurve();
                        UnsafeNativeMethods.addTrimOrder(trimCurve.Order);

                        List<double> trimKnotsList = new List<double>();
                        trimKnotsList.Add(trimCurve.Knots[0]);
                        // Trim knots get the same first/last padding as the surface knots.
                        for (int tki = 0; tki < trimCurve.Knots.Count; tki++) { trimKnotsList.Add(trimCurve.Knots[tki]); }
                        trimKnotsList.Add(trimCurve.Knots[(trimCurve.Knots.Count - 1)]);
                        double[] trimKnots = trimKnotsList.ToArray();

                        UnsafeNativeMethods.addTrimKnots(trimKnots, trimKnots.Length);
                        UnsafeNativeMethods.addTrimDomain(trimCurve.Domain.Min, trimCurve.Domain.Max);

                        foreach (ControlPoint cp in trimCurve.Points)
                        {
                            // Trim curves live in the surface's parameter space, so only X and Y
                            // are sent with the weight.
                            UnsafeNativeMethods.addTrimControlPoint(cp.Location.X, cp.Location.Y, cp.Weight);
                        }
                    }
                }

                int nurbsindex = 0;
                // The native side writes the new object's index into nurbsindex, which the
                // instance below refers to.
                UnsafeNativeMethods.endNURBSObject(ref nurbsindex);

                UnsafeNativeMethods.beginNURBSInstance(System.Text.Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(nurbsindex);

                outputMaterial(getMaterial(obj, layer));
                
                UnsafeNativeMethods.endNURBSInstance();

                DorveLioPlugin.Instance.nurbsInstanceMap[obj.Id].Add(nurbsindex);
            }
        }

        /// <summary>
        /// Meshes an object for render and sends every non-empty mesh into one triangle object,
        /// followed by a single instance with the object's material. The index is stored in
        /// instanceMap so later calls for the same object id can emit only an instance.
        /// </summary>
        public static void outputObjectMeshes(RhinoObject obj, Layer layer, String instanceName)
        {
            String name = obj.Name;
            // Falls back to the layer name when the object has no name.
            if (String.IsNullOrEmpty(name)) name = layer.Name;


            Rhino.Geometry.Mesh[] meshArray = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
            if (meshArray.Length == 0)
            {
                // When no render mesh exists yet, one is built with default meshing parameters and
                // the meshes are fetched again; if that yields nothing, nothing is emitted.
                int meshCount = obj.CreateMeshes(Rhino.Geometry.MeshType.Render, Rhino.Geometry.MeshingParameters.Default, false);
                if (meshCount > 0)
                {
                    meshArray = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
                }
            }

            if (meshArray.Length != 0)
            {
                // Shared across the loop so each mesh's indices follow the vertices of the meshes
                // before it.
                int offset = 0;
                
                UnsafeNativeMethods.beginTriangleObject(System.Text.Encoding.UTF8.GetBytes(name));
                foreach (Mesh mesh in meshArray)
                {
                    // Meshes without faces are skipped entirely, so their vertices never enter the
                    // stream or the offset.
                    if (mesh.Faces.Count == 0)
                        continue;

                    outputMesh(mesh, ref offset);
                }
                int index = 0;
                UnsafeNativeMethods.endTriangleObject(ref index);

                UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(name));
                UnsafeNativeMethods.setInstanceId(index);

                outputMaterial(getMaterial(obj, layer));

                UnsafeNativeMethods.endInstanceObject();

                DorveLioPlugin.Instance.instanceMap[obj.Id] = index;
            }
        }

        /// <summary>
        /// Emits a Brep object as both a mesh and NURBS surfaces. Each representation is reused as
        /// instances if its index is already cached for this id, and is built and cached otherwise.
        /// </summary>
        public static void outputBrepObject(BrepObject brepObject, Layer layer, String objectName)
        {
            // A cached triangle index means only a new instance is sent, pointing at geometry
            // emitted earlier in this pass.
            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(brepObject.Id))
            {
                UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[brepObject.Id]);
                
                outputMaterial(getMaterial(brepObject, layer));

                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                outputObjectMeshes(brepObject, layer, objectName);
            }

            if (DorveLioPlugin.Instance.nurbsInstanceMap.ContainsKey(brepObject.Id))
            {
                // One NURBS instance per cached face index, each with the object's material.
                foreach (int instanceId in DorveLioPlugin.Instance.nurbsInstanceMap[brepObject.Id])
                {
                    UnsafeNativeMethods.beginNURBSInstance(System.Text.Encoding.UTF8.GetBytes(objectName));
                    UnsafeNativeMethods.setInstanceId(instanceId);

                    outputMaterial(getMaterial(brepObject, layer));

                    UnsafeNativeMethods.endNURBSInstance();
                }
            }
            else
            {
                // The list is created before outputBrep runs, since outputBrep adds to it by
                // object id.
                DorveLioPlugin.Instance.nurbsInstanceMap[brepObject.Id] = new List<int>();
                outputBrep(brepObject.BrepGeometry, brepObject, layer, objectName);
            }
        }

        /// <summary>
        /// Emits an extrusion like a Brep object: the mesh part reuses instanceMap when cached,
        /// while the NURBS part always converts to a Brep and emits fresh surfaces under a new
        /// list.
        /// </summary>
        private static void outputExtrusion(ExtrusionObject extObj, Layer layer, String objectName)
        {
            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(extObj.Id))
            {
                UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[extObj.Id]);
                
                outputMaterial(getMaterial(extObj, layer));

                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                outputObjectMeshes(extObj, layer, objectName);
            }

            Rhino.Geometry.Extrusion extGeom = extObj.ExtrusionGeometry;
            Rhino.Geometry.Brep brep = extGeom.ToBrep();

            // When the direct conversion returns null but a Brep form exists, a general conversion
            // is tried; if both fail, only the mesh representation is emitted.
            if (brep == null && extGeom.HasBrepForm)
            {
                brep = Rhino.Geometry.Brep.TryConvertBrep(extGeom);
            }

            if (brep != null)
            {
                DorveLioPlugin.Instance.nurbsInstanceMap[extObj.Id] = new List<int>();
                outputBrep(brep, extObj, layer, objectName);
            }
        }

        /// <summary>
        /// Records change-tracking data for one visible object, then emits it inside a group by
        /// type; unsupported types record data but emit nothing. Each group is flagged by
        /// GetObjectGroupFlags, and geometry is sent only when the object or its layer counts as
        /// updated. Block instances recurse into their definition's objects and emit a group with
        /// the instance transform.
        /// </summary>
        public static void outputObject(RhinoObject obj, Layer layer, bool layerUpdated,  String instanceName)
        {
            if (!obj.Visible) return;

            String objectName = obj.Name;
            // Name fallback order is the object name, then the block definition name passed in,
            // then the layer name.
            if(String.IsNullOrEmpty(objectName)) objectName = instanceName;
            if (String.IsNullOrEmpty(objectName)) objectName = layer.Name;

            String groupName = "(" + obj.Attributes.ObjectId.ToString() + ")";
            // The group name is the object name followed by its id in parentheses, upper-cased, so
            // two objects of the same name still get distinct groups.
            String groupFullName = String.Format("{0}{1}", objectName, groupName.ToUpper());

            Material material = getMaterial(obj, layer);

            bool updated = layerUpdated;
            // The layer entry must exist already; outputLayer creates it before visiting the
            // layer's objects.
            LayerData layerData = DorveLioPlugin.Instance.LayerDatas[layer.Id];
            ObjectData newData = new ObjectData();
            newData.name = objectName;
            newData.serialNumber = obj.RuntimeSerialNumber;
            newData.material = material;
            // The new snapshot is staged even for unchanged objects, so the layer's next update
            // can compare against it.
            layerData.newObjectDatas[obj.Id] = newData;

            if (!layerData.objectDatas.ContainsKey(obj.Id))
            {
                // An object not seen in a previous export is always treated as updated.
                updated = true;
            }
            else
            {
                ObjectData objData = layerData.objectDatas[obj.Id];
                if (objData.isUpdated(newData)) updated = true;
            }

            switch (obj.ObjectType)
            {
                case ObjectType.InstanceReference:
                    {
                        InstanceObject iObj = obj as InstanceObject;
                        if (iObj != null)
                        {
                            // Block groups are named after the definition and get no flags or
                            // updated check of their own.
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(iObj.InstanceDefinition.Name));

                            int childCount = iObj.InstanceDefinition.ObjectCount;
                            for (int i = 0; i < childCount; i++)
                            {
                                // Children are tracked under the referencing layer and receive the
                                // layer's flag, not this object's, so a change to the instance
                                // alone does not mark them updated.
                                outputObject(iObj.InstanceDefinition.Object(i), layer, layerUpdated, iObj.InstanceDefinition.Name);
                            }

                            // The transform is sent as floats in column-dominant order (the false
                            // argument), after the children and before the group is closed.
                            float[] instanceXform = iObj.InstanceXform.ToFloatArray(false);
                            UnsafeNativeMethods.transform(instanceXform);
                            UnsafeNativeMethods.endGroup();
                        }
                        break;
                    }
                case ObjectType.Brep:
                    {
                        BrepObject brepObject = obj as BrepObject;
                        if (brepObject != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(groupFullName));
                            
                            // An unchanged object still emits an empty group with only the visible
                            // flag.
                            UnsafeNativeMethods.setFlags(GetObjectGroupFlags(updated));
                            if (updated)
                            {
                                outputBrepObject(brepObject, layer, objectName);
                            }

                            UnsafeNativeMethods.endGroup();
                        }
                        
                    }
                    break;
                case ObjectType.Extrusion:
                    {
                        ExtrusionObject extObj = obj as ExtrusionObject;
                        if (extObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(groupFullName));
                            
                            UnsafeNativeMethods.setFlags(GetObjectGroupFlags(updated));
                            if (updated)
                            {
                                outputExtrusion(extObj, layer, objectName);
                            }

                            UnsafeNativeMethods.endGroup();
                        }
                        break;
                    }
                case ObjectType.Mesh:
                    {
                        MeshObject mObj = obj as MeshObject;
                        if (mObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(groupFullName));

                            UnsafeNativeMethods.setFlags(GetObjectGroupFlags(updated));
                            if (updated)
                            {
                                // Mesh objects reuse a cached triangle index within the pass,
                                // emitting only an instance with the material resolved above.
                                if (DorveLioPlugin.Instance.instanceMap.ContainsKey(mObj.Id))
                                {
                                    UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                                    UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[mObj.Id]);

                                    outputMaterial(material);

                                    UnsafeNativeMethods.endInstanceObject();
                                }
                                else
                                {
                                    UnsafeNativeMethods.beginTriangleObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                                    // A single mesh starts at offset zero because it is the only
                                    // mesh in this triangle object.
                                    int offset = 0;
                                    outputMesh(mObj.MeshGeometry, ref offset);
                                    int index = 0;
                                    UnsafeNativeMethods.endTriangleObject(ref index);

                                    UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                                    UnsafeNativeMethods.setInstanceId(index);

                                    outputMaterial(material);

                                    UnsafeNativeMethods.endInstanceObject();

                                    DorveLioPlugin.Instance.instanceMap[mObj.Id] = index;
                                }
                            }
                            UnsafeNativeMethods.endGroup();
                        }
                    }
                    break;
                case ObjectType.SubD:
                    {
                        SubDObject sObj = obj as SubDObject;
                        if (sObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(groupFullName));

                            UnsafeNativeMethods.setFlags(GetObjectGroupFlags(updated));
                            if (updated)
                            {
                                // SubD objects are emitted through their render meshes, so they
                                // never produce NURBS output.
                                if (DorveLioPlugin.Instance.instanceMap.ContainsKey(sObj.Id))
                                {
                                    UnsafeNativeMethods.beginInstanceObject(System.Text.Encoding.UTF8.GetBytes(objectName));
                                    UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[sObj.Id]);

                                    outputMaterial(material);

                                    UnsafeNativeMethods.endInstanceObject();
                                }
                                else
                                {
                                    outputObjectMeshes(sObj, layer, objectName);
                                }
                            }
                            UnsafeNativeMethods.endGroup();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Every object group is visible; an updated one also carries the flag to remove unused
        /// objects.
        /// </summary>
        static GroupFlags GetObjectGroupFlags(bool updated)
        {
            GroupFlags groupFlags = GroupFlags.luxOBJECT_GROUP_VISIBLE;
            if (updated) groupFlags |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;

            return groupFlags;
        }

        /// <summary>
        /// Emits a visible layer as a group containing its objects and child layers, after deciding
        /// whether the layer changed since the last export. A change in this layer or any ancestor
        /// marks all its objects and descendant layers as updated.
        /// </summary>
        public static void outputLayer(Layer layer, bool parentUpdated)
        {
            if (layer.IsDeleted || !layer.IsVisible) return;

            bool updated = parentUpdated;
            // A layer with no stored data is new and is always treated as updated.
            if (!DorveLioPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
            {
                LayerData newData = new LayerData();
                DorveLioPlugin.Instance.LayerDatas[layer.Id] = newData;

                updated = true;
                newData.newParentId = layer.ParentLayerId;
                newData.newVisibility = layer.IsVisible;
                newData.newName = layer.Name;
            }
            else
            {
                LayerData oldData = DorveLioPlugin.Instance.LayerDatas[layer.Id];
                // A new parent, a rename, or becoming visible after being hidden marks the layer
                // as updated.
                if (oldData.parentId != layer.ParentLayerId) updated = true;
                if (!oldData.visibility) { if (oldData.visibility != layer.IsVisible) updated = true; }
                if (oldData.name != layer.Name) updated = true;

                // Current values are staged in the new fields; the stored ones stay untouched
                // until update() runs at the end.
                oldData.newParentId = layer.ParentLayerId;
                oldData.newVisibility = layer.IsVisible;
                oldData.newName = layer.Name;
            }

            if (layer.IsVisible)
            {
                UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(layer.Name));

                UnsafeNativeMethods.setFlags(GroupFlags.luxGROUP_IS_LAYER + GroupFlags.luxOBJECT_GROUP_VISIBLE);

                RhinoObject[] objArray = RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);

                foreach (RhinoObject obj in objArray)
                {
                    // Top-level objects pass an empty instance name, so their name falls back to
                    // the layer name.
                    outputObject(obj, layer, updated, "");
                }

                Layer[] childLayers = layer.GetChildren();
                if (childLayers != null)
                {
                    foreach (Layer childLayer in childLayers)
                    {
                        // The child receives this layer's updated flag, so a change here
                        // propagates down the whole subtree.
                        outputLayer(childLayer, updated);
                    }
                }

                UnsafeNativeMethods.endGroup();
            }

            // Runs after the layer and its subtree have been emitted, so the comparisons above all
            // used the previous export's values.
            DorveLioPlugin.Instance.LayerDatas[layer.Id].update();            
        }

        /// <summary>
        /// Emits one camera per viewport with the active viewport's location, direction, up vector,
        /// projection and a field of view in degrees derived from the 35mm lens length. Names
        /// already in cameraNames are skipped.
        /// </summary>
        public static void outputViews(Rhino.DocObjects.Tables.ViewTable views)
        {
            foreach (RhinoView view in views)
            {
                RhinoViewport vp = view.ActiveViewport;

                if (cameraNames.Contains(vp.Name)) continue;
                cameraNames.Add(vp.Name);

                Point3d camLoc = vp.CameraLocation;
                Vector3d cd = vp.CameraDirection;
                Vector3d cu = vp.CameraUp;
                double fov = 0;
 
                double aspect = vp.FrustumAspect;
                if (aspect < 1.0)
                {
                    // For aspect below 1, fov = atan(12 / lens) in degrees times two; a 50 mm lens
                    // gives atan(0.24) = 0.2355 rad, about 26.99 degrees.
                    fov = Math.Atan(12.0 / vp.Camera35mmLensLength) / (float)Math.PI * 360.0;
                }
                else
                {
                    // For aspect of 1 or more the width factor is included; a 50 mm lens at aspect
                    // 1.5 gives atan(0.36) = 0.3453 rad, about 39.57 degrees.
                    fov = Math.Atan(aspect * 12.0 / vp.Camera35mmLensLength) / (float)Math.PI * 360.0;
                }
                

                UnsafeNativeMethods.beginCamera(System.Text.Encoding.UTF8.GetBytes(vp.Name));
                UnsafeNativeMethods.setLocation(camLoc.X, camLoc.Y, camLoc.Z);
                UnsafeNativeMethods.setDirection(cd.X, cd.Y, cd.Z);
                UnsafeNativeMethods.setUp(cu.X, cu.Y, cu.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Same camera output as outputViews but for named views, keyed by the view's name; runs
        /// second, so names taken by viewports win.
        /// </summary>
        public static void outputNamedViews(Rhino.DocObjects.Tables.NamedViewTable namedViews)
        {
            foreach (Rhino.DocObjects.ViewInfo view in namedViews)
            {
                Rhino.DocObjects.ViewportInfo vp = view.Viewport;

                if (cameraNames.Contains(view.Name)) continue;
                cameraNames.Add(view.Name);

                Point3d camLoc = vp.CameraLocation;
                Vector3d cd = vp.CameraDirection;
                Vector3d cu = vp.CameraUp;
                double fov = 0;
 
                double aspect = vp.FrustumAspect;
                if (aspect < 1.0)
                {
                    fov = Math.Atan(12.0 / vp.Camera35mmLensLength) / (float)Math.PI * 360.0;
                }
                else
                {
                    fov = Math.Atan(aspect * 12.0 / vp.Camera35mmLensLength) / (float)Math.PI * 360.0;
                }
                

                UnsafeNativeMethods.beginCamera(System.Text.Encoding.UTF8.GetBytes(view.Name));
                UnsafeNativeMethods.setLocation(camLoc.X, camLoc.Y, camLoc.Z);
                UnsafeNativeMethods.setDirection(cd.X, cd.Y, cd.Z);
                UnsafeNativeMethods.setUp(cu.X, cu.Y, cu.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Runs one full export pass: cameras, then a document group over all root layers, then
        /// clears the per-pass caches. LayerDatas is not cleared, so the next call compares against
        /// this pass's state.
        /// </summary>
        public static void outputDocument(RhinoDoc doc)
        {
            String name = "Untitled.3dm";
            if (!String.IsNullOrEmpty(doc.Name)) name = doc.Name;

            // The last four characters are removed, e.g. "Model.3dm" becomes "Model"; an unnamed
            // document becomes "Untitled".
            if (name.EndsWith("3dm"))
            {
                name = name.Remove(name.Length - 4);
            }

            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);

            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(name));

            UnsafeNativeMethods.setFlags(GroupFlags.luxOBJECT_GROUP_VISIBLE);


            List<Layer> rootLayers = new List<Layer>();
            foreach (Rhino.DocObjects.Layer layer in doc.Layers)
            {
                // Only layers without a parent start recursion; outputLayer reaches the rest
                // through GetChildren.
                if (layer.ParentLayerId == Guid.Empty)
                    rootLayers.Add(layer);
            }
            foreach (Rhino.DocObjects.Layer layer in rootLayers)
            {
                outputLayer(layer, false);
            }

            UnsafeNativeMethods.endGroup();

            // Clearing here means geometry reuse through instanceMap and nurbsInstanceMap, and
            // camera de-duplication, hold only within one pass.
            cameraNames.Clear();
            DorveLioPlugin.Instance.instanceMap.Clear();
            DorveLioPlugin.Instance.nurbsInstanceMap.Clear();
        }
    }
}
