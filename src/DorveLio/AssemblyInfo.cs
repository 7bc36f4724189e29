using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("DorveLio")]
[assembly: AssemblyVersion("1.0.0.0")]
// The plug-in's id; OnLoad names its settings folder after it.
[assembly: Guid("5c1f3a2e-8d4b-4e6f-9a7c-2b3d4e5f6a71")]
