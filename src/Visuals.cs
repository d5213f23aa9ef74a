/*
 * Builds the scene's low-poly visuals out of Unity primitives and keeps the materials they share.
 * Mat caches one material per quantised colour and glow flag and records each one in matInfo. Bake
 * then welds every registered renderer under a root into at most two meshes that sample a shared
 * palette texture. The small shape helpers (Cube, Cyl, Sph, Smoke, Beam) all parent to the static
 * `cur`, so CreateBuilding must set it before calling any shape builder; RebuildCity passes its
 * parent to Prim directly instead. SetNight rescales the emission of every glowing material, and
 * Reset must run before a new scene so no cache points at destroyed objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
/// <summary>Shapes and materials. Colors carry because a distant tiny building
/// is a dot, and a farm should look like a farm rather than a box.</summary>
public static class Visuals
{
    /// <summary>Every new or loaded world rebuilds the scene. The caches must not hold
    /// materials from the torn-down scene.</summary>
    public static void Reset()
    {
        // Only caches are cleared; `night`, camFocus and camDistance keep their values, so glow
        // materials created after a reset start at the current night level.
        mats.Clear(); glowMats.Clear(); matInfo.Clear(); paletteIndex.Clear();
        palette = null; bakedMat = null; bakedGlowMat = null; paletteDirty = false;
        particleMat = null; softTex = null; lit = null;
    }
    /// <summary>
    /// Cached by LitShader on its first successful lookup.
    /// </summary>
    static Shader lit;
    static Material particleMat;
    static Texture2D softTex;
    /// <summary>
    /// Keyed by the packed colour-and-glow value computed in Mat; a destroyed entry is rebuilt
    /// rather than removed.
    /// </summary>
    static readonly Dictionary<int, Material> mats = new Dictionary<int, Material>();
    /// <summary>
    /// Every glow material made by Mat plus the baked glow material, so SetNight can rescale
    /// emission on all of them in one pass.
    /// </summary>
    static readonly List<Material> glowMats = new List<Material>();
    /// <summary>
    /// Scratch list filled by Smoke during one CreateBuilding call and copied onto the building
    /// afterwards.
    /// </summary>
    static readonly List<ParticleSystem> smokeTmp = new List<ParticleSystem>();
    /// <summary>
    /// Parent transform for Cube, Cyl, Sph, Smoke, Beam and StyledHouse. CreateBuilding sets it
    /// before building a shape, and every helper that uses it assumes that has happened.
    /// </summary>
    static Transform cur;
    /// <summary>
    /// Last night level accepted by SetNight; used as the emission scale when a new glow material
    /// is created.
    /// </summary>
    static float night;
    /// <summary>The colour and glow of each cached material, so baking can read all of
    /// them from ONE palette texture and weld geometry that never moves into one mesh
    /// per bucket, normal and glowing.</summary>
    struct MatInfo { public Color color; public bool glow; public int key; }
    /// <summary>
    /// Bake welds a renderer only if its material is a key here, which limits baking to materials
    /// made through Mat.
    /// </summary>
    static readonly Dictionary<Material, MatInfo> matInfo = new Dictionary<Material, MatInfo>();
    /// <summary>
    /// Maps a colour key with its glow bit dropped to a cell index in the palette texture.
    /// </summary>
    static readonly Dictionary<int, int> paletteIndex = new Dictionary<int, int>();
    /// <summary>
    /// 64 by 64 gives 4096 cells; PaletteUV wraps indices modulo that count.
    /// </summary>
    const int PaletteSize = 64;
    static Texture2D palette;
    /// <summary>
    /// Scratch buffers reused by every Bake call: the b lists collect normal geometry and the g
    /// lists glowing geometry, as vertices, normals, UVs and triangle indices.
    /// </summary>
    static readonly List<Vector3> bv = new List<Vector3>(), bn = new List<Vector3>();
    static readonly List<Vector3> gv = new List<Vector3>(), gn = new List<Vector3>();
    static readonly List<Vector2> buv = new List<Vector2>(), guv = new List<Vector2>();
    static readonly List<int> bt = new List<int>(), gt = new List<int>();
    /// <summary>
    /// Scratch list for GetComponentsInChildren so Bake does not allocate a new array per call.
    /// </summary>
    static readonly List<MeshFilter> filters = new List<MeshFilter>();
    /// <summary>
    /// White materials textured with the palette, so each baked vertex takes its colour from the
    /// cell its UV points at.
    /// </summary>
    static Material bakedMat, bakedGlowMat;
    /// <summary>
    /// Set when PaletteUV writes a new pixel; Bake uploads the texture once and clears it.
    /// </summary>
    static bool paletteDirty;

    /// <summary>The camera's focus point, so distant buildings can cull their smoke.</summary>
    public static Vector3 camFocus;
    /// <summary>The camera's distance; zoomed far out, smoke is hidden entirely.</summary>
    public static float camDistance = 100f;

    /// <summary>
    /// Tries the URP Lit, URP Simple Lit, Standard and Sprites/Default shaders in that order and
    /// caches the first one found. If none exist it returns null and repeats the lookups on the
    /// next call.
    /// </summary>
    public static Shader LitShader
    {
        get
        {
            if (lit != null) return lit;
            lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null) lit = Shader.Find("Universal Render Pipeline/Simple Lit");
            if (lit == null) lit = Shader.Find("Standard");
            if (lit == null) lit = Shader.Find("Sprites/Default");
            return lit;
        }
    }

    /// <summary>
    /// Always creates a new, uncached material; Mat and EnsurePalette are the callers that add
    /// caching or registration.
    /// </summary>
    public static Material NewMat(Color c, float smooth = 0.1f)
    {
        var m = new Material(LitShader);
        SetColor(m, c);
        // Both smoothness names are set because URP and the built-in Standard shader use different
        // property names; an absent property is skipped.
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        return m;
    }

    /// <summary>Built-in pipelines and URP name colour differently; set both.</summary>
    public static void SetColor(Material m, Color c)
    {
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
    }

    /// <summary>
    /// Quantises each channel to 5 bits (0 to 31) and packs them as r&lt;&lt;11 | g&lt;&lt;6 |
    /// b&lt;&lt;1 | glow. Wood (.5, .33, .18) gives 15, 10 and 5, so the key is 30720 + 640 + 10 =
    /// 31370, or 31371 when glowing. Colours within one step of each other share a material, the
    /// first colour requested wins, and alpha is ignored.
    /// </summary>
    public static Material Mat(Color c, bool glow = false)
    {
        int key = ((int)(Mathf.Clamp01(c.r) * 31) << 11) | ((int)(Mathf.Clamp01(c.g) * 31) << 6)
                | ((int)(Mathf.Clamp01(c.b) * 31) << 1) | (glow ? 1 : 0);
        // The null test uses Unity's overloaded equality, so a cached material that has since been
        // destroyed fails it and is recreated under the same key.
        if (mats.TryGetValue(key, out var m) && m != null) return m;
        m = NewMat(c, glow ? 0.35f : 0.1f);
        if (glow)
        {
            m.EnableKeyword("_EMISSION");
            // Warm window light scaled by night times 0.45; at night 1 the emission is (0.45,
            // 0.36, 0.2025).
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.45f) * (night * 0.45f));
            glowMats.Add(m);
        }
        mats[key] = m;
        // Shifting out the glow bit lets the normal and glowing variants of a colour share one
        // palette cell: 31371 >> 1 = 15685. The stored colour is the unquantised first request.
        matInfo[m] = new MatInfo { color = c, glow = glow, key = key >> 1 };
        return m;
    }

    /// <summary>One 64x64 palette texture shared by both baked materials; each colour
    /// gets its own cell.</summary>
    static void EnsurePalette()
    {
        // Built once per Reset; both baked materials are made here together with the texture.
        if (palette != null) return;
        palette = new Texture2D(PaletteSize, PaletteSize, TextureFormat.RGBA32, false);
        // Point filtering stops a UV at a cell centre from blending with neighbouring cells, and
        // clamping keeps edge cells from wrapping.
        palette.filterMode = FilterMode.Point;
        palette.wrapMode = TextureWrapMode.Clamp;
        // The base colour stays white so the palette texel alone sets the final colour;
        // mainTexture covers the built-in shaders and _BaseMap covers URP.
        bakedMat = NewMat(Color.white); bakedMat.mainTexture = palette;
        if (bakedMat.HasProperty("_BaseMap")) bakedMat.SetTexture("_BaseMap", palette);
        bakedGlowMat = NewMat(Color.white, 0.35f); bakedGlowMat.mainTexture = palette;
        if (bakedGlowMat.HasProperty("_BaseMap")) bakedGlowMat.SetTexture("_BaseMap", palette);
        // The emission keyword must be enabled for the _EmissionColor value to take effect.
        bakedGlowMat.EnableKeyword("_EMISSION");
        if (bakedGlowMat.HasProperty("_EmissionColor")) bakedGlowMat.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.45f) * (night * 0.45f));
        // Registered in glowMats so SetNight dims and brightens baked windows along with unbaked
        // ones.
        glowMats.Add(bakedGlowMat);
    }

    /// <summary>
    /// Returns the UV of the centre of this colour's palette cell, assigning a new cell the first
    /// time a key is seen.
    /// </summary>
    static Vector2 PaletteUV(MatInfo info)
    {
        if (!paletteIndex.TryGetValue(info.key, out int i))
        {
            // A new key takes the next free index, wrapped into 0..4095.
            i = paletteIndex.Count % (PaletteSize * PaletteSize);
            paletteIndex[info.key] = i;
            // The cell is stored row-major: index 70 lands on pixel (6, 1). SetPixel changes only
            // the CPU copy until Apply runs.
            palette.SetPixel(i % PaletteSize, i / PaletteSize, info.color);
            paletteDirty = true;
        }
        // Samples the centre of the cell: index 70 gives ((6 + .5) / 64, (1 + .5) / 64), about
        // (0.1016, 0.0234).
        return new Vector2((i % PaletteSize + .5f) / PaletteSize, (i / PaletteSize + .5f) / PaletteSize);
    }

    /// <summary>
    /// Builds one mesh from a pair of scratch buffers and hangs it on a new child of root. The glow
    /// flag decides which holder field receives the mesh.
    /// </summary>
    static void AddBaked(Transform root, string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv,
                         List<int> t, Material mat, BakedMeshes holder, bool glow)
    {
        // A root with no pieces of this kind gets no child object, and the matching holder field
        // is left as it was.
        if (v.Count == 0) return;
        var mesh = new Mesh { name = name };
        // The default 16-bit index format addresses at most 65535 vertices, so larger welds switch
        // to 32-bit indices.
        if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        // The bounds must cover the welded vertices, or the whole district would be culled as if
        // it were a single small piece.
        mesh.RecalculateBounds();
        // Vertices are already in root's local space, so the child keeps an identity local
        // transform under root.
        var go = new GameObject(name); go.transform.SetParent(root, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        if (glow) holder.glow = mesh; else holder.normal = mesh;
    }

    /// <summary>Welds every renderer under a root that no longer moves into one mesh
    /// per material — the originals are destroyed, so nothing can animate or select
    /// them afterwards.</summary>
    public static void Bake(Transform root)
    {
        EnsurePalette();
        bv.Clear(); bn.Clear(); buv.Clear(); bt.Clear();
        gv.Clear(); gn.Clear(); guv.Clear(); gt.Clear();
        filters.Clear();
        // Only active filters are gathered, so pieces that were hidden and destroyed by an earlier
        // Bake in the same frame are not collected again.
        root.GetComponentsInChildren(false, filters);
        // Composed with each piece's local-to-world matrix, this maps that piece's vertices into
        // root's local space, where the baked child lives.
        var toRoot = root.worldToLocalMatrix;
        int baked = 0;
        foreach (var f in filters)
        {
            var r = f.GetComponent<MeshRenderer>();
            // Earlier Baked children use bakedMat, which is not in matInfo, so a second Bake on
            // the same root skips them. Smoke has no MeshFilter, so it is never gathered.
            if (r == null || f.sharedMesh == null || r.sharedMaterial == null) continue;
            if (!matInfo.TryGetValue(r.sharedMaterial, out var info)) continue;
            var m = toRoot * f.transform.localToWorldMatrix;
            // Normals go through the inverse transpose so they stay perpendicular under
            // non-uniform scale, such as a floor slab scaled (1.8, .04, 1.8).
            var nm = m.inverse.transpose;
            var src = f.sharedMesh;
            var srcV = src.vertices; var srcN = src.normals; var srcT = src.triangles;
            var v = info.glow ? gv : bv;
            var nr = info.glow ? gn : bn;
            var uv = info.glow ? guv : buv;
            var tr = info.glow ? gt : bt;
            // Source triangle indices count from zero within each mesh. After a 24-vertex cube,
            // the next piece has baseVert 24, so its index 0 becomes 24.
            int baseVert = v.Count;
            var cell = PaletteUV(info);
            // A negative determinant means the transform mirrors geometry, which would reverse the
            // winding of every triangle.
            bool flip = m.determinant < 0f;
            for (int i = 0; i < srcV.Length; i++)
            {
                v.Add(m.MultiplyPoint3x4(srcV[i]));
                // Normalised again because the matrix can scale normals.
                nr.Add(nm.MultiplyVector(srcN[i]).normalized);
                // Every vertex of a piece gets the same cell UV, so the whole piece samples one
                // flat colour.
                uv.Add(cell);
            }
            // Steps through a plain triangle list three indices at a time.
            for (int i = 0; i < srcT.Length; i += 3)
            {
                tr.Add(baseVert + srcT[i]);
                // a mirrored transform turns every triangle inside out
                tr.Add(baseVert + (flip ? srcT[i + 2] : srcT[i + 1]));
                tr.Add(baseVert + (flip ? srcT[i + 1] : srcT[i + 2]));
            }
            // Destroy takes effect at the end of the frame. Deactivating first hides the original
            // at once, so it is not drawn on top of the baked copy this frame.
            f.gameObject.SetActive(false);
            Object.Destroy(f.gameObject);
            baked++;
        }
        // When nothing was welded, the holder and any existing baked children are left untouched.
        if (baked == 0) return;
        // A single Apply uploads all pixels written during this bake, instead of uploading once
        // per new colour.
        if (paletteDirty) { palette.Apply(); paletteDirty = false; }
        var holder = root.gameObject.GetComponent<BakedMeshes>();
        if (holder == null) holder = root.gameObject.AddComponent<BakedMeshes>();
        // An existing holder is reused. Free runs before AddBaked stores the new meshes in its
        // normal and glow fields.
        holder.Free();
        AddBaked(root, "Baked", bv, bn, buv, bt, bakedMat, holder, false);
        AddBaked(root, "BakedGlow", gv, gn, guv, gt, bakedGlowMat, holder, true);
    }

    /// <summary>Lit windows, at night.</summary>
    public static void SetNight(float f)
    {
        // Changes smaller than 0.02 are ignored, so a slowly moving night value does not rewrite
        // every material each frame: from .50, a request for .51 returns early and a request for
        // .53 applies.
        if (Mathf.Abs(f - night) < 0.02f) return;
        night = f;
        var e = new Color(1f, 0.8f, 0.45f) * (f * 0.45f);
        // Destroyed materials fail the null test and are skipped, but they stay in the list.
        foreach (var m in glowMats) if (m != null && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", e);
    }

    /// <summary>
    /// A 32 by 32 white sprite whose alpha falls off radially; built once and cached.
    /// </summary>
    public static Texture2D SoftTexture
    {
        get
        {
            if (softTex != null) return softTex;
            softTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Distance from the texture centre (15.5, 15.5), scaled so 1 means 16 pixels
                    // away.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring the falloff softens the edge. Pixel (15, 15) is .044 away, so its
                    // alpha is .956 squared, about .91; corner (0, 0) is about 1.37 away and
                    // clamps to zero.
                    softTex.SetPixel(x, y, new Color(1, 1, 1, a * a));
                }
            // Uploads the pixels; until then the texture would render with its initial contents.
            softTex.Apply();
            return softTex;
        }
    }

    /// <summary>A soft white blob, tinted at spawn.</summary>
    public static Material ParticleMat
    {
        get
        {
            if (particleMat != null) return particleMat;
            // Sprites/Default is tried first, then the URP unlit particle shader, then whatever
            // LitShader found. The result is shared by every smoke system.
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null) sh = LitShader;
            particleMat = new Material(sh);
            particleMat.mainTexture = SoftTexture;
            return particleMat;
        }
    }

    public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Color c, bool glow = false)
    {
        // CreatePrimitive adds a collider, which these visuals do not use.
        var o = GameObject.CreatePrimitive(type);
        var col = o.GetComponent<Collider>();
        // The collider is disabled at once because Destroy only takes effect at the end of the
        // frame.
        if (col != null) { col.enabled = false; Object.Destroy(col); }
        // worldPositionStays false makes pos and scale local to parent, which is what every shape
        // offset assumes.
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = scale;
        // Routing the material through Mat registers it in matInfo, which is what lets Bake weld
        // the primitive later.
        o.GetComponent<Renderer>().sharedMaterial = Mat(c, glow);
        return o;
    }

    /// <summary>A box, pivoted at `y` so a level's visual sits on its build line.</summary>
    static GameObject Cube(float x, float z, float sx, float sy, float sz, Color c, float y = 0f, bool glow = false)
        => Prim(PrimitiveType.Cube, cur, new Vector3(x, y + sy / 2, z), new Vector3(sx, sy, sz), c, glow);

    /// <summary>
    /// Unity's cylinder primitive is 2 units tall with diameter 1, so a y scale of h/2 gives height
    /// h and d is the diameter. y is the base: Cyl(.6, .65, .16, 1.3) centres at height .65 with
    /// scale (.16, .65, .16).
    /// </summary>
    static GameObject Cyl(float x, float z, float d, float h, Color c, float y = 0f)
        => Prim(PrimitiveType.Cylinder, cur, new Vector3(x, y + h / 2, z), new Vector3(d, h / 2, d), c);

    /// <summary>
    /// Unlike Cube and Cyl, y here is the sphere's centre, so a canopy at y .3 with diameter .3
    /// sits from .15 to .45.
    /// </summary>
    static GameObject Sph(float x, float z, float d, Color c, float y)
        => Prim(PrimitiveType.Sphere, cur, new Vector3(x, y, z), new Vector3(d, d, d), c);

    /// <summary>
    /// Adds a chimney plume under cur at a local point, dark or pale, and records it in smokeTmp.
    /// Having no MeshFilter, it survives Bake.
    /// </summary>
    static void Smoke(float x, float y, float z, bool dark = true)
    {
        var o = new GameObject("Smoke");
        o.transform.SetParent(cur, false);
        o.transform.localPosition = new Vector3(x, y, z);
        // The cone shape emits along its local +Z; tilting it -90 degrees on X points it straight
        // up.
        o.transform.localRotation = Quaternion.Euler(-90f, 0, 0);
        var ps = o.AddComponent<ParticleSystem>();
        var m = ps.main;
        // Over a 4 s life at 0.7 units per second, each puff rises about 2.8 units.
        m.startLifetime = 4f; m.startSpeed = 0.7f;
        m.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        m.startColor = dark ? new Color(0.3f, 0.3f, 0.3f, 0.6f) : new Color(0.95f, 0.95f, 0.95f, 0.6f);
        // At 3 particles per second and a 4 s life, about 12 are alive at once, well under the cap
        // of 30.
        m.maxParticles = 30;
        // World simulation leaves emitted puffs where they were released, so they do not follow
        // later changes to the building's transform.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission; em.rateOverTime = 3f;
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 8f; sh.radius = 0.05f;
        // Fades in and out over its life, spreading as it rises
        var col = ps.colorOverLifetime;
        // The gradient's alpha multiplies the start colour's alpha: puffs start invisible, reach
        // full opacity at 15% of their life, then fade back to zero.
        col.enabled = true;
        col.color = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) },
        };
        var so = ps.sizeOverLifetime;
        so.enabled = true;
        // Each puff grows from 0.6 to 2 times its start size over its life.
        so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2f));
        var rend = o.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = ParticleMat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // CreateBuilding copies this list onto the building, which SyncBuilding uses to switch
        // smoke on and off.
        smokeTmp.Add(ps);
    }

    /// <summary>
    /// A glowing wall box 0.7 s tall, capped by a roof slab 10% wider that starts at the wall top.
    /// </summary>
    static void House(float x, float z, float s, Color wall, Color roof)
    {
        Cube(x, z, s, s * 0.7f, s, wall, 0, true);
        Cube(x, z, s * 1.1f, s * 0.2f, s * 1.1f, roof, s * 0.7f);
    }

    /// <summary>
    /// Creates the building's root at its tile centre and picks its yaw. It then builds the shape
    /// under `cur`, adds the owner's flag, bakes the result and applies construction and smoke
    /// state.
    /// </summary>
    public static void CreateBuilding(Building b, MapData map, Transform root)
    {
        var go = new GameObject(b.Name);
        go.transform.SetParent(root, false);
        var pos = map.Center(b.x, b.y);
        go.transform.position = pos;
        // Floor of the hash times four, times 90, gives a yaw that is a multiple of 90 degrees
        // computed from the tile coordinates.
        float yaw = Mathf.Floor(MapGenerator.Hash(b.x, b.y, 7) * 4f) * 90f;

        // Coastal buildings face the sea
        if (b.def.place == Place.Coast)
        {
            // Neighbours are checked in the order +y, +x, -y, and the first water tile wins. If
            // none of those three is water, including when only -x is water or no neighbour is,
            // yaw falls to 270.
            if (map.In(b.x, b.y + 1) && map.IsWater(b.x, b.y + 1)) yaw = 0;
            else if (map.In(b.x + 1, b.y) && map.IsWater(b.x + 1, b.y)) yaw = 90;
            else if (map.In(b.x, b.y - 1) && map.IsWater(b.x, b.y - 1)) yaw = 180;
            else yaw = 270;
        }
        go.transform.rotation = Quaternion.Euler(0, yaw, 0);

        // Must be set before any shape helper runs, since all of them parent to it.
        cur = go.transform;
        // Cleared so the building only collects the smoke made during this call.
        smokeTmp.Clear();

        // House ids go to HouseLevel and leisure buildings to LeisureShape. Other ids get a
        // hand-made shape plus Annex extras, or the category look from Generic when BuildShape
        // returns false. An unowned building uses era 0 and a white flag.
        if (b.def.id == "house") HouseLevel(b.level, CountryStyles.Get(b.owner), b.owner != null ? b.owner.era : 0);
        else if (b.def.leisure != null) LeisureShape(b);
        else if (!BuildShape(b.def.id, b.owner != null ? b.owner.color : Color.white)) Generic(b.def, b.level);
        else Annex(b.level);

        // The owner's flag marks control.
        Cube(0.8f, 0.8f, 0.04f, 0.9f, 0.04f, Dark);
        // The flag cloth hangs from .68 to .88 on the pole, which is .9 tall at the corner (.8,
        // .8), in the owner's colour.
        Cube(0.8f, 0.68f, 0.03f, 0.2f, 0.26f, b.owner != null ? b.owner.color : Color.white, 0.68f);

        // Only industry makes smoke.
        b.smoke = smokeTmp.ToArray();
        // Stored before Bake so the building keeps a handle to its root after the pieces under it
        // are welded.
        b.visual = go;
        // Welds the shape and flag into the building's baked meshes; the smoke objects stay
        // separate and live.
        Bake(go.transform);

        // Applied at once so a new building appears part-built and with the right smoke state on
        // its first frame.
        SyncBuilding(b);
    }

    /// <summary>A building under construction stands part-built; its smoke runs only while
    /// it works, and only when the camera is near enough to see it.</summary>
    public static void SyncBuilding(Building b)
    {
        if (b.visual == null) return;
        // Scale grows from .15 to .9 while building and jumps to 1 when done; Max(1, ...) avoids
        // dividing by a zero build time. At progress 3 of 6 months, t is .5 and the scale is .15 +
        // .75 × .5 = .525.
        float s = b.built ? 1f : Mathf.Lerp(0.15f, 0.9f, Mathf.Clamp01(b.progress / Mathf.Max(1, b.def.buildMonths)));
        // Only y is scaled, so shapes whose base sits at the root's origin grow upward; the .001
        // tolerance avoids rewriting the transform every call.
        if (Mathf.Abs(b.visual.transform.localScale.y - s) > 0.001f) b.visual.transform.localScale = new Vector3(1f, s, 1f);
        if (b.smoke == null || b.smoke.Length == 0) return;
        // Smoke runs only while working at over 5% efficiency and with damage below 70%.
        bool on = b.Working && b.efficiency > 0.05f && b.damage < 0.7f;
        // Range widens with zoom: at a camera distance of 100 it is 170, so a building 150 away is
        // near and one 200 away is not.
        float range = 70f + camDistance;
        // Beyond a camera distance of 260 no smoke is near, whatever the position.
        bool near = camDistance < 260f && (b.visual.transform.position - camFocus).sqrMagnitude < range * range;
        foreach (var ps in b.smoke)
        {
            if (ps == null) continue;
            // Far plumes are deactivated outright; activeSelf is compared first so the call only
            // happens on a change.
            if (ps.gameObject.activeSelf != near) ps.gameObject.SetActive(near);
            // Emission is only toggled while near, so a far plume keeps whatever emission state it
            // had when it was hidden.
            if (!near) continue;
            var em = ps.emission;
            if (em.enabled != on) em.enabled = on;
        }
    }

    /// <summary>
    /// Lets StyleRoof and Landmark emit pieces without knowing their parent or origin. center is
    /// the piece's centre, not its base, and each caller's lambda adds its own origin.
    /// </summary>
    delegate GameObject Put(PrimitiveType type, Vector3 center, Vector3 scale, Color c);

    /// <summary>
    /// Draws one glowing block of height h, then thin darker bands at each floor line between the
    /// floors.
    /// </summary>
    static void Floors(float x, float z, float sx, float h, float sz, int floors, Color wall, float y = 0f)
    {
        Cube(x, z, sx, h, sz, wall, y, true);
        // Bands are capped at 14 floors, so a 16-floor call draws 13 bands. With 3 floors and h
        // .9, bands sit at .3 and .6.
        int f = Mathf.Min(floors, 14);
        // Bands are .02 wider than the walls so they sit just outside them, 35% darker than the
        // wall colour.
        for (int i = 1; i < f; i++) Cube(x, z, sx + .02f, .02f, sz + .02f, Color.Lerp(wall, Color.black, .35f), y + h * i / f);
    }

    /// <summary>
    /// The wall index wraps modulo the style's wall count. The roof is placed relative to the
    /// house's footprint centre at ground level under cur.
    /// </summary>
    static void StyledHouse(float x, float z, float sx, float h, float sz, CountryStyles.Style st, int wall, int era)
    {
        Cube(x, z, sx, h, sz, st.walls[wall % st.walls.Length], 0, true);
        // No Random is passed, so StyleRoof uses .5 and single houses never get the FlatDome dome
        // (r < .35) or the Onion cupola (r < .2).
        StyleRoof((pt, cn, sc, cl) => Prim(pt, cur, new Vector3(x, 0, z) + cn, sc, cl), sx, sz, h, st, era, null);
    }

    /// <summary>
    /// From era 3 on, the roof colour is blended 30% toward a neutral grey.
    /// </summary>
    static Color RoofColor(CountryStyles.Style st, int era) => era < 3 ? st.roof : Color.Lerp(st.roof, new Color(.45f, .45f, .48f), .3f);

    /// <summary>Each culture's roof, rather than the same sloped cube on every country.</summary>
    static void StyleRoof(Put put, float sx, float sz, float h, CountryStyles.Style st, int era, System.Random rnd)
    {
        var roof = RoofColor(st, era);
        // With no Random supplied, the fixed value .5 makes the optional pieces below
        // deterministic and absent.
        float r = rnd != null ? (float)rnd.NextDouble() : .5f;
        switch (st.roofType)
        {
            case CountryStyles.Roof.Gable:
                // Each piece's centre is half its thickness above h, so a .12-thick slab centred
                // at h + .06 rests on the wall top.
                put(PrimitiveType.Cube, new Vector3(0, h + .06f, 0), new Vector3(sx + .1f, .12f, sz + .1f), roof);
                put(PrimitiveType.Cube, new Vector3(0, h + .18f, 0), new Vector3(sx * .55f, .12f, sz + .1f), roof);
                break;
            case CountryStyles.Roof.Pagoda:
                put(PrimitiveType.Cube, new Vector3(0, h + .03f, 0), new Vector3(sx + .3f, .05f, sz + .3f), roof);
                // The Pagoda tier reads st.walls[0], so the style needs at least one wall colour.
                put(PrimitiveType.Cube, new Vector3(0, h + .14f, 0), new Vector3(sx * .55f, .18f, sz * .55f), st.walls[0]);
                put(PrimitiveType.Cube, new Vector3(0, h + .26f, 0), new Vector3(sx * .85f, .05f, sz * .85f), roof);
                break;
            case CountryStyles.Roof.FlatDome:
                put(PrimitiveType.Cube, new Vector3(0, h + .03f, 0), new Vector3(sx + .04f, .06f, sz + .04f), st.accent);
                // With a per-city Random this adds a dome to roughly 35% of flat-roofed blocks.
                if (r < .35f) put(PrimitiveType.Sphere, new Vector3(0, h + .05f, 0), Vector3.one * Mathf.Min(sx, sz) * .6f, roof);
                break;
            case CountryStyles.Roof.Onion:
                put(PrimitiveType.Cube, new Vector3(0, h + .06f, 0), new Vector3(sx + .08f, .12f, sz + .08f), roof);
                put(PrimitiveType.Cube, new Vector3(0, h + .17f, 0), new Vector3(sx * .5f, .10f, sz + .08f), roof);
                if (r < .2f)
                {
                    // This reads st.walls[1], so a style that can reach this branch needs at least
                    // two wall colours.
                    put(PrimitiveType.Cylinder, new Vector3(0, h + .3f, 0), new Vector3(.12f, .08f, .12f), st.walls[1]);
                    put(PrimitiveType.Sphere, new Vector3(0, h + .45f, 0), new Vector3(.18f, .22f, .18f), st.accent);
                }
                break;
            case CountryStyles.Roof.Chinese:
                put(PrimitiveType.Cube, new Vector3(0, h + .04f, 0), new Vector3(sx + .32f, .07f, sz + .32f), roof);
                // Four small tips at the eave corners, at ±(sx/2 + .15) on both axes, with c % 2
                // choosing the x side and c < 2 the z side.
                for (int c = 0; c < 4; c++)
                    put(PrimitiveType.Cube, new Vector3((c % 2 == 0 ? -1 : 1) * (sx / 2 + .15f), h + .1f, (c < 2 ? -1 : 1) * (sz / 2 + .15f)), new Vector3(.07f, .08f, .07f), roof);
                put(PrimitiveType.Cube, new Vector3(0, h + .13f, 0), new Vector3(sx * .7f, .08f, .08f), st.accent);
                break;
            default:
                // Three tiers that narrow in depth (full, .55, .2) stand in for a sloped roof.
                put(PrimitiveType.Cube, new Vector3(0, h + .08f, 0), new Vector3(sx + .06f, .16f, sz + .06f), roof);
                put(PrimitiveType.Cube, new Vector3(0, h + .26f, 0), new Vector3(sx + .06f, .20f, sz * .55f), roof);
                put(PrimitiveType.Cube, new Vector3(0, h + .42f, 0), new Vector3(sx + .06f, .12f, sz * .2f), roof);
                break;
        }
    }

    /// <summary>A monument in the owner's own architecture, grown with the city's level.</summary>
    static void Landmark(Put put, CountryStyles.Style st, int lvl, int era)
    {
        // The monument grows with level up to 6: level 2 gives k = 1.14, level 6 or higher gives
        // 1.62. Every offset and size below scales by k.
        float k = .9f + .12f * Mathf.Min(lvl, 6);
        // Era is capped at 2 here, so the landmark's roof never takes the late-era grey.
        var roof = RoofColor(st, Mathf.Min(era, 2));
        switch (st.roofType)
        {
            case CountryStyles.Roof.Gable:
                put(PrimitiveType.Cube, new Vector3(0, .35f * k, .1f), new Vector3(.5f * k, .7f * k, .95f * k), st.accent);
                put(PrimitiveType.Cube, new Vector3(0, .75f * k, .1f), new Vector3(.56f * k, .12f * k, 1f * k), roof);
                // A tall tower behind the hall, topped by three tiers each .07k narrower.
                put(PrimitiveType.Cube, new Vector3(0, .8f * k, -.4f * k), new Vector3(.3f * k, 1.6f * k, .3f * k), st.accent);
                for (int i = 0; i < 3; i++)
                    put(PrimitiveType.Cube, new Vector3(0, (1.7f + .28f * i) * k, -.4f * k), new Vector3((.22f - .07f * i) * k, .28f * k, (.22f - .07f * i) * k), roof);
                break;
            case CountryStyles.Roof.Pagoda:
                for (int i = 0; i < 5; i++)
                {
                    // Five storeys, each .34k higher, .06k narrower, with an eave .11k narrower
                    // than the one below.
                    float yy = i * .34f * k, sc = (.5f - .06f * i) * k, cap = (.95f - .11f * i) * k;
                    put(PrimitiveType.Cube, new Vector3(0, yy + .14f * k, 0), new Vector3(sc, .28f * k, sc), st.accent);
                    put(PrimitiveType.Cube, new Vector3(0, yy + .30f * k, 0), new Vector3(cap, .05f * k, cap), roof);
                }
                put(PrimitiveType.Cylinder, new Vector3(0, 1.95f * k, 0), new Vector3(.05f * k, .25f * k, .05f * k), new Color(.85f, .7f, .3f));
                break;
            case CountryStyles.Roof.FlatDome:
                put(PrimitiveType.Cube, new Vector3(0, .25f * k, 0), new Vector3(.9f * k, .5f * k, .9f * k), st.accent);
                put(PrimitiveType.Cylinder, new Vector3(0, .58f * k, 0), new Vector3(.55f * k, .08f * k, .55f * k), st.accent);
                put(PrimitiveType.Sphere, new Vector3(0, .68f * k, 0), new Vector3(.62f * k, .7f * k, .62f * k), roof);
                // Two slender towers with ball tops flank the dome, set back at z = -.45k.
                for (int i = 0; i < 2; i++)
                {
                    float x = (i == 0 ? -.55f : .55f) * k;
                    put(PrimitiveType.Cylinder, new Vector3(x, .85f * k, -.45f * k), new Vector3(.12f * k, .85f * k, .12f * k), st.accent);
                    put(PrimitiveType.Sphere, new Vector3(x, 1.75f * k, -.45f * k), Vector3.one * .16f * k, roof);
                }
                break;
            case CountryStyles.Roof.Onion:
                put(PrimitiveType.Cube, new Vector3(0, .42f * k, 0), new Vector3(.65f * k, .84f * k, .65f * k), new Color(.95f, .94f, .9f));
                put(PrimitiveType.Cylinder, new Vector3(0, 1f * k, 0), new Vector3(.26f * k, .18f * k, .26f * k), new Color(.95f, .94f, .9f));
                put(PrimitiveType.Sphere, new Vector3(0, 1.32f * k, 0), new Vector3(.4f * k, .46f * k, .4f * k), st.accent);
                put(PrimitiveType.Cylinder, new Vector3(0, 1.62f * k, 0), new Vector3(.03f * k, .12f * k, .03f * k), st.accent);
                // Four small domes on the corner drums at ±.27k around the central dome.
                for (int i = 0; i < 4; i++)
                {
                    float a = (i % 2 == 0 ? -.27f : .27f) * k, cz = (i < 2 ? -.27f : .27f) * k;
                    put(PrimitiveType.Cylinder, new Vector3(a, .92f * k, cz), new Vector3(.12f * k, .08f * k, .12f * k), new Color(.95f, .94f, .9f));
                    put(PrimitiveType.Sphere, new Vector3(a, 1.08f * k, cz), new Vector3(.18f * k, .22f * k, .18f * k), roof);
                }
                break;
            case CountryStyles.Roof.Chinese:
                put(PrimitiveType.Cube, new Vector3(0, .08f * k, 0), new Vector3(1.1f * k, .16f * k, 1f * k), new Color(.7f, .7f, .68f));
                put(PrimitiveType.Cube, new Vector3(0, .42f * k, 0), new Vector3(.75f * k, .52f * k, .55f * k), st.accent);
                put(PrimitiveType.Cube, new Vector3(0, .72f * k, 0), new Vector3(1.15f * k, .07f * k, .95f * k), roof);
                put(PrimitiveType.Cube, new Vector3(0, .86f * k, 0), new Vector3(.5f * k, .22f * k, .38f * k), st.accent);
                put(PrimitiveType.Cube, new Vector3(0, 1f * k, 0), new Vector3(.85f * k, .06f * k, .65f * k), roof);
                // Four corner tips level with the lower eave, at ±.58k by ±.48k.
                for (int c = 0; c < 4; c++)
                    put(PrimitiveType.Cube, new Vector3((c % 2 == 0 ? -.58f : .58f) * k, .8f * k, (c < 2 ? -.48f : .48f) * k), Vector3.one * .08f * k, roof);
                break;
            default:
                // A dark base with three stacked tiers, each .2k narrower, and a spire on top.
                put(PrimitiveType.Cube, new Vector3(0, .25f * k, 0), new Vector3(.6f * k, .5f * k, .6f * k), new Color(.4f, .26f, .16f));
                for (int i = 0; i < 3; i++)
                    put(PrimitiveType.Cube, new Vector3(0, (.6f + .36f * i) * k, 0), new Vector3((.8f - .2f * i) * k, .3f * k, (.8f - .2f * i) * k), roof);
                put(PrimitiveType.Cylinder, new Vector3(0, 1.9f * k, 0), new Vector3(.06f * k, .3f * k, .06f * k), roof);
                break;
        }
    }

    /// <summary>
    /// Wall colours per era, indexed by RebuildCity with the owner's era clamped to 0..5.
    /// </summary>
    static readonly Color[][] EraWalls = {
        new[] { new Color(.85f, .80f, .70f), new Color(.70f, .55f, .40f), new Color(.78f, .70f, .55f) }, // age of sail
        new[] { new Color(.65f, .35f, .28f), new Color(.80f, .75f, .65f), new Color(.55f, .40f, .32f) }, // industry
        new[] { new Color(.75f, .72f, .68f), new Color(.60f, .40f, .33f), new Color(.68f, .66f, .60f) }, // modern
        new[] { new Color(.72f, .72f, .74f), new Color(.62f, .64f, .68f), new Color(.78f, .76f, .72f) }, // digital
        new[] { new Color(.55f, .70f, .85f), new Color(.80f, .82f, .86f), new Color(.45f, .55f, .70f) }, // space
        new[] { new Color(.60f, .85f, .95f), new Color(.90f, .95f, 1f), new Color(.45f, .60f, .90f) }   // future
    };

    /// <summary>
    /// Number of blocks per city level, with the level clamped to 0..7; the top value of 25 fills
    /// every pad of the 5 by 5 grid.
    /// </summary>
    static readonly int[] CityBlocks = { 4, 6, 9, 12, 16, 20, 24, 25 };

    static readonly Color Wood = new Color(.5f, .33f, .18f), Brick = new Color(.62f, .30f, .24f);
    static readonly Color Concrete = new Color(.7f, .7f, .72f), Dark = new Color(.22f, .22f, .24f), White = new Color(.92f, .92f, .9f),
        Roof = new Color(.45f, .18f, .14f), Olive = new Color(.35f, .4f, .25f), Steel = new Color(.55f, .6f, .66f);
    static readonly Color WaterC = new Color(.25f, .62f, .92f), GrassC = new Color(.36f, .62f, .3f), SandC = new Color(.92f, .84f, .6f),
        GlassC = new Color(.55f, .75f, .9f), GoldC = new Color(.9f, .72f, .25f), RedC = new Color(.88f, .22f, .2f),
        YellowC = new Color(.98f, .8f, .2f), PinkC = new Color(.95f, .45f, .65f), SnowC = new Color(.95f, .97f, 1f);

    /// <summary>The downtown as a district rather than a cube. Block layout, landmark,
    /// and walls are fixed for a given city, so refreshing one does not reshuffle it.</summary>
    public static void RebuildCity(City city, MapData map, Transform root)
    {
        // The container is created once and reused on later rebuilds, so the city object itself
        // survives.
        if (city.visual == null)
        {
            city.visual = new GameObject("City " + city.name);
            city.visual.transform.SetParent(root, false);
        }
        var tr = city.visual.transform;
        // Children are removed from last to first because the count shrinks while iterating;
        // deactivating first hides them before the deferred destroy. Earlier baked meshes go too.
        for (int i = tr.childCount - 1; i >= 0; i--) { var o = tr.GetChild(i).gameObject; o.SetActive(false); Object.Destroy(o); }
        int era = Mathf.Clamp(city.owner.era, 0, EraWalls.Length - 1);
        var st = CountryStyles.Get(city.owner);
        int block = Mathf.Clamp(city.level, 0, CityBlocks.Length - 1);
        // Seeding from the tile coordinates gives the same draws on every rebuild at the same
        // level, so the district does not reshuffle.
        var rnd = new System.Random(city.x * 73856093 ^ city.y * 19349663);
        var pads = new List<Vector2Int>();
        for (int iy = 0; iy < 5; iy++)
            for (int ix = 0; ix < 5; ix++) pads.Add(new Vector2Int(ix, iy));
        // Pads are ordered by Manhattan distance from the centre pad (2, 2), so the first n blocks
        // fill the middle first: centre, then the 4 pads at distance 1, then 8 at distance 2.
        pads.Sort((a, b) => (Mathf.Abs(a.x - 2) + Mathf.Abs(a.y - 2)).CompareTo(Mathf.Abs(b.x - 2) + Mathf.Abs(b.y - 2)));
        // Treats a tile as 2 world units and takes the centre of the city's tile.
        var centre = new Vector3((city.x + .5f) * 2f, 0, (city.y + .5f) * 2f);
        int n = CityBlocks[block];
        for (int i = 0; i < n && i < pads.Count; i++)
        {
            var p = pads[i];
            // A little jitter, fixed per city
            float x = (p.x - 2) * 1.2f + ((float)rnd.NextDouble() - .5f) * .25f;
            // Pads are 1.2 apart with up to ±.125 of jitter; pad (3, 2) sits about 1.2 east of the
            // centre.
            float z = (p.y - 2) * 1.2f + ((float)rnd.NextDouble() - .5f) * .25f;
            var pos = centre + new Vector3(x, 0, z);
            // Pads off the map or on tiles not assigned to this city are skipped after one extra
            // draw. If the centre pad is skipped, the city gets no landmark.
            if (!map.WorldToTile(pos, out int px, out int py) || map.cityArea[map.Idx(px, py)] != city) { rnd.NextDouble(); continue; }
            // The base follows the terrain but never drops below sea level, and sinks .05 so
            // slopes show no gap under it.
            pos.y = Mathf.Max(0, map.SampleY(pos.x, pos.z)) - .05f;
            // Height grows with both era and level, and at the top levels the centre
            // blocks grow into towers
            float h = (.3f + block * .22f + era * .22f) * (.6f + (float)rnd.NextDouble() * .8f);
            // Only the five innermost pads grow into towers, and only at block 5 or more in era 3
            // or later. At block 7, era 4, a base height near 2.72 is multiplied by 1.6 + [0, 1) +
            // 1, giving roughly 7 to 9.8.
            if (Mathf.Abs(p.x - 2) + Mathf.Abs(p.y - 2) <= 1 && block >= 5 && era >= 3)
                h *= 1.6f + (float)rnd.NextDouble() + (block - 5) * .5f;
            // Footprints range from .55 to .9 on each axis.
            float sx = .55f + (float)rnd.NextDouble() * .35f, sz = .55f + (float)rnd.NextDouble() * .35f;
            // An era colour is always drawn, even when a culture wall replaces it, so later draws
            // stay aligned.
            var wall = EraWalls[era][rnd.Next(EraWalls[era].Length)];
            // Base position that the landmark and roof lambdas add their offsets to.
            var P = pos;
            // The first sorted pad is the centre one, so the landmark stands in the middle from
            // block 2 upward.
            if (i == 0 && block >= 2)
            {
                // The landmark is in the owner's own architecture — a temple, a kremlin,
                // a mosque — rather than the same stepped obelisk for everyone.
                Landmark(
                    (pt, c, sc, cl) => Prim(pt, tr, P + c, sc, cl), st, block, era);
            }
            else
            {
                // Industrial and later towers are straight-sided and flat-topped, so the
                // culture roofs don't apply.
                bool tower = era >= 3 && h > 2.4f;
                // Ordinary blocks use the culture's own walls; from era 3 they are blended 35%
                // toward the era's first wall colour.
                if (!tower) { wall = st.walls[rnd.Next(st.walls.Length)]; if (era >= 3) wall = Color.Lerp(wall, EraWalls[era][0], .35f); }
                // Centred at h/2 so the block stands on pos.
                Prim(PrimitiveType.Cube, tr, pos + new Vector3(0, h / 2, 0), new Vector3(sx, h, sz), wall, true);
                // A fresh Random is passed, so optional domes and cupolas vary block by block.
                if (!tower)
                    StyleRoof((pt, cn, sc, cl) => Prim(pt, tr, P + cn, sc, cl), sx, sz, h, st, era, rnd);
            }
        }
        // Roads sit just above the ground, never below sea level.
        float y = Mathf.Max(0, map.SampleY(centre.x, centre.z)) + .03f;
        // Dirt-coloured roads before era 2, asphalt from then on.
        Color road = era >= 2 ? new Color(.25f, .25f, .27f) : new Color(.50f, .42f, .30f);
        if (block >= 1)
        {
            // Roads at offset .6 (and at -1.8 later) run between pad rows, which sit at multiples
            // of 1.2. Their 5.6 length spans the whole grid.
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x, y, centre.z + .6f), new Vector3(5.6f, .03f, .16f), road);
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + .6f, y, centre.z), new Vector3(.16f, .03f, 5.6f), road);
        }
        if (block >= 3)
        {
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x, y, centre.z - 1.8f), new Vector3(5.6f, .03f, .14f), road);
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x - 1.8f, y, centre.z), new Vector3(.14f, .03f, 5.6f), road);
            // Corner buildings at ±2.4 sit on the outer pad ring and are not checked against the
            // city area.
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x - 2.4f, y + .2f, centre.z + 2.4f), new Vector3(.7f, .4f, .45f), new Color(.85f, .75f, .45f), true);
        }
        if (block >= 4)
        {
            // A white box with a red cross on its roof, made from two crossed flat bars.
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + 2.4f, y + .3f, centre.z + 2.4f), new Vector3(.6f, .6f, .5f), White, true);
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + 2.4f, y + .68f, centre.z + 2.4f), new Vector3(.36f, .05f, .1f), new Color(.9f, .1f, .1f));
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + 2.4f, y + .68f, centre.z + 2.4f), new Vector3(.1f, .05f, .36f), new Color(.9f, .1f, .1f));
        }
        if (block >= 5)
        {
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x - 2.4f, y + .2f, centre.z - 2.5f), new Vector3(1f, .4f, .4f), new Color(.6f, .35f, .3f), true);
            // These two small boxes lie on the central roads, each aligned with its road: one
            // along z at x +.6, one along x at z +.6.
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + .6f, y + .09f, centre.z + 1.5f), new Vector3(.12f, .12f, .34f), new Color(.95f, .75f, .1f));
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x - 1.2f, y + .09f, centre.z + .6f), new Vector3(.34f, .12f, .12f), new Color(.2f, .5f, .9f));
        }
        if (block >= 6 && era >= 3)
        {
            // The top levels of a late-era city earn twin towers
            float h2 = 3.5f + (block - 6) * 2.5f + era * .4f;
            // Block 6 in era 3 gives h2 = 3.5 + 0 + 1.2 = 4.7. The second tower is 70% as tall and
            // centred at .35 × h2, so it too stands on the ground.
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + 2.3f, y + h2 / 2, centre.z - 2.3f), new Vector3(.7f, h2, .7f), new Color(.5f, .68f, .85f), true);
            Prim(PrimitiveType.Cube, tr, new Vector3(centre.x + 1.5f, y + h2 * .35f, centre.z - 2.4f), new Vector3(.6f, h2 * .7f, .6f), new Color(.75f, .8f, .86f), true);
        }
        // Everything above was made with Prim and so is registered in matInfo, which lets Bake
        // weld the whole district.
        Bake(tr);
        // Records the level, era and style this visual was built from.
        city.visualLevel = city.level;
        city.visualEra = city.owner.era;
        city.visualStyle = city.owner.style;
    }

    /// <summary>Trunk and canopy — cheaper and rounder than a glyph of overlapping boxes.</summary>
    static void Tree(float x, float z, float s = 1f)
    {
        // The trunk is .2s tall; the canopy sphere is centred at .3s, so it overlaps the trunk
        // top.
        Cyl(x, z, .06f * s, .2f * s, Wood, 0f);
        Sph(x, z, .3f * s, new Color(.20f, .50f, .22f), .3f * s);
    }

    /// <summary>Rotate the new object on X, Y or Z in one expression.</summary>
    static GameObject Rot(GameObject g, float x, float y, float z) { g.transform.localRotation = Quaternion.Euler(x, y, z); return g; }

    /// <summary>A rail or strut between two points, without computing its rotation by hand.</summary>
    static void Beam(Vector3 a, Vector3 b, float w, Color c)
    {
        // The unit cube is stretched along its z axis to the beam's length, and LookRotation aims
        // that axis from a to b in cur's local space. a and b must differ, since a zero-length
        // beam has no direction.
        var mid = (a + b) / 2;
        var p = Prim(PrimitiveType.Cube, cur, mid, new Vector3(w, w, Vector3.Distance(a, b)), c);
        p.transform.localRotation = Quaternion.LookRotation(b - a);
    }

    static void Umbrella(float x, float z, Color c)
    {
        // The canopy is a disc — a low cone would poke through the sand.
        Cyl(x, z, .03f, .3f, White, 0f);
        // A .3-tall pole with a thin disc of diameter .32 on top.
        Cyl(x, z, .32f, .03f, c, .3f);
    }

    static Color flagOrWhite(Building b) => b.owner == null ? White : b.owner.color;

    /// <summary>The leisure buildings, each grown by its level and upgrades.</summary>
    static void LeisureShape(Building b)
    {
        // Builds each leisure site from its level and upgrade flags; a case without a given
        // upgrade simply skips its piece.
        int L = b.level; var def = b.def;
        // k grows by 10% per level above 1: level 1 gives 1, level 4 gives 1.3.
        var a = def.lookColor; float k = 1 + .1f * (L - 1);
        switch (def.id)
        {
            case "citypark":
                Cube(0, 0, 1.85f, .03f, 1.85f, GrassC);
                Cube(0, 0, 1.85f, .035f, .14f, SandC); Cube(0, 0, .14f, .035f, 1.85f, SandC); // the crossing paths
                { var tx = new[] { -.6f, .6f, -.6f, .6f, -.3f, .3f, -.75f, .75f, .3f, -.3f };
                  // Trees grow in number with level, 3 + 2L capped at 10: level 1 plants 5 and
                  // level 4 fills all 10 slots.
                  var tz = new[] { -.6f, .6f, .6f, -.6f, -.75f, .75f, .2f, -.2f, -.35f, .4f };
                  for (int i = 0; i < Mathf.Min(10, 3 + L * 2); i++) Tree(tx[i], tz[i], .8f + .1f * L); }
                if (b.HasUp(0)) { Cyl(0, 0, .4f, .08f, Concrete); Cyl(0, 0, .1f, .35f, WaterC, .08f); }
                if (b.HasUp(1)) { Umbrella(.35f, -.25f, RedC); Umbrella(-.3f, .3f, YellowC); }
                if (b.HasUp(2)) Cube(.45f, -.45f, .6f, .045f, .45f, WaterC);
                if (b.HasUp(3)) { Cube(-.45f, -.45f, .35f, .15f, .06f, RedC); Cube(-.35f, -.35f, .06f, .25f, .06f, YellowC); }
                // From level 4 the glasshouse appears even without its upgrade.
                if (b.HasUp(4) || L >= 4) { Cube(-.5f, .5f, .6f, .35f, .4f, GlassC); Sph(-.5f, .5f, .4f, GlassC, .35f); }
                break;

            case "circus":
                float cr = 1f * k;
                Cyl(0, 0, cr, .45f, RedC);
                Cyl(0, 0, cr * 1.01f, .12f, White, .15f);
                Sph(0, 0, cr, L >= 3 ? new Color(.25f, .40f, .85f) : YellowC, .45f);
                // The pole rises from the top of the tent wall into the dome.
                Cyl(0, 0, .04f, .5f, Dark, .45f + cr * .4f);
                Cube(0, -cr * .5f, .3f, .35f, .25f, RedC); // the entrance
                if (b.HasUp(0)) { Cube(.7f, .7f, .4f, .2f, .3f, Wood); Sph(.7f, .7f, .15f, new Color(.6f, .6f, .62f), .3f); }
                // Four poles at quarter turns (1.57 is about π/2) on a radius of .55 cr; they
                // appear from level 2 or with upgrade 3.
                if (b.HasUp(3) || L >= 2) for (int i = 0; i < 4; i++) Cyl(Mathf.Cos(i * 1.57f) * cr * .55f, Mathf.Sin(i * 1.57f) * cr * .55f, .04f, .9f + .1f * L, White);
                if (b.HasUp(4)) Cube(-.75f, .7f, .35f, .25f, .2f, YellowC);
                break;

            case "theater":
                float tw = 1.1f * k;
                Cube(0, .1f, tw, .55f + .08f * L, .9f, new Color(.85f, .78f, .65f), 0, true);
                // 4 + L columns are spread evenly over the width minus .2. At level 1 with tw 1.1,
                // that is 5 columns .225 apart, from -.45 to .45.
                for (int i = 0; i < 4 + L; i++) Cyl(-tw / 2 + .1f + i * (tw - .2f) / (3 + L), -.42f, .08f, .5f + .08f * L, White); // the columns
                Cube(0, -.42f, tw, .1f, .18f, White, .5f + .08f * L);
                if (L >= 3 || b.HasUp(4)) Sph(0, .15f, .55f, b.HasUp(4) ? GoldC : new Color(.35f, .55f, .45f), .65f + .08f * L);
                if (b.HasUp(2)) Cube(.65f, .6f, .35f, .3f, .3f, RedC);
                break;

            case "museum":
                float mw = 1.2f + .12f * L;
                Cube(0, .1f, mw, .5f, .8f, new Color(.9f, .87f, .78f), 0, true);
                // Six columns spaced evenly over the width minus .24.
                for (int i = 0; i < 6; i++) Cyl(-mw / 2 + .12f + i * (mw - .24f) / 5, -.38f, .08f, .5f, White);
                // The portico roof is tilted 8 degrees on x.
                Rot(Cube(0, -.2f, mw, .12f, .5f, new Color(.8f, .76f, .66f), .55f), 8f, 0, 0);
                if (L >= 3) { Cube(-mw / 2 - .15f, .2f, .3f, .4f, .8f, new Color(.88f, .84f, .74f)); Cube(mw / 2 + .15f, .2f, .3f, .4f, .8f, new Color(.88f, .84f, .74f)); }
                if (b.HasUp(1)) Sph(0, .3f, .45f, GlassC, .55f);
                if (b.HasUp(2)) Cube(.7f, -.7f, .25f, .2f, .2f, YellowC);
                break;

            case "zoo":
                Cube(0, 0, 1.85f, .03f, 1.85f, GrassC);
                // Pens grow with level and the first upgrade, capped at 4 slots: level 1 without
                // the upgrade gives 2.
                int pens = Mathf.Min(4, 1 + L + (b.HasUp(0) ? 1 : 0));
                { var px = new[] { -.45f, .45f, -.45f, .45f }; var pz = new[] { -.45f, -.45f, .45f, .45f };
                  // These colours tint the animal sphere in each pen.
                  var fence = new[] { new Color(.6f, .45f, .25f), new Color(.6f, .6f, .62f), new Color(.9f, .75f, .3f), Dark };
                  for (int i = 0; i < pens; i++) { float s2 = b.HasUp(1) ? .75f : .6f;
                    // This side is shifted by half a pen after creation so it closes the far edge;
                    // the other three sides are placed directly.
                    Cube(px[i], pz[i], s2, .12f, .03f, Wood).transform.localPosition += new Vector3(0, 0, s2 / 2);
                    Cube(px[i], pz[i] - s2 / 2, s2, .12f, .03f, Wood); Cube(px[i] - s2 / 2, pz[i], .03f, .12f, s2, Wood); Cube(px[i] + s2 / 2, pz[i], .03f, .12f, s2, Wood);
                    Sph(px[i], pz[i], .14f, fence[i], .08f); Tree(px[i] + .15f, pz[i] + .15f, .5f); } }
                if (b.HasUp(2)) { Cyl(0, 0, .05f, .5f, new Color(.9f, .75f, .3f)); Sph(0, .05f, .15f, new Color(.9f, .75f, .3f), .5f); }
                if (b.HasUp(4)) { Cube(.6f, 0, .6f, .4f, .7f, GlassC); Cube(.6f, 0, .5f, .05f, .6f, WaterC, .4f); }
                break;

            case "hotel":
                // Level 2 gives 6 floors in a tower 1.19 tall.
                int floors = 2 + L * 2; float bh = .35f + .42f * L;
                Floors(-.15f, .1f, .9f, bh, .7f, floors, L >= 3 ? new Color(.75f, .8f, .88f) : new Color(.85f, .75f, .6f));
                if (b.HasUp(0)) Floors(.6f, .2f, .45f, bh * .7f, .6f, floors - 1, new Color(.8f, .8f, .82f));
                if (b.HasUp(2)) Cube(-.6f, -.65f, .5f, .25f, .35f, RedC);
                if (b.HasUp(3)) Cube(.5f, -.6f, .6f, .04f, .4f, WaterC);
                // The gold crown sits at y = bh, on top of the main tower.
                if (b.HasUp(4) || L >= 4) { Cube(-.15f, .1f, .5f, .12f, .4f, GoldC, bh); }
                break;

            case "cinema":
                float ch = 1f + .15f * L;
                Cube(0, .1f, ch, .55f + .1f * L, .9f, new Color(.3f, .3f, .4f), 0, true);
                Cube(0, -.37f, ch * .8f, .25f, .04f, b.HasUp(3) ? new Color(.3f, .6f, 1f) : YellowC, .3f, true); // the lit screen
                if (b.HasUp(2) || L >= 3) Cube(.7f, .5f, .45f, .5f, .6f, new Color(.35f, .35f, .45f));
                if (b.HasUp(1)) Cube(-.65f, -.65f, .25f, .25f, .25f, RedC);
                break;

            case "stadium":
                // The rim grows with level and is raised .12 more by the first upgrade.
                float sr = 1.3f + .15f * L, rim = .25f + .1f * L + (b.HasUp(0) ? .12f : 0);
                Cyl(0, 0, sr, rim, Concrete);
                // The pitch is a narrower cylinder .01 taller than the rim, so its top shows above
                // the stands.
                Cyl(0, 0, sr * .72f, rim + .01f, b.HasUp(3) ? new Color(.25f, .7f, .25f) : GrassC);
                Cube(0, 0, .02f, .012f, sr * .6f, White, rim + .01f); // the halfway line
                // Four floodlight masts at 45 degrees plus quarter turns, on radius .5 sr, each
                // with a glowing lamp head.
                if (b.HasUp(1)) for (int i = 0; i < 4; i++) { float an = .785f + i * 1.571f; Cyl(Mathf.Cos(an) * sr * .5f, Mathf.Sin(an) * sr * .5f, .04f, rim + .8f, Steel); Cube(Mathf.Cos(an) * sr * .5f, Mathf.Sin(an) * sr * .5f, .15f, .08f, .15f, SnowC, rim + .8f, true); }
                if (b.HasUp(2)) Cube(0, -sr * .45f, sr * .45f, .18f, .12f, GlassC, rim); // scoreboard
                if (L >= 4 || b.HasUp(4)) { Cube(0, sr * .45f, sr * .6f, .06f, .2f, flagOrWhite(b), rim + .15f); }
                break;

            case "concert":
                float dome = .9f + .15f * L;
                Cyl(0, .15f, dome * 1.3f, .05f, Concrete);
                // The sphere is centred at ground level, so only its upper half shows as a dome.
                Sph(0, .4f, dome, a, 0); // the dome
                Cube(0, -.1f, .8f, .2f, .4f, Dark); // the speakers
                if (b.HasUp(1)) { for (int i = 0; i < 3; i++) Cyl(-.4f + i * .4f, -.3f, .03f, .9f, new Color(.9f, .3f, .9f), .2f); } // lighting rigs
                if (b.HasUp(4)) { Umbrella(-.7f, -.7f, PinkC); Umbrella(.7f, -.7f, YellowC); }
                break;

            case "mall":
                float md = 1.2f + .12f * L, muh = .35f + .12f * L;
                Cube(0, .15f, md, muh, 1.1f, new Color(.85f, .85f, .88f), 0, true);
                Cube(0, -.42f, md, muh * .5f, .05f, GlassC, 0, true); // glass front
                Cube(0, -.43f, md * .9f, .08f, .04f, RedC, muh * .75f); // a row of lit signs
                if (L >= 3) Sph(0, .15f, .5f, GlassC, muh); // the atrium
                if (b.HasUp(2))
                {
                    Cube(0, -.75f, 1.6f, .02f, .3f, Dark); // a car park
                    for (int i = 0; i < 4; i++) Cube(-.5f + i * .33f, -.75f, .12f, .08f, .18f, i % 2 == 0 ? RedC : WaterC, .02f); // bays
                }
                break;

            case "funcenter":
                float fe = 1f + .15f * L;
                Cube(0, .1f, fe, .5f + .08f * L, .9f, a, 0, true);
                Cube(0, -.37f, .6f, .15f, .04f, PinkC, .4f, true);
                if (b.HasUp(0)) for (int i = 0; i < 3; i++) Cyl(.7f, -.3f + i * .15f, .06f, .18f, White); // slides
                if (b.HasUp(3)) { Cube(-.2f, -.7f, 1.2f, .02f, .3f, Dark); Cube(-.4f, -.7f, .12f, .06f, .08f, RedC, .02f); } // the coaster track
                if (b.HasUp(4)) Sph(.5f, .5f, .35f, new Color(.4f, .3f, .9f), .6f);
                break;

            case "expo":
                int nfloat = Mathf.Min(4, 1 + L);
                Cube(0, 0, 1.8f, .04f, 1.6f, Concrete); // the forecourt
                { float[] fx = { 0, -.55f, .55f, 0 }, fy = { 0, .45f, .45f, -.5f };
                  // fy supplies z positions; up to four glass spheres, one more per level.
                  for (int i = 0; i < nfloat; i++) Sph(fx[i], fy[i], .6f, GlassC, .05f); }
                if (b.HasUp(2)) Cube(0, -.55f, 1.2f, .4f, .4f, White, 0, true); // the exhibition hall
                if (L >= 4 || b.HasUp(4)) { Cyl(0, 0, .08f, 2.2f, Steel); Sph(0, 0, .3f, GoldC, 2.2f); } // the pavilion
                break;

            case "casino":
                float cd = .5f + .5f * L;
                Cube(0, 0, 1.3f, .4f, 1f, new Color(.3f, .12f, .15f), 0, true); // the gambling hall
                Floors(0, .15f, .7f, cd, .6f, 2 + L * 2, GoldC, .4f); // its tower of a hotel
                Cube(0, -.52f, .9f, .15f, .04f, RedC, .2f, true); // a neon strip
                if (b.HasUp(2)) Sph(0, .15f, .4f, PinkC, .4f + cd);
                if (b.HasUp(3)) Cube(.6f, -.6f, .3f, .25f, .3f, Wood);
                break;

            case "skiresort":
                // The snow slope is tilted -12 degrees on x.
                Rot(Cube(0, .2f, 1.2f, .05f, 1.7f, SnowC, .2f), -12, 0, 0);
                House(-.65f, -.65f, .45f, Wood, new Color(.35f, .2f, .15f)); // the lodge
                // One lift, plus one for the first upgrade and one from level 3.
                int lifts = 1 + (b.HasUp(0) ? 1 : 0) + (L >= 3 ? 1 : 0);
                for (int i = 0; i < lifts; i++)
                {
                    float lx = .6f - i * .3f;
                    Cyl(lx, -.7f, .05f, .4f, Steel); Cyl(lx, .75f, .05f, .8f, Steel);
                    // The wire joins the tops of the low and high pylons in each lift.
                    Beam(new Vector3(lx, .4f, -.7f), new Vector3(lx, .8f, .75f), .02f, Dark); // the carrier wire
                }
                if (b.HasUp(3) || L >= 3) Floors(-.6f, .2f, .5f, .5f + .15f * L, .4f, 2 + L, Wood); // ski rental
                if (b.HasUp(2)) Cyl(.15f, .6f, .08f, .3f, White); // spa tank
                break;

            case "beach":
                Cube(0, 0, 1.85f, .03f, 1.85f, SandC);
                Cube(0, .75f, 1.85f, .035f, .35f, WaterC); // the sea
                int umbs = 2 + L;
                { var uc = new[] { RedC, YellowC, WaterC, PinkC, White, GrassC };
                  // Umbrellas fill rows of three: i % 3 picks the column, and i / 3 moves each
                  // later row .3 right and .4 back.
                  for (int i = 0; i < umbs; i++) Umbrella(-.7f + i % 3 * .6f + i / 3 * .3f, -.1f + i / 3 * .4f, uc[i % uc.Length]); }
                if (b.HasUp(1)) { Cyl(.8f, .45f, .04f, .45f, White); Cube(.8f, .45f, .18f, .1f, .18f, RedC, .45f); }
                if (b.HasUp(2)) Cube(-.6f, -.65f, .4f, .25f, .3f, Wood);
                if (b.HasUp(3)) { Cube(.5f, .8f, .08f, .05f, .5f, Wood); Cube(.7f, .85f, .2f, .1f, .08f, White, .04f); }
                if (b.HasUp(4) || L >= 4) Floors(.55f, -.6f, .6f, .6f + .25f * L, .45f, 3 + L, White); // beachfront hotel
                break;

            case "tourcomplex":
                Cube(0, 0, 1.85f, .03f, 1.85f, GrassC);
                int cells = Mathf.Min(4, 1 + L);
                { var cxs = new[] { -.5f, .5f, -.5f, .5f }; var czs = new[] { .45f, .45f, -.45f, -.45f };
                  // Each extra cell is .1 shorter than the one before it.
                  for (int i = 0; i < cells; i++) Floors(cxs[i], czs[i], .55f, .6f + .25f * L - i * .1f, .45f, 3 + L, new Color(.88f, .86f, .8f)); }
                Cube(0, 0, .5f, .04f, .35f, WaterC); // lake-side promenade
                if (b.HasUp(1)) Cube(0, -.05f, .35f, .045f, .9f, WaterC);
                Tree(0, .75f, .7f); Tree(0, -.75f, .7f);
                break;

            case "waterpark":
                Cube(0, 0, 1.85f, .03f, 1.85f, new Color(.85f, .85f, .8f)); // concrete pool deck
                // Pools grow with level plus upgrade 2, up to 4; even slots are rectangular and
                // odd slots round.
                int pools = Mathf.Min(4, L + (b.HasUp(2) ? 1 : 0));
                { var wpx = new[] { -.45f, .45f, -.45f, .45f }; var wpz = new[] { -.4f, -.4f, .45f, .45f};
                  // Slot positions are fixed, so the cap of 4 keeps i inside the arrays.
                  for (int i = 0; i < pools; i++) { if (i % 2 == 0) Cube(wpx[i], wpz[i], .75f, .05f, .65f, WaterC); else Cyl(wpx[i], wpz[i], .7f, .05f, WaterC); } }
                // Slides grow with level, plus 2 with upgrade 1, capped at 5.
                int slides = Mathf.Min(5, L + (b.HasUp(1) ? 2 : 0));
                var sh = .6f + .2f * L;
                Cube(.7f, .7f, .25f, sh, .25f, Concrete); // the tower the slides coil around
                var slideColors = new[] { YellowC, RedC, new Color(.3f, .8f, .4f), PinkC, new Color(.6f, .3f, .9f) };
                for (int i = 0; i < slides; i++)
                {
                    var ang = i * .5f;
                    var bottom = new Vector3(.7f - Mathf.Cos(ang) * 1.1f, .06f, .7f - Mathf.Sin(ang) * 1.1f);
                    // Each slide leaves the tower .08 lower than the one before and lands 1.1 away
                    // at an angle of i × .5 radians, so they fan out around it.
                    Beam(new Vector3(.7f, sh - i * .08f, .7f), bottom, .09f, slideColors[i % slideColors.Length]);
                }
                if (b.HasUp(4)) Umbrella(-.75f, .05f, RedC);
                if (b.HasUp(5)) { Cube(-.75f, .8f, .3f, .2f, .25f, GoldC); Cube(-.4f, .8f, .25f, .04f, .2f, WaterC); } // the big centre
                break;

            case "themepark":
                Cube(0, 0, 1.85f, .03f, 1.85f, GrassC);
                Cyl(-.55f, -.55f, .5f, .12f, PinkC); Sph(-.55f, -.55f, .45f, YellowC, .3f); // the old fairground block
                if (b.HasUp(1) || L >= 2)
                {
                    var th = .6f + .15f * L;
                    Cube(.55f, -.5f, .06f, th + .1f, .06f, Steel);
                    // Turning the disc 90 degrees on z stands it upright in the y-z plane.
                    Prim(PrimitiveType.Cylinder, cur, new Vector3(.55f, th + .1f, -.5f), new Vector3(th * 1.6f, .02f, th * 1.6f), White).transform.localRotation = Quaternion.Euler(0, 0, 90);
                    for (int i = 0; i < 8; i++) { var pa = i * .785f;
                        // Eight cars at 45-degree steps on a circle of radius .8 th in the same
                        // y-z plane as the wheel, just in front of it at x .53.
                        Cube(.53f, -.5f + Mathf.Cos(pa) * th * .8f, .08f, .08f, .08f, i % 2 == 0 ? RedC : WaterC, th + .06f + Mathf.Sin(pa) * th * .8f); }
                }
                // z here is the coaster's peak height, not a position; it grows with level.
                if (b.HasUp(0) || L >= 3) { var z = .6f + .15f * L;
                    Vector3[] pts = { new Vector3(-.8f, .2f, .2f), new Vector3(-.5f, z, .5f), new Vector3(0, .3f, .75f), new Vector3(.4f, z * .8f, .45f), new Vector3(.8f, .25f, .75f) };
                    // Four beams link five points, and each point gets a support post of its own
                    // height.
                    for (int i = 0; i < pts.Length - 1; i++) Beam(pts[i], pts[i + 1], .06f, RedC);
                    foreach (var p in pts) Cyl(p.x, p.z, .03f, p.y, Steel); }
                if (b.HasUp(3)) { Umbrella(0, -.1f, RedC); Cube(.2f, .05f, .25f, .2f, .2f, YellowC); } // merry-go-round
                if (b.HasUp(4)) Floors(.75f, .1f, .35f, .8f, .4f, 4, White); // hotel tower
                // The ride block appears from level 4 or with upgrade 5.
                if (b.HasUp(5) || L >= 4) { Cube(-.1f, .2f, .4f, .5f, .4f, new Color(.85f, .8f, .9f)); for (int i = 0; i < 4; i++) { Cyl(-.3f + i % 2 * .4f, i / 2 * .4f, .12f, .8f, new Color(.85f, .8f, .9f)); Sph(-.3f + i % 2 * .4f, i / 2 * .4f, .14f, new Color(.3f, .4f, .85f), .85f); } } // the modern ride block
                break;

            default:
                // Leisure ids without a case get one glowing box in their look colour.
                Cube(0, 0, 1.2f, .5f, 1f, a, 0, true);
                break;
        }
    }

    /// <summary>Hand-made shapes for specific buildings; false when the id has none.</summary>
    static bool BuildShape(string id, Color flag)
    {
        // Each case draws a fixed shape; the owner's colour is used only where flag appears. Smoke
        // is started at the top of the chimney beneath it, since Cyl's h is the chimney height.
        switch (id)
        {
            case "house": House(-.45f, -.4f, .55f, White, Roof); House(.4f, -.3f, .5f, new Color(.85f, .78f, .65f), Roof); House(-.1f, .45f, .6f, new Color(.8f, .7f, .6f), new Color(.35f, .25f, .2f)); break;
            case "village": House(-.3f, -.3f, .5f, White, Roof); House(.35f, .3f, .5f, White, Roof); break;
            case "farm": Cube(0, 0, 1.8f, .04f, 1.8f, new Color(.78f, .7f, .3f)); for (int i = 0; i < 5; i++) Cube(-.7f + i * .35f, .25f, .14f, .1f, 1.1f, new Color(.45f, .62f, .2f)); Cube(-.45f, -.6f, .55f, .4f, .4f, new Color(.65f, .2f, .15f), 0, true); Cyl(.3f, -.6f, .28f, .7f, Steel); break;
            case "foodplant": Cube(0, 0, 1.4f, .5f, 1f, new Color(.85f, .8f, .65f), 0, true); Cyl(-.5f, .6f, .35f, .9f, Steel); Cyl(0, .6f, .35f, .9f, Steel); Cyl(.55f, -.2f, .14f, 1.1f, Brick); Smoke(.55f, 1.1f, -.2f, false); break;
            // Logs are laid along x by a 90-degree z turn, then moved down to y .1, because Cyl
            // placed their centres at half their height.
            case "logging": Cube(-.4f, -.3f, .5f, .35f, .5f, Wood, 0, true); for (int i = 0; i < 3; i++) { var l = Cyl(.35f, -.2f + i * .22f, .18f, .9f, new Color(.6f, .42f, .22f)); l.transform.localRotation = Quaternion.Euler(0, 0, 90); l.transform.localPosition = new Vector3(.35f, .1f, -.2f + i * .22f); } break;
            case "sawmill": Cube(0, -.1f, 1.2f, .45f, .8f, Wood, 0, true); Cube(0, -.1f, 1.3f, .12f, .9f, new Color(.35f, .25f, .18f), .45f); Cube(.4f, .65f, .6f, .2f, .35f, new Color(.85f, .65f, .35f)); Cyl(-.5f, -.4f, .12f, .9f, Dark); Smoke(-.5f, .9f, -.4f, false); break;
            case "quarry": Cube(0, 0, 1.6f, .15f, 1.6f, new Color(.55f, .55f, .55f)); Cube(-.3f, .2f, .9f, .3f, .9f, new Color(.62f, .62f, .62f), .15f); Cube(-.45f, .35f, .5f, .3f, .5f, new Color(.7f, .7f, .7f), .45f); Cube(.55f, -.55f, .35f, .3f, .35f, Wood, 0, true); break;
            case "ironmine": case "coalmine":
                // Iron and coal mines share one shape and differ only in the colour of their ore
                // heaps.
                var ore = id == "ironmine" ? new Color(.7f, .35f, .2f) : new Color(.12f, .12f, .12f);
                Cube(-.3f, -.2f, .7f, .4f, .6f, Dark, 0, true); Cube(.35f, .3f, .08f, 1.1f, .08f, Wood); Cube(.65f, .3f, .08f, 1.1f, .08f, Wood); Cube(.5f, .3f, .5f, .1f, .3f, Wood, 1.05f); // the head frame over its shaft
                Sph(-.4f, .55f, .5f, ore, .12f); Sph(0, .65f, .4f, ore, .1f); break;
            case "oilrig": Cube(0, 0, .9f, .12f, .9f, Dark); Cube(0, 0, .35f, 1.5f, .35f, Steel, .12f); Cube(0, 0, .15f, .5f, .15f, new Color(.8f, .2f, .15f), 1.62f); Cyl(.6f, -.5f, .4f, .4f, new Color(.2f, .1f, .25f)); break;
            case "gaswell": Sph(-.3f, 0, .8f, White, .4f); Sph(.5f, .3f, .55f, White, .28f); Cyl(.5f, -.5f, .1f, 1f, Steel); break;
            case "steelmill": Cube(0, 0, 1.5f, .6f, 1.1f, new Color(.3f, .28f, .28f), 0, true); Cyl(-.5f, .3f, .2f, 1.5f, Brick); Smoke(-.5f, 1.5f, .3f); Cyl(.3f, .3f, .2f, 1.3f, Brick); Smoke(.3f, 1.3f, .3f); Cube(.5f, -.65f, .5f, .3f, .3f, new Color(.9f, .45f, .1f)); break;
            case "factory": Cube(0, 0, 1.5f, .5f, 1f, Brick, 0, true); for (int i = 0; i < 3; i++) Cube(-.5f + i * .5f, 0, .4f, .18f, 1f, new Color(.4f, .4f, .45f), .5f); Cyl(.6f, .65f, .16f, 1.3f, Brick); Smoke(.6f, 1.3f, .65f); break;
            case "machineplant": Cube(0, 0, 1.7f, .6f, 1.3f, new Color(.45f, .5f, .55f), 0, true); Cube(0, 0, 1.75f, .1f, .5f, Dark, .6f); Cyl(-.65f, .75f, .16f, 1.4f, Dark); Smoke(-.65f, 1.4f, .75f); break;
            case "refinery": Cyl(-.5f, -.4f, .55f, .6f, White); Cyl(.15f, -.4f, .55f, .6f, White); Cyl(-.4f, .4f, .25f, 1.4f, Steel); Cyl(0, .4f, .2f, 1.1f, Steel); Cyl(.6f, .4f, .12f, 1.7f, Dark); Smoke(.6f, 1.7f, .4f); break;
            case "electronics": Cube(0, 0, 1.6f, .45f, 1.2f, White, 0, true); Cube(0, 0, 1.65f, .08f, 1.25f, new Color(.3f, .6f, .9f), .45f); Cube(-.4f, .2f, .4f, .2f, .4f, Steel, .53f); break;
            // Coal and gas plants share a layout; the wall colour and smoke shade are picked by
            // id, with dark smoke only for coal.
            case "coalplant": case "gasplant": Cube(0, -.2f, 1.4f, .7f, .8f, id == "coalplant" ? new Color(.4f, .36f, .34f) : new Color(.6f, .65f, .7f), 0, true); Cyl(-.45f, .55f, .3f, 1.8f, Concrete); Smoke(-.45f, 1.8f, .55f, id != "gasplant"); Cyl(.35f, .55f, .3f, 1.8f, Concrete); Smoke(.35f, 1.8f, .55f, id != "gasplant"); break;
            case "hydro": Cube(0, 0, 1.9f, .9f, .4f, Concrete); Cube(0, .35f, 1.5f, .1f, .5f, new Color(.85f, .95f, 1f)); Cube(-.6f, -.45f, .5f, .4f, .4f, White, 0, true); break;
            case "nuclear": Cyl(-.45f, .3f, .75f, 1.2f, Concrete); Smoke(-.45f, 1.2f, .3f, false); Cyl(.45f, .3f, .75f, 1.2f, Concrete); Smoke(.45f, 1.2f, .3f, false); Sph(0, -.5f, .7f, White, .3f); Cube(0, -.5f, .8f, .3f, .5f, White, 0, true); break;
            // Panels tilt 25 degrees on x in a 3 by 2 grid.
            case "solar": for (int i = 0; i < 3; i++) { for (int r = 0; r < 2; r++) Cube(-.6f + i * .6f, -.4f + r * .8f, .5f, .04f, .6f, new Color(.1f, .2f, .55f), .25f).transform.localRotation = Quaternion.Euler(25f, 0, 0); } break;
            case "warehouse": Cube(0, 0, 1.6f, .45f, 1f, new Color(.6f, .55f, .45f)); Cube(0, 0, 1.7f, .1f, 1.1f, new Color(.4f, .4f, .42f), .45f); Cube(.6f, .75f, .3f, .25f, .3f, Wood); break;
            case "market": Cube(-.5f, -.4f, .5f, .35f, .5f, new Color(.9f, .3f, .25f), 0, true); Cube(.15f, -.4f, .5f, .35f, .5f, new Color(.25f, .55f, .9f), 0, true); Cube(-.2f, .4f, .9f, .5f, .6f, new Color(.95f, .85f, .5f), 0, true); Cube(.6f, .4f, .35f, .3f, .35f, new Color(.3f, .75f, .4f), 0, true); break;
            case "port": Cube(0, -.3f, 1.7f, .2f, 1f, Concrete); Cube(0, .75f, .4f, .12f, 1.3f, Wood); Cube(-.5f, -.5f, .5f, .35f, .4f, Brick, .2f, true); Cube(.5f, -.2f, .1f, 1.1f, .1f, new Color(.9f, .6f, .1f), .2f); Cube(.5f, .15f, .1f, .1f, .8f, new Color(.9f, .6f, .1f), 1.2f); Cube(.1f, -.6f, .4f, .2f, .2f, new Color(.2f, .5f, .8f), .2f); break;
            case "airport": Cube(.4f, 0, .5f, .03f, 1.9f, Dark); Cube(-.5f, -.2f, .7f, .3f, 1f, White, 0, true); Cyl(-.5f, .65f, .18f, .9f, Concrete); Cube(-.5f, .65f, .3f, .15f, .3f, new Color(.3f, .6f, .9f), .9f); break;
            case "university": Cube(0, 0, 1.4f, .55f, .8f, Brick, 0, true); Cube(0, 0, .4f, 1f, .4f, Brick, 0, true); Cube(0, 0, .5f, .15f, .5f, new Color(.3f, .45f, .4f), 1f); break;
            case "lab": Cube(0, 0, 1.3f, .5f, 1f, White, 0, true); Sph(.3f, .1f, .7f, new Color(.6f, .8f, .95f), .5f); Cyl(-.45f, -.3f, .06f, 1f, Steel); break;
            case "hospital": Cube(0, 0, 1.3f, .7f, .9f, White, 0, true); Cube(0, -.46f, .12f, .4f, .03f, new Color(.9f, .1f, .1f), .2f); Cube(0, -.46f, .4f, .12f, .03f, new Color(.9f, .1f, .1f), .34f); break;
            case "spaceport": Cube(0, 0, 1.8f, .08f, 1.8f, Concrete); Cyl(0, 0, .3f, 1.6f, White, .08f); Sph(0, 0, .3f, new Color(.9f, .2f, .15f), 1.68f); Cube(.35f, 0, .08f, 1.5f, .08f, new Color(.8f, .3f, .2f), .08f); Cube(-.6f, -.6f, .4f, .3f, .4f, White, 0, true); break;
            case "townhall": Cube(0, 0, 1.3f, .6f, .9f, White, 0, true); for (int i = 0; i < 4; i++) Cyl(-.45f + i * .3f, -.5f, .1f, .6f, White); Sph(0, 0, .6f, flag, .65f); break;
            case "barracks": Cube(-.3f, 0, .6f, .4f, 1.4f, Olive, 0, true); Cube(.45f, 0, .6f, .4f, 1.4f, Olive, 0, true); Cube(.1f, -.75f, 1.5f, .2f, .06f, Dark); break;
            case "armsplant": Cube(0, 0, 1.6f, .6f, 1.2f, Olive, 0, true); Cube(0, 0, 1.65f, .1f, .4f, Dark, .6f); Cyl(.6f, .7f, .16f, 1.3f, Dark); Smoke(.6f, 1.3f, .7f); break;
            case "alplant": Cube(0, -.1f, 1.6f, .5f, .9f, Steel, 0, true); Cyl(-.5f, .6f, .4f, .8f, White); Cyl(.1f, .6f, .4f, .8f, White); Cyl(.65f, .55f, .14f, 1.4f, Dark); Smoke(.65f, 1.4f, .55f, false); break;
            case "armybase": Cube(-.45f, -.3f, .7f, .35f, .9f, Olive, 0, true); Cube(.45f, -.45f, .6f, .3f, .5f, Olive, 0, true); Cube(0, .2f, 1.7f, .03f, .03f, Dark, .3f); Cube(.5f, .1f, .3f, .2f, .3f, new Color(.45f, .5f, .3f)); break;
            case "tankbase": Cube(-.3f, -.4f, 1.1f, .45f, .7f, Olive, 0, true); Cube(-.3f, -.4f, 1.15f, .08f, .75f, Dark, .45f); Cube(.6f, -.4f, .4f, .3f, .5f, Concrete, 0, true); Cube(0, .55f, 1.7f, .03f, .7f, new Color(.35f, .33f, .3f)); break;
            case "airbase": Cube(0, .65f, 1.9f, .03f, .55f, Dark); Cube(0, .65f, 1.6f, .035f, .04f, White); Cube(-.5f, -.4f, .8f, .35f, .6f, Olive, 0, true); Cube(.2f, -.4f, .5f, .3f, .6f, Steel, 0, true); Cyl(.7f, -.4f, .16f, .8f, Concrete); Cube(.7f, -.4f, .26f, .14f, .26f, new Color(.3f, .6f, .9f), .8f); break;
            case "navalbase": Cube(0, -.3f, 1.8f, .2f, 1f, Concrete); Cube(-.5f, .75f, .3f, .14f, 1.2f, Concrete); Cube(.5f, .75f, .3f, .14f, 1.2f, Concrete); Cube(-.4f, -.5f, .7f, .35f, .4f, Olive, .2f, true); Cyl(.5f, -.5f, .35f, .4f, White, .2f); break;
            case "mildepot": Cube(-.35f, 0, .7f, .35f, 1.2f, Olive); Cube(.4f, .2f, .6f, .3f, .6f, new Color(.45f, .4f, .28f)); Cube(.4f, -.5f, .3f, .2f, .3f, Wood); Cube(.7f, -.5f, .2f, .2f, .2f, Wood); break;
            case "repair": Cube(0, 0, 1.4f, .5f, 1f, new Color(.45f, .47f, .42f), 0, true); Cube(0, -.5f, .5f, .35f, .04f, Dark); Cube(.5f, .3f, .08f, 1f, .08f, new Color(.9f, .6f, .1f)); Cube(.3f, .3f, .5f, .08f, .08f, new Color(.9f, .6f, .1f), .95f); break;
            case "command": Cube(0, 0, 1.2f, .45f, 1f, Concrete, 0, true); Cube(0, 0, .7f, .3f, .6f, Olive, .45f, true); Cyl(.4f, .3f, .04f, .9f, Steel, .45f); Cube(0, -.52f, .3f, .2f, .03f, flag, .2f); break;
            case "tankplant": Cube(0, 0, 1.7f, .6f, 1.2f, new Color(.38f, .42f, .36f), 0, true); for (int i = 0; i < 3; i++) Cube(-.55f + i * .55f, 0, .45f, .16f, 1.2f, Dark, .6f); Cyl(.7f, .75f, .16f, 1.4f, Brick); Smoke(.7f, 1.4f, .75f); Cube(-.5f, -.75f, .3f, .14f, .2f, Olive); break;
            case "aircraftplant": Cube(0, 0, 1.8f, .5f, 1.1f, Steel, 0, true); Cube(0, 0, 1.85f, .12f, .6f, new Color(.3f, .5f, .75f), .5f); Cube(0, .75f, 1.5f, .03f, .3f, Dark); Cyl(-.75f, -.4f, .12f, 1.1f, Dark); Smoke(-.75f, 1.1f, -.4f, false); break;
            case "shipyard": Cube(0, -.35f, 1.8f, .2f, .9f, Concrete); Cube(0, .6f, .5f, .1f, 1f, new Color(.35f, .3f, .25f)); Cube(0, .6f, .3f, .25f, .8f, Steel, .1f); Cube(-.6f, .2f, .08f, 1.3f, .08f, new Color(.9f, .6f, .1f), .2f); Cube(-.2f, .2f, .9f, .08f, .08f, new Color(.9f, .6f, .1f), 1.45f); Cube(.5f, -.5f, .6f, .4f, .4f, Brick, .2f, true); break;
            case "millab": Cube(0, 0, 1.3f, .5f, 1f, Olive, 0, true); Sph(-.3f, .1f, .6f, White, .5f); Cyl(.45f, -.3f, .05f, 1.1f, Steel); break;
            // The dish is tilted back 20 degrees at the mast top.
            case "radar": Cube(0, 0, .7f, .3f, .7f, Concrete, 0, true); Cyl(0, 0, .1f, .7f, Steel, .3f); Cube(0, .05f, .9f, .5f, .06f, White, .95f).transform.localRotation = Quaternion.Euler(-20f, 0, 0); break;
            case "aasite": Cube(0, 0, 1.2f, .1f, 1.2f, new Color(.4f, .38f, .32f)); for (int i = 0; i < 2; i++) { Cube(-.3f + i * .6f, 0, .3f, .2f, .3f, Olive, .1f); Cube(-.3f + i * .6f, .1f, .05f, .05f, .5f, Dark, .4f).transform.localRotation = Quaternion.Euler(-55f, 0, 0); } break;
            case "fort": Cube(0, .5f, 1.6f, .2f, .25f, new Color(.5f, .42f, .3f)); Cube(-.7f, 0, .25f, .2f, 1.2f, new Color(.5f, .42f, .3f)); Cube(.7f, 0, .25f, .2f, 1.2f, new Color(.5f, .42f, .3f)); Cube(0, -.2f, .4f, .25f, .4f, Wood); break;
            case "bunker": Cube(0, 0, 1.2f, .35f, .9f, Concrete); Cube(0, .46f, .6f, .08f, .02f, Dark, .18f); Sph(0, 0, .7f, Concrete, .35f); break;
            // Ten blocks in two rows, each turned 45 degrees to stand as a diamond.
            case "atline": for (int i = 0; i < 5; i++) for (int j = 0; j < 2; j++) Cube(-.75f + i * .375f, .2f + j * .35f, .18f, .22f, .18f, Concrete).transform.localRotation = Quaternion.Euler(0, 45, 0); break;
            case "coastfort": Cube(0, 0, 1.5f, .35f, .8f, Concrete); for (int i = 0; i < 2; i++) { Cyl(-.4f + i * .8f, .1f, .35f, .15f, Dark, .35f); Cube(-.4f + i * .8f, .45f, .07f, .07f, .7f, Dark, .42f); } break;
            // Any other id makes the caller fall back to Generic.
            default: return false;
        }
        return true;
    }

    /// <summary>Generic per-category look, colored with the building's look colour.</summary>
    static void Generic(BuildingDef d, int L)
    {
        // Picks a shape from the building's look category, scaled by level and tinted by its look
        // colour.
        var a = d.lookColor;
        var soil = new Color(.5f, .4f, .25f);
        var crop = new Color(.35f, .6f, .25f);
        switch (d.look)
        {
            case Look.Crop:
                Cube(0, 0, 1.85f, .04f, 1.85f, soil);
                // Furrow count grows with level, spread evenly across 1.6 units. Level 1 gives 5
                // furrows at -.8, -.4, 0, .4 and .8, each .18 wide.
                int furrows = 4 + L;
                for (int i = 0; i < furrows; i++)
                    Cube(-.8f + i * 1.6f / (furrows - 1), .2f, .9f / furrows, .08f + .02f * L, 1.2f, Color.Lerp(a, crop, .35f));
                // One shed per level up to 3.
                int sheds = Mathf.Min(L, 3);
                for (int i = 0; i < sheds; i++) Cube(-.6f + i * .55f, -.68f, .45f, .3f + .05f * L, .35f, new Color(.65f, .2f, .15f), 0, true);
                if (L >= 3) Cyl(.65f, -.68f, .26f, .6f + .1f * L, Steel);
                if (L >= 5) { Cube(.15f, -.68f, .5f, .5f, .4f, White, 0, true); Cyl(.85f, -.3f, .2f, .9f, Steel); }
                break;
            case Look.Plantation:
                Cube(0, 0, 1.85f, .04f, 1.85f, soil);
                // A rows × rows grid of bushes; rows is at least 3, so rows - 1 never divides by
                // zero.
                int rows = 3 + Mathf.Min(L, 3);
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < rows; j++)
                        Sph(-.75f + i * 1.5f / (rows - 1), -.45f + j * 1.2f / (rows - 1), .22f, Color.Lerp(crop, a, .4f), .14f);
                Cube(-.6f, -.78f, .4f + .08f * L, .3f, .25f, Wood, 0, true);
                if (L >= 3) Cube(.3f, -.78f, .6f, .35f, .25f, White, 0, true);
                break;
            case Look.Orchard:
                Cube(0, 0, 1.85f, .03f, 1.85f, new Color(.4f, .55f, .28f));
                // At least 2 for levels of 0 or more, which keeps trees - 1 from being zero.
                int trees = 2 + Mathf.Min(L, 3);
                for (int i = 0; i < trees; i++)
                    for (int j = 0; j < trees; j++)
                    {
                        float x = -.7f + i * 1.4f / (trees - 1), z = -.4f + j * 1.1f / (trees - 1);
                        Cyl(x, z, .05f, .25f, Wood);
                        Sph(x, z, .3f, Color.Lerp(crop, a, .3f), .38f);
                    }
                Cube(-.6f, -.78f, .4f + .08f * L, .3f, .25f, Wood, 0, true);
                break;
            case Look.Pasture:
                Cube(0, 0, 1.85f, .03f, 1.85f, a);
                for (int i = 0; i < 6; i++) { Cube(-.9f + i * .36f, .9f, .04f, .2f, .04f, Wood); Cube(-.9f + i * .36f, -.2f, .04f, .2f, .04f, Wood); }
                // Three animals plus two per level.
                int animals = 3 + L * 2;
                for (int i = 0; i < animals; i++)
                {
                    // Positions come from MapGenerator.Hash of the animal index and level only,
                    // with every third animal dark.
                    float x = -.75f + MapGenerator.Hash(i, L, 5) * 1.5f;
                    float z = -.1f + MapGenerator.Hash(i, L, 9) * .9f;
                    Cube(x, z, .12f, .1f, .2f, i % 3 == 0 ? new Color(.35f, .25f, .2f) : White, .05f);
                }
                int farm = Mathf.Min(L, 3);
                for (int i = 0; i < farm; i++) Cube(-.55f + i * .55f, -.65f, .5f, .3f + .05f * L, .4f, new Color(.6f, .25f, .18f), 0, true);
                if (L >= 4) Cyl(.75f, -.65f, .24f, .8f, Steel);
                break;
            case Look.Fishery:
                Cube(0, -.4f, 1.4f, .12f, .8f, Wood);
                Cube(0, .7f, .3f, .1f, 1.4f, Wood);
                Cube(-.4f, -.5f, .5f + .1f * L, .3f, .4f, new Color(.75f, .8f, .85f), .12f, true);
                // Boats grow with level up to 4, alternating white and the look colour.
                for (int i = 0; i < Mathf.Min(L + 1, 4); i++)
                    Cube(-.75f + i * .5f, 1.25f, .16f, .1f, .4f, i % 2 == 0 ? White : a, -.02f);
                break;
            case Look.Hive:
                Cube(0, 0, 1.6f, .03f, 1.6f, new Color(.45f, .62f, .3f));
                int hives = 3 + L * 2;
                // Hives fill rows of four: level 1 makes 5, four in the first row and one in the
                // second.
                for (int i = 0; i < hives; i++)
                    Cube(-.6f + i % 4 * .4f, -.3f + i / 4 * .4f, .18f, .2f, .18f, a);
                Cube(.5f, -.7f, .3f, .25f, .3f, Wood, 0, true);
                break;
            case Look.Glasshouse:
                var glass = Color.Lerp(a, new Color(.8f, .95f, 1f), .5f);
                int houses = 1 + L;
                for (int i = 0; i < houses; i++)
                    Cube(0, -.7f + i * 1.4f / Mathf.Max(1, houses - 1), 1.6f, .3f, 1.1f / houses, glass, 0, true);
                Cube(.75f, -.8f, .25f, .4f, .25f, Concrete);
                break;
            case Look.Mine:
                Cube(-.35f, -.3f, .6f + .1f * L, .35f + .05f * L, .6f, Dark, 0, true);
                Cube(.35f, .3f, .08f, 1f + .15f * L, .08f, Wood);
                Cube(.65f, .3f, .08f, 1f + .15f * L, .08f, Wood);
                Cube(.5f, .3f, .5f, .1f, .3f, Wood, .95f + .15f * L);
                // Ore heaps grow with level up to 5.
                for (int i = 0; i < Mathf.Min(L + 1, 5); i++)
                    Sph(-.7f + i * .3f, .65f, .34f + .03f * L, a, .1f);
                // From level 3 the mine adds a conveyor and a smoking stack.
                if (L >= 3)
                {
                    Cube(-.1f, .1f, .12f, .08f, 1f, Steel, .4f);
                    Cyl(-.7f, -.75f, .12f, 1f, Brick);
                    Smoke(-.7f, 1f, -.75f);
                }
                if (L >= 5) Cube(.6f, -.6f, .5f, .7f, .5f, Concrete, 0, true);
                break;
            case Look.Works:
                Cube(0, 0, .9f + .15f * L, .4f + .05f * L, .7f + .08f * L, Color.Lerp(a, Brick, .5f), 0, true);
                Cube(0, 0, 1f + .15f * L, .1f, .8f + .08f * L, Dark, .4f + .05f * L);
                // Works always smoke, with pale smoke from the first stack and dark smoke from the
                // second added at level 4.
                Cyl(.55f, .6f, .1f, .8f + .1f * L, Brick);
                Smoke(.55f, .8f + .1f * L, .6f, false);
                if (L >= 3) Cube(-.6f, .65f, .5f, .3f, .4f, Wood, 0, true);
                if (L >= 4) { Cyl(.8f, -.6f, .12f, 1.2f, Brick); Smoke(.8f, 1.2f, -.6f); }
                break;
            case Look.Tanks:
                // Tanks fill rows of three, capped at 6.
                int bigs = Mathf.Min(2 + L, 6);
                for (int i = 0; i < bigs; i++)
                    Cyl(-.65f + (i % 3) * .6f, -.45f + (i / 3) * .6f, .45f, .5f + .08f * L, White);
                Cyl(.7f, .7f, .12f, 1.3f + .15f * L, Steel);
                Smoke(.7f, 1.3f + .15f * L, .7f, false);
                Cube(-.2f, .7f, .9f, .3f + .05f * L, .35f, Color.Lerp(a, Steel, .5f), 0, true);
                Cube(0, -.15f, 1.5f, .05f, .05f, Steel, .6f);
                break;
            case Look.Clean:
                float h = .4f + .12f * L;
                Cube(0, 0, 1.3f + .08f * L, h, 1f + .08f * L, White, 0, true);
                Cube(0, 0, 1.34f + .08f * L, .08f, 1.04f + .08f * L, new Color(.25f, .55f, .9f), h);
                for (int i = 0; i < Mathf.Min(L, 4); i++)
                    Cube(-.45f + i * .3f, .15f, .2f, .15f, .2f, Steel, h + .08f);
                if (L >= 3) Cyl(.7f, -.6f, .3f, .5f, Steel);
                break;
            default:
                // Buildings that never got their own shape still read as what they are
                float bh = 1f + .14f * L, bw = .45f + .06f * L;
                // In this case bh is the x extent and bw the height; the three roof bands are laid
                // across bh.
                Cube(-.1f, 0, bh, bw, .8f + .08f * L, Color.Lerp(a, Brick, .4f), 0, true);
                for (int j = 0; j < 3; j++) Cube(-.1f - bh / 3 + j * bh / 3, 0, bh / 3.4f, .14f, .8f + .08f * L, new Color(.4f, .4f, .45f), bw);
                // Stacks grow with integer-halved level: level 4 gives 3, capped at 4. Only the
                // first two smoke.
                int stacks = Mathf.Min(1 + L / 2, 4);
                for (int j = 0; j < stacks; j++)
                {
                    float sx = .75f, sz = -.7f + j * .45f;
                    Cyl(sx, sz, .14f, 1.1f + .12f * L, Brick);
                    if (j < 2) Smoke(sx, 1.1f + .12f * L, sz);
                }
                if (L >= 4) Cube(-.5f, .75f, .7f, .3f, .3f, Concrete, 0, true);
                break;
        }
    }

    static void Annex(int level)
    {
        // Each level past the first adds something, up to a handful
        for (int i = 0; i < Mathf.Min(level - 1, 4); i++)
        {
            // Slots fill the corners in order (-x, -z), (+x, -z), (-x, +z), (+x, +z); level 3
            // builds the first two.
            float x = i % 2 == 0 ? -.78f : .78f;
            float z = i < 2 ? -.82f : .6f;
            // Every annex has the same height, set by the building's level.
            float h = .25f + .08f * level;
            Cube(x, z, .3f, h, .3f, Concrete, 0, true);
            Cube(x, z, .34f, .05f, .34f, Dark, h);
        }
        // Level 6 and above also gets a tall steel mast.
        if (level >= 6) Cyl(-.78f, 0, .1f, 1.2f + .1f * level, Steel);
    }

    /// <summary>A house by level: styled cottages first, then brick terraces, apartment
    /// blocks and towers.</summary>
    static void HouseLevel(int level, CountryStyles.Style st, int era)
    {
        var render = new Color(.78f, .78f, .74f);
        var glass = new Color(.5f, .68f, .85f);
        // Levels 1 to 3 are styled cottages, 4 to 8 are banded blocks, and any other value,
        // including 0 or below, falls to the skyscraper.
        switch (level)
        {
            case 1:
                // Wall indices wrap in StyledHouse, so a style with fewer walls still works.
                StyledHouse(0, 0, .55f, .4f, .55f, st, 1, era);
                Cube(.55f, .3f, .25f, .2f, .3f, new Color(.45f, .3f, .18f)); // door
                break;
            case 2:
                StyledHouse(-.2f, 0, .8f, .55f, .8f, st, 0, era); // two storeys
                StyledHouse(.55f, .35f, .4f, .3f, .4f, st, 1, era); // a wing
                break;
            case 3:
                StyledHouse(-.15f, 0, .95f, .7f, .8f, st, 0, era); // three storeys
                StyledHouse(.6f, .2f, .45f, .35f, .5f, st, 2, era);
                break;
            case 4:
                Floors(0, 0, 1.3f, .9f, .75f, 3, Brick);
                Cube(0, 0, 1.36f, .06f, .8f, Dark, .9f); // a sash band between the floors
                break;
            case 5:
                Floors(0, 0, 1.6f, 1.3f, .55f, 5, render);
                break;
            case 6:
                Floors(0, -.25f, 1.6f, 2.2f, .55f, 9, render);
                Cube(.5f, .5f, .5f, .3f, .4f, Concrete, 0, true); // lift overrun
                break;
            case 7:
                Floors(-.2f, 0, .85f, 3.6f, .85f, 16, new Color(.82f, .8f, .72f));
                Floors(.6f, .3f, .5f, 1.2f, .6f, 5, render); // podium
                break;
            case 8:
                Floors(0, 0, .95f, 5.4f, .95f, 25, new Color(.7f, .76f, .82f));
                Cube(0, 0, 1.5f, .35f, 1.5f, Concrete, 0, true); // plinth
                break;
            default:
                Cube(0, 0, 1.6f, .4f, 1.6f, Concrete, 0, true); // skyscraper podium
                Floors(0, 0, 1f, 6.5f, 1f, 28, glass);
                // The upper tier starts at 6.5, where the lower one ends, and the mast starts at
                // 8.7, the top of the upper tier.
                Floors(0, 0, .7f, 2.2f, .7f, 10, glass, 6.5f);
                Cyl(0, 0, .06f, 1.4f, Steel, 8.7f); // mast
                break;
        }
    }
}
}
