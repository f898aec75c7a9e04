/*
 * A Harmony prefix that takes over floor mesh generation for the level grid when the merged atlas
 * is active and some layer holds more than 64,000 vertices; otherwise it returns true and the
 * game's own generator runs. When it takes over, every layer still gets its layer object. Small
 * layers get the ordinary single mesh, and oversized layers are cut per tile set into chunk child
 * objects. Each generated mesh is paired with an AtlasMeshOwner so that it is destroyed together
 * with its object.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace TelveNia
{
    // Vanilla rebuilds over Chaos plaza's virtual floor and crashes in Unity's 65,535-vertex
    // limit. Build the same tiles in 16,000-quad chunks while using the merged atlas texture.
    [HarmonyPatch(typeof(MeshGenerator), "GenerateMeshes")]
    internal static class ExpandedFloorMeshes
    {
        /// <summary>
        /// 16,000 quads is 64,000 vertices, exactly the threshold the prefix tests, so every chunk
        /// stays within it.
        /// </summary>
        private const int MaxQuads = 16000;
        private static bool Prefix(TileGrid tileGrid, Transform parentTrans, string forceTileSet, bool createChildContainer)
        {
            if (!ChaosPlazaElders.AtlasActive || tileGrid != Level.tileGrid || tileGrid.layerVertexData == null
                || !tileGrid.layerVertexData.Values.Any(layer => layer.vertices.Length > 64000)) return true;
            Transform parent = createChildContainer ? Globals.FindOrCreateGameObject("Meshes", parentTrans).transform : parentTrans;
            foreach (string layerName in Tile.tileLayerNames)
            {
                LayerVertexData layer = tileGrid.layerVertexData[layerName];
                var meshObject = MeshGenerator.CreateLayerMeshObj(layerName, parent);
                if (layer.vertices.Length <= 64000)
                {
                    Tuple<Mesh, Material[]> pair = MeshGenerator.CreateLayerMesh(tileGrid, layerName, forceTileSet);
                    meshObject.First.sharedMesh = pair.First; meshObject.Second.sharedMaterials = pair.Second;
                    // A sharedMesh is not freed when its object goes, so the owner component
                    // destroys it.
                    meshObject.First.gameObject.AddComponent<AtlasMeshOwner>().mesh = pair.First;
                    continue;
                }
                // UVs and colors are built once for the whole layer and use the same positions as
                // layer.vertices.
                Vector2[] uvs = MeshGenerator.InitUVs(tileGrid, layerName, forceTileSet);
                Color[] colors = MeshGenerator.InitColors(layer.vertices.Length, tileGrid, layerName);
                foreach (var tileSet in layer.subMeshIndices)
                {
                    Material material = TileSet.GetTileSet(tileSet.Key).material;
                    var indices = tileSet.Value;
                    // Each index is the first of a quad's four vertices; for example, a tile set
                    // with 40,000 quads yields chunks of 16,000, 16,000 and 8,000.
                    for (int start = 0; start < indices.Count; start += MaxQuads)
                    {
                        int quads = Mathf.Min(MaxQuads, indices.Count - start);
                        Vector3[] vertices = new Vector3[quads * 4]; Vector2[] faceUvs = new Vector2[vertices.Length]; Color[] faceColors = new Color[vertices.Length];
                        for (int quad = 0; quad < quads; quad++)
                        {
                            int fullIndex = indices[start + quad];
                            Array.Copy(layer.vertices, fullIndex, vertices, quad * 4, 4);
                            Array.Copy(uvs, fullIndex, faceUvs, quad * 4, 4);
                            Array.Copy(colors, fullIndex, faceColors, quad * 4, 4);
                        }
                        // Copying into fresh arrays renumbers the quads from zero, which is why
                        // InitTriangles can start at vertex 0.
                        Mesh chunk = new Mesh { vertices = vertices, uv = faceUvs, colors = faceColors, normals = MeshGenerator.InitNormals(vertices.Length), triangles = MeshGenerator.InitTriangles(quads, 0) };
                        // The suffix is the current child count, so chunk names run 0, 1, 2 across
                        // all tile sets of this layer.
                        GameObject child = new GameObject(layerName + " " + meshObject.First.transform.childCount);
                        child.transform.SetParent(meshObject.First.transform, false); child.layer = meshObject.First.gameObject.layer;
                        child.AddComponent<MeshFilter>().sharedMesh = chunk;
                        // Each chunk copies the layer renderer's sorting layer but takes the
                        // single material of its own tile set.
                        MeshRenderer renderer = child.AddComponent<MeshRenderer>(); renderer.sortingLayerName = meshObject.Second.sortingLayerName; renderer.sharedMaterial = material;
                        child.AddComponent<AtlasMeshOwner>().mesh = chunk;
                    }
                }
            }
            // Returning false skips the original GenerateMeshes.
            return false;
        }
    }
    /// <summary>
    /// Destroys the mesh it was handed when its object is destroyed.
    /// </summary>
    internal sealed class AtlasMeshOwner : MonoBehaviour { internal Mesh mesh; private void OnDestroy() { if (mesh != null) UnityEngine.Object.Destroy(mesh); } }
}
