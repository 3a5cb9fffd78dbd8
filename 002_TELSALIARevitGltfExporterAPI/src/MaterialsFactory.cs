/*
 * Builds a glTF material for each Revit MaterialNode. It starts from the node's own colour and
 * transparency. When the node has a render appearance asset, it overrides the colour, metallic and
 * roughness factors and adds base colour, metallic-roughness, normal and emissive textures read
 * from that asset's connected properties. The asset's schema name picks one switch section; every
 * section fills the same set of locals, and one GltfExt.AddMaterial call at the end turns them
 * into the material. Bitmaps found in the asset are copied into the settings' temporary textures
 * folder by CopyTextureToExportFolder and CopyTextureFile, which hand back the bare file name
 * given to GltfExt.AddTexture. After the material is added, the UV transform and normal scale are
 * written onto the last entry of gltf.Materials, so no other material may be added between those
 * steps.
 */
using System;
using System.IO;
using System.Drawing;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.GltfExporterAPI.Schema;
using System.Linq;
using Autodesk.Revit.DB.Visual;
using Color = System.Drawing.Color;
using Asset = Autodesk.Revit.DB.Visual.Asset;

namespace TELSALIA.Revit.GltfExporterAPI
{
  /// <summary>
  /// Holds only the export settings. Each AddMaterialToGltf call works on the Gltf passed in and
  /// keeps nothing between calls apart from the texture files it copies, so one instance can serve
  /// every node of an export.
  /// </summary>
  internal class MaterialsFactory
  {
    /// <summary>
    /// Set once in the constructor. It supplies the double-sided flag given to every material and
    /// the two folders used to find and to copy texture files.
    /// </summary>
    private GltfExportSettings settings { get; } = null;

    public MaterialsFactory
    (
      GltfExportSettings settings
    )
    {
      // A null settings object is rejected here, so the rest of the class reads settings without
      // further checks.
      if (settings == null)
      {
        throw new ArgumentNullException("settings", "Parameter can't be null.");
      }
      this.settings = settings;
    }

    /// <summary>
    /// Returns the id that GltfExt.AddMaterial hands back. That comes either from the plain-colour
    /// path, when the node has no appearance, or from the full path after the schema switch.
    /// Textures are added to gltf before the material, so their ids already exist when the material
    /// refers to them.
    /// </summary>
    public int AddMaterialToGltf
    (
      Document doc,
      Gltf gltf,
      MaterialNode node,
      string materialName
    )
    {
      doc.GetElement(node.MaterialId);
      // Colour bytes are scaled to 0..1, and transparency t becomes alpha = 1 - t * 0.75, so t = 0
      // gives 1 and t = 1 gives 0.25. Example: Red 128 gives 0.502, and Transparency 0.4 gives
      // alpha 1 - 0.3 = 0.7. This array is the colour for every path that does not replace it.
      float[] color = new float[4] {
        node.Color.Red / 255F,
        node.Color.Green / 255F,
        node.Color.Blue / 255F,
        1F - ( float )node.Transparency * ( 1F - 0.25F )
      };

      Asset appearanceAsset = node.GetAppearance();
      // With no appearance asset, the material gets only this colour and the double-sided flag,
      // with no textures and no PBR factors.
      if (appearanceAsset == null)
      {
        return GltfExt.AddMaterial(
          gltf,
          materialName,
          color,
          settings.ExportMaterialsAsDoublesided
        );
      }
      // Null in these nullable locals means the value is left unset when it is passed to
      // AddMaterial. Each schema section fills only what it can read.
      int? baseColorTextureId = null;
      float? metallicFactor = null;
      float? roughnessFactor = null;
      // These are the values kept when a section finds nothing: normal scale 1, UV scale 1 on both
      // axes and no rotation.
      float normalTextureScale = 1;
      float uvMatrix_Scale_X = 1;
      float uvMatrix_Scale_Y = 1;
      float uvMatrix_Scale_Angle = 0;
      int? metallicRoughnessTextureId = null;
      int? normalTextureId = null;
      int? emissiveTextureId = null;
      float[] emissiveFactor = null;
      // The schema name is normalised by removing every "Schema" and keeping the text before the
      // first hyphen, so "PrismOpaqueSchema" becomes "PrismOpaque" and "Generic-2" becomes
      // "Generic". A name that matches no case keeps the node colour, with all factors and
      // textures unset. Locals declared inside one section, such as layeredDiffuseBitmap and
      // layeredtextureFilePath, are scoped to the whole switch block. Later sections reuse them as
      // scratch after assigning them first.
      switch (appearanceAsset.Name.Replace("Schema", "").Split(new char[] { '-' })[0])
      {
        // The layered schema takes its base colour from layered_diffuse, metallic from layered_f0
        // and roughness from surface_roughness. For the metallic-roughness and normal bitmaps it
        // looks on layered_d first and then on layered_diffuse.
        case "PrismLayered":
          // Only when layered_diffuse is a plain RGBA value do its first three components replace
          // the node colour. Alpha is then forced to 1, which drops the node's transparency.
          if (appearanceAsset.GetConnectedProperty("layered_diffuse") is AssetPropertyDoubleArray4d
            layeredDiffuseDoubleArray)
          {
            double[] layeredDiffuseDouble = layeredDiffuseDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )layeredDiffuseDouble[u];
            }
            color[3] = 1;
          }
          // The same property is read as an Asset to reach its connected bitmap. When the property
          // holds a plain colour, that gives null, the null-conditional chain yields a null path
          // and no texture is added.
          Asset layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_diffuse") as Asset;
          AssetPropertyString layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          // A null or empty value makes CopyTextureToExportFolder return null, and that null is
          // the test used throughout for whether a texture is added.
          string layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // Builds the UV transform from the bitmap asset. texture_WAngle in degrees becomes
            // radians: 90 gives about 1.5708, and a missing angle gives 0. Each real-world scale
            // is divided by 39.37008, so a missing value gives 1 and 78.74016 gives 2. These three
            // values reach the material only if it ends up with a texture.
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          else
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_diffuse") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != layeredDiffuseTexturePath)
            {
              baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
              uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
              uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
              uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            }
          }
          // Casting a null Value keeps it null, so a missing layered_f0 leaves metallic unset
          // rather than 0.
          metallicFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("layered_f0") as AssetPropertyDouble)?.Value
          );
          roughnessFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble)?.Value
          );
          // The scratch locals now point at the layered_d asset. Its unifiedbitmap_Bitmap, when
          // present, becomes the metallic-roughness texture.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_d") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          string layeredTextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredTextureFilePath)
          {
            metallicRoughnessTextureId = GltfExt.AddTexture(gltf, layeredTextureFilePath);
          }
          else
          {
            // When layered_d has no bitmap, the layered_diffuse bitmap is tried instead, so the
            // base colour image can also serve as the metallic-roughness texture.
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_diffuse") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            layeredTextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != layeredTextureFilePath)
            {
              metallicRoughnessTextureId = GltfExt.AddTexture(gltf, layeredTextureFilePath);
            }
          }
          // The normal map comes from bumpmap_Bitmap on layered_d, with the same fallback to
          // layered_diffuse below.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_d") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Bitmap") as AssetPropertyString;
          string layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            normalTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            double? bumpMapDepth = (layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble)?.Value;
            // Depth is divided by 1000, so a depth of 50 gives a scale of 0.05. A missing depth
            // makes the quotient null, and the ?? then picks 1.
            normalTextureScale = (( float? )bumpMapDepth / 1000F) ?? 1;
          }
          else
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("layered_diffuse") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Bitmap") as AssetPropertyString;
            layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != layeredtextureFilePath)
            {
              normalTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
              double? bumpMapDepth = (layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble)?.Value;
              normalTextureScale = (( float? )bumpMapDepth / 1000F) ?? 1;
            }
          }
          break;
        // Metal prism: colour comes from metal_f0, metallic is fixed at 1, and roughness comes
        // from surface_roughness unless a metal_d bitmap takes its place.
        case "PrismMetal":
          // As in the layered section, only an RGBA value is copied into the colour, with alpha
          // forced to 1.
          if (appearanceAsset.GetConnectedProperty("metal_f0") is AssetPropertyDoubleArray4d
            metalF0DoubleArray)
          {
            double[] metalF0Double = metalF0DoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )metalF0Double[u];
            }
            color[3] = 1;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("metal_f0") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // A base colour texture clears the colour array, so AddMaterial receives a null colour
            // and the texture alone sets the base colour.
            color = null;
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          // Set after the texture block, so metallic stays 1 whether or not a base colour texture
          // was found.
          metallicFactor = 1;
          roughnessFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble)?.Value
          );
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("metal_d") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            metallicRoughnessTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            // Once a metallic-roughness texture exists the scalar roughness is dropped, while
            // metallic stays at 1.
            roughnessFactor = null;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("metal_d") as Asset;
          // The normal map is read from the same metal_d asset, using its bump bitmap instead of
          // its colour bitmap.
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Bitmap") as AssetPropertyString;
          layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            normalTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            double? bumpMapDepth = (layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble)?.Value;
            normalTextureScale = (( float? )bumpMapDepth / 1000F) ?? 1;
          }
          break;
        // Opaque prism: albedo colour or texture, metallic 0, roughness from surface_roughness, a
        // normal map from opaque_normal and optional emission.
        case "PrismOpaque":
          if (appearanceAsset.GetConnectedProperty("opaque_albedo") is AssetPropertyDoubleArray4d
            opaqueAlbedoDoubleArray)
          {
            double[] opaqueAlbedoDouble = opaqueAlbedoDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )opaqueAlbedoDouble[u];
            }
            color[3] = 1;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("opaque_albedo") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // As in the metal prism, the albedo texture replaces the colour, so the node's
            // transparency is not carried into the material.
            color = null;
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          roughnessFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble)?.Value
          );
          // The albedo bitmap is read a second time. If it is found, it also becomes the
          // metallic-roughness texture, and both scalar factors are cleared so that only the
          // texture drives them.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("opaque_albedo") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            metallicRoughnessTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            metallicFactor = null;
            roughnessFactor = null;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("opaque_normal") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Bitmap") as AssetPropertyString;
          layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            normalTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            // Here bumpmap_Depth is read as a distance property. A depth of 20 gives a scale of
            // 0.02, and a missing one gives 1.
            double? bumpMapDepth = (layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDistance)?.Value;
            normalTextureScale = (( float? )bumpMapDepth / 1000F) ?? 1;
          }
          // Emission is read only when opaque_emission is a boolean set to true. A missing or
          // non-boolean property counts as off.
          if ((appearanceAsset.GetConnectedProperty("opaque_emission") as AssetPropertyBoolean)?.Value
            == true)
          {
            if (appearanceAsset.GetConnectedProperty("opaque_luminance_modifier")
              is AssetPropertyDoubleArray4d opaqueemissiveAlbedoDoubleArray)
            {
              // The first three components of the luminance modifier become a new three-element
              // emissive factor. Alpha has no place in it.
              emissiveFactor = new float[3];
              double[] opaqueemissiveAlbedoDouble = opaqueemissiveAlbedoDoubleArray.GetValueAsDoubles().ToArray();
              for (int u = 0; u < 3; u++)
              {
                emissiveFactor[u] = ( float )opaqueemissiveAlbedoDouble[u];
              }
            }
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("opaque_luminance") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string emissiveTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            // An emissive bitmap takes the factor's place: the factor is reset to null, so only
            // the texture is passed.
            if (null != emissiveTexturePath)
            {
              emissiveTextureId = GltfExt.AddTexture(gltf, emissiveTexturePath);
              emissiveFactor = null;
            }
          }
          break;
        // Transparent prism: alpha comes from the fourth component of transparent_color, using the
        // same mapping as the node transparency, so 0.6 gives 1 - 0.45 = 0.55.
        case "PrismTransparent":
          if (appearanceAsset.GetConnectedProperty("transparent_color") is AssetPropertyDoubleArray4d
            transparentcolorDoubleArray)
          {
            double[] opaqueconductorcolorDouble = transparentcolorDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )opaqueconductorcolorDouble[u];
            }
            color[3] = 1 - ( float )opaqueconductorcolorDouble[3] * ( 1F - 0.25F );
          }
          metallicFactor = 0;
          roughnessFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble)?.Value
          );
          // Only a normal map is read for this schema. No base colour or metallic-roughness
          // texture is added.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("transparent_normal") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Bitmap") as AssetPropertyString;
          layeredtextureFilePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredtextureFilePath)
          {
            normalTextureId = GltfExt.AddTexture(gltf, layeredtextureFilePath);
            double? bumpMapDepth = (layeredDiffuseBitmap?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble)?.Value;
            normalTextureScale = (( float? )bumpMapDepth / 1000F) ?? 1;
          }
          break;
        // No properties are read for this schema, so the material keeps the node colour and gets
        // no factors or textures.
        case "PrismWood":
          break;
        // Ceramic: colour from ceramic_color, roughness from a three-way application value, and a
        // bump pattern only when ceramic_bump is 2.
        case "Ceramic":
          if (appearanceAsset.GetConnectedProperty("ceramic_color") is AssetPropertyDoubleArray4d
            ceramiccolorDoubleArray)
          {
            double[] ceramiccolorDouble = ceramiccolorDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )ceramiccolorDouble[u];
            }
            color[3] = 1;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("ceramic_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // With a colour texture, the colour array becomes a multiplier. Tint on replaces RGB
            // with the tint colour. Otherwise, a colour with alpha below 1 keeps its alpha and
            // turns RGB white, and an opaque colour is cleared to null. Example: when
            // ceramic_color is a bitmap, the node alpha is kept, so node transparency 0.2 gives
            // alpha 0.85 with RGB 1, 1, 1.
            if ((appearanceAsset
              .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
              ?.Value == true)
            {
              if (appearanceAsset.GetConnectedProperty("common_Tint_color")
                is AssetPropertyDoubleArray4d tintDoubleArray)
              {
                double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
                for (int u = 0; u < 3; u++)
                {
                  color[u] = ( float )tintDouble[u];
                }
              }
            }
            else if (color[3] < 1F)
            {
              color[0] = color[1] = color[2] = 1F;
            }
            else
            {
              color = null;
            }
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // ceramic_application 0, 1 and 2 map to roughness 0.25, 0.75 and 1. Any other value, or
          // a missing property, leaves roughness null.
          roughnessFactor = ( appearanceAsset
            .GetConnectedProperty("ceramic_application") as AssetPropertyInteger)
            ?.Value switch
          {
            0 => 0.25F,
            1 => 0.75F,
            2 => 1F,
            _ => ( float? )null
          };
          if ((appearanceAsset
            .GetConnectedProperty("ceramic_bump") as AssetPropertyInteger)
            ?.Value == 2)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("ceramic_bump_pattern") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string ceramicPatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != ceramicPatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, ceramicPatternTexture);
              // The raw ceramic_bump_amount is used as the normal scale, with no division, falling
              // back to 1.
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("ceramic_bump_amount") as AssetPropertyDouble
              )?.Value ?? 1;
            }
          }
          break;
        // Fabric, ACADGen and Generic share this section and read the generic_* properties.
        case "Fabric":
        case "ACADGen":
        case "Generic":
          // Only RGB is taken from generic_diffuse. Alpha is set next, from generic_transparency,
          // whatever the diffuse holds.
          if (appearanceAsset.GetConnectedProperty("generic_diffuse")
            is AssetPropertyDoubleArray4d genericDiffuseDoubleArray)
          {
            double[] genericDiffuseDouble = genericDiffuseDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )genericDiffuseDouble[u];
            }
          }
          double genericTransparency = (
            (appearanceAsset.GetConnectedProperty("generic_transparency") as AssetPropertyDouble)?.Value
          ) ?? 0;
          // Uses the same alpha mapping as the node: transparency 0.4 gives 0.7, and a missing
          // value gives 1.
          color[3] = 1F - ( float )genericTransparency * ( 1F - 0.25F );
          // Any connected property on generic_cutout_opacity halves alpha, so 0.7 becomes 0.35.
          // When GetConnectedProperty gives null, the lifted comparison is false and alpha is left
          // alone.
          if (appearanceAsset.GetConnectedProperty("generic_cutout_opacity")
            ?.NumberOfConnectedProperties > 0)
          {
            color[3] *= 0.5F;
          }
          // The diffuse bitmap adds a base colour texture but keeps the colour array, so the
          // diffuse RGB and alpha stay alongside the texture.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("generic_diffuse") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          // generic_glossiness is used directly as the metallic factor, and roughness is fixed at
          // 1.
          metallicFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("generic_glossiness") as AssetPropertyDouble)?.Value
          );
          roughnessFactor = 1F;
          // The bump bitmap becomes the normal map. It is scaled from generic_bump_amount below.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("generic_bump_map") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            normalTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            float? bumpMapAmount = ( float? )(
              appearanceAsset.GetConnectedProperty("generic_bump_amount")
              as AssetPropertyDouble
            )?.Value;
            // The bump amount is divided by 10, so 0.3 gives 0.03, and a missing amount gives 1.
            normalTextureScale = (bumpMapAmount / 10F) ?? 1;
          }
          double? genericemissiveLuminance = (appearanceAsset.GetConnectedProperty("generic_self_illum_luminance") as AssetPropertyDouble)?.Value;
          // Emission is considered only when the self-illumination luminance is present and above
          // zero.
          if (null != genericemissiveLuminance && genericemissiveLuminance > 0)
          {
            if (appearanceAsset.GetConnectedProperty("generic_self_illum_filter_map")
              is AssetPropertyDoubleArray4d genericemissiveDiffuseDoubleArray)
            {
              emissiveFactor = new float[3];
              double[] genericemissiveDiffuseDouble = genericemissiveDiffuseDoubleArray.GetValueAsDoubles().ToArray();
              for (int u = 0; u < 3; u++)
              {
                emissiveFactor[u] = ( float )genericemissiveDiffuseDouble[u];
              }
            }
            // As in the opaque prism, a self-illumination bitmap replaces the filter colour
            // factor.
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("generic_self_illum_map") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string emissiveTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != emissiveTexturePath)
            {
              emissiveTextureId = GltfExt.AddTexture(gltf, emissiveTexturePath);
              emissiveFactor = null;
            }
          }
          // Tint multiplies the current RGB component by component, so red 0.8 with tint 0.5
          // becomes 0.4. Nothing in this section sets the colour to null, so the array is present
          // here.
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Concrete: colour or texture from concrete_color, metallic 0, and roughness picked from
        // concrete_finish.
        case "Concrete":
          if (appearanceAsset.GetConnectedProperty("concrete_color")
            is AssetPropertyDoubleArray4d concretecolorDoubleArray)
          {
            double[] concretecolorDouble = concretecolorDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )concretecolorDouble[u];
            }
            color[3] = 1;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("concrete_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // With a colour texture, tint on replaces RGB with the tint colour and keeps the
            // array. Tint off clears the colour so the texture stands alone.
            if ((appearanceAsset
              .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
              ?.Value == true)
            {
              if (appearanceAsset.GetConnectedProperty("common_Tint_color")
                is AssetPropertyDoubleArray4d tintDoubleArray)
              {
                double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
                for (int u = 0; u < 3; u++)
                {
                  color[u] = ( float )tintDouble[u];
                }
              }
            }
            else
            {
              color = null;
            }
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // Roughness starts at 1, and finish 0, finish 4, or any unmatched or missing finish
          // leaves it there.
          roughnessFactor = 1F;
          switch (((appearanceAsset.GetConnectedProperty("concrete_finish") as AssetPropertyInteger)
            ?.Value))
          {
            case 0:
              roughnessFactor = 1F;
              break;
            case 1:
              roughnessFactor = 0.75F;
              break;
            case 2:
              roughnessFactor = 0.5F;
              break;
            case 3:
              roughnessFactor = 0.25F;
              break;
            case 4:
              // Finish 4 adds a bump pattern instead of changing roughness. Its amount is scaled
              // by 0.01, so 50 gives 0.5, and a missing amount gives 1.
              layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("concrete_bump_pattern") as Asset;
              layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
              string concretePatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
              if (null != concretePatternTexture)
              {
                normalTextureId = GltfExt.AddTexture(gltf, concretePatternTexture);
                normalTextureScale = ( float? )(
                  appearanceAsset.GetConnectedProperty("concrete_bump_amount")
                  as AssetPropertyDouble
                )?.Value * 0.01F ?? 1;
              }
              break;
          }
          break;
        // Wood and Hardwood share the hardwood_* properties.
        case "Wood":
        case "Hardwood":
          // The tint colour becomes the base colour only when hardwood_tint_enabled is the integer
          // 1 and hardwood_tint_color is an RGBA value. Alpha is then forced to 1.
          if ((appearanceAsset
            .GetConnectedProperty("hardwood_tint_enabled") as AssetPropertyInteger)
            ?.Value == 1
          && appearanceAsset.GetConnectedProperty("hardwood_tint_color")
            is AssetPropertyDoubleArray4d woodtintDoubleArray)
          {
            double[] woodtintDouble = woodtintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )woodtintDouble[u];
            }
            color[3] = 1;
          }
          // The colour pattern bitmap is the only source of a base colour texture for wood.
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("hardwood_color_pattern") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // With a pattern texture, common tint multiplies the current colour. Otherwise the
            // colour is kept only while the hardwood tint is on, so it acts as a multiplier, and
            // it is cleared to null when that tint is off.
            if ((appearanceAsset
              .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
              ?.Value == true)
            {
              if (appearanceAsset.GetConnectedProperty("common_Tint_color")
                is AssetPropertyDoubleArray4d tintDoubleArray)
              {
                double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
                for (int u = 0; u < 3; u++)
                {
                  color[u] *= ( float )tintDouble[u];
                }
              }
            }
            else if ((appearanceAsset
              .GetConnectedProperty("hardwood_tint_enabled") as AssetPropertyInteger)
              ?.Value != 1)
            {
              color = null;
            }
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // Finish 0 to 3 map to roughness 0.25, 0.5, 0.75 and 1. Any other value leaves roughness
          // null, since this section sets it nowhere else.
          switch (((appearanceAsset.GetConnectedProperty("hardwood_finish") as AssetPropertyInteger)
            ?.Value))
          {
            case 0:
              roughnessFactor = 0.25F;
              break;
            case 1:
              roughnessFactor = 0.5F;
              break;
            case 2:
              roughnessFactor = 0.75F;
              break;
            case 3:
              roughnessFactor = 1F;
              break;
          }
          // Imperfections value 2 adds a normal map from the imperfection pattern, with its amount
          // scaled by 0.01.
          if ((appearanceAsset
            .GetConnectedProperty("hardwood_imperfections") as AssetPropertyInteger)
            ?.Value == 2)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("hardwood_imperfection_pattern") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string woodPatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != woodPatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, woodPatternTexture);
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("hardwood_imperfections_amount")
                as AssetPropertyDouble
              )?.Value * 0.01F ?? 1;
            }
          }
          break;
        // Plastic and PlasticVinyl share the plasticvinyl_* properties.
        case "Plastic":
        case "PlasticVinyl":
          if (appearanceAsset.GetConnectedProperty("plasticvinyl_color")
            is AssetPropertyDoubleArray4d plasticcolorDoubleArray)
          {
            double[] plasticcolorDouble = plasticcolorDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )plasticcolorDouble[u];
            }
            // Alpha is 0.5 when plasticvinyl_type is 1, and 1 otherwise. It is set only when the
            // colour is an RGBA value, so a bitmap colour keeps the node alpha.
            color[3] = (appearanceAsset
              .GetConnectedProperty("plasticvinyl_type") as AssetPropertyInteger)
              ?.Value == 1
              ? 0.5F
              : 1F;
          }
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("plasticvinyl_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // Uses the same texture handling as ceramic: tint replaces RGB, a translucent colour
            // turns white and keeps its alpha, and an opaque colour is cleared.
            if ((appearanceAsset
              .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
              ?.Value == true)
            {
              if (appearanceAsset.GetConnectedProperty("common_Tint_color")
                is AssetPropertyDoubleArray4d tintDoubleArray)
              {
                double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
                for (int u = 0; u < 3; u++)
                {
                  color[u] = ( float )tintDouble[u];
                }
              }
            }
            else if (color[3] < 1F)
            {
              color[0] = color[1] = color[2] = 1F;
            }
            else
            {
              color = null;
            }
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // Application is divided by 3, so 0 gives 0, 2 gives about 0.667 and 3 gives 1. A
          // missing value leaves roughness null.
          roughnessFactor = ( float? )(
            appearanceAsset.GetConnectedProperty("plasticvinyl_application")
            as AssetPropertyInteger
          )?.Value / 3F;
          if ((appearanceAsset
            .GetConnectedProperty("plasticvinyl_bump") as AssetPropertyInteger)
            ?.Value == 1)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("plasticvinyl_bump_pattern") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string plasticPatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != plasticPatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, plasticPatternTexture);
              // The bump amount is scaled by 0.001, so 200 gives 0.2, and a missing amount gives
              // 1.
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("plasticvinyl_bump_amount")
                as AssetPropertyDouble
              )?.Value * 0.001F ?? 1;
            }
          }
          break;
        // Glazing: glazing_transmittance_color picks a fixed named colour for values 0 to 5. For 6
        // it reads glazing_transmittance_map as either a colour or a bitmap. Other values keep the
        // node colour.
        case "Glazing":
          switch ((appearanceAsset.GetConnectedProperty(
            "glazing_transmittance_color"
          ) as AssetPropertyInteger)?.Value)
          {
            case 0:
              // Cases 0 to 5 replace the whole array with one that ColorUtils builds from a
              // System.Drawing named colour. Its alpha is overwritten after the switch.
              color = ColorUtils.ConvertRGBAColorToArray(Color.White);
              break;
            case 1:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightGreen);
              break;
            case 2:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightGray);
              break;
            case 3:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightBlue);
              break;
            case 4:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightSeaGreen);
              break;
            case 5:
              color = ColorUtils.ConvertRGBAColorToArray(Color.SandyBrown);
              break;
            case 6:
              layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("glazing_transmittance_map") as Asset;
              // When glazing_transmittance_map is not an asset, it may be a plain RGBA value,
              // whose RGB then replaces the node colour.
              if (null == layeredDiffuseBitmap)
              {
                if (appearanceAsset.GetConnectedProperty("glazing_transmittance_map")
                  is AssetPropertyDoubleArray4d glazingtransmittanceMapDoubleArray)
                {
                  double[] glazingtransmittanceMapDouble = glazingtransmittanceMapDoubleArray.GetValueAsDoubles().ToArray();
                  for (int u = 0; u < 3; u++)
                  {
                    color[u] = ( float )glazingtransmittanceMapDouble[u];
                  }
                }
              }
              else
              {
                layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
                layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
                if (null != layeredDiffuseTexturePath)
                {
                  baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
                  // With a transmittance bitmap, RGB is set to white so the texture supplies the
                  // colour. The array is kept to carry alpha.
                  color[0] = color[1] = color[2] = 1F;
                  uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
                  uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                  uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                }
              }
              break;
          }
          // Glazing alpha is fixed at 0.25, whatever colour was chosen above.
          color[3] = 0.25F;
          // glazing_reflectance becomes the metallic factor. Roughness is not set for glazing.
          metallicFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("glazing_reflectance") as AssetPropertyDouble)?.Value
          );
          // Tint multiplies whatever RGB the switch left, including the white used under a
          // transmittance bitmap.
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            if (appearanceAsset.GetConnectedProperty("common_Tint_color")
              is AssetPropertyDoubleArray4d tintDoubleArray)
            {
              double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
              for (int u = 0; u < 3; u++)
              {
                color[u] *= ( float )tintDouble[u];
              }
            }
          }
          break;
        // Glass and SolidGlass use the same colour choice as glazing, driven by
        // solidglass_transmittance. The custom colour is read from
        // solidglass_transmittance_custom_color.
        case "Glass":
        case "SolidGlass":
          switch ((appearanceAsset.GetConnectedProperty(
            "solidglass_transmittance"
          ) as AssetPropertyInteger)?.Value)
          {
            case 0:
              color = ColorUtils.ConvertRGBAColorToArray(Color.White);
              break;
            case 1:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightGreen);
              break;
            case 2:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightGray);
              break;
            case 3:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightBlue);
              break;
            case 4:
              color = ColorUtils.ConvertRGBAColorToArray(Color.LightSeaGreen);
              break;
            case 5:
              color = ColorUtils.ConvertRGBAColorToArray(Color.SandyBrown);
              break;
            case 6:
              layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("solidglass_transmittance_map") as Asset;
              if (null == layeredDiffuseBitmap)
              {
                if (appearanceAsset.GetConnectedProperty("solidglass_transmittance_custom_color")
                  is AssetPropertyDoubleArray4d glazingtransmittanceMapDoubleArray)
                {
                  double[] glazingtransmittanceMapDouble = glazingtransmittanceMapDoubleArray.GetValueAsDoubles().ToArray();
                  for (int u = 0; u < 3; u++)
                  {
                    color[u] = ( float )glazingtransmittanceMapDouble[u];
                  }
                }
              }
              else
              {
                layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
                layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
                if (null != layeredDiffuseTexturePath)
                {
                  baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
                  color[0] = color[1] = color[2] = 1F;
                  uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
                  uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                  uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                }
              }
              break;
          }
          color[3] = 0.25F;
          metallicFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("solidglass_reflectance") as AssetPropertyDouble)?.Value
          );
          // solidglass_glossiness is passed straight through as the roughness factor.
          roughnessFactor = ( float? )(
            (appearanceAsset.GetConnectedProperty("solidglass_glossiness") as AssetPropertyDouble)?.Value
          );
          // A bump map is read only when solidglass_bump_enable is 3. Its amount is scaled by
          // 0.001.
          if ((appearanceAsset
            .GetConnectedProperty("solidglass_bump_enable") as AssetPropertyInteger)
            ?.Value == 3)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("solidglass_bump_map") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string solidglassBumpTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != solidglassBumpTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, solidglassBumpTexture);
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("solidglass_bump_amount")
                as AssetPropertyDouble
              )?.Value * 0.001F ?? 1;
              // The bump map's UV settings are used only when no base colour texture has set them,
              // because the material carries one UV transform.
              if (null == baseColorTextureId)
              {
                uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
                uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
              }
            }
          }
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Paint and WallPaint take RGB from wallpaint_color with alpha 1 and derive both factors
        // from two integer settings. No texture is read.
        case "Paint":
        case "WallPaint":
          if (appearanceAsset.GetConnectedProperty("wallpaint_color")
            is AssetPropertyDoubleArray4d wallpaintDoubleArray)
          {
            double[] wallpaintDouble = wallpaintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )wallpaintDouble[u];
            }
            color[3] = 1;
          }
          // Metallic is finish / 6 and roughness is 1 - application / 3. For example, finish 3
          // gives 0.5 and application 1 gives about 0.667. A missing property makes the lifted
          // arithmetic null, leaving that factor unset.
          metallicFactor = ( float? )(
            appearanceAsset.GetConnectedProperty("wallpaint_finish") as AssetPropertyInteger
          )?.Value / 6F;
          roughnessFactor = 1 - ( float? )(
            appearanceAsset.GetConnectedProperty("wallpaint_application") as AssetPropertyInteger
          )?.Value / 3F;
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Masonry and MasonryCMU: colour or texture from masonrycmu_color, metallic 0, and
        // roughness (application + 1) / 3.
        case "Masonry":
        case "MasonryCMU":
          if (appearanceAsset.GetConnectedProperty("masonrycmu_color")
            is AssetPropertyDoubleArray4d masonrycmuDoubleArray)
          {
            double[] masonrycmuDouble = masonrycmuDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )masonrycmuDouble[u];
            }
          }
          // Alpha is forced to 1 even when masonrycmu_color is not an RGBA value.
          color[3] = 1;
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("masonrycmu_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            color = null;
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // Application 0 gives about 0.333, 1 gives about 0.667 and 2 gives 1. A missing value
          // gives null.
          roughnessFactor = (( float? )(
            appearanceAsset.GetConnectedProperty("masonrycmu_application") as AssetPropertyInteger
          )?.Value + 1) / 3F;
          if ((appearanceAsset
            .GetConnectedProperty("masonrycmu_pattern") as AssetPropertyInteger)
            ?.Value == 1)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("masonrycmu_pattern_map") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string bricksPatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != bricksPatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, bricksPatternTexture);
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("masonrycmu_pattern_height") as AssetPropertyDouble
              )?.Value * 0.01F ?? 1;
              // The pattern's UV settings are used only when no colour texture has already set
              // them.
              if (null == baseColorTextureId)
              {
                uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
                uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
              }
            }
          }
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            // A colour cleared by the texture branch is recreated as white, so the tint alone
            // becomes the multiplier over the texture.
            if (null == color)
            {
              color = new float[4] { 1F, 1F, 1F, 1F };
            }
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Stone follows the masonry layout with stone_* properties, and its roughness is
        // (application + 1) / 4.
        case "Stone":
          if (appearanceAsset.GetConnectedProperty("stone_color")
            is AssetPropertyDoubleArray4d stonecolorDoubleArray)
          {
            double[] stonecolorDouble = stonecolorDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )stonecolorDouble[u];
            }
          }
          color[3] = 1;
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("stone_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            color = null;
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          metallicFactor = 0;
          // Application 0 gives 0.25 and 3 gives 1. A missing value leaves roughness null.
          roughnessFactor = (( float? )(
            appearanceAsset.GetConnectedProperty("stone_application") as AssetPropertyInteger
          )?.Value + 1) / 4F;
          if ((appearanceAsset
            .GetConnectedProperty("stone_pattern") as AssetPropertyInteger)
            ?.Value == 1)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("stone_pattern_map") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string stonePatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != stonePatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, stonePatternTexture);
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("stone_pattern_amount") as AssetPropertyDouble
              )?.Value * 0.01F ?? 1;
              if (null == baseColorTextureId)
              {
                uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
                uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
                uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
              }
            }
          }
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            if (null == color)
            {
              color = new float[4] { 1F, 1F, 1F, 1F };
            }
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Metal and InvMet: metal_type picks the colour, and then, in a second switch on the same
        // value, the metallic and roughness factors.
        case "Metal":
        case "InvMet":
          // Types 0 and 2 to 7 replace the colour with a fixed RGB preset built through
          // ColorUtils. Type 1 reads metal_color and forces alpha 1. Any other value keeps the
          // node colour.
          switch ((appearanceAsset
            .GetConnectedProperty("metal_type") as AssetPropertyInteger)
            ?.Value)
          {
            case 0:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(132, 135, 137)
              );
              break;
            case 1:
              if (appearanceAsset.GetConnectedProperty("metal_color")
                is AssetPropertyDoubleArray4d metalcolorDoubleArray)
              {
                double[] metalcolorDouble = metalcolorDoubleArray.GetValueAsDoubles().ToArray();
                for (int u = 0; u < 3; u++)
                {
                  color[u] = ( float )metalcolorDouble[u];
                }
                color[3] = 1;
              }
              break;
            case 2:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(227, 222, 219)
              );
              break;
            case 3:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(205, 153, 153)
              );
              break;
            case 4:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(181, 166, 066)
              );
              break;
            case 5:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(205, 127, 50)
              );
              break;
            case 6:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(224, 223, 219)
              );
              break;
            case 7:
              color = ColorUtils.ConvertRGBAColorToArray(
                Color.FromArgb(145, 136, 139)
              );
              break;
          }
          // Types 0, 1, 2, 4, 5 and 6 get metallic 0.9 and roughness metal_finish / 4, so finish 2
          // gives 0.5 and a missing finish gives 0.1. Unmatched types leave both factors null.
          switch ((appearanceAsset.GetConnectedProperty("metal_type") as AssetPropertyInteger)?.Value)
          {
            case 0:
            case 1:
            case 2:
            case 4:
            case 5:
            case 6:
              metallicFactor = (float)0.9;
              roughnessFactor = ( float? )(
                appearanceAsset.GetConnectedProperty("metal_finish") as AssetPropertyInteger
              )?.Value / 4F ?? 0.1F;
              break;
            case 3:
              // Type 3 lowers metallic by the patina amount, so patina 0.3 gives 0.7. Without a
              // patina property it falls back to 0.9.
              AssetPropertyDouble metalPatina = appearanceAsset.GetConnectedProperty("metal_patina") as AssetPropertyDouble;
              metallicFactor = metalPatina != null
                ? 1 - (float)metalPatina.Value
                : 0.9F;
              roughnessFactor = ( float? )(
                appearanceAsset.GetConnectedProperty("metal_finish") as AssetPropertyInteger
              )?.Value / 4F ?? 0.1F;
              break;
            // Type 7 is the one metal type with metallic 0.1 and roughness 0.
            case 7:
              metallicFactor = 0.1F;
              roughnessFactor = 0F;
              break;
          }
          // Pattern 4 adds a normal map with its height scaled by 0.01. This section adds no base
          // colour texture, so the pattern's UV settings are applied directly.
          if ((appearanceAsset
            .GetConnectedProperty("metal_pattern") as AssetPropertyInteger)
            ?.Value == 4)
          {
            layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("metal_pattern_map") as Asset;
            layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
            string metalPatternTexture = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
            if (null != metalPatternTexture)
            {
              normalTextureId = GltfExt.AddTexture(gltf, metalPatternTexture);
              normalTextureScale = ( float? )(
                appearanceAsset.GetConnectedProperty("metal_pattern_height") as AssetPropertyDouble
              )?.Value * 0.01F ?? 1;
              uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
              uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
              uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            }
          }
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // MetalPaint and MetallicPaint take their colour or texture from metallicpaint_base_color.
        // A topcoat switch then sets both factors.
        case "MetalPaint":
        case "MetallicPaint":
          if (appearanceAsset.GetConnectedProperty("metallicpaint_base_color")
            is AssetPropertyDoubleArray4d metallicpaintDoubleArray)
          {
            double[] metallicpaintDouble = metallicpaintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] = ( float )metallicpaintDouble[u];
            }
          }
          color[3] = 1;
          layeredDiffuseBitmap = appearanceAsset.GetConnectedProperty("metallicpaint_base_color") as Asset;
          layeredDiffuseTexture = layeredDiffuseBitmap?.GetConnectedProperty("unifiedbitmap_Bitmap") as AssetPropertyString;
          layeredDiffuseTexturePath = CopyTextureToExportFolder(layeredDiffuseTexture?.Value);
          if (null != layeredDiffuseTexturePath)
          {
            baseColorTextureId = GltfExt.AddTexture(gltf, layeredDiffuseTexturePath);
            // The base texture clears the colour. The tint step below rebuilds it as white when
            // tint is on.
            color = null;
            uvMatrix_Scale_Angle = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180);
            uvMatrix_Scale_X = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
            uvMatrix_Scale_Y = ( float )(((layeredDiffuseBitmap?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance)?.Value ?? 39.37008) / 39.37008);
          }
          // Topcoat values set metallic and roughness as follows: 0 gives 0.5 and 0.25, 1 gives 1
          // and 0, 2 gives 0.25 and 0.75, and 3 takes metallic from metallicpaint_topcoat_glossy
          // (0 when missing) with roughness 0.5. Other values leave both factors null.
          switch ((appearanceAsset
            .GetConnectedProperty("metallicpaint_topcoat") as AssetPropertyInteger)
            ?.Value)
          {
            case 0:
              metallicFactor = 0.5F;
              roughnessFactor = 0.25F;
              break;
            case 1:
              metallicFactor = 1F;
              roughnessFactor = 0F;
              break;
            case 2:
              metallicFactor = 0.25F;
              roughnessFactor = 0.75F;
              break;
            case 3:
              metallicFactor = ( float? )(
                appearanceAsset.GetConnectedProperty("metallicpaint_topcoat_glossy")
                as AssetPropertyDouble
              )?.Value ?? 0;
              roughnessFactor = 0.5F;
              break;
          }
          if ((appearanceAsset
            .GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean)
            ?.Value == true)
          {
            AssetPropertyDoubleArray4d tintDoubleArray = appearanceAsset.GetConnectedProperty("common_Tint_color")
              as AssetPropertyDoubleArray4d;
            if (null == color)
            {
              color = new float[4] { 1F, 1F, 1F, 1F };
            }
            double[] tintDouble = tintDoubleArray.GetValueAsDoubles().ToArray();
            for (int u = 0; u < 3; u++)
            {
              color[u] *= ( float )tintDouble[u];
            }
          }
          break;
        // Mirror keeps the node colour and sets a fully metallic surface with zero roughness.
        case "Mirror":
          metallicFactor = 1;
          roughnessFactor = 0;
          break;
        // Water keeps the node RGB and fixes alpha at 0.5.
        case "Water":
          color[3] = 0.5F;
          break;
      }

      // All gathered values go into a single AddMaterial call. Nulls are passed for anything no
      // section set, including a colour cleared by a texture branch.
      int materialId = GltfExt.AddMaterial(
        gltf,
        materialName,
        color,
        settings.ExportMaterialsAsDoublesided,
        baseColorTextureId,
        metallicFactor,
        roughnessFactor,
        metallicRoughnessTextureId,
        normalTextureId,
        emissiveFactor,
        emissiveTextureId
      );
      // The UV scale and angle go onto the last material as [scaleX, scaleY, angle], and only when
      // it reports a texture. A material with no texture is left without UvMatrix.
      if (gltf.Materials.Last().HasAnyTexture)
      {
        gltf.Materials.Last().UvMatrix = new float[3] {
          uvMatrix_Scale_X,
          uvMatrix_Scale_Y,
          uvMatrix_Scale_Angle
        };
      }
      // The normal scale is written only when a normal texture was added, so normalTexture is
      // reached through that same last material.
      if (normalTextureId != null)
      {
        gltf.Materials.Last().normalTexture.scale = normalTextureScale;
      }

      return materialId;
    }

    /// <summary>
    /// Resolves a bitmap path from an asset to the file name of a copied texture. It returns null
    /// when the path is null or empty, or when no file is found in either place, and every caller
    /// treats null as no texture.
    /// </summary>
    private string CopyTextureToExportFolder(string textureFilePath)
    {
      if (string.IsNullOrEmpty(textureFilePath))
      {
        return null;
      }

      // A path that exists as given is copied as it is, without any further lookup.
      if (System.IO.File.Exists(textureFilePath))
      {
        return CopyTextureFile(textureFilePath);
      }
      // May be it is Revit internal texture
      textureFilePath = textureFilePath.Split('|')[0];
      // The text after the first '|' has already been cut off, and only the file name is then
      // looked up in DefaultTexturesFolder. Example: "x\y\wood.png|1" becomes wood.png under that
      // folder.
      textureFilePath = System.IO.Path.GetFileName(textureFilePath);
      textureFilePath = System.IO.Path.Combine(settings.DefaultTexturesFolder, textureFilePath);
      if (System.IO.File.Exists(textureFilePath))
      {
        return CopyTextureFile(textureFilePath);
      }

      // A file found in neither place gives null, and no texture is added.
      return null;
    }

    /// <summary>
    /// Copies source into TemporaryTexturesFolder under its own file name and returns that bare
    /// name, not the full path. Two sources with the same file name share one target, so the later
    /// copy replaces the earlier one.
    /// </summary>
    private string CopyTextureFile(string source)
    {
      string target = System.IO.Path.GetFileName(source);
      string targetPath = System.IO.Path.Combine(settings.TemporaryTexturesFolder, target);
      // When source is already that exact target path, no copy is made. Otherwise an existing
      // target is deleted first, because File.Copy without overwrite throws when the target
      // exists.
      if (source != targetPath)
      {
        try
        {
          if (System.IO.File.Exists(targetPath))
          {
            System.IO.File.Delete(targetPath);
          }
          System.IO.File.Copy(source, targetPath);
        }
        catch (Exception)
        {
        }
      }

      // The name is returned even if the delete or the copy threw, since any exception is caught
      // and ignored above.
      return target;
    }

  }
}
