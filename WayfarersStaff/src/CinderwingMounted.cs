/*
 * Replaces a mount combat quick-special, found by type name at runtime, with a charge-and-release
 * fire tornado for the local single-player rider. Install resolves the needed methods by
 * reflection and patches only when all of them exist. ReplaceSpecial runs as a prefix and skips
 * the original method for the local rider. It keeps a Charge per combat instance that grows while
 * the right mouse button is held, animating the mouth and showing embers. On release it launches
 * `FireTornado` if fully charged. The `CancelCharge` postfix discards any pending charge.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class CinderwingMounted {
  sealed class Charge {
    internal Mouse Input;
    internal float Seconds;
    internal float NextEmberAt;
  }

  /// <summary>
  /// Keyed weakly by combat instance, so a charge disappears with its combat object.
  /// </summary>
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Charge> Charges =
      new System.Runtime.CompilerServices.ConditionalWeakTable<object, Charge>();
  const float HoldSeconds = 1.8f;
  static System.Reflection.MethodInfo mouth;
  static System.Reflection.MethodInfo aimFromMouth;
  static System.Reflection.MethodInfo animateMouth;

  internal static void Install(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log) {
    var combat = AccessTools.TypeByName("RavenCombat");
    var model = AccessTools.TypeByName("RavenModel");
    // If either type is missing, Install returns silently without logging.
    if (combat == null || model == null) return;
    var special = AccessTools.Method(combat, "StepQuickSpecial",
        new [] { model, typeof(Player), typeof(Vector3), typeof(Mouse), typeof(float), typeof(bool) });
    var cancel = AccessTools.Method(combat, "CancelCharge", new [] { typeof(bool) });
    mouth = AccessTools.PropertyGetter(model, "Mouth");
    aimFromMouth = AccessTools.Method(combat, "MouthAim", new [] { model, typeof(Vector3), typeof(float) });
    animateMouth = AccessTools.Method(model, "SetMouthCharge", new [] { typeof(float), typeof(float) });
    if (special == null || cancel == null || mouth == null || aimFromMouth == null || animateMouth == null) {
      log.LogWarning("Cinderwing tornado not attached: mount combat API is incompatible.");
      return;
    }
    harmony.Patch(special, prefix: new HarmonyMethod(typeof(CinderwingMounted), "ReplaceSpecial"));
    harmony.Patch(cancel, postfix: new HarmonyMethod(typeof(CinderwingMounted), "Cancel"));
    log.LogInfo("Cinderwing: charge-and-release tornado attached to Serpent combat.");
  }

  static void Cancel(object __instance) { Charges.Remove(__instance); }

  static bool ReplaceSpecial(object __instance, object __0, Player __1, Vector3 __2, Mouse __3,
      float __4, ref float ___cooldown, float ___peckContact, ref float ___discharge) {
    // Do not take over multiplayer mounts for this single-player experiment.
    if (__1 == null || __1 != Player.m_localPlayer || !ZNet.IsSinglePlayer) return true;
    // A charge starts only on the frame the button is pressed, with both cooldown and peck contact
    // at zero. That frame then falls through to the final mouth animation.
    if (!Charges.TryGetValue(__instance, out Charge charge)) {
      if (__3 != null && __3.rightButton.wasPressedThisFrame && ___cooldown <= 0f && ___peckContact <= 0f)
        Charges.Add(__instance, new Charge { Input = __3 });
    } else {
      // The charge is aborted if the rider dies or the mouse device changes or is removed; the
      // mouth is reset to closed.
      if (__1.IsDead() || __3 == null || __3 != charge.Input || !__3.added) {
        Charges.Remove(__instance);
        animateMouth.Invoke(__0, new object[] { 0f, 0f });
        return false;
      }
      if (!__3.rightButton.isPressed) {
        Charges.Remove(__instance);
        // A release under 0.75 s shows a hint and sets no cooldown.
        if (charge.Seconds >= 0.75f) {
          var source = (Vector3)mouth.Invoke(__0, null);
          var direction = (Vector3)aimFromMouth.Invoke(__instance, new object[] { __0, __2, 55f });
          int mask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain");
          // A failed launch returns without setting discharge or cooldown.
          if (!FireTornado.TryLaunch(__1, source, direction, 1f, mask)) return false;
          ___discharge = 1f;
          ___cooldown = 2.6f;
        } else __1.Message(MessageHud.MessageType.Center, "Hold right mouse until the tornado is charged.");
      } else {
        float before = charge.Seconds;
        // Charge is capped at 0.75 s and ignores negative frame time. For example, 0.7 plus a 0.1
        // s frame gives 0.75, and the ready message fires only on that crossing.
        charge.Seconds = Mathf.Min(0.75f, before + Mathf.Max(0f, __4));
        if (before < 0.75f && charge.Seconds >= 0.75f)
          __1.Message(MessageHud.MessageType.Center, "Fire tornado ready. Release right mouse.");
        animateMouth.Invoke(__0, new object[] { charge.Seconds / 0.75f, 0f });
        // Embers are throttled to roughly one every 0.095 s.
        if (Time.time >= charge.NextEmberAt) {
          charge.NextEmberAt = Time.time + 0.095f;
          FireTornado.ShowCharge((Vector3)mouth.Invoke(__0, null), charge.Seconds / 0.75f);
        }
        return false;
      }
    }
    // When no charge is being held, the mouth shows the current discharge value.
    animateMouth.Invoke(__0, new object[] { 0f, ___discharge });
    return false;
  }
}
