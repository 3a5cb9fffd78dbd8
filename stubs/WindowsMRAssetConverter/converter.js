// Stand-in for Microsoft's glTF Toolkit converter (WindowsMRAssetConverter), which can't be had here.
// Takes the arguments MicrosoftGltfToolkit passes:
//   <in.gltf> -o <out.glb> -temp-directory <dir> [-lod <lod1.gltf>,<lod2.gltf>] [-compress-meshes]
// merges the LOD models into the main one under MSFT_lod, compresses meshes with Draco through
// gltf-pipeline when asked, and writes a .glb with everything embedded. Exits 1 with a message on failure.
// -temp-directory is accepted but left unused: everything is done in memory.
"use strict";
const fs = require("fs");
const path = require("path");
const { gltfToGlb } = require("gltf-pipeline");

function parseArgs(argv) {
  const args = { lods: [], compress: false };
  for (let i = 0; i < argv.length; i++) {
    const a = argv[i];
    const value = () => {
      if (i + 1 >= argv.length) { throw new Error(a + " needs a value"); }
      // The converter is a Windows program: a backslash in a path is a separator.
      return argv[++i].replace(/\\/g, "/");
    };
    if (a === "-o") { args.output = value(); }
    else if (a === "-temp-directory") { args.temp = value(); }
    else if (a === "-lod") { args.lods = value().split(",").filter(p => p.length > 0); }
    else if (a === "-compress-meshes") { args.compress = true; }
    else if (a.startsWith("-") || args.input) { throw new Error("unknown argument: " + a); }
    else { args.input = a.replace(/\\/g, "/"); }
  }
  if (!args.input || !args.output) {
    throw new Error("usage: WindowsMRAssetConverter <in.gltf> -o <out.glb> [-temp-directory <dir>] " +
      "[-lod <lod1.gltf>,<lod2.gltf>] [-compress-meshes]");
  }
  return args;
}

// Reads a .gltf and turns its buffers' and images' file uris into data uris, so that models
// from different folders can be merged and packed without a resource directory.
function load(file) {
  const gltf = JSON.parse(fs.readFileSync(file, "utf8"));
  const dir = path.dirname(file);
  for (const item of (gltf.buffers || []).concat(gltf.images || [])) {
    if (item.uri !== undefined && !item.uri.startsWith("data:")) {
      const data = fs.readFileSync(path.resolve(dir, decodeURIComponent(item.uri)));
      item.uri = "data:application/octet-stream;base64," + data.toString("base64");
    }
  }
  return gltf;
}

// Shifts every texture reference ({ index, texCoord? } under a "...Texture" key) in a material.
function shiftTextures(value, by) {
  if (value === null || typeof value !== "object") { return; }
  for (const key of Object.keys(value)) {
    if (/texture$/i.test(key) && typeof value[key].index === "number") { value[key].index += by; }
    else { shiftTextures(value[key], by); }
  }
}

// Appends the LOD model's nodes, meshes, materials, textures, images, samplers, accessors,
// buffer views and buffers to the main model, with the indices inside them shifted.
// Returns the index the LOD's first node got.
function append(main, lod) {
  const base = {};
  for (const key of ["nodes", "meshes", "materials", "textures", "images", "samplers", "accessors", "bufferViews", "buffers"]) {
    main[key] = main[key] || [];
    base[key] = main[key].length;
  }
  const shift = (obj, key, by) => { if (typeof obj[key] === "number") { obj[key] += by; } };
  for (const node of lod.nodes || []) {
    shift(node, "mesh", base.meshes);
    if (node.children) { node.children = node.children.map(c => c + base.nodes); }
  }
  for (const mesh of lod.meshes || []) {
    for (const p of mesh.primitives) {
      for (const name of Object.keys(p.attributes)) { p.attributes[name] += base.accessors; }
      shift(p, "indices", base.accessors);
      shift(p, "material", base.materials);
    }
  }
  for (const material of lod.materials || []) { shiftTextures(material, base.textures); }
  for (const texture of lod.textures || []) {
    shift(texture, "source", base.images);
    shift(texture, "sampler", base.samplers);
  }
  for (const image of lod.images || []) { shift(image, "bufferView", base.bufferViews); }
  for (const accessor of lod.accessors || []) { shift(accessor, "bufferView", base.bufferViews); }
  for (const view of lod.bufferViews || []) { shift(view, "buffer", base.buffers); }
  for (const key of Object.keys(base)) { main[key].push(...(lod[key] || [])); }
  for (const ext of lod.extensionsUsed || []) { addExtension(main, ext); }
  return base.nodes;
}

function addExtension(gltf, name) {
  gltf.extensionsUsed = gltf.extensionsUsed || [];
  if (!gltf.extensionsUsed.includes(name)) { gltf.extensionsUsed.push(name); }
}

// The LOD node matching a main node: the one at the same place with the same name, else the
// first one with that name; -1 when there is none.
function matchingNode(lod, node, i) {
  const nodes = lod.nodes || [];
  if (nodes[i] && nodes[i].name === node.name) { return i; }
  return node.name === undefined ? -1 : nodes.findIndex(n => n.name === node.name);
}

// Every node of the main scene gets MSFT_lod with the ids of the matching nodes, highest
// detail first.
function mergeLods(main, lods) {
  const scene = (main.scenes || [])[main.scene || 0];
  const sceneNodes = [];
  const walk = i => { sceneNodes.push(i); (main.nodes[i].children || []).forEach(walk); };
  ((scene && scene.nodes) || []).forEach(walk);

  const ids = new Map(sceneNodes.map(i => [i, []]));
  for (const lod of lods) {
    const matches = sceneNodes.map(i => matchingNode(lod, main.nodes[i], i));
    const base = append(main, lod);
    sceneNodes.forEach((i, k) => { if (matches[k] >= 0) { ids.get(i).push(base + matches[k]); } });
  }
  for (const [i, lodIds] of ids) {
    if (lodIds.length === 0) { continue; }
    const node = main.nodes[i];
    node.extensions = node.extensions || {};
    node.extensions.MSFT_lod = { ids: lodIds };
  }
  addExtension(main, "MSFT_lod");
}

async function main() {
  const args = parseArgs(process.argv.slice(2));
  const gltf = load(args.input);
  if (args.lods.length > 0) { mergeLods(gltf, args.lods.map(load)); }
  // LOD nodes are in no scene, so unused elements must be kept; Draco and the writer still drop
  // the accessors, buffer views and buffers nothing uses any more.
  const options = { keepUnusedElements: true, dracoOptions: args.compress ? {} : undefined };
  const result = await gltfToGlb(gltf, options);
  fs.mkdirSync(path.dirname(path.resolve(args.output)), { recursive: true });
  fs.writeFileSync(args.output, result.glb);
}

main().catch(error => {
  console.error("WindowsMRAssetConverter: " + (error && error.message ? error.message : error));
  process.exit(1);
});
