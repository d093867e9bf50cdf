using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("CCServerProxies")]
[assembly: AssemblyVersion(Autodesk.InventorBuilder.VersionInfo.AssemblyVersion)]
[assembly: InternalsVisibleTo("CCServerProxies.Tests")]
[assembly: InternalsVisibleTo("ContentServer")]
