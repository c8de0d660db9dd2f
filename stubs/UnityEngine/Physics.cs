// Stand-in for Unity's physics queries (rays against enabled box colliders only), colliders, layers,
// and the navmesh (there is none).
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Size = Vector3.one;
        [SerializeField] Vector3 m_Center;

        public Vector3 size { get => m_Size; set => m_Size = value; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
    }

    public class TerrainCollider : Collider
    {
        [SerializeField] TerrainData m_TerrainData;

        public TerrainData terrainData { get => m_TerrainData; set => m_TerrainData = value; }
    }

    // Only held: the game's characters carry one, and the extractor tells props by it.
    public class CharacterController : Collider
    {
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Raycast(origin, direction, out hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The nearest enabled BoxCollider, active in a loaded scene, on a layer of the mask; a ray that
        // starts inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal;
            float best = maxDistance;
            bool found = false;
            // Only BoxCollider components are tested here, whereas Unity tests every kind of
            // collider, including mesh, sphere, capsule and terrain colliders.
            foreach (BoxCollider box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                GameObject go = box.gameObject;
                if (!box.enabled || (box.isTrigger && !triggers) || (layerMask & (1 << go.layer)) == 0) continue;
                if (!go.activeInHierarchy || !go.scene.isLoaded) continue;
                Transform t = box.transform;
                Vector3 lo = t.InverseTransformPoint(origin) - box.center, ld = t.InverseTransformVector(dir), lh = box.size * 0.5f;
                float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z }, half = { lh.x, lh.y, lh.z }, n = new float[3];
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-12f)
                    {
                        miss = Math.Abs(o[i]) > half[i];
                        continue;
                    }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                    miss = enter > exit;
                }
                if (miss || axis < 0 || enter < 0f || enter > best) continue;
                Vector3 s3 = t.lossyScale;
                n[axis] = d[axis] > 0f ? -1f : 1f;
                best = enter;
                found = true;
                hitInfo.m_Normal = (t.rotation * Transform.DivScale(new Vector3(n[0], n[1], n[2]), s3)).normalized;
                hitInfo.m_Point = origin + dir * enter;
                hitInfo.m_Distance = enter;
                hitInfo.m_Collider = box;
            }
            return found;
        }

    }

    public struct LayerMask
    {
        // The one layer table, shared with the game's masks.
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "LargeEnvironment", "Characters", "Terrain", "Interactions", "Items", "", "", "",
            "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "",
        };

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) { return new LayerMask { m_Mask = mask }; }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        // There is no navmesh.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            return false;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// This is always false in this stub, because there is no navmesh; in Unity it is true once
        /// the agent has been placed on a navmesh.
        /// </summary>
        public bool isOnNavMesh => false;
    }
}
