// Stand-in for the CAD host's SDK (RhinoCommon): layers, materials, objects and views of a
// document, holding the data they are given.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public class Layer
  {
    internal Tables.LayerTable table;

    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; }
    public string Name { get; set; }
    public Color Color { get; set; } = Color.Black;
    public bool IsVisible { get; set; } = true;
    public bool IsDeleted { get; set; }
    public Guid ParentLayerId { get; set; }

    /// <summary>The document's layers whose parent is this one, null when there are none.</summary>
    public Layer[] GetChildren()
    {
      Layer[] children = table == null ? new Layer[0] : table.Where(l => l.ParentLayerId == Id).ToArray();
      return children.Length == 0 ? null : children;
    }
  }

  public enum TextureType { Bitmap, Bump, Transparency }

  public class Texture
  {
    public bool Enabled { get; set; } = true;
    public string FileName { get; set; } = "";
    public Transform UvwTransform { get; set; } = Transform.Identity;
  }

  public class Material
  {
    readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public Color DiffuseColor { get; set; } = Color.White;
    public Color SpecularColor { get; set; } = Color.White;
    public double Reflectivity { get; set; }
    public double Shine { get; set; }
    public bool IsDefaultMaterial { get; internal set; }

    internal static Material DefaultMaterial()
    {
      return new Material { Id = Guid.Empty, IsDefaultMaterial = true };
    }

    public Texture GetTexture(TextureType which)
    {
      Texture texture;
      return textures.TryGetValue(which, out texture) ? texture : null;
    }

    public bool SetTexture(Texture texture, TextureType which)
    {
      textures[which] = texture;
      return true;
    }
  }

  public enum ObjectType { Brep, Mesh, InstanceReference, TextDot, Extrusion, SubD }
  public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

  public class ObjectAttributes
  {
    public Guid ObjectId { get; } = Guid.NewGuid();
    public string Name { get; set; }
    public int LayerIndex { get; set; }
    public bool Visible { get; set; } = true;
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
  }

  public class RhinoObject
  {
    static uint lastSerialNumber;

    public RhinoObject(ObjectType type)
    {
      ObjectType = type;
      RuntimeSerialNumber = ++lastSerialNumber;
    }

    public ObjectType ObjectType { get; }
    public uint RuntimeSerialNumber { get; }
    public ObjectAttributes Attributes { get; } = new ObjectAttributes();
    public Guid Id { get { return Attributes.ObjectId; } }
    public string Name { get { return Attributes.Name; } }
    public bool Visible { get { return Attributes.Visible; } }

    /// <summary>The object's own material; null means the document's default material.</summary>
    public Material Material { get; set; }
    public List<Mesh> RenderMeshes { get; } = new List<Mesh>();

    public Material GetMaterial(bool frontMaterial)
    {
      // frontMaterial is ignored in this stub, unlike RhinoCommon, which gives the back material
      // when it is false. With no own material set, each call here builds a new default material.
      return Material ?? Material.DefaultMaterial();
    }

    public Mesh[] GetMeshes(MeshType meshType)
    {
      return RenderMeshes.ToArray();
    }

    /// <summary>Returns how many render meshes the object has.</summary>
    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
    {
      // This stub creates no meshes and only counts those already in RenderMeshes, unlike
      // RhinoCommon, which builds missing render meshes with the given parameters and returns how
      // many there are.
      return RenderMeshes.Count;
    }
  }

  public class MeshObject : RhinoObject
  {
    public MeshObject(Mesh mesh) : base(ObjectType.Mesh) { MeshGeometry = mesh; }
    public Mesh MeshGeometry { get; }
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

  public class SubDObject : RhinoObject
  {
    public SubDObject() : base(ObjectType.SubD) { }
  }

  public class InstanceDefinition
  {
    readonly List<RhinoObject> objects;

    public InstanceDefinition(IEnumerable<RhinoObject> objects) { this.objects = objects.ToList(); }
    public int ObjectCount { get { return objects.Count; } }
    public RhinoObject Object(int index) { return objects[index]; }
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

  public class ViewportInfo
  {
    public bool IsParallelProjection { get; set; }
    public bool IsPerspectiveProjection
    {
      get { return !IsParallelProjection; }
      set { IsParallelProjection = !value; }
    }
    public Point3d CameraLocation { get; set; }
    public Vector3d CameraDirection { get; set; }
    public Vector3d CameraUp { get; set; }
    public double FrustumAspect { get; set; } = 1.0;
    public double Camera35mmLensLength { get; set; } = 50.0;
  }

  public class ViewInfo
  {
    public ViewInfo(string name, ViewportInfo viewport)
    {
      Name = name;
      Viewport = viewport;
    }

    public string Name { get; }
    public ViewportInfo Viewport { get; }
  }
}
