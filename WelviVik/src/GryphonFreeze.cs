/*
 * Frost effects for the gryphon mount and a short freeze on struck enemies. GryphonFrostVisual
 * builds one-shot particle objects through MakeEmitter, feeds them by hand with Emit calls and
 * schedules their destruction. It keeps the snow material and sound clips in static fields once
 * found and forwards slows to a companion plugin when one is loaded. GryphonFreeze is added by
 * Apply; it pins the enemy's rigidbody and re-requests freeze frames until its end time passes,
 * then removes itself and undoes only the constraints it added.
 */
using Brisarex.Valheim.Mount;
using System.Reflection;
using UnityEngine;

internal static class GryphonFrostVisual {
  private static Material snowMaterial;
  private static AudioClip frostSound;

  // The slow comes from a separate staff mod and is only applied when that mod is installed.
  private static System.Action<Character, float> applySlow;
  private static Material dashMist;
  /// <summary>
  /// The first successful call finds a public ApplyRimeSlow(Character, float) by reflection and
  /// caches it as a delegate. When the plugin or method is missing, it returns false without
  /// caching, so later calls look again.
  /// </summary>
  internal static bool ApplySlow(Character target, float duration) {
    if (applySlow == null) {
      if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Blue.WayfarersStaff", out var plugin)) return false;
      var method = plugin.Instance.GetType().GetMethod("ApplyRimeSlow", new[] { typeof(Character), typeof(float) });
      if (method == null) return false;
      applySlow = (System.Action<Character, float>)System.Delegate.CreateDelegate(typeof(System.Action<Character, float>), method);
    }
    applySlow(target, duration);
    return true;
  }

  internal static void PlayArrival(Vector3 origin, bool arrival) {
    // An arrival plays a sound and spends a denser, faster burst of flakes.
    if (arrival) {
      // The clip is cached once found, and the second source is tried only when the first returns
      // null.
      if (frostSound == null)
        frostSound = NativeMountAudio.FromPrefab("sfx_hatchling_attack") ??
          NativeMountAudio.WeaponCast("StaffIce");
      NativeMountAudio.Play(frostSound, origin, "Gryphon snow arrival sound",
        4f, 44f, 1f);
    }
    var visual = new GameObject("Rimeback arrival snow");
    // Pointing the forward axis up makes the object's right and up axes horizontal, so the disc
    // below lies flat.
    visual.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(Vector3.up, Vector3.forward));
    var particles = MakeEmitter(visual, 520, SnowflakeParticles.Material() ?? SnowMaterial());
    // An arrival sends 490 flakes outward from a 0.4 disc at speed 11. Otherwise 100 flakes start
    // on a 2.1 disc and move inward. Both get an upward kick, and both counts fit the 520-particle
    // cap.
    int count = arrival ? 490 : 100;
    for (int i = 0; i < count; i++) {
      Vector2 circle = Random.insideUnitCircle;
      Vector3 around = visual.transform.right * circle.x + visual.transform.up * circle.y;
      particles.Emit(new ParticleSystem.EmitParams {
        position = origin + around * (arrival ? 0.4f : 2.1f),
        velocity = around * (arrival ? 11f : -5.8f) + Vector3.up * Random.Range(1.8f, 6.5f),
        startSize = Random.Range(0.035f, 0.145f), rotation = Random.Range(0f, 360f),
        startColor = Color.Lerp(new Color(0.41f, 0.75f, 1f, 0.8f), Color.white, Random.value),
        startLifetime = Random.Range(0.28f, arrival ? 0.83f : 0.46f)}, 1);
    }
    // 1.3 s outlasts the longest flake lifetime of 0.83 s.
    Object.Destroy(visual, 1.3f);
  }

  /// <summary>
  /// Returns a world-space, one-shot system with automatic emission and shape turned off, so
  /// particles appear only through Emit. Alpha fades from 0.85 to 0.65 by 35% of lifetime and
  /// reaches 0 at the end.
  /// </summary>
  internal static ParticleSystem MakeEmitter(GameObject visual, int maxParticles, Material material) {
    var frost = visual.AddComponent<ParticleSystem>();
    // AddComponent starts the system playing; stopping it first lets duration be set, which Unity
    // does not allow while playing.
    frost.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    var main = frost.main;
    main.loop = false; main.duration = 1f; main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.maxParticles = maxParticles;
    var emit = frost.emission; emit.enabled = false;
    var shape = frost.shape; shape.enabled = false;
    var color = frost.colorOverLifetime;
    color.enabled = true;
    var gradient = new Gradient();
    gradient.SetKeys(
      new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
      new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.65f, 0.35f), new GradientAlphaKey(0f, 1f) });
    color.color = gradient;
    // A null material leaves the renderer's material unchanged.
    if (material != null)
      visual.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    frost.Play();
    return frost;
  }

  // Dash burst with a child mist emitter and a one-shot sound attached to the mount.
  internal static ParticleSystem BeginDash(Transform mount, Vector3 direction) {
    var start = mount.position;
    var visual = new GameObject("Rimeback frost dash");
    visual.transform.position = start;
    // The dash tries the snow material first and the snowflake material second, the opposite order
    // to the arrival burst.
    var frost = MakeEmitter(visual, 360, SnowMaterial() ?? SnowflakeParticles.Material());
    if (dashMist == null) dashMist = GryphonBreathStream.MakeMistMaterial();
    var vapor = new GameObject("Rimeback frost dash vapor");
    // EmitDashFrost finds this vapor emitter with GetChild(0), so it must stay the first child.
    vapor.transform.SetParent(visual.transform, false);
    var mist = MakeEmitter(vapor, 140, dashMist);
    // Start and end are the same point, so these 44 particles all gather around the mount.
    EmitDashFrost(frost, start, start, direction, 44);
    var dash = NativeMountAudio.WeaponCast("StaffIceShards")
      ?? NativeMountAudio.FromPrefab("sfx_hatchling_attack")
      ?? NativeMountAudio.FromPrefab("sfx_dragon_coldbreath");
    if (dash != null) {
      var source = new GameObject("Rimeback frost dash sound").AddComponent<AudioSource>();
      // Parenting the sound to the mount makes it travel with the mount.
      source.transform.SetParent(mount, false);
      source.clip = dash;
      source.spatialBlend = 0.55f;
      source.minDistance = 9f; source.maxDistance = 42f;
      source.pitch = 0.88f;
      // Scale with the game's effects volume setting.
      source.volume = 0.82f * AudioMan.GetSFXVolume();
      source.bypassReverbZones = true;
      source.Play();
      // The lowered pitch stretches playback: a 1 s clip lasts about 1.14 s, plus a 0.1 s margin.
      Object.Destroy(source.gameObject, dash.length / source.pitch + 0.1f);
    }
    // The sound object is separate from the visual and has its own timer.
    Object.Destroy(visual, 2.3f);
    return frost;
  }

  /// <summary>
  /// Spreads count particles evenly along start→end at segment midpoints, jittered up to 1.35 units
  /// and drifting against direction. Every third particle also puts a large mist puff into the
  /// child emitter, so 44 particles give 15 puffs. frost must have been built by BeginDash.
  /// </summary>
  internal static void EmitDashFrost(ParticleSystem frost, Vector3 start, Vector3 end, Vector3 direction, int count) {
    var vapor = frost.transform.GetChild(0).GetComponent<ParticleSystem>();
    for (int i = 0; i < count; i++) {
      var around = Random.insideUnitSphere;
      var position = Vector3.Lerp(start, end, (i + 0.5f) / count);
      frost.Emit(new ParticleSystem.EmitParams {
        position = position + around * 1.35f,
        velocity = around * 3.5f - direction * Random.Range(0.5f, 4f),
        startSize = Random.Range(0.10f, 0.34f),
        startLifetime = Random.Range(0.48f, 1.04f),
        startColor = new Color(0.77f, 0.94f, 1f, 0.9f)}, 1);
      if (i % 3 == 0) vapor.Emit(new ParticleSystem.EmitParams {
        position = position + around * 0.8f, velocity = around * 2f - direction * 1.8f,
        startSize = Random.Range(1.05f, 2.15f), startLifetime = Random.Range(0.43f, 0.78f),
        startColor = new Color(0.73f, 0.88f, 1f, 0.45f)}, 1);
    }
  }

  /// <summary>
  /// Checks the hit-effect prefabs in order for a particle renderer that has a material, then falls
  /// back to the ice staff's projectile. Returns null while ZNetScene does not exist, and caches
  /// the result once it is not null.
  /// </summary>
  internal static Material SnowMaterial() {
    if (snowMaterial != null) return snowMaterial;
    var scene = ZNetScene.instance;
    if (scene == null) return null;
    foreach (var name in new[] {
      "vfx_Hatchling_Hit",
      "fx_hatchling_projectile_hit", "vfx_ColdBall_hit", "fx_frostarrow_hit"
    }) {
      var prefab = scene.GetPrefab(name);
      if (prefab == null) continue;
      var renderer = prefab.GetComponentInChildren<ParticleSystemRenderer>(true);
      if (renderer != null && renderer.sharedMaterial != null)
        return snowMaterial = renderer.sharedMaterial;
    }
    // Fall back to the particle material of the ice staff's projectile.
    var staff = scene.GetPrefab("StaffIce")?.GetComponent<ItemDrop>();
    var projectile = staff?.m_itemData.m_shared.m_attack.m_attackProjectile;
    if (projectile != null) {
      var renderer = projectile.GetComponentInChildren<ParticleSystemRenderer>(true);
      if (renderer != null) snowMaterial = renderer.sharedMaterial;
    }
    return snowMaterial;
  }
}

internal sealed class GryphonFreeze : MonoBehaviour {
  /// <summary>
  /// Locks all three position axes and all three rotation axes.
  /// </summary>
  private const RigidbodyConstraints FrozenConstraints =
    RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY |
    RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX |
    RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
  private static AudioClip crack;
  private Character target;
  private Rigidbody body;
  private Animator animator;
  /// <summary>
  /// Only the bits this component added, so removing it never clears locks the body already had.
  /// </summary>
  private RigidbodyConstraints addedConstraints;
  private float ending;

  internal static void Apply(Character enemy, float seconds) {
    var active = enemy.GetComponent<GryphonFreeze>();
    // Applying again can only extend the freeze: the later end time wins. With 2 s left, a new 1 s
    // freeze keeps 2 s and re-requests the freeze frame for it.
    if (active != null) { active.ending = Mathf.Max(active.ending, Time.time + seconds); enemy.FreezeFrame(active.ending - Time.time); return; }
    active = enemy.gameObject.AddComponent<GryphonFreeze>();
    active.target = enemy;
    active.ending = Time.time + seconds;
    active.animator = enemy.GetComponentInChildren<Animator>();
    active.body = enemy.GetComponent<Rigidbody>();
    if (active.body != null && !active.body.isKinematic) {
      // A body that already freezes rotation records only the three position bits; kinematic
      // bodies are not touched at all.
      active.addedConstraints = FrozenConstraints & ~active.body.constraints;
      active.body.linearVelocity = Vector3.zero;
      active.body.angularVelocity = Vector3.zero;
      active.body.constraints |= FrozenConstraints;
    }
    enemy.FreezeFrame(seconds);
    FreezeBurst(enemy);
  }

  /// <summary>
  /// Plays the cached crack sound and bursts 72 flakes out of a 0.12-radius center at up to speed
  /// 6, with a slight lift.
  /// </summary>
  private static void FreezeBurst(Character enemy) {
    Vector3 center = enemy.GetCenterPoint();
    if (crack == null) crack = NativeMountAudio.FromPrefab("sfx_frostarrow_hit") ??
      NativeMountAudio.ProjectileImpact("StaffIce");
    NativeMountAudio.Play(crack, center, "Rimeback freeze crack",
      4f, 34f, 0.75f);
    var visual = new GameObject("Rimeback freeze burst");
    visual.transform.position = center;
    var frost = GryphonFrostVisual.MakeEmitter(visual, 72, SnowflakeParticles.Material());
    for (int i = 0; i < 72; i++) {
      var around = Random.insideUnitSphere;
      frost.Emit(new ParticleSystem.EmitParams {
        position = center + around * 0.12f,
        velocity = around * 6f + Vector3.up * 1.4f,
        startSize = Random.Range(0.07f, 0.18f),
        startLifetime = Random.Range(0.22f, 0.64f),
        startColor = new Color(0.64f, 0.86f, 1f, 0.95f)}, 1);
    }
    Object.Destroy(visual, 0.75f);
  }

  private void LateUpdate() {
    float remaining = ending - Time.time;
    // Destroying the component triggers OnDisable, which restores the constraints.
    if (remaining <= 0f || target == null || target.IsDead()) { Destroy(this); return; }
    // The freeze frame is requested again for the time left on each frame that the animator is
    // still running (speed above 0.01).
    if (animator != null && animator.speed > 0.01f) target.FreezeFrame(remaining);
  }

  private void OnDisable() {
    // This also runs when the component is destroyed, so the added locks are released on every
    // exit path.
    if (body != null && addedConstraints != 0) body.constraints &= ~addedConstraints;
  }
}
