// Namespaces that other files import and take nothing from. A namespace reaches another assembly
// only through a type in it.
namespace RevitShared.UtilityHelpers
{
}

namespace RevitExportV3.exporter.Model
{
    internal static class NamespaceHolder
    {
    }
}
