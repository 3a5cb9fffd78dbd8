/*
 * Writes a Revit transform into a glTF node. A null or identity transform leaves the node
 * unchanged, a pure translation fills translation with the origin, and any other transform fills
 * matrix with a 16-value array.
 */
using GltfPluginsData.GltfExporterAPI.Schema;

namespace GltfPluginsData.GltfExporterAPI
{
    static class TransformExt
    {
        public static void AssignToGltfNode(this Autodesk.Revit.DB.Transform tr, Node node)
        {
            if (tr == null || tr.IsIdentity)
            {
            }
            else if (tr.IsTranslation)
            {
                node.translation = WriteTranslation(tr);
            }
            else
            {
                node.matrix = WriteMatrix(tr);
            }
        }

        // As in https://github.com/KhronosGroup/glTF/blob/master/specification/2.0/figures/column-vectors.png :
        private static float[] WriteMatrix(Autodesk.Revit.DB.Transform tr)
        {
            // Each row of this literal is one column of the glTF matrix: the X, Y and Z basis
            // vectors and then the origin, with 0, 0, 0, 1 as the bottom row.
            return new float[]
            {
                tr.BasisX.X.ToFloat(), tr.BasisX.Y.ToFloat(), tr.BasisX.Z.ToFloat(), 0,
                tr.BasisY.X.ToFloat(), tr.BasisY.Y.ToFloat(), tr.BasisY.Z.ToFloat(), 0,
                tr.BasisZ.X.ToFloat(), tr.BasisZ.Y.ToFloat(), tr.BasisZ.Z.ToFloat(), 0,
                tr.Origin.X.ToFloat(), tr.Origin.Y.ToFloat(), tr.Origin.Z.ToFloat(), 1
            };
        }

        private static float[] WriteTranslation(Autodesk.Revit.DB.Transform tr)
        {
            return new float[] {
                tr.Origin.X.ToFloat(),
                tr.Origin.Y.ToFloat(),
                tr.Origin.Z.ToFloat()
            };
        }
    }
}
