/*
 * Turns a Revit MaterialNode and its appearance asset into one glTF material and returns the key
 * that GltfExt.AddMaterial gives for it. The node's color and transparency set a starting RGBA
 * value. When an appearance asset exists, its schema name picks a branch that reads connected
 * asset properties into base color, metallic, roughness, normal, emissive and UV values, plus
 * texture indices. Texture paths go through CopyTextureToExportFolder and CopyTextureFile, which
 * copy files into the temporary textures folder and return the bare file name that
 * GltfExt.AddTexture receives. The only state shared across calls is the settings object given to
 * the constructor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using GltfPluginsData.GltfExporterAPI.Schema;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Asset = Autodesk.Revit.DB.Visual.Asset;

namespace GltfPluginsData.GltfExporterAPI {

    /// <summary>
    /// Holds no per-material state, so one instance can convert any number of nodes. Every call to
    /// AddMaterialToGltf ends in exactly one call to GltfExt.AddMaterial, either on the early
    /// return or at the end.
    /// </summary>
    internal class MaterialsFactory {

        /// <summary>
        /// Read-only after construction. It supplies the double-sided flag passed to every
        /// AddMaterial call, the DefaultTexturesFolder used to find built-in textures, and the
        /// TemporaryTexturesFolder that receives copied texture files.
        /// </summary>
        private GltfExportSettings settings { get; }

        // ==========================================================
        //  CTOR

        public MaterialsFactory(GltfExportSettings settings) {
            // Rejecting null here matters because every later method reads settings without
            // checking it.
            if(settings == null) {
                throw new ArgumentNullException("settings", "Parameter can't be null.");
            }
            this.settings = settings;
        }

        // ==========================================================

        public int AddMaterialToGltf(Document doc, Gltf gltf, MaterialNode node,    // get the valuse from the Revit Material
            string materialName)                                    // we can override the name in case of unnamed material
        {
            doc.GetElement(node.MaterialId);
            // Revit color channels are bytes, so dividing by 255 maps them to 0..1. For example, a
            // red of 128 gives about 0.502. Alpha only drops to 0.25 at full transparency: a
            // transparency of 0.4 gives 1 - 0.4 * 0.75 = 0.7, and a transparency of 1 gives 0.25.
            // These values stay in place for any schema branch that does not overwrite them.
            float[] baseColor = new float[] { node.Color.Red / 255.0f,  // r
                            node.Color.Green / 255.0f,                   // g
                            node.Color.Blue / 255.0f,                    // b
                            (float)(1.0 - (node.Transparency * 0.75)) };                       // a

            // Without an appearance asset only the node color is known, so the material is created
            // from baseColor alone, with no textures, factors or UV patching.
            Asset appearanceAsset = node.GetAppearance();
            if(appearanceAsset == null) {
                return(GltfExt.AddMaterial(gltf, materialName, baseColor, settings.ExportMaterialsAsDoublesided));
            }

            // define the additional options for the material:
            float uvTiling = 1;
            // A tiling of 1 and an angle of 0 are the neutral UV transform. They are written into
            // the material only if it ends up with a texture.
            float yTiling = 1;
            float wAngle = 0; // rotation
            // Nullable values mean "not set". They are handed to AddMaterial as null when no
            // branch assigns them, so a missing asset property never turns into a zero factor.
            int? baseColorTextureIndex = null;
            float? metallicFactor = null;
            float? roughnessFactor = null;
            int? metallicRoughnessTextureIndex = null;
            int? normalTextureIndex = null;
            float normalScale = 1; // this will be the amoun taht we use for the texture bump as a scale
            int? emissiveTextureIndex = null;
            // Stays null unless an emission branch fills it. When it is set, only its three RGB
            // entries are filled from the asset, never a fourth.
            float[] emissiveFactorChannels = null; // this is the filter applied to the emission texture that we use
            // for example we can specify a filter gray color for this channels, making the result texture black and white
            Asset textureAsset = null;

            // Strips "Schema" and keeps the text before the first hyphen. For example,
            // "MetalSchema" becomes "Metal", and "Generic-2" becomes "Generic". A name without
            // "Schema" or a hyphen passes through unchanged.
            string schemaName = appearanceAsset.Name.Replace("Schema", "").Split('-')[0];
            // Any schema name not listed below matches no case. For such names the node-derived
            // baseColor goes to AddMaterial with every optional value left null and the tiling
            // left at its defaults.
            switch(schemaName) {
                case "PrismTransparent":
                    // The fourth component of transparent_color is treated like the node
                    // transparency. A value of 0.8 gives an alpha of 1 - 0.8 * 0.75 = 0.4. If the
                    // property is absent or has another type, the `as` cast yields null and the
                    // node color stays.
                    AssetPropertyDoubleArray4d? transparentColor = appearanceAsset.GetConnectedProperty("transparent_color") as AssetPropertyDoubleArray4d;
                    if(transparentColor != null) {
                        double[] values = transparentColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f - (((float)values[3] * 0.75f));
                    }
                    // A transparent prism material is given no metallic response. Its roughness
                    // comes straight from surface_roughness and is null when that property is
                    // missing.
                    metallicFactor = 0;
                    AssetPropertyDouble? surfaceRoughnessPD = appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble;
                    roughnessFactor = (float?)(surfaceRoughnessPD?.Value);
                    textureAsset = null;
                    // The normal map is used only when the copy helper returns a file name. With a
                    // null or empty path the helper returns null at its first check, and
                    // normalTextureIndex and normalScale keep their defaults.
                    string normalsFileName = CopyTextureToExportFolder(null);
                    if(normalsFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, normalsFileName);
                        AssetPropertyDouble? normalAsset = textureAsset?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble;
                        // The `??` applies after the division, so a present depth of 2 gives 2 /
                        // 1000 = 0.002, while a missing property gives null and falls back to 1.
                        normalScale = (float?)normalAsset?.Value / 1000.0f ?? 1.0f;
                    }
                    break;
                // These alias names jump to the case that handles the shared schema, so for
                // example "Wood" runs the Hardwood logic and "InvMet" runs the Metal logic.
                case "Wood":
                    goto case "Hardwood";
                case "Paint":
                    goto case "WallPaint";
                case "Plastic":
                    goto case "PlasticVinyl";
                case "Masonry":
                    goto case "MasonryCMU";
                case "InvMet":
                    goto case "Metal";
                case "MetallicPaint":
                    goto case "MetalPaint";
                case "Fabric":
                    goto case "Generic";
                // PrismWood changes nothing, so its material keeps the node color and null
                // factors.
                case "PrismWood":
                    break;
                // Mirror gets fixed values: fully metallic and perfectly smooth. The node color
                // stays the base color.
                case "Mirror":
                    metallicFactor = 1.0f;
                    roughnessFactor = 0.0f;
                    break;
                // Water only halves opacity. Color, metallic and roughness stay as the node gave
                // them or null.
                case "Water":
                    baseColor[3] = 0.5f;
                    break;
                case "Glazing":
                    // glazing_transmittance_color is an integer choice. Values 0 to 5 replace
                    // baseColor with a preset System.Drawing color through ColorUtils, value 6
                    // reads a custom color, and any other value keeps the node color.
                    AssetPropertyInteger? glazing_transmittance = appearanceAsset.GetConnectedProperty("glazing_transmittance_color") as AssetPropertyInteger;
                    if(glazing_transmittance != null) {
                        switch(glazing_transmittance.Value) {
                            case 0: // White
                                // ConvertRGBAColorToArray produces a new array that replaces
                                // baseColor. The alpha written below therefore lands in that new
                                // array.
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.White);
                                break;
                            case 1: // Heat-Absorbing Green Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightGreen);
                                break;
                            case 2: // UV-Absorbing Gray Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightGray);
                                break;
                            case 3: // Factory-Produced Blue Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightBlue);
                                break;
                            case 4: // Factory-Produced Solar Green Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightSeaGreen);
                                break;
                            case 5: // Factory-Produced Bronze Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.SandyBrown);
                                break;
                            case 6: // Use Custom Color Map
                                // Only the RGB entries are copied from the custom map, so the
                                // alpha from the node stays until it is overwritten just below.
                                AssetPropertyDoubleArray4d? glazing_transmittance_map = appearanceAsset.GetConnectedProperty("glazing_transmittance_map") as AssetPropertyDoubleArray4d;
                                if(glazing_transmittance_map != null) {
                                    double[] values = glazing_transmittance_map.GetValueAsDoubles().ToArray();
                                    for(int i = 0; i < 3; i++) {
                                        baseColor[i] = (float)values[i];
                                    }
                                }
                                break;
                        }
                    }

                    // Glazing is always exported at an alpha of 0.25, whichever tint was chosen
                    // and whatever the node transparency was.
                    baseColor[3] = 0.25f;

                    AssetPropertyDouble? glazing_reflectance = appearanceAsset.GetConnectedProperty("glazing_reflectance") as AssetPropertyDouble;
                    // Reflectance becomes the metallic factor as is. When the property is missing,
                    // the cast of a null value gives a null factor rather than 0.
                    metallicFactor = (float?)(glazing_reflectance?.Value);

                    AssetPropertyBoolean? glazing_commonTintToggle = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    // The common tint multiplies the chosen color channel by channel. For example,
                    // a light-blue red channel of about 0.68 times a tint of 0.5 gives about 0.34.
                    // Alpha is left untouched.
                    if(glazing_commonTintToggle != null && glazing_commonTintToggle.Value) {
                        AssetPropertyDoubleArray4d? glazing_commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        if(glazing_commonTintColor != null) {
                            double[] values = glazing_commonTintColor.GetValueAsDoubles().ToArray();
                            for(int i = 0; i < 3; i++) {
                                baseColor[i] = (float)(baseColor[i] * values[i]);
                            }
                        }
                    }
                    break;
                case "PrismLayered":
                    // Layered materials take their base color from layered_diffuse with full
                    // opacity. Without that property the node color and alpha remain.
                    AssetPropertyDoubleArray4d? layered_diffuse = appearanceAsset.GetConnectedProperty("layered_diffuse") as AssetPropertyDoubleArray4d;
                    if(layered_diffuse != null) {
                        double[] values = layered_diffuse.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }
                    textureAsset = null;
                    // A second lookup runs in the else branch with the same steps, so a base-color
                    // texture is picked up by whichever of the two attempts returns a file name
                    // first.
                    string layered_diffuse_FileName = CopyTextureToExportFolder(null);
                    if(layered_diffuse_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, layered_diffuse_FileName);

                        AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        // The texture angle is stored in degrees and converted to radians. For
                        // example, 90 gives 90 * π / 180 ≈ 1.571. A missing angle gives 0.
                        wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        // The real-world scale is divided by 39.37008, so a scale equal to that
                        // constant gives a tiling of 1, and 78.74016 gives 2. A missing scale
                        // falls back to the constant itself, which also gives 1.
                        uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                    } else {
                        textureAsset = null;
                        layered_diffuse_FileName = CopyTextureToExportFolder(null);
                        if(layered_diffuse_FileName != null) {
                            baseColorTextureIndex = GltfExt.AddTexture(gltf, layered_diffuse_FileName);

                            AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                            wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                            AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                            uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                            AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                            yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                        }
                    }

                    AssetPropertyDouble? plastic_bsdf_f0 = appearanceAsset.GetConnectedProperty("layered_f0") as AssetPropertyDouble;
                    // The layered f0 value is used directly as the metallic factor, and
                    // surface_roughness directly as roughness. Either one becomes null if its
                    // property is missing.
                    metallicFactor = (float?)(plastic_bsdf_f0?.Value);

                    AssetPropertyDouble? plastic_SurfaceRoughness = appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble;
                    roughnessFactor = (float?)(plastic_SurfaceRoughness?.Value);

                    // A metallic-roughness texture is tried twice in the same way. Unlike the
                    // PrismMetal and PrismOpaque branches, finding it here does not clear the
                    // scalar factors read above.
                    string plastic_reflection_WorldFileName = CopyTextureToExportFolder(null);
                    if(plastic_reflection_WorldFileName != null) {
                        metallicRoughnessTextureIndex = GltfExt.AddTexture(gltf, plastic_reflection_WorldFileName);
                    } else {
                        plastic_reflection_WorldFileName = CopyTextureToExportFolder(null);
                        if(plastic_reflection_WorldFileName != null) {
                            metallicRoughnessTextureIndex = GltfExt.AddTexture(gltf, plastic_reflection_WorldFileName);
                        }
                    }

                    textureAsset = null;
                    // The normal map lookup also runs twice. The depth read from textureAsset sets
                    // normalScale only when a file name comes back.
                    string layered_normalsFileName = CopyTextureToExportFolder(null);
                    if(layered_normalsFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, layered_normalsFileName);
                        AssetPropertyDouble? normalAsset = textureAsset?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble;
                        normalScale = (float?)normalAsset?.Value / 1000.0f ?? 1.0f;
                    } else {
                        textureAsset = null;
                        layered_normalsFileName = CopyTextureToExportFolder(null);
                        if(layered_normalsFileName != null) {
                            normalTextureIndex = GltfExt.AddTexture(gltf, layered_normalsFileName);
                            AssetPropertyDouble? normalAsset = textureAsset?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble;
                            normalScale = (float?)normalAsset?.Value / 1000.0f ?? 1.0f;
                        }
                    }
                    break;
                case "PrismMetal":
                    // metal_f0 supplies the metal's tint as base color with alpha forced to 1.
                    AssetPropertyDoubleArray4d? metal_f0 = appearanceAsset.GetConnectedProperty("metal_f0") as AssetPropertyDoubleArray4d;
                    if(metal_f0 != null) {
                        double[] values = metal_f0.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }
                    textureAsset = null;
                    string prismMetal_FileName = CopyTextureToExportFolder(null);
                    if(prismMetal_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, prismMetal_FileName);

                        // Once a diffuse texture is found, baseColor becomes null. The color
                        // handed to AddMaterial is then null, leaving the texture as the only
                        // color source this method gives the material.
                        baseColor = null;

                        AssetPropertyDouble? prism_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((prism_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? prism_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((prism_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? prism_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((prism_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    // Prism metals are always fully metallic. Roughness comes from
                    // surface_roughness, but it is cleared to null when a roughness texture is
                    // added, so the scalar and the texture are never both passed.
                    metallicFactor = 1.0f;
                    AssetPropertyDouble? prismMetal_SurfaceRoughness = appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble;
                    roughnessFactor = (float?)(prismMetal_SurfaceRoughness?.Value);

                    string prismMetal_RoughnessFileName = CopyTextureToExportFolder(null);
                    if(prismMetal_RoughnessFileName != null) {
                        metallicRoughnessTextureIndex = GltfExt.AddTexture(gltf, prismMetal_RoughnessFileName);
                        roughnessFactor = null;
                    }

                    textureAsset = null;
                    string prismMetal_normalsFileName = CopyTextureToExportFolder(null);
                    if(prismMetal_normalsFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, prismMetal_normalsFileName);
                        AssetPropertyDouble? normalAsset = textureAsset?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDouble;
                        normalScale = (float?)normalAsset?.Value / 1000.0f ?? 1.0f;
                    }
                    break;
                case "PrismOpaque":
                    // The opaque albedo becomes the base color with full opacity, and metallic
                    // starts at 0 further down.
                    AssetPropertyDoubleArray4d? opaque_albedo = appearanceAsset.GetConnectedProperty("opaque_albedo") as AssetPropertyDoubleArray4d;
                    if(opaque_albedo != null) {
                        double[] values = opaque_albedo.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }
                    textureAsset = null;
                    string prismOpaque_FileName = CopyTextureToExportFolder(null);
                    if(prismOpaque_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, prismOpaque_FileName);

                        baseColor = null;

                        AssetPropertyDouble? prism_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((prism_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? prism_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((prism_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? prism_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((prism_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    metallicFactor = 0.0f;
                    AssetPropertyDouble? prismOpaque_SurfaceRoughness = appearanceAsset.GetConnectedProperty("surface_roughness") as AssetPropertyDouble;
                    roughnessFactor = (float?)(prismOpaque_SurfaceRoughness?.Value);

                    string prismOpaque_RoughnessFileName = CopyTextureToExportFolder(null);
                    if(prismOpaque_RoughnessFileName != null) {
                        metallicRoughnessTextureIndex = GltfExt.AddTexture(gltf, prismOpaque_RoughnessFileName);
                        // With a metallic-roughness texture, both scalar factors are cleared to
                        // null, so only the texture index describes those channels.
                        metallicFactor = null;
                        roughnessFactor = null;
                    }

                    textureAsset = null;
                    string prismOpaque_normalsFileName = CopyTextureToExportFolder(null);
                    if(prismOpaque_normalsFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, prismOpaque_normalsFileName);
                        // Here bumpmap_Depth is cast as a distance property, not a plain double.
                        // If the property has another type, the cast yields null and normalScale
                        // falls back to 1.
                        AssetPropertyDistance? normalDistance = textureAsset?.GetConnectedProperty("bumpmap_Depth") as AssetPropertyDistance;
                        normalScale = (float?)normalDistance?.Value / 1000.0f ?? 1.0f;
                    }

                    AssetPropertyBoolean? opaque_emission = appearanceAsset.GetConnectedProperty("opaque_emission") as AssetPropertyBoolean;
                    // Emission data is read only when opaque_emission exists and is true.
                    // Otherwise the case ends before any emissive value is set.
                    if(opaque_emission == null || !opaque_emission.Value) {
                        break;
                    }
                    AssetPropertyDoubleArray4d? opaque_luminance_modifier = appearanceAsset.GetConnectedProperty("opaque_luminance_modifier") as AssetPropertyDoubleArray4d;
                    if(opaque_luminance_modifier != null) {
                        // The luminance modifier's RGB becomes the emissive factor. If an emissive
                        // texture is then added, the factor is reset to null, so the two are never
                        // passed together.
                        emissiveFactorChannels = new float[3];
                        double[] values = opaque_luminance_modifier.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            emissiveFactorChannels[i] = (float)values[i];
                        }
                    }

                    string prismOpaque_emissiveFileName = CopyTextureToExportFolder(null);
                    if(prismOpaque_emissiveFileName != null) {
                        emissiveTextureIndex = GltfExt.AddTexture(gltf, prismOpaque_emissiveFileName);
                        emissiveFactorChannels = null;
                    }
                    break;
                case "WallPaint":
                    // Wall paint copies wallpaint_color into RGB and forces full opacity. The
                    // finish and application integers are then scaled into factors.
                    AssetPropertyDoubleArray4d? wallpaint_color = appearanceAsset.GetConnectedProperty("wallpaint_color") as AssetPropertyDoubleArray4d;

                    if(wallpaint_color != null) {
                        double[] values = wallpaint_color.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }

                    AssetPropertyInteger? wallpaint_finish = appearanceAsset.GetConnectedProperty("wallpaint_finish") as AssetPropertyInteger;
                    // Null propagates through the lifted division. A finish of 3 gives 3 / 6 = 0.5
                    // metallic, and a missing finish gives null.
                    metallicFactor = (float?)wallpaint_finish?.Value / 6.0f;

                    AssetPropertyInteger? wallpaint_application = appearanceAsset.GetConnectedProperty("wallpaint_application") as AssetPropertyInteger;
                    // An application of 1 gives 1 - 1 / 3 ≈ 0.667 roughness, and 0 gives 1. A
                    // missing value makes the whole expression null.
                    roughnessFactor = 1.0f - (float?)wallpaint_application?.Value / 3.0f;

                    AssetPropertyBoolean? wallpaint_commonTintToggle = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    // The tint multiplies the paint color. The tint color property is read without
                    // a null check before its values are used.
                    if(wallpaint_commonTintToggle != null && wallpaint_commonTintToggle.Value) {
                        AssetPropertyDoubleArray4d? wallpaint_commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        double[] values = wallpaint_commonTintColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }

                    break;
                case "ACADGen":
                    goto case "Generic";
                case "PlasticVinyl":
                    // Vinyl color fills RGB, and alpha depends on the type only when that color
                    // exists: type 1 gives 0.5, any other type gives 1. Without the color
                    // property, the node's color and alpha stay.
                    AssetPropertyDoubleArray4d? plasticvinyl_color = appearanceAsset.GetConnectedProperty("plasticvinyl_color") as AssetPropertyDoubleArray4d;
                    if(plasticvinyl_color != null) {
                        double[] values = plasticvinyl_color.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        AssetPropertyInteger? plasticvinyl_type = appearanceAsset.GetConnectedProperty("plasticvinyl_type") as AssetPropertyInteger;
                        if(plasticvinyl_type != null && plasticvinyl_type.Value == 1) { // glossy type 
                            baseColor[3] = 0.5f;
                        } else {
                            baseColor[3] = 1.0f;
                        }
                    }
                    textureAsset = null;
                    string cpGenVinyl_FileName = CopyTextureToExportFolder(null);
                    if(cpGenVinyl_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, cpGenVinyl_FileName);

                        AssetPropertyBoolean? commonTintToggle = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                        // With a diffuse texture and the common tint on, the tint replaces RGB
                        // rather than multiplying it, so the texture is paired with the tint
                        // color.
                        if(commonTintToggle != null && commonTintToggle.Value) {
                            AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                            if(commonTintColor != null) {
                                double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                                for(int i = 0; i < 3; i++) {
                                    baseColor[i] = (float)values[i];
                                }
                            }
                        } else {
                            // With no tint, a translucent material keeps its alpha but gets a
                            // white RGB so the texture colors are unchanged. An opaque one drops
                            // baseColor to null.
                            if(baseColor[3] < 1) {
                                baseColor[0] = baseColor[1] = baseColor[2] = 1;
                            } else {
                                baseColor = null;
                            }
                        }

                        AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    metallicFactor = 0.0f;
                    AssetPropertyInteger? plasticvinyl_application = appearanceAsset.GetConnectedProperty("plasticvinyl_application") as AssetPropertyInteger;
                    // Roughness is application / 3, so 0, 1, 2 and 3 give 0, about 0.333, about
                    // 0.667 and 1. A missing value gives null. Metallic is fixed at 0.
                    roughnessFactor = (float?)plasticvinyl_application?.Value / 3.0f;

                    AssetPropertyInteger? plasticvinyl_bump = appearanceAsset.GetConnectedProperty("plasticvinyl_bump") as AssetPropertyInteger;
                    // A bump map is looked for only when plasticvinyl_bump equals 1. Any other
                    // value, or a missing property, ends the case here.
                    if(plasticvinyl_bump == null || plasticvinyl_bump.Value != 1) { break; }
                    string cpGenVinyl_BumpmapFileName = CopyTextureToExportFolder(null);
                    if(cpGenVinyl_BumpmapFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, cpGenVinyl_BumpmapFileName);
                        AssetPropertyDouble? plasticvinyl_bumpAmount = appearanceAsset.GetConnectedProperty("plasticvinyl_bump_amount") as AssetPropertyDouble;
                        // The bump amount is scaled by 0.001, so 5 gives 0.005. A missing amount
                        // gives 1.
                        normalScale = (float?)plasticvinyl_bumpAmount?.Value * 0.001f ?? 1.0f;
                    }

                    break;
                case "Metal":
                    // metal_type values 0 to 7 select a preset color, except 1, which reads
                    // metal_color into RGB with alpha 1. Any other value keeps the node color.
                    AssetPropertyInteger? metalTypeEnum = appearanceAsset.GetConnectedProperty("metal_type") as AssetPropertyInteger;
                    if(metalTypeEnum != null) {
                        switch(metalTypeEnum.Value) {
                            case 0: // Aluminum
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(132, 135, 137));
                                break;
                            case 1: // Custom (Use Color)
                                AssetPropertyDoubleArray4d? metalColorAsset = appearanceAsset.GetConnectedProperty("metal_color") as AssetPropertyDoubleArray4d;
                                if(metalColorAsset != null) {
                                    double[] values = metalColorAsset.GetValueAsDoubles().ToArray();
                                    for(int i = 0; i < 3; i++) {
                                        baseColor[i] = (float)values[i];
                                    }
                                    baseColor[3] = 1.0f;
                                }
                                break;
                            case 2: // Copper (Shiny)
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(227, 222, 219));
                                break;
                            case 3: // Copper (Weathered)
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(205, 153, 153));
                                break;
                            case 4: // Brass
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(181, 166, 66));
                                break;
                            case 5: // Bronze
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(205, 127, 50));
                                break;
                            case 6: // Stainless Steel
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(224, 223, 219));
                                break;
                            case 7: // Steel
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.FromArgb(145, 136, 139));
                                break;
                        }
                    }
                    // The same metal_type integer is read again to pick metallic and roughness.
                    // Values 0, 1, 2, 4, 5 and 6 share one rule, 3 and 7 have their own, and
                    // anything else leaves both factors null.
                    AssetPropertyInteger? metalFinishEnum = appearanceAsset.GetConnectedProperty("metal_type") as AssetPropertyInteger;
                    if(metalFinishEnum != null) {
                        switch(metalFinishEnum.Value) {
                            case 0: // Aluminum
                            case 1: // Custom
                            case 2: // Copper (Shiny)
                            case 4: // Brass
                            case 5: // Bronze
                            case 6: // Stainless Steal
                                metallicFactor = 0.9f;

                                AssetPropertyInteger? metal_finish = appearanceAsset.GetConnectedProperty("metal_finish") as AssetPropertyInteger;
                                // Roughness is metal_finish / 4, so a finish of 2 gives 0.5. A
                                // missing finish gives 0.1. Metallic is fixed at 0.9 for this
                                // group.
                                roughnessFactor = (float?)metal_finish?.Value / 4.0f ?? 0.1f;
                                break;
                            case 3: // Copper (Weathered)
                                AssetPropertyDouble? metal_patina = appearanceAsset.GetConnectedProperty("metal_patina") as AssetPropertyDouble;
                                // The subtraction happens before `??`, so a patina of 0.3 gives 1
                                // - 0.3 = 0.7 metallic, and a missing patina gives 0.9.
                                metallicFactor = (float?)(1.0 - metal_patina?.Value ?? 0.9);

                                AssetPropertyInteger? metal_finish2 = appearanceAsset.GetConnectedProperty("metal_finish") as AssetPropertyInteger;
                                roughnessFactor = (float?)metal_finish2?.Value / 4.0f ?? 0.1f;
                                break;
                            case 7: // Steel
                                metallicFactor = 0.1f;
                                roughnessFactor = 0.0f;
                                break;
                        }
                    }

                    AssetPropertyInteger? pattern = appearanceAsset.GetConnectedProperty("metal_pattern") as AssetPropertyInteger;
                    // metal_pattern 4 is treated as a custom bump image. Its height is scaled by
                    // 0.01, so a height of 20 gives a normal scale of 0.2, and a missing height
                    // gives 1.
                    if(pattern != null && pattern.Value == 4) { // Custom bump map file, that we can use as normal textture
                        textureAsset = null;
                        string generic_Pattern_FileName = CopyTextureToExportFolder(null);
                        if(generic_Pattern_FileName != null) {
                            normalTextureIndex = GltfExt.AddTexture(gltf, generic_Pattern_FileName);

                            AssetPropertyDouble? patternAmount = appearanceAsset.GetConnectedProperty("metal_pattern_height") as AssetPropertyDouble;
                            normalScale = (float?)patternAmount?.Value * 0.01f ?? 1.0f;

                            AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                            wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                            AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                            uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                            AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                            yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                        }
                    }

                    AssetPropertyBoolean? commonTintToggle2 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    // The tint multiplies the metal color in place. It needs baseColor to be
                    // non-null, which holds here because this branch never clears it.
                    if(commonTintToggle2 != null && commonTintToggle2.Value) {
                        AssetPropertyDoubleArray4d? commonTintColorMetal = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        double[] values = commonTintColorMetal.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }
                    break;
                case "Stone":
                    AssetPropertyDoubleArray4d? stone_color = appearanceAsset.GetConnectedProperty("stone_color") as AssetPropertyDoubleArray4d;
                    if(stone_color != null) {
                        double[] values = stone_color.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                    }
                    // Stone forces full opacity whether or not stone_color exists, so a node
                    // transparency is dropped for this schema.
                    baseColor[3] = 1.0f;
                    textureAsset = null;
                    string stone_Diffuse_FileName = CopyTextureToExportFolder(null);
                    if(stone_Diffuse_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, stone_Diffuse_FileName);

                        baseColor = null;

                        AssetPropertyDouble? stone_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((stone_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? stone_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((stone_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? stone_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((stone_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    metallicFactor = 0.0f;

                    AssetPropertyInteger? stone_application = appearanceAsset.GetConnectedProperty("stone_application") as AssetPropertyInteger;
                    // The lifted addition keeps null when the property is missing. An application
                    // of 1 gives (1 + 1) / 4 = 0.5, and 3 gives 1.
                    roughnessFactor = (float?)(stone_application?.Value + 1) / 4.0f;

                    AssetPropertyInteger? stone_pattern = appearanceAsset.GetConnectedProperty("stone_pattern") as AssetPropertyInteger;
                    // stone_pattern 1 selects a custom bump image, with its amount scaled by 0.01.
                    if(stone_pattern != null && stone_pattern.Value == 1) { // Custom bump map file, that we can use as normal textture
                        textureAsset = null;
                        string stone_Pattern_FileName = CopyTextureToExportFolder(null);
                        if(stone_Pattern_FileName != null) {
                            normalTextureIndex = GltfExt.AddTexture(gltf, stone_Pattern_FileName);

                            AssetPropertyDouble? stone_patternAmount = appearanceAsset.GetConnectedProperty("stone_pattern_amount") as AssetPropertyDouble;
                            normalScale = (float?)stone_patternAmount?.Value * 0.01f ?? 1.0f;

                            if(!baseColorTextureIndex.HasValue) { // as the texture have preference when setting the material properties, 
                                // is good to not apply the rotation if we are using a texture to define the basecolor

                                AssetPropertyDouble? stone_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                                wAngle = (float)((stone_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                                AssetPropertyDistance? stone_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                                uvTiling = (float)((stone_WScale?.Value ?? 39.37008) / (39.37008));

                                AssetPropertyDistance? stone_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                                yTiling = (float)((stone_HScale?.Value ?? 39.37008) / (39.37008));
                            }
                        }
                    }

                    AssetPropertyBoolean? stone_commonTintToggle = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    if(stone_commonTintToggle != null && stone_commonTintToggle.Value) {
                        AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        // If a texture cleared baseColor, the tint starts from white, so the
                        // result equals the tint color. For example, a tint of (0.5, 0.6, 0.7)
                        // gives exactly that RGB with alpha 1.
                        if(baseColor == null) {
                            baseColor = new float[4] { 1, 1, 1, 1 };
                        }
                        double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }
                    break;
                case "MasonryCMU":
                    // Masonry copies masonrycmu_color into RGB and forces alpha to 1, then handles
                    // texture, roughness, pattern and tint in the same order as Stone.
                    AssetPropertyDoubleArray4d? masonrycmu_color = appearanceAsset.GetConnectedProperty("masonrycmu_color") as AssetPropertyDoubleArray4d;
                    if(masonrycmu_color != null) {
                        double[] values = masonrycmu_color.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                    }
                    baseColor[3] = 1.0f;
                    textureAsset = null;
                    string masonrycmu_Diffuse_FileName = CopyTextureToExportFolder(null);
                    if(masonrycmu_Diffuse_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, masonrycmu_Diffuse_FileName);

                        baseColor = null;

                        AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    metallicFactor = 0.0f;

                    AssetPropertyInteger? applicationEnum = appearanceAsset.GetConnectedProperty("masonrycmu_application") as AssetPropertyInteger;
                    // Here the divisor is 3, so an application of 0 gives about 0.333 and 2 gives
                    // 1. A missing application gives null.
                    roughnessFactor = (float?)(applicationEnum?.Value + 1) / 3.0f;

                    AssetPropertyInteger? patternEnum = appearanceAsset.GetConnectedProperty("masonrycmu_pattern") as AssetPropertyInteger;
                    // masonrycmu_pattern 1 marks a custom bump image, whose height becomes the
                    // normal scale at a factor of 0.01.
                    if(patternEnum != null && patternEnum.Value == 1) { // Custom bump map file, that we can use as normal textture
                        textureAsset = null;
                        string masonrycmu_Pattern_FileName = CopyTextureToExportFolder(null);
                        if(masonrycmu_Pattern_FileName != null) {
                            normalTextureIndex = GltfExt.AddTexture(gltf, masonrycmu_Pattern_FileName);

                            AssetPropertyDouble? patternAmount = appearanceAsset.GetConnectedProperty("masonrycmu_pattern_height") as AssetPropertyDouble;
                            normalScale = (float?)patternAmount?.Value * 0.01f ?? 1.0f;

                            if(!baseColorTextureIndex.HasValue) { // as the texture have preference when setting the material properties, 
                                // is good to not apply the rotation if we are using a texture to define the basecolor

                                AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                                wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                                AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                                uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                                AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                                yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                            }
                        }
                    }

                    AssetPropertyBoolean? commonTintToggle3 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    if(commonTintToggle3 != null && commonTintToggle3.Value) {
                        AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        if(baseColor == null) {
                            baseColor = new float[4] { 1, 1, 1, 1 };
                        }
                        double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }
                    break;
                case "Concrete":
                    // Concrete copies its color with full opacity. Metallic ends at 0, and
                    // roughness starts at 1 before concrete_finish refines it.
                    AssetPropertyDoubleArray4d? concreteColorAsset = appearanceAsset.GetConnectedProperty("concrete_color") as AssetPropertyDoubleArray4d;
                    if(concreteColorAsset != null) {
                        double[] values = concreteColorAsset.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }

                    textureAsset = null;
                    string cpConcrete_FileName = CopyTextureToExportFolder(null);
                    if(cpConcrete_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, cpConcrete_FileName);

                        AssetPropertyBoolean? commonTintToggle4 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                        // With a texture and the tint on, the tint overwrites RGB. Without the
                        // tint, baseColor becomes null, so the texture stands alone.
                        if(commonTintToggle4 != null && commonTintToggle4.Value) {
                            AssetPropertyDoubleArray4d? commonTintColorConcrete = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                            if(commonTintColorConcrete != null) {
                                double[] values2 = commonTintColorConcrete.GetValueAsDoubles().ToArray();
                                for(int i = 0; i < 3; i++) {
                                    baseColor[i] = (float)values2[i];
                                }
                            }
                        } else {
                            baseColor = null;
                        }

                        AssetPropertyDouble? concrete_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((concrete_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? masConc_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((masConc_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? masConc_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((masConc_HScale?.Value ?? 39.37008) / (39.37008));
                    }
                    // If concrete_finish is missing, the case ends with roughness 1. Finish values
                    // outside 0 to 4 also leave it at 1.
                    metallicFactor = 0.0f;
                    roughnessFactor = 1.0f;
                    AssetPropertyInteger? concreteFinish = appearanceAsset.GetConnectedProperty("concrete_finish") as AssetPropertyInteger;
                    if(concreteFinish == null) {
                        break;
                    }
                    // Roughness falls as the finish number rises: 0 gives 1, 1 gives 0.75, 2 gives
                    // 0.5 and 3 gives 0.25. Value 4 leaves roughness at 1 and only tries the
                    // custom bump image.
                    switch(concreteFinish.Value) {
                        case 0: // Smooth
                            roughnessFactor = 1.0f;
                            break;
                        case 1: // Medium
                            roughnessFactor = 0.75f;
                            break;
                        case 2: // Coarse
                            roughnessFactor = 0.5f;
                            break;
                        case 3: // Rocky
                            roughnessFactor = 0.25f;
                            break;
                        case 4: // Custom
                                // for the custom-details like our rust image, the customProperty is the connection
                                // for the custom bump-map image with it's amount to be used as normal texture
                            string concrete_detail_FileName = CopyTextureToExportFolder(null);
                            if(concrete_detail_FileName != null) {
                                normalTextureIndex = GltfExt.AddTexture(gltf, concrete_detail_FileName);
                                AssetPropertyDouble? concreteCustomAmount = appearanceAsset.GetConnectedProperty("concrete_bump_amount") as AssetPropertyDouble;
                                // The custom bump amount is scaled by 0.01, so 50 gives 0.5. A
                                // missing amount gives 1.
                                normalScale = (float?)concreteCustomAmount?.Value * 0.01f ?? 1.0f;
                            }
                            break;
                    }
                    break;
                case "Ceramic":
                    // Ceramic follows the PlasticVinyl pattern for color and texture, except that
                    // alpha is always 1 when ceramic_color exists.
                    AssetPropertyDoubleArray4d? ceramicColorAsset = appearanceAsset.GetConnectedProperty("ceramic_color") as AssetPropertyDoubleArray4d;
                    if(ceramicColorAsset != null) {
                        double[] values = ceramicColorAsset.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                        baseColor[3] = 1.0f;
                    }
                    textureAsset = null;
                    string cpCeramic_FileName = CopyTextureToExportFolder(null);
                    if(cpCeramic_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, cpCeramic_FileName);
                        AssetPropertyBoolean? commonTintToggle5 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                        if(commonTintToggle5 != null && commonTintToggle5.Value) {
                            AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                            if(commonTintColor != null) {
                                double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                                for(int i = 0; i < 3; i++) {
                                    baseColor[i] = (float)values[i];
                                }
                            }
                        } else {
                            if(baseColor[3] < 1) {
                                baseColor[0] = baseColor[1] = baseColor[2] = 1;
                            } else {
                                baseColor = null;
                            }
                        }

                        AssetPropertyDouble? generic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((generic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? generic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((generic_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? generic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((generic_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    metallicFactor = 0.0f;
                    AssetPropertyInteger? ceramicApplication = appearanceAsset.GetConnectedProperty("ceramic_application") as AssetPropertyInteger;
                    if(ceramicApplication != null) {
                        // Gloss, glazed and matte map to roughness 0.25, 0.75 and 1. Any other
                        // value, or a missing property, leaves roughness null while metallic is 0.
                        switch(ceramicApplication.Value) {
                            case 0: // gloss finish
                                roughnessFactor = 0.25f;
                                break;
                            case 1: // glazed(eggshell) finish
                                roughnessFactor = 0.75f;
                                break;
                            case 2: // matte finish
                                roughnessFactor = 1.0f;
                                break;
                        }
                    }

                    AssetPropertyInteger? ceramicBumpEnabled = appearanceAsset.GetConnectedProperty("ceramic_bump") as AssetPropertyInteger;
                    // A bump image is used only when ceramic_bump equals 2.
                    if(ceramicBumpEnabled == null || ceramicBumpEnabled.Value != 2) {
                        break;
                    }
                    string ceramic_bump_FileName = CopyTextureToExportFolder(null);
                    if(ceramic_bump_FileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, ceramic_bump_FileName);
                        AssetPropertyDouble? ceramicBumpAmount = appearanceAsset.GetConnectedProperty("ceramic_bump_amount") as AssetPropertyDouble;
                        // Unlike the other branches, the ceramic bump amount is passed through
                        // unscaled, so 0.3 stays 0.3. A missing amount gives 1.
                        normalScale = (float?)(ceramicBumpAmount?.Value) ?? 1.0f;
                    }
                    break;
                case "Glass":
                    goto case "SolidGlass";
                case "SolidGlass":
                    // Solid glass picks its color from the same 0 to 6 table as Glazing, reading
                    // solidglass_transmittance_custom_color for the custom case.
                    AssetPropertyInteger? solidGlass_transmittance = appearanceAsset.GetConnectedProperty("solidglass_transmittance") as AssetPropertyInteger;
                    if(solidGlass_transmittance != null) {
                        switch(solidGlass_transmittance.Value) {
                            case 0: // White
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.White);
                                break;
                            case 1: // Heat-Absorbing Green Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightGreen);
                                break;
                            case 2: // UV-Absorbing Gray Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightGray);
                                break;
                            case 3: // Factory-Produced Blue Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightBlue);
                                break;
                            case 4: // Factory-Produced Solar Green Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.LightSeaGreen);
                                break;
                            case 5: // Factory-Produced Bronze Tint
                                baseColor = ColorUtils.ConvertRGBAColorToArray(System.Drawing.Color.SandyBrown);
                                break;
                            case 6: // Use Custom Color Map
                                AssetPropertyDoubleArray4d? solid_transmittance_custom_color = appearanceAsset.GetConnectedProperty("solidglass_transmittance_custom_color") as AssetPropertyDoubleArray4d;
                                if(solid_transmittance_custom_color != null) {
                                    double[] values = solid_transmittance_custom_color.GetValueAsDoubles().ToArray();
                                    for(int i = 0; i < 3; i++) {
                                        baseColor[i] = (float)values[i];
                                    }
                                }
                                break;

                        }
                    }

                    // As with Glazing, alpha is fixed at 0.25 after the color is chosen.
                    baseColor[3] = 0.25f;

                    AssetPropertyDouble? solidGlass_reflectance = appearanceAsset.GetConnectedProperty("solidglass_reflectance") as AssetPropertyDouble;
                    metallicFactor = (float?)(solidGlass_reflectance?.Value);

                    AssetPropertyDouble? solidGlass_glossiness = appearanceAsset.GetConnectedProperty("solidglass_glossiness") as AssetPropertyDouble;
                    // The glossiness value is stored unchanged in roughnessFactor, and reflectance
                    // goes unchanged into metallicFactor. Each is null when its property is
                    // missing.
                    roughnessFactor = (float?)(solidGlass_glossiness?.Value);

                    AssetPropertyInteger? solidGlass_bump_enable = appearanceAsset.GetConnectedProperty("solidglass_bump_enable") as AssetPropertyInteger;
                    // solidglass_bump_enable 3 selects a bump image, with its amount scaled by
                    // 0.001, so 10 gives 0.01.
                    if(solidGlass_bump_enable != null && solidGlass_bump_enable.Value == 3) { // Use bump image
                        textureAsset = null;
                        string solidglass_bumpmap_FileName = CopyTextureToExportFolder(null);
                        if(solidglass_bumpmap_FileName != null) {
                            normalTextureIndex = GltfExt.AddTexture(gltf, solidglass_bumpmap_FileName);

                            AssetPropertyDouble? solidglass_bump_amount = appearanceAsset.GetConnectedProperty("solidglass_bump_amount") as AssetPropertyDouble;
                            normalScale = (float?)solidglass_bump_amount?.Value * 0.001f ?? 1.0f;

                            if(!baseColorTextureIndex.HasValue) { // as the texture have preference when setting the material properties, 
                                // is good to not apply the rotation if we are using a texture to define the basecolor

                                AssetPropertyDouble? plastic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                                wAngle = (float)((plastic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                                AssetPropertyDistance? plastic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                                uvTiling = (float)((plastic_WScale?.Value ?? 39.37008) / (39.37008));

                                AssetPropertyDistance? plastic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                                yTiling = (float)((plastic_HScale?.Value ?? 39.37008) / (39.37008));
                            }
                        }
                    }
                    AssetPropertyBoolean? commonTintToggle6 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    // The tint multiplies the glass RGB and keeps the 0.25 alpha.
                    if(commonTintToggle6 != null && commonTintToggle6.Value) {
                        AssetPropertyDoubleArray4d? commonTintColorGlass = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        double[] values = commonTintColorGlass.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }

                    break;
                case "MetalPaint":
                    // Metallic paint copies its base color, and alpha is forced to 1 whether or
                    // not that property exists.
                    AssetPropertyDoubleArray4d? metallicPaint_baseColor = appearanceAsset.GetConnectedProperty("metallicpaint_base_color") as AssetPropertyDoubleArray4d;
                    if(metallicPaint_baseColor != null) {
                        double[] values = metallicPaint_baseColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                    }
                    baseColor[3] = 1.0f;

                    textureAsset = null;
                    string mpaint_dif_FileName = CopyTextureToExportFolder(null);
                    if(mpaint_dif_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, mpaint_dif_FileName);

                        baseColor = null;

                        AssetPropertyDouble? mPaint_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((mPaint_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? mPaint_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((mPaint_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? mPaint_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((mPaint_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    AssetPropertyInteger? metallicPaintTopCoat = appearanceAsset.GetConnectedProperty("metallicpaint_topcoat") as AssetPropertyInteger;
                    if(metallicPaintTopCoat != null) {
                        // The topcoat choice sets both factors: none gives 0.5 / 0.25, gloss gives
                        // 1 / 0, and eggshell gives 0.25 / 0.75. Custom uses the glossy amount as
                        // metallic with roughness 0.5. Other values leave both null.
                        switch(metallicPaintTopCoat.Value) {
                            case 0: // None
                                metallicFactor = 0.5f;
                                roughnessFactor = 0.25f;
                                break;
                            case 1: // Gloss
                                metallicFactor = 1.0f;
                                roughnessFactor = 0.0f;
                                break;
                            case 2: // Eggshell
                                metallicFactor = 0.25f;
                                roughnessFactor = 0.75f;
                                break;
                            case 3: // Custom
                                AssetPropertyDouble? metallicPaintTopCoatCustomAmount = appearanceAsset.GetConnectedProperty("metallicpaint_topcoat_glossy") as AssetPropertyDouble;
                                // A missing custom amount becomes 0, so the metallic factor is 0
                                // rather than null in that case.
                                double customAmount = metallicPaintTopCoatCustomAmount?.Value ?? 0;
                                metallicFactor = (float?)(customAmount) ?? 0;
                                roughnessFactor = 0.5f;
                                break;
                        }
                    }

                    AssetPropertyBoolean? metallicPaintToggle = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    if(metallicPaintToggle != null && metallicPaintToggle.Value) {
                        AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        // A texture-cleared baseColor is rebuilt as opaque white before tinting,
                        // so the tint color becomes the final RGB.
                        if(baseColor == null) {
                            baseColor = new float[4] { 1, 1, 1, 1 };
                        }
                        double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }
                    break;
                case "Hardwood":
                    AssetPropertyInteger? hardwood_tint_enabled = appearanceAsset.GetConnectedProperty("hardwood_tint_enabled") as AssetPropertyInteger;
                    // Only when hardwood_tint_enabled is 1 does the tint color replace the node
                    // RGB, with alpha 1.
                    if(hardwood_tint_enabled != null && hardwood_tint_enabled.Value == 1) {
                        AssetPropertyDoubleArray4d? hardwood_tint_color = appearanceAsset.GetConnectedProperty("hardwood_tint_color") as AssetPropertyDoubleArray4d;
                        if(hardwood_tint_color != null) {
                            double[] values = hardwood_tint_color.GetValueAsDoubles().ToArray();
                            for(int i = 0; i < 3; i++) {
                                baseColor[i] = (float)values[i];
                            }
                            baseColor[3] = 1.0f;
                        }
                    }
                    textureAsset = null;
                    string hardwood_dif_FileName = CopyTextureToExportFolder(null);
                    if(hardwood_dif_FileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, hardwood_dif_FileName);

                        AssetPropertyBoolean? commonTintToggle7 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                        // With a texture, the common tint multiplies the current color. Without
                        // it, baseColor is dropped unless the hardwood tint was enabled, so an
                        // enabled wood tint still colors the texture.
                        if(commonTintToggle7 != null && commonTintToggle7.Value) {
                            AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                            if(commonTintColor != null) {
                                double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                                for(int i = 0; i < 3; i++) {
                                    baseColor[i] = (float)(baseColor[i] * values[i]);
                                }
                            }
                        } else {
                            if(hardwood_tint_enabled == null || hardwood_tint_enabled.Value != 1) {
                                baseColor = null;
                            }
                        }

                        AssetPropertyDouble? hardwood_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((hardwood_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? hardwood_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((hardwood_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? hardwood_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((hardwood_HScale?.Value ?? 39.37008) / (39.37008));
                    }
                    metallicFactor = 0.0f;

                    AssetPropertyInteger? hardwood_finish = appearanceAsset.GetConnectedProperty("hardwood_finish") as AssetPropertyInteger;
                    if(hardwood_finish != null) {
                        // Finishes 0 to 3 map to roughness 0.25, 0.5, 0.75 and 1. Any other value
                        // leaves roughness null, while metallic is 0.
                        switch(hardwood_finish.Value) {
                            case 0: // Very Matte
                                roughnessFactor = 0.25f;
                                break;
                            case 1: // Matte
                                roughnessFactor = 0.50f;
                                break;
                            case 2: // Semi-Gloss
                                roughnessFactor = 0.75f;
                                break;
                            case 3: // Satin
                                roughnessFactor = 1.0f;
                                break;
                        }
                    }

                    AssetPropertyInteger? hardwood_imperfection_pattern = appearanceAsset.GetConnectedProperty("hardwood_imperfections") as AssetPropertyInteger;
                    if(hardwood_imperfection_pattern == null || hardwood_imperfection_pattern.Value != 2) { // 2 = custom
                        break;
                    }
                    string hardwood_detail_FileName = CopyTextureToExportFolder(null);
                    if(hardwood_detail_FileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, hardwood_detail_FileName);
                        AssetPropertyDouble? hardwoodCustomAmount = appearanceAsset.GetConnectedProperty("hardwood_imperfections_amount") as AssetPropertyDouble;
                        // The imperfection amount is scaled by 0.01, so 100 gives a normal scale
                        // of 1. A missing amount also gives 1.
                        normalScale = (float?)hardwoodCustomAmount?.Value * 0.01f ?? 1.0f;
                    }
                    break;
                case "Generic":
                    // The diffuse color replaces RGB, but alpha is always recomputed from
                    // generic_transparency just after, even when that property is missing.
                    AssetPropertyDoubleArray4d? diffuseAsset = appearanceAsset.GetConnectedProperty("generic_diffuse") as AssetPropertyDoubleArray4d;
                    if(diffuseAsset != null) {
                        double[] values = diffuseAsset.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)values[i];
                        }
                    }
                    AssetPropertyDouble? genericTransparencyAsset = appearanceAsset.GetConnectedProperty("generic_transparency") as AssetPropertyDouble;
                    // A missing transparency counts as 0, so alpha becomes 1. A transparency of
                    // 0.5 gives 1 - 0.5 * 0.75 = 0.625.
                    double alpha = (genericTransparencyAsset != null) ? genericTransparencyAsset.Value : 0.0;
                    baseColor[3] = 1.0f - (((float)alpha) * 0.75f);

                    AssetProperty cutoutValueFromTexture = appearanceAsset.GetConnectedProperty("generic_cutout_opacity");
                    // Any connection on the cutout opacity halves alpha, so 0.625 becomes 0.3125.
                    // A missing property counts as zero connections.
                    if((cutoutValueFromTexture?.NumberOfConnectedProperties ?? 0) > 0) {
                        baseColor[3] = (baseColor[3] * 0.5f);
                    }

                    textureAsset = null;
                    string genericDiffuseFileName = CopyTextureToExportFolder(null);
                    if(genericDiffuseFileName != null) {
                        baseColorTextureIndex = GltfExt.AddTexture(gltf, genericDiffuseFileName);

                        AssetPropertyDouble? generic_rotation = textureAsset?.GetConnectedProperty("texture_WAngle") as AssetPropertyDouble;
                        wAngle = (float)((generic_rotation?.Value ?? 0.0) * Math.PI / 180.0); // convert to radians

                        AssetPropertyDistance? generic_WScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleX") as AssetPropertyDistance;
                        uvTiling = (float)((generic_WScale?.Value ?? 39.37008) / (39.37008));

                        AssetPropertyDistance? generic_HScale = textureAsset?.GetConnectedProperty("texture_RealWorldScaleY") as AssetPropertyDistance;
                        yTiling = (float)((generic_HScale?.Value ?? 39.37008) / (39.37008));
                    }

                    AssetPropertyDouble? genericGlossinessAsset = appearanceAsset.GetConnectedProperty("generic_glossiness") as AssetPropertyDouble;
                    // Glossiness goes straight into the metallic factor, and roughness is fixed at
                    // 1 for every generic material.
                    metallicFactor = (float?)(genericGlossinessAsset?.Value);
                    roughnessFactor = 1.0f;

                    string genericBumpFileName = CopyTextureToExportFolder(null);
                    if(genericBumpFileName != null) {
                        normalTextureIndex = GltfExt.AddTexture(gltf, genericBumpFileName);
                        AssetPropertyDouble? generic_bump_amount = appearanceAsset.GetConnectedProperty("generic_bump_amount") as AssetPropertyDouble;
                        // The bump amount is divided by 10, so 0.3 gives 0.03. A missing amount
                        // gives 1.
                        normalScale = (float?)generic_bump_amount?.Value / 10.0f ?? 1.0f;
                    }

                    AssetPropertyDouble? generic_self_illum = appearanceAsset.GetConnectedProperty("generic_self_illum_luminance") as AssetPropertyDouble;
                    // A missing luminance makes the lifted comparison false, so emission is set
                    // only for a luminance above 0.
                    if(generic_self_illum?.Value > 0) {
                        AssetPropertyDoubleArray4d? generic_self_illum_filter_map = appearanceAsset.GetConnectedProperty("generic_self_illum_filter_map") as AssetPropertyDoubleArray4d;
                        if(generic_self_illum_filter_map != null) {
                            emissiveFactorChannels = new float[3];
                            double[] values = generic_self_illum_filter_map.GetValueAsDoubles().ToArray();
                            for(int i = 0; i < 3; i++) {
                                emissiveFactorChannels[i] = (float)values[i];
                            }
                        }

                        string generic_emmisiveFileName = CopyTextureToExportFolder(null);
                        if(generic_emmisiveFileName != null) {
                            emissiveTextureIndex = GltfExt.AddTexture(gltf, generic_emmisiveFileName);
                            emissiveFactorChannels = null;
                        }
                    }

                    AssetPropertyBoolean? commonTintToggle8 = appearanceAsset.GetConnectedProperty("common_Tint_toggle") as AssetPropertyBoolean;
                    // The tint multiplies RGB and keeps the computed alpha. The tint color
                    // property is read without a null check.
                    if(commonTintToggle8 != null && commonTintToggle8.Value) {
                        AssetPropertyDoubleArray4d? commonTintColor = appearanceAsset.GetConnectedProperty("common_Tint_color") as AssetPropertyDoubleArray4d;
                        double[] values = commonTintColor.GetValueAsDoubles().ToArray();
                        for(int i = 0; i < 3; i++) {
                            baseColor[i] = (float)(baseColor[i] * values[i]);
                        }
                    }

                    break;
            }

            // All values gathered by the chosen branch go in one call. Anything still null is
            // passed as null, and the returned key is what the method finally returns.
            int key = GltfExt.AddMaterial(gltf, materialName, baseColor, settings.ExportMaterialsAsDoublesided,
                baseColorTextureIndex, metallicFactor, roughnessFactor, metallicRoughnessTextureIndex,
                normalTextureIndex, emissiveFactorChannels, emissiveTextureIndex);
            // The last entry of gltf.Materials is treated as the material just created. The matrix
            // order is horizontal tiling, vertical tiling, then angle in radians, and it is set
            // only when the material reports a texture.
            if(gltf.Materials.Last().HasAnyTexture) {
                gltf.Materials.Last().UvMatrix = new float[3] { uvTiling, yTiling, wAngle };
            }
            // The normal scale is written only when a normal texture index exists, so the default
            // of 1 never reaches a material without one.
            if(normalTextureIndex.HasValue) {
                gltf.Materials.Last().normalTexture.scale = normalScale;
            }
            return key;
        }

        /// <summary>
        /// Resolves a texture path and copies the file, returning the bare file name, or null when
        /// no file is found. The given path is tried first, then the file name under
        /// DefaultTexturesFolder.
        /// </summary>
        private string CopyTextureToExportFolder(string textureFilePath) {

            // A null or empty path returns null at once, and every caller treats null as "no
            // texture".
            if(string.IsNullOrEmpty(textureFilePath)) { return null; }

            // An existing path is copied as is, without the built-in lookup below.
            if(File.Exists(textureFilePath)) {
                return CopyTextureFile(textureFilePath);
            }

            // the case of built-in textures, where we get the path in a bad way i think
            textureFilePath = textureFilePath.Split('|')[0];
            // Text after the first '|' is dropped, then only the file name is kept. For example,
            // "maps\oak.png|x" becomes "oak.png" under DefaultTexturesFolder.
            textureFilePath = Path.GetFileName(textureFilePath);
            textureFilePath = Path.Combine(settings.DefaultTexturesFolder, textureFilePath);

            if(File.Exists(textureFilePath)) {
                return CopyTextureFile(textureFilePath);
            }

            // Null here means neither the given path nor the default-folder path points to an
            // existing file.
            return null;
        }

        /// <summary>
        /// Copies a texture into TemporaryTexturesFolder under its own file name. Two sources with
        /// the same name map to the same target, and the later copy replaces the earlier one.
        /// </summary>
        private string CopyTextureFile(string source) {

            var fileName = Path.GetFileName(source);
            var exportedFilePath = Path.Combine(settings.TemporaryTexturesFolder, fileName);

            // When the source already is the target path, no copy is made and only the name is
            // returned.
            if(source != exportedFilePath) {
                // Any exception from the delete or copy is swallowed, and the file name is still
                // returned, so callers cannot tell a failed copy from a successful one.
                try {
                    // File.Copy without an overwrite flag throws when the target exists, so an
                    // older file with the same name is deleted first.
                    if(File.Exists(exportedFilePath)) {
                        File.Delete(exportedFilePath);
                    }
                    File.Copy(source, exportedFilePath);

                } catch(Exception) { }

            }
            // Returns only the file name, not the full path, so GltfExt.AddTexture receives a name
            // relative to the temporary textures folder.
            return fileName;

        }
    }
}
