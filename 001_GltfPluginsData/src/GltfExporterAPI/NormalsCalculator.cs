using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI
{
    internal sealed class NormalsCalculator
    {
        /// <summary>
        /// Calculates and stores normals by vertex index.
        /// Should be updated for each new session of calculations.
        /// </summary>
        private XYZ[] verticesNormals;

        public NormalsCalculator(int numberOfVertices)
        {
            verticesNormals = new XYZ[numberOfVertices];
        }

        /// <summary>
        /// Averages the normals of every facet that uses each vertex. The loops run vertices times
        /// indices. Vertices that no facet uses get XYZ.Zero.
        /// </summary>
        public IList<XYZ> CalculateVertexNormals(ushort[] indices, XYZ[] vertices, XYZ[] facetsNormals)
        {
            // Testing our logic and parameters
            if(indices.Length / 3 != facetsNormals.Length) 
            {
                throw new InvalidOperationException();
            }

            for (int vertexInd = 0; vertexInd < vertices.Length; vertexInd++)
            {
                XYZ avgNormalizedNormal = XYZ.Zero;
                int numberOfPresences = 0;
                for (int indicesInd = 0; indicesInd < indices.Length; indicesInd++)
                {
                    if (vertexInd == indices[indicesInd])
                    {
                        int facetInd = indicesInd / 3;
                        avgNormalizedNormal += facetsNormals[facetInd];
                        numberOfPresences++;
                    }
                }
                if (numberOfPresences != 0)
                {
                   // The mean of unit normals can be shorter than 1 (two perpendicular ones give
                   // about 0.707), so it is normalised.
                   verticesNormals[vertexInd] = (avgNormalizedNormal / numberOfPresences).Normalize();
                }
                else
                {
                    verticesNormals[vertexInd] = XYZ.Zero;
                }
            }
            
            // Returns the shared internal array, so a later call overwrites results that were
            // already returned.
            return verticesNormals;
        }
    }
}
