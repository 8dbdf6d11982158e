using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Guilds
{
    /// <summary>Builds the model of a guild building from copies of vanilla pieces: each copy is
    /// taken from the prefab registry, stripped of its logic and put in place. The costs of the
    /// pieces used are added up, the furniture spots are recorded.</summary>
    internal class KitBuilder
    {
        /// <summary>
        /// Created lazily so that a layout with no furniture adds no empty preview group.
        /// </summary>
        private Transform _preview;

        public readonly List<string> Missing = new List<string>();
        public readonly List<FurnitureSpot> Spots = new List<FurnitureSpot>();
        /// <summary>
        /// Item prefab name to summed amount over every piece copied with its cost, including the
        /// access sign and furniture.
        /// </summary>
        public readonly Dictionary<string, float> Cost = new Dictionary<string, float>();

        /// <summary>
        /// Target is where Group puts new parts and can be moved by a layout; _model stays the
        /// model root, where the furniture preview always hangs.
        /// </summary>
        public Transform Root; public Transform Target;
        private readonly Transform _model;
        private readonly int _layer;
        private readonly GameObject _holder;

        public KitBuilder(Transform root, Transform model, int layer)
        {
            Root = root; Target = model; _model = model; _layer = layer;
            _holder = new GameObject("Guilds_KitHolder");
            // The holder is inactive so copies made under it run no Awake or Start of their own
            // before their logic is stripped.
            _holder.SetActive(false);
        }

        public void Finish()
        {
            Object.DestroyImmediate(_holder);
        }

        private Transform Group(string name)
        {
            GameObject g = new GameObject(name);
            g.layer = _layer;
            g.transform.SetParent(Target, false);
            return g.transform;
        }

        private Transform Preview
        {
            get
            {
                if (_preview == null)
                {
                    GameObject g = new GameObject("FurniturePreview");
                    g.layer = _layer;
                    g.transform.SetParent(_model, false);
                    _preview = g.transform;
                }
                return _preview;
            }
        }

        private GameObject Clone(string prefab, out GameObject src)
        {
            src = PrefabManager.Instance.GetPrefab(prefab);
            if (src == null)
            {
                // Each missing prefab is listed once however often the layout asks for it; the
                // caller then skips that part.
                if (!Missing.Contains(prefab)) { Missing.Add(prefab); }
                return null;
            }
            GameObject inst = Object.Instantiate(src, _holder.transform, false);
            inst.name = prefab;
            Strip(inst);
            // The copy is reset to the holder's origin so later placement sets its pose from zero.
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            return inst;
        }

        private void AddCost(GameObject src)
        {
            Piece p = src != null ? src.GetComponent<Piece>() : null;
            if (p == null || p.m_resources == null) { return; }
            foreach (Piece.Requirement r in p.m_resources)
            {
                // Empty, itemless or non-positive requirements add nothing.
                if (r == null || r.m_resItem == null || r.m_amount <= 0) { continue; }
                string k = r.m_resItem.name;
                float old;
                Cost.TryGetValue(k, out old);
                Cost[k] = old + r.m_amount;
            }
        }

        /// <summary>Puts a copy of a vanilla piece at a pivot, turned by yaw, and records it as a furniture spot.</summary>
        public void Put(string prefab, Vector3 pivot, float yaw)
        {
            GameObject src;
            GameObject inst = Clone(prefab, out src);
            if (inst == null) { return; }
            // Furniture is only a preview inside the building, so its colliders go; it must not
            // block or be hit.
            foreach (Collider c in inst.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(c); }
            inst.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            inst.transform.localPosition = pivot;
            // Position and rotation are set first and kept local, so the pivot is relative to the
            // model.
            inst.transform.SetParent(Preview, false);
            AddCost(src);
            FurnitureSpot spot = new FurnitureSpot { Prefab = prefab, Pos = pivot, Yaw = yaw };
            Spots.Add(spot);
        }

        /// <summary>Furniture settled on a ground point: its own bottom at that point, centred over it.</summary>
        public void Furnish(string prefab, Vector3 ground, float yaw)
        {
            GameObject src = PrefabManager.Instance.GetPrefab(prefab);
            // The prefab is checked here because Clone would return null and the bounds below
            // would fail on it.
            if (src == null) { if (!Missing.Contains(prefab)) { Missing.Add(prefab); } return; }
            GameObject g = Clone(prefab, out _);
            Bounds b = LocalBounds(g.transform, _holder.transform);
            // The probe copy serves only for measuring and is removed; Put makes the copy that
            // stays.
            Object.DestroyImmediate(g);
            Vector3 c = Quaternion.Euler(0f, yaw, 0f) * b.center;
            // Example: a bounds centre of (0.5, 0.4, 0) with its bottom at -0.1, yaw 0, ground (2,
            // 0, 3) gives the pivot (1.5, 0.1, 3), so the bottom rests on the ground and the
            // centre sits over it.
            Put(prefab, new Vector3(ground.x - c.x, ground.y - b.min.y, ground.z - c.z), yaw);
        }

        /// <summary>The access point of a building: a vanilla sign with a box collider around it.</summary>
        public void Access(Vector3 center, float yaw)
        {
            Transform part = Group("Access");
            GameObject src;
            GameObject sign = Clone("sign_notext", out src);
            if (sign != null)
            {
                sign.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                sign.transform.localPosition = center;
                sign.transform.SetParent(part, false);
                AddCost(src);
            }

            // A thin box over the sign, so the cursor hits the access point.
            BoxCollider bc = part.gameObject.AddComponent<BoxCollider>();
            bc.center = center;
            // The box is about 1.05 by 0.55 by 0.16, turned by yaw; at yaw 90 width and depth
            // swap. Absolute values are needed because a rotated size can come out negative.
            Vector3 gb = Quaternion.Euler(0f, yaw, 0f) * new Vector3(1.05f, 0.55f, 0.16f);
            bc.size = new Vector3(Mathf.Abs(gb.x), Mathf.Abs(gb.y), Mathf.Abs(gb.z));
        }

        public void Snap(Vector3 pos)
        {
            GameObject o = new GameObject("_snappoint");
            o.tag = "snappoint";
            o.layer = _layer;
            o.transform.SetParent(Root, false);
            o.transform.localPosition = pos;
            // The snap point is inactive and sits on the root, so it lies outside the model while
            // its tag still marks it as a snap point.
            o.SetActive(false);
        }

        private static bool Keep(Component c)
        {
            return c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer
                || c is Collider || c is LODGroup || c is ParticleSystem || c is ParticleSystemRenderer;
        }

        /// <summary>A copy keeps only its visuals and colliders: no logic, no snap points, no worn or broken model.</summary>
        private static void Strip(GameObject inst)
        {
            WearNTear wnt = inst.GetComponent<WearNTear>();
            // The worn and the broken model go; only the new one stays.
            if (wnt != null)
            {
                // The new model is never destroyed, even when worn or broken points at the same
                // object.
                if (wnt.m_worn != null && wnt.m_worn != wnt.m_new) { Object.DestroyImmediate(wnt.m_worn); }
                if (wnt.m_broken != null && wnt.m_broken != wnt.m_new) { Object.DestroyImmediate(wnt.m_broken); }
            }
            List<GameObject> snaps = new List<GameObject>();
            foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
            {
                if (t != inst.transform && t.CompareTag("snappoint")) { snaps.Add(t.gameObject); }
            }
            foreach (GameObject s in snaps) { Object.DestroyImmediate(s); }
            // At most four passes: behaviours are removed before the ZNetView and plain
            // components, since some of them depend on others and would block or break their
            // removal. Passes stop once a pass from the third on finds nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (Component c in inst.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || Keep(c)) { continue; }
                    // First pass: behaviours other than the ZNetView.
                    if (pass == 0 && (!(c is MonoBehaviour) || c is ZNetView)) { continue; }
                    // Second pass: the remaining behaviours; later passes: everything else not kept.
                    if (pass == 1 && !(c is MonoBehaviour)) { continue; }
                    any = true;
                    // A failed removal is ignored so one component cannot stop the strip; a later
                    // pass tries again.
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
                if (!any && pass >= 2) { break; }
            }
            // Vanilla triggers are interaction spots; they go, the physical colliders stay.
            foreach (Collider c in inst.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger) { UnityEngine.Object.DestroyImmediate(c); }
            }
        }

        /// <summary>Bounds of a copy in the holder's space, for the ground it will stand on.</summary>
        private static Bounds LocalBounds(Transform t, Transform space)
        {
            // The bounds start from the first corner found, not from the origin, so a model away
            // from zero gets no stretch toward it.
            bool first = false;
            Bounds result = new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 toCopy = space.worldToLocalMatrix;
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) { continue; }
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Meshes drawn with a snow shader are left out of the bounds.
                if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.shader != null
                    && mr.sharedMaterial.shader.name.IndexOf("Snow", System.StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                Matrix4x4 m = toCopy * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    if (!first) { result = new Bounds(w, Vector3.zero); first = true; }
                    else { result.Encapsulate(w); }
                }
            }
            // With no usable mesh, a unit box resting on the floor is returned, so Furnish still
            // places the piece sensibly.
            return first ? result : new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
        }

    }
}
