/*
 * Builds non-interactive preview copies of a prefab under a given parent. Instantiation uses the
 * same guarding as Footing: terrain modifier, terrain operations and network-view setup are
 * suppressed for the clone only. The clone then keeps the prefab's name, and an ItemDrop root gets
 * MakePiece(false). Strip removes or disables physics, lights, effects, sound, colliders and
 * shadows. Finally it shows a `_GhostOnly` child and moves the whole hierarchy onto the "ghost"
 * layer.
 */
using UnityEngine;

namespace Briledex.Core.Placement
{
    internal static class Ghosts
    {
        /// <summary>
        /// -1 means not yet looked up; if NameToLayer itself returns -1, the lookup repeats on each
        /// access.
        /// </summary>
        private static int _layer = -1;

        private static int Layer
        {
            get
            {
                if (_layer < 0)
                    _layer = LayerMask.NameToLayer("ghost");
                return _layer;
            }
        }

        /// <summary>
        /// worldPositionStays false keeps the prefab's local position, rotation and scale relative
        /// to parent.
        /// </summary>
        internal static GameObject Make(GameObject prefab, Transform parent)
        {
            TerrainModifier mod = prefab.GetComponentInChildren<TerrainModifier>();
            bool modWasEnabled = mod != null && mod.enabled;
            if (mod != null)
                mod.enabled = false;

            // The static flags stay raised only for the Instantiate call, and finally lowers them
            // even when it throws.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try
            {
                ghost = Object.Instantiate(prefab, parent, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
                if (mod != null)
                    mod.enabled = modWasEnabled;
            }
            // Instantiate names the clone with a "(Clone)" suffix; resetting it keeps name-keyed
            // lookups, such as Footing's cache, matching.
            ghost.name = prefab.name;
            ghost.GetComponent<ItemDrop>()?.MakePiece(false);
            Strip(ghost);
            return ghost;
        }

        private static void Strip(GameObject ghost)
        {
            // Joints are destroyed before the Rigidbodies they depend on.
            foreach (var j in ghost.GetComponentsInChildren<Joint>(true))
                Object.Destroy(j);
            foreach (var rb in ghost.GetComponentsInChildren<Rigidbody>(true))
                Object.Destroy(rb);
            foreach (var pf in ghost.GetComponentsInChildren<ParticleSystemForceField>(true))
                Object.Destroy(pf);
            foreach (var d in ghost.GetComponentsInChildren<Demister>(true))
                Object.Destroy(d);
            foreach (var t in ghost.GetComponentsInChildren<TerrainModifier>(true))
                Object.Destroy(t);
            foreach (var g in ghost.GetComponentsInChildren<GuidePoint>(true))
                Object.Destroy(g);
            foreach (var l in ghost.GetComponentsInChildren<LightLod>(true))
                Object.Destroy(l);
            foreach (var f in ghost.GetComponentsInChildren<LightFlicker>(true))
                Object.Destroy(f);
            foreach (var light in ghost.GetComponentsInChildren<Light>(true))
                Object.Destroy(light);
            foreach (var w in ghost.GetComponentsInChildren<WispSpawner>(true))
                Object.Destroy(w);
            // Sound and windmill components are only disabled, not destroyed.
            foreach (var audio in ghost.GetComponentsInChildren<AudioSource>(true))
                audio.enabled = false;
            foreach (var sfx in ghost.GetComponentsInChildren<ZSFX>(true))
                sfx.enabled = false;
            foreach (var wm in ghost.GetComponentsInChildren<Windmill>(true))
                wm.enabled = false;
            // Deactivates each particle system's whole GameObject, which also hides any children
            // under it.
            foreach (var ps in ghost.GetComponentsInChildren<ParticleSystem>(true))
                ps.gameObject.SetActive(false);
            // Disabled colliders keep the ghost out of physics contacts and raycasts.
            foreach (var col in ghost.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            foreach (var b in ghost.GetComponentsInChildren<Behaviour>(true))
            {
                // Matched by type name, so no compile-time reference to that cloth type is needed.
                if (b != null && b.GetType().Name == "MagicaCloth")
                    b.enabled = false;
            }
            foreach (var r in ghost.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Find without a slash searches only the root's direct children.
            ghost.transform.Find("_GhostOnly")?.gameObject.SetActive(true);
            // Includes the root and inactive children.
            foreach (var t in ghost.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = Layer;
        }
    }
}
