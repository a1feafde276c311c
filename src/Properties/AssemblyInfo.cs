using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyCompany("Example Software, Inc.")]
[assembly: AssemblyTrademark("FootholdWeave")]
[assembly: AssemblyVersion("10.70.3989.68")]
[assembly: AssemblyFileVersion("10.70.3989.68")]
[assembly: ComVisible(true)]
