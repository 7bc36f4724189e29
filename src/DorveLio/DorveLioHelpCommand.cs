/*
 * Rhino command DorveLioHelp that opens the plugin's help web page through Process.Start with the
 * system's default handler, and reports success without touching the document.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace DorveLio
{
    public class DorveLioHelpCommand : Rhino.Commands.Command
    {
        string Str { get; set; }

        public override string EnglishName
        {
            get { return "DorveLioHelp"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Process.Start("https://www.renderer.example/rhino/");
            return Result.Success;
        }
    }
}
