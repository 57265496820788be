/*
 * Patches another plugin's fire spell code at load time so its effects use a flame material taken
 * from the game's own prefabs. Awake finds that plugin's assembly and attaches Harmony prefixes,
 * postfixes, a finalizer and transpilers to its effect and tornado types. Flame finds the material
 * once and caches it. The landing flag is set in the StartPulse prefix and cleared in its
 * finalizer, and while it is set the burst prefixes skip the primitive effects. For the tornado,
 * TryLaunch stores the aim, BuildVisuals attaches TornadoBallisticMotion, and the rewritten
 * FixedUpdate and Draw take their movement and spin from that component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("blue.private.cinderwingfire", "Wayfarer native fire visuals", "1.0.0")]
[BepInDependency("Blue.WayfarersStaff", BepInDependency.DependencyFlags.HardDependency)]
public sealed class PrivateCinderwingNativeFire : BaseUnityPlugin
{
    /// <summary>
    /// Null until Flame finds a usable material, then reused by every patch.
    /// </summary>
    static Material nativeFlame;
    /// <summary>
    /// Static and shared by all instances; ReplacePrimitiveBurst reads it to suppress bursts while
    /// a landing pulse with native fire is running.
    /// </summary>
    static bool landing;
    /// <summary>
    /// Holds the third argument of the latest TryLaunch; SetBallisticMotion reads it later, during
    /// BuildVisuals.
    /// </summary>
    static Vector3 launchAim;
    static BepInEx.Logging.ManualLogSource log;
    void Awake()
    {
        log = Logger;
        // The hard dependency makes BepInEx load that plugin first, so its entry is present here.
        Assembly a = BepInEx.Bootstrap.Chainloader.PluginInfos["Blue.WayfarersStaff"].Instance.GetType().Assembly;
        Type tFx = a.GetType("DarkRingEffects"), tTornado = a.GetType("FireTornado");
        Harmony h = new Harmony("blue.private.cinderwingfire");
        h.Patch(AccessTools.Method(tFx, "Begin"), postfix: Hook("WindstepStarted"));
        // Positional arguments: WindstepLanding is the prefix and WindstepLanded the finalizer,
        // which runs even if StartPulse throws, so the landing flag is always reset.
        h.Patch(AccessTools.Method(tFx, "StartPulse"), Hook("WindstepLanding"), null, null,
                Hook("WindstepLanded"));
        // Used as a prefix; a false return makes Harmony skip Burst and SpellImpactVisual.Play.
        h.Patch(AccessTools.Method(tFx, "Burst"), Hook("ReplacePrimitiveBurst"));
        h.Patch(AccessTools.Method(a.GetType("SpellImpactVisual"), "Play"), Hook("ReplacePrimitiveBurst"));
        h.Patch(AccessTools.Method(tTornado, "Theme"), postfix: Hook("UseNativeTornadoMaterial"));
        h.Patch(AccessTools.Method(tTornado, "TryLaunch"), Hook("ReadLaunchAim"));
        h.Patch(AccessTools.Method(tTornado, "BuildVisuals"), postfix: Hook("SetBallisticMotion"));
        h.Patch(AccessTools.Method(tTornado, "FixedUpdate"),
                postfix: Hook("BrightenGroundedTornado"), transpiler: Hook("ReplaceHorizontalMotion"));
        h.Patch(AccessTools.Method(tTornado, "Draw"), transpiler: Hook("AccelerateGroundedSpin"));
    }
    static HarmonyMethod Hook(string method)
    { return new HarmonyMethod(typeof(PrivateCinderwingNativeFire), method); }
    static void WindstepStarted(Component __result)
    {
        // Unity's bool conversion treats destroyed objects as false; with no material found, the
        // original effects stay unchanged.
        if (!__result || !Flame()) return;
        foreach (Renderer r in __result.GetComponentsInChildren<Renderer>(true))
        {
            // Only the renderer with this exact name gets the native material; other trail
            // renderers are hidden and every other renderer is left alone.
            if (r.name == "Windstep three-second flame trail")
            {
                r.sharedMaterial = nativeFlame;
                ParticleSystem p = r.GetComponent<ParticleSystem>();
                // The module is a handle into the particle system, so assigning c.color below
                // changes the system directly.
                ParticleSystem.ColorOverLifetimeModule c = p.colorOverLifetime;
                Gradient g = new Gradient();
                // Colour runs from light orange to dark red; alpha drops from .55 to .23 at 60% of
                // lifetime, then to zero.
                g.SetKeys(new[] { new GradientColorKey(new Color(1f, .64f, .36f), 0), new GradientColorKey(new Color(.62f, .18f, .05f), 1) },
                    new[] { new GradientAlphaKey(.55f, 0), new GradientAlphaKey(.23f, .6f), new GradientAlphaKey(0, 1) });
                c.color = g;
            }
            else if (r is TrailRenderer) r.enabled = false;
        }
    }
    /// <summary>
    /// __0 is StartPulse's first argument and becomes the spiral centre; ___groundNormal is the
    /// instance's private field. Each landing adds a new spiral component.
    /// </summary>
    static void WindstepLanding(Component __instance, Vector3 __0, Vector3 ___groundNormal)
    {
        landing = Flame();
        if (!landing) return;
        WindstepFireSpiral fire = __instance.gameObject.AddComponent<WindstepFireSpiral>();
        fire.Play(__0, ___groundNormal, nativeFlame);
    }
    /// <summary>
    /// Returning the exception unchanged lets Harmony rethrow it; only the flag handling is added.
    /// </summary>
    static Exception WindstepLanded(Component __instance, Exception __exception)
    {
        // The ring is hidden only when the native spiral replaced it.
        if (landing)
            foreach (SpriteRenderer s in __instance.GetComponentsInChildren<SpriteRenderer>(true))
                if (s.name == "Windstep fire ring") s.enabled = false;
        landing = false;
        return __exception;
    }
    static bool ReplacePrimitiveBurst() { return !landing; }
    /// <summary>
    /// Overwrites the private flameMaterial after Theme runs; if no material is found, the original
    /// stays.
    /// </summary>
    static void UseNativeTornadoMaterial(ref Material ___flameMaterial)
    {
        Material m = Flame();
        if (m != null) ___flameMaterial = m;
    }
    static void ReadLaunchAim(Vector3 __2) { launchAim = __2; }
    static void SetBallisticMotion(Component __instance, Vector3 ___heading)
    {
        TornadoBallisticMotion motion = __instance.gameObject.AddComponent<TornadoBallisticMotion>();
        // An aim with squared length of 0.01 or less, such as a zero vector, falls back to the
        // tornado's own heading.
        motion.Launch(launchAim.sqrMagnitude > 0.01f ? launchAim : ___heading);
    }
    static IEnumerable<CodeInstruction> ReplaceHorizontalMotion(IEnumerable<CodeInstruction> instructions,
                                                                MethodBase __originalMethod)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        Type tornado = __originalMethod.DeclaringType;
        FieldInfo speed = AccessTools.Field(tornado, "speed"), center = AccessTools.Field(tornado, "center");
        FieldInfo mask = AccessTools.Field(tornado, "collisionMask");
        // The block starts one instruction before the first load of speed and ends at the next
        // store to center. It is replaced by a call to AdvanceTornado(this, ref center,
        // collisionMask). The old first instruction's labels move to the new one so jumps into the
        // block still land.
        int start = list.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, speed)) - 1;
        int end = start < 0 ? -1 : list.FindIndex(start, i => i.opcode == OpCodes.Stfld && Equals(i.operand, center));
        // Throwing here makes Harmony's Patch fail instead of emitting a rewrite at the wrong
        // place.
        if (start < 0 || end < start) throw new InvalidOperationException("Tornado motion block not found");
        CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
        load.labels.AddRange(list[start].labels);
        list.RemoveRange(start, end - start + 1);
        list.InsertRange(start, new[]
        {
            load,
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldflda, center),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, mask),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PrivateCinderwingNativeFire), "AdvanceTornado"))
        });
        return list;
    }
    static void AdvanceTornado(Component tornado, ref Vector3 center, int mask)
    { tornado.GetComponent<TornadoBallisticMotion>().Advance(ref center, mask); }
    static void BrightenGroundedTornado(Component __instance, float ___age, float ___lifetime, Light ___firelight, bool ___finished)
    {
        // Runs after the original FixedUpdate and adds to the light values it left. For example,
        // age/lifetime 0.5 gives a smoothstep of 0.5, adding 1.75 intensity and 1.5 range.
        if (___finished || !___firelight) return;
        TornadoBallisticMotion motion = __instance.GetComponent<TornadoBallisticMotion>();
        if (!motion || !motion.Grounded) return;
        float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(___age / ___lifetime));
        ___firelight.intensity += 3.5f * fade;
        ___firelight.range += 3f * fade;
    }
    static IEnumerable<CodeInstruction> AccelerateGroundedSpin(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        // Finds the first float constant 16 followed by a multiply. Inserting after the multiply
        // passes its product and this to GroundSpinPhase, whose result replaces the product.
        int spinIndex = list.FindIndex(i => i.opcode == OpCodes.Ldc_R4 && (float)i.operand == 16f);
        if (spinIndex < 0 || list[spinIndex + 1].opcode != OpCodes.Mul)
            throw new InvalidOperationException("Tornado spin phase not found");
        list.InsertRange(spinIndex + 2, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PrivateCinderwingNativeFire), "GroundSpinPhase"))
        });
        return list;
    }
    static float GroundSpinPhase(float phase, Component tornado)
    {
        TornadoBallisticMotion motion = tornado.GetComponent<TornadoBallisticMotion>();
        // A tornado without the motion component gets no extra phase.
        return phase + (motion ? motion.ExtraSpin : 0);
    }
    static Material Flame()
    {
        // A null result is not cached, so later calls retry once a scene instance exists.
        if (nativeFlame != null || !ZNetScene.instance) return nativeFlame;
        ZNetScene scene = ZNetScene.instance;
        // Prefabs are searched in this order and the first match wins.
        string[] prefabs = { "fire_pit", "bonfire", "torch", "vfx_burning", "StaffFireball" };
        foreach (string name in prefabs)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (!prefab) continue;
            if (name == "StaffFireball")
            {
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                // This prefab is an item, so its attack projectile prefab is searched instead.
                if (item) prefab = item.m_itemData.m_shared.m_attack.m_attackProjectile;
            }
            if (!prefab) continue;
            foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material m = r.sharedMaterial;
                if (!m || !m.mainTexture) continue;
                string n = (r.name + " " + m.name).ToLowerInvariant();
                // Matches on the lowercased renderer and material names together. "flames
                // fire_mat" passes; "fire smoke" is rejected.
                if ((n.Contains("fire") || n.Contains("flame")) && !n.Contains("smoke") && !n.Contains("spark") && !n.Contains("ember"))
                {
                    nativeFlame = m;
                    log.LogInfo("Using Valheim flame asset " + name + " / " + r.name + " / " + m.name);
                    return nativeFlame;
                }
            }
        }
        return null;
    }
}

/// <summary>
/// Replaces the tornado's original movement with a gravity arc that ends when it lands on a shallow
/// enough surface, then builds up extra spin phase.
/// </summary>
sealed class TornadoBallisticMotion : MonoBehaviour
{
    Vector3 velocity;
    float spinRate;
    internal bool Grounded { get; private set; }
    internal float ExtraSpin { get; private set; }
    internal void Launch(Vector3 aim)
    {
        Vector3 direction = aim.normalized;
        // Horizontal aim gives 25 along the aim plus 4.2 upward; straight-up or straight-down aim
        // adds no lift.
        velocity = direction * 25f + Vector3.up * (4.2f * (1f - Mathf.Abs(direction.y)));
    }
    internal void Advance(ref Vector3 center, int mask)
    {
        float dt = Time.fixedDeltaTime;
        if (Grounded)
        {
            // The spin rate climbs by 39 per second toward 25, so from zero it takes about 0.64 s
            // to reach full rate; ExtraSpin accumulates the phase.
            spinRate = Mathf.MoveTowards(spinRate, 25f, 39f * dt);
            ExtraSpin += spinRate * dt;
            return;
        }
        Vector3 gravity = Vector3.down * 13.5f;
        // Uses the average velocity over the step (v·dt + ½g·dt²), which is exact for constant
        // gravity.
        Vector3 delta = (velocity + gravity * (.5f * dt)) * dt;
        velocity += gravity * dt;
        if (delta.sqrMagnitude < .000001f) return;
        RaycastHit hit;
        Vector3 direction = delta.normalized;
        if (Physics.SphereCast(center, .32f, direction, out hit, delta.magnitude, mask,
                               QueryTriggerInteraction.Ignore))
        {
            // Stops 0.02 short of the contact point.
            center += direction * Mathf.Max(0, hit.distance - .02f);
            // Lands only on surfaces whose normal has y of at least 0.53 and only while moving
            // down. Otherwise it steps 0.04 off the surface and slides along it, keeping 55% of
            // the projected speed.
            if (hit.normal.y >= .53f && direction.y < 0)
            {
                // Sets the centre 0.38 above the hit point along the normal, slightly more than
                // the 0.32 cast radius.
                center = hit.point + hit.normal * .38f;
                velocity = Vector3.zero;
                Grounded = true;
            }
            else
            {
                center += hit.normal * .04f;
                velocity = Vector3.ProjectOnPlane(velocity, hit.normal) * .55f;
            }
        }
        else center += delta;
    }
}

/// <summary>
/// Plays a short three-armed spiral of flame particles flat on the landing surface.
/// </summary>
sealed class WindstepFireSpiral : MonoBehaviour
{
    internal void Play(Vector3 center, Vector3 normal, Material flame)
    {
        // The particles live on a separate object, so destroying it after 2.1 s removes them
        // however long this component lasts.
        GameObject host = new GameObject("Windstep native landing spiral");
        host.transform.position = center;
        ParticleSystem particles = host.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.loop = false;
        main.maxParticles = 280;
        ParticleSystem.EmissionModule emission = particles.emission;
        // With emission off, the only particles are the ones emitted by Spiral.
        emission.enabled = false;
        ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = flame;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        // White colour keys leave each particle's startColor tint as it is, so only alpha changes
        // over lifetime.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(.28f, .48f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        particles.Play();
        // A near-zero normal falls back to world up.
        StartCoroutine(Spiral(particles, center, normal.sqrMagnitude > .01f ? normal.normalized : Vector3.up));
        Destroy(host, 2.1f);
    }
    static IEnumerator Spiral(ParticleSystem particles, Vector3 center, Vector3 normal)
    {
        Quaternion surface = Quaternion.FromToRotation(Vector3.up, normal);
        // 22 frames × 3 arms × 2 puffs emit 132 particles, under the cap of 280. The angle sweeps
        // 6.9 radians, a little over one turn, and the radius grows from 0.22 to 4.6 as progress
        // goes from 0 to 1.
        for (int frame = 0; frame < 22; frame++)
        {
            float progress = frame / 21f;
            for (int arm = 0; arm < 3; arm++)
            {
                // Adding 2.0944 radians per arm spaces the three arms a third of a turn apart.
                float angle = progress * 6.9f + arm * 2.0944f;
                Vector3 outward = surface * new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // The tangent lies in the surface plane at right angles to outward, which gives
                // the puffs their swirl.
                Vector3 tangent = Vector3.Cross(normal, outward);
                for (int puff = 0; puff < 2; puff++)
                    particles.Emit(new ParticleSystem.EmitParams
                    {
                        position = center + outward * Mathf.Lerp(.22f, 4.6f, progress) + normal * .17f
                                   + UnityEngine.Random.insideUnitSphere * .21f,
                        velocity = outward * 1.1f + tangent * 2f + normal * UnityEngine.Random.Range(.8f, 2.4f),
                        startLifetime = UnityEngine.Random.Range(.47f, .9f),
                        startSize = UnityEngine.Random.Range(.47f, .98f),
                        rotation = UnityEngine.Random.Range(-25f, 25f),
                        startColor = new Color(1f, .68f, .42f, .73f)
                    }, 1);
            }
            // About 0.64 s of emission in all, well before the host object is destroyed.
            yield return new WaitForSeconds(.029f);
        }
    }
}
