/*
 * Orbit camera around a ground pivot. Update turns input into a target pivot, yaw, pitch and
 * target distance, clamps them to the map, and eases the pivot, distance and ground height toward
 * them. Apply then places the lens behind the pivot and keeps it above terrain. Init must run
 * first; until then Update does nothing. Focus and Jump only set targets, though Jump also snaps
 * the pivot's x and z.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // RTS-style camera over a {0,0,W,H} world: keyboard pan, middle-drag pan, right-drag orbit, wheel zoom.
    public class CameraController : MonoBehaviour
    {
        public Camera cam;
        public Vector3 pivot;          // ground point the camera looks at
        public float yaw;              // degrees, 0 = looking towards +z
        public float pitch = 55f;
        public float distance = 70f;
        public float minDistance = 7f;
        public float maxDistance = 230f;
        public bool blockScroll;       // mouse over UI

        private MapData map;
        private float targetDistance;
        private Vector3 targetPivot;

        public void Init(Camera c, MapData m)
        {
            cam = c;
            map = m;
            pivot = targetPivot = new Vector3(m.WorldW / 2f, 0f, m.WorldH / 2f);
            // Maximum zoom scales with maps wider than 128: a width of 256 gives 460.
            maxDistance = 230f * Mathf.Max(1f, m.W / 128f);
            // Play starts zoomed out to 80% of the maximum.
            targetDistance = distance = maxDistance * 0.8f;
            cam.farClipPlane = Mathf.Max(1500f, maxDistance * 4f);
            cam.nearClipPlane = 0.3f;
            cam.fieldOfView = 45f;
            Apply();
        }

        public void Focus(Vector3 p, float dist = -1f)
        {
            targetPivot = new Vector3(p.x, 0f, p.z);
            if (dist > 0)
                targetDistance = dist;
        }

        public void Jump(Vector3 p)
        {
            targetPivot = new Vector3(p.x, 0f, p.z);
            pivot.x = p.x;
            pivot.z = p.z;
        }

        void Update()
        {
            if (cam == null || map == null)
                return;
            float dt = Time.unscaledDeltaTime;

            // pan: move axis
            Vector2 m = In.MoveAxis;
            Quaternion flat = Quaternion.Euler(0f, yaw, 0f);
            // Pan speed is proportional to distance, so panning covers a similar share of the
            // screen at any zoom.
            float panSpeed = distance * 0.9f * (In.Shift ? 2f : 1f) * Settings.CamSpeed;
            targetPivot += flat * new Vector3(m.x, 0f, m.y) * panSpeed * dt;

            // pan: middle drag
            if (In.MiddleHeld)
            {
                Vector2 d = In.MouseDelta;
                // Moves against the mouse delta, so the ground follows the cursor.
                targetPivot -= flat * new Vector3(d.x, 0f, d.y) * distance * 0.0016f;
            }

            // rotate: rotate axis + right drag
            yaw += In.RotateAxis * 80f * dt * Settings.CamSpeed;
            if (In.RightHeld)
            {
                Vector2 d = In.MouseDelta;
                yaw += d.x * 0.25f;
                // Pitch is kept between 25° and 85°, between a shallow view and almost straight
                // down.
                pitch = Mathf.Clamp(pitch - d.y * 0.2f, 25f, 85f);
            }

            // zoom: wheel + zoom axis
            float sc = blockScroll ? 0f : In.Scroll;
            if (Mathf.Abs(sc) > 0.001f)
                targetDistance *= 1f - sc * 0.12f;
            float zk = In.ZoomAxis;
            if (Mathf.Abs(zk) > 0.001f)
                targetDistance *= 1f - zk * 1.2f * dt;
            targetDistance = Mathf.Clamp(targetDistance, minDistance, maxDistance);
            targetPivot.x = Mathf.Clamp(targetPivot.x, 0f, map.WorldW);
            targetPivot.z = Mathf.Clamp(targetPivot.z, 0f, map.WorldH);

            // smooth
            float k = 1f - Mathf.Exp(-12f * dt);
            pivot.x = Mathf.Lerp(pivot.x, targetPivot.x, k);
            pivot.z = Mathf.Lerp(pivot.z, targetPivot.z, k);
            distance = Mathf.Lerp(distance, targetDistance, k);
            // The pivot rises with terrain but never goes below height 0.
            float gy = Mathf.Max(0f, map.SampleY(pivot.x, pivot.z));
            pivot.y = Mathf.Lerp(pivot.y, gy, k);
            // The near plane scales with zoom between 0.3 and 8, keeping depth precision at high
            // altitude.
            cam.nearClipPlane = Mathf.Clamp(distance * 0.03f, 0.3f, 8f);
            cam.farClipPlane = Mathf.Max(new[] {1500f, maxDistance * 4f, distance * 8f});
            Apply();
        }

        private void Apply()
        {
            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 p = pivot + rot * new Vector3(0f, 0f, -distance);
            // don't dip the lens under raised terrain
            if (map != null && p.x > 0f && p.z > 0f && p.x < map.WorldW && p.z < map.WorldH)
            {
                float h = map.SampleY(p.x, p.z) + 1.5f;
                if (p.y < h)
                    p.y = h;
            }
            cam.transform.SetPositionAndRotation(p, Quaternion.LookRotation(pivot - p, Vector3.up));
        }
    }
}
