/*
 * Tracks timed poison patches under one root object. When polled, it poisons hostile characters
 * standing on any live patch. Add spawns a visual with an expiry time, and RefreshLastNear can
 * extend only the newest patch. Update scans at most every 0.15 s, removes expired patches, then
 * applies a per-creature 2 s cooldown before each hit. Destroy removes the root along with every
 * visual and clears all state.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed class HollowthornGroundPoison
{
    /// <summary>
    /// Layers that count as walls for the line-of-sight check in Covers.
    /// </summary>
    internal static readonly int Ground = LayerMask.GetMask(
        "Default", "Default_small", "static_solid", "terrain", "piece", "vehicle", "blocker");
    internal const float Interval = 2f;
    private sealed class Patch { internal Vector3 Point; internal GameObject Visual; internal float Expires; }
    private readonly List<Patch> patches = new List<Patch>();
    private readonly Dictionary<Character, float> hitReady = new Dictionary<Character, float>();
    private readonly Transform root;
    private readonly float radius, duration;
    private float nextScan;

    internal HollowthornGroundPoison(string name, float radius, float duration)
    {
        root = new GameObject(name).transform;
        this.radius = radius; this.duration = duration;
    }

    internal void Add(Vector3 point, Vector3 normal)
    {
        patches.Add(new Patch {
            Point = point, Visual = HollowthornFx.PoisonPatch(root, point, normal, radius),
            Expires = Time.time + duration
        });
    }

    internal void RefreshLastNear(Vector3 point)
    {
        if (patches.Count == 0) return;
        var patch = patches[patches.Count - 1];
        // A squared distance under 4 means within 2 units: a cast 1.5 units away gives 2.25, so
        // the patch is refreshed.
        if ((patch.Point - point).sqrMagnitude < 4f) patch.Expires = Time.time + duration;
    }

    internal void Update(Player owner, float damage, System.Predicate<Character> coveredByOtherPoison)
    {
        if (Time.time < nextScan) return; nextScan = Time.time + 0.15f;
        // Iterating backwards keeps RemoveAt from skipping the next entry.
        for (int i = patches.Count - 1; i >= 0; i--)
            if (!(patches[i].Expires > Time.time)) { Object.Destroy(patches[i].Visual); patches.RemoveAt(i); }
        if (!HasPatches || damage <= 0f) return;
        foreach (var creature in Character.GetAllCharacters())
        {
            if (!BatCombat.Hostile(owner, creature)) continue;
            float next;
            if (hitReady.TryGetValue(creature, out next) && Time.time < next) continue;
            // The cooldown is stamped only when a hit actually lands, so a creature that steps
            // onto a patch is poisoned at its next scan.
            if (!Covers(creature.transform.position) || coveredByOtherPoison(creature)) continue;
            hitReady[creature] = Time.time + Interval;
            HollowthornRain.Poison(owner, creature, damage);
        }
    }

    internal bool HasPatches { get { return patches.Count > 0; } }

    internal bool Covers(Vector3 feet)
    {
        foreach (var patch in patches)
        {
            var d = feet - patch.Point;
            // A creature counts only if it is within 0.85 units vertically and inside the radius
            // horizontally. With radius 2, for example, any horizontal squared distance up to 4
            // qualifies.
            if (patch.Expires <= Time.time || Mathf.Abs(d.y) > 0.85f || d.x * d.x + d.z * d.z > radius * radius)
                continue;
            // A separation wall breaks the exposure, so a creature behind a wall
            // is not poisoned by a patch on the other side.
            var eye = Vector3.up * 0.35f;
            // The ray runs 0.35 above both ends so the ground under the patch itself does not
            // block it.
            if (!Physics.Linecast(patch.Point + eye, feet + eye, Ground, QueryTriggerInteraction.Ignore))
                return true;
        }
        return false;
    }

    internal void Destroy()
    {
        if (root != null) Object.Destroy(root.gameObject); patches.Clear(); hitReady.Clear();
    }
}
