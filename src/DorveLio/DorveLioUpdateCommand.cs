/*
 * Runs the DorveLioUpdate command, which follows the same sequence as the render command: scale,
 * camera, connect, export, disconnect. It differs in sending the document name and passing true as
 * the fourth connect argument. When the connection fails it shows a message box before returning
 * Failure.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using DorveLio;

namespace DorveLio
{
  public class DorveLioUpdateCommand: Command 
  {
    public DorveLioUpdateCommand()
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
        return "DorveLioUpdate";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      String docName = "Untitled.3dm";
      if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
        docName = RhinoDoc.ActiveDoc.Name;

      // Drops the last four characters, e.g. "House.3dm" becomes "House"; an unnamed document is
      // sent as "Untitled".
      if (docName.EndsWith("3dm"))
        docName = docName.Remove(docName.Length - 4);
      
      double scale = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
      UnsafeNativeMethods.setMeterScale((float)scale);
      
      String perspectiveView = "";
      if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
      {
        perspectiveView = doc.Views.ActiveView.ActiveViewport.Name;
      }
      else
      {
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
      if (UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(docName), dorvelioVersion, 99, true,
          System.Text.Encoding.UTF8.GetBytes(exeVersion)) == false)
      {
        Rhino.UI.Dialogs.ShowMessage(
          "A connection error occurred. Please check your DorveLio installation.",
          "DorveLio plugin");
        return Result.Failure;
      }

      // When the native side reports no model, the plugin's cached layer snapshots are discarded
      // before exporting.
      if (UnsafeNativeMethods.hadModel() == false)
      {
        EltaLor.DorveLioPlugin.Instance.LayerDatas.Clear();
      }

      // The finally block disconnects even when export throws, so an exception still closes the
      // connection.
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
