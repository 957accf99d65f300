using System;
using UnityEngine;
using UnityEngine.Rendering;
using Belvavio.Core.Items;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Swaps which costume the tamer is wearing: the costume prefab is
    /// instantiated under the model root, replacing whatever was there.
    ///
    /// Wardrobe and equipped costume are read from and written to the shared
    /// SaveSession, so the choice survives a relaunch — nothing here persists a
    /// second copy of it.
    /// </summary>
    public class TamerAppearance : MonoBehaviour
    {
        [SerializeField] private CostumeCatalog catalog;

        [Tooltip("Parent for the instantiated costume; the standin itself is never moved")]
        [SerializeField] private Transform modelRoot;

        // One shared controller drives every costume unless the costume brings
        // its own override.
        [SerializeField] private RuntimeAnimatorController controller;

        private GameObject model;

        /// <summary>The catalog this character draws its wardrobe from. Shared
        /// asset, read-only at runtime.</summary>
        public CostumeCatalog Catalog => catalog;

        /// <summary>Meshes currently worn on top of the costume, for removal on the
        /// next refresh. Only these are destroyed — never a child that did not
        /// come from TamerAppearance.</summary>
        private readonly System.Collections.Generic.List<SkinnedMeshRenderer> outfit =
            new System.Collections.Generic.List<SkinnedMeshRenderer>();

        /// <summary>The model currently worn. Null only before the first equip.</summary>
        public CostumeDef Current { get; private set; }

        /// <summary>Animator of the costume now on screen.</summary>
        public Animator CurrentAnimator { get; private set; }

        public event Action<CostumeDef> Changed;
        
        // ---------------------------------------------------- ground contact

        [Header("Ground snap")]
        [SerializeField, Tooltip("Keep the lowest foot on the ground every frame (models / clips disagree on hip height)")]
        private bool groundSnap = true;
        [SerializeField] private float snapSpeed = 18f;
        [SerializeField] private float maxSnap = 0.6f;

        // Per-costume, because every pack ships its own skeleton. Built once per
        // equip in MeasureFeet() from the inverse bind poses, so the estimate does
        // not depend on any particular clip keying the foot to the floor.
        private readonly System.Collections.Generic.List<FootRef> feet =
            new System.Collections.Generic.List<FootRef>();
        private readonly RaycastHit[] hits = new RaycastHit[8];

        private struct FootRef { public Transform bone; public float sole; }


        /// <summary>
        /// Null while no save session exists; every reader below handles that case.
        /// </summary>
        private SaveData Save => SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        /// <summary>
        /// Rebuild the worn outfit from the equipped set. Called on every equip
        /// and bag change, so wearing a piece puts it on instantly.
        /// </summary>
        public void RefreshOutfit()
        {
            // Destroy is deferred to the end of the frame, so the old pieces stay visible for the
            // rest of this frame.
            foreach (var old in outfit)
                if (old != null)
                    Destroy(old.gameObject);
            outfit.Clear();

            var outfits = OutfitCatalog.Instance;
            var save = SaveSession.Instance;
            if (model == null || outfits == null || save == null)
                return;

            // Without save data the gender is an empty string, and the catalog lookups receive it
            // as given.
            string gender = Save != null ? Save.gender : "";
            foreach (string id in save.Bag.Equipped)
            {
                var entry = outfits.Find(id, gender);
                if (entry != null)
                    outfit.AddRange(OutfitAttacher.Attach(model, entry.piece, entry.material));
            }
        }

        void OnDestroy()
        {
            if (watchedBag != null) watchedBag.Changed -= RefreshOutfit;
        }

        BagState watchedBag;

        void Start()
        {
            // Follow bag changes once a save session is loaded; the null check
            // prevents subscribing twice.
            if (SaveSession.Instance != null && watchedBag == null)
            {
                watchedBag = SaveSession.Instance.Bag;
                watchedBag.Changed += RefreshOutfit;
            }

            // Returns early when something has already equipped a costume before Start, so that
            // choice is not overwritten by the saved one.
            if (Current != null || catalog == null)
                return;

            // Wear the saved costume when it fits the saved gender and is not
            // retired; otherwise fall back to the catalog's default.
            string gender = Save != null ? Save.gender : "";
            CostumeDef equipped = Save != null ? catalog.Find(Save.equippedCostume) : null;
            if (equipped != null && !CostumeCatalog.Fits(equipped, gender))
                equipped = null;
            if (equipped != null && Retired(equipped.id))
                equipped = null;
            // Equip can still refuse, for example when the model prefab is missing or the costume
            // is not owned, and that case falls back too.
            if (equipped == null || !Equip(equipped.id))
            {
                var fallback = catalog.DefaultFor(gender);
                Equip(fallback != null ? fallback.id : null);
            }
        }

        /// <summary>Costumes that are no longer worn as a saved choice.</summary>
        public static bool Retired(string id) =>
            id == "adventurer"
            || id == "adventurer_m";

        /// <summary>True when this tamer's save owns the costume (default-owned
        /// ones always count; unknown ids never do).</summary>
        public bool IsOwned(string id)
        {
            var def = catalog != null ? catalog.Find(id) : null;
            if (def == null)
                return false;
            return def.ownedByDefault || (Save != null && Save.ownedCostumes.Contains(id));
        }

        /// <summary>
        /// Records ownership in the save. Unknown or already-owned ids are a
        /// no-op.
        /// </summary>
        public bool Grant(string id)
        {
            // No save means ownership cannot be recorded, so the grant is refused instead of kept
            // only in memory.
            if (catalog == null || catalog.Find(id) == null || IsOwned(id) || Save == null)
                return false;
            Save.ownedCostumes.Add(id);
            SaveSession.Instance.Persist();
            return true;
        }

        /// <summary>
        /// Wear a costume by id. Rejects unknown, unowned, or modelless entries
        /// and leaves the current model untouched — a bad click in a menu must
        /// not strip the character.
        /// </summary>
        public bool Equip(string id)
        {
            CostumeDef def = catalog != null ? catalog.Find(id) : null;
            // Everything is validated before anything is destroyed, so a refused id leaves the
            // current model and outfit in place.
            if (def == null || def.modelPrefab == null || !IsOwned(id))
                return false;

            if (model != null)
                Destroy(model);

            // Remove EVERY child of the model root, not just the previous `model`
            // reference, so a costume left over from an earlier load cannot stack
            // under the new one.
            if (modelRoot != null)
                for (int i = modelRoot.childCount - 1; i >= 0; i--)
                    Destroy(modelRoot.GetChild(i).gameObject);

            // Local coordinates are kept (worldPositionStays false), so yOffset and scale below
            // are relative to the parent.
            model = Instantiate(def.modelPrefab, modelRoot != null ? modelRoot : transform, false);
            model.name = "Costume_" + def.id;
            model.transform.localPosition = new Vector3(0f, def.yOffset, 0f);
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * def.scale;

            CurrentAnimator = model.GetComponentInChildren<Animator>();
            // Must follow the Animator lookup, because FootBones checks CurrentAnimator to choose
            // humanoid or name matching.
            MeasureFeet();
            if (CurrentAnimator != null)
            {
                // The costume's own override wins over the shared controller;
                // movement is driven by code, not root motion.
                CurrentAnimator.runtimeAnimatorController =
                    def.controllerOverride != null ? def.controllerOverride : controller;
                CurrentAnimator.applyRootMotion = false;

                // The tamer is the protagonist: keep animating and never cull the
                // mesh offscreen.
                CurrentAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Rebind after swapping the controller so the Animator binds to the new model's
                // hierarchy.
                CurrentAnimator.Rebind();
            }

            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;

            // Set before RefreshOutfit and before the Changed event, so both see the new costume.
            Current = def;
            RefreshOutfit();
            // Persists only on an actual change, so re-equipping the same costume costs no save
            // write.
            if (Save != null && Save.equippedCostume != def.id)
            {
                Save.equippedCostume = def.id;
                SaveSession.Instance.Persist();
            }

            Changed?.Invoke(def);
            return true;
        }

        // ---------------------------------------------------- foot reference

        /// <summary>
        /// Find each foot bone's sole offset below its joint: how far down the
        /// skeleton puts the bottom of that foot. Measured rather than assumed
        /// because the packs disagree (some key the foot to the floor, some leave
        /// the whole hip high in every clip).
        /// </summary>
        private void MeasureFeet()
        {
            feet.Clear();

            // The body is the skinned mesh with the most vertices.
            SkinnedMeshRenderer body = null;
            if (model != null)
                foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (smr.sharedMesh != null
                        && (body == null || smr.sharedMesh.vertexCount > body.sharedMesh.vertexCount))
                        body = smr;
            if (body == null) return;

            var mesh = body.sharedMesh;
            var bounds = mesh.bounds;

            float meshBottom = float.MaxValue;
            // Each bit of i picks a side of one axis; for example, i = 5 (binary 101) is the
            // corner at +x, -y, +z. The lowest of the eight world-space corners is the mesh
            // bottom, even when the body is rotated or scaled.
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                meshBottom = Mathf.Min(meshBottom, body.transform.TransformPoint(corner).y);
            }

            var poses = mesh.bindposes;
            var bones = body.bones;
            foreach (var b in FootBones(bones))
            {
                int i = b != null ? Array.IndexOf(bones, b) : -1;
                // A foot the renderer does not skin, or one without a bind pose, is skipped.
                if (i < 0 || i >= poses.Length)
                    continue;

                // The joint's skin position, derived from the bind pose and taken
                // through the actual transform, so mesh node transforms and
                // non-uniform scale are applied the way the renderer applies them.
                var inv = poses[i].inverse;
                // Column 3 of the inverse bind pose is the joint's position in mesh space at bind
                // time.
                var skin = (Vector3)inv.GetColumn(3);
                float jointY = body.transform.TransformPoint(skin).y;

                // Sole is the height of the joint above the mesh bottom, never negative. Example:
                // a joint at 0.09 over a bottom at 0.0 gives 0.09.
                feet.Add(new FootRef { bone = b, sole = Mathf.Max(0f, jointY - meshBottom) });
            }
        }

        private System.Collections.Generic.IEnumerable<Transform> FootBones(Transform[] bones)
        {
            if (CurrentAnimator != null && CurrentAnimator.isHuman)
            {
                foreach (var id in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
                                           HumanBodyBones.LeftToes, HumanBodyBones.RightToes })
                {
                    var t = CurrentAnimator.GetBoneTransform(id);
                    if (t != null) yield return t;
                }
                yield break;
            }

            // Generic / legacy rigs: match the foot and toe bones by name.
            foreach (var b in bones)
            {
                if (b == null) continue;
                string n = b.name.ToLowerInvariant();
                // Lower-cased suffix match, so prefixed names such as "Armature_LeftFoot" still
                // match.
                if (n.EndsWith("leftfoot") || n.EndsWith("rightfoot")
                    || n.EndsWith("lefttoebase") || n.EndsWith("righttoebase"))
                    yield return b;
            }
        }

        /// <summary>
        /// After the pose is sampled, shift the model so its lowest foot meets
        /// the ground. Only the model child moves; the tamer's own transform is
        /// left where it was.
        /// </summary>
        private void LateUpdate()
        {
            if (!groundSnap || model == null || feet.Count == 0)
                return;

            if (!GroundBelow(out float ground))
                return;

            float lowest = float.MaxValue;
            // Foot bone height minus its sole offset estimates where that sole is now.
            foreach (var f in feet)
                lowest = Mathf.Min(lowest, f.bone.position.y - f.sole);

            // Clamped so an unmeasurable stretch of floor (a gap, a ledge edge)
            // cannot yank the tamer a body-length in one frame.
            float want = Mathf.Clamp(ground - lowest, -maxSnap, maxSnap);
            // With snapSpeed 18 at 60 fps, t is about 0.26, so about a quarter of the gap closes
            // each frame. The shift adds up across frames instead of resetting.
            float t = 1f - Mathf.Exp(-snapSpeed * Time.deltaTime);
            model.transform.position += Vector3.up * (want * t);
        }

        private bool GroundBelow(out float y)
        {
            y = 0f;
            // The ray starts 1 unit above the tamer's pivot and runs 3 units down, so ground from
            // 1 above to 2 below is found. It uses all layers and ignores triggers, and only the
            // first 8 hits fit the buffer.
            int n = Physics.RaycastNonAlloc(transform.position + Vector3.up * 1f,
                Vector3.down, hits, 3f, ~0, QueryTriggerInteraction.Ignore);

            float best = float.MaxValue;
            // RaycastNonAlloc returns hits in no set order, so the nearest one is picked by
            // distance.
            for (int i = 0; i < n; i++)
            {
                if (hits[i].collider.transform.IsChildOf(transform))
                    continue;   // her own colliders, when she has any
                if (hits[i].distance < best)
                {
                    best = hits[i].distance;
                    y = hits[i].point.y;
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>Cycle through owned costumes — the quick-swap "locker" action.</summary>
        public void CycleOwned()
        {
            if (catalog == null || catalog.costumes.Count == 0)
                return;

            // An unknown or missing current gives -1, so the search starts at index 0.
            int start = Current != null ? catalog.costumes.IndexOf(Current) : -1;
            // Up to Count steps; the last step lands on the current costume itself. Example: with
            // 4 costumes and the current at 2, the order is 3, 0, 1, 2.
            for (int step = 1; step <= catalog.costumes.Count; step++)
            {
                var candidate = catalog.costumes[(start + step) % catalog.costumes.Count];
                if (candidate != null
                    && CostumeCatalog.Fits(candidate, Save != null ? Save.gender : "")
                    && IsOwned(candidate.id) && Equip(candidate.id))
                    return;
            }
        }

    }
}
