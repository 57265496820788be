/*
 * Extends the Blue.WayfarersStaff plugin's frost staff through three Harmony postfixes. One halves
 * the staff's tip shard, one adds the trail damage to the blizzard description, and one starts an
 * ice trail when the local player's blizzard bursts. The trail coroutine moves forward one segment
 * at a time. It damages each character that BatCombat.Hostile accepts at most once, and it builds,
 * sprays and animates a crystal cluster at each segment. Initialize must run first, because the
 * host plugin it stores runs every coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

internal static class RimewoodIceTrail {
    static WelviVik host;
    static MeshFilter shardSource;
    static Material vapor;

    internal static void Initialize(WelviVik plugin, Harmony harmony) {
        PluginInfo staff;
        // Does nothing unless the staff plugin is loaded and has a live instance. GetType with
        // throwOnError set throws if either class is missing, before any patch is applied.
        if (!Chainloader.PluginInfos.TryGetValue("Blue.WayfarersStaff", out staff) || !staff.Instance) return;
        host = plugin;
        System.Reflection.Assembly code = staff.Instance.GetType().Assembly;
        System.Type tip = code.GetType("StaffTipEffect", true), blizzard = code.GetType("RimewoodBlizzard", true);
        // Harmony fills parameters named with three underscores from the instance's private
        // fields, __0-style parameters from the original arguments by position, and __result with
        // the original return value.
        harmony.Patch(AccessTools.Method(tip, "LateUpdate"),
            postfix: new HarmonyMethod(typeof(RimewoodIceTrail), nameof(CapShard)));
        harmony.Patch(AccessTools.Method(blizzard, "Burst"),
            postfix: new HarmonyMethod(typeof(RimewoodIceTrail), nameof(Slam)));
        harmony.Patch(AccessTools.Method(blizzard, "DamageText"),
            postfix: new HarmonyMethod(typeof(RimewoodIceTrail), nameof(Describe)));
    }
    // Halve the tip shard only while the staff is primed.
    static void CapShard(bool ___primed, Transform ___shard) { if (___primed && ___shard) ___shard.localScale *= 0.5f; }
    /// <summary>
    /// Quality is clamped to 1–4, so damage runs from 16 to 28: quality 3 gives 12 + 4 × 3 = 24,
    /// and quality 7 counts as 4, giving 28.
    /// </summary>
    static int Damage(int quality) { return 12 + 4 * Mathf.Clamp(quality, 1, 4); }
    static void Describe(int __0, ref string __result) { __result += "\nFrost Lance trail: " + Damage(__0) + " frost and knockback over 12 m"; }

    static void Slam(Player __0, Vector3 __1, int __2) {
        // Only the local player's bursts start a trail, so only the owner's client spawns it and
        // deals its damage.
        if (!__0 || __0 != Player.m_localPlayer) return;
        // The look direction is flattened onto the ground plane. Looking straight up or down
        // leaves a near-zero vector, which Erupt replaces with the player's facing.
        host.StartCoroutine(Erupt(__0, __1, Vector3.ProjectOnPlane(__0.GetLookDir(), Vector3.up).normalized, __2));
    }
    static readonly int Ground = LayerMask.GetMask("Default", "Default_small", "static_solid",
        "terrain", "piece", "vehicle", "blocker");

    static IEnumerator Erupt(Player owner, Vector3 origin, Vector3 forward, int quality) {
        if (forward.sqrMagnitude < .01f) forward = owner.transform.forward;
        Vector3 cursor = origin;
        // Characters already damaged by this trail, so a target within reach of several segments
        // is hit once.
        HashSet<Character> hit = new HashSet<Character>();
        List<Character> nearby = new List<Character>();
        WaitForSeconds step = new WaitForSeconds(.09f);
        for (int span = 1; span <= 8; ++span) {
            if (!owner || owner.IsDead() || owner.IsTeleporting()) yield break;
            Vector3 expected = origin + forward * (span * 1.5f), ground;
            // The probe keeps the last ground height, so the 3.3 m ray cast from 1.6 m above it
            // accepts ground from 1.6 m higher to 1.7 m lower than the previous segment. Eight 1.5
            // m steps give the 12 m in the description.
            expected.y = cursor.y;
            RaycastHit rise;
            // The trail stops where ground is missing, where the surface normal's up component is
            // below 0.5, or where something blocks the line from the previous segment at 0.65 m
            // height.
            if (!Physics.Raycast(expected + Vector3.up * 1.6f, Vector3.down, out rise, 3.3f, Ground, QueryTriggerInteraction.Ignore)
                || rise.normal.y < .5f || Physics.Linecast(cursor + Vector3.up * .65f, rise.point + Vector3.up * .65f, Ground, QueryTriggerInteraction.Ignore))
                break;
            ground = rise.point;
            cursor = ground;
            Crystal(ground, forward, span);
            nearby.Clear();
            Character.GetCharactersInRange(ground + Vector3.up * .8f, 2.6f, nearby);
            foreach (Character target in nearby) {
                if (!BatCombat.Hostile(owner, target) || hit.Contains(target)) continue;
                Vector3 point = target.GetCenterPoint();
                // Targets hidden behind geometry are skipped without joining the hit set, so a
                // later segment with a clear line can still hit them.
                if (Physics.Linecast(ground + Vector3.up * .65f, point, Ground, QueryTriggerInteraction.Ignore)) continue;
                hit.Add(target);
                HitData damage = new HitData { m_point = point, m_dir = forward, m_pushForce = 35f,
                    m_dodgeable = true, m_blockable = true };
                damage.m_damage.m_frost = Damage(quality);
                damage.SetAttacker(owner);
                target.Damage(damage);
            }
            yield return step;
        }
    }
    static void Crystal(Vector3 point, Vector3 forward, int index) {
        // Without a mesh the segment gets no crystal and no spray, but its damage still applies,
        // and the next segment retries the lookup.
        if (!shardSource) ResolveNativeShard();
        if (!shardSource) return;
        GameObject root = new GameObject("Frost Lance ice eruption");
        root.transform.SetPositionAndRotation(point - Vector3.up * .08f, Quaternion.LookRotation(forward));
        // A generator seeded by the segment index keeps each segment's shape stable.
        System.Random random = new System.Random(971 * index);
        for (int i = 0; i < 5; ++i) {
            // Shard 0 is the central spike: 0.37 wide, 1.65 to 2.03 tall and 0.06 off centre. The
            // other four are 0.16 to 0.31 wide, 0.56 to 1.23 tall and 0.18 to 0.39 out, spaced 2.4
            // radians apart.
            float angle = (i + index * .37f) * 2.4f, width = i == 0 ? .37f : .16f + .15f * (float)random.NextDouble();
            float height = i == 0 ? 1.65f + .38f * (float)random.NextDouble() : .56f + .67f * (float)random.NextDouble();
            float radius = i == 0 ? .06f : .18f + .21f * (float)random.NextDouble();
            Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            Quaternion tilt = Quaternion.Euler(14f + 10f * (float)random.NextDouble(), angle * Mathf.Rad2Deg, i == 0 ? 8f : 24f);
            AddShard(root.transform, offset, tilt, width, height);
        }
        Fracture(point);
        host.StartCoroutine(Animate(root));
    }
    /// <summary>
    /// Tries the frost staff's projectile before the Crystal prefab and takes the first child
    /// MeshFilter that has a mesh and a renderer with a material.
    /// </summary>
    static void ResolveNativeShard() {
        ZNetScene scene = ZNetScene.instance;
        if (!scene) return;
        GameObject staff = scene.GetPrefab("StaffIce");
        ItemDrop item = staff ? staff.GetComponent<ItemDrop>() : null;
        GameObject authored = item ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        foreach (GameObject prefab in new[] { authored, scene.GetPrefab("Crystal") }) {
            if (!prefab) continue;
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !renderer || !renderer.sharedMaterial) continue;
                shardSource = filter;
                Debug.Log("Frost Lance shard uses " + prefab.name + "/" + filter.sharedMesh.name);
                return;
            }
        }
    }
    static void AddShard(Transform root, Vector3 offset, Quaternion tilt,
        float width, float height) {
        GameObject shard = new GameObject("Valheim crystal");
        Transform child = shard.transform;
        child.SetParent(root, false);
        Mesh mesh = shardSource.sharedMesh;
        shard.AddComponent<MeshFilter>().sharedMesh = mesh;
        shard.AddComponent<MeshRenderer>().sharedMaterials =
            shardSource.GetComponent<MeshRenderer>().sharedMaterials;
        Bounds raw = mesh.bounds;
        Vector3 axis = Vector3.up;
        if (raw.size.z > raw.size.y && raw.size.z > raw.size.x) axis = Vector3.forward;
        else if (raw.size.x > raw.size.y) axis = Vector3.right;
        // Example: bounds of 0.5 × 2 × 0.5 with width 0.2 and height 1.5 give a target of (0.2,
        // 1.5, 0.2) and a scale of (0.4, 0.75, 0.4). The 0.001 floor avoids dividing by zero on
        // flat meshes.
        Vector3 target = Vector3.one * width + axis * (height - width);
        Vector3 scale = new Vector3(target.x / Mathf.Max(.001f, raw.size.x),
            target.y / Mathf.Max(.001f, raw.size.y), target.z / Mathf.Max(.001f, raw.size.z));
        child.localRotation = tilt * Quaternion.FromToRotation(axis, Vector3.up);
        child.localScale = scale;
        // Subtracts the rotated, scaled bottom of the bounds along the long axis, so the shard's
        // base, not its pivot, lands on the offset.
        child.localPosition = offset - child.localRotation *
            Vector3.Scale(raw.center - Vector3.Scale(axis, raw.extents), scale);
    }
    static void Fracture(Vector3 point) {
        Material snow = GryphonFrostVisual.SnowMaterial();
        if (!snow) return;
        // Takes the first billboard particle material of the hatchling hit effect. Until one is
        // found, the lookup repeats and the mist uses the snow material.
        if (!vapor) {
            GameObject effect = ZNetScene.instance.GetPrefab("vfx_Hatchling_Hit");
            if (effect) foreach (ParticleSystemRenderer renderer in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (renderer.sharedMaterial && renderer.renderMode == ParticleSystemRenderMode.Billboard) {
                    vapor = renderer.sharedMaterial;
                    break;
                }
        }
        GameObject root = new GameObject("Frost Lance fracture spray");
        root.transform.position = point;
        // Small flakes form the spray; only a few wide vapor pieces hang over the ground.
        ParticleSystem spray = GryphonFrostVisual.MakeEmitter(root, 22, snow);
        GameObject fog = new GameObject("Ground frost mist");
        fog.transform.SetParent(root.transform, false);
        ParticleSystem mist = GryphonFrostVisual.MakeEmitter(fog, 6, vapor ? vapor : snow);
        for (int emitted = 0; emitted < 22; ++emitted) {
            Vector2 spread = Random.insideUnitCircle;
            Vector3 direction = new Vector3(spread.x, 0f, spread.y);
            spray.Emit(new ParticleSystem.EmitParams {
                position = point + direction * .28f,
                velocity = direction * 3.8f + Vector3.up * Random.Range(1.3f, 3.7f),
                startSize = Random.Range(.035f, .12f), startLifetime = .36f,
                startColor = new Color(.70f, .90f, 1f, .90f)
            }, 1);
            if (emitted >= 6) continue;
            mist.Emit(new ParticleSystem.EmitParams {
                position = point + direction * .45f + Vector3.up * .16f,
                velocity = direction * .92f + Vector3.up * .18f,
                startSize = Random.Range(.52f, 1.05f), startLifetime = .69f,
                startColor = new Color(.61f, .81f, .95f, .32f)
            }, 1);
        }
        // The 0.85 s delay outlasts the 0.69 s mist lifetime, so the last puffs fade before the
        // emitters are removed.
        Object.Destroy(root, .85f);
    }

    static IEnumerator Animate(GameObject root) {
        float started = Time.time;
        while (root) {
            float age = Time.time - started;
            if (age >= 1.25f) break;
            // Takes the smaller of a 0.14 s rise and a 0.30 s fall. Between 0.14 s and 0.95 s both
            // exceed 1 and SmoothStep clamps to full size, while at 0.07 s or 1.1 s the ramp is
            // 0.5.
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Min(age / .14f, (1.25f - age) / .30f));
            root.transform.localScale = new Vector3(.8f + .2f * grow, grow, .8f + .2f * grow);
            yield return null;
        }
        if (root) Object.Destroy(root);
    }
}
