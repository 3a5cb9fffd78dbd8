using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitExport")]
