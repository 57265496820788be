/*
 * Runs two staff abilities from static shared state plus per-instance blizzard objects. Prime
 * records one player, weapon and start time, and FullChargeAge and PhaseAt derive the crystal
 * phase from that time. ObserveEquipment keeps the armor-and-slow status and the aura light in
 * step with that phase, and clears everything on a weapon change, death, teleport, attachment or
 * melting. A slam goes through TrySlam, which starts the sledge-based secondary attack that
 * ConfigureSlam installed, and the Harmony prefix on OnAttackTrigger replaces that attack's hit
 * with Burst; a landed staff hit in the melee phase reaches the same Burst through
 * ApplyChargedMelee and a one-frame relay object. Launch creates a moving blizzard component whose
 * Update flies it, settles it, samples enemies every 0.08 s and fades it out, and overlapping
 * blizzards share one frost tick timer per enemy.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

// Frost Lance grows an ice crystal and unlocks three reactions: a slam inside
// 15 s of full growth, a staff-melee detonation in the next 5 s, or automatic
// melting at 20 s. Flurry fires a blizzard forward that slows enemies inside.
internal sealed class RimewoodBlizzard : MonoBehaviour
{
    /// <summary>
    /// Phases follow only from the time since full growth, never from stored state; PhaseAt maps
    /// that age to one of these values.
    /// </summary>
    internal enum CrystalPhase { Growing, SlamReady, MeleeArmed, Melted }

    internal const string Description =
        "Frost Lance grows an ice crown. Once charged, gain 18 armor, deal frost on staff melee and move 20% slower. Slam within 15 seconds of full charge, or detonate on the next landed staff melee hit. Unused ice melts at 20 seconds. Flurry launches a blizzard forward. Enemies inside move 90% slower and take frost damage every second. The slow lasts 10 seconds after leaving.";
    /// <summary>
    /// Radius is the settled blizzard's horizontal hit radius and snow spread, SlamBlunt is the
    /// slam's blunt damage, Duration is how long a settled blizzard lasts, and a flight of
    /// FlightRange at FlightSpeed takes 36 / 15 = 2.4 s at most.
    /// </summary>
    private const float Radius = 10f, SlamRadius = 5f, SlamBlunt = 12f,
        Duration = 6f, SlowDuration = 10f, SampleInterval = .08f, FlightSpeed = 15f, FlightRange = 36f;
    private const string SlowId = "Blue_RimewoodSlow";
    /// <summary>
    /// Reflection handle on Humanoid's private current attack, read to learn which Attack object a
    /// slam started and whether it is still running.
    /// </summary>
    private static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    /// <summary>
    /// Next allowed frost tick time per enemy, static so that every live blizzard reads and writes
    /// the same timer for a target.
    /// </summary>
    private static readonly Dictionary<Character, float> NextTick = new Dictionary<Character, float>();
    /// <summary>
    /// Scratch list so PruneTicks can collect keys first and remove them after the loop, because a
    /// Dictionary may not be changed while it is being enumerated.
    /// </summary>
    private static readonly List<Character> ExpiredTicks = new List<Character>();
    private const string VanillaIceStaff = "StaffIceShards";
    private const float SlamWindow = 15f, MeltWindow = 20f, ChargeArmor = 18f;
    internal const float CrystalGrowTime = 2.4f;
    /// <summary>
    /// Only one player and weapon can be primed at a time across the whole game; Prime always
    /// clears any earlier prime first.
    /// </summary>
    private static Player primedPlayer;
    private static ItemDrop.ItemData primedWeapon;
    /// <summary>
    /// The Attack started by TrySlam; SlamImpact compares the triggering attack against it by
    /// reference, and slamImpacted makes only its first trigger count.
    /// </summary>
    private static Attack slamAttack;
    private static bool slamImpacted;
    private static int slamQuality;
    private static float nextPrune;
    private static SE_Stats slowEffect, chargeWeight;
    private static float primedAt;
    private static Light playerFrostLight;
    private static AudioClip frostCast, frostImpact, primeSound, slamSound, iceShatter, blizzardWind;
    private static Material snowMaterial, mistMaterial;
    /// <summary>
    /// The fields from here on belong to one blizzard or melee relay instance, while the static
    /// fields above are shared.
    /// </summary>
    private Player caster;
    private Vector3 direction;
    /// <summary>
    /// rangeLeft above zero means the blizzard is still flying; Settle sets it to zero and sets
    /// settleAt to the time the settled storm ends.
    /// </summary>
    private float rangeLeft, settleAt, nextSample;
    private int quality;
    private ParticleSystem snow, fog;
    private AudioSource windSound;
    private bool dissipating, meleeRelay;
    private readonly List<Character> targets = new List<Character>();

    internal static bool StartingSlam { get; private set; }

    /// <summary>
    /// Builds tooltip text from the same damage formulas the code uses, so changes to Damage or
    /// SlamFrostDamage show up here automatically.
    /// </summary>
    internal static string DamageText(int quality) =>
        "Primary · Frost Lance slam: " + SlamFrostDamage(quality) + " frost + " + SlamBlunt +
        " blunt in a 5 m radius\n" +
        "Secondary · Flurry: " + Damage(quality) +
        " frost per second in a 20 m circle\n" +
        "Flurry slows movement by 90% inside and for 10 seconds after leaving";
    /// <summary>
    /// Quality is clamped to 1..4, so quality 3 gives 5 frost per tick and quality 7 gives the same
    /// 6 as quality 4.
    /// </summary>
    private static int Damage(int quality) => 2 + Mathf.Clamp(quality, 1, 4);
    /// <summary>
    /// For example quality 2 gives 22 + 8 = 30 frost, and quality 4 or above gives 38.
    /// </summary>
    private static int SlamFrostDamage(int quality) => 22 + 4 * Mathf.Clamp(quality, 1, 4);

    /// <summary>
    /// Installs the slam as the staff's secondary attack by cloning a sledge's primary attack, so
    /// TrySlam's StartAttack with the secondary flag plays a sledge swing; if neither sledge prefab
    /// exists the shared data is left unchanged.
    /// </summary>
    internal static void ConfigureSlam(ItemDrop.ItemData.SharedData shared)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab("SledgeStagbreaker") ??
            PrefabManager.Instance.GetPrefab("SledgeIron");
        ItemDrop sledge = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (sledge == null) return;
        // Cloning keeps the sledge prefab's own attack object unchanged while the staff's copy is
        // edited below.
        shared.m_secondaryAttack = sledge.m_itemData.m_shared.m_attack.Clone();
        // The slam costs neither stamina nor eitr and plays no start effect of its own; Prime
        // supplies the crystal's sound instead.
        shared.m_secondaryAttack.m_attackStamina = 0f;
        shared.m_secondaryAttack.m_attackEitr = 0f;
        shared.m_secondaryAttack.m_startEffect = new EffectList();
    }

    /// <summary>
    /// The weapon is matched by reference, so a different ItemData instance of the same item type
    /// does not count as primed.
    /// </summary>
    internal static bool IsPrimed(Player player, ItemDrop.ItemData weapon) =>
        player != null && weapon != null && primedPlayer == player && ReferenceEquals(primedWeapon, weapon);

    internal static void Prime(Player player, ItemDrop.ItemData weapon)
    {
        // Clearing first removes the status and aura light from any earlier primed player before
        // the new one is recorded.
        ClearPrime();
        primedPlayer = player; primedWeapon = weapon; primedAt = Time.time;
        // Clips are looked up once and cached in static fields; the ?? chain falls back to the
        // vanilla ice staff's cast sound when the first prefab yields nothing.
        if (primeSound == null)
            primeSound = NativeMountAudio.FromPrefab("fx_fenring_frost_hand") ??
                NativeMountAudio.WeaponCast(VanillaIceStaff);
        NativeMountAudio.Play(primeSound, player.GetCenterPoint(), "Frost Lance shard",
            3f, 23f, .65f);
    }

    internal static void ObserveEquipment(Player player, ItemDrop.ItemData weapon)
    {
        // Drops the prime when the player no longer holds the primed weapon or is dead,
        // teleporting or attached, before any phase work below.
        if (primedPlayer != null && (!IsPrimed(player, weapon) ||
            player.IsDead() || player.IsTeleporting() || player.IsAttached()))
            ClearPrime();
        // Forgets the recorded slam once the player's current attack is a different object, so a
        // later attack that triggers cannot be mistaken for the slam.
        if (slamAttack != null && !ReferenceEquals(slamAttack, CurrentAttack.GetValue(player)))
            slamAttack = null;
        if (!IsPrimed(player, weapon)) return;

        // Age is negative while the crystal is still growing; for example 1 s after Prime it is 1
        // - 2.4 = -1.4, which PhaseAt reports as Growing.
        float age = FullChargeAge();
        CrystalPhase phase = PhaseAt(age);
        if (phase == CrystalPhase.Melted)
        {
            ClearPrime();
            return;
        }
        if (phase == CrystalPhase.Growing) return;

        // The status effect is created once and reused; its name is the key ClearPrime hashes to
        // remove it.
        if (chargeWeight == null)
        {
            chargeWeight = ScriptableObject.CreateInstance<SE_Stats>();
            chargeWeight.name = "Blue_FrostLanceChargeWeight";
            chargeWeight.m_name = "Frost Lance";
            chargeWeight.m_tooltip = "+18 armor, frost on staff melee, and -20% movement speed.";
            chargeWeight.m_speedModifier = -.2f;
            chargeWeight.m_addArmor = ChargeArmor;
        }
        SEMan manager = player.GetSEMan();
        // Added only if missing, so calling this every frame does not stack the status.
        if (manager.GetStatusEffect(chargeWeight) == null)
            manager.AddStatusEffect(chargeWeight, false);

        // The light is parented to the player, so it follows them without any further position
        // updates.
        if (playerFrostLight == null)
        {
            GameObject aura = new GameObject("Frost Lance player aura");
            aura.transform.SetParent(player.transform, false);
            aura.transform.localPosition = new Vector3(0f, 1.12f, .16f);
            playerFrostLight = aura.AddComponent<Light>();
            playerFrostLight.type = LightType.Point;
            playerFrostLight.color = new Color(.36f, .72f, 1f);
            playerFrostLight.range = 2.35f;
            playerFrostLight.shadows = LightShadows.None;
        }
        // Flickers slightly around 0.29 and fades over the last 0.8 s before melting; at age 19.6
        // the fade factor is (20 - 19.6) / 0.8 = 0.5.
        playerFrostLight.intensity =
            (.29f + .035f * Mathf.Sin(Time.time * 4.2f)) * Mathf.Clamp01((MeltWindow - age) / .8f);
    }

    /// <summary>
    /// With primedAt = t, the crystal grows until t + 2.4, is slam-ready until t + 17.4, is
    /// melee-armed until t + 22.4, and has melted afterwards.
    /// </summary>
    internal static CrystalPhase PhaseAt(float fullChargeAge)
    {
        if (fullChargeAge < 0f) return CrystalPhase.Growing;
        if (fullChargeAge < SlamWindow) return CrystalPhase.SlamReady;
        if (fullChargeAge < MeltWindow) return CrystalPhase.MeleeArmed;
        return CrystalPhase.Melted;
    }

    /// <summary>
    /// Only meaningful while a prime exists; with no prime it is measured from the last primedAt
    /// and callers must check IsPrimed themselves.
    /// </summary>
    private static float FullChargeAge() => Time.time - primedAt - CrystalGrowTime;
    internal static float CrystalProgress(Player player)
    {
        if (player == null || !IsPrimed(player, player.GetCurrentWeapon())) return 0f;
        // Linear growth fraction; 1.2 s after Prime it returns 0.5, and it stays at 1 after full
        // growth.
        return Mathf.Clamp01((Time.time - primedAt) / CrystalGrowTime);
    }
    /// <summary>
    /// Stays 1 until the last 0.65 s before melting and then falls to 0; at age 19.675 it is 0.5.
    /// It does not check IsPrimed.
    /// </summary>
    internal static float CrystalMeltFactor =>
        Mathf.Clamp01((MeltWindow - FullChargeAge()) / .65f);
    internal static bool CanSlam(Player player, ItemDrop.ItemData weapon) =>
        IsPrimed(player, weapon) && PhaseAt(FullChargeAge()) == CrystalPhase.SlamReady;

    /// <summary>
    /// Runs for a staff melee hit and changes the hit in place through ref; the guard leaves the
    /// hit untouched unless the crystal is fully grown and the attacker is the primed player
    /// hitting a living enemy.
    /// </summary>
    internal static void ApplyChargedMelee(Player player, ItemDrop.ItemData weapon, Character target, ref HitData hit)
    {
        CrystalPhase phase = PhaseAt(FullChargeAge());
        if (!IsPrimed(player, weapon) || phase == CrystalPhase.Growing || phase == CrystalPhase.Melted ||
            player.IsDead() || player.IsTeleporting() || player.IsAttached() || target == null ||
            target == player || target.IsDead() || hit == null || hit.GetAttacker() != player ||
            !BaseAI.IsEnemy(player, target))
            return;

        // Frost bonus in both the slam-ready and melee-armed phases; quality 2 adds 4 + 4 = 8
        // frost.
        hit.m_damage.m_frost += 4f + 2f * Mathf.Clamp(weapon.m_quality, 1, 4);
        // Only the melee-armed phase, from 15 s to 20 s after full growth, spends the crystal on a
        // detonation.
        if (phase != CrystalPhase.MeleeArmed) return;

        // Keep the hit response frame valid, then trigger the separate burst
        // at the target once the charge is already cleared.
        ClearPrime();
        // The relay is a bare component with meleeRelay set, so Update ignores it and it exists
        // only to run the coroutine and then destroy itself.
        RimewoodBlizzard relay = new GameObject("Frost Lance melee detonation")
            .AddComponent<RimewoodBlizzard>();
        relay.meleeRelay = true;
        // The target position is captured now, so the burst lands where the target was struck even
        // if it moves or dies before the next frame.
        relay.StartCoroutine(relay.BurstAfterMelee(player, target.transform.position, weapon.m_quality));
    }

    private System.Collections.IEnumerator BurstAfterMelee(Player player, Vector3 at, int quality)
    {
        // Waits one frame, so the burst is dealt after the current hit has finished processing.
        yield return null;
        // The burst is skipped if the player died, teleported, mounted or was destroyed in that
        // frame, but the relay is destroyed either way.
        if (player != null && !player.IsDead() && !player.IsTeleporting() && !player.IsAttached())
            Burst(player, GroundPoint(at), quality);
        Destroy(gameObject);
    }

    internal static void ClearPrime()
    {
        // The status is removed by the stable hash of its name, matching how it was created in
        // ObserveEquipment.
        if (primedPlayer != null && chargeWeight != null)
            primedPlayer.GetSEMan().RemoveStatusEffect(chargeWeight.name.GetStableHashCode(), true);
        if (playerFrostLight != null)
        {
            // Disabling first hides the light in the current frame, since Destroy only takes
            // effect at the end of the frame.
            playerFrostLight.enabled = false;
            Object.Destroy(playerFrostLight.gameObject);
            playerFrostLight = null;
        }
        primedPlayer = null; primedWeapon = null;
    }

    /// <summary>
    /// Clears all shared static state: the prime, the tracked slam and every per-enemy tick timer.
    /// </summary>
    internal static void Reset()
    {
        ClearPrime(); slamAttack = null; NextTick.Clear(); nextPrune = 0f;
    }

    /// <summary>
    /// Throttled to once per second; it drops timers whose next tick time has passed, because such
    /// entries no longer block a tick, and entries whose character is gone.
    /// </summary>
    internal static void PruneTicks()
    {
        if (Time.time < nextPrune) return;
        nextPrune = Time.time + 1f;
        foreach (KeyValuePair<Character, float> item in NextTick)
            if (item.Key == null || Time.time >= item.Value) ExpiredTicks.Add(item.Key);
        foreach (Character target in ExpiredTicks)
            NextTick.Remove(target);
        ExpiredTicks.Clear();
    }

    /// <summary>
    /// Returns true only when a slam actually started, and records the running Attack and the
    /// weapon quality for SlamImpact to use at impact time.
    /// </summary>
    internal static bool TrySlam(Player player, ItemDrop.ItemData weapon)
    {
        if (!CanSlam(player, weapon)) return false;
        // StartingSlam is true only during StartAttack, and finally resets it even when
        // StartAttack returns false or throws.
        StartingSlam = true;
        try
        {
            // Passing true starts the secondary attack, which ConfigureSlam set to the sledge
            // swing.
            if (!player.StartAttack(null, true)) return false;
            slamAttack = (Attack)CurrentAttack.GetValue(player);
            slamQuality = weapon.m_quality; slamImpacted = false; return true;
        }
        finally { StartingSlam = false; }
    }

    /// <summary>
    /// Shared ground burst for both the slam and the melee detonation: visual shards and mist, two
    /// sounds, then frost plus blunt damage to enemies within 5 m horizontally and 2.3 m vertically
    /// of the point.
    /// </summary>
    private static void Burst(Player player, Vector3 point, int quality)
    {
        GameObject impact = new GameObject("Frost Lance impact"); impact.transform.position = point;
        // Reuses the snow builder with the small, non-tempest settings, then turns it into a
        // one-shot spray: no looping, faster and shorter-lived particles, no drift, and a
        // flattened sphere emitter.
        ParticleSystem shards = CreateSnow(impact.transform, .85f, 0f, true);
        shards.transform.localPosition = Vector3.up * .3f;
        var mainModule = shards.main; mainModule.loop = false;
        mainModule.startLifetime = new ParticleSystem.MinMaxCurve(.27f, .58f);
        mainModule.startSpeed = new ParticleSystem.MinMaxCurve(5f, 11f);
        var wind = shards.velocityOverLifetime; wind.enabled = false;
        var shape = shards.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.rotation = Vector3.zero; shape.scale = new Vector3(1f, .24f, 1f);
        // Emit spawns all shards at once; emission rate is 0, so nothing more is produced while
        // the system plays.
        shards.Play(); shards.Emit(610);
        ParticleSystem cold = CreateMist(impact.transform, "Frost Lance ground mist", false);
        cold.Play();
        cold.Emit(28);
        // Destroys the whole effect after 1.15 s, long enough for the longest shard at 0.58 s and
        // mist at 0.98 s to finish.
        Object.Destroy(impact, 1.15f);
        if (slamSound == null)
            slamSound = NativeMountAudio.FromPrefab("sfx_sledge_hit") ??
                NativeMountAudio.WeaponImpact("SledgeStagbreaker") ??
                NativeMountAudio.WeaponImpact("SledgeIron");
        NativeMountAudio.Play(slamSound, point, "Frost Lance ground impact", 5f, 42f, .95f);
        if (iceShatter == null)
            iceShatter = NativeMountAudio.FromPrefab("vfx_frostarrow_hit") ??
                NativeMountAudio.ProjectileImpact(VanillaIceStaff) ??
                NativeMountAudio.FromPrefab("fx_fenring_frost");
        // Skipped when the shatter lookup resolved to the same clip as the slam sound, so one clip
        // is not played twice at the same point.
        if (iceShatter != slamSound)
            NativeMountAudio.Play(iceShatter, point, "Frost Lance ice shatter", 4f, 34f, .84f);
        List<Character> hits = new List<Character>();
        // The 7 m query is only a broad gather; CanHit below narrows it to 5 m horizontally, 2.3 m
        // vertically and line of sight.
        Character.GetCharactersInRange(point, 7f, hits);
        int cover = CoverMask();
        foreach (Character target in hits)
            if (CanHit(player, target, point, SlamRadius, 2.3f, cover, out Vector3 offset))
                DealDamage(player, target, offset, SlamFrostDamage(quality), SlamBlunt);
    }

    internal static void Launch(Player player, int quality)
    {
        // Normalizing keeps the flight speed at FlightSpeed whatever the length of the look
        // vector.
        Vector3 heading = player.GetLookDir().normalized;
        // Starts 0.55 m ahead and 0.25 m above the player's center, so the blizzard begins just in
        // front of the caster.
        Vector3 origin = player.GetCenterPoint() + heading * .55f + Vector3.up * .25f;
        if (frostCast == null)
            frostCast = NativeMountAudio.WeaponCast(VanillaIceStaff) ??
                NativeMountAudio.FromPrefab("fx_fenring_frost_hand_aoestart");
        NativeMountAudio.Play(frostCast, origin, "Flurry launch", 4f, FlightRange, .88f);
        Create(player, origin, heading, quality);
    }

    /// <summary>
    /// Builds a flying blizzard: a compact spinning snow ball with a 1.7 m sphere emitter, looping
    /// fog and a wind loop; Settle later reshapes these parts.
    /// </summary>
    private static void Create(Player player, Vector3 point, Vector3 heading, int quality)
    {
        RimewoodBlizzard zone = new GameObject("Rimewood blizzard").AddComponent<RimewoodBlizzard>();
        zone.transform.position = point;
        zone.caster = player;
        zone.direction = heading; zone.rangeLeft = FlightRange; zone.quality = quality;
        // Emits 1080 snow particles per second, capped at 1550 alive by CreateSnow's tempest
        // settings.
        zone.snow = CreateSnow(zone.transform, Radius, 1080f, true);
        var shape = zone.snow.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1.7f;
        var wind = zone.snow.velocityOverLifetime;
        // Sideways jitter and an orbit around x replace the tempest drift that CreateSnow set,
        // giving the flying ball a tumbling look; Settle restores the drift.
        wind.x = new ParticleSystem.MinMaxCurve(-1.8f, 1.8f);
        wind.orbitalX = 2f;
        zone.snow.transform.localPosition = Vector3.zero;
        zone.snow.Play();
        zone.fog = CreateMist(zone.transform, "Flurry storm fog", true);
        zone.fog.Play(); zone.fog.Emit(14);
        zone.windSound = CreateWindSound(zone.transform);
    }

    /// <summary>
    /// Turns the flying storm into a stationary one: rangeLeft = 0 stops flight, settleAt starts
    /// the 6 s life, and snow and fog switch to flat circles close to Radius.
    /// </summary>
    private void Settle(Vector3 at)
    {
        transform.position = at; rangeLeft = 0f; settleAt = Time.time + Duration;
        var sheet = snow.shape; sheet.shapeType = ParticleSystemShapeType.Circle; sheet.radius = Radius - 1.4f;
        var sheetWind = snow.velocityOverLifetime;
        sheetWind.x = new ParticleSystem.MinMaxCurve(3f, 7.4f);
        sheetWind.orbitalX = 0f;
        snow.transform.localPosition = Vector3.up * 1.35f;
        var fogShape = fog.shape; fogShape.shapeType = ParticleSystemShapeType.Circle;
        // The rotation lays the circle emitter flat on the ground, matching the snow sheet
        // CreateSnow sets up.
        fogShape.radius = Radius - 2f; fogShape.rotation = new Vector3(90f,0f,0f);
        fog.transform.localPosition = Vector3.up * .62f; fog.Emit(22);
        if (frostImpact == null)
            frostImpact = NativeMountAudio.ProjectileImpact(VanillaIceStaff) ??
                NativeMountAudio.FromPrefab("fx_fenring_frost");
        NativeMountAudio.Play(frostImpact, at, "Rimewood blizzard impact", 5f, 48f, .92f);
        snow.Emit(520);
    }

    /// <summary>
    /// Layers treated as solid cover for flight collision, ground snapping and line of sight;
    /// characters are not in it, so they neither stop a blizzard nor block hits.
    /// </summary>
    private static int CoverMask() =>
        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    /// <summary>
    /// Casts 4 m down from 1 m above the point, so a surface up to 1 m above or 3 m below is found;
    /// otherwise the point is used unchanged.
    /// </summary>
    private static Vector3 GroundPoint(Vector3 point)
    {
        if (Physics.Raycast(point + Vector3.up, Vector3.down, out RaycastHit hit,
            4f, CoverMask(), QueryTriggerInteraction.Ignore)) return hit.point;
        return point;
    }

    private void Update()
    {
        // A relay has no snow, fog or caster, so the storm logic below would reach the dissipating
        // branch and call Stop on null particle systems.
        if (meleeRelay) return;
        if (windSound != null)
        {
            // Wind fades toward 0.77 of the game's SFX volume while active, rising at 3.8 per
            // second and falling at 1.7 per second once dissipating, and stops when it reaches
            // zero.
            float desired = dissipating ? 0f : 0.77f * AudioMan.GetSFXVolume();
            windSound.volume = Mathf.MoveTowards(windSound.volume, desired,
                Time.deltaTime * (dissipating ? 1.7f : 3.8f));
            if (dissipating && windSound.volume <= 0f) windSound.Stop();
        }
        // While dissipating only the wind fade runs; the object is already scheduled for
        // destruction.
        if (dissipating) return;
        // The storm ends when the caster is gone, is no longer the local player, dies or
        // teleports, or when a settled storm reaches settleAt; the settleAt test only applies once
        // rangeLeft is zero, so a flying storm never times out.
        if (caster == null || caster != Player.m_localPlayer || caster.IsDead() || caster.IsTeleporting() ||
            (rangeLeft <= 0f && Time.time >= settleAt))
        {
            dissipating = true;
            // Stops emitting without clearing, so existing particles finish during the 1.9 s
            // before the object is destroyed.
            snow.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            fog.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, 1.9f);
            return;
        }
        if (rangeLeft > 0f)
        {
            // The step never passes the remaining range; at 60 frames per second it is 0.25 m, and
            // the raycast covers exactly that step so thin walls are not skipped.
            Vector3 from = transform.position; float step = Mathf.Min(rangeLeft, FlightSpeed * Time.deltaTime);
            if (Physics.Raycast(from, direction, out RaycastHit cover, step,
                CoverMask(), QueryTriggerInteraction.Ignore))
                Settle(GroundPoint(cover.point + cover.normal * .12f));
            else
            {
                transform.position += direction * step; rangeLeft -= step;
                // Settles on the ground below where the flight ran out when nothing was hit along
                // the way.
                if (rangeLeft <= 0f) Settle(GroundPoint(transform.position));
            }
        }
        // Enemies are sampled both in flight and after settling, at most once every 0.08 s.
        if (Time.time < nextSample) return;
        nextSample = Time.time + SampleInterval;
        SampleEnemies();
    }

    /// <summary>
    /// Refreshes the slow on every enemy inside on each sample, so the 10 s slow counts from the
    /// last sample that found it inside, and deals frost through the shared per-enemy timer.
    /// </summary>
    private void SampleEnemies()
    {
        Vector3 center = transform.position;
        targets.Clear();
        // Gathers within 12 m, and CanHit narrows that to Radius horizontally and 4 m vertically
        // with line of sight.
        Character.GetCharactersInRange(center, 12f, targets);
        int cover = CoverMask();
        foreach (Character target in targets)
            if (CanHit(caster, target, center, Radius, 4f, cover, out Vector3 offset))
            {
                ApplySlow(target, SlowDuration);
                // A missing entry or a passed time allows a tick, and storing now + 1 s blocks
                // further ticks from this or any other blizzard until then.
                if (!NextTick.TryGetValue(target, out float nextHit) || Time.time >= nextHit)
                {
                    NextTick[target] = Time.time + 1f;
                    DealDamage(caster, target, offset, Damage(quality), 0f);
                }
            }
    }

    /// <summary>
    /// Rejects null, self, dead and non-enemy targets, then tests a vertical cylinder: |dy| within
    /// height and dx² + dz² within radius²; offset (6, 0, 8) against radius 10 gives 100 ≤ 100 and
    /// counts as inside.
    /// </summary>
    private static bool CanHit(Player player, Character target, Vector3 center, float radius, float height,
        int cover, out Vector3 offset)
    {
        offset = Vector3.zero;
        if (target == null || target == player || target.IsDead() || !BaseAI.IsEnemy(player, target))
            return false;
        offset = target.transform.position - center;
        // Line of sight runs from 0.7 m above the centre to the target's centre point and fails if
        // any cover-layer collider lies between them.
        return Mathf.Abs(offset.y) <= height && offset.x * offset.x + offset.z * offset.z <= radius * radius &&
            !Physics.Linecast(center + Vector3.up * .7f, target.GetCenterPoint(), cover,
                QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Builds a hit from the caster; blunt damage marks a slam, which gets push force 9 and a 1.8
    /// stagger multiplier, while frost-only blizzard ticks get no push and normal stagger.
    /// </summary>
    private static void DealDamage(Player player, Character target, Vector3 offset, float frost, float blunt)
    {
        HitData hit = new HitData
        {
            m_damage = new HitData.DamageTypes { m_frost = frost, m_blunt = blunt },
            m_point = target.GetCenterPoint(), m_dir = offset.normalized,
            m_pushForce = blunt > 0f ? 9f : 0f, m_staggerMultiplier = blunt > 0f ? 1.8f : 1f
        };
        hit.SetAttacker(player); target.Damage(hit);
    }

    internal static void ApplySlow(Character target, float seconds)
    {
        // Ignores missing, dead targets and non-positive durations; the slow status definition is
        // created once and shared by every target.
        if (target == null || target.IsDead() || seconds <= 0f) return;
        if (slowEffect == null)
        {
            slowEffect = ScriptableObject.CreateInstance<SE_Stats>();
            slowEffect.name = SlowId; slowEffect.m_name = "Rime slow";
            slowEffect.m_speedModifier = -.9f; slowEffect.m_swimSpeedModifier = -.45f;
        }
        SEMan manager = target.GetSEMan();
        StatusEffect instance = manager.GetStatusEffect(slowEffect);
        if (instance == null) instance = manager.AddStatusEffect(slowEffect);
        if (instance == null) return;
        // Keeps the longer of the requested time and what remains, then restarts the timer; with 4
        // s left and 10 s requested the slow is set to 10 s.
        instance.m_ttl = Mathf.Max(seconds, instance.GetRemaningTime());
        instance.ResetTime();
    }

    /// <summary>
    /// tempest selects the large looping storm sheet with local simulation; otherwise a small
    /// world-space sphere of at most 24 particles; rate sets continuous emission, and Burst passes
    /// 0.
    /// </summary>
    internal static ParticleSystem CreateSnow(Transform root, float radius, float rate, bool tempest)
    {
        GameObject effect = new GameObject("Rime snow"); effect.transform.SetParent(root, false);
        effect.transform.localPosition = Vector3.up * (tempest ? 1.35f : .1f);
        // A newly added system is stopped and cleared first so that it is configured before any
        // particles are emitted.
        ParticleSystem particles = effect.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main; main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(tempest ? .48f : .35f, tempest ? .95f : .75f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(tempest ? 1.7f : .12f, tempest ? 3.4f : .48f);
        main.startSize = new ParticleSystem.MinMaxCurve(tempest ? .038f : .027f, tempest ? .13f : .07f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.64f, .85f, 1f, .85f), Color.white);
        // Local space keeps storm snow moving with the flying blizzard; the small puffs stay where
        // they were spawned in world space.
        main.simulationSpace = tempest ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        main.maxParticles = tempest ? 1550 : 24;
        var shape = particles.shape; shape.shapeType = tempest ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
        // The rotation turns the circle emitter flat, and the storm sheet covers 86% of the given
        // radius.
        shape.radius = tempest ? radius * .86f : radius; shape.rotation = new Vector3(90f, 0f, 0f);
        var emission = particles.emission; emission.rateOverTime = rate;
        var wind = particles.velocityOverLifetime; wind.enabled = true;
        wind.x = new ParticleSystem.MinMaxCurve(tempest ? 3f : -.1f, tempest ? 7.4f : .1f);
        wind.y = new ParticleSystem.MinMaxCurve(tempest ? -2.4f : -.15f, tempest ? 2f : .16f);
        wind.z = new ParticleSystem.MinMaxCurve(tempest ? -2.7f : -.1f, tempest ? 2.2f : .1f);
        wind.orbitalY = tempest ? 1.15f : 0f;
        var rotation = particles.rotationOverLifetime; rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-4.5f, 4.5f);
        var color = particles.colorOverLifetime; color.enabled = true;
        // Particles fade in from 28% alpha, are fully opaque at 14% of life, and fade to nothing
        // at the end.
        Gradient alpha = new Gradient(); alpha.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(.28f,0f), new GradientAlphaKey(1f,.14f), new GradientAlphaKey(.85f,.65f), new GradientAlphaKey(0f,1f) });
        color.color = alpha;
        // The material is built once and cached; if both sources return null the renderer keeps
        // its default material.
        if (snowMaterial == null) snowMaterial = SnowflakeParticles.Material() ?? VanillaSnowMaterial();
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        if (snowMaterial != null) renderer.sharedMaterial = snowMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        // Caps each particle at 3.5% of the screen, so snow near the camera stays small.
        renderer.maxParticleSize = .035f;
        return particles;
    }

    /// <summary>
    /// Borrows the particle material from the vanilla ice staff's projectile, returning null at the
    /// first missing link.
    /// </summary>
    private static Material VanillaSnowMaterial()
    {
        GameObject staff = PrefabManager.Instance.GetPrefab(VanillaIceStaff);
        ItemDrop item = staff != null ? staff.GetComponent<ItemDrop>() : null;
        GameObject shotEffect = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        ParticleSystemRenderer renderer = shotEffect != null ?
            shotEffect.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
        return renderer != null ? renderer.sharedMaterial : null;
    }

    private static AudioSource CreateWindSound(Transform storm)
    {
        // Searches the environments once for an ambient loop whose name contains "blizzard",
        // ignoring case, and caches the first match.
        if (blizzardWind == null && EnvMan.instance != null)
        {
            foreach (EnvSetup environment in EnvMan.instance.m_environments)
            {
                AudioClip clip = environment.m_ambientLoop;
                if (clip != null &&
                    clip.name.IndexOf("blizzard", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    blizzardWind = clip;
                    break;
                }
            }
        }
        // Falls back to the general wind clip and then a breath sound; with no clip at all the
        // storm plays no wind and Update skips the wind fade.
        AudioClip windClip = blizzardWind ?? (AudioMan.instance != null ? AudioMan.instance.m_windAudio : null);
        if (windClip == null) windClip = NativeMountAudio.FromPrefab("sfx_dragon_coldbreath_trailon");
        if (windClip == null) return null;

        GameObject windObject = new GameObject("Flurry storm wind");
        windObject.transform.SetParent(storm, false);
        AudioSource wind = windObject.AddComponent<AudioSource>();
        wind.clip = windClip; wind.playOnAwake = false; wind.loop = true;
        // Starts silent and playing, so Update fades it in; spatial blend 0.85 makes the sound
        // mostly positional with a small non-positional share.
        wind.spatialBlend = .85f; wind.minDistance = 8f; wind.maxDistance = 38f; wind.volume = 0f;
        wind.Play();
        return wind;
    }

    /// <summary>
    /// storm selects a looping swirling fog around the blizzard at 46 particles per second;
    /// otherwise a flattened, non-looping ground puff that only explicit Emit calls fill.
    /// </summary>
    private static ParticleSystem CreateMist(Transform root, string name, bool storm)
    {
        GameObject effect = new GameObject(name);
        effect.transform.SetParent(root, false);
        effect.transform.localPosition = Vector3.up * (storm ? 0f : .42f);
        ParticleSystem mist = effect.AddComponent<ParticleSystem>();
        mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = mist.main; main.loop = storm;
        main.startLifetime = storm ? new ParticleSystem.MinMaxCurve(.95f, 1.75f) :
            new ParticleSystem.MinMaxCurve(.48f, .98f);
        main.startSize = storm ? new ParticleSystem.MinMaxCurve(1.65f, 3.4f) :
            new ParticleSystem.MinMaxCurve(1.12f, 2.6f);
        main.startSpeed = storm ? new ParticleSystem.MinMaxCurve(.35f, 1.05f) :
            new ParticleSystem.MinMaxCurve(2.1f, 4.7f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.65f,.82f,.9f,.3f),
            new Color(.96f,.98f,1f,.48f));
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f*Mathf.PI);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = storm ? 108 : 28;
        var shape = mist.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = storm ? 1.62f : .65f;
        shape.scale = storm ? Vector3.one : new Vector3(1f, .28f, 1f);
        var emit = mist.emission; emit.rateOverTime = storm ? 46f : 0f;
        var swirl = mist.velocityOverLifetime; swirl.enabled = storm;
        swirl.x = new ParticleSystem.MinMaxCurve(.35f,2.25f);
        swirl.y = new ParticleSystem.MinMaxCurve(-.34f,.6f);
        swirl.z = new ParticleSystem.MinMaxCurve(-1.3f,1.3f);
        swirl.orbitalY = .52f;
        var expansion = mist.sizeOverLifetime; expansion.enabled = true;
        // Particles grow linearly from 55% to full size over their life.
        expansion.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f,.55f,1f,1f));
        var color = mist.colorOverLifetime; color.enabled = true;
        Gradient alpha = new Gradient();
        alpha.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},
            new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(1f,.23f),new GradientAlphaKey(.68f,.68f),new GradientAlphaKey(0f,1f)});
        color.color = alpha;
        if (mistMaterial == null) mistMaterial = CreateMistMaterial();
        ParticleSystemRenderer renderer = mist.GetComponent<ParticleSystemRenderer>();
        if (mistMaterial != null) renderer.sharedMaterial = mistMaterial;
        renderer.maxParticleSize = .33f;
        return mist;
    }

    private static Material CreateMistMaterial()
    {
        // Tries the legacy alpha-blended particle shader, then the sprite shader; returns null if
        // neither is found, and callers then keep their default material.
        Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
        if (shader == null) return null;
        const int size = 48;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "Rimewood fog density", wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[size * size];
        for (int y=0; y<size; y++) for (int x=0; x<size; x++)
        {
            // Maps pixel centres to -1..1, so on a 48-pixel side x = 0 gives -0.979 and x = 47
            // gives 0.979.
            float nx = ((x+.5f)*2f/size) - 1f, ny = ((y+.5f)*2f/size) - 1f;
            // Elliptical falloff, slightly narrower along y: near the centre core is almost 1, and
            // at nx = 0.7, ny = 0 it is 0.51^1.65 ≈ 0.33; points outside the ellipse are 0.
            float core = Mathf.Pow(Mathf.Clamp01(1f - nx*nx - 1.2f*ny*ny), 1.65f);
            float grain = Mathf.PerlinNoise(x*.085f + 6.2f, y*.107f + 13.9f);
            // Perlin noise scales density between 46% and 98% of the core, so the centre alpha
            // falls between about 117 and 250.
            float density = core * Mathf.Lerp(.46f, .98f, grain);
            pixels[y*size+x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f*density));
        }
        // Apply with true makes the texture non-readable and drops its CPU copy once the pixels
        // are uploaded.
        texture.SetPixels32(pixels); texture.Apply(false, true);
        return new Material(shader) { name = "Rimewood frost mist", mainTexture = texture };
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class SlamImpact
    {
        private static bool Prefix(Attack __instance)
        {
            // Any attack other than the recorded slam runs its normal trigger.
            if (!ReferenceEquals(__instance, slamAttack)) return true;
            // Returning false skips the sledge's own hit, and the flag makes a repeated trigger of
            // the same slam do nothing.
            if (slamImpacted) return false;
            slamImpacted = true;
            Player player = Player.m_localPlayer;
            // If the crystal is no longer slam-ready at impact, the sledge hit is still suppressed
            // but no burst happens.
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                !CanSlam(player, player.GetCurrentWeapon()))
                return false;
            // Clears the prime before the burst, so the crystal is spent exactly once.
            ClearPrime();
            // Aims 1.5 m in front of the player's feet, snapped to the ground.
            Vector3 ahead = player.transform.position + player.transform.forward * 1.5f;
            Burst(player, GroundPoint(ahead), slamQuality);
            return false;
        }
    }
}
