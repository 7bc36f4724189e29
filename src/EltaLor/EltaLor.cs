/*
 * Defines the plugin singleton and a per-layer cache of object snapshots kept between exports.
 * Each LayerData holds a committed state and a staged "new" state. update() commits the staged
 * values and empties the staging set, while ObjectData.isUpdated compares two snapshots field by
 * field. The plugin constructor initializes the native library and publishes Instance. OnLoad
 * deletes leftover Rhino UI (.rui) files in two Rhino settings folders once per plugin version.
 */
using System.Collections.Generic;
using System.Text;
using System;
using System.Runtime.InteropServices;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using DorveLio;
using Rhino.DocObjects;

namespace EltaLor
{
  public class ObjectData
  {
    public bool visible;
    public string name;
    public uint serialNumber;
    public Material material;

    public ObjectData()
      : base()
    {
      this.name = "";
      this.serialNumber = 0;
      this.material = null;
      this.visible = true;
    }

    /// <summary>
    /// Copies name, serial number and visibility, then builds a fresh Material holding only diffuse
    /// and specular color, name, bitmap texture and reflectivity; a null source material leaves
    /// this copy's material null.
    /// </summary>
    public ObjectData(ObjectData newObjectData)
    {
      this.name = newObjectData.name;
      this.serialNumber = newObjectData.serialNumber;
      this.visible = newObjectData.visible;

      if (this.material == null && newObjectData.material != null)
      {
        this.material = new Material();

        this.material.DiffuseColor = newObjectData.material.DiffuseColor;
        this.material.SpecularColor = newObjectData.material.SpecularColor;
        this.material.Name = newObjectData.material.Name;
        if (newObjectData.material.GetTexture(Rhino.DocObjects.TextureType.Bitmap) != null)
        {
          this.material.SetTexture(newObjectData.material.GetTexture(TextureType.Bitmap),
                                          TextureType.Bitmap);
        }
        this.material.Reflectivity = newObjectData.material.Reflectivity;
      }
    }

    /// <summary>
    /// Returns true when any compared field differs; both snapshots need a non-null material, since
    /// it is read without a check.
    /// </summary>
    public Boolean isUpdated(ObjectData newObjectData)
    {
      Boolean updated = false;
      if (this.name != newObjectData.name)
      {
        updated = true;
      }
      if (this.serialNumber != newObjectData.serialNumber)
      {
        updated = true;
      }
      if (this.material.DiffuseColor != newObjectData.material.DiffuseColor)
      {
        updated = true;
      }
      if (this.material.SpecularColor != newObjectData.material.SpecularColor)
      {
        updated = true;
      }
      if (this.material.Name != newObjectData.material.Name)
      {
        updated = true;
      }
      if (this.visible != newObjectData.visible)
      {
        updated = true;
      }
      // Bitmap textures count as changed when only one side has one or their file names differ;
      // two missing textures count as equal.
      if (newObjectData.material.GetTexture(TextureType.Bitmap) != null)
      {
        if (this.material.GetTexture(TextureType.Bitmap) == null ||
            newObjectData.material.GetTexture(TextureType.Bitmap).FileName !=
            this.material.GetTexture(TextureType.Bitmap).FileName)
        {
          updated = true;
        }
      }
      else if (this.material.GetTexture(TextureType.Bitmap) != null)
      {
        updated = true;
      }
      if (this.material.Reflectivity != newObjectData.material.Reflectivity)
      {
        updated = true;
      }
      return updated;
    }
  }

  public class LayerData
  {
    public Dictionary<Guid, ObjectData> objectDatas;
    public Dictionary<Guid, ObjectData> newObjectDatas;
    public Guid parentId;
    public Guid newParentId;
    public bool visibility;
    public bool newVisibility;
    public string name;
    public string newName;

    public LayerData()
      : base()
    {
      this.objectDatas = new Dictionary<Guid, ObjectData>();
      this.newObjectDatas = new Dictionary<Guid, ObjectData>();

      parentId = newParentId = Guid.Empty;
      visibility = newVisibility = true;
      name = newName = "";
    }

    /// <summary>
    /// Rebuilds the committed set from copies of the staged entries, so objects absent from
    /// newObjectDatas are dropped, then clears staging; the staged parent, visibility and name
    /// replace the committed ones.
    /// </summary>
    public void update()
    {
      objectDatas.Clear();
      foreach (Guid g in newObjectDatas.Keys) 
      {
        objectDatas[g] = new ObjectData(newObjectDatas[g]);
      }
      
      newObjectDatas.Clear();
      this.parentId = newParentId;
      this.visibility = newVisibility;
      this.name = newName;
    }
  }
  
  public class DorveLioPlugin : Rhino.PlugIns.PlugIn
  {
    public Dictionary<Guid, LayerData> LayerDatas;

    /// <summary>
    /// Native setup runs here once per plugin object; if it fails, only a message is written and
    /// the plugin still loads. Instance is set here so the commands can reach LayerDatas and
    /// DorvelioVersion.
    /// </summary>
    public DorveLioPlugin() : base()
    {
      DorvelioVersion = 12;
      DllLoaded = DorveLio.UnsafeNativeMethods.setup();
      if (!DllLoaded)
      {
        Rhino.RhinoApp.Write("Unable to load the DorveLio connection library. Please check your plugin installation.");
        Rhino.RhinoApp.WriteLine();
      }
      Instance = this;

      LayerDatas = new Dictionary<Guid, LayerData>();
    }

    ///<summary>Gets the only instance of the EltaLor.</summary>
    public static DorveLioPlugin Instance
    {
      get;
      private set;
    }

    private Boolean DllLoaded
    {
      get;
    }

    public int DorvelioVersion
    {
      get;
    }

    /// <summary>
    /// Appends "&lt;assembly name&gt;.rui" directly to dir, so dir must end with a backslash; a
    /// failed delete is ignored.
    /// </summary>
    private void removeRuiFromDir(string dir)
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append(dir);
      
      stringBuilder.AppendFormat("{0}.rui", Assembly.GetName().Name);
      string ruiFile = stringBuilder.ToString();
      if (File.Exists(ruiFile))
      {
        try
        {
          File.Delete(ruiFile);
        }
        catch
        {
        }
      }
    }
    
    protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
    {
      // A stored version equal to the current one, ignoring case, means cleanup already ran for
      // this version, so loading returns at once.
      String verString = Settings.GetString("PlugInVersion", null);
      if (!String.IsNullOrEmpty(verString))
      {
        if (String.Compare(this.Version, verString, StringComparison.OrdinalIgnoreCase) == 0)
        {
          return Rhino.PlugIns.LoadReturnCode.Success;
        }
      }
      
      string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append(appDataDir);
      stringBuilder.Append("\\McNeel\\Rhinoceros\\6.0\\UI\\Plug-ins\\");
      removeRuiFromDir(stringBuilder.ToString());

      // We need to get the Plugin ID
      GuidAttribute pluginId = (GuidAttribute)(Attribute.GetCustomAttributes(Assembly, typeof(GuidAttribute), true)[0]);
      // Used to build the Rhino 5 settings folder name, e.g. "<assembly name> (<guid>)\settings\";
      // the [0] index throws if the assembly has no GuidAttribute.
      string idString = pluginId.Value;

      stringBuilder.Clear();
      stringBuilder.Append(appDataDir);
      stringBuilder.Append("\\McNeel\\Rhinoceros\\5.0\\Plug-ins\\");
      stringBuilder.Append(String.Format("{0} ({1})\\settings\\", Assembly.GetName().Name, idString));
      
      removeRuiFromDir(stringBuilder.ToString());

      // Recorded only after both cleanups, so the next load with the same version skips them.
      Settings.SetString("PlugInVersion", Version);
      return Rhino.PlugIns.LoadReturnCode.Success;
    }

    public override Rhino.PlugIns.PlugInLoadTime LoadTime
    {
      get
      {
        // Loading at startup runs the constructor's native setup and OnLoad's cleanup when Rhino
        // starts.
        return Rhino.PlugIns.PlugInLoadTime.AtStartup;
      }
    }
  }
}
