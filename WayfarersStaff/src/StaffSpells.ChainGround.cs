/*
 * Drops a probe point onto walkable ground just below it, or reports failure and returns the probe
 * unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed partial class StaffSpells : MonoBehaviour {
    private static bool TryChainGround(Vector3 probe, int cover, out Vector3 point) {
        RaycastHit hit;
        // The ray searches from 0.85 above to 1.1 below the probe, and steep surfaces are
        // rejected.
        if (Physics.Raycast(probe + Vector3.up * 0.85f, Vector3.down, out hit, 1.95f, cover, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.42f) {
            point = hit.point + Vector3.up * ChainGroundClearance;
            return true;
        }
        point = probe;
        return false;
    }
}
