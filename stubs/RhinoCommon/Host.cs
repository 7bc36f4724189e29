// Stand-in for the CAD host's SDK (RhinoCommon): commands, plug-ins, views and dialogs. The real
// host calls into these from its own program; here the host example and the tests do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Rhino.Commands
{
  public enum Result { Success, Failure }
  public enum RunMode { Interactive }

  public abstract class Command
  {
    internal static readonly Dictionary<string, Command> created = new Dictionary<string, Command>();

    /// <summary>A created command can be run by its English name.</summary>
    protected Command()
    {
      created[EnglishName] = this;
    }

    public static Result LastCommandResult { get; internal set; }

    public abstract string EnglishName { get; }
    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success }
  public enum PlugInLoadTime { AtStartup, WhenNeeded }

  public abstract class PlugIn
  {
    PersistentSettings settings;

    public Assembly Assembly { get { return GetType().Assembly; } }
    public string Version { get { return Assembly.GetName().Version.ToString(); } }

    /// <summary>Kept between runs in one file per plug-in under ApplicationData.</summary>
    public PersistentSettings Settings
    {
      get
      {
        if (settings == null)
        {
          string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoHost");
          settings = new PersistentSettings(Path.Combine(dir, Assembly.GetName().Name + ".settings"));
        }
        return settings;
      }
    }

    public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }

    protected internal virtual LoadReturnCode OnLoad(ref string errorMessage)
    {
      return LoadReturnCode.Success;
    }

    /// <summary>The host's call of OnLoad when it loads the plug-in.</summary>
    public LoadReturnCode Load(ref string errorMessage)
    {
      return OnLoad(ref errorMessage);
    }
  }

  /// <summary>Key and value pairs, one "key=value" line each in the settings file.</summary>
  public class PersistentSettings
  {
    readonly string path;
    readonly Dictionary<string, string> values = new Dictionary<string, string>();

    internal PersistentSettings(string path)
    {
      this.path = path;
      if (File.Exists(path))
      {
        foreach (string line in File.ReadAllLines(path))
        {
          int split = line.IndexOf('=');
          if (split > 0)
            values[line.Substring(0, split)] = line.Substring(split + 1);
        }
      }
    }

    public string GetString(string key, string defaultValue)
    {
      string value;
      return values.TryGetValue(key, out value) ? value : defaultValue;
    }

    public void SetString(string key, string value)
    {
      values[key] = value;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
    }
  }
}

namespace Rhino.Display
{
  public class RhinoView
  {
    public RhinoView(RhinoViewport viewport) { ActiveViewport = viewport; }
    public RhinoViewport ActiveViewport { get; }
  }

  public class RhinoViewport : DocObjects.ViewportInfo
  {
    public string Name { get; set; }
  }
}

namespace Rhino.UI
{
  /// <summary>Asks on the console: one line of standard input is the chosen path.</summary>
  public class SaveFileDialog
  {
    public string Filter { get; set; }
    public string InitialDirectory { get; set; }
    public string FileName { get; set; }
    public string Title { get; set; }

    /// <summary>An empty line keeps the suggested path; end of input cancels.</summary>
    public bool ShowSaveDialog()
    {
      string suggested = Path.Combine(InitialDirectory ?? "", FileName ?? "");
      Console.WriteLine("{0} [{1}]:", Title, suggested);
      string answer = Console.ReadLine();
      if (answer == null)
        return false;
      FileName = answer.Length == 0 ? suggested : answer;
      return true;
    }
  }

  public static class Dialogs
  {
    public static void ShowMessage(string message, string title)
    {
      Console.WriteLine("{0}: {1}", title, message);
    }
  }
}

// Namespaces that the plug-in imports and uses nothing from.
namespace Rhino.Input { public static class RhinoGet { } }
namespace Rhino.Input.Custom { public class GetObject { } }
namespace Rhino.DocObjects.Custom { public class UserData { } }
