/*
 * Holds two meshes and destroys both on Free or when the component is destroyed; nulling them
 * makes a repeat call do nothing.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    public class BakedMeshes : MonoBehaviour
    {
        public Mesh normal, glow;
        public void Free()
        {
            if (normal) Destroy(normal);
            if (glow) Destroy(glow);
            normal = glow = null;
        }
        void OnDestroy() { Free(); }
    }
}
