// Stand-in for the Unity engine: the camera's perspective projection and ray casts against mesh
// colliders. It draws nothing; it computes for real which point of the map lies under the mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A perspective camera looking along its transform's +z (vertical field of view in degrees).</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Always the screen's ratio and not settable from game code, unlike Unity's Camera.aspect,
        /// which is public and can be set.
        /// </summary>
        internal float aspect { get { return Screen.width / (float)Screen.height; } }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Scene.cameras)
                    if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        float TanHalf { get { return (float)Math.Tan(fieldOfView * Math.PI / 360.0); } }

        /// <summary>Screen pixels (origin bottom-left) to a world ray starting on the near plane.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = pos.x / Screen.width * 2f - 1f, ny = pos.y / Screen.height * 2f - 1f;
            float th = TanHalf;
            Vector3 local = new Vector3(nx * th * aspect, ny * th, 1f);
            Quaternion rot = transform.rotation;
            Vector3 dir = (rot * local).normalized;
            Vector3 origin = transform.position + rot * (local * nearClipPlane);
            return new Ray(origin, dir);
        }

        /// <summary>World point to screen pixels (origin bottom-left); z is the depth along the view in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float th = TanHalf;
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = z < 0f ? -1e-6f : 1e-6f;
            float nx = local.x / (z * th * aspect), ny = local.y / (z * th);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest hit within maxDistance on the triangles of enabled MeshColliders of active
        /// objects, in world space (both faces count).
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            bool any = false;
            float best = maxDistance;
            foreach (MeshCollider mc in Scene.colliders)
            {
                if (mc.destroyed || !mc.enabled || !mc.gameObject.activeInHierarchy) continue;
                Mesh m = mc.sharedMesh;
                if (m == null || m.tris.Length < 3) continue;
                Matrix4x4 toWorld = mc.transform.localToWorldMatrix;
                Matrix4x4 toLocal = toWorld.inverse;
                // In local space the ray keeps its parameter: world point = toWorld(o + t d).
                Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
                if (!HitsBox(o, d, m.boundsMin, m.boundsMax, best)) continue;
                if (m.tree == null || m.tree.version != m.version) m.tree = TriangleTree.Build(m);
                int tri = m.tree.Cast(m, o, d, ref best);
                if (tri < 0) continue;
                any = true;
                Vector3 a = m.verts[m.tris[tri]];
                Vector3 n = toWorld.MultiplyVector(Vector3.Cross(m.verts[m.tris[tri + 1]] - a, m.verts[m.tris[tri + 2]] - a)).normalized;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * best, normal = n, distance = best, collider = mc };
            }
            return any;
        }

        internal static bool HitsBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float maxT)
        {
            float t0 = 0f, t1 = maxT;
            for (int k = 0; k < 3; k++)
            {
                float ok = k == 0 ? o.x : k == 1 ? o.y : o.z, dk = k == 0 ? d.x : k == 1 ? d.y : d.z;
                float lk = (k == 0 ? lo.x : k == 1 ? lo.y : lo.z) - 1e-4f, hk = (k == 0 ? hi.x : k == 1 ? hi.y : hi.z) + 1e-4f;
                if (Math.Abs(dk) < 1e-12f) { if (ok < lk || ok > hk) return false; continue; }
                float a = (lk - ok) / dk, b = (hk - ok) / dk;
                if (a > b) { float s = a; a = b; b = s; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    /// <summary>A bounding-volume tree over a mesh's triangles, so a ray tests only the triangles near it.</summary>
    internal sealed class TriangleTree
    {
        struct Node { public Vector3 lo, hi; public int left, right, start, count; }

        internal int version;
        readonly List<Node> nodes = new List<Node>();
        int[] order;          // first index of each triangle in Mesh.tris, grouped by leaf

        internal static TriangleTree Build(Mesh m)
        {
            TriangleTree t = new TriangleTree { version = m.version };
            int n = m.tris.Length / 3;
            t.order = new int[n];
            Vector3[] c = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                t.order[i] = i * 3;
                c[i] = (m.verts[m.tris[i * 3]] + m.verts[m.tris[i * 3 + 1]] + m.verts[m.tris[i * 3 + 2]]) / 3f;
            }
            float[] keys = new float[n];
            t.Split(m, c, keys, 0, n);
            return t;
        }

        // Adds the node for order[start..start+count) and returns its index.
        int Split(Mesh m, Vector3[] centre, float[] keys, int start, int count)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            Vector3 clo = lo, chi = hi;
            for (int i = start; i < start + count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = m.verts[m.tris[order[i] + k]];
                    lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                    hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
                }
                Vector3 cc = centre[order[i] / 3];
                clo = new Vector3(Math.Min(clo.x, cc.x), Math.Min(clo.y, cc.y), Math.Min(clo.z, cc.z));
                chi = new Vector3(Math.Max(chi.x, cc.x), Math.Max(chi.y, cc.y), Math.Max(chi.z, cc.z));
            }
            int index = nodes.Count;
            nodes.Add(new Node { lo = lo, hi = hi, left = -1, right = -1, start = start, count = count });
            if (count <= 8) return index;
            Vector3 ext = chi - clo;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            for (int i = start; i < start + count; i++)
            {
                Vector3 cc = centre[order[i] / 3];
                keys[i] = axis == 0 ? cc.x : axis == 1 ? cc.y : cc.z;
            }
            Array.Sort(keys, order, start, count);
            int half = count / 2;
            int l = Split(m, centre, keys, start, half);
            int r = Split(m, centre, keys, start + half, count - half);
            Node node = nodes[index];
            node.left = l; node.right = r;
            nodes[index] = node;
            return index;
        }

        /// <summary>The nearest triangle hit closer than best (best becomes its distance), or -1.</summary>
        internal int Cast(Mesh m, Vector3 o, Vector3 d, ref float best)
        {
            int hit = -1;
            Stack<int> stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node node = nodes[stack.Pop()];
                if (!Physics.HitsBox(o, d, node.lo, node.hi, best)) continue;
                if (node.left >= 0) { stack.Push(node.left); stack.Push(node.right); continue; }
                for (int i = node.start; i < node.start + node.count; i++)
                {
                    int ti = order[i];
                    Vector3 a = m.verts[m.tris[ti]], e1 = m.verts[m.tris[ti + 1]] - a, e2 = m.verts[m.tris[ti + 2]] - a;
                    Vector3 pv = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (Math.Abs(det) < 1e-12f) continue;
                    float inv = 1f / det;
                    Vector3 tv = o - a;
                    float u = Vector3.Dot(tv, pv) * inv;
                    if (u < 0f || u > 1f) continue;
                    Vector3 qv = Vector3.Cross(tv, e1);
                    float w = Vector3.Dot(d, qv) * inv;
                    if (w < 0f || u + w > 1f) continue;
                    float dist = Vector3.Dot(e2, qv) * inv;
                    if (dist < 0f || dist > best) continue;
                    best = dist;
                    hit = ti;
                }
            }
            return hit;
        }
    }
}
