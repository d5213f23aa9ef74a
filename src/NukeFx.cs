/*
 * Plays a one-shot nuclear blast from five primitives, all reposed every frame from elapsed time t
 * alone. Spawn creates the object under a parent and calls Build. Build makes the materials and
 * parts, then runs Update once so the first frame already shows the t=0 pose. After 6 s the effect
 * shrinks over 4 s and destroys itself, and OnDestroy then releases the materials.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // Ядерный взрыв: белая вспышка, огненный шар → стебель → грибная шапка + кольцо удара;
    // через 6 с эффект сжимается и удаляется.
    public class NukeFx : MonoBehaviour
    {
        Transform flash, ball, stem, cap, ring;
        Material flashMat, fireMat, smokeMat;
        float t;

        public static void Spawn(Vector3 pos, Transform parent)
        {
            var g = new GameObject("NukeFx");
            g.transform.SetParent(parent, false);
            g.transform.position = pos;
            g.AddComponent<NukeFx>().Build();
        }

        static Material Mat(Color c, bool glow)
        {
            var m = Visuals.NewMat(c, 0f);
            if (glow)
            {
                m.EnableKeyword("_EMISSION");
                // Emission is tripled above the base colour to make it glow.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 3f);
            }
            return m;
        }

        Transform Part(PrimitiveType type, Material m)
        {
            var g = GameObject.CreatePrimitive(type);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(transform, false);
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g.transform;
        }

        void Build()
        {
            flashMat = Mat(new Color(1f, .97f, .85f), true);
            fireMat = Mat(new Color(1f, .55f, .15f), true);
            smokeMat = Mat(new Color(.42f, .38f, .34f), false);
            flash = Part(PrimitiveType.Sphere, flashMat);
            ball = Part(PrimitiveType.Sphere, fireMat);
            stem = Part(PrimitiveType.Cylinder, smokeMat);
            cap = Part(PrimitiveType.Sphere, smokeMat);
            ring = Part(PrimitiveType.Cylinder, smokeMat);
            Update();
        }

        void Update()
        {
            t += Time.deltaTime;
            float grow = Mathf.Clamp01(t / 2.5f);
            // вспышка — огромный шар, гаснет за ~0.6с
            float fa = Mathf.Clamp01(1f - t / 0.6f);
            // The flash grows from 4 to 22 over 0.4 s and is hidden once t passes 0.6 s.
            flash.localScale = Vector3.one * (4f + 18f * Mathf.Clamp01(t / 0.4f)) * (fa > 0 ? 1f : 0f);
            flash.gameObject.SetActive(fa > 0);
            // шар поднимается, стебель тянется за ним, шапка разворачивается сверху
            float topY = 2f + 12f * grow;
            ball.localPosition = new Vector3(0, topY, 0);
            // The ball rises from 2 to 14 over 2.5 s; its size factor reaches 0.6 at 2.5 s and 0
            // at 4 s.
            ball.localScale = Vector3.one * (3f + 4f * grow) * Mathf.Clamp01(1.6f - t / 2.5f);
            stem.localPosition = new Vector3(0, topY / 2f, 0);
            // The unit cylinder is 2 tall, so a y scale of topY/2 centred at topY/2 spans from the
            // ground to the ball.
            stem.localScale = new Vector3(1.2f + grow, topY / 2f, 1.2f + grow);
            cap.localPosition = new Vector3(0, topY + 0.5f, 0);
            cap.localScale = new Vector3(6f + 6f * grow, 3f + 2f * grow, 6f + 6f * grow);
            // кольцо удара расходится по земле
            ring.localPosition = new Vector3(0, 0.2f, 0);
            float rs = 2f + 22f * Mathf.Clamp01(t / 1.5f);
            ring.localScale = new Vector3(rs, 0.15f, rs);
            ring.gameObject.SetActive(t < 2.5f);
            // затухание: после 6 с эффект сжимается и удаляется
            if (t > 6f)
            {
                // k falls from 1 to 0 between 6 s and 10 s, shrinking the effect to 0.6 scale
                // before it is destroyed.
                float k = Mathf.Clamp01(1f - (t - 6f) / 4f);
                transform.localScale = Vector3.one * (0.6f + 0.4f * k);
                if (k <= 0) Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            if (flashMat != null) Destroy(flashMat);
            if (fireMat != null) Destroy(fireMat);
            if (smokeMat != null) Destroy(smokeMat);
        }
    }
}
