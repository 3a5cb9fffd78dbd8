/*
 * Writes a Revit Transform onto a glTF node. A null or identity transform leaves the node
 * untouched, a pure translation sets only the translation, and any other transform sets a full 4x4
 * matrix.
 */
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.Schema;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal static class TransformExt
    {
        public static void AssignToGltfNode(this Transform tr, Node node)
        {
            if (tr == null || tr.IsIdentity) return;

            if (tr.IsTranslation)
            {
                node.translation = WriteTranslation(tr);
                return;
            }

            node.matrix = WriteMatrix(tr);
        }

        /// <summary>
        /// Listed column by column, as glTF stores matrices: each basis vector, then the origin,
        /// each column closed with 0 or 1.
        /// </summary>
        private static float[] WriteMatrix(Transform tr)
        {
            return new[]
            {
                tr.BasisX.X.ToFloat(), tr.BasisX.Y.ToFloat(), tr.BasisX.Z.ToFloat(), 0f,
                tr.BasisY.X.ToFloat(), tr.BasisY.Y.ToFloat(), tr.BasisY.Z.ToFloat(), 0f,
                tr.BasisZ.X.ToFloat(), tr.BasisZ.Y.ToFloat(), tr.BasisZ.Z.ToFloat(), 0f,
                tr.Origin.X.ToFloat(), tr.Origin.Y.ToFloat(), tr.Origin.Z.ToFloat(), 1f
            };
        }

        private static float[] WriteTranslation(Transform tr)
        {
            return new[]
            {
                tr.Origin.X.ToFloat(), tr.Origin.Y.ToFloat(), tr.Origin.Z.ToFloat()
            };
        }
    }
}
