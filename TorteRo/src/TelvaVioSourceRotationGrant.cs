/*
 * Makes selected bones follow how their source bones have turned since configuration, scaled by a
 * per-bone weight. Configure records both rest rotations, passes the array to the secondary motion
 * component if there is one, and applies it once. LateUpdate then reapplies it every frame.
 */
using System;
using UnityEngine;

namespace TorteRo
{
    /// <summary>
    /// Rotates each bone from its rest pose by its source bone's rotation
    /// since configuration, scaled by the grant's weight.
    /// </summary>
    [DefaultExecutionOrder(275)]
    public sealed class TelvaVioSourceRotationGrant : MonoBehaviour
    {
        [Serializable]
        public sealed class Grant
        {
            public Transform Bone, Source;
            public float Weight = 1;
            public Quaternion RestRotation = Quaternion.identity;
            public Quaternion SourceRestRotation = Quaternion.identity;
        }

        public Grant[] grants = new Grant[0];

        public void Configure(Grant[] source)
        {
            // A null argument becomes an empty array, so Step never sees null.
            grants = source ?? new Grant[0];
            foreach (var grant in grants)
                if (grant != null && grant.Bone && grant.Source)
                {
                    grant.RestRotation = grant.Bone.localRotation;
                    grant.SourceRestRotation = grant.Source.localRotation;
                }
            GetComponent<TelvaVioSecondaryMotion>()
                ?.ConfigureSourceRotationGrants(grants);
            Step();
        }

        public static void Apply(Grant[] source)
        {
            if (source == null) return;
            foreach (var grant in source)
                if (grant != null && grant.Bone && grant.Source &&
                    !float.IsNaN(grant.Weight) && !float.IsInfinity(grant.Weight))
                {
                    // delta is the source's rotation relative to its rest pose. Unclamped slerp
                    // means a weight of 0.5 applies half of it and 0 keeps the rest pose, while a
                    // weight above 1 overshoots and a weight below 0 reverses it.
                    var delta = Quaternion.Inverse(grant.SourceRestRotation) *
                        grant.Source.localRotation;
                    grant.Bone.localRotation = grant.RestRotation *
                        Quaternion.SlerpUnclamped(Quaternion.identity, delta,
                            grant.Weight);
                }
        }

        public void Step() => Apply(grants);
        private void LateUpdate() => Step();
    }
}
