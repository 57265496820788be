using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One component is spawned per placed spell and destroys itself. Chain Lightning and Windstep run
/// through static methods and never create one.
/// </summary>
internal sealed class StaffSpells : MonoBehaviour {
    /// <summary>
    /// Threshold on the dot product of the flat heading and a target's flat direction. Targets
    /// below it fall outside the Storm Fan cone and are skipped.
    /// </summary>
    private const float ConeDot = 0.642788f;
    private const string ChainName = "Chain Lightning";
    private const int ChainMaxTargets = 10;
    private const float ChainReach = 24f;
    private const float ChainJumpReach = 6f;
    private const float ChainGroundClearance = 0.24f;
    private const float ImpactDuration = 0.75f;
    private const float WindstepPushDistance = 10f;
    private const float WindstepPushSpeed = 17f;
    /// <summary>
    /// Keyed by staff prefab. Lookups index directly, so an unknown prefab throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, Spell> Spells = new Dictionary<string, Spell> {
        { "Blue_WayfarersStaff", new Spell("Cinderfall", "Cinderfall. Call down a blast of fire ahead of you.",
            SpellImpactVisual.Shape.Cinder, new Color(1.0f, 0.35f, 0.08f), WindstepPushDistance, 3.2f, 0.4f,
            new HitData.DamageTypes { m_fire = 40f }) },
        { "Blue_StaffBlueIron", new Spell("Storm Fan", "Storm Fan. Lightning sweeps a wide cone in front of you.",
            SpellImpactVisual.Shape.Storm, new Color(0.24f, 0.75f, 1f), 0f, 7f, 0f, new HitData.DamageTypes { m_lightning = 30f }) },
        { "Blue_StaffBone", new Spell("Gravebreak", "Gravebreak. A close-range bone burst shoves enemies away.",
            SpellImpactVisual.Shape.Bone, new Color(1f, 0.91f, 0.68f), 0f, 3.8f, 0f, new HitData.DamageTypes { m_blunt = 26f }) },
        { "Blue_StaffPurpleRoot", new Spell("Briar Rot", "Briar Rot. A patch of thorns erupts ahead and poisons enemies.",
            SpellImpactVisual.Shape.Root, new Color(0.77f, 0.4f, 1f), 8f, 3.6f, 0.22f,
            new HitData.DamageTypes { m_poison = 34f, m_pierce = 8f }) }
    };
    /// <summary>
    /// Indexed by tier 0–3, which is quality 1–4 after clamping.
    /// </summary>
    private static readonly int[] ChainDamage = { 34, 37, 41, 46 };
    private static Spell CreatePrison(float radius, float duration, float frost, float spirit) {
        return new Spell("Storm Cage", "", SpellImpactVisual.Shape.StormCage, new Color(0.32f, 0.85f, 1f), 12f, radius, 0.6f,
            new HitData.DamageTypes { m_frost = frost, m_spirit = spirit }) { PrisonTime = duration };
    }
    private static Spell CreateVoidRing(float radius, float spirit, float blunt) {
        return new Spell("Ember Rift", "",
            SpellImpactVisual.Shape.EmberRift, new Color(0.95f, 0.33f, 0.15f), 12f, radius, 0.55f,
            new HitData.DamageTypes { m_spirit = spirit, m_blunt = blunt }) { PullDistance = 3f };
    }
    /// <summary>
    /// Secondary spells have two entries, for tier 2 and tier 3. SecondarySpell subtracts 2 to
    /// index them.
    /// </summary>
    private static readonly Spell[] Prisons = { CreatePrison(3.5f, 2.5f, 20f, 10f), CreatePrison(4f, 3f, 24f, 12f) };
    private static readonly Spell[] VoidRings = { CreateVoidRing(4f, 35f, 10f), CreateVoidRing(5f, 45f, 15f) };
    private static readonly HitData.DamageTypes[] WindstepDamage = {
        new HitData.DamageTypes { m_spirit = 12f },
        new HitData.DamageTypes { m_spirit = 20f, m_blunt = 8f },
        new HitData.DamageTypes { m_spirit = 24f, m_blunt = 8f },
        new HitData.DamageTypes { m_spirit = 30f, m_blunt = 10f }
    };

    private Spell spell;
    private Player caster;
    private Vector3 heading, normal;
    private SpriteRenderer sigil;
    private static AudioClip lightningCast, cageCast, cageImpact, emberCast, emberImpact, windCast;
    private float startTime;
    private bool impacted;
    private GameObject choreography;

    /// <summary>
    /// Instances are static and shared by every cast. Sigil is cached here once and reused by later
    /// casts of the same spell.
    /// </summary>
    private sealed class Spell {
        internal readonly string Name;
        internal readonly string Description;
        internal readonly SpellImpactVisual.Shape Shape;
        internal readonly Color Tint;
        internal readonly float Reach, Radius, Delay;
        internal readonly HitData.DamageTypes Damage;
        internal float PullDistance;
        internal float PrisonTime;
        internal Sprite Sigil;

        internal Spell(string name, string description, SpellImpactVisual.Shape shape, Color tint,
            float reach, float radius, float delay, HitData.DamageTypes damage) {
            Name = name; Description = description; Shape = shape; Tint = tint;
            Reach = reach; Radius = radius; Delay = delay; Damage = damage;
        }
    }

    /// <summary>
    /// Shared by all casts and keyed by the affected character. A newer hit replaces the older
    /// entry instead of stacking with it.
    /// </summary>
    private static readonly Dictionary<Character, Push> ActivePushes = new Dictionary<Character, Push>();
    private static readonly Dictionary<Character, Tether> ActiveTethers = new Dictionary<Character, Tether>();
    private sealed class Push { internal Vector3 Origin, Direction; internal float Expires, Distance; }
    private sealed class Tether { internal Vector3 Center; internal float Radius, Expires; internal bool Heavy; }
    /// <summary>
    /// Jumps deal 55% of the first hit, rounded. Tier 0 gives 34 × 0.55 = 18.7, so 19. Tier 3 gives
    /// 46 × 0.55 = 25.3, so 25.
    /// </summary>
    private static int ChainHopDamage(int tier) { return Mathf.RoundToInt(ChainDamage[tier] * 0.55f); }
    /// <summary>
    /// Only valid for tier 2 or 3. Any prefab other than the dark ring staff gets the Storm Cage.
    /// </summary>
    private static Spell SecondarySpell(string prefab, int tier) { return (prefab == "Blue_StaffDarkRing" ? VoidRings : Prisons)[tier - 2]; }
    internal static string Describe(string prefab) {
        if (prefab == "Blue_StaffRunic") return "Chain Lightning. Send a bolt across the ground. It can jump between up to ten enemies.";
        return Spells[prefab].Description;
    }
    internal static string NameOf(string prefab) { return prefab == "Blue_StaffRunic" ? ChainName : Spells[prefab].Name; }
    internal static string AttackDamageText(string prefab, int quality) {
        // Quality 0 clamps to tier 0 and quality 7 clamps to tier 3.
        int tier = Mathf.Clamp(quality, 1, 4) - 1;
        string primary = prefab == "Blue_StaffDarkRing" ? "Windstep landing: " + FormatDamage(WindstepDamage[tier]) :
            "Chain Lightning: " + ChainDamage[tier] + " lightning first hit, " + ChainHopDamage(tier) + " lightning per jump (up to " + ChainMaxTargets + " enemies)";
        if (tier < 2) return "Primary · " + primary + "\nSecondary · Unlocks at quality 3";
        Spell secondary = SecondarySpell(prefab, tier);
        return "Primary · " + primary + "\nSecondary · " + secondary.Name + ": " + FormatDamage(secondary.Damage);
    }
    /// <summary>
    /// Only blunt, frost and spirit are listed, which are the only types in the Windstep, cage and
    /// rift damage sets. All zeros gives an empty string.
    /// </summary>
    internal static string FormatDamage(HitData.DamageTypes damage) {
        List<string> parts = new List<string>(3);
        if (damage.m_blunt > 0f) parts.Add(damage.m_blunt.ToString("0.#") + " blunt");
        if (damage.m_frost > 0f) parts.Add(damage.m_frost.ToString("0.#") + " frost");
        if (damage.m_spirit > 0f) parts.Add(damage.m_spirit.ToString("0.#") + " spirit");
        return string.Join(" + ", parts.ToArray());
    }
    /// <summary>
    /// Returns the spell name on success, or null when no valid target surface is found.
    /// </summary>
    internal static string Cast(Player player, string prefab, int quality, bool secondary) {
        int tier = Mathf.Clamp(quality, 1, 4) - 1;
        if (prefab == "Blue_StaffRunic" && !secondary) {
            return CastChain(player, tier);
        }
        Spell spell = secondary ? SecondarySpell(prefab, tier) : Spells[prefab];
        Vector3 look = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
        Vector3 heading = look.normalized;
        // Looking straight up or down flattens to almost zero, so the body's facing is used
        // instead.
        if (heading.sqrMagnitude < 0.01f) heading = player.transform.forward;
        Vector3 origin = player.transform.position;
        Vector3 target = origin, normal = Vector3.up;
        int cover = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain");
        Vector3 eye = origin + Vector3.up * 1.1f;
        if (spell.Reach > 0f) {
            Vector3 aim = player.GetLookDir();
            RaycastHit hit;
            target = eye + heading * spell.Reach;
            // Aiming downward lands where the look ray meets cover. Otherwise the spell lands at
            // full reach along the flat heading.
            if (aim.y < -0.1f && Physics.Raycast(eye, aim, out hit, spell.Reach, cover, QueryTriggerInteraction.Ignore)) {
                // Don't treat a vertical cliff as a floor. Use the actual climbable surface otherwise.
                if (hit.normal.y < 0.38f) return null;
                target = hit.point;
            } else if (Physics.Linecast(eye, target, out hit, cover, QueryTriggerInteraction.Ignore)) {
                // Stops 0.6 short of a wall so the blast sits in front of it rather than inside
                // it.
                target = hit.point - heading * 0.6f;
            }
        }
        RaycastHit ground;
        // Probes from 0.6 above down to 3.4 below the target. Spells with reach fail without
        // ground. Zero-reach spells keep the caster's position with an up normal.
        if (Physics.Raycast(target + Vector3.up * 0.6f, Vector3.down, out ground, 4f, cover, QueryTriggerInteraction.Ignore)) {
            target = ground.point;
            normal = ground.normal;
        } else if (spell.Reach > 0f) return null;

        StaffSpells s = new GameObject(spell.Name).AddComponent<StaffSpells>();
        s.caster = player; s.spell = spell; s.heading = heading; s.normal = normal;
        // Lifted 0.14 along the surface normal so the sigil is not drawn inside the ground.
        s.transform.position = target + normal * 0.14f; s.startTime = Time.time;
        // The cage draws its own choreography and never gets a sigil, so Update stops after the
        // impact check.
        if (spell.Shape == SpellImpactVisual.Shape.StormCage) {
            s.choreography = NativeChainTrail.PlayCage(s.transform.position, normal, spell.Radius, spell.Delay, spell.PrisonTime);
        } else s.CreateSigil();
        if (spell.Delay > 0f && spell.Shape != SpellImpactVisual.Shape.StormCage) {
            s.choreography = SpellImpactVisual.Play(spell.Shape, s.transform.position, normal,
                heading, spell.Radius, spell.Tint, spell.Delay);
        }
        s.PlaySpellSound(player.GetCenterPoint(), false);
        // Zero-delay spells hit at once. The impacted flag keeps Update from hitting again.
        if (spell.Delay == 0f) s.Impact();
        // Lifetime covers delay, the longer of the flash and the prison hold, and a margin.
        // Cinderfall lasts 0.4 + 0.75 + 0.15 = 1.3 s. The tier 2 cage lasts 0.6 + 2.5 + 0.15 =
        // 3.25 s.
        Destroy(s.gameObject, spell.Delay + Mathf.Max(ImpactDuration, spell.PrisonTime) + 0.15f);
        return spell.Name;
    }
    private static string CastChain(Player player, int tier) {
        Vector3 heading = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
        heading = heading.normalized;
        if (heading.sqrMagnitude < 0.01f) heading = player.transform.forward;
        int cover = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
        Vector3 origin;
        // The bolt needs walkable ground under the caster.
        if (!TryChainGround(player.transform.position, cover, out origin)) return null;
        List<Vector3> tip = TraceChainGround(origin, origin + heading * ChainReach, cover);
        List<Character> nearby = new List<Character>();
        HashSet<Character> struck = new HashSet<Character>();
        List<List<Vector3>> legs = new List<List<Vector3>>(ChainMaxTargets);
        Character.GetCharactersInRange(origin, ChainReach + 1f, nearby);
        Character next = null;
        List<Vector3> nextLeg = null;
        // The first target must lie before the end of the ground trail. Enemies past where the
        // trail stops cannot be struck.
        float best = Vector3.Dot(tip[tip.Count - 1] - origin, heading) + 0.02f;
        foreach (Character target in nearby) {
            if (target == player || target.IsDead() || !BaseAI.IsEnemy(player, target)) continue;
            Vector3 offset = Vector3.ProjectOnPlane(target.transform.position - origin, Vector3.up);
            float distance = Vector3.Dot(offset, heading);
            // Only enemies ahead of the caster and within about 1.05 m sideways of the line
            // (squared 1.1) qualify. The nearest one along the heading wins.
            if (distance <= 0f || distance >= best || (offset - heading * distance).sqrMagnitude > 1.1f || !TryChainLeg(origin, target, cover, out List<Vector3> route)) continue;
            next = target;
            nextLeg = route;
            best = distance;
        }
        while (next != null && struck.Count < ChainMaxTargets) {
            Vector3 start = nextLeg[0], startGround = nextLeg[nextLeg.Count - 1], to = next.GetCenterPoint();
            HitData hit = new HitData {
                m_damage = new HitData.DamageTypes { m_lightning = struck.Count == 0 ? ChainDamage[tier] : ChainHopDamage(tier) },
                m_point = to, m_dir = (to - start).normalized, m_pushForce = 3f, m_dodgeable = true, m_blockable = true
            };
            hit.SetAttacker(player);
            struck.Add(next); legs.Add(nextLeg); next.Damage(hit);
            next = null;
            if (struck.Count >= ChainMaxTargets) break;
            // Each jump picks the closest unstruck enemy within 6 m of the last hit's centre,
            // compared by squared distance, so 36 is the starting bound.
            nearby.Clear(); Character.GetCharactersInRange(to, ChainJumpReach, nearby); best = ChainJumpReach * ChainJumpReach;
            foreach (Character target in nearby) {
                if (target == player || target.IsDead() || struck.Contains(target) || !BaseAI.IsEnemy(player, target)) continue;
                float distance = (target.GetCenterPoint() - to).sqrMagnitude;
                // Jump legs start from the grounded end of the previous leg, not from the target's
                // centre.
                if (distance >= best || !TryChainLeg(startGround, target, cover, out List<Vector3> route)) continue;
                next = target; nextLeg = route; best = distance;
            }
        }
        // With no hits, the trail toward full reach is still drawn.
        if (legs.Count == 0) legs.Add(tip);
        NativeChainTrail.Play(legs);
        if (lightningCast == null) lightningCast = NativeMountAudio.WeaponCast("StaffLightning");
        NativeMountAudio.Play(lightningCast, origin, "Chain Lightning cast sound", 4f, 48f, 0.68f);
        return ChainName;
    }
    /// <summary>
    /// A leg counts only if the trail reaches within 0.05 m (squared 0.0025) of the target's feet
    /// horizontally and within 1.05 m in height, with clear line of sight to its centre.
    /// </summary>
    private static bool TryChainLeg(Vector3 origin, Character target, int cover, out List<Vector3> route) {
        route = TraceChainGround(origin, target.transform.position, cover);
        Vector3 start = route[route.Count - 1], gap = target.transform.position - start;
        return route.Count > 1 && Vector3.ProjectOnPlane(gap, Vector3.up).sqrMagnitude < 0.0025f && Mathf.Abs(gap.y) < 1.05f
            && !Physics.Linecast(start, target.GetCenterPoint(), cover, QueryTriggerInteraction.Ignore);
    }

    private static List<Vector3> TraceChainGround(Vector3 from, Vector3 to, int cover) {
        Vector3 span = Vector3.ProjectOnPlane(to - from, Vector3.up);
        // Steps are about 0.62 m apart. A 24 m span gives ceil(38.7) = 39 steps, with at least
        // one.
        int divisions = Mathf.Max(1, Mathf.CeilToInt(span.magnitude / 0.62f));
        List<Vector3> points = new List<Vector3>(divisions + 1) { from };
        Vector3 side = Vector3.Cross(span.normalized, Vector3.up), last = from;
        for (int i = 1; i <= divisions; i++) {
            float along = (float)i / divisions;
            Vector3 probe = from + span * along;
            // Inner points zigzag to alternate sides by 0.15–0.43 m. The final point stays on the
            // line so legs can reach their target.
            if (i < divisions)
                probe += side * ((i % 2 == 0 ? 1f : -1f) * (0.15f + 0.28f * Mathf.Abs(Mathf.Sin(i * 2.4f))));
            // Points carry the clearance offset. Subtracting it starts the next ground search from
            // the previous surface height.
            probe.y = last.y - ChainGroundClearance;
            Vector3 ground;
            // The trail ends at the first gap, a height jump over 0.85, or a blocked step. The
            // result can be just the start point.
            if (!TryChainGround(probe, cover, out ground) || Mathf.Abs(ground.y - last.y) > 0.85f
                || Physics.Linecast(last, ground, cover, QueryTriggerInteraction.Ignore)) break;
            points.Add(ground);
            last = ground;
        }
        return points;
    }

    private static bool TryChainGround(Vector3 probe, int cover, out Vector3 point) {
        RaycastHit hit;
        // Searches from 0.85 above to 1.1 below the probe. Faces with a normal below 0.42 upward
        // are rejected as walls.
        if (Physics.Raycast(probe + Vector3.up * 0.85f, Vector3.down, out hit, 1.95f, cover, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.42f) {
            point = hit.point + Vector3.up * ChainGroundClearance;
            return true;
        }
        point = probe;
        return false;
    }

    private void CreateSigil() {
        if (spell.Sigil == null) {
            // 256 px at 256 pixels per unit makes a one-unit sprite, so scaling by twice the
            // radius matches the hit area.
            Texture2D tex = DarkRingEffects.MakeTexture(256, SigilOpacity);
            spell.Sigil = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 256f, 0u, SpriteMeshType.FullRect);
        }
        GameObject child = new GameObject("Spell sigil");
        child.transform.SetParent(transform, false);
        Vector3 forward = Vector3.ProjectOnPlane(heading, normal).normalized;
        // The sprite's face points along the normal and its up axis along the heading, so angle
        // 90° in the texture is the cast direction.
        child.transform.rotation = Quaternion.LookRotation(normal, forward);
        sigil = child.AddComponent<SpriteRenderer>(); sigil.sprite = spell.Sigil;
        sigil.transform.localScale = Vector3.one * (spell.Radius * 2f); sigil.color = spell.Tint;
    }

    private float SigilOpacity(float radius, float angle) {
        // Radius is normalised, with 1 at the sprite's edge.
        if (radius > 0.99f) return 0f;
        float forwardness = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 90f));
        if (spell.Shape == SpellImpactVisual.Shape.Storm) {
            // Storm draws only within 50° of forward. The band from 46° to 50° outlines the cone's
            // sides.
            if (forwardness > 50f) return 0f;
            float jagged = Mathf.Abs(Mathf.Sin((angle - Mathf.PI * 0.5f) * 9f + radius * 15f));
            return Mathf.Max(Band(radius, 0.97f, 0.026f),
                Mathf.Max(Mathf.Clamp01((forwardness - 46f) / 4f), Mathf.Pow(jagged, 16f) * (1f - radius * 0.45f)));
        }
        float edge = Band(radius, 0.96f, 0.025f);
        if (spell.Shape == SpellImpactVisual.Shape.Cinder) {
            float glow = 0.74f + 0.12f * Mathf.Sin(angle * 9f + radius * 15f);
            return Mathf.Max(edge, Band(radius, glow, 0.06f));
        }
        if (spell.Shape == SpellImpactVisual.Shape.Bone) {
            float ribs = 0.69f + 0.24f * Mathf.Abs(Mathf.Sin(angle * 6f));
            return Mathf.Max(edge * 0.6f, Band(radius, ribs, 0.05f));
        }
        if (spell.Shape == SpellImpactVisual.Shape.Root) {
            float vein = Mathf.Abs(Mathf.Sin(angle * 6f + radius * 12f));
            return Mathf.Max(edge * 0.55f, Mathf.Pow(vein, 16f) * radius);
        }
        if (spell.Shape == SpellImpactVisual.Shape.EmberRift) return edge * 0.62f;
        float wallPortals = radius * Mathf.Max(Mathf.Abs(Mathf.Sin(angle)), Mathf.Abs(Mathf.Cos(angle)));
        float separatedEnvelope = radius * (Mathf.Abs(Mathf.Sin(angle)) + Mathf.Abs(Mathf.Cos(angle)));
        return Mathf.Max(edge, Mathf.Max(Band(wallPortals, 0.65f, 0.025f),
            Band(separatedEnvelope, 0.81f, 0.035f)));
    }

    /// <summary>
    /// Returns 1 at the centre, falling linearly to 0 at plus or minus width. Band(0.983, 0.97,
    /// 0.026) = 0.5.
    /// </summary>
    private static float Band(float value, float center, float width) {
        return Mathf.Clamp01(1f - Mathf.Abs(value - center) / width);
    }

    private void Update() {
        float age = Time.time - startTime;
        // A pending spell is cancelled if its caster leaves, dies, teleports or is not the local
        // player. After impact the effect plays out regardless.
        if (!impacted && (caster == null || caster != Player.m_localPlayer || caster.IsDead() || caster.IsTeleporting())) {
            if (choreography != null) Destroy(choreography);
            Destroy(gameObject);
            return;
        }
        if (!impacted && age >= spell.Delay) Impact();
        if (sigil == null) return;
        float impact = age - spell.Delay;
        // Zero-delay spells never enter this branch, so age / Delay cannot divide by zero. Opacity
        // ramps from 0.35 to 0.9 of the tint during the delay.
        if (impact < 0f) {
            float ramp = Mathf.Clamp01(age / spell.Delay);
            sigil.color = Color.Lerp(Color.clear, spell.Tint, 0.35f + ramp * 0.55f);
        } else {
            // The quadratic fade lasts as long as the hold, the longer of 0.75 s and the prison
            // time.
            float fade = 1f - Mathf.Clamp01(impact / Mathf.Max(ImpactDuration, spell.PrisonTime)), eased = fade * fade;
            Color flare = Color.Lerp(spell.Tint, Color.white, eased * 0.72f); flare.a = eased; sigil.color = flare;
        }
    }

    private void Impact() {
        impacted = true;
        Vector3 center = transform.position;
        PlaySpellSound(center, true);
        if (spell.Shape != SpellImpactVisual.Shape.StormCage) {
            // Without choreography the spell had no delay, so the impact visual is started here at
            // zero delay.
            if (choreography == null)
                SpellImpactVisual.Play(spell.Shape, center, normal, heading, spell.Radius, spell.Tint, 0f);
            DarkRingEffects.Scatter(center, normal, spell.Tint,
                spell.Shape == SpellImpactVisual.Shape.Storm ? heading : Vector3.zero,
                spell.Shape == SpellImpactVisual.Shape.Cinder ? 8f : 4.5f,
                spell.Shape == SpellImpactVisual.Shape.Root ? 0.8f : 0.32f);
        }
        HitEnemies(caster, center, normal, spell.Radius, spell.Damage,
            spell.Shape == SpellImpactVisual.Shape.Bone ? 38f : 5f,
            spell.Shape == SpellImpactVisual.Shape.Storm ? heading : Vector3.zero, false, spell);
    }

    internal static void Knockback(Player caster, Vector3 center, Vector3 normal, float radius, int quality) {
        WindstepSound(center, true);
        List<Character> expired = new List<Character>();
        // Drops expired entries and destroyed characters before new pushes are added.
        foreach (KeyValuePair<Character, Push> push in ActivePushes)
            if (push.Key == null || Time.time >= push.Value.Expires) expired.Add(push.Key);
        foreach (Character target in expired) ActivePushes.Remove(target);
        HitEnemies(caster, center, normal, radius, WindstepDamage[Mathf.Clamp(quality, 1, 4) - 1], 0f, Vector3.zero, true);
    }

    internal static void ClearPushes() { ActivePushes.Clear(); ActiveTethers.Clear(); }

    internal static void UpdatePush(Character target, Rigidbody body, float dt) {
        Tether tether;
        // A tether takes priority. A tethered character ignores its push for that frame.
        if (ActiveTethers.TryGetValue(target, out tether)) {
            if (target.IsDead() || Time.time >= tether.Expires) { ActiveTethers.Remove(target); }
            else {
                Vector3 velocity = body.linearVelocity;
                Vector3 slack = Vector3.ProjectOnPlane(body.position - tether.Center, Vector3.up);
                float distance = slack.magnitude;
                Vector3 away = slack.normalized;
                // Outward speed is capped to what reaches the rim this step. Anything faster is
                // removed.
                float speed = Mathf.Max(0f, (tether.Radius - distance) / dt);
                // Outside the rim it is pulled back at 6 m/s per metre, up to 5 m/s. Being 0.5 m
                // out gives 3 m/s.
                float stretch = Mathf.Clamp((distance - tether.Radius) * 6f, 0f, 5f);
                if (!tether.Heavy && stretch > 0f) stretch = WayfarersStaff.ClearDistance(body, -away, stretch * dt) / dt;
                // Heavy targets are not moved. Their horizontal velocity is damped to 85% each
                // update.
                body.linearVelocity = tether.Heavy ? new Vector3(velocity.x * 0.85f, velocity.y, velocity.z * 0.85f) :
                    velocity - away * (Mathf.Max(0f, Vector3.Dot(velocity, away) - speed) + stretch);
                return;
            }
        }
        Push push;
        if (!ActivePushes.TryGetValue(target, out push)) return;
        if (target.IsDead() || Time.time >= push.Expires) { ActivePushes.Remove(target); return; }
        float progress = Mathf.Max(0f, Vector3.Dot(body.position - push.Origin, push.Direction));
        // At most 17 m/s. With a dt of 1/60 s that is about 0.28 m per step.
        float move = Mathf.Clamp(push.Distance - progress, 0f, WindstepPushSpeed * dt);
        float travelled = move > 0.01f ? WayfarersStaff.ClearDistance(body, push.Direction, move) : 0f;
        body.linearVelocity = push.Direction * (travelled / dt) + Vector3.up * body.linearVelocity.y;
        // Ends once the distance is covered or an obstacle stops the movement.
        if (move <= 0.01f || travelled < 0.01f) ActivePushes.Remove(target);
    }

    private static void HitEnemies(Player caster, Vector3 center, Vector3 normal, float radius, HitData.DamageTypes damage, float pushForce, Vector3 coneHeading, bool pushByDistance = false, Spell spell = null) {
        List<Character> nearby = new List<Character>();
        // The search adds 2 m of slack. Targets are then filtered by exact flat distance and by
        // within 2 m along the normal.
        Character.GetCharactersInRange(center, radius + 2f, nearby);
        Vector3 projected = Vector3.ProjectOnPlane(coneHeading, normal); coneHeading = projected.normalized;
        int cover = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        foreach (Character target in nearby) {
            if (target == caster || target.IsDead() || !BaseAI.IsEnemy(caster, target)) continue;
            Vector3 targetPoint = target.GetCenterPoint();
            Vector3 flatOffset = Vector3.ProjectOnPlane(target.transform.position - center, normal);
            if (flatOffset.sqrMagnitude > radius * radius || Mathf.Abs(Vector3.Dot(target.transform.position - center, normal)) > 2f) continue;
            if (coneHeading.sqrMagnitude > 0.01f && Vector3.Dot(coneHeading, flatOffset.normalized) < ConeDot) continue;
            // Enemies behind cover are not hit. The line starts 0.4 above the surface so the
            // ground itself does not block it.
            if (Physics.Linecast(center + normal * 0.4f, targetPoint, cover, QueryTriggerInteraction.Ignore)) continue;
            HitData hit = new HitData {
                m_damage = damage, m_point = targetPoint, m_dir = flatOffset.normalized,
                m_pushForce = pushForce, m_dodgeable = !pushByDistance
            };
            hit.SetAttacker(caster);
            target.Damage(hit);
            if (!target.IsDead()) {
                // Bosses and bodies of 200 mass or more are never pushed or pulled.
                bool heavy = target.IsBoss() || target.GetMass() >= 200f;
                if (spell != null && spell.PrisonTime > 0f)
                    ActiveTethers[target] = new Tether {
                        Center = center, Radius = radius, Expires = Time.time + spell.PrisonTime, Heavy = heavy
                    };
                bool pull = spell != null && spell.PullDistance > 0f;
                if ((pushByDistance || pull) && !heavy) {
                    Vector3 outward = Vector3.ProjectOnPlane(target.transform.position - center, Vector3.up);
                    Vector3 direction = outward.normalized;
                    // A target standing on the centre has no outward direction, so the caster's
                    // flat look direction is used.
                    if (direction.sqrMagnitude < 0.01f)
                        direction = Vector3.ProjectOnPlane(caster.GetLookDir(), Vector3.up).normalized;
                    Rigidbody body = target.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic && direction.sqrMagnitude > 0.01f)
                        ActivePushes[target] = new Push {
                            Origin = body.position, Direction = pull ? -direction : direction,
                            Expires = Time.time + 1.4f,
                            Distance = pull ? Mathf.Min(spell.PullDistance, flatOffset.magnitude) : WindstepPushDistance
                        };
                }
            }
        }
    }
    private void PlaySpellSound(Vector3 point, bool impact) {
        bool ember = spell.Shape == SpellImpactVisual.Shape.EmberRift;
        AudioClip clip;
        // Every shape except Ember Rift uses the cage clips, with a fallback chain when a clip is
        // missing. Clips are cached statically after the first load.
        if (ember) {
            if (!impact && emberCast == null) emberCast = NativeMountAudio.WeaponCast("StaffFireball");
            clip = impact ? FireImpactClip() : emberCast;
        } else {
            if (cageCast == null) cageCast = NativeMountAudio.WeaponCast("StaffShield") ?? NativeMountAudio.FromPrefab("sfx_eikthyr_forwardshockwave");
            if (impact && cageImpact == null) cageImpact = NativeMountAudio.FromPrefab("fx_chainlightning_hit")
                ?? NativeMountAudio.FromPrefab("fx_eikthyr_forwardshockwave")
                ?? NativeMountAudio.ProjectileImpact("StaffLightning") ?? cageCast;
            clip = impact ? cageImpact : cageCast;
        }
        string phase = spell.Name + (impact ? " impact sound" : " cast sound");
        bool cage = spell.Shape == SpellImpactVisual.Shape.StormCage;
        if (cage && impact) NativeMountAudio.PlayCageClose(clip, point, phase);
        else NativeMountAudio.Play(clip, point, phase, 4f, 42f, (impact ? 0.9f : 0.7f) * (cage ? 0.8f : 1f));
    }
    private static AudioClip FireImpactClip() {
        if (emberImpact == null) emberImpact = NativeMountAudio.ProjectileImpact("StaffFireball")
            ?? NativeMountAudio.WeaponCast("StaffFireball");
        return emberImpact;
    }
    internal static void WindstepSound(Vector3 point, bool landing) {
        if (windCast == null) windCast = NativeMountAudio.WeaponCast("BowFineWood") ?? NativeMountAudio.WeaponCast("StaffFireball");
        // Landing reuses the fire impact clip shared with Ember Rift.
        NativeMountAudio.Play(landing ? FireImpactClip() : windCast, point,
            landing ? "Windstep landing sound" : "Windstep cast sound", 4f, 38f, ImpactDuration);
    }
}
