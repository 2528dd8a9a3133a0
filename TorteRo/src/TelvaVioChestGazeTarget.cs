using HarmonyLib;
using UnityEngine;

namespace TorteRo
{
    /// <summary>Live chest center used as a gaze target.</summary>
    public sealed class TelvaVioChestGazeTarget : MonoBehaviour
    {
        /// <summary>Fallback sternum when no breast anchor is available.</summary>
        public Transform chest;

        /// <summary>Both breast anchors; skeletal movement is read every query.</summary>
        public Transform[] breasts = new Transform[0];

        /// <summary>
        /// Averages whichever breast anchors still exist; with none it uses the chest, and with no
        /// chest a point 1.3 units above this object.
        /// </summary>
        public Vector3 Point
        {
            get
            {
                var sum = Vector3.zero;
                var count = 0;
                foreach (var breast in breasts)
                    if (breast) { sum += breast.position; ++count; }
                if (count > 0) return sum / count;
                return chest ? chest.position : transform.position + Vector3.up * 1.3f;
            }
        }
    }

}
