using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion(Infragistics.Shared.ThisAssembly.AssemblyVersion)]
[assembly: InternalsVisibleTo("WebDKS.Tests")]
