/*
 * Drives a day cycle, random weather and fog from one per-frame Apply. Update advances the time of
 * day only during unpaused play, while the weather timer runs regardless. Apply derives sun angle,
 * colour and intensity, ambient light, fog and the night level from the time of day and the rain
 * fade, and positions the rain emitter over the camera pivot. Init must run before Update has any
 * light to drive.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // Sky and weather: a moving sun whose arc drives day/night (warm dusk, cool moonlight),
    // distance fog that matches the horizon, and random rain that follows the camera.
    public class EnvironmentFx : MonoBehaviour
    {
        public bool raining;

        private Light sun;
        private ParticleSystem rain;
        /// <summary>
        /// The first weather decision happens after 50 s.
        /// </summary>
        private float rainFade, weatherTimer = 50f;

        public float dayLength = 150f;  // seconds per in-game day
        public float timeOfDay = 0.35f;

        public void Init()
        {
            // Reuses the scene's directional light if one with this name exists; otherwise creates
            // one.
            GameObject sunGo = GameObject.Find("Directional Light");
            if (sunGo != null)
                sun = sunGo.GetComponent<Light>();
            if (sun == null)
            {
                GameObject s = new GameObject("Sun");
                s.transform.SetParent(transform, false);
                sun = s.AddComponent<Light>();
                sun.type = LightType.Directional;
            }
            sun.shadows = Settings.Shadows ? LightShadows.Soft : LightShadows.None;
            RenderSettings.sun = sun;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            // Starting fog values; once a camera exists, Apply overwrites them each frame from its
            // distance.
            RenderSettings.fogStartDistance = 180f;
            RenderSettings.fogEndDistance = 900f;
            BuildRain();
            Apply();
        }

        private void BuildRain()
        {
            GameObject go = new GameObject("Rain");
            go.transform.SetParent(transform, false);
            // Rotated 90° about x so the flat emitter box lies horizontal.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            rain = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = rain.main;
            m.startLifetime = 1.2f;
            m.startSpeed = 28f;
            m.startSize = 0.08f;
            m.startColor = new Color(0.75f, 0.82f, 0.95f, 0.55f);
            m.maxParticles = 4000;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = rain.emission;
            // Emits nothing until Apply sets a rate from the rain fade.
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule sh = rain.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(70f, 70f, 1f);
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 6f;
            r.velocityScale = 0.02f;
            r.sharedMaterial = Visuals.ParticleMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Update()
        {
            GameManager g = GameManager.I;
            float dt = Time.deltaTime;
            if (g != null && g.playing && g.speed > 0)
                timeOfDay = Mathf.Repeat(timeOfDay + dt / dayLength, 1f);
            weatherTimer -= dt;
            if (weatherTimer <= 0f)
            {
                // Rain always stops at the end of a spell. Dry weather turns to rain 40% of the
                // time; otherwise it stays dry for another period.
                raining = !raining && UnityEngine.Random.value < 0.4f;
                weatherTimer = raining ? UnityEngine.Random.Range(20f, 45f) : UnityEngine.Random.Range(50f, 110f);
            }
            // Rain fades in or out over 2.5 s.
            rainFade = Mathf.MoveTowards(rainFade, raining ? 1f : 0f, dt * 0.4f);
            Apply();
        }

        private void Apply()
        {
            if (sun == null)
                return;
            // timeOfDay 0 gives -1, 0.25 gives 0 (sunrise), 0.5 gives 1 and 0.75 gives 0 again.
            float elev = Mathf.Sin((timeOfDay - 0.25f) * Mathf.PI * 2f);   // -1 midnight .. 1 noon
            // day reaches 0 at elev ≈ -0.083 and 1 at elev 0.25, so twilight covers only a narrow
            // band around the horizon.
            float day = Mathf.Clamp01(elev * 3f + 0.25f);                  // brief twilights
            float night = 1f - day;
            // Elevation 0..1 maps the sun pitch from 12° to 62°. Below the horizon it is held at
            // 12°, so the light never shines up from under the ground.
            float pitch = Mathf.Lerp(12f, 62f, Mathf.Clamp01(elev));
            if (elev < 0f)
                pitch = 12f;
            sun.transform.rotation = Quaternion.Euler(pitch, timeOfDay * 360f - 90f, 0f);

            Color noon = new Color(1f, 0.97f, 0.9f);
            Color dusk = new Color(1f, 0.6f, 0.35f);
            Color moon = new Color(0.45f, 0.55f, 0.85f);
            // Above half daylight the colour blends dusk toward noon; below it, moon toward dusk.
            Color sc = day > 0.5f ? Color.Lerp(dusk, noon, (day - 0.5f) * 2f) : Color.Lerp(moon, dusk, day * 2f);
            // Full rain dims sun and ambient light by 45%.
            float wxLight = 1f - rainFade * 0.45f;
            sun.color = sc;
            sun.intensity = Mathf.Lerp(0.28f, 1.25f, day) * wxLight;
            RenderSettings.ambientLight = Color.Lerp(new Color(0.12f, 0.15f, 0.26f), new Color(0.55f, 0.58f, 0.62f), day) * wxLight;

            GameManager g = GameManager.I;
            if (g != null && g.cam != null)
            {
                // push fog out on a pulled-back camera so high altitude doesn't read as ground fog
                float dist = g.cam.distance;
                RenderSettings.fogStartDistance = 180f + dist * 1.2f;
                RenderSettings.fogEndDistance = 900f + dist * 4f;
            }
            RenderSettings.fogColor = Color.Lerp(new Color(0.05f, 0.07f, 0.13f),
                                                 Color.Lerp(new Color(0.65f, 0.75f, 0.88f), new Color(0.55f, 0.58f, 0.62f), rainFade), day);
            // Night is scaled by 1.6, so night visuals reach full strength while some daylight
            // remains.
            Visuals.SetNight(Mathf.Clamp01(night * 1.6f));

            if (rain != null)
            {
                ParticleSystem.EmissionModule em = rain.emission;
                em.rateOverTime = rainFade * 1800f;
                if (g != null && g.cam != null)
                {
                    Vector3 p = g.cam.pivot;
                    // The rain box widens with zoom within 25..140 and rides 12..60 units above
                    // the pivot.
                    float span = Mathf.Clamp(g.cam.distance * 0.9f, 25f, 140f);
                    rain.transform.position = new Vector3(p.x, p.y + Mathf.Clamp(g.cam.distance * 0.5f, 12f, 60f), p.z);
                    ParticleSystem.ShapeModule sh = rain.shape;
                    sh.scale = new Vector3(span, span, 1f);
                }
            }
        }
    }
}
