/*
 * Runs a Rhino command that sends the current model to the native DorveLio library. It sets the
 * meter scale and the perspective camera name, then connects with an empty document name. It
 * clears the layer cache when the native side holds no model, exports the document, and
 * disconnects. A failed connect returns Failure without a message and before any export.
 */
using System;
using Rhino;
using Rhino.Commands;

namespace DorveLio
{
  public class DorveLioRenderCommand : Command
  {
    public DorveLioRenderCommand()
    {
    }

    private string Str
    {
      get;
      set;
    }

    public override string EnglishName
    {
      get
      {
        return "DorveLioRender";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Factor from meters to model units, e.g. 1000 for a model in millimeters.
      double scale = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
      UnsafeNativeMethods.setMeterScale((float)scale);

      String perspectiveView = "";
      if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
      {
        perspectiveView = doc.Views.ActiveView.ActiveViewport.Name;
      }
      else
      {
        // The loop has no break, so the last perspective view in document order wins; if there is
        // none, an empty name is sent.
        foreach (Rhino.Display.RhinoView view in doc.Views)
        {
          if (view.ActiveViewport.IsPerspectiveProjection)
          {
            perspectiveView = view.ActiveViewport.Name;
          }
        }
      }

      UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(perspectiveView));

      string exeVersion = Rhino.RhinoApp.ExeVersion.ToString();
      int dorvelioVersion = EltaLor.DorveLioPlugin.Instance.DorvelioVersion;
      if (UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(""), dorvelioVersion, 99, false,
          System.Text.Encoding.UTF8.GetBytes(exeVersion)) == false)
      {
        return Result.Failure;
      }

      if (UnsafeNativeMethods.hadModel() == false)
      {
        EltaLor.DorveLioPlugin.Instance.LayerDatas.Clear();
      }

      try
      {
        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);
      }
      finally
      {
        UnsafeNativeMethods.disconnect();
      }
      return Result.Success;
    }
  }
}
