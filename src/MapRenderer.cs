/*
 * Builds and keeps the 3D view of a tile map in step with map data. It makes a terrain mesh with a
 * collider, a sea plane, one batched forest mesh, deposit marker cubes, and cursor and selection
 * boxes. It also paints a P×P-pixel-per-tile terrain texture and a one-pixel-per-tile minimap
 * texture. Init must run first because every other method reads the world, map, meshes and buffers
 * it fills. Terrain heights come from tile corners in m.vy, while colours, trees and markers are
 * per tile. Callers use the Refresh and Set methods to push map changes to the view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    // Generates the terrain mesh + pixel texture. Heights can be re-applied with
    // RefreshMesh; the texture is repainted when the map changes.
    public class MapRenderer : MonoBehaviour
    {
        /// <summary>
        /// The edge tests in RefreshTexture use 0, 3, ≤1 and ≥2 directly, so the one-pixel seam and
        /// two-pixel war ring only match this layout while P is 4.
        /// </summary>
        const int P = 4;        // pixels per tile in the texture

        // Per-biome base fill colours (land by fertility, periphery fixed).
        static readonly Color[] BiomeColors = {
            new Color(0.10f, 0.25f, 0.45f),   // Ocean
            new Color(0.16f, 0.38f, 0.58f),   // Lake
            new Color(0.85f, 0.80f, 0.58f),   // Beach
            new Color(0.48f, 0.66f, 0.30f),   // Plains (overridden by fertility)
            new Color(0.62f, 0.72f, 0.28f),   // Fields (overridden by fertility)
            new Color(0.22f, 0.45f, 0.20f),   // Forest
            new Color(0.86f, 0.76f, 0.48f),   // Desert
            new Color(0.52f, 0.52f, 0.36f),   // Hills
            new Color(0.50f, 0.47f, 0.44f),   // Mountains
            new Color(0.93f, 0.94f, 0.96f),   // Snow
        };

        World w;
        MapData m;
        Mesh mesh;
        /// <summary>
        /// Kept after building so RefreshMesh can rewrite only the y values instead of rebuilding
        /// the grid.
        /// </summary>
        Vector3[] verts;
        MeshCollider col;
        Texture2D tex;
        /// <summary>
        /// Reused on every repaint. It holds W*P × H*P pixels, row by row from the bottom texture
        /// row.
        /// </summary>
        Color32[] pixels;
        public Texture2D miniTex;             // small political/terrain map for the UI
        Color32[] miniPixels;
        Mesh treeMesh;                      // procedural forest
        /// <summary>
        /// One slot per tile, indexed like m.Idx; a slot is null where no marker was made.
        /// </summary>
        GameObject[] depositMarks;
        GameObject cursor, selection;
        Material cursorMat;
        /// <summary>
        /// Raises the territory tint from 8% to 50%. It takes effect only on the next
        /// RefreshTexture.
        /// </summary>
        public bool political;
        public bool supplyOverlay;           // paint supply cost over the player's land

        public void Init(World world)
        {
            // Order matters: BuildTerrain creates tex, pixels, miniTex and miniPixels, and
            // RefreshTexture writes into all four.
            w = world; m = w.map;
            BuildTerrain(); BuildWater(); BuildTrees(); BuildDeposits(); BuildCursor();
            RefreshTexture();
        }

        void BuildTerrain()
        {
            // Vertices sit on tile corners, so a 10×6 map gets 11×7 = 77 vertices. m.vy must use
            // the same row-major layout.
            int vw = m.W + 1, vh = m.H + 1;
            verts = new Vector3[vw * vh];
            Vector2[] uv = new Vector2[vw * vh];
            for (int cy = 0; cy < vh; cy++)
                for (int cx = 0; cx < vw; cx++)
                {
                    int i = cy * vw + cx;
                    verts[i] = new Vector3(cx * MapData.TileSize, m.vy[i], cy * MapData.TileSize);
                    // UVs run from 0 to 1 across the whole map, so each tile maps onto its own P×P
                    // block of the texture.
                    uv[i] = new Vector2((float)cx / m.W, (float)cy / m.H);
                }
            // Two triangles per tile, three indices each.
            int[] tris = new int[m.W * m.H * 6];
            int t = 0;
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    // a and b are the tile's lower corners, cc and d the corners one vertex row
                    // up.
                    int a = y * vw + x, b = a + 1, cc = (y + 1) * vw + x, d = cc + 1;
                    tris[t++] = a; tris[t++] = cc; tris[t++] = b;   // CCW from above → upward normals
                    tris[t++] = b; tris[t++] = cc; tris[t++] = d;
                }
            // 32-bit indices are needed once the grid passes 65535 vertices; a 256×256 map already
            // has 257×257 = 66049.
            mesh = new Mesh { name = "Terrain", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = verts; mesh.uv = uv; mesh.triangles = tris;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();

            var go = new GameObject("Terrain"); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            tex = new Texture2D(m.W * P, m.H * P, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            pixels = new Color32[m.W * P * m.H * P];
            var mat = Visuals.NewMat(Color.white, 0.05f);
            mat.mainTexture = tex;
            // The texture is set both as mainTexture and as _BaseMap, so it shows under shaders
            // that read either property.
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            mr.sharedMaterial = mat;
            // The collider uses the same mesh as the renderer, so raycasts hit the drawn heights.
            col = go.AddComponent<MeshCollider>(); col.sharedMesh = mesh;
            // Point filtering keeps each minimap tile a hard-edged square.
            miniTex = new Texture2D(m.W, m.H, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            miniPixels = new Color32[m.W * m.H];
        }

        // Re-apply map heights (after river carving / lakes) and refit the collider.
        public void RefreshMesh()
        {
            // Only heights change; x and z keep their grid positions. This relies on m.vy having
            // the same length as verts.
            for (int i = 0; i < verts.Length; i++) verts[i].y = m.vy[i];
            mesh.vertices = verts; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Clearing sharedMesh first makes the collider rebuild from the edited vertices
            // instead of keeping its old shape.
            col.sharedMesh = null; col.sharedMesh = mesh;
        }

        void BuildWater()
        {
            // A huge sea-level plane for open water off the playable strip.
            var sea = GameObject.CreatePrimitive(PrimitiveType.Plane);
            // The collider is removed so raycasts for picking tiles hit only the terrain.
            sea.name = "Water"; var c = sea.GetComponent<Collider>(); if (c != null) Destroy(c);
            sea.transform.SetParent(transform, false);
            sea.transform.position = new Vector3(m.WorldW / 2f, -0.06f, m.WorldH / 2f);
            // A Unity plane is 10 units wide, so a scale of 0.4·WorldW spans 4·WorldW and reaches
            // well past the map on every side.
            sea.transform.localScale = new Vector3(m.WorldW * 0.4f, 1f, m.WorldH * 0.4f);
            var mat = Visuals.NewMat(new Color(0.13f, 0.36f, 0.62f), 0.85f);
            var smr = sea.GetComponent<Renderer>(); smr.sharedMaterial = mat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // ---- Procedural forest (a single batched mesh of small low-poly trees)
        void BuildTrees()
        {
            var go = new GameObject("Trees"); go.transform.SetParent(transform, false);
            treeMesh = new Mesh { name = "Trees", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            go.AddComponent<MeshFilter>().sharedMesh = treeMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Visuals.NewMat(new Color(0.13f, 0.36f, 0.14f), 0f);
            RefreshTrees();
        }

        // Rebuild the forest mesh (call after harvests change cover). Tree size
        // varies per spot with a stable hash.
        public void RefreshTrees()
        {
            // This local list hides the terrain field of the same name, so the terrain vertices
            // are left untouched.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    int i = m.Idx(x, y);
                    // Only forest tiles get trees; city-area tiles and river tiles are skipped.
                    if (m.biome[i] != Biome.Forest || m.cityArea[i] != null || m.river[i]) continue;
                    bool border = m.building[i] != null;
                    // Tiles with a building get two trees at their edges; open forest tiles get
                    // three.
                    int count = border ? 2 : 3;
                    for (int j = 0; j < count; j++)
                    {
                        // Each tree j uses its own hash seeds, so trees on a tile differ from each
                        // other but land in the same places on every rebuild.
                        float fx = MapGenerator.Hash(x, y, 11 + j), fz = MapGenerator.Hash(x, y, 31 + j), rs = MapGenerator.Hash(x, y, 51 + j);
                        float px, pz;
                        if (border)
                        {   // trees pushed to the tile edges so they don't hide the building
                            // Tree 0 stands at 10% and tree 1 at 90% of the tile width, each at a
                            // hashed depth between 10% and 90%.
                            px = (x + (j == 0 ? 0.1f : 0.9f)) * MapData.TileSize; pz = (y + 0.1f + fz * 0.8f) * MapData.TileSize;
                        }
                        else { px = (x + 0.15f + fx * 0.7f) * MapData.TileSize; pz = (y + 0.15f + fz * 0.7f) * MapData.TileSize; }
                        // The base is set to the terrain height at that point, so trees sit on
                        // slopes.
                        float py = m.SampleY(px, pz);
                        // A hash of 0 gives a tree 0.9 tall with a 0.32 half-width; a hash of 1
                        // gives 1.7 and 0.47.
                        float ch = 0.9f + rs * 0.8f;
                        float cr = 0.32f + rs * 0.15f;
                        // Each tree is a square pyramid: an apex plus four base corners, with four
                        // side faces and no floor.
                        int baseV = verts.Count;
                        verts.Add(new Vector3(px, py + ch, pz));
                        verts.Add(new Vector3(px - cr, py, pz - cr));
                        verts.Add(new Vector3(px + cr, py, pz - cr));
                        verts.Add(new Vector3(px + cr, py, pz + cr));
                        verts.Add(new Vector3(px - cr, py, pz + cr));
                        tris.Add(baseV); tris.Add(baseV + 2); tris.Add(baseV + 1);   // upward CCW
                        tris.Add(baseV); tris.Add(baseV + 3); tris.Add(baseV + 2);
                        tris.Add(baseV); tris.Add(baseV + 4); tris.Add(baseV + 3);
                        tris.Add(baseV); tris.Add(baseV + 1); tris.Add(baseV + 4);
                    }
                }
            // Clearing first removes the old triangles, which could refer to vertices beyond the
            // new, possibly shorter list.
            treeMesh.Clear();
            treeMesh.SetVertices(verts);
            treeMesh.SetTriangles(tris, 0);
            treeMesh.RecalculateNormals(); treeMesh.RecalculateBounds();
        }

        // A small floating marker per mineable deposit tile (hidden while a building sits on it).
        Transform depositRoot;
        void BuildDeposits()
        {
            var root = new GameObject("Deposits").transform; root.SetParent(transform, false);
            depositRoot = root;
            depositMarks = new GameObject[m.W * m.H];
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    int i = m.Idx(x, y);
                    // A negative deposit value means the tile has no deposit.
                    if (m.deposit[i] < 0) continue;
                    Vector3 p = m.Center(x, y) + new Vector3(0, 0.35f, 0);
                    var mark = Visuals.Prim(PrimitiveType.Cube, root, p, new Vector3(0.45f, 0.45f, 0.45f), ResDB.Colors[m.deposit[i]], false);
                    mark.transform.rotation = Quaternion.Euler(45f, 35f, 0f);
                    mark.name = "Deposit " + ResDB.Names[m.deposit[i]];
                    depositMarks[i] = mark;
                    // The marker is hidden while a building occupies the tile.
                    if (m.building[i] != null) mark.SetActive(false);
                }
        }

        public void AddDeposit(int x, int y)
        {
            int i = m.Idx(x, y);
            if (m.deposit[i] < 0) return;
            // Any old marker is destroyed first, so repeated calls leave only one cube per tile.
            if (depositMarks[i] != null) Destroy(depositMarks[i]);
            Vector3 p = m.Center(x, y) + new Vector3(0, 0.35f, 0);
            // Falls back to this object as parent if depositRoot has not been set.
            var mark = Visuals.Prim(PrimitiveType.Cube, depositRoot != null ? depositRoot : transform, p,
                new Vector3(0.45f, 0.45f, 0.45f), ResDB.Colors[m.deposit[i]], false);
            mark.transform.rotation = Quaternion.Euler(45f, 35f, 0f);
            mark.name = "Deposit " + ResDB.Names[m.deposit[i]];
            depositMarks[i] = mark;
            if (m.building[i] != null) mark.SetActive(false);
        }

        public void SetDepositVisible(int x, int y, bool visible)
        {
            // There is no bounds check here, so x and y must be on the map.
            var mark = depositMarks[m.Idx(x, y)];
            if (mark != null) mark.SetActive(visible);
        }

        void BuildCursor()
        {
            cursor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cursor.name = "Cursor";
            // Colliders are removed from both boxes so they never block terrain raycasts.
            Destroy(cursor.GetComponent<Collider>());
            cursor.transform.SetParent(transform, false);
            // At 96% of a tile, a thin gap stays visible between the cursor and its neighbours.
            cursor.transform.localScale = new Vector3(MapData.TileSize * 0.96f, 0.06f, MapData.TileSize * 0.96f);
            cursorMat = Visuals.NewMat(Color.green, 0f);
            cursorMat.EnableKeyword("_EMISSION");
            var cmr = cursor.GetComponent<Renderer>(); cmr.sharedMaterial = cursorMat; cmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cursor.SetActive(false);

            selection = GameObject.CreatePrimitive(PrimitiveType.Cube);
            selection.name = "Selection";
            Destroy(selection.GetComponent<Collider>());
            selection.transform.SetParent(transform, false);
            var selMat = Visuals.NewMat(new Color(1f, 0.9f, 0.2f), 0f);
            selMat.EnableKeyword("_EMISSION"); if (selMat.HasProperty("_EmissionColor")) selMat.SetColor("_EmissionColor", new Color(0.8f, 0.7f, 0.1f));
            var smr = selection.GetComponent<Renderer>(); smr.sharedMaterial = selMat; smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            selection.SetActive(false);
        }

        public void SetCursor(int x, int y, bool visible, bool ok)
        {
            // An off-map position hides the cursor instead of clamping it.
            if (!visible || !m.In(x, y)) { cursor.SetActive(false); return; }
            cursor.SetActive(true);
            cursor.transform.position = m.Center(x, y) + new Vector3(0, 0.12f, 0);
            // ok chooses green or red; the emission uses the same colour at 70% so it glows
            // without washing out.
            Color c = ok ? new Color(0.2f, 0.9f, 0.3f) : new Color(0.95f, 0.2f, 0.15f);
            Visuals.SetColor(cursorMat, c);
            if (cursorMat.HasProperty("_EmissionColor")) cursorMat.SetColor("_EmissionColor", c * 0.7f);
        }

        public void SetSelection(int x, int y, bool visible, float size = 1f)
        {
            if (!visible || !m.In(x, y)) { selection.SetActive(false); return; }
            selection.SetActive(true);
            selection.transform.position = m.Center(x, y) + new Vector3(0, 0.04f, 0);
            // size scales the box for multi-tile footprints; the extra 5% makes it show past the
            // tile's edge.
            selection.transform.localScale = new Vector3(MapData.TileSize * size * 1.05f, 0.05f, MapData.TileSize * size * 1.05f);
        }

        // Repaint the whole texture from map data (biome/rivers/cities/borders/political).
        public void RefreshTexture()
        {
            // Texture row width in pixels, used to address pixels row by row.
            int tw = m.W * P;
            for (int ty = 0; ty < m.H; ty++)
                for (int tx = 0; tx < m.W; tx++)
                {
                    int i = m.Idx(tx, ty);
                    Biome b = m.biome[i];
                    Color c = BiomeColors[(int)b];
                    // Fertility blends between the two base colours, so 0 gives the Plains colour,
                    // 1 the Fields colour and 0.5 the midpoint.
                    if (b == Biome.Plains || b == Biome.Fields)
                        c = Color.Lerp(BiomeColors[3], BiomeColors[4], m.fertility[i]);
                    // River tiles shift 85% toward river blue, whatever their biome.
                    if (m.river[i]) c = Color.Lerp(c, new Color(0.18f, 0.45f, 0.75f), 0.85f);
                    if (m.cityArea[i] != null) c = Color.Lerp(c, new Color(0.62f, 0.60f, 0.56f), 0.55f);   // city stone blends into the map
                    else if (m.building[i] != null) c = Color.Lerp(c, new Color(0.6f, 0.55f, 0.45f), 0.25f);
                    int o = m.owner[i];
                    // Unowned tiles get black here, but pc is only used when o is 0 or more.
                    Color pc = o >= 0 ? w.countries[o].color : Color.black;
                    Color fill = c;                                  // territory tint, built into the texture
                    // Ocean and lake tiles are never tinted, seamed or given war borders.
                    bool land = b != Biome.Ocean && b != Biome.Lake;
                    if (o >= 0 && land) fill = Color.Lerp(c, pc, political ? 0.5f : 0.08f);
                    if (w.diplo != null && land && w.diplo.dmz[i] > 0)   // neutral corridor between nations
                        fill = Color.Lerp(fill, new Color(0.62f, 0.5f, 0.72f), 0.45f);  // neutral-grey-purple DMZ
                    if (supplyOverlay && land && w.player != null && o == w.player.id && w.player.mil.supplyCost != null)
                    {
                        float sc = w.player.mil.supplyCost[i];       // green cheap → red expensive
                        // Thresholds work out as: a cost of 5 gives green, 12 yellow, 20 orange
                        // and 30 red.
                        Color costColor = sc < 8 ? new Color(0.2f, 0.8f, 0.3f) : sc < 16 ? new Color(0.9f, 0.85f, 0.2f) : sc < 24 ? new Color(0.95f, 0.55f, 0.15f) : new Color(0.75f, 0.15f, 0.12f);
                        fill = Color.Lerp(fill, costColor, 0.5f);
                    }
                    // Neighbours are left, right, below (y−1) and above (y+1), matching the pixel
                    // rows painted below.
                    bool fL = Front(tx - 1, ty, o), fR = Front(tx + 1, ty, o), fB = Front(tx, ty - 1, o), fT = Front(tx, ty + 1, o);
                    Color warRed = new Color(0.9f, 0.08f, 0.05f);
                    // Differs returns false off the map, so no seam is drawn along the map edge.
                    bool dL = Differs(tx - 1, ty, o), dR = Differs(tx + 1, ty, o), dB = Differs(tx, ty - 1, o), dT = Differs(tx, ty + 1, o);
                    Color seam = o >= 0 ? Color.Lerp(pc, Color.black, 0.25f) : fill;   // country-coloured border line
                    for (int py = 0; py < P; py++)
                        for (int px = 0; px < P; px++)
                        {
                            Color fc = fill;
                            // Per-pixel brightness noise of 0.93 to 1.07 for a hash between 0 and
                            // 1. It is seeded by pixel coordinates, so it stays the same between
                            // repaints.
                            float nz = 0.93f + 0.14f * MapGenerator.Hash(tx * P + px, ty * P + py, 3);
                            fc.r *= nz; fc.g *= nz; fc.b *= nz;
                            if (o >= 0 && land)   // one-pixel country-coloured line along each border edge
                            {
                                // && binds tighter than ||, so each test pairs a pixel column or
                                // row with its own neighbour flag.
                                if (px == 0 && dL || px == 3 && dR || py == 0 && dB || py == 3 && dT) fc = Color.Lerp(fc, seam, 0.85f);
                            }
                            if (o >= 0 && land)   // red border ring at peace↔war fronts, two pixels deep
                            {
                                // This runs after the seam and overwrites it, so the war-front red
                                // wins where both apply.
                                if (px <= 1 && fL || px >= 2 && fR || py <= 1 && fB || py >= 2 && fT) fc = warRed;
                            }
                            fc.a = 1f;
                            // Example: on a 10-tile-wide map, tile (2,1) pixel (3,0) is at row 4
                            // of width 40, index 4·40 + 8 + 3 = 171.
                            pixels[(ty * P + py) * tw + tx * P + px] = fc;
                        }
                    Color mc = c;                       // one px/tile political | colour map for the minimap
                    if (o >= 0 && land) mc = Color.Lerp(c, pc, 0.6f);
                    if (o >= 0 && land && (fL || fR || fB || fT)) mc = warRed;
                    // Only the city's own centre tile turns white; the rest of its area keeps the
                    // blended colour.
                    if (m.cityArea[i] != null && m.cityArea[i].x == tx && m.cityArea[i].y == ty) mc = Color.white; // city center marker
                    mc.a = 1f; miniPixels[i] = mc;
                }
            tex.SetPixels32(pixels);
            // Apply uploads the changed pixels to the GPU. false skips mipmap generation, and the
            // textures were created without mipmaps.
            tex.Apply(false);
            miniTex.SetPixels32(miniPixels);
            miniTex.Apply(false);
        }

        // A border edge is "at war" if the neighbour is owned by a country at war with us.
        bool Front(int x, int y, int owner)
        {
            // Unowned tiles, off-map neighbours and a missing diplomacy object never count as a
            // front.
            if (owner < 0 || !m.In(x, y) || w.diplo == null) return false;
            int other = m.owner[m.Idx(x, y)];
            // Unowned neighbours and same-owner neighbours are not fronts; war is looked up by the
            // two owner ids.
            return other >= 0 && other != owner && w.diplo.war[owner, other];
        }

        // A border edge exists if the neighbouring tile isn't the same owner (incl. unowned).
        bool Differs(int x, int y, int owner)
        {
            // Off-map neighbours count as the same owner, so no border is drawn at the map edge.
            if (!m.In(x, y)) return false;
            // Unowned neighbours have a negative owner, so an owned tile next to free land still
            // shows a border.
            return m.owner[m.Idx(x, y)] != owner;
        }
    }
}
