// Stand-in for the glTF2Loader package, which isn't served here: only the member the project calls,
// handing on to SharpGLTF.Core.
using SharpGLTF.Schema2;

namespace glTFLoader
{
    public static class Interface
    {
        /// <summary>
        /// Packs a .gltf with its .bin buffers and texture images into one .glb with everything
        /// embedded.
        /// </summary>
        public static void Pack(string gltfPath, string glbPath)
        {
            var settings = new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix };
            ModelRoot.Load(gltfPath, settings).SaveGLB(glbPath);
        }
    }
}
