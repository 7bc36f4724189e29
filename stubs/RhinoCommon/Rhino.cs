// Stand-in for the CAD host's SDK (RhinoCommon): the application, the document and its tables, unit
// scales. It holds the data it is given; the real SDK runs only inside the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
  public enum UnitSystem { Millimeters, Meters }

  public static class RhinoMath
  {
    /// <summary>The factor that turns a length in the from system into one in the to system.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
      return MetersPerUnit(from) / MetersPerUnit(to);
    }

    static double MetersPerUnit(UnitSystem units)
    {
      return units == UnitSystem.Millimeters ? 0.001 : 1.0;
    }
  }

  public static class RhinoApp
  {
    public static int ExeVersion { get { return 7; } }

    public static void Write(string message) { Console.Write(message); }
    public static void WriteLine() { Console.WriteLine(); }
    public static void WriteLine(string message) { Console.WriteLine(message); }

    /// <summary>
    /// Runs the created command of that English name on the active document, as the host runs a
    /// typed command. A command that throws has its message printed and fails.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
      Command command;
      if (!Command.created.TryGetValue(script.Trim(), out command))
      {
        WriteLine("Unknown command: " + script);
        return false;
      }
      try
      {
        Command.LastCommandResult = command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
      }
      catch (Exception e)
      {
        WriteLine(e.GetBaseException().Message);
        Command.LastCommandResult = Result.Failure;
      }
      return true;
    }
  }

  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; set; }

    public string Name { get; set; }
    public UnitSystem ModelUnitSystem { get; set; }
    public ViewTable Views { get; } = new ViewTable();
    public NamedViewTable NamedViews { get; } = new NamedViewTable();
    public LayerTable Layers { get; } = new LayerTable();
    public ObjectTable Objects { get; } = new ObjectTable();
    public BitmapTable Bitmaps { get; } = new BitmapTable();
  }
}

namespace Rhino.DocObjects.Tables
{
  public class ViewTable : List<Display.RhinoView>
  {
    public Display.RhinoView ActiveView { get; set; }
  }

  public class NamedViewTable : List<ViewInfo> { }

  public class LayerTable : IEnumerable<Layer>
  {
    readonly List<Layer> layers = new List<Layer>();

    /// <summary>Adds the layer and returns its index.</summary>
    public int Add(Layer layer)
    {
      layer.table = this;
      layer.Index = layers.Count;
      layers.Add(layer);
      return layer.Index;
    }

    public IEnumerator<Layer> GetEnumerator() { return layers.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  public class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly List<RhinoObject> objects = new List<RhinoObject>();

    public Guid Add(RhinoObject obj)
    {
      objects.Add(obj);
      return obj.Id;
    }

    /// <summary>The objects on that layer, in the order they were added.</summary>
    public RhinoObject[] FindByLayer(Layer layer)
    {
      return objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
    }

    public IEnumerator<RhinoObject> GetEnumerator() { return objects.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  public class BitmapTable
  {
    /// <summary>fileName is the bitmap's name when that file exists, else null.</summary>
    public bool Find(string name, bool createFile, out string fileName)
    {
      fileName = File.Exists(name) ? name : null;
      return fileName != null;
    }
  }
}
