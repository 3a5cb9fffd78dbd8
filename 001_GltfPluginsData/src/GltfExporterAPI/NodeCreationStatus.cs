namespace GltfPluginsData.GltfExporterAPI
{
    /// <summary>
    /// State of the node that Nodes is building: none open, one open without content, or one open
    /// that already holds content.
    /// </summary>
    enum NodeCreationStatus
    {
        ReadyToAddNew,
        EmptyCreated,
        ContentAdded
    }
}
