/*
 * Rhino command DorveLioExport: it suggests a .bip file name derived from the document name and
 * waits for the user to confirm a path. It then sends the model's meter scale to the native
 * library, opens the file and passes the active document to DorveLioExport.outputDocument.
 * Cancelling the dialog writes nothing and returns Failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rhino.Commands;

namespace DorveLio
{
  public class DorveLioExportCommand : Rhino.Commands.Command
  {
    string Str { get; set; }
    /// <summary>
    /// Looks up the dialog method by name through reflection, picking it by the running Rhino
    /// version, and invokes it with no arguments. The result is cast to bool, so the chosen method
    /// must exist and return bool. True is read as the user confirming a path.
    /// </summary>
    public static bool ShowSaveDialogHelper(Rhino.UI.SaveFileDialog dlg)
    {
        System.Type t = dlg.GetType();
        // Rhino 6+ replaced ShowDialog with ShowSaveDialog.
        MethodInfo method = null;
        if (Rhino.RhinoApp.ExeVersion < 6)
        {
            method = t.GetMethod("ShowDialog");
        }
        else
        {
            method = t.GetMethod("ShowSaveDialog");
        }
        return (bool)method.Invoke(dlg, BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
    }

    public override string EnglishName
    {
      get { return "DorveLioExport"; }
    }

    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        
        string rootName = "Untitled.3dm";
        if(!string.IsNullOrEmpty(Rhino.RhinoDoc.ActiveDoc.Name)){
            rootName = Rhino.RhinoDoc.ActiveDoc.Name;
        }

        // Strips the extension, e.g. "House.3dm" becomes "House", so the suggested name is
        // "House.bip".
        if(rootName.EndsWith("3dm")){
        	rootName = rootName.Remove(rootName.Length - 4);
        }
        // Emptying the layer cache makes outputLayer treat every layer as new, so each export
        // writes all objects in full.
        EltaLor.DorveLioPlugin.Instance.LayerDatas.Clear();
        var dlg = new Rhino.UI.SaveFileDialog();
        dlg.Filter = "DorveLio (.bip)|*.bip||";
        dlg.InitialDirectory =  System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        dlg.FileName = rootName + ".bip";
        dlg.Title = "Export to .bip";
        
        
        string fileName = "";
        if (ShowSaveDialogHelper(dlg))
        {
            fileName = dlg.FileName;
            if (!fileName.EndsWith(".bip"))
            {
                fileName = fileName.Insert(fileName.Length, ".bip");
            }
            
            // Factor from meters to model units, e.g. 1000 for a millimeter model.
            double meterScale = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
            UnsafeNativeMethods.setMeterScale((float)meterScale);

            // The file must be open before anything is written and closed after, also when the
            // export throws.
            UnsafeNativeMethods.openFile(System.Text.Encoding.UTF8.GetBytes(fileName));
            try
            {
                DorveLioExport.outputDocument(Rhino.RhinoDoc.ActiveDoc);
            }
            finally
            {
                UnsafeNativeMethods.closeFile();
            }
            return Result.Success;
        }
      return Result.Failure;
    }
  }
}
