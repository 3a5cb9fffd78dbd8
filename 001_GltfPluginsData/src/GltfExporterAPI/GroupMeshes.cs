/*
 * Chooses whether an export groups meshes per element or per material.
 */
namespace GltfPluginsData.GltfExporterAPI
{
    public enum GroupMeshes
    {
        ByElement,
        ByMaterial
    }
}
