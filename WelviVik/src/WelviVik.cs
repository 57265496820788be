/*
 * Runs a summoned rideable mount for the local player in a solo world. A staff use or a test key
 * starts a timed arrival, after which the rider is attached to the mount's seat. Each Update then
 * reads the keyboard and moves the mount on the ground, through the air, through the gryphon's
 * jump, dash and glide, or across water. A single static instance shares state with Harmony
 * patches. They send enemy damage to mount vitals, consume saddle items, refresh a cloned status
 * panel, block native controls and swimming while the rider is seated, and move the camera to the
 * mount's eyes or farther back. MountInternal sets the mount fields and ClearMount resets them
 * together.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Brisarex.Valheim.Mount;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

[BepInPlugin(Id, "WelviVik Flight Prototype", "0.6.31")]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
public sealed partial class WelviVik : BaseUnityPlugin {
  /// <summary>
  /// Harmony instance id and plugin GUID; the same string is later used by UnpatchSelf to remove
  /// only this plugin's patches.
  /// </summary>
  private const string Id = "blue.valheim.welvivik";
  /// <summary>
  /// Height of the mount root above the floor point under its feet; ground snapping, site searches
  /// and clearance maths all add or subtract this value.
  /// </summary>
  private const float FeetClearance = 1.25f;
  /// <summary>
  /// Arrival timeline in seconds: the mount appears at ArrivalImpact and finishes growing to full
  /// size at ArrivalDuration.
  /// </summary>
  private const float ArrivalImpact = 0.27f, ArrivalDuration = 0.92f;
  /// <summary>
  /// Gryphon charge thresholds in seconds of held Space: a release below the minimum is a plain
  /// takeoff, and charging stops adding time at the full value.
  /// </summary>
  private const float GryphonMinimumJumpCharge = 0.25f, GryphonFullJumpCharge = 0.85f;
  /// <summary>
  /// Dash lasts 0.52 s, jump gravity is 15.8 m/s² and the glide after a dash lasts 2.3 s.
  /// </summary>
  private const float GryphonDashDuration = 0.52f, GryphonJumpGravity = 15.8f, GryphonGlideDuration = 2.3f;
  /// <summary>
  /// Reflection handles to private game fields; the detach offset sets where the rider lands on
  /// AttachStop, and the camera fields feed ApplyMountCamera.
  /// </summary>
  private static readonly FieldInfo DetachOffset = AccessTools.Field(typeof(Player), "m_detachOffset");
  private static readonly FieldInfo CameraDistance = AccessTools.Field(typeof(GameCamera), "m_distance");
  private static readonly FieldInfo CameraMinDistance = AccessTools.Field(typeof(GameCamera), "m_minDistance");
  private static readonly FieldInfo CameraMaxDistance = AccessTools.Field(typeof(GameCamera), "m_maxDistance");
  private static readonly FieldInfo CameraFreeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
  /// <summary>
  /// Hidden hand items are read so a staff still counts as held while swimming.
  /// </summary>
  private static readonly FieldInfo HiddenRight = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
  private static readonly FieldInfo HiddenLeft = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
  /// <summary>
  /// Lazily built clone of the native mount panel, created the first time the panel should be
  /// shown.
  /// </summary>
  private MountHud mountHud;
  private MountVitals vitals;
  /// <summary>
  /// Next Time.time at which vitals are saved again, so saving happens at most every 0.5 s.
  /// </summary>
  private float vitalsSaveTime;
  /// <summary>
  /// Static handle used by the static Harmony callbacks to reach the live plugin; cleared in
  /// OnDestroy.
  /// </summary>
  private static WelviVik instance;
  private Harmony harmony;
  private Player rider;
  private RavenModel raven;
  private RavenCombat combat;
  private ValkyrieMotion valkyrieMotion;
  private Shader plumageShader;
  private bool motionChecked;
  private Transform seat;
  private Rigidbody riderBody;
  /// <summary>
  /// Interpolation mode of the rider's Rigidbody before mounting, restored in ClearMount.
  /// </summary>
  private RigidbodyInterpolation originalInterpolation;
  /// <summary>
  /// Mount velocity in world metres per second, shared by flight, swimming and landing; ground
  /// walking uses its own displacement instead.
  /// </summary>
  private Vector3 velocity;
  private bool airborne, landing, swimming, arrivalSwimming;
  /// <summary>
  /// heading is the mount yaw in degrees; takeoffTime counts seconds since leaving the ground;
  /// diveMomentum runs 0 to 1 and boosts speed, climb and turning inertia.
  /// </summary>
  private float heading, takeoffTime, diveMomentum;
  private Vector3 gryphonGroundVelocity;
  private bool gryphonChargingJump, gryphonJumping;
  private float gryphonJumpCharge, gryphonDashTime, gryphonGlideTime;
  private ParticleSystem gryphonDashFrost;
  /// <summary>
  /// Fractional frost particles owed between frames, so emission stays proportional to distance
  /// travelled.
  /// </summary>
  private float gryphonDashFrostBudget;
  private bool arriving, enableTestSummons, enableBatTest;
  private string arrivalStaff;
  private float arrivalTime;
  private Vector3 arrivalPosition, summonerPosition;
  private int solidMask;
  private ConfigEntry<float> speed, climb, descent, turn, serpentExtraZoom;
  private ConfigEntry<bool> mountFirstPerson;
  private bool externalFirstPerson;
  /// <summary>
  /// True while a forward dive is steep enough to pose the mount as gliding downward; it has
  /// hysteresis between 12 and 18 degrees.
  /// </summary>
  private bool descendingGlide;
  private MountRiderPose riderPose;
  /// <summary>
  /// Postfix on Hud.UpdateMount: shows the cloned panel only while the local rider is seated, alive
  /// and past arrival, and builds the clone from the native panel on first need.
  /// </summary>
  private static void UpdateMountHud(Hud __instance, Player __0, GameObject ___m_mountPanel) {
    if (instance == null) return;
    bool show = instance.vitals != null && !instance.arriving && __0 == instance.rider && !__0.IsDead();
    // The panel is rebuilt if the cloned object was destroyed, for example with the HUD it was
    // parented to.
    if (instance.mountHud == null || instance.mountHud.Panel == null) {
      if (!show || ___m_mountPanel == null) return;
      instance.mountHud = new MountHud(__instance, ___m_mountPanel);
    }
    MountHud hud = instance.mountHud;
    if (hud.Panel.activeSelf != show) hud.Panel.SetActive(show);
    if (show) hud.Refresh(instance.vitals, instance.raven.MountName);
  }
  /// <summary>Bars, icon and text never participate in layout, unlike GUI.Box.</summary>
  private sealed class MountHud {
    internal readonly GameObject Panel;
    private readonly GuiBar healthFast, healthSlow, stamina;
    private readonly TMPro.TMP_Text healthText, staminaText, nameText;
    private readonly UnityEngine.UI.Image icon;
    private readonly RectTransform rect, food, playerHealth;
    private static readonly Vector2 LowerLeft = new Vector2(142f, 187f);
    private float nextLayoutCheck;
    private int species = -1;
    /// <summary>
    /// Duplicates the native mount panel into the same parent, pins it to the lower-left corner at
    /// (142, 187), makes it 70% opaque and non-interactive, then finds the clone's copies of each
    /// native widget.
    /// </summary>
    internal MountHud(Hud hud, GameObject template) {
      Panel = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
      Panel.name = "Wayfarer mount HUD";
      rect = (RectTransform)Panel.transform;
      rect.anchorMin = rect.anchorMax = Vector2.zero; rect.pivot = Vector2.zero; rect.anchoredPosition = LowerLeft;
      food = AccessTools.Field(typeof(Hud), "m_foodBarRoot").GetValue(hud) as RectTransform;
      playerHealth = AccessTools.Field(typeof(Hud), "m_healthBarRoot").GetValue(hud) as RectTransform;
      // The CanvasGroup stops the panel from catching clicks or raycasts.
      var group = Panel.GetComponent<CanvasGroup>() ?? Panel.AddComponent<CanvasGroup>();
      group.alpha = 0.7f; group.blocksRaycasts = false; group.interactable = false;
      healthFast = FindClone<GuiBar>(hud, template, "m_mountHealthBarFast");
      healthSlow = FindClone<GuiBar>(hud, template, "m_mountHealthBarSlow");
      stamina = FindClone<GuiBar>(hud, template, "m_mountStaminaBar");
      healthText = FindClone<TMPro.TMP_Text>(hud, template, "m_mountHealthText");
      staminaText = FindClone<TMPro.TMP_Text>(hud, template, "m_mountStaminaText");
      nameText = FindClone<TMPro.TMP_Text>(hud, template, "m_mountNameText");
      icon = FindClone<UnityEngine.UI.Image>(hud, template, "m_mountIcon");
    }
    /// <summary>
    /// Reads a private Hud widget field, then finds the object at the same place in the cloned
    /// hierarchy; the widget must live under the template or FollowPath walks past the root.
    /// </summary>
    private T FindClone<T>(Hud hud, GameObject template, string field) where T : Component {
      T source = (T)AccessTools.Field(typeof(Hud), field).GetValue(hud);
      Transform clone = FollowPath(source.transform, template.transform);
      return clone.GetComponent<T>();
    }
    /// <summary>
    /// Rebuilds the widget's path as sibling indices from the template root. For a widget that is
    /// child 2 of child 0, this returns Panel.GetChild(0).GetChild(2).
    /// </summary>
    private Transform FollowPath(Transform node, Transform root) {
      if (node == root) return Panel.transform;
      return FollowPath(node.parent, root).GetChild(node.GetSiblingIndex());
    }
    /// <summary>
    /// Updates bars and texts every call, but refreshes the icon only when the species changes and
    /// the layout only every 0.25 s of unscaled time.
    /// </summary>
    internal void Refresh(MountVitals vitals, string name) {
      if (species != vitals.Species) {
        species = vitals.Species;
        // The icon comes from the matching item prefab; if no prefab or ItemDrop is found, the
        // icon is hidden.
        string prefab = species < MountVitals.StaffIds.Length ? MountVitals.StaffIds[species] : MountVitals.SaddleIds[species];
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        var drop = item == null ? null : item.GetComponent<ItemDrop>();
        icon.enabled = drop != null;
        if (drop != null) icon.overrideSprite = drop.m_itemData.GetIcon();
      }
      // Both health bars get the same fraction; stamina is shown on a fixed scale of 100.
      healthFast.SetValue(vitals.Health / vitals.MaxHealth); healthSlow.SetValue(vitals.Health / vitals.MaxHealth);
      stamina.SetValue(vitals.Stamina / MountVitals.MaxStamina);
      // Values are rounded up, so 0.2 health reads as 1 until it reaches zero.
      healthText.text = Mathf.CeilToInt(vitals.Health).ToString();
      staminaText.text = Mathf.CeilToInt(vitals.Stamina).ToString();
      nameText.text = name + (vitals.Saddled ? " (Saddled)" : "");
      if (Time.unscaledTime < nextLayoutCheck) return;
      nextLayoutCheck = Time.unscaledTime + 0.25f;
      // Lifts the panel so its stamina bar clears whichever visible native bar reaches higher. It
      // never drops below the base height, and changes of half a unit or less are ignored to avoid
      // jitter.
      float above = Mathf.Max(ClearanceAbove(food), ClearanceAbove(playerHealth));
      float y = rect.anchoredPosition.y, target = Mathf.Max(LowerLeft.y, y + above);
      if (Mathf.Abs(target - y) > 0.5f) rect.anchoredPosition = new Vector2(LowerLeft.x, target);
    }
    /// <summary>
    /// Returns how far the panel must rise for its stamina bar's bottom to sit 56 units above the
    /// native bar's top. With a native top at 200 and a stamina bottom at 230, it returns 26. A
    /// hidden or missing bar returns negative infinity so it never wins the Max.
    /// </summary>
    private float ClearanceAbove(RectTransform nativeBar) {
      if (nativeBar == null || !nativeBar.gameObject.activeInHierarchy) return float.NegativeInfinity;
      Transform owner = rect.parent;
      var nativeBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(owner, nativeBar);
      var ownBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(owner, stamina.transform);
      return nativeBounds.max.y + 56f - ownBounds.min.y;
    }
  }
  /// <summary>
  /// Registers saddles once vanilla items exist, and installs the damage, item-use and HUD patches
  /// that depend on mount vitals.
  /// </summary>
  private void InitializeMountVitals() {
    Jotunn.Managers.ItemManager.OnVanillaItemsAvailable += RegisterSaddles;
    harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(WelviVik), "InterceptMountDamage"));
    harmony.Patch(AccessTools.Method(typeof(Humanoid), "UseItem", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }), prefix: new HarmonyMethod(typeof(WelviVik), "UseMountSaddle"));
    harmony.Patch(AccessTools.Method(typeof(Hud), "UpdateMount"), postfix: new HarmonyMethod(typeof(WelviVik), "UpdateMountHud"));
  }
  /// <summary>
  /// Unsubscribes first so the saddles are added once. Each saddle clones the vanilla lox saddle
  /// and pairs the i-th saddle id and name with the i-th armor resource.
  /// </summary>
  private void RegisterSaddles() {
    Jotunn.Managers.ItemManager.OnVanillaItemsAvailable -= RegisterSaddles;
    var armorResource = new[] { "WolfPelt", "SerpentScale", "FreezeGland", "JuteRed" };
    for (int i = 0; i < MountVitals.SaddleIds.Length; i++) {
      var item = new Jotunn.Entities.CustomItem(MountVitals.SaddleIds[i], "SaddleLox", new Jotunn.Configs.ItemConfig {
        Name = MountVitals.SaddleNames[i],
        Description = "Use from your inventory while riding the matching mount. Take 15% less mount damage and spend 20% less mount stamina while you carry the fitted saddle.",
        CraftingStation = Jotunn.Configs.CraftingStations.GaldrTable,
        MinStationLevel = 1,
        Requirements = new[] {
          new Jotunn.Configs.RequirementConfig("LeatherScraps", 12, 0, true),
          new Jotunn.Configs.RequirementConfig("BlackMetal", 4, 0, true),
          new Jotunn.Configs.RequirementConfig(armorResource[i], 4, 0, true)
        }
      });
      // A failed AddItem is only logged, so that saddle will be missing from crafting.
      if (Jotunn.Managers.ItemManager.Instance.AddItem(item)) Logger.LogInfo("Registered " + MountVitals.SaddleNames[i]);
      else Logger.LogError("Could not register " + MountVitals.SaddleNames[i]);
    }
  }
  /// <summary>
  /// Prefix on Humanoid.UseItem: a saddle item is matched by prefab name to a species index.
  /// Returning false stops the game's own use, so saddles are never equipped normally.
  /// </summary>
  private static bool UseMountSaddle(Humanoid __instance, ItemDrop.ItemData __1) {
    if (__instance != Player.m_localPlayer || __1 == null || __1.m_dropPrefab == null) return true;
    int index = Array.IndexOf(MountVitals.SaddleIds, __1.m_dropPrefab.name);
    if (index < 0) return true;
    // A saddle fits only a non-downed mount of the matching species after arrival; otherwise the
    // player just gets a hint.
    if (instance.vitals == null || instance.arriving || instance.vitals.Species != index || instance.vitals.Downed) {
      ((Player)__instance).Message(MessageHud.MessageType.Center, "Ride the matching mount to fit this saddle.");
    } else {
      instance.vitals.ToggleSaddle();
      ((Player)__instance).Message(MessageHud.MessageType.Center, instance.vitals.Saddled ? "Saddle fitted." : "Saddle removed.");
    }
    return false;
  }
  /// <summary>
  /// Prefix on Character.RPC_Damage: while the local rider is seated on a live mount, enemy hits
  /// are applied to mount health instead of the rider, and false skips the rider's own damage.
  /// </summary>
  private static bool InterceptMountDamage(Character __instance, HitData __1) {
    if (instance == null || instance.arriving || instance.vitals == null || __instance != instance.rider ||
        instance.rider.GetAttachPoint() != instance.seat || instance.vitals.Downed || __1 == null || __instance.IsDead() ||
        __instance.IsTeleporting()) return true;
    Character attacker = __1.GetAttacker();
    // Hits without an attacker or from non-enemies fall through to the rider as normal.
    if (attacker == null || !BaseAI.IsEnemy(attacker, __instance)) return true;
    // Saddle state is refreshed before damage so a saddle carried or dropped since the last check
    // affects this hit.
    instance.vitals.RefreshSaddle();
    instance.vitals.Damage(__1.m_damage.GetTotalDamage());
    // A downed mount drops any combat charge; Update dismounts once it is no longer airborne.
    if (instance.vitals.Downed) {
      instance.combat.CancelCharge(true);
      instance.rider.Message(MessageHud.MessageType.Center, "Your mount is down and will retreat when you reach a safe landing.");
    }
    return false;
  }
  /// <summary>
  /// Used for one-off costs such as takeoff and dash: on refusal the rider is told and the action
  /// is cancelled by the caller.
  /// </summary>
  private bool TrySpendFlightStamina(float amount) {
    if (vitals.Spend(amount, true)) return true;
    rider.Message(MessageHud.MessageType.Center, "Your mount needs more stamina.");
    return false;
  }
  /// <summary>
  /// Used for continuous per-frame drain, which is never refused; the rider is warned when a spend
  /// leaves the mount exhausted.
  /// </summary>
  private void SpendFlightStamina(float amount) {
    if (vitals.Spend(amount, false) && vitals.Exhausted) rider.Message(MessageHud.MessageType.Center, "Your mount is exhausted. Steer down to land.");
  }
  /// <summary>
  /// Stamina recovers only on the ground and out of water, with the frame time capped at 0.08 s so
  /// a hitch cannot grant a large jump.
  /// </summary>
  private void UpdateMountVitals() {
    if (!airborne && !swimming) vitals.Recover(Mathf.Min(Time.deltaTime, 0.08f));
    if (Time.time < vitalsSaveTime) return;
    vitalsSaveTime = Time.time + 0.5f;
    vitals.RefreshSaddle();
    vitals.Save();
  }
  /// <summary>
  /// While no mount is active, or one is still arriving, holding a top-quality mount staff whose
  /// mount is recovering shows an IMGUI countdown box.
  /// </summary>
  private void OnGUI() {
    var player = Player.m_localPlayer;
    if (player == null || player.IsDead() || vitals != null && !arriving || Hud.instance == null || !Hud.instance.IsVisible()) return;
    var weapon = player.GetCurrentWeapon();
    if (weapon == null || weapon.m_dropPrefab == null) return;
    string prefab = weapon.m_dropPrefab.name;
    if (Array.IndexOf(MountVitals.StaffIds, prefab) < 0) return;
    int seconds = MountVitals.RecoverySeconds(player, prefab);
    if (seconds <= 0) return;
    GUI.Box(new Rect(24f, Screen.height - 157f, 200f, 27f), "Mount recovering  " + seconds + "s");
  }
  /// <summary>
  /// Command-line flags switch on test keys and the bat test. The isolated-saves flag also
  /// redirects save data to a folder beside the BepInEx root and turns on test summons.
  /// </summary>
  private void Awake() {
    string[] commandLine = Environment.GetCommandLineArgs();
    bool isolatedSaves = Array.IndexOf(commandLine, "-welvivik-local-saves") >= 0;
    enableTestSummons = isolatedSaves || Array.IndexOf(commandLine, "-welvivikverify") >= 0;
    enableBatTest = Array.IndexOf(commandLine, "-wayfarer-bat-test") >= 0;
    if (isolatedSaves) {
      string isolated = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Paths.BepInExRootPath), "isolated-saves");
      System.IO.Directory.CreateDirectory(isolated);
      Utils.SetSaveDataPath(isolated);
      Logger.LogInfo("Using WelviVik profile-local saves at " + isolated);
    }
    // Config values are clamped where they are read, so out-of-range settings are limited instead
    // of rejected.
    speed = Config.Bind("Flight", "CruiseSpeed", 12f, "Maximum forward speed in metres per second.");
    climb = Config.Bind("Flight", "ClimbSpeed", 4f, "Ascent in metres per second.");
    descent = Config.Bind("Flight", "DescentSpeed", 3f, "Manual descent in metres per second.");
    turn = Config.Bind("Flight", "TurnRate", 85f, "Maximum yaw in degrees per second.");
    serpentExtraZoom = Config.Bind("Camera", "SerpentExtraZoom", 6f, "Extra camera distance at maximum mounted zoom for the serpent.");
    mountFirstPerson = Config.Bind("Camera", "MountFirstPerson", true, "Use mount eye view at minimum zoom when there is no first-person mod.");
    // Layers treated as solid by every ground ray, capsule check and camera probe in this class.
    solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");
    // The instance must be set before patching, because patched game methods may run the static
    // callbacks at once.
    instance = this;
    harmony = new Harmony(Id);
    InitializeMountVitals();
    HollowthornStaff.Initialize(harmony, this);
    GliderFireballIgnition.Patch(harmony);
    // Reverse patch copies the original Player.TakeInput into CanTakeInput, so input gating can
    // use the game's own rule even while other patches alter TakeInput.
    harmony.CreateReversePatcher(AccessTools.Method(typeof(Player), "TakeInput"),
      new HarmonyMethod(typeof(WelviVik), "CanTakeInput")).Patch(HarmonyReversePatchType.Original);
    harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
      prefix: new HarmonyMethod(typeof(WelviVik), "SetControlsPrefix"));
    harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
      prefix: new HarmonyMethod(typeof(WelviVik), "SyncRiderBeforeCamera"));
    harmony.Patch(AccessTools.Method(typeof(GameCamera), "GetCameraPosition"),
      postfix: new HarmonyMethod(typeof(WelviVik), "ApplyMountCamera") { priority = Priority.First });
    harmony.Patch(AccessTools.Method(typeof(Player), "OnSwimming"), prefix: new HarmonyMethod(typeof(WelviVik), nameof(NativePlayerSwimmingPrefix)));
    Logger.LogInfo(enableTestSummons ? "Mounts loaded with F8/F9 flight-test shortcuts." : "Mounts loaded. Summon with a fully upgraded staff.");
  }
  /// <summary>
  /// Runs after all plugins are loaded so Chainloader lists every plugin; finding a first-person
  /// plugin turns off this mount's own eye view.
  /// </summary>
  private void Start() {
    RimewoodIceTrail.Initialize(this, harmony);
    foreach (var plugin in Chainloader.PluginInfos.Values)
      if (NamesFirstPerson(plugin.Metadata.GUID) || NamesFirstPerson(plugin.Metadata.Name)) {
        externalFirstPerson = true;
        Logger.LogInfo("Deferring mounted first person to " + plugin.Metadata.Name + ".");
        break;
      }
  }
  /// <summary>
  /// Matches names that contain FirstPerson once spaces, dashes and underscores are removed,
  /// ignoring case; "first-person_cam" becomes "firstpersoncam" and matches.
  /// </summary>
  private static bool NamesFirstPerson(string value) {
    return value.Replace(" ", "").Replace("-", "").Replace("_", "").IndexOf("FirstPerson", StringComparison.OrdinalIgnoreCase) >= 0;
  }
  /// <summary>
  /// Per-frame driver. The order is: finish any arrival, drop a mount whose rider changed, dismount
  /// a downed grounded mount, then tick vitals, read input, and branch into swim, ground or flight.
  /// </summary>
  private void Update() {
    var player = Player.m_localPlayer;
    if (arriving) {
      AdvanceArrival(player);
      return;
    }
    // Any change of rider, death, teleport or loss of the seat attachment ends the mount at once.
    if (raven != null && (rider != player || player.IsDead() || player.IsTeleporting() || player.GetAttachPoint() != seat)) ClearMount();
    if (raven != null && vitals.Downed && !airborne) {
      Dismount();
      // If Dismount found no clear spot, the mount stays and keeps being simulated.
      if (raven == null) return;
    }
    if (raven != null) UpdateMountVitals();
    // With input blocked or no keyboard, the mount idles and charges are cancelled. Once the mount
    // is downed and a keyboard exists, this branch is skipped even while input is blocked.
    if (player == null || (!CanTakeInput(player) || Keyboard.current == null) && (raven == null || !vitals.Downed || Keyboard.current == null)) {
      gryphonChargingJump = false;
      gryphonJumpCharge = 0f;
      if (raven != null) {
        combat.CancelCharge(true);
        raven.SetMouthCharge(0f, 0f);
        if (raven.IsGryphon) raven.SetGryphonJumpCharge(0f);
        // The bat keeps its airborne pose while idle; other mounts are posed standing.
        if (raven.IsBat) raven.Pose(airborne, 0f, velocity, landing, takeoffTime, 0f, 0f, airborne && !landing, descendingGlide ? 1f : 0f, false, 0f);
        else raven.Pose(airborne, 0f, default(Vector3), false, 1f, 0f, 0f, false, 0f, false, 0f);
      }
      return;
    }
    Keyboard k = Keyboard.current;
    // With no mount, only the test keys do anything: F7 for the bat test, F8 for the raven and F9
    // for the cliff glider.
    if (raven == null) {
      if (enableBatTest && k.f7Key.wasPressedThisFrame) TryMountTestBat(player);
      else if (enableTestSummons && (k.f8Key.wasPressedThisFrame || k.f9Key.wasPressedThisFrame)) Mount(player, k.f9Key.wasPressedThisFrame);
      return;
    }
    if (!swimming && BodyEntersDeepWater(raven.Root.position, airborne)) BeginMountedSwim();
    // F8 dismounts on the ground; in the air it only starts a landing.
    if (k.f8Key.wasPressedThisFrame) {
      if (!airborne) Dismount(); else landing = true;
      return;
    }

    // Frame time is capped at 0.08 s so a stall cannot move the mount through geometry.
    float deltaTime = Mathf.Min(Time.deltaTime, 0.08f);
    float strafe = (k.dKey.isPressed ? 1f : 0f) - (k.aKey.isPressed ? 1f : 0f);
    // Reverse throttle is weaker than forward, at 42%.
    float throttle = k.wKey.isPressed ? 1f : k.sKey.isPressed ? -0.42f : 0f;
    bool sprintModified = (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed) && throttle > 0f;
    // Mouse look is zeroed each frame so the mouse steers the mount heading rather than turning
    // the seated player model.
    player.SetMouseLook(Vector2.zero);
    Vector3 look = player.GetLookDir();
    if (!swimming) UpdateTakeoffInput(k, deltaTime);
    Vector3 horizontalLook = Vector3.ProjectOnPlane(look, Vector3.up);
    // Looking almost straight up or down gives no usable yaw, so the current heading is kept.
    float targetHeading = horizontalLook.sqrMagnitude > 0.003f
      ? Mathf.Atan2(horizontalLook.x, horizontalLook.z) * Mathf.Rad2Deg
      : heading;
    float delta = Mathf.DeltaAngle(heading, targetHeading);
    // How far the look yaw leads the mount, mapped to a bank of -1 to 1, saturating at 38 degrees.
    // A strafe key dominates with 72% weight, so strafe right with a 19 degree lead gives 0.72 +
    // 0.14 = 0.86.
    float strafeOrientation = Mathf.Clamp(delta / 38f, -1f, 1f);
    float bank = strafe == 0f
      ? strafeOrientation
      : Mathf.Clamp(strafe * 0.72f + strafeOrientation * 0.28f, -1f, 1f);
    // Turning slows as dive momentum builds, down to 52% at full momentum; a TurnRate of 85 gives
    // 44.2 degrees per second at momentum 1.
    float turnRate = Mathf.Clamp(turn.Value, 20f, 150f) * Mathf.Lerp(1f, 0.52f, diveMomentum);
    // On the ground the mount turns only while moving; in the air it always turns toward the look
    // direction.
    if (airborne || Mathf.Abs(throttle) > 0f || Mathf.Abs(strafe) > 0f)
      heading = Mathf.MoveTowardsAngle(heading, targetHeading, turnRate * deltaTime);
    Quaternion rotation = Quaternion.Euler(0f, heading, 0f);
    if (swimming) {
      StepMountedSwim(rotation, throttle, strafe, deltaTime);
      return;
    }

    // Ground speeds in m/s: the gryphon walks at 3.2 or sprints at 8; the bat at 1.152 or 1.755;
    // other mounts at 3 or 5.4. Strafing is scaled to 65%.
    if (!airborne) {
      Vector3 horizontal = Vector3.ClampMagnitude(new Vector3(strafe * 0.65f, 0f, throttle), 1f);
      if (raven.IsGryphon) MoveGryphonOnGround(rotation, rotation * horizontal * (sprintModified ? 8f : 3.2f), deltaTime);
      else MoveOnGround(rotation, rotation * horizontal * (raven.IsBat ? 0.9f * (sprintModified ? 1.95f : 1.28f) : sprintModified ? 5.4f : 3f), deltaTime);
      // Combat gets unscaled time capped at 0.25 s.
      if (!vitals.Downed) combat.Step(raven, rider, look, Mathf.Min(Time.unscaledDeltaTime, 0.25f), false);
      return;
    }
    takeoffTime += deltaTime;

    RaycastHit floor;
    // Clearance is the gap between the mount's feet and the floor; with no floor within 8 m of ray
    // it is infinite, which disables near-ground blending.
    float clearance = GroundBelow(raven.Root.position, out floor)
      ? Mathf.Max(0f, raven.Root.position.y - floor.point.y - FeetClearance) : float.PositiveInfinity;
    bool ascend = k.xKey.isPressed;
    bool descend = k.cKey.isPressed || k.leftCtrlKey.isPressed;
    // Climbing or sprinting cancels a landing unless the mount is downed or exhausted.
    if (landing && !vitals.Downed && !vitals.Exhausted && (ascend || sprintModified)) landing = false;
    bool jumpMotion = raven.IsGryphon && (gryphonJumping || gryphonDashTime > 0f || gryphonGlideTime > 0f);
    float downwardLook = Mathf.Max(0f, -look.y);
    // A dive needs forward throttle with no vertical keys, no landing and no gryphon jump, and
    // only after the takeoff settles at 0.86 s.
    bool diveAllowed = throttle > 0f && !ascend && !descend && !landing && !jumpMotion && takeoffTime >= 0.86f;
    // downwardLook is the sine of the downward look pitch. The glide pose turns on past 18
    // degrees down and stays on until the pitch rises above 12 degrees.
    descendingGlide = diveAllowed && downwardLook >= Mathf.Sin((descendingGlide ? 12f : 18f) * Mathf.Deg2Rad);
    float diveRatio = diveAllowed
      ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.14f, 0.82f, downwardLook)) : 0f;
    if (!sprintModified) diveRatio *= 0.62f;
    // The ground dive is a low-level speed manoeuvre, not a complete terrain override.
    float nearGroundBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 6f, clearance));
    diveRatio *= nearGroundBlend;
    bool rapidAscent = ascend || throttle > 0f && look.y > 0.14f;
    bool passiveGryphonMotion = !rapidAscent && (gryphonJumping || gryphonGlideTime > 0f || descendingGlide);
    // Stamina drains per second at 6 for rapid ascent, 5 for sprint and 3 otherwise. Landing and
    // passive gryphon or glide motion cost nothing unless climbing.
    if (!landing && !passiveGryphonMotion) SpendFlightStamina((rapidAscent ? 6f : sprintModified ? 5f : 3f) * deltaTime);
    float dissipation = landing || throttle <= 0f ? 1.05f : rapidAscent ? 0.38f : 0.16f;
    // Momentum decays at 1.05 per second when landing or coasting, 0.38 when climbing and 0.16 in
    // forward flight; a full dive ratio holds it constant.
    diveMomentum = Mathf.MoveTowards(diveMomentum, 0f, dissipation * (1f - diveRatio) * deltaTime);
    float climbRate = Mathf.Clamp(climb.Value, 1f, 10f) + diveMomentum * 11f;
    float descentRate = Mathf.Clamp(descent.Value, 1f, 8f);
    float baseSpeed = Mathf.Clamp(speed.Value, 2f, 25f);
    // At CruiseSpeed 12 with sprint and momentum 0.5, travel speed is 18.6 + 7.8 = 26.4 m/s.
    float travelSpeed = baseSpeed * (sprintModified ? 1.55f : 1f) + diveMomentum * baseSpeed * 1.3f;
    float verticalSine = Mathf.Clamp(look.y, -1f, 1f);
    // Pitches within a hair of vertical snap to exactly ±1, so the horizontal cosine becomes zero
    // and the flight direction becomes purely vertical.
    if (Mathf.Abs(verticalSine) > 0.99939f) verticalSine = Mathf.Sign(verticalSine);
    float cosine = Mathf.Sqrt(Mathf.Max(0f, 1f - verticalSine * verticalSine));
    Vector3 forward = rotation * Vector3.forward;
    // flightDirection is the unit vector along the heading, pitched to match the look direction, so W
    // flies where the rider looks.
    Vector3 flightDirection = forward * cosine + Vector3.up * verticalSine;
    Vector3 steering = Vector3.ClampMagnitude(new Vector3(strafe * 0.68f, 0f, throttle), 1f);
    Vector3 intent = rotation * Vector3.right * (steering.x * baseSpeed);
    if (throttle > 0f) {
      float buoyantGlide = Mathf.Max(baseSpeed * 0.87f, climbRate);
      float sinking = Mathf.Max(baseSpeed * 0.72f, descentRate);
      // Speed blends from travel speed when level toward a climb speed when pitched up or a sink
      // speed when pitched down. Looking straight up at CruiseSpeed 12 without momentum gives
      // max(10.44, 4) = 10.44 m/s.
      float oblique = Mathf.Lerp(travelSpeed, verticalSine >= 0f ? buoyantGlide : sinking, Mathf.Abs(verticalSine));
      // During a dive the speed is pulled toward 1.12 times base, or 1.55 with sprint, plus 2.05
      // times base per unit of momentum.
      if (diveRatio > 0f) oblique = Mathf.Lerp(oblique, baseSpeed * ((sprintModified ? 1.55f : 1.12f) + 2.05f * diveMomentum), diveRatio);
      intent += flightDirection * oblique * steering.z;
    } else intent += forward * (steering.z * baseSpeed);
    // X and C or Ctrl override the vertical component with the clamped climb or descent rate.
    if (ascend) intent.y = climbRate;
    else if (descend) intent.y = -descentRate;
    float targetY = intent.y;
    // For the first 0.86 s after a normal takeoff, lift ramps from 0 to 3.9 m/s between 0.21 s and
    // 0.52 s, and player intent is reduced to 30% of the ramp.
    if (takeoffTime < 0.86f && !jumpMotion) {
      float launch = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.21f, 0.52f, takeoffTime));
      intent = Vector3.up * (3.9f * launch) + intent * (launch * 0.3f);
      targetY = intent.y;
    }
    // Landing descends at 2.65 m/s at 3.3 m clearance or more and slows to 0.72 m/s at 0.12 m; at
    // 1.71 m it is about 1.69 m/s.
    float landRatio = landing ? 1f - Mathf.InverseLerp(0.12f, 3.3f, clearance) : 0f;
    if (landing) intent = Vector3.down * Mathf.Lerp(2.65f, 0.72f, landRatio);
    float diveSmoothing = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(diveRatio + diveMomentum * 4f));
    // A downed or exhausted mount loses jump and glide modes, sinks at 2.9 m/s, and can only drift
    // forward or sideways at 72% of travel speed.
    if (vitals.Downed || vitals.Exhausted) {
      if (jumpMotion) EndGryphonAirMode();
      Vector3 retreat = Vector3.ClampMagnitude(
        forward * Mathf.Max(0f, throttle) + rotation * Vector3.right * strafe * 0.55f, 1f);
      intent = retreat * travelSpeed * 0.72f + Vector3.down * 2.9f;
      targetY = intent.y;
      velocity = Vector3.MoveTowards(velocity, intent, 20f * deltaTime);
    } else if (landing) {
      if (jumpMotion) EndGryphonAirMode();
      velocity = Vector3.MoveTowards(velocity, intent, 13f * deltaTime);
    } else if (jumpMotion) {
      bool dashPressed = k.leftShiftKey.wasPressedThisFrame || k.rightShiftKey.wasPressedThisFrame;
      StepGryphonJumpAndGlide(rotation, verticalSine, throttle, strafe, clearance,
        ascend, descend, dashPressed, deltaTime);
      // Gryphon jump and glide set velocity directly, so its vertical part decides touchdown
      // below.
      targetY = velocity.y;
    } else {
      // Normal flight eases velocity toward intent on each local axis: sideways at 22, vertically
      // at 16 with keys or 9 without, and forward at 10 m/s².
      Vector3 local = Quaternion.Inverse(rotation) * velocity;
      Vector3 localIntent = Quaternion.Inverse(rotation) * intent;
      local.x = Mathf.MoveTowards(local.x, localIntent.x, 22f * deltaTime);
      local.y = Mathf.MoveTowards(local.y, localIntent.y, (ascend || descend ? 16f : 9f) * deltaTime);
      local.z = Mathf.MoveTowards(local.z, localIntent.z, 10f * deltaTime);
      Vector3 stabilized = rotation * local;
      // Empty-anchor inertia makes crista turns smooth without weakening terrain collision.
      if (throttle > 0f && diveSmoothing > 0f && intent.sqrMagnitude > 0.0001f && velocity.sqrMagnitude > 0.0001f) {
        float blendRate = Mathf.Lerp(8f, 22f, diveRatio);
        // Braking against the current direction during a dive moves straight toward intent rather
        // than rotating through a turn.
        bool resisting = Vector3.Dot(velocity, intent) < 0f && diveRatio > 0f && !rapidAscent;
        Vector3 inertial;
        if (resisting) { inertial = Vector3.MoveTowards(velocity, intent, blendRate * deltaTime); }
        else {
          float airAngularRate = 102f * Mathf.Deg2Rad;
          // Pulling up while sinking within 6 m of ground raises the turn rate in proportion to
          // vertical speed over remaining height, from 102 up to 390 degrees per second, so the
          // mount can level out before impact.
          if (rapidAscent && velocity.y < 0f && clearance < 6f) {
            float currentSpeed = velocity.magnitude;
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            float available = (currentSpeed - horizontalSpeed) / Mathf.Max(0.45f, clearance - 0.85f);
            airAngularRate = Mathf.Clamp(available, airAngularRate, 390f * Mathf.Deg2Rad);
          }
          Vector3 direction = Vector3.RotateTowards(velocity.normalized, intent.normalized, airAngularRate * deltaTime, 0f);
          float magnitude = Mathf.MoveTowards(velocity.magnitude, intent.magnitude, blendRate * deltaTime);
          inertial = direction * magnitude;
        }
        stabilized = Vector3.Lerp(stabilized, inertial, diveSmoothing);
      }
      velocity = stabilized;
    }
    Transform root = raven.Root;
    Vector3 position = root.position;
    Vector3 motion = velocity * deltaTime;
    // Gryphon jump velocity already lost a full g·dt this frame; adding ½·g·dt² gives the exact
    // ballistic position for constant gravity.
    if (gryphonJumping && !landing) motion.y += 0.5f * GryphonJumpGravity * deltaTime * deltaTime;
    Vector3 lower = position + Vector3.down * 0.45f;
    Vector3 upper = position + Vector3.up * 1.9f;
    RaycastHit blocked = default(RaycastHit);
    // A capsule from 0.45 m below to 1.9 m above the root, radius 0.45, is swept along the move
    // with a 0.025 m skin so the mount stops just short of contact.
    bool aerialObstruction = motion.sqrMagnitude > 0f &&
      Physics.CapsuleCast(lower, upper, 0.45f, motion.normalized, out blocked,
        motion.magnitude + 0.025f, solidMask, QueryTriggerInteraction.Ignore);
    if (aerialObstruction) {
      motion = motion.normalized * Mathf.Clamp(blocked.distance - 0.025f, 0f, motion.magnitude);
      // Velocity keeps only the part along the hit surface, so the mount slides along walls and
      // floors instead of sticking.
      velocity = Vector3.ProjectOnPlane(velocity, blocked.normal);
      // A dash or glide that hits a steep surface (normal mostly horizontal) ends, while grazing
      // floors or ceilings does not.
      if ((gryphonDashTime > 0f || gryphonGlideTime > 0f) && Mathf.Abs(blocked.normal.y) < 0.62f) EndGryphonAirMode();
    }
    if (diveRatio > 0f && motion.y < 0f) diveMomentum = Mathf.Clamp01(diveMomentum - motion.y * diveRatio / 12f);
    if (gryphonDashFrost != null && motion.sqrMagnitude > 0.0001f) {
      // Eight particles per metre; moving 0.3 m adds 2.4, emits 2 and carries 0.4 to the next
      // frame.
      gryphonDashFrostBudget += motion.magnitude * 8f;
      int whole = Mathf.FloorToInt(gryphonDashFrostBudget);
      gryphonDashFrostBudget -= whole;
      GryphonFrostVisual.EmitDashFrost(gryphonDashFrost, position, position + motion, motion.normalized, whole);
    }
    if (gryphonDashTime <= 0f) gryphonDashFrost = null;
    position += motion;
    // Deep water at the new position switches to swimming mid-frame and continues with a swim step
    // instead of flying.
    if (BodyEntersDeepWater(position, true)) {
      root.SetPositionAndRotation(position, rotation);
      BeginMountedSwim();
      StepMountedSwim(rotation, throttle, strafe, deltaTime);
      return;
    }
    // Sinking below the floor is corrected by snapping up; it counts as a landing only when
    // landing or heading downward, so grazing the ground while climbing does not land the mount.
    if (GroundBelow(position, out blocked) && position.y < blocked.point.y + FeetClearance) {
      position.y = blocked.point.y + FeetClearance;
      if (landing || targetY < 0f) {
        airborne = false; landing = false; velocity = Vector3.zero; EndGryphonAirMode();
        gryphonGroundVelocity = Vector3.zero;
        raven.TouchDown();
        rider.Message(MessageHud.MessageType.Center, "Landed. F8 dismounts.");
        Logger.LogInfo(raven.MountName + " touchdown.");
      }
    } else if (landing && aerialObstruction && intent.y < 0f && motion.y >= -0.001f && velocity.y > -0.1f) {
      landing = false;
      rider.Message(MessageHud.MessageType.Center, "Landing blocked. Move to clear ground.");
    }
    root.SetPositionAndRotation(position, rotation);

    float gracefulGlide = gryphonGlideTime > 0f || gryphonDashTime > 0f
      ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.03f, 0.22f, diveMomentum));
    raven.Pose(airborne, bank, velocity, landing, takeoffTime, landRatio, diveRatio,
      (throttle > 0f || jumpMotion) && takeoffTime >= 0.86f, descendingGlide ? 1f : raven.IsGryphon ? gracefulGlide : 0f,
      gryphonJumping, gryphonDashTime / GryphonDashDuration);
    if (!vitals.Downed) combat.Step(raven, rider, look, Mathf.Min(Time.unscaledDeltaTime, 0.25f), airborne);
  }
  /// <summary>
  /// Returns false when no water is found, treating levels at or below -9999 as none. A second
  /// probe 0.7 m lower catches a body just above the surface. Depth is the water column under the
  /// point, reported as 8 m when no floor is found within 8 m.
  /// </summary>
  private bool SampleWater(Vector3 body, out float level, out float depth) {
    level = Floating.GetLiquidLevel(body, 1f, LiquidType.Water);
    if (level <= -9999f) level = Floating.GetLiquidLevel(body - Vector3.up * 0.7f, 1f, LiquidType.Water);
    depth = 0f;
    if (float.IsNaN(level) || float.IsInfinity(level) || level <= -9999f) return false;
    RaycastHit floor;
    depth = Physics.Raycast(new Vector3(body.x, level + 0.1f, body.z), Vector3.down, out floor,
      8f, solidMask, QueryTriggerInteraction.Ignore) ? Mathf.Max(0f, level - floor.point.y) : 8f;
    return true;
  }
  /// <summary>
  /// Delegates the flight-or-swim decision to MountWaterMode, starting from the current mode and
  /// passing how far the surface is above the body.
  /// </summary>
  private bool BodyEntersDeepWater(Vector3 body, bool fromAir) {
    bool water = SampleWater(body, out float level, out float depth);
    return MountWaterMode.Resolve(fromAir ? MountWaterMode.State.Flight : MountWaterMode.State.Swim,
      water, depth, level - body.y) == MountWaterMode.State.Swim;
  }
  /// <summary>
  /// Entering water cancels flight, landing, gryphon states and combat charge. It keeps only
  /// horizontal velocity, capped at the 3.7 m/s swim speed.
  /// </summary>
  private void BeginMountedSwim() {
    if (swimming) return;
    swimming = true; airborne = false; landing = false; EndGryphonAirMode();
    gryphonChargingJump = false; gryphonJumpCharge = 0f; gryphonGroundVelocity = Vector3.zero;
    diveMomentum = 0f; takeoffTime = 0f;
    velocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(velocity, Vector3.up), 3.7f);
    if (raven.IsGryphon) raven.SetGryphonJumpCharge(0f);
    if (combat != null) combat.CancelCharge(true);
    if (rider != null) rider.Message(MessageHud.MessageType.Center, "Mounted swim. F8 dismounts into the water.");
    Logger.LogInfo(raven.MountName + " entered mounted swim.");
  }
  /// <summary>
  /// A shore exit needs a walkable floor within 1.05 m of the current root height and room for a
  /// 0.36 m radius capsule standing there.
  /// </summary>
  private bool TrySwimShore(Vector3 at, out Vector3 stand) {
    stand = at;
    RaycastHit shore;
    if (!GroundBelow(at + Vector3.up * 1.5f, out shore)) return false;
    stand.y = shore.point.y + FeetClearance;
    if (Mathf.Abs(stand.y - raven.Root.position.y) > 1.05f) return false;
    return !Physics.CheckCapsule(stand + Vector3.down * 0.4f, stand + Vector3.up * 1.8f, 0.36f,
      solidMask, QueryTriggerInteraction.Ignore);
  }
  /// <summary>
  /// Swims at up to 3.7 m/s with 9 m/s² acceleration and a shorter collision capsule. The root
  /// floats toward 0.36 m below the surface at 5 m/s.
  /// </summary>
  private void StepMountedSwim(Quaternion rotation, float throttle, float strafe, float dt) {
    Transform root = raven.Root; Vector3 before = root.position;
    Vector3 intent = rotation * Vector3.ClampMagnitude(new Vector3(strafe * 0.7f, 0f, throttle), 1f);
    velocity = Vector3.MoveTowards(velocity, intent * 3.7f, 9f * dt);
    Vector3 move = velocity * dt;
    RaycastHit blocked;
    if (move.sqrMagnitude > 0.000001f && Physics.CapsuleCast(before + Vector3.up * 0.12f,
        before + Vector3.up * 1.35f, 0.34f, move.normalized, out blocked,
        move.magnitude + 0.025f, solidMask, QueryTriggerInteraction.Ignore))
      move = move.normalized * Mathf.Max(0f, blocked.distance - 0.025f);
    Vector3 next = before + move;
    float level, depth;
    bool water = SampleWater(next, out level, out depth);
    var state = MountWaterMode.Resolve(MountWaterMode.State.Swim, water, depth, level - before.y);
    // Leaving swim mode needs a valid shore; without one the mount stays in place and stops
    // instead of walking into shallow water or out of water.
    if (state != MountWaterMode.State.Swim && TrySwimShore(next, out Vector3 shore)) {
      swimming = false; velocity = Vector3.zero; root.SetPositionAndRotation(shore, rotation);
      raven.SetCliffBuoyancy(false); raven.TouchDown();
      raven.Pose(false, 0f, default(Vector3), false, 1f, 0f, 0f, false, 0f, false, 0f);
      Logger.LogInfo(raven.MountName + " reached shore.");
      return;
    }
    if (!water || state != MountWaterMode.State.Swim) { next = before; water = SampleWater(before, out level, out depth); velocity = Vector3.zero; }
    if (water) next.y = Mathf.MoveTowards(before.y, level - 0.36f, 5f * dt);
    raven.SetCliffBuoyancy(true); root.SetPositionAndRotation(next, rotation);
    raven.Pose(false, 0f, default(Vector3), false, 1f, 0f, 0f, false, 0f, false, 0f);
  }
  /// <summary>
  /// Tries 24 points behind the mount from MountWaterMode's probe pattern, using the rider's real
  /// capsule size or defaults without a collider. A point qualifies if the water is deep enough for
  /// the rider to swim and the capsule at swimming depth is clear.
  /// </summary>
  private bool TryFindWaterDismount(Player player, out Vector3 destination) {
    Transform root = raven.Root;
    var collider = player.GetComponent<CapsuleCollider>();
    float radius = collider != null ? collider.radius * Mathf.Max(player.transform.lossyScale.x, player.transform.lossyScale.z) : 0.4f;
    float center = collider != null ? collider.transform.TransformPoint(collider.center).y - player.transform.position.y : 0.9f;
    float half = collider != null ? Mathf.Max(0f, collider.height * player.transform.lossyScale.y * 0.5f - radius) : 0.5f;
    for (int sample = 0; sample < MountWaterMode.ExitProbeCount; sample++) {
      Vector3 xz = root.position + Quaternion.AngleAxis(MountWaterMode.ExitProbeAngle(sample), Vector3.up) *
        (-root.forward * MountWaterMode.ExitProbeRadius(sample));
      float level, depth;
      if (!SampleWater(xz, out level, out depth)) continue;
      // The rider floats at least 0.78 m below the surface, and the spot needs 0.12 m more depth
      // than that.
      float feet = Mathf.Max(0.78f, player.m_swimDepth - 0.14f);
      if (depth < feet + 0.12f) continue;
      xz.y = level - feet;
      var body = xz + Vector3.up * center;
      if (!Physics.CheckCapsule(body - Vector3.up * half, body + Vector3.up * half,
          radius + 0.025f, solidMask, QueryTriggerInteraction.Ignore)) {
        destination = xz;
        return true;
      }
    }
    destination = Vector3.zero;
    return false;
  }
  /// <summary>
  /// Returns the matching top-quality staff from the current weapon, or from the hidden hand slots
  /// while swimming; null when none matches.
  /// </summary>
  private static ItemDrop.ItemData RequestStaff(Player player, string prefab) {
    var current = player.GetCurrentWeapon();
    if (MatchesStaff(current, prefab)) return current;
    if (!player.IsSwimming()) return null;
    var right = HiddenRight == null ? null : HiddenRight.GetValue(player) as ItemDrop.ItemData;
    var left = HiddenLeft == null ? null : HiddenLeft.GetValue(player) as ItemDrop.ItemData;
    if (MatchesStaff(right, prefab)) return right;
    return MatchesStaff(left, prefab) ? left : null;
  }
  private static bool MatchesStaff(ItemDrop.ItemData item, string prefab) {
    return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab &&
      item.m_quality >= item.m_shared.m_maxQuality;
  }
  /// <summary>
  /// Prefix on Player.OnSwimming: MountWaterMode decides whether the game's swim handling runs for
  /// this player, seat and swim state; returning false skips it.
  /// </summary>
  private static bool NativePlayerSwimmingPrefix(Player __instance) {
    var self = instance;
    return self == null || MountWaterMode.UseNativePlayerSwim(
      self.rider == __instance, self.seat != null && __instance.GetAttachPoint() == self.seat, self.swimming);
  }
  /// <summary>
  /// In the air, Space toggles landing once takeoff settles, or 0.15 s into a gryphon jump. On the
  /// ground, most mounts take off at once, while the gryphon charges its jump while Space is held.
  /// </summary>
  private void UpdateTakeoffInput(Keyboard keyboard, float dt) {
    if (airborne) {
      if (keyboard.spaceKey.wasPressedThisFrame && (takeoffTime >= 0.86f || gryphonJumping && takeoffTime >= 0.15f)) landing = !landing;
      return;
    }
    if (!raven.IsGryphon) {
      if (keyboard.spaceKey.wasPressedThisFrame) BeginTakeoff(Vector3.zero);
      return;
    }
    if (keyboard.spaceKey.wasPressedThisFrame) { gryphonChargingJump = true; gryphonJumpCharge = 0f; }
    if (!gryphonChargingJump) return;
    if (keyboard.spaceKey.isPressed) {
      gryphonJumpCharge = Mathf.Min(GryphonFullJumpCharge, gryphonJumpCharge + dt);
      // The charge display starts filling after 0.08 s so a quick tap shows nothing.
      raven.SetGryphonJumpCharge(Mathf.InverseLerp(0.08f, GryphonFullJumpCharge, gryphonJumpCharge));
      return;
    }
    // On release, a charge of 0.25 s or more becomes a jump scaled by the smoothed ratio; a
    // shorter tap becomes a normal takeoff carrying 45% of ground velocity.
    gryphonChargingJump = false; gryphonJumping = gryphonJumpCharge >= GryphonMinimumJumpCharge;
    float ratio = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
      GryphonMinimumJumpCharge, GryphonFullJumpCharge, gryphonJumpCharge));
    gryphonJumpCharge = 0f; raven.SetGryphonJumpCharge(0f);
    Vector3 horizontal = gryphonGroundVelocity * Mathf.Lerp(0.75f, 0.92f, ratio);
    float jumpHeight = Mathf.Lerp(3.4227846f, 60f, ratio);
    // Launch speed is sqrt(2·g·h) for the target height; a full charge aims at 60 m, giving sqrt(2
    // × 15.8 × 60) ≈ 43.5 m/s upward.
    Vector3 vertical = Vector3.up * Mathf.Sqrt(2f * GryphonJumpGravity * jumpHeight);
    BeginTakeoff(gryphonJumping ? horizontal + vertical : horizontal * 0.45f);
  }
  /// <summary>
  /// A jump costs 23 stamina and a plain takeoff 12; on refusal the jump flag set by the caller is
  /// cleared and the mount stays grounded.
  /// </summary>
  private void BeginTakeoff(Vector3 initialVelocity) {
    if (!TrySpendFlightStamina(gryphonJumping ? 23f : 12f)) {
      EndGryphonAirMode();
      return;
    }
    descendingGlide = false;
    airborne = true; landing = false; takeoffTime = 0f; velocity = initialVelocity;
  }
  /// <summary>
  /// Gryphon air phases in order: ballistic jump, then a dash if Shift is tapped, then a glide that
  /// slows and sinks until its timer ends and normal flight resumes.
  /// </summary>
  private void StepGryphonJumpAndGlide(Quaternion rotation, float aimY, float throttle, float strafe,
      float clearance, bool ascend, bool descend, bool dashPressed, float dt) {
    Vector3 forward = rotation * Vector3.forward;
    Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
    if (gryphonJumping) {
      // A dash costs 20 stamina and moves at twice max(37, horizontal speed + 16) m/s, so at least
      // 74 m/s. Setting takeoffTime to 0.86 lets Space start a landing at once.
      if (dashPressed && TrySpendFlightStamina(20f)) {
        gryphonJumping = false; gryphonDashTime = GryphonDashDuration;
        takeoffTime = Mathf.Max(takeoffTime, 0.86f);
        Vector3 direction = GryphonDashDirection(forward, aimY, clearance);
        velocity = direction * (2f * Mathf.Max(37f, horizontal.magnitude + 16f));
        gryphonDashFrost = GryphonFrostVisual.BeginDash(raven.Root, direction);
        gryphonDashFrostBudget = 0f;
      } else {
        Vector3 requested = forward * (throttle * 5.4f) + rotation * Vector3.right * (strafe * 3.2f);
        // Without a dash, horizontal speed eases toward the input at 4.2 m/s² while gravity keeps
        // pulling the mount down.
        horizontal = Vector3.MoveTowards(horizontal, requested, 4.2f * dt); velocity = horizontal + Vector3.up * (velocity.y - GryphonJumpGravity * dt);
        return;
      }
    }
    if (gryphonDashTime > 0f) {
      gryphonDashTime = Mathf.Max(0f, gryphonDashTime - dt);
      // When the dash timer runs out, the glide timer starts in the same frame.
      if (gryphonDashTime <= 0f) gryphonGlideTime = GryphonGlideDuration;
      Vector3 direction = Vector3.RotateTowards(velocity.normalized,
        GryphonDashDirection(forward, aimY, clearance), 125f * Mathf.Deg2Rad * dt, 0f);
      // During a dash the direction turns toward the aim at 125 degrees per second and speed
      // settles toward 48 m/s.
      velocity = direction * Mathf.MoveTowards(velocity.magnitude, 48f, 40f * dt);
      return;
    }
    gryphonGlideTime = Mathf.Max(0f, gryphonGlideTime - dt);
    float baseSpeed = Mathf.Clamp(speed.Value, 2f, 25f);
    float remaining = gryphonGlideTime / GryphonGlideDuration;
    // Glide speed falls from max(16, 1.3 × base) at the start to 0.9 × base at the end; at
    // CruiseSpeed 12 that is 16 down to 10.8 m/s.
    float cruise = Mathf.Lerp(baseSpeed * 0.9f, Mathf.Max(16f, baseSpeed * 1.3f), remaining);
    Vector3 requestedGlide = forward * cruise + rotation * Vector3.right * (strafe * 2.1f);
    horizontal = Vector3.RotateTowards(horizontal, requestedGlide, 100f * Mathf.Deg2Rad * dt, 5f * dt);
    // The glide sinks at 1.1 m/s by default; with W held, pitch adds between -3.6 and +2.3 m/s,
    // and X or C replace the vertical target outright.
    float vertical = -1.1f + (throttle > 0f
      ? Mathf.Clamp(aimY * 5.5f, -3.6f, 2.3f) : 0f);
    if (ascend) vertical = Mathf.Clamp(climb.Value, 1f, 10f);
    else if (descend) vertical = -Mathf.Clamp(descent.Value, 1f, 8f);
    velocity = horizontal + Vector3.up * Mathf.MoveTowards(velocity.y, vertical, 9f * dt);
  }
  /// <summary>
  /// Pitch is capped at +0.27. The lowest allowed value is +0.15 at 0.7 m clearance or less, easing
  /// to -0.18 at 4 m, so a dash near the ground is forced upward.
  /// </summary>
  private static Vector3 GryphonDashDirection(Vector3 forward, float aimY, float clearance) {
    float minimumPitch = Mathf.Lerp(0.15f, -0.18f, Mathf.InverseLerp(0.7f, 4f, clearance));
    return (forward + Vector3.up * Mathf.Clamp(aimY, minimumPitch, 0.27f)).normalized;
  }
  /// <summary>
  /// Clears jump, dash and glide together; the dash frost reference is dropped with them.
  /// </summary>
  private void EndGryphonAirMode() {
    gryphonJumping = false; gryphonDashTime = 0f; gryphonDashFrost = null; gryphonGlideTime = 0f;
  }
  /// <summary>
  /// Gryphon walking has inertia: it accelerates at 15 m/s² and brakes at 21. A blocked step
  /// retries as a flat slide along the obstacle, and when no floor is found at all the mount stops.
  /// </summary>
  private void MoveGryphonOnGround(Quaternion rotation, Vector3 motion, float dt) {
    Transform root = raven.Root;
    float acceleration = motion.sqrMagnitude > 0.01f ? 15f : 21f;
    gryphonGroundVelocity = Vector3.MoveTowards(gryphonGroundVelocity, motion, acceleration * dt);
    Vector3 reported = Vector3.zero;
    Vector3 displacement = gryphonGroundVelocity * dt;
    if (displacement.sqrMagnitude > 0.000001f) {
      Vector3 next;
      RaycastHit obstacle;
      if (TryGryphonGroundStep(root.position, displacement, out next, out obstacle)) {
        // The pose gets the true achieved velocity, not the requested one, so animation matches
        // slopes and slides.
        reported = (next - root.position) / dt;
        root.position = next;
      } else if (obstacle.collider != null) {
        Vector3 slide = Vector3.ProjectOnPlane(displacement, obstacle.normal); slide.y = 0f;
        if (TryGryphonGroundStep(root.position, slide, out next, out obstacle)) {
          reported = (next - root.position) / dt; root.position = next;
        }
        gryphonGroundVelocity = Vector3.ProjectOnPlane(reported, Vector3.up);
      } else gryphonGroundVelocity = Vector3.zero;
    }
    root.rotation = rotation;
    raven.Pose(false, 0f, reported, false, 1f, 0f, 0f, false, 0f, false, 0f);
  }
  /// <summary>
  /// A step succeeds only with walkable floor under the target, a rise of at most 0.32 m or a drop
  /// of at most 0.48 m, and a clear capsule sweep along the step.
  /// </summary>
  private bool TryGryphonGroundStep(Vector3 root, Vector3 displacement, out Vector3 next, out RaycastHit obstacle) {
    obstacle = default(RaycastHit); next = root + displacement;
    if (displacement.sqrMagnitude <= 0.000001f) return false;
    if (!GroundBelow(next + Vector3.up * 0.55f, out RaycastHit floor)) return false;
    next.y = floor.point.y + FeetClearance;
    Vector3 step = next - root;
    if (step.y > 0.32f || step.y < -0.48f) return false;
    return !Physics.CapsuleCast(root + Vector3.down * 0.38f, root + Vector3.up * 1.9f, 0.48f,
      step.normalized, out obstacle, step.magnitude + 0.023f, solidMask, QueryTriggerInteraction.Ignore);
  }
  /// <summary>
  /// Other mounts move without inertia. A step with a height change of 0.35 m or more, or a blocked
  /// sweep, leaves the mount where it is for this frame.
  /// </summary>
  private void MoveOnGround(Quaternion rotation, Vector3 motion, float dt) {
    Transform root = raven.Root;
    Vector3 displacement = motion * dt;
    Vector3 reported = Vector3.zero;
    if (displacement.sqrMagnitude > 0f) {
      Vector3 next = root.position + displacement;
      RaycastHit floor;
      if (GroundBelow(next + Vector3.up * 0.7f, out floor)) {
        next.y = floor.point.y + FeetClearance;
        Vector3 step = next - root.position;
        if (Mathf.Abs(step.y) < 0.35f && !Physics.CapsuleCast(root.position + Vector3.down * 0.42f,
            root.position + Vector3.up * 1.9f, 0.4f, step.normalized, step.magnitude, solidMask,
            QueryTriggerInteraction.Ignore)) {
          root.position = next; reported = motion;
        }
      }
    }
    root.rotation = rotation;
    raven.Pose(false, 0f, reported, false, 1f, 0f, 0f, false, 0f, false, 0f);
  }
  /// <summary>Begins an in-world summon when a fully upgraded permitted attunement is
  /// requested by a valid staff execution.</summary>
  public bool TrySummonStaffMount(Player player, string staffPrefab) {
    // Repeated use of the same staff during its own arrival counts as handled, so the staff does
    // not fall back to its normal effect.
    if (arriving && rider == player && arrivalStaff == staffPrefab) return true;
    if (player == null || player != Player.m_localPlayer || raven != null ||
        (!player.IsOnGround() && !player.IsSwimming()) || !CanTakeInput(player)) return false;
    var staff = RequestStaff(player, staffPrefab);
    if (staff == null || staff.m_dropPrefab == null || staff.m_dropPrefab.name != staffPrefab ||
        staff.m_quality < staff.m_shared.m_maxQuality) return false;
    int recovery = MountVitals.RecoverySeconds(player, staffPrefab);
    // Returning true while the mount is recovering marks the use as handled even though nothing
    // was summoned.
    if (recovery > 0) {
      player.Message(MessageHud.MessageType.Center, "Your mount is recovering. Summon again in " + recovery + "s.");
      return true;
    }
    // Each staff selects one mount kind; unknown prefabs are not handled.
    switch (staffPrefab) {
      case "Blue_StaffRunic": Mount(player, false, staffPrefab); break;
      case "Blue_StaffDarkRing": Mount(player, true, staffPrefab); break;
      case "Blue_StaffRimewood": Mount(player, false, staffPrefab, true); break;
      case "Blue_StaffHollowthorn": MountInternal(player, false, staffPrefab, false, true); break;
      default: return false;
    }
    // Reports success only if MountInternal actually started an arrival for this player.
    return arriving && rider == player;
  }
  private void Mount(Player player, bool cliffGlider, string staffPrefab = null, bool gryphon = false) {
    MountInternal(player, cliffGlider, staffPrefab, gryphon, false);
  }
  /// <summary>Starts the hidden-button test mount. It uses the same summon, arrival, tether and
  /// mounted-control chain as Wayfarer rather than a parallel presentation-only body.</summary>
  public bool TryMountTestBat(Player player) {
    if (!enableBatTest || player == null || player != Player.m_localPlayer || raven != null ||
        !player.IsOnGround() || player.IsDead() || player.IsTeleporting() || !CanTakeInput(player)) return false;
    int recovery = MountVitals.RecoverySeconds(player, "WayfarerTestBat");
    if (recovery > 0) {
      player.Message(MessageHud.MessageType.Center, "Your bat is recovering. Try again in " + recovery + "s.");
      return false;
    }
    MountInternal(player, false, null, false, true);
    return arriving && raven != null && raven.IsBat;
  }
  /// <summary>
  /// Summoning is limited to a server with no peers that is not open, and to a player who is
  /// neither attached nor debug flying. The mount arrives in deep water when the player is swimming
  /// there, and otherwise at a clear ground site.
  /// </summary>
  private void MountInternal(Player player, bool cliffGlider, string staffPrefab, bool gryphon, bool bat) {
    if (player.IsAttached() || player.IsDebugFlying() || ZNet.instance == null || !ZNet.instance.IsServer() ||
        ZNet.IsOpenServer() || ZNet.instance.GetPeers().Count != 0) {
      player.Message(MessageHud.MessageType.Center, "Summon your mount on foot in a private solo world.");
      return;
    }
    Vector3 body;
    float waterLevel, waterDepth;
    bool sampledWater = SampleWater(player.transform.position, out waterLevel, out waterDepth);
    arrivalSwimming = !player.IsOnGround() && MountWaterMode.CanSummonHere(
      false, player.IsSwimming(), sampledWater, waterDepth);
    if (arrivalSwimming) {
      body = player.transform.position;
      body.y = waterLevel - 0.36f;
      // A blocked water spot cancels silently, with no message.
      if (Physics.CheckCapsule(body + Vector3.up * 0.12f, body + Vector3.up * 1.35f, 0.34f,
          solidMask, QueryTriggerInteraction.Ignore)) return;
    } else if (!FindMountSite(player, out body)) {
      player.Message(MessageHud.MessageType.Center, "Your mount needs clear ground or deep water nearby."); return;
    }
    heading = player.transform.eulerAngles.y;
    string motionStatus;
    // The motion data and plumage shader are loaded once and reused for every later mount.
    if (!motionChecked) {
      valkyrieMotion = ValkyrieMotion.Load(player, out plumageShader, out motionStatus);
      Logger.LogInfo(motionStatus); motionChecked = true;
    }
    raven = new RavenModel(valkyrieMotion, plumageShader, solidMask, cliffGlider, gryphon, bat);
    combat = new RavenCombat(solidMask);
    arrivalPosition = body;
    arrivalStaff = staffPrefab;
    summonerPosition = player.transform.position;
    // The mount starts 0.5 m below its final spot and hidden; AdvanceArrival reveals it and raises
    // it.
    raven.Root.SetPositionAndRotation(body - Vector3.up * 0.5f, Quaternion.Euler(0f, heading, 0f));
    raven.Pose(false, 0f, default(Vector3), false, 1f, 0f, 0f, false, 0f, false, 0f);
    seat = raven.Seat;
    rider = player;
    // Vitals are keyed by staff prefab; without one, a default key is chosen from the mount kind.
    vitals = new MountVitals(player, staffPrefab ?? (bat ? "WayfarerTestBat" : gryphon ? "Blue_StaffRimewood" : cliffGlider ? "Blue_StaffDarkRing" : "Blue_StaffRunic"));
    arriving = true;
    arrivalTime = 0f;
    raven.Root.gameObject.SetActive(false);
    Vector3 ring = body - Vector3.up * 1.13f;
    if (gryphon) GryphonFrostVisual.PlayArrival(ring, false);
    else if (!bat) MountArrivalEffects.Telegraph(ring, cliffGlider);
  }
  /// <summary>
  /// Arrival is cancelled if the rider dies, teleports, becomes attached, walks more than 4 m away,
  /// or stops holding the staff. Frame time is capped at 0.1 s so a hitch cannot skip the impact.
  /// </summary>
  private void AdvanceArrival(Player player) {
    if (player == null || player != rider || player.IsDead() || player.IsTeleporting() ||
        player.IsAttached() || Vector3.Distance(summonerPosition, player.transform.position) > 4f) {
      ClearMount(); return;
    }
    if (arrivalStaff != null) {
      var staff = RequestStaff(player, arrivalStaff);
      if (staff == null || staff.m_dropPrefab == null || staff.m_dropPrefab.name != arrivalStaff ||
          staff.m_quality < staff.m_shared.m_maxQuality) { ClearMount(); return; }
    }
    float previous = arrivalTime;
    arrivalTime += Mathf.Min(Time.deltaTime, 0.1f);
    if (arrivalTime < ArrivalImpact) return;
    var effectCenter = arrivalPosition - Vector3.up * 1.05f;
    // The impact effect and reveal at 14% scale happen once, in the frame that crosses
    // ArrivalImpact.
    if (previous < ArrivalImpact) {
      if (raven.IsGryphon) GryphonFrostVisual.PlayArrival(effectCenter, true);
      else if (!raven.IsBat) MountArrivalEffects.Impact(effectCenter, raven.IsCliffGlider);
      raven.Root.localScale = Vector3.one * 0.14f; raven.Root.gameObject.SetActive(true);
    }
    // Between 0.27 s and 0.92 s the mount grows smoothly from 0.14 to full size while rising the
    // last 0.5 m.
    float progress = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ArrivalImpact, ArrivalDuration, arrivalTime));
    raven.Root.localScale = Vector3.one * Mathf.Lerp(0.14f, 1f, progress);
    raven.Root.position = arrivalPosition - Vector3.up * (0.5f * (1f - progress));
    if (arrivalTime < ArrivalDuration) return;
    arriving = false; arrivalStaff = null; AttachRider(player);
    if (arrivalSwimming && raven != null) BeginMountedSwim();
    arrivalSwimming = false;
  }
  /// <summary>
  /// Attaches with the lox riding animation; if the game did not seat the rider on the mount's
  /// seat, the whole mount is cleared.
  /// </summary>
  private void AttachRider(Player player) {
    player.AttachStart(seat, raven.Root.gameObject, true, false, false, "attach_lox", new Vector3(0f, -0.7f, -1.9f));
    if (player.GetAttachPoint() != seat) { ClearMount(); return; }
    riderPose = raven.Root.gameObject.AddComponent<MountRiderPose>();
    riderPose.Bind(player, raven, vitals);
    Logger.LogInfo(riderPose.Ready ? "Rider seat and stirrup pose is active." : "Rider leg bones were unavailable.");
    riderBody = player.GetComponent<Rigidbody>();
    // Rigidbody interpolation is turned off while seated so the body does not lag behind the seat,
    // and it is restored on clear.
    if (riderBody != null) { originalInterpolation = riderBody.interpolation; riderBody.interpolation = RigidbodyInterpolation.None; }
    player.Message(MessageHud.MessageType.Center, raven.IsBat
      ? "Bat mounted. Space to fly or land. Hold W and aim downhill to glide."
      : raven.IsGryphon ? "Rimeback Gryphon mounted. Tap Space to fly, or hold and release to jump. Tap Shift mid-jump to dash."
      : raven.IsCliffGlider ? "Cinderwing Serpent mounted. Left-click bites. Right-click spits a fireball." : "Galebreak Raven mounted. Space takes off. W flies where you look.");
    Logger.LogInfo(raven.MountName + " mounted.");
  }
  /// <summary>
  /// Tries four spots (2 m ahead, ahead-left, ahead-right, 2 m behind) for walkable floor within 4
  /// m under a probe 2 m up, with room for the mount's capsule.
  /// </summary>
  private bool FindMountSite(Player player, out Vector3 body) {
    Vector3 origin = player.transform.position, forward = player.transform.forward, right = player.transform.right;
    Vector3[] offsets = { forward * 2f, forward + right * 2f, forward - right * 2f, -forward * 2f };
    foreach (var offset in offsets) {
      RaycastHit floor;
      if (!GroundBelow(origin + offset + Vector3.up * 2f, out floor) || floor.distance > 4f) continue;
      body = floor.point + Vector3.up * FeetClearance;
      if (!Physics.CheckCapsule(body + Vector3.down * 0.45f, body + Vector3.up * 1.9f, 0.45f, solidMask,
        QueryTriggerInteraction.Ignore)) return true;
    }
    body = Vector3.zero; return false;
  }
  /// <summary>
  /// Walkable ground means a hit within 8 m whose normal has an upward part of at least 0.7, about
  /// 45.6 degrees of slope or less.
  /// </summary>
  private bool GroundBelow(Vector3 position, out RaycastHit hit) {
    return Physics.Raycast(position, Vector3.down, out hit, 8f, solidMask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.7f;
  }
  /// <summary>
  /// Water dismounts try a swimming spot first, then land. The detach offset is set in seat space
  /// so AttachStop places the rider at the chosen spot, and the mount is kept if the rider is still
  /// attached afterwards.
  /// </summary>
  private void Dismount() {
    Player mounted = rider;
    UnityEngine.Vector3 destination;
    bool found = swimming ? TryFindWaterDismount(mounted, out destination) || TryFindDismountPoint(mounted, out destination)
      : TryFindDismountPoint(mounted, out destination);
    if (!found) { mounted.Message(MessageHud.MessageType.Center, "There is no room to dismount here."); Logger.LogDebug("WelviVik found no clear dismount site."); return; }
    Rigidbody body = riderBody;
    DetachOffset.SetValue(mounted, seat.InverseTransformPoint(destination));
    mounted.AttachStop();
    if (mounted.IsAttached()) return;
    // The rider's Rigidbody is moved and its motion cleared so it does not carry mount velocity
    // into the dismount.
    if (body != null) { body.position = destination; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.WakeUp(); }
    mounted.SetMouseLook(Vector2.zero);
    ClearMount();
  }
  /// <summary>
  /// Tries eight points 1.85 m out in 45 degree steps starting behind the mount, then the mount's
  /// own spot. The floor must be between 0.65 m above and 1.8 m below the mount's feet.
  /// </summary>
  private bool TryFindDismountPoint(Player player, out Vector3 destination) {
    Transform root = raven.Root;
    CapsuleCollider collider = player.GetComponent<CapsuleCollider>();
    float radius = collider != null ? collider.radius * Mathf.Max(collider.transform.lossyScale.x, collider.transform.lossyScale.z) : 0.4f;
    float center = collider != null ? collider.transform.TransformPoint(collider.center).y - player.transform.position.y : 0.9f;
    float half = collider != null ? Mathf.Max(0f, collider.height * collider.transform.lossyScale.y * 0.5f - radius) : 0.5f;
    float sourceFeet = root.position.y - FeetClearance;
    for (int i = 0; i < 9; i++) {
      Vector3 offset = i == 8 ? Vector3.zero : Quaternion.AngleAxis(i * 45f, Vector3.up) * -root.forward * 1.85f;
      Vector3 top = root.position + offset + Vector3.up * 1.1f;
      RaycastHit floor;
      if (!GroundBelow(top, out floor) || floor.point.y > sourceFeet + 0.65f || floor.point.y < sourceFeet - 1.8f) continue;
      // Raises the rider so the bottom of their capsule sits 0.075 m above the floor.
      float raise = Mathf.Max(0.075f, half + radius - center + 0.075f);
      Vector3 candidate = floor.point + Vector3.up * raise;
      Vector3 body = candidate + Vector3.up * center;
      if (!Physics.CheckCapsule(body - Vector3.up * half, body + Vector3.up * half, radius + 0.025f,
          solidMask, QueryTriggerInteraction.Ignore)) { destination = candidate; return true; }
    }
    destination = Vector3.zero; return false;
  }
  /// <summary>
  /// Saves vitals before dropping them, detaches the rider only while the game scene is alive,
  /// restores interpolation, destroys the model, and resets every flight, swim and gryphon field.
  /// </summary>
  private void ClearMount() {
    if (vitals != null) vitals.Save(); vitals = null;
    if (ZNetScene.instance != null && Game.instance != null && rider != null && rider.GetAttachPoint() == seat) rider.AttachStop();
    if (riderBody != null) riderBody.interpolation = originalInterpolation;
    riderBody = null;
    if (combat != null) combat.CancelCharge(true); combat = null;
    if (raven != null) raven.Destroy();
    riderPose = null;
    rider = null; raven = null; seat = null; arriving = false; arrivalStaff = null; airborne = false; swimming = false;
    arrivalSwimming = false;
    landing = false; velocity = Vector3.zero; diveMomentum = 0f; gryphonGroundVelocity = Vector3.zero;
    gryphonChargingJump = false; gryphonJumpCharge = 0f; EndGryphonAirMode();
  }
  /// <summary>
  /// Shuts down the staff patches, clears any mount, removes only this plugin's Harmony patches,
  /// then drops the static instance.
  /// </summary>
  private void OnDestroy() { HollowthornStaff.Shutdown(); ClearMount(); if (harmony != null) harmony.UnpatchSelf(); instance = null; }
  /// <summary>
  /// Prefix on GameCamera.UpdateCamera: snaps the seated rider to the seat just before the camera
  /// reads their position, so the view follows the mount without a frame of lag.
  /// </summary>
  private static void SyncRiderBeforeCamera() {
    if (instance == null || instance.rider == null || instance.seat == null || instance.rider.GetAttachPoint() != instance.seat) return;
    if (instance.riderPose != null) instance.riderPose.FitSeat();
    instance.rider.transform.SetPositionAndRotation(instance.seat.position, instance.seat.rotation);
    instance.rider.SetMouseLook(Vector2.zero);
  }
  /// <summary>
  /// Postfix on GameCamera.GetCameraPosition (position __1, rotation __2). Near minimum zoom it
  /// moves the camera to the mount's eyes, hiding the mount once the blend reaches 0.84. At far
  /// zoom on the serpent it pushes the camera farther back.
  /// </summary>
  private static void ApplyMountCamera(GameCamera __instance, ref Vector3 __1, ref Quaternion __2) {
    var self = instance;
    if (self == null || self.raven == null || self.rider == null || self.seat == null) return;
    if (self.rider != Player.m_localPlayer || self.rider.GetAttachPoint() != self.seat || (bool)CameraFreeFly.GetValue(__instance)) {
      self.raven.HideForFirstPerson(false);
      return;
    }
    float minimum = (float)CameraMinDistance.GetValue(__instance), maximum = (float)CameraMaxDistance.GetValue(__instance);
    float distance = (float)CameraDistance.GetValue(__instance);
    // A zoom range under 0.25 is treated as locked, so no adjustment is made.
    if (maximum - minimum < 0.25f) {
      self.raven.HideForFirstPerson(false);
      return;
    }
    float mountedZoom = Mathf.InverseLerp(minimum, maximum, distance);

    float firstPerson = 0f;
    if (self.mountFirstPerson.Value && !self.externalFirstPerson) {
      // Eye view is full at minimum zoom + 0.12 and gone by + 2.2. Combat can force the blend
      // higher through CameraBlend.
      firstPerson = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(minimum + 0.12f, minimum + 2.2f, distance));
      firstPerson = Mathf.Max(firstPerson, self.combat.CameraBlend);
    }
    self.raven.HideForFirstPerson(firstPerson >= 0.84f);
    if (firstPerson > 0f) {
      Vector3 eye = self.raven.Eyes;
      RaycastHit guard;
      // The eye point is pulled back in front of any geometry between seat and eyes, keeping the
      // camera out of walls.
      if (Physics.Linecast(self.seat.position, eye, out guard, self.solidMask, QueryTriggerInteraction.Ignore))
        eye = guard.point + guard.normal * 0.18f;
      __1 = Vector3.Lerp(__1, eye, firstPerson);
      return;
    }
    if (!self.raven.IsCliffGlider || mountedZoom <= 0.45f) return;
    // Cinderwing is long, but its shared far camera should not clip inside that body.
    float extra = Mathf.Clamp(self.serpentExtraZoom.Value, 0f, 16f) *
      Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, mountedZoom));
    Vector3 back = __2 * Vector3.back;
    // Nothing is added if the camera already overlaps geometry, and a sphere cast limits the push
    // to stop 0.06 m short of obstacles.
    if (extra <= 0f || Physics.CheckSphere(__1, 0.24f, self.solidMask, QueryTriggerInteraction.Ignore)) return;
    if (Physics.SphereCast(__1, 0.24f, back, out RaycastHit occlusion, extra, self.solidMask, QueryTriggerInteraction.Ignore))
      extra = Mathf.Max(0f, occlusion.distance - 0.06f);
    __1 += back * extra;
  }
  [HarmonyReversePatch, HarmonyPatch(typeof(Player), "TakeInput")]
  private static bool CanTakeInput(Player player) { throw new InvalidOperationException("Harmony reverse patch was not installed."); }
  [HarmonyPrefix, HarmonyPatch(typeof(Player), "SetControls")]
  private static bool SetControlsPrefix(Player __instance) {
    return instance == null || instance.rider != __instance || __instance.GetAttachPoint() != instance.seat;
  }
}
