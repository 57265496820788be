/*
 * Casts staff spells and applies what follows from them. Cast picks a ground point and spawns a
 * short-lived StaffSpells object that shows a sigil or cage. Update waits out the spell's delay
 * and then calls Impact, which damages enemies through HitEnemies. The Runic primary goes through
 * CastChain instead, which walks a path along land and water with TraceChainGround and
 * TryChainSurface and hops between enemies in one call. HitEnemies fills two static tables of
 * pushes and tethers keyed by character; UpdatePush steers a character's rigidbody from them until
 * they expire, and ClearPushes empties both. AttackDamageText, Describe and NameOf build tooltip
 * text from the same tables.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed partial class StaffSpells : MonoBehaviour
{
    /// <summary>
    /// Cosine of 50 degrees. HitEnemies compares it with the dot product of two unit vectors, so
    /// the cone reaches 50 degrees to either side of the heading, the same wedge SigilOpacity draws
    /// for Storm.
    /// </summary>
    private const float ConeDot = 0.642788f; // 100 degrees in front of the caster.
    private const string ChainName = "Chain Lightning";
    private const int ChainMaxTargets = 10;       // hits per cast, the initial target included
    private const float ChainReach = 24f;         // initial range, in metres
    private const float ChainJumpReach = 6f;      // jump range, in metres
    /// <summary>
    /// Also the drop applied to each probe in TraceChainGround, so a probe starts at the surface
    /// height of the previous node.
    /// </summary>
    private const float ChainGroundClearance = 0.24f; // path node height above the ground
    /// <summary>
    /// Seconds the sigil fades after impact and the controller lives past it; PrisonTime takes its
    /// place when it is longer.
    /// </summary>
    private const float ImpactDuration = 0.75f;
    /// <summary>
    /// With WindstepPushSpeed, a full push needs 10 / 17 ≈ 0.59 s of steps, which fits inside the
    /// 1.4 s push lifetime set in HitEnemies.
    /// </summary>
    private const float WindstepPushDistance = 10f;
    private const float WindstepPushSpeed = 17f;
    /// <summary>
    /// Data for one area spell. The instances are static and shared by every cast, so a Sigil built
    /// once is reused by later casts.
    /// </summary>
    private sealed class Spell
    {
        internal readonly string Name;
        internal readonly string Description;
        internal readonly SpellImpactVisual.Shape Shape;
        internal readonly Color Tint;
        /// <summary>
        /// Metres ahead of the eye where Cast aims. Zero centres the spell on the caster and lets
        /// it fire with no ground under it.
        /// </summary>
        internal readonly float Reach;
        internal readonly float Radius;
        /// <summary>
        /// Seconds between the cast and Impact. Zero makes Cast impact at once and skips the
        /// pre-impact visual.
        /// </summary>
        internal readonly float Delay;
        internal readonly HitData.DamageTypes Damage;
        /// <summary>
        /// Zero except on Ember Rift. A positive value makes HitEnemies pull survivors toward the
        /// centre by at most this many metres.
        /// </summary>
        internal float PullDistance;
        /// <summary>
        /// Seconds survivors stay tethered. It also lengthens the sigil fade and the controller's
        /// lifetime.
        /// </summary>
        internal float PrisonTime;
        /// <summary>
        /// Built lazily by CreateSigil.
        /// </summary>
        internal Sprite Sigil;

        internal Spell(string name, string description, SpellImpactVisual.Shape shape, Color tint,
            float reach, float radius, float delay, HitData.DamageTypes damage)
        {
            Name = name; Description = description; Shape = shape; Tint = tint;
            Reach = reach; Radius = radius; Delay = delay; Damage = damage;
        }
    }

    /// <summary>
    /// Keyed by staff prefab name. Indexing it with a prefab that isn't listed throws
    /// KeyNotFoundException, so callers must pass a listed name unless their own prefab checks send
    /// the call elsewhere.
    /// </summary>
    private static readonly Dictionary<string, Spell> Spells = new Dictionary<string, Spell>
    {
        {
            "Blue_WayfarersStaff",
            new Spell(
                "Cinderfall",
                "Cinderfall. Call down a blast of fire ahead of you.",
                SpellImpactVisual.Shape.Cinder, new Color(1.00f, 0.35f, 0.08f),
                10f, 3.2f, 0.4f, new HitData.DamageTypes { m_fire = 40f })
        },
        {
            "Blue_StaffBlueIron",
            new Spell(
                "Storm Fan",
                "Storm Fan. Lightning sweeps a wide cone in front of you.",
                SpellImpactVisual.Shape.Storm, new Color(0.24f, 0.75f, 1f),
                0f, 7f, 0f, new HitData.DamageTypes { m_lightning = 30f })
        },
        {
            "Blue_StaffBone",
            new Spell(
                "Gravebreak",
                "Gravebreak. A close-range bone burst shoves enemies away.",
                SpellImpactVisual.Shape.Bone, new Color(1f, 0.91f, 0.68f),
                0f, 3.8f, 0f, new HitData.DamageTypes { m_blunt = 26f })
        },
        {
            "Blue_StaffPurpleRoot",
            new Spell(
                "Briar Rot",
                "Briar Rot. A patch of thorns erupts ahead and poisons enemies.",
                SpellImpactVisual.Shape.Root, new Color(0.77f, 0.40f, 1f),
                8f, 3.6f, 0.22f,
                new HitData.DamageTypes { m_poison = 34f, m_pierce = 8f })
        }
    };
    /// <summary>
    /// First-hit chain damage for tiers 0 to 3. Hops deal 55% of it, rounded: tier 0 hits for 34
    /// then 19, tier 3 for 46 then 25.
    /// </summary>
    private static readonly int[] ChainDamage = { 34, 37, 41, 46 };
    /// <summary>
    /// Storm Cage per tier: index 0 for tier 2 (quality 3) and index 1 for tier 3. The arguments
    /// are radius, tether seconds, frost and spirit.
    /// </summary>
    private static readonly Spell[] Prisons =
    {
        CreatePrison(3.5f, 2.5f, 20f, 10f),
        CreatePrison(4f, 3f, 24f, 12f)
    };
    /// <summary>
    /// Ember Rift per tier, indexed like Prisons. The arguments are radius, spirit and blunt.
    /// </summary>
    private static readonly Spell[] EmberRifts =
    {
        CreateEmberRift(4f, 35f, 10f),
        CreateEmberRift(5f, 45f, 15f)
    };
    /// <summary>
    /// Windstep landing damage for tiers 0 to 3, indexed by clamped quality minus one.
    /// </summary>
    private static readonly HitData.DamageTypes[] WindstepDamage =
    {
        new HitData.DamageTypes { m_spirit = 12f },
        new HitData.DamageTypes { m_spirit = 20f, m_blunt = 8f },
        new HitData.DamageTypes { m_spirit = 24f, m_blunt = 8f },
        new HitData.DamageTypes { m_spirit = 30f, m_blunt = 10f }
    };
    /// <summary>
    /// Storm Cage aims 12 m out and impacts after 0.6 s. Setting PrisonTime is what makes
    /// HitEnemies tether survivors.
    /// </summary>
    private static Spell CreatePrison(float radius, float duration, float frost, float spirit)
    {
        var spell = new Spell("Storm Cage", "", SpellImpactVisual.Shape.StormCage,
            new Color(0.32f, 0.85f, 1f), 12f, radius, 0.6f,
            new HitData.DamageTypes { m_frost = frost, m_spirit = spirit });
        spell.PrisonTime = duration;
        return spell;
    }
    /// <summary>
    /// Ember Rift aims 12 m out and impacts after 0.55 s. The 3 m PullDistance turns the hit into
    /// an inward pull.
    /// </summary>
    private static Spell CreateEmberRift(float radius, float spirit, float blunt)
    {
        var spell = new Spell("Ember Rift", "", SpellImpactVisual.Shape.EmberRift,
            new Color(0.95f, 0.33f, 0.15f), 12f, radius, 0.55f,
            new HitData.DamageTypes { m_spirit = spirit, m_blunt = blunt });
        spell.PullDistance = 3f;
        return spell;
    }
    /// <summary>
    /// Shared by all casts. HitEnemies writes entries, UpdatePush reads and prunes them, and a new
    /// entry for a character replaces its old one. Keys may be destroyed characters until pruned.
    /// </summary>
    private static readonly Dictionary<Character, Push> ActivePushes = new Dictionary<Character, Push>();
    /// <summary>
    /// Checked before ActivePushes in UpdatePush, so a tethered character ignores any push until
    /// its tether ends.
    /// </summary>
    private static readonly Dictionary<Character, Tether> ActiveTethers = new Dictionary<Character, Tether>();
    private sealed class Push
    {
        /// <summary>
        /// Body position at the hit; travel is measured from here along Direction.
        /// </summary>
        internal Vector3 Origin;
        internal Vector3 Direction;
        /// <summary>
        /// Time.time after which the entry is dropped.
        /// </summary>
        internal float Expires;
        /// <summary>
        /// Total metres to travel.
        /// </summary>
        internal float Distance;
    }
    private sealed class Tether
    {
        internal Vector3 Center;
        /// <summary>
        /// Horizontal distance from Center that the character may reach.
        /// </summary>
        internal float Radius;
        internal float Expires;
        /// <summary>
        /// Set for bosses and for mass 200 or more. Such characters are only slowed and are not
        /// held to the radius.
        /// </summary>
        internal bool Heavy;
    }

    /// <summary>
    /// Per-cast state of the controller object that Cast creates.
    /// </summary>
    private Spell spell;
    private Player caster;
    private Vector3 heading;
    private Vector3 normal;
    private SpriteRenderer sigil;
    /// <summary>
    /// Audio clips are loaded on first use and cached for all later casts.
    /// </summary>
    private static AudioClip lightningCast;
    private static AudioClip cageCast;
    private static AudioClip cageImpact;
    private static AudioClip emberCast;
    private static AudioClip emberImpact;
    private static AudioClip windCast;

    /// <summary>
    /// Time.time at creation; Update measures the cast's age from it.
    /// </summary>
    private float startTime;
    /// <summary>
    /// Set by Impact so that it runs only once, and so that losing the caster afterwards no longer
    /// cancels the spell.
    /// </summary>
    private bool impacted;
    /// <summary>
    /// Pre-impact or cage visual. It is destroyed along with the spell if the caster is lost before
    /// impact.
    /// </summary>
    private GameObject choreography;

    internal static string Describe(string prefab)
    {
        // The Runic text is written here because its primary is the chain, which has no entry in
        // Spells.
        return prefab == "Blue_StaffRunic"
            ? "Chain Lightning. Send a bolt along land and water surfaces. It can jump between up to ten enemies."
            : Spells[prefab].Description;
    }

    internal static string NameOf(string prefab)
    { return prefab == "Blue_StaffRunic" ? ChainName : Spells[prefab].Name; }

    /// <summary>
    /// Tier 2 picks index 0 and tier 3 index 1. Lower tiers give a negative index and throw, so
    /// callers must check that tier is at least 2. Every prefab except Blue_StaffDarkRing gets a
    /// Storm Cage.
    /// </summary>
    private static Spell SecondarySpell(string prefab, int tier)
    {
        Spell[] pack = prefab == "Blue_StaffDarkRing" ? EmberRifts : Prisons;
        return pack[tier - 2];
    }

    internal static string AttackDamageText(string prefab, int quality)
    {
        // Quality is clamped to 1..4 and mapped to tier 0..3; quality 7, for example, gives tier
        // 3.
        int tier = Mathf.Clamp(quality, 1, 4) - 1;
        string primary;
        if (prefab == "Blue_StaffDarkRing")
            primary = "Windstep landing: " + FormatDamage(WindstepDamage[tier]);
        else
            primary = "Chain Lightning: " + ChainDamage[tier] + " lightning first hit, "
                + ChainHopDamage(tier) + " lightning per jump (up to " + ChainMaxTargets + " enemies)";
        // Tiers 0 and 1 have no secondary. Returning here also keeps SecondarySpell from getting a
        // negative index.
        if (tier < 2)
            return "Primary · " + primary + "\nSecondary · Unlocks at quality 3";
        // The Dark Ring secondary is computed inline: tier 2 gives 58 fire + 12 blunt, tier 3
        // gives 66 fire + 14 blunt.
        if (prefab == "Blue_StaffDarkRing")
            return "Primary - " + primary + "\nSecondary - Cinderwing Fireball: " + (42 + tier * 8) + " fire + " + (8 + tier * 2) + " blunt"
                + "\nFinal blows: 20s of fire on staff melee.";
        Spell secondary = SecondarySpell(prefab, tier);
        return "Primary · " + primary + "\nSecondary · " + secondary.Name + ": " + FormatDamage(secondary.Damage)
            + "\nFinal blows: lightning on the next landed staff melee hit.";
    }

    /// <summary>
    /// Lists only blunt, frost and spirit, in that order, each with at most one decimal. Other
    /// damage types are left out, and an all-zero value yields an empty string. Windstep tier 1,
    /// for example, gives "8 blunt + 20 spirit".
    /// </summary>
    internal static string FormatDamage(HitData.DamageTypes damage)
    {
        var parts = new List<string>(3);
        if (damage.m_blunt > 0f) parts.Add(damage.m_blunt.ToString("0.#") + " blunt");
        if (damage.m_frost > 0f) parts.Add(damage.m_frost.ToString("0.#") + " frost");
        if (damage.m_spirit > 0f) parts.Add(damage.m_spirit.ToString("0.#") + " spirit");
        return string.Join(" + ", parts.ToArray());
    }

    /// <summary>
    /// Returns the spell's name, or null when the cast fizzles. Secondary casts need tier 2 or 3.
    /// Primary casts of prefabs other than Blue_StaffRunic need an entry in Spells.
    /// </summary>
    internal static string Cast(Player player, string prefab, int quality, bool secondary)
    {
        int tier = Mathf.Clamp(quality, 1, 4) - 1;
        if (prefab == "Blue_StaffRunic" && !secondary)
            return CastChain(player, tier);
        Spell spell = secondary ? SecondarySpell(prefab, tier) : Spells[prefab];
        // The look direction is flattened so that aiming up or down doesn't shorten the reach.
        // Looking almost straight up or down leaves a near-zero vector, and the body's forward is
        // used instead.
        Vector3 heading = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up).normalized;
        if (heading.sqrMagnitude < 0.01f)
            heading = player.transform.forward;

        Vector3 center = player.transform.position;
        Vector3 normal = Vector3.up;
        // Layers that block aiming and the ground snap; trigger colliders are ignored by every
        // query.
        int cover = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain");
        Vector3 eye = player.transform.position + Vector3.up * 1.1f;
        if (spell.Reach > 0f)
        {
            Vector3 look = player.GetLookDir();
            // Default aim: Reach metres straight ahead at eye height, for example 10 m for
            // Cinderfall.
            center = eye + heading * spell.Reach;
            // The look ray picks the point only when the caster looks down by more than a little,
            // so looking at the ground aims closer than Reach. A normal.y below 0.38 means a face
            // steeper than about 68 degrees.
            if (look.y < -0.1f && Physics.Raycast(eye, look, out RaycastHit lookHit,
                spell.Reach, cover, QueryTriggerInteraction.Ignore))
            {
                // A steep face is a wall: the cast fizzles.
                if (lookHit.normal.y < 0.38f) return null;
                center = lookHit.point;
            }
            else if (Physics.Linecast(eye, center, out RaycastHit wallHit, cover, QueryTriggerInteraction.Ignore))
                center = wallHit.point - heading * 0.6f;
        }
        // A wall between the eye and the aim point has already moved the centre 0.6 m back toward
        // the caster. The centre now snaps to ground with a 4 m ray cast from 0.6 m above it, so
        // ground up to 3.4 m below the aim is found.
        RaycastHit hit;
        if (Physics.Raycast(center + Vector3.up * 0.6f, Vector3.down, out hit, 4f, cover, QueryTriggerInteraction.Ignore))
        {
            center = hit.point;
            normal = hit.normal;
        }
        else if (spell.Reach > 0f)
            // Reach here means a ground-targeted cast: a point with nothing under it
            // fizzles rather than bursting mid-air.
            return null;

        // Each cast gets its own object carrying a StaffSpells controller, whose Update then runs
        // the delay and the impact.
        var controller = new GameObject(spell.Name).AddComponent<StaffSpells>();
        controller.caster = player;
        controller.spell = spell;
        controller.heading = heading;
        controller.normal = normal;
        // Lifted 0.14 m along the surface normal so the sigil sits just above the surface.
        controller.transform.position = center + normal * 0.14f;
        controller.startTime = Time.time;
        // Storm Cage shows the cage visual instead of a sigil, so its sigil stays null and Update
        // skips the fade.
        if (spell.Shape == SpellImpactVisual.Shape.StormCage)
            controller.choreography = NativeChainTrail.PlayCage(
                controller.transform.position, normal, spell.Radius, spell.Delay,
                spell.PrisonTime);
        else controller.CreateSigil();
        // Delayed spells other than the cage play their impact visual ahead of time with the
        // delay. Impact then finds choreography set and doesn't play it again.
        if (spell.Delay > 0f && spell.Shape != SpellImpactVisual.Shape.StormCage)
            controller.choreography = SpellImpactVisual.Play(
                spell.Shape, controller.transform.position, normal, heading,
                spell.Radius, spell.Tint, spell.Delay);
        controller.PlaySpellSound(player.GetCenterPoint(), false);
        // Zero-delay spells (Storm Fan, Gravebreak) hit inside this call. impacted is therefore
        // already set when Update first runs, and the caster check can't cancel them.
        if (spell.Delay == 0f) controller.Impact();
        // Lifetime is the delay, plus the longer of the fade and the tether, plus 0.15 s.
        // Cinderfall lives 0.4 + 0.75 + 0.15 = 1.3 s; a tier 2 cage lives 0.6 + 2.5 + 0.15 = 3.25
        // s.
        Destroy(controller.gameObject, spell.Delay +
            Mathf.Max(ImpactDuration, spell.PrisonTime) + 0.15f);
        return spell.Name;
    }

    /// <summary>
    /// Rounded to the nearest integer: 34 × 0.55 = 18.7 gives 19.
    /// </summary>
    private static int ChainHopDamage(int tier)
    { return Mathf.RoundToInt(ChainDamage[tier] * 0.55f); }

    /// <summary>
    /// The Runic primary resolves in one call. It finds the first enemy along a ground path ahead
    /// and damages it, then hops from each target to the nearest unhit enemy in jump range until
    /// ten are hit or none qualifies, and plays a trail for every leg. It returns null only when
    /// there is no surface under the caster; a miss still returns the name.
    /// </summary>
    private static string CastChain(Player player, int tier)
    {
        Vector3 heading = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up).normalized;
        if (heading.sqrMagnitude < 0.01f) heading = player.transform.forward;
        // Unlike the area spells, the chain also treats Default_small as blocking.
        int cover = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
        // The strike starts from a surface under the caster, land or water:
        // without one the bolt dies out.
        if (!TryChainSurface(player.transform.position, cover, out Vector3 origin)) return null;
        // Preview path up to 24 m ahead; it may stop early where the ground breaks off.
        List<Vector3> route = TraceChainGround(origin, origin + heading * ChainReach, cover);
        var nearby = new List<Character>();
        var hit = new HashSet<Character>();
        var routes = new List<List<Vector3>>(ChainMaxTargets);
        // Gathers one metre beyond the reach; the filters below narrow the list.
        Character.GetCharactersInRange(origin, ChainReach + 1f, nearby);
        Character target = null;
        List<Vector3> targetRoute = null;
        // Targets must lie before the point where the preview path stopped. The 0.02 m margin
        // admits an enemy standing right at its end.
        float targetAhead = Vector3.Dot(route[route.Count - 1] - origin, heading) + 0.02f;
        // Each accepted candidate lowers targetAhead to its own distance. The loop therefore ends
        // on the enemy closest along the heading that is in the lane and has a traceable leg:
        // enemies 8 m and 5 m ahead resolve to the 5 m one in either order.
        foreach (Character candidate in nearby)
        {
            if (candidate == player || candidate.IsDead() || !BaseAI.IsEnemy(player, candidate)) continue;
            Vector3 flat = Vector3.ProjectOnPlane(candidate.transform.position - origin, Vector3.up);
            float ahead = Vector3.Dot(flat, heading);
            if (ahead <= 0f || ahead >= targetAhead) continue;
            // Lane test: a squared sideways offset from the heading line above 1.1, about 1.05 m,
            // is out.
            if (Vector3.ProjectOnPlane(flat - heading * ahead, Vector3.up).sqrMagnitude > 1.1f) continue;
            List<Vector3> candidateRoute;
            if (!TryChainLeg(origin, candidate, cover, out candidateRoute)) continue;
            target = candidate;
            targetRoute = candidateRoute;
            targetAhead = ahead;
        }

        while (target != null && hit.Count < ChainMaxTargets)
        {
            // Each route starts at the previous landing, or at the origin on the first hit, and
            // ends above the target's feet.
            Vector3 from = targetRoute[0];
            Vector3 landing = targetRoute[targetRoute.Count - 1];
            Vector3 point = target.GetCenterPoint();
            var damage = new HitData
            {
                m_damage = new HitData.DamageTypes { m_lightning = hit.Count == 0 ? ChainDamage[tier] : ChainHopDamage(tier) },
                m_point = point, m_dir = (point - from).normalized,
                m_pushForce = 3f,
                m_dodgeable = true, m_blockable = true
            };
            damage.SetAttacker(player);
            // Recording the target before the next search keeps the chain from coming back to it.
            hit.Add(target);
            routes.Add(targetRoute);
            target.Damage(damage);
            // Cleared so the loop ends unless the search below finds a new target.
            target = null;
            if (hit.Count >= ChainMaxTargets) break;

            nearby.Clear();
            // The search is centred on the target's centre point, while the next leg is traced
            // from this target's landing node.
            Character.GetCharactersInRange(point, ChainJumpReach, nearby);
            // Starts at 6 squared, so only candidates nearer than 6 m compete. Each accepted one
            // lowers the bar, which leaves the nearest candidate with a traceable leg.
            float best = ChainJumpReach * ChainJumpReach;
            foreach (Character candidate in nearby)
            {
                if (candidate == player || candidate.IsDead() || hit.Contains(candidate)
                    || !BaseAI.IsEnemy(player, candidate)) continue;
                float sqrDistance = (candidate.GetCenterPoint() - point).sqrMagnitude;
                if (sqrDistance >= best) continue;
                List<Vector3> candidateRoute;
                if (!TryChainLeg(landing, candidate, cover, out candidateRoute)) continue;
                target = candidate;
                targetRoute = candidateRoute;
                best = sqrDistance;
            }
        }
        if (routes.Count == 0) routes.Add(route); // A miss keeps its visible strike.
        NativeChainTrail.Play(routes);
        // Loaded on the first cast and reused afterwards.
        if (lightningCast == null)
            lightningCast = NativeMountAudio.WeaponCast("StaffLightning");
        NativeMountAudio.Play(lightningCast, origin,
            "Chain Lightning cast sound", 4f, 48f, 0.68f);
        return ChainName;
    }

    // The leg must trace all the way to the target's feet.
    // A character overhead is not standing where the bolt just landed.
    private static bool TryChainLeg(Vector3 origin, Character target, int cover,
        out List<Vector3> route)
    {
        // The trace aims at the target's feet, and its last step has no sideways jitter. A path
        // that reached the end therefore lands exactly above them, while one cut short fails the
        // 0.0025 test (5 cm squared).
        route = TraceChainGround(origin, target.transform.position, cover);
        Vector3 landing = route[route.Count - 1];
        Vector3 offset = target.transform.position - landing;
        // The feet may sit up to 1.05 m above or below the landing node.
        const float LandingReach = 1.05f;
        // A count above 1 requires at least one step beyond the start. The final linecast requires
        // a clear line from the landing to the target's centre.
        return route.Count > 1
            && Vector3.ProjectOnPlane(offset, Vector3.up).sqrMagnitude < 0.0025f
            && Mathf.Abs(offset.y) < LandingReach
            && !Physics.Linecast(landing, target.GetCenterPoint(), cover, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Walks from from toward to in steps of about 0.62 m, snapping each to land or water, and
    /// returns the nodes reached. The list always starts with from and ends where the walk stopped.
    /// 6 m across gives ceil(6 / 0.62) = 10 steps.
    /// </summary>
    private static List<Vector3> TraceChainGround(Vector3 from, Vector3 to, int cover)
    {
        Vector3 across = Vector3.ProjectOnPlane(to - from, Vector3.up);
        // At least one step, so a target directly above from still gets a probe.
        int steps = Mathf.Max(1, Mathf.CeilToInt(across.magnitude / 0.62f));
        var points = new List<Vector3>(steps + 1) { from };
        // Horizontal perpendicular to the path; it is zero when from and to share x and z.
        Vector3 side = Vector3.Cross(across.normalized, Vector3.up);
        Vector3 last = from;
        for (int i = 1; i <= steps; i++)
        {
            float fraction = (float)i / steps;
            Vector3 probe = from + across * fraction;
            // Interior nodes zigzag 0.15 to 0.43 m to alternating sides. The last probe stays on
            // the line, so the path ends exactly above to.
            if (i < steps)
                probe += side * ((i % 2 == 0 ? 1f : -1f) * (0.15f + (0.28f * Mathf.Abs(Mathf.Sin(i * 2.4f)))));
            // Probing from the previous node's surface level makes each snap relative to the
            // ground just walked rather than to the height of to.
            probe.y = last.y - ChainGroundClearance;
            if (!TryChainSurface(probe, cover, out Vector3 node)
                // A large height jump between nodes ends the trace.
                || Mathf.Abs(node.y - last.y) > 0.85f
                || Physics.Linecast(last, node, cover, QueryTriggerInteraction.Ignore))
                break;
            // Only nodes that pass all three checks are kept, and each one becomes the base for
            // the next probe.
            points.Add(node);
            last = node;
        }
        return points;
    }

    // Land wins unless water is actually above it.
    private static bool TryChainSurface(Vector3 probe, int cover, out Vector3 point)
    {
        // The land ray covers 0.85 m above to 1.1 m below the probe.
        bool hasLand = Physics.Raycast(probe + Vector3.up * 0.85f, Vector3.down, out RaycastHit land,
            1.95f, cover, QueryTriggerInteraction.Ignore);
        // Water is sampled just under the probe, then 0.65 m lower if the first sample finds none.
        // Values at or below -9999 are treated as no water.
        const float WaterProbe = 0.05f;
        float water = Floating.GetLiquidLevel(probe - Vector3.up * WaterProbe, 1f, LiquidType.Water);
        if (water <= -9999f)
            water = Floating.GetLiquidLevel(probe - Vector3.up * 0.65f, 1f, LiquidType.Water);
        // Water wins when there is no land, or when it sits more than 3.5 cm above the land hit,
        // such as a pond over its bed.
        if (water > -9999f && (!hasLand || water > land.point.y + 0.035f))
        {
            point = new Vector3(probe.x, water + ChainGroundClearance, probe.z);
            return true;
        }
        // A nearly horizontal face is a foothold; steep faces are rejected.
        if (hasLand && land.normal.y >= 0.42f)
        {
            // 0.42 accepts slopes up to about 65 degrees.
            point = land.point + Vector3.up * ChainGroundClearance;
            return true;
        }
        // On failure the point is just the probe; every caller stops on false instead of using it.
        point = probe;
        return false;
    }

    /// <summary>
    /// Adds a child sprite sized to the spell's diameter and tinted with the spell's colour.
    /// </summary>
    private void CreateSigil()
    {
        // One sprite per spell, built on first use.
        if (spell.Sigil == null)
        {
            // SigilOpacity supplies the pattern for this spell's shape. The sprite is stored on
            // the shared Spell, so later casts reuse it.
            Texture2D texture = DarkRingEffects.MakeTexture(256, SigilOpacity);
            // 256 pixels per unit makes the sprite one unit wide, so a scale of twice the radius
            // spans the spell's diameter.
            spell.Sigil = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 256f,
                0u, SpriteMeshType.FullRect);
        }
        var holder = new GameObject("Spell sigil");
        holder.transform.SetParent(transform, false);
        Vector3 planarHeading = Vector3.ProjectOnPlane(heading, normal).normalized;
        // Lays the sprite flat on the surface, facing along the normal, with its up axis along the
        // heading projected onto the surface.
        holder.transform.rotation = Quaternion.LookRotation(normal, planarHeading);
        sigil = holder.AddComponent<SpriteRenderer>();
        sigil.sprite = spell.Sigil;
        sigil.transform.localScale = Vector3.one * (spell.Radius * 2f);
        sigil.color = spell.Tint;
    }

    /// <summary>
    /// Opacity from 0 to 1 for one sigil texel, given its radius and its angle in radians. By the
    /// check below, radius reaches 1 at the edge of the quad.
    /// </summary>
    private float SigilOpacity(float radius, float angle)
    {
        if (radius > 0.99f) return 0f; // keep the quad's corners clear
        // Distance in degrees from 90 degrees, between 0 and 180.
        float angular = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 90f));
        if (spell.Shape == SpellImpactVisual.Shape.Storm)
        {
            // Storm draws a wedge 50 degrees to either side of 90 degrees, matching the ConeDot
            // cone. Its straight sides brighten from 46 to 50 degrees, alongside a rim arc and
            // branch streaks that dim toward the rim.
            if (angular > 50f) return 0f;
            float branch = Mathf.Abs(Mathf.Sin((angle - Mathf.PI * 0.5f) * 9f + radius * 15f));
            return Mathf.Max(Band(radius, 0.97f, 0.026f), Mathf.Max(Mathf.Clamp01((angular - 46f) / 4f), Mathf.Pow(branch, 16f) * (1f - radius * 0.45f)));
        }
        // Thin outer ring: full at radius 0.96 and zero at 0.935 and 0.985.
        float rim = Band(radius, 0.96f, 0.025f);
        switch (spell.Shape)
        {
            case SpellImpactVisual.Shape.Cinder:
                // Wavy ring with nine lobes around 0.74 ± 0.12, twisting as the radius grows.
                float ridge = 0.74f + 0.12f * Mathf.Sin(angle * 9f + radius * 15f);
                return Mathf.Max(rim, Band(radius, ridge, 0.06f));
            case SpellImpactVisual.Shape.Bone:
                // Ring pushed out into 12 points between radius 0.69 and 0.93.
                float spoke = 0.69f + 0.24f * Mathf.Abs(Mathf.Sin(angle * 6f));
                return Mathf.Max(rim * 0.6f, Band(radius, spoke, 0.05f));
            case SpellImpactVisual.Shape.Root:
                // The 16th power narrows each sine crest into a thin curved thorn; multiplying by
                // radius fades the thorns toward the centre.
                float thorn = Mathf.Abs(Mathf.Sin(angle * 6f + radius * 12f));
                return Mathf.Max(rim * 0.55f, Mathf.Pow(thorn, 16f) * radius);
            case SpellImpactVisual.Shape.EmberRift: return rim * 0.62f;
        }
        // For shapes not handled above, radius·max(|sin|,|cos|) is constant along a square and
        // radius·(|sin|+|cos|) along a diamond. The bands therefore draw a square at 0.65 and a
        // diamond at 0.81 inside the rim.
        float inner = radius * Mathf.Max(Mathf.Abs(Mathf.Sin(angle)), Mathf.Abs(Mathf.Cos(angle)));
        float outer = radius * (Mathf.Abs(Mathf.Sin(angle)) + Mathf.Abs(Mathf.Cos(angle)));
        return Mathf.Max(rim, Mathf.Max(Band(inner, 0.65f, 0.025f), Band(outer, 0.81f, 0.035f)));
    }

    /// <summary>
    /// Triangular peak: 1 at center, falling linearly to 0 at width away. Band(0.95, 0.96, 0.025),
    /// for example, is 0.6.
    /// </summary>
    private static float Band(float value, float center, float width)
    { return Mathf.Clamp01(1f - Mathf.Abs(value - center) / width); }

    /// <summary>
    /// Runs the cast's timeline each frame. It cancels before impact if the caster is lost, impacts
    /// once the delay passes, then fades the sigil.
    /// </summary>
    private void Update()
    {
        float age = Time.time - startTime;
        // Besides death and teleport, a caster who isn't the local player also cancels, so delayed
        // casts by any other player are dropped before impact.
        if (!impacted && (caster == null || caster != Player.m_localPlayer
            || caster.IsDead() || caster.IsTeleporting()))
        {
            // The caster is gone before the impact: drop the spell and its visuals.
            if (choreography != null) Destroy(choreography);
            Destroy(gameObject);
            return;
        }
        if (!impacted && age >= spell.Delay) Impact();
        // Storm Cage has no sigil and stops here.
        if (sigil == null) return;
        float post = age - spell.Delay;
        // Pre-impact phase. A zero delay never reaches it because age is never negative, which
        // also keeps age / Delay from dividing by zero.
        if (post < 0f)
        {
            float growth = Mathf.Clamp01(age / spell.Delay);
            // Colour and alpha ramp from 35% to 90% of the tint over the delay.
            sigil.color = Color.Lerp(Color.clear, spell.Tint, 0.35f + growth * 0.55f);
            return;
        }
        // The sigil flashes 72% toward white at impact, then fades over the longer of
        // ImpactDuration and PrisonTime. Halfway through, fade is 0.5, so alpha is 0.25 and the
        // tint is 18% toward white.
        float fade = 1f - Mathf.Clamp01(post / Mathf.Max(ImpactDuration, spell.PrisonTime));
        Color tint = Color.Lerp(spell.Tint, Color.white, fade * fade * 0.72f);
        tint.a = fade * fade;
        sigil.color = tint;
    }

    /// <summary>
    /// Runs once per cast: from Cast for zero-delay spells, from Update otherwise.
    /// </summary>
    private void Impact()
    {
        impacted = true;
        Vector3 center = transform.position;
        PlaySpellSound(center, true);
        if (spell.Shape != SpellImpactVisual.Shape.StormCage)
        {
            // Zero-delay spells had no pre-impact visual, so it plays now with no delay.
            if (choreography == null)
                SpellImpactVisual.Play(spell.Shape, center, normal, heading,
                    spell.Radius, spell.Tint, 0f);
            // Scatter's arguments vary by shape: only Storm passes its heading, Cinder gets 8
            // instead of 4.5, and Root gets 0.8 instead of 0.32.
            DarkRingEffects.Scatter(center, normal, spell.Tint,
                spell.Shape == SpellImpactVisual.Shape.Storm ? heading : Vector3.zero,
                spell.Shape == SpellImpactVisual.Shape.Cinder ? 8f : 4.5f,
                spell.Shape == SpellImpactVisual.Shape.Root ? 0.8f : 0.32f);
        }
        // Bone hits with push force 38 and the rest with 5. Only Storm passes a heading, which
        // limits hits to its cone. Passing the spell enables cage tethers, Ember Rift pulls and
        // cage kill credit.
        HitEnemies(caster, center, normal, spell.Radius, spell.Damage,
            spell.Shape == SpellImpactVisual.Shape.Bone ? 38f : 5f,
            spell.Shape == SpellImpactVisual.Shape.Storm ? heading : Vector3.zero, false, spell);
    }

    private void PlaySpellSound(Vector3 point, bool impact)
    {
        // Only Ember Rift uses fireball sounds; every other area spell, not just the cage, uses
        // the shield and lightning clips. Each ?? chain falls through when a lookup returns null.
        bool fire = spell.Shape == SpellImpactVisual.Shape.EmberRift;
        AudioClip clip;
        if (fire)
        {
            // The cast clip is loaded only on a cast call; impact calls use the fire impact clip.
            if (!impact && emberCast == null)
                emberCast = NativeMountAudio.WeaponCast("StaffFireball");
            clip = impact ? FireImpactClip() : emberCast;
        }
        else
        {
            if (cageCast == null)
                cageCast = NativeMountAudio.WeaponCast("StaffShield")
                    ?? NativeMountAudio.FromPrefab("sfx_eikthyr_forwardshockwave");
            if (impact && cageImpact == null)
                cageImpact = NativeMountAudio.FromPrefab("fx_chainlightning_hit")
                    ?? NativeMountAudio.FromPrefab("fx_eikthyr_forwardshockwave")
                    ?? NativeMountAudio.ProjectileImpact("StaffLightning") ?? cageCast;
            clip = impact ? cageImpact : cageCast;
        }
        string role = impact ? " impact sound" : " cast sound";
        bool cage = spell.Shape == SpellImpactVisual.Shape.StormCage;
        // The cage's impact sound goes through PlayCageClose instead of the plain Play.
        if (cage && impact)
        {
            NativeMountAudio.PlayCageClose(clip, point, spell.Name + role);
            return;
        }
        // Volume is 0.9 for impacts and 0.7 for casts, times 0.8 for the cage cast.
        NativeMountAudio.Play(clip, point,
            spell.Name + role, 4f, 42f, (impact ? 0.9f : 0.7f) * (cage ? 0.8f : 1f));
    }

    /// <summary>
    /// Cached on first use and shared with Windstep landings.
    /// </summary>
    private static AudioClip FireImpactClip()
    {
        if (emberImpact == null)
            emberImpact = NativeMountAudio.ProjectileImpact("StaffFireball") ?? NativeMountAudio.WeaponCast("StaffFireball");
        return emberImpact;
    }

    /// <summary>
    /// Landings reuse the fire impact clip; casts use the bow cast clip, falling back to the
    /// fireball cast clip.
    /// </summary>
    internal static void WindstepSound(Vector3 point, bool landing)
    {
        if (windCast == null) windCast = NativeMountAudio.WeaponCast("BowFineWood") ?? NativeMountAudio.WeaponCast("StaffFireball");
        NativeMountAudio.Play(landing ? FireImpactClip() : windCast, point,
            landing ? "Windstep landing sound" : "Windstep cast sound", 4f, 38f, 0.75f);
    }

    /// <summary>
    /// Windstep landing. It plays the landing sound, prunes push entries that are expired or whose
    /// character is destroyed, then hits enemies with tier damage. Each survivor is pushed 10 m by
    /// distance rather than force: pushForce is zero, no cone applies and the hits aren't
    /// dodgeable.
    /// </summary>
    internal static void Knockback(Player caster, Vector3 center, Vector3 normal,
        float radius, int quality)
    {
        WindstepSound(center, true);
        var expired = new List<Character>();
        foreach (KeyValuePair<Character, Push> item in ActivePushes)
            if (item.Key == null || Time.time >= item.Value.Expires) expired.Add(item.Key);
        foreach (Character target in expired) ActivePushes.Remove(target);
        HitEnemies(caster, center, normal, radius, WindstepDamage[Mathf.Clamp(quality, 1, 4) - 1],
            0f, Vector3.zero, true, null);
    }

    internal static void ClearPushes()
    {
        ActivePushes.Clear();
        ActiveTethers.Clear();
    }

    /// <summary>
    /// Steers one character's rigidbody for a step of dt seconds. A live tether takes over and the
    /// push isn't processed that call. Expired entries, or those of dead characters, are removed
    /// when seen.
    /// </summary>
    internal static void UpdatePush(Character target, Rigidbody body, float dt)
    {
        if (ActiveTethers.TryGetValue(target, out Tether tether))
        {
            if (target.IsDead() || Time.time >= tether.Expires) ActiveTethers.Remove(target);
            else
            {
                Vector3 velocity = body.linearVelocity;
                Vector3 offset = Vector3.ProjectOnPlane(body.position - tether.Center, Vector3.up);
                float distance = offset.magnitude;
                Vector3 direction = offset.normalized;
                // The outward speed that would carry the body just to the rim in this step; it is
                // zero once the body is outside.
                float expel = Mathf.Max(0f, (tether.Radius - distance) / dt);
                // Inward return speed of 6 m/s per metre outside the rim, capped at 5: 0.5 m out
                // gives 3 m/s.
                float recover = Mathf.Clamp((distance - tether.Radius) * 6f, 0f, 5f);
                // For characters that aren't heavy, the return speed is limited to the distance
                // WayfarersStaff.ClearDistance returns toward the centre for this step.
                if (!tether.Heavy && recover > 0f)
                    recover = WayfarersStaff.ClearDistance(body, -direction, recover * dt) / dt;
                // Heavy characters only lose 15% of their horizontal speed per call. For the
                // others, outward speed above expel is removed and recover is added inward: 4 m/s
                // outward with an expel of 1 m/s leaves 1 m/s.
                body.linearVelocity = tether.Heavy ? new Vector3(velocity.x * 0.85f, velocity.y, velocity.z * 0.85f)
                    : velocity - direction * (Mathf.Max(0f, Vector3.Dot(velocity, direction) - expel) + recover);
                return;
            }
        }
        if (!ActivePushes.TryGetValue(target, out Push push)) return;
        if (target.IsDead() || Time.time >= push.Expires) { ActivePushes.Remove(target); return; }
        // Progress along the push direction from the start point, never negative.
        float travelled = Mathf.Max(0f, Vector3.Dot(body.position - push.Origin, push.Direction));
        // Remaining distance, capped at 17 m/s times dt: at dt 0.02 that is 0.34 m.
        float step = Mathf.Clamp(push.Distance - travelled, 0f, WindstepPushSpeed * dt);
        // Tiny steps skip the call, and the distance ClearDistance returns is what the body moves.
        float cleared = step > 0.01f ? WayfarersStaff.ClearDistance(body, push.Direction, step) : 0f;
        // Horizontal velocity is set to cover that distance in dt; vertical velocity is kept as it
        // was.
        body.linearVelocity = push.Direction * (cleared / dt) + Vector3.up * body.linearVelocity.y;
        // The push ends when its distance is used up or nothing could be cleared.
        if (step <= 0.01f || cleared < 0.01f) ActivePushes.Remove(target);
    }

    /// <summary>
    /// Damages every enemy of caster on a disc of radius around center in the surface plane that is
    /// within 2 m of that plane and visible from just above the centre, optionally limited to a
    /// cone. Survivors may then get a tether, a pull or a push.
    /// </summary>
    private static void HitEnemies(Player caster, Vector3 center, Vector3 normal,
        float radius, HitData.DamageTypes damage, float pushForce,
        Vector3 coneHeading, bool pushByDistance = false, Spell spell = null)
    {
        var candidates = new List<Character>();
        // Gathers with a 2 m margin; the exact disc test follows.
        Character.GetCharactersInRange(center, radius + 2f, candidates);
        // A zero heading stays zero after projection, which turns the cone test off.
        coneHeading = Vector3.ProjectOnPlane(coneHeading, normal).normalized;
        int cover = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        foreach (Character character in candidates)
        {
            if (character == caster || character.IsDead() || !BaseAI.IsEnemy(caster, character)) continue;
            Vector3 point = character.GetCenterPoint();
            Vector3 offset = Vector3.ProjectOnPlane(character.transform.position - center, normal);
            if (offset.sqrMagnitude > radius * radius
                || Mathf.Abs(Vector3.Dot(character.transform.position - center, normal)) > 2f) continue;
            if (coneHeading.sqrMagnitude > 0.01f && Vector3.Dot(coneHeading, offset.normalized) < ConeDot) continue;
            // A blocked line from 0.4 m above the centre to the enemy's centre point spares that
            // enemy.
            if (Physics.Linecast(center + normal * 0.4f, point, cover, QueryTriggerInteraction.Ignore)) continue;
            // Windstep hits aren't dodgeable; area spell hits are.
            var hit = new HitData { m_damage = damage, m_point = point, m_dir = offset.normalized, m_pushForce = pushForce, m_dodgeable = !pushByDistance };
            hit.SetAttacker(caster);
            // Capture before the damage: the enemy may be destroyed by it.
            bool scoringKill = spell != null && spell.Shape == SpellImpactVisual.Shape.StormCage
                && character.IsOwner() && character.GetHealth() > 0f;
            character.Damage(hit);
            // Credits a kill when the cage hit took an owned, living enemy to zero health or
            // destroyed it.
            if (scoringKill && (character == null || character.GetHealth() <= 0f))
                StaffMeleeInfusions.RecordLightningKill(caster);
            // Dead or destroyed targets get no tether or movement.
            if (character == null || character.IsDead() || character.GetHealth() <= 0f) continue;
            bool heavy = character.IsBoss() || character.GetMass() >= 200f;
            // A spell with PrisonTime, here only Storm Cage, tethers every survivor, heavy ones
            // included.
            if (spell != null && spell.PrisonTime > 0f)
                ActiveTethers[character] = new Tether { Center = center, Radius = radius,
                    Expires = Time.time + spell.PrisonTime, Heavy = heavy };
            bool pulling = spell != null && spell.PullDistance > 0f;
            // Only Windstep pushes and Ember Rift pulls continue; the other spells are finished
            // with this enemy.
            if (!pushByDistance && !pulling) continue;
            if (heavy) continue; // Heavy foes resist knockback.
            Vector3 direction = Vector3.ProjectOnPlane(character.transform.position - center, Vector3.up).normalized;
            // An enemy exactly at the centre has no outward direction, so the caster's flattened
            // look direction is used.
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.ProjectOnPlane(caster.GetLookDir(), Vector3.up).normalized;
            var body = character.GetComponent<Rigidbody>();
            // Enemies with no rigidbody, or a kinematic one, are left in place.
            if (body == null || body.isKinematic || direction.sqrMagnitude < 0.01f) continue;
            const float Seconds = 1.4f;
            // A pull is capped by the enemy's distance from the centre on the surface plane, so it
            // stops near the middle: 2 m out pulls 2 m, 4.5 m out pulls 3 m. Pushes go 10 m.
            // Either kind expires after 1.4 s.
            ActivePushes[character] = new Push { Origin = body.position, Direction = pulling ? -direction : direction,
                Expires = Time.time + Seconds, Distance = pulling
                    ? Mathf.Min(spell.PullDistance, offset.magnitude) : WindstepPushDistance };
        }
    }
}
