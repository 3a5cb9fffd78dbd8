/*
 * The glTF asset header, with a fixed generator label and the version string.
 */
using System;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
	[Serializable]
	public class Asset
	{
		public string generator = "glTF Exporter addin for Revit";
		public string version = "2.0";
	}
}
