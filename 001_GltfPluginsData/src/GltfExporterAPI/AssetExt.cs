using Autodesk.Revit.DB.Visual;

namespace GltfPluginsData.GltfExporterAPI;

    internal static class AssetExt
{
    /// <summary>
    /// The asset's property of that name, or the asset connected to it (such as a bitmap) when it
    /// has one; null when the asset has no such property.
    /// </summary>
    public static AssetProperty GetConnectedProperty(this Asset asset, string name)
    {
        AssetProperty property = asset.FindByName(name);
        return property?.GetSingleConnectedAsset() ?? property;
    }
}
