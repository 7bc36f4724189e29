/*
 * Walks the active Rhino document and streams it into the native .bip writer through a stateful
 * sequence of UnsafeNativeMethods calls. Cameras from viewports and named views come first, then a
 * root group holding one nested group per visible layer, each holding per-object groups. Each
 * begin call (group, camera, NURBS or triangle object) is paired with an end call in the same
 * method, so blocks stay nested. Layer and object state is compared with the plugin's LayerDatas
 * cache; objects that are new, on an updated layer or reported changed by isUpdated get their
 * geometry written, and others only get a group with flags. The static cameraNames list is shared
 * by both camera methods and emptied at the end of outputDocument.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorveLio{

    /// <summary>
    /// All members except the empty constructor are static, so export state lives in the static
    /// cameraNames list and the plugin's LayerDatas.
    /// </summary>
    class DorveLioExport
    {
        /// <summary>
        /// Names of cameras already written during the current export. outputViews fills it before
        /// outputNamedViews runs, so a named view sharing a viewport's name is skipped.
        /// </summary>
        static List<string> cameraNames = new List<string>();
        public DorveLioExport()
        {
        
        }

        
        /// <summary>
        /// Chooses the material to export, in this priority. First comes the object's assigned
        /// material, when it is not the default and has a non-empty id. Next, for objects colored
        /// by object, a new material from the object color named "Color:R:G:B", e.g.
        /// "Color:255:0:0" for pure red. Otherwise a new material from the layer color named
        /// "LayerName:R:G:B". The built materials use white specular with reflectivity 1, which
        /// outputMaterial turns into a specular of 1.0 per channel.
        /// </summary>
        static Rhino.DocObjects.Material getMaterial(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
        
            Rhino.DocObjects.Material mat = null;
            { 
                bool matChosen=false;//Check if a custom material has already been made...
                var material = obj.GetMaterial(true);
        
                if (material != null && !material.IsDefaultMaterial && material.Id != System.Guid.Empty)
                {
                    mat = material;
                    
                    matChosen = true;
                }
                if (!matChosen && obj.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject)
                {
                    mat = new Rhino.DocObjects.Material();
                    mat.DiffuseColor = obj.Attributes.ObjectColor;
                    mat.SpecularColor = System.Drawing.Color.White;
                    mat.Reflectivity = 1.0;
                    mat.Shine = 255;
                    mat.Name = string.Format("Color:{0}:{1}:{2}", mat.DiffuseColor.R, mat.DiffuseColor.G, mat.DiffuseColor.B);
                    matChosen = true;
                }
                
                if (!matChosen)
                {
                    mat = new Rhino.DocObjects.Material();
                    mat.DiffuseColor = layer.Color;
                    mat.SpecularColor = System.Drawing.Color.White;
                    mat.Reflectivity = 1.0;
                    mat.Shine = 255;
                    string layerName = layer.Name;
                    mat.Name = string.Format("{0}:{1}:{2}:{3}", layerName, mat.DiffuseColor.R,mat.DiffuseColor.G,mat.DiffuseColor.B);
                    matChosen = true;
                }                
                
            }
            return mat;
        }
        
        
        /// <summary>
        /// Sends the material to the currently open object: its name, falling back to "(unnamed)",
        /// then colors scaled from 0–255 bytes to 0–1 floats, then up to three textures.
        /// </summary>
        static void outputMaterial(Rhino.DocObjects.Material material)
        {
            string mn = "(unnamed)";
            if (!string.IsNullOrEmpty(material.Name))
            {
                mn = material.Name;
            }
            
            UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(mn));
            
            // Example: a diffuse channel of 128 becomes 128/255 ≈ 0.502.
            UnsafeNativeMethods.setDiffuse(material.DiffuseColor.R / 255f, material.DiffuseColor.G / 255f, material.DiffuseColor.B / 255f);//normalize to 0-1
            // Specular is multiplied by reflectivity first, e.g. reflectivity 0.5 with a specular
            // channel of 255 gives 0.5.
            UnsafeNativeMethods.setSpecular((float)(material.Reflectivity * material.SpecularColor.R) / 255f, (float)(material.Reflectivity * material.SpecularColor.G) / 255f, (float)(material.Reflectivity * material.SpecularColor.B) / 255f);//normalize to 0-1

            var diffuseTex = material.GetTexture(Rhino.DocObjects.TextureType.Bitmap);
            // A texture is exported only when present, enabled and naming a file. Its name is
            // resolved through the document's bitmap table, and the path is sent only if that
            // yields a non-empty string, while the scale is sent in either case.
            if (diffuseTex != null && diffuseTex.Enabled && diffuseTex.FileName.Length > 0)
            {
                string fn = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(diffuseTex.FileName, true, out fn);

                if (fn != null && fn.Length > 0)
                {
                    UnsafeNativeMethods.setDiffuseTexture(Encoding.UTF8.GetBytes(fn));
                }
                // Scale is the reciprocal of the UVW transform's diagonal, e.g. a U entry of 2
                // gives 0.5.
                UnsafeNativeMethods.setDiffuseTextureScale(1.0f / (float)diffuseTex.UvwTransform[0, 0], 1.0f / (float)diffuseTex.UvwTransform[1, 1]);
            }
            // Bump and transparency textures follow the same pattern with their own native
            // setters.
            var bumpTex = material.GetTexture(Rhino.DocObjects.TextureType.Bump);
            if (bumpTex != null && bumpTex.Enabled && bumpTex.FileName.Length > 0)
            {
                string fn = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTex.FileName, true, out fn);

                if (fn != null && fn.Length > 0)
                {
                    UnsafeNativeMethods.setBumpTexture(Encoding.UTF8.GetBytes(fn));
                }
                UnsafeNativeMethods.setBumpTextureScale(1.0f / (float)bumpTex.UvwTransform[0, 0], 1.0f / (float)bumpTex.UvwTransform[1, 1]);
            }
            var opacityTex = material.GetTexture(Rhino.DocObjects.TextureType.Transparency);
            if (opacityTex != null && opacityTex.Enabled && opacityTex.FileName.Length > 0)
            {
                string fn = null;
				Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(opacityTex.FileName, true, out fn);
				
                if (fn != null && fn.Length > 0)
                {
                    UnsafeNativeMethods.setOpacityTexture(Encoding.UTF8.GetBytes(fn));
                }
                UnsafeNativeMethods.setOpacityTextureScale(1.0f / (float)opacityTex.UvwTransform[0, 0], 1.0f / (float)opacityTex.UvwTransform[1, 1]);
            }
        }
        /// <summary>
        /// Appends one mesh's vertices, triangle indices, normals and UVs to the open triangle
        /// object. Indices are shifted by offset, the number of vertices already sent for this
        /// object, and offset is then advanced, so several meshes share one vertex list. After a
        /// first mesh of 8 vertices, vertex 0 of the next mesh is written as index 8. Lengths
        /// passed are element counts (3 floats per vertex or normal, 2 per UV), not vertex counts.
        /// </summary>
        static void outputMesh(Rhino.Geometry.Mesh mesh, ref int offset)
        {
            float[] vertices = mesh.Vertices.ToFloatArray();
            UnsafeNativeMethods.addVertices(vertices, vertices.Length);

            List<int> indices = new List<int>();
            foreach (Rhino.Geometry.MeshFace face in mesh.Faces)
            {

                // Quads are split along the A–C diagonal into triangles ABC and ACD, so a quad
                // adds 6 indices and a triangle 3.
                if (face.IsQuad)
                {

                    indices.Add(face.A + offset);
                    indices.Add(face.B + offset);
                    indices.Add(face.C + offset);

                    indices.Add(face.A + offset);
                    indices.Add(face.C + offset);
                    indices.Add(face.D + offset);
                }
                else
                {
                    indices.Add(face.A + offset);
                    indices.Add(face.B + offset);
                    indices.Add(face.C + offset);
                }
            }
            int[] indexArray = indices.ToArray();
            UnsafeNativeMethods.addIndices(indexArray, indexArray.Length);

            offset += mesh.Vertices.Count;

            // Normals and UVs are sent as found; a mesh without them yields empty arrays of length
            // 0.
            List<float> normals = new List<float>();
            foreach (Rhino.Geometry.Vector3f normal in mesh.Normals)
            {

                normals.Add(normal.X);
                normals.Add(normal.Y);
                normals.Add(normal.Z);
            }
            float[] normalArray = normals.ToArray();
            UnsafeNativeMethods.addNormals(normalArray, normalArray.Length);

            List<float> uvs = new List<float>();
            foreach (Rhino.Geometry.Point2f uv in mesh.TextureCoordinates)
            {

                uvs.Add(uv.X);
                uvs.Add(uv.Y);
            }
            float[] uvArray = uvs.ToArray();
            UnsafeNativeMethods.addUvs(uvArray, uvArray.Length);
        }
        /// <summary>
        /// Writes the surface parameters, knot vectors and control points for the open NURBS
        /// object. MakeRational runs first so every control point carries a weight.
        /// </summary>
        static void outputNURBS(Rhino.Geometry.NurbsSurface nurbsSurf)
        {
            nurbsSurf.MakeRational();

            Rhino.Geometry.Interval domU = nurbsSurf.Domain(0);
            Rhino.Geometry.Interval domV = nurbsSurf.Domain(1);

            double domUMin = domU[0];
            double domUMax = domU[1];
            double domVMin = domV[0];
            double domVMax = domV[1];

            int order_u = nurbsSurf.OrderU;
            int order_v = nurbsSurf.OrderV;

            UnsafeNativeMethods.setNURBSParams(domUMin, domUMax, domVMin, domVMax, order_u, order_v);
            nurbsSurf.KnotsU.SuperfluousKnot(true);

            // Rhino keeps order + count − 2 knots per direction; repeating the first and last knot
            // gives the usual order + count. Example: a cubic (order 4) direction with 4 control
            // points stores {0,0,0,1,1,1} and is sent as {0,0,0,0,1,1,1,1}.
            var knotsU = new List<double>();
            knotsU.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; i++)
                knotsU.Add(nurbsSurf.KnotsU[i]);
            knotsU.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
            double[] pKnotsU = knotsU.ToArray();

            var knotsV = new List<double>();
            knotsV.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; i++)
                knotsV.Add(nurbsSurf.KnotsV[i]);
            knotsV.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
            double[] pKnotsV = knotsV.ToArray();

            UnsafeNativeMethods.addSurfaceKnots(pKnotsU, pKnotsU.Length, pKnotsV, pKnotsV.Length);
            // Control points go out with v in the outer loop, so u varies fastest: (0,0), (1,0) …
            // (CountU−1,0), (0,1) …, each as x, y, z and weight.
            for (int v = 0; v < nurbsSurf.Points.CountV; v++)
            {
                for (int u = 0; u < nurbsSurf.Points.CountU; u++)
                {
                    var cp = nurbsSurf.Points.GetControlPoint(u, v);
                    UnsafeNativeMethods.addSurfaceControlPoint(cp.Location.X, cp.Location.Y, cp.Location.Z, cp.Weight);
                }
            }
        }
        /// <summary>
        /// Writes every Brep face as its own NURBS object named after the object, or after its
        /// layer when the object is unnamed. Each object holds the face's surface, then each loop's
        /// trims, then the material. Faces that cannot be converted to a NURBS surface are skipped
        /// without opening an object.
        /// </summary>
        public static void outputBrep(Rhino.Geometry.Brep brep, Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
        
            string objName = obj.Name;
            if(string.IsNullOrEmpty(objName)){
            	objName = layer.Name;
            }


            foreach (var trimFace in brep.Faces)
            {
                var nurbsSurf = trimFace.ToNurbsSurface();
                if (nurbsSurf == null)
                {
                    continue;
                }

                UnsafeNativeMethods.beginNURBSObject(Encoding.UTF8.GetBytes(objName));
                outputNURBS(nurbsSurf);

                foreach (var loop in trimFace.Loops)
                {

                    // Each loop is written as its trim count and inside flag, followed by that
                    // many trim records.
                    UnsafeNativeMethods.addTrimCount(loop.Trims.Count);
                    
                    int inside = 0;
                    // Flag is 0 for inner loops (holes) and 1 for every other loop type, including
                    // the outer boundary.
                    if (loop.LoopType == Rhino.Geometry.BrepLoopType.Inner)
                    {
                        inside = 0;
                    }
                    else
                    {
                        inside = 1;
                    }
                    
                    UnsafeNativeMethods.addTrimInside(inside);
                    
                    foreach (var trim in loop.Trims)
                    {
                        // Trims lie in the face's 2D parameter space, so only X, Y and weight are
                        // sent per control point. Knots are padded exactly as for surfaces.
                        Rhino.Geometry.NurbsCurve nurbsCurve = trim.ToNurbsCurve();

                        UnsafeNativeMethods.addTrimOrder(nurbsCurve.Order);

                        var knotsT = new List<double>();
                        knotsT.Add(nurbsCurve.Knots[0]);
                        for (int i = 0; i < nurbsCurve.Knots.Count; i++)
                            knotsT.Add(nurbsCurve.Knots[i]);
                        knotsT.Add(nurbsCurve.Knots[nurbsCurve.Knots.Count - 1]);
                        double[] pKnotsT = knotsT.ToArray();

                        UnsafeNativeMethods.addTrimKnots(pKnotsT, pKnotsT.Length);
                        UnsafeNativeMethods.addTrimDomain(nurbsCurve.Domain.Min, nurbsCurve.Domain.Max);

                        foreach (var cp in nurbsCurve.Points)
                        {
                            UnsafeNativeMethods.addTrimControlPoint(cp.Location.X, cp.Location.Y, cp.Weight);
                        }
                    }
                }
                
                // The material goes inside each NURBS object before it is closed, so a multi-face
                // Brep repeats it once per face.
                outputMaterial(getMaterial(obj, layer));
                UnsafeNativeMethods.endNURBSObject();
            }
        }
        
        /// <summary>
        /// Writes all render meshes of an object into one triangle object. When the object has
        /// none, meshes are created with the default meshing parameters and fetched again; if there
        /// are still none, nothing is written. Meshes without faces are skipped, and the shared
        /// offset keeps their indices pointing into the combined vertex list.
        /// </summary>
        public static void outputObjectMeshes(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
        	string objName = obj.Name;
            if(string.IsNullOrEmpty(objName)){
            	objName = layer.Name;
            }
            var objMeshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
            if(objMeshes.Length == 0){
            	var createdCount = obj.CreateMeshes(Rhino.Geometry.MeshType.Render, Rhino.Geometry.MeshingParameters.Default , false );
				if(createdCount > 0){
	            	objMeshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
				}
            }
            if (objMeshes.Length > 0)
            {
                int offset = 0;
                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objName));
                foreach (var mesh in objMeshes)
                {
                    // If every mesh lacks faces, the triangle object is still opened and closed
                    // with only its material.
                    if (mesh.Faces.Count == 0)
                    {
                        continue; 
                    }
                    outputMesh(mesh, ref offset);

                }
                outputMaterial(getMaterial(obj, layer));
                UnsafeNativeMethods.endTriangleObject();
            }
        
        }
        /// <summary>
        /// Writes both the render meshes and the exact NURBS form into the currently open object
        /// group.
        /// </summary>
        public static void outputBrepObject(Rhino.DocObjects.BrepObject brepObject, Rhino.DocObjects.Layer layer)
        {
            outputObjectMeshes(brepObject, layer);//Output the meshes first.
            
            outputBrep(brepObject.BrepGeometry, brepObject, layer);
            
        }
        /// <summary>
        /// Works like outputBrepObject for extrusions: meshes first, then a Brep from ToBrep. When
        /// ToBrep gives null but the extrusion reports a Brep form, TryConvertBrep is used instead.
        /// Without a Brep only the meshes are written.
        /// </summary>
        static void outputExtrusion(Rhino.DocObjects.ExtrusionObject extObj, Rhino.DocObjects.Layer layer)
        {
            outputObjectMeshes(extObj, layer);
            
            var extGeom = extObj.ExtrusionGeometry;
            var brep = extGeom.ToBrep();
            if(brep == null && extGeom.HasBrepForm){
                brep = Rhino.Geometry.Brep.TryConvertBrep(extGeom);
            }
            if (brep != null)
            {
                outputBrep(brep, extObj, layer);
            }
        }
        /// <summary>
        /// Exports one visible object under a group named by its name plus its upper-cased id in
        /// parentheses. It records the object's current data in the layer's newObjectDatas and
        /// decides whether geometry is rewritten. That happens when the layer is updated, when the
        /// object is missing from objectDatas, or when isUpdated reports a change; otherwise only
        /// the group and its flags are sent. Invisible objects return before anything is recorded,
        /// and text dots and unlisted types produce no output.
        /// </summary>
        public static void outputObject(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer, bool layerUpdated)
        {
        	if (!obj.Visible)
            {
                return;
            }

            string objName = obj.Name;
            if(string.IsNullOrEmpty(objName)){
            	objName = layer.Name;
            }

            string idSuffix = string.Format("({0})", obj.Attributes.ObjectId);
			
			// ToUpper applies only to the id part; the name keeps its case.
			string fullName = string.Format("{0}{1}", objName, idSuffix.ToUpper());

            var mat = getMaterial(obj, layer);
            

            bool dataUpdated = layerUpdated;
            
            // The entry exists because outputLayer creates it before exporting the layer's
            // objects.
            var cachedLayerData = EltaLor.DorveLioPlugin.Instance.LayerDatas[layer.Id];
            
            var objectData = new EltaLor.ObjectData{name=objName, serialNumber=obj.RuntimeSerialNumber, material=mat};
            // Staged in newObjectDatas rather than objectDatas, so the comparison below still sees
            // the values from the previous export.
            cachedLayerData.newObjectDatas[obj.Id] = objectData;

            if (!cachedLayerData.objectDatas.ContainsKey(obj.Id))
            {
                dataUpdated = true;
            }
            else
            {
                var objData = cachedLayerData.objectDatas[obj.Id];
                
                if (objData.isUpdated(objectData))
                {
                    dataUpdated = true;
                }
        
            }
            
            switch (obj.ObjectType)
            {
                // Instance references open their groups and export every object of the block
                // definition recursively, passing on the same layer and layerUpdated. No flags are
                // set and dataUpdated is not checked at this level.
                case Rhino.DocObjects.ObjectType.InstanceReference:
                        {

                            var instanceObj = obj as Rhino.DocObjects.InstanceObject;
                            if (instanceObj != null)
                            {
                                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fullName));
                                // Writer versions below 8 get an extra inner group named after the
                                // object. The matching extra endGroup below sits under the same
                                // condition, which keeps the groups balanced.
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objName));
                                }
                                int count = instanceObj.InstanceDefinition.ObjectCount;
                                for (int i = 0; i < count; i++)
                                {
                                    outputObject(instanceObj.InstanceDefinition.Object(i), layer, layerUpdated);
                                }
                                // Block transform as 16 floats in column-major order (false means
                                // not row-dominant), sent after the definition's objects while the
                                // groups are still open.
                                float[] xform = instanceObj.InstanceXform.ToFloatArray(false);
                                UnsafeNativeMethods.transform(xform);
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.endGroup();
                                }
                                UnsafeNativeMethods.endGroup();
                            }
                            break;
                        }
                case Rhino.DocObjects.ObjectType.Brep:
                        {
                            var objBrep = obj as Rhino.DocObjects.BrepObject;
                            if (objBrep != null)
                            {
                                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fullName));
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objName));
                                }
                                // Flags are sent for every Brep object, updated or not; geometry
                                // follows only when dataUpdated is true.
                                UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(dataUpdated));
                                if (dataUpdated)
                                {
                               		outputBrepObject(objBrep, layer);
                                }
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.endGroup();
                                }
                                UnsafeNativeMethods.endGroup();
                            }
                            break;
                        }
                case Rhino.DocObjects.ObjectType.Extrusion:
                        {
                            var objExtr = obj as Rhino.DocObjects.ExtrusionObject;
                            if (objExtr != null)
                            {
                                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fullName));
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objName));
                                }
                                UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(dataUpdated));
                                if (dataUpdated)
                                {
                                	outputExtrusion(objExtr, layer);
                                }
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.endGroup();
                                }
                                UnsafeNativeMethods.endGroup();                                
                            }
                            break;
                        }
                case Rhino.DocObjects.ObjectType.Mesh:
                        {
                            var objMesh = obj as Rhino.DocObjects.MeshObject;
                            if (objMesh != null)
                            {
                                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fullName));
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objName));
                                }
                                UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(dataUpdated));
                                if (dataUpdated)
                                {
                                	// Mesh objects use their own mesh geometry rather than render
                                	// meshes, with offset starting at 0 since this triangle object
                                	// holds one mesh.
                                	UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objName));
                                    int offset = 0;
                                    outputMesh(objMesh.MeshGeometry, ref offset);
                                    outputMaterial(mat);
                                    UnsafeNativeMethods.endTriangleObject();
                                }
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.endGroup();
                                }
                                UnsafeNativeMethods.endGroup();
                            }
                            break;
                        }
                case Rhino.DocObjects.ObjectType.SubD:
                        {
                            var objSubD = obj as Rhino.DocObjects.SubDObject;
                            if (objSubD != null)
                            {
                                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fullName));
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objName));
                                }
                                UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(dataUpdated));
                                if (dataUpdated)
                                {
                                	// SubD objects are exported through their render meshes only.
                                	outputObjectMeshes(objSubD, layer);
                                }
                                if (EltaLor.DorveLioPlugin.Instance.DorvelioVersion < 8)
                                {
                                    UnsafeNativeMethods.endGroup();
                                }
                                UnsafeNativeMethods.endGroup();
                                
                            }
                            break;
                        }
                case Rhino.DocObjects.ObjectType.TextDot:
                        {
                            break;
                        }

            }
            
        }
        
        /// <summary>
        /// Every object group gets the two base flags; REMOVE_UNUSED_OBJECTS is added only when the
        /// object's data is rewritten.
        /// </summary>
        static GroupFlags GetObjectGroupFlags(bool updated)
        {
        	var result = GroupFlags.luxGROUP_NOT_LONG_LIVE | GroupFlags.luxGROUP_NOT_VISIBLE_TO_CAMERA;
			if(updated){
        		result |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
			}
			return result;
        }
        
        /// <summary>
        /// Exports a visible layer as a group containing its objects and then its child layers,
        /// recursing depth first; a hidden layer's children are never reached. layerUpdated starts
        /// from the parent's value and turns true if the layer is new to LayerDatas, changed parent
        /// or name, or was recorded hidden. It is passed to every object and child, so a change
        /// high in the tree rewrites everything below. Current values are staged in the new* fields
        /// and handed to update() at the end.
        /// </summary>
        public static void outputLayer(Rhino.DocObjects.Layer layer, bool parentUpdated)
        {   
        
            if (layer.IsDeleted || !layer.IsVisible)
            {
                // Recorded as hidden, so the layer counts as updated once it is visible again.
                if (EltaLor.DorveLioPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
                {
                    EltaLor.DorveLioPlugin.Instance.LayerDatas[layer.Id].visibility = false;
                }
                return;
            }
            
            bool layerUpdated = parentUpdated;
            
            if( !EltaLor.DorveLioPlugin.Instance.LayerDatas.ContainsKey(layer.Id)){
				var layerData = new EltaLor.LayerData();
            	EltaLor.DorveLioPlugin.Instance.LayerDatas[layer.Id] = layerData;
            	layerUpdated = true;
            	layerData.newParentId = layer.ParentLayerId;
            	layerData.newVisibility = layer.IsVisible;
            	layerData.newName = layer.Name;
            }else{
            	var layerData = EltaLor.DorveLioPlugin.Instance.LayerDatas[layer.Id];
            	if(layerData.parentId != layer.ParentLayerId){
            		layerUpdated = true;

            	}
            	// Hidden layers returned above, so layer.IsVisible is true here. This condition
            	// therefore fires only when the cache last recorded the layer as hidden.
            	if(!layerData.visibility && layerData.visibility != layer.IsVisible){
            		layerUpdated = true;
            	}
            	if(layerData.name != layer.Name){
            		layerUpdated = true;
            	}
            	layerData.newParentId = layer.ParentLayerId;
            	layerData.newVisibility = layer.IsVisible;
            	layerData.newName = layer.Name;
            }
            
            if (layer.IsVisible)
            {
                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(layer.Name));
                // Layer groups get SKIP and NOT_VISIBLE_TO_CAMERA, unlike object groups, which
                // take their flags from GetObjectGroupFlags.
                UnsafeNativeMethods.setFlags((int)(GroupFlags.luxGROUP_SKIP | GroupFlags.luxGROUP_NOT_VISIBLE_TO_CAMERA));
                var objects = Rhino.RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);
                foreach (var obj in objects)
                {
                    outputObject(obj, layer, layerUpdated);
                }
                // Children are written after this layer's objects, inside the same group, and
                // inherit its layerUpdated.
                var kids = layer.GetChildren();
                if (kids != null)
                {
                    foreach (var child in kids)
                    {
                        outputLayer(child, layerUpdated);
                    }
                }
                UnsafeNativeMethods.endGroup();
                
            }

            // Runs after the group is closed and the child layers have done their own bookkeeping.
            EltaLor.DorveLioPlugin.Instance.LayerDatas[layer.Id].update();

        }
        /// <summary>
        /// Writes one camera per view, named after its active viewport, skipping names already in
        /// cameraNames. FOV is 2·atan(k/lens) in degrees, with k = 12 when the viewport is taller
        /// than wide and 12·aspect otherwise. A 50 mm lens gives about 27.0° at aspect 0.8 and
        /// about 39.6° at aspect 1.5.
        /// </summary>
        public static void outputViews(Rhino.DocObjects.Tables.ViewTable views)
        {
            foreach (Rhino.Display.RhinoView view in views)
            {
                var vp = view.ActiveViewport;
                if (cameraNames.Contains(vp.Name))
                {
                    continue;
                }
                cameraNames.Add(vp.Name);
                
                Rhino.Geometry.Point3d pos = vp.CameraLocation;
                Rhino.Geometry.Vector3d dir = vp.CameraDirection;
                Rhino.Geometry.Vector3d up = vp.CameraUp;
                
                double fov = 0.0f;
                double aspect = vp.FrustumAspect;

                if (aspect < 1.0)
                {
                    // Dividing by π and multiplying by 360 doubles the half angle while converting
                    // radians to degrees.
                    fov = Math.Atan(12 / vp.Camera35mmLensLength) / Math.PI * 360.0 ;
                }
                else
                {
                    fov = Math.Atan(aspect * 12.0 / vp.Camera35mmLensLength) / Math.PI * 360.0;
                }

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(vp.Name));
                UnsafeNativeMethods.setLocation(pos.X, pos.Y, pos.Z);
                UnsafeNativeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            
            }
        }
        /// <summary>
        /// Produces the same camera output as outputViews, but for saved named views, keyed by the
        /// view name. Because it runs second, a named view whose name matches an already written
        /// viewport is not exported.
        /// </summary>
        public static void outputNamedViews(Rhino.DocObjects.Tables.NamedViewTable namedViews){
            foreach (Rhino.DocObjects.ViewInfo view in namedViews)
            {
                var vp = view.Viewport;
                if (cameraNames.Contains(view.Name))
                {
                    continue;
                }
                cameraNames.Add(view.Name);
                
                Rhino.Geometry.Point3d pos = vp.CameraLocation;
                Rhino.Geometry.Vector3d dir = vp.CameraDirection;
                Rhino.Geometry.Vector3d up = vp.CameraUp;
                
                double fov = 0.0f;
                double aspect = vp.FrustumAspect;

                if (aspect < 1.0)
                {
                    fov = Math.Atan(12 / vp.Camera35mmLensLength) / Math.PI * 360.0 ;
                }
                else
                {
                    fov = Math.Atan(aspect * 12.0 / vp.Camera35mmLensLength) / Math.PI * 360.0;
                }

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(view.Name));
                UnsafeNativeMethods.setLocation(pos.X, pos.Y, pos.Z);
                UnsafeNativeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            
            }
 
        }
        /// <summary>
        /// Entry point called by the export command once the file is open. Cameras are written
        /// before the root group, which is named after the document without its .3dm extension
        /// (e.g. "House" for "House.3dm") and carries the SKIP flag. Only top-level layers, those
        /// with an empty parent id, are started here, each with parentUpdated false; nested layers
        /// are reached through outputLayer's recursion.
        /// </summary>
        public static void outputDocument(Rhino.RhinoDoc doc)
        {
            string rootName = "Untitled.3dm";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                rootName = doc.Name;
            }
            if (rootName.EndsWith("3dm"))
            {
                rootName = rootName.Remove(rootName.Length - 4);
            }
            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);
            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(rootName));
            UnsafeNativeMethods.setFlags((int)GroupFlags.luxGROUP_SKIP);

            List<Rhino.DocObjects.Layer> parentLayers = new List<Rhino.DocObjects.Layer>();
            foreach (Rhino.DocObjects.Layer layer in doc.Layers)
            {
                if (layer.ParentLayerId == Guid.Empty)
                {
                    parentLayers.Add(layer);
                }
            }
            foreach (Rhino.DocObjects.Layer layer in parentLayers)
            {
                outputLayer(layer, false);
            }
            
            UnsafeNativeMethods.endGroup();
            // Emptied so the next export in the same session writes every camera again.
            cameraNames.Clear();
        }
    }
}
