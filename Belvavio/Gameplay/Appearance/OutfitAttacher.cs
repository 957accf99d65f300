using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Fits skinned clothing pieces onto a character: find the character's main
    /// SkinnedMeshRenderer, map each piece bone to the character bone of the same
    /// name, and build a new renderer under the body that uses the character's
    /// bones and root bone.
    /// </summary>
    public static class OutfitAttacher
    {
        /// <summary>
        /// Returns one new renderer per piece mesh that mapped in full, or an empty list when
        /// either object is null or the body has no skinned mesh with a mesh asset.
        /// </summary>
        public static List<SkinnedMeshRenderer> Attach(GameObject bodyModel, GameObject piecePrefab, Material overrideMaterial = null)
        {
            var attached = new List<SkinnedMeshRenderer>();
            if (bodyModel == null || piecePrefab == null)
            {
                return attached;
            }

            // The body is taken to be the skinned mesh with the most vertices, counting inactive
            // children too.
            var body = Largest(bodyModel.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (body == null)
            {
                return attached;
            }

            // Bones match by NAME, not by array position: a piece may legitimately
            // carry a subset of the character's skeleton, and a positional copy would
            // point its vertices at the wrong bones. A piece with any bone the
            // character lacks is skipped.
            var byName = new Dictionary<string, Transform>();
            foreach (var b in body.bones)
            {
                if (b != null)
                {
                    // If two bones share a name, the later one in the array wins.
                    byName[b.name] = b;
                }
            }

            var pieceCopy = Object.Instantiate(piecePrefab);
            // The copy is only read from, so it is kept inactive until Destroy removes it at the
            // end of the frame.
            pieceCopy.SetActive(false);
            foreach (var piece in pieceCopy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var pieceBones = piece.bones;
                var mapped = new Transform[pieceBones.Length];
                int missing = 0;
                for (int i = 0; i < pieceBones.Length; i++)
                {
                    // The out argument writes straight into mapped, so a complete mapping leaves
                    // the array ready to assign.
                    if (pieceBones[i] == null || !byName.TryGetValue(pieceBones[i].name, out mapped[i]))
                    {
                        missing++;
                    }
                }
                if (missing > 0)
                {
                    Debug.LogWarning($"[Belvavio] Outfit piece '{piece.name}': {missing} bones not found on the character, skipped");
                    continue;
                }

                // The piece's own skeleton is discarded: the character's bones take
                // over, so the piece animates together with the body.
                var pieceObject = new GameObject(piece.name);
                // Placed beside the body under the same parent, keeping local coordinates, so it
                // sits in the same space as the body and goes away with the costume model.
                pieceObject.transform.SetParent(body.transform.parent, false);
                var smr = pieceObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = piece.sharedMesh;
                smr.sharedMaterials = overrideMaterial != null ? new[] { overrideMaterial } : piece.sharedMaterials;
                smr.bones = mapped;
                smr.rootBone = body.rootBone;
                // Borrowing the body's bounds makes the piece cull with the body's box instead of
                // its own.
                smr.localBounds = body.localBounds;
                smr.updateWhenOffscreen = body.updateWhenOffscreen;
                smr.shadowCastingMode = body.shadowCastingMode;
                smr.receiveShadows = body.receiveShadows;
                smr.gameObject.layer = body.gameObject.layer;
                attached.Add(smr);
            }
            Object.Destroy(pieceCopy);

            return attached;
        }

        /// <summary>
        /// Renderers without a mesh are ignored; an empty array or all-null meshes yields null.
        /// </summary>
        static SkinnedMeshRenderer Largest(SkinnedMeshRenderer[] all)
        {
            SkinnedMeshRenderer best = null;
            foreach (var candidate in all)
            {
                if (candidate.sharedMesh == null)
                {
                    continue;
                }
                if (best == null || candidate.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                {
                    best = candidate;
                }
            }
            return best;
        }
    }
}
