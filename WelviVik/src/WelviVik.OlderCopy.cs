/*
 * Runs a locally spawned flying mount for the local player. A staff cast or a test key starts a
 * timed arrival, and when it ends the rider is attached to the mount's seat. From then on, each
 * frame Update turns keyboard input and the look direction into ground movement or flight. Flight
 * state (velocity, heading, airborne, landing, takeoff time, dive momentum) lives in instance
 * fields that only Update, Mount and ClearMount change, and every path that ends a mount goes
 * through ClearMount, which detaches the rider and resets that state. Harmony patches installed in
 * Awake read the same static instance: one skips the game's control update while seated, one snaps
 * the rider to the seat before the camera updates, and one reshapes the camera position. Awake
 * must run before Start and Update, because the configuration entries, the collision mask and the
 * reverse-patched input check are all set there.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

[BepInPlugin(Id, "WelviVik Flight Prototype", "0.6.21")]
public sealed partial class WelviVik : BaseUnityPlugin
{
    private const string Id = "blue.valheim.welvivik";
    /// <summary>
    /// Height kept between the mount root and the ground below it; ground snapping, summon sites
    /// and the floor used for dismount all add or subtract this same value.
    /// </summary>
    private const float FeetClearance = 1.25f;
    /// <summary>
    /// Arrival time in seconds at which the impact effect plays and the model appears; it sits
    /// below ArrivalDuration so the growth phase between the two has a length.
    /// </summary>
    private const float ArrivalImpact = 0.27f;
    /// <summary>
    /// Arrival time in seconds at which growth ends and the rider is attached.
    /// </summary>
    private const float ArrivalDuration = 0.92f;

    /// <summary>
    /// Live plugin read by the static Harmony callbacks; set in Awake and cleared in OnDestroy.
    /// </summary>
    private static WelviVik instance;
    private Harmony harmony;
    /// <summary>
    /// Local player bound to the mount; Mount sets rider, raven, combat and seat together and
    /// ClearMount nulls them together, so they exist as a group.
    /// </summary>
    private Player rider;
    private RavenModel raven;
    private RavenCombat combat;
    private ValkyrieMotion valkyrieMotion;
    private Shader plumageShader;
    /// <summary>
    /// Set after the first load attempt, so ValkyrieMotion.Load runs at most once per plugin
    /// lifetime, whatever it returned.
    /// </summary>
    private bool motionChecked;
    private Transform seat;
    private Rigidbody riderBody;
    /// <summary>
    /// Interpolation mode the rider's rigidbody had before mounting, restored by ClearMount.
    /// </summary>
    private RigidbodyInterpolation originalInterpolation;
    /// <summary>
    /// World-space flight velocity in metres per second; zeroed on takeoff, on touchdown and by
    /// ClearMount.
    /// </summary>
    private Vector3 velocity;
    private bool airborne;
    private bool landing;
    /// <summary>
    /// Mount yaw in degrees, eased toward the look heading in Update and used as the frame for
    /// per-axis velocity easing.
    /// </summary>
    private float heading;
    /// <summary>
    /// Seconds since the last takeoff; below 0.86 a scripted jump overrides input, and the landing
    /// toggle and dive leverage wait for it.
    /// </summary>
    private float takeoffTime;
    /// <summary>
    /// Stored dive energy in 0..1; it rises only from real downward motion while diving, raises the
    /// climb and forward speed limits and slows turning.
    /// </summary>
    private float diveMomentum;
    private bool arriving;
    private bool enableTestSummons;
    /// <summary>
    /// Staff prefab name of the pending summon, or null for a test-key summon, which skips the
    /// staff check during arrival.
    /// </summary>
    private string arrivalStaff;
    private float arrivalTime;
    private Vector3 arrivalPosition;
    /// <summary>
    /// Where the player stood at the cast; moving more than 4 metres from it cancels the arrival.
    /// </summary>
    private Vector3 summonerPosition;
    /// <summary>
    /// Layers treated as solid by every ray, sweep and overlap test in this class.
    /// </summary>
    private int solidMask;
    private ConfigEntry<float> speed;
    private ConfigEntry<float> climb;
    private ConfigEntry<float> descent;
    private ConfigEntry<float> turn;
    private ConfigEntry<float> serpentExtraZoom;
    private ConfigEntry<bool> mountFirstPerson;
    /// <summary>
    /// True when another loaded plugin's GUID or name contains FirstPerson, which turns off this
    /// plugin's mounted eye view.
    /// </summary>
    private bool externalFirstPerson;

    private void Awake()
    {
        string[] args = Environment.GetCommandLineArgs();
        // Either command-line switch enables the F8/F9 test shortcuts; only the local-saves switch
        // also redirects save data.
        bool localSaves = Array.IndexOf(args, "-welvivik-local-saves") >= 0;
        enableTestSummons = localSaves || Array.IndexOf(args, "-welvivikverify") >= 0;
        if (localSaves)
        {
            // Local saves keep verification worlds away from the player's profile.
            string directory = Path.Combine(Path.GetDirectoryName(Paths.BepInExRootPath), "isolated-saves");
            Directory.CreateDirectory(directory);
            Utils.SetSaveDataPath(directory);
            Logger.LogInfo("Using WelviVik profile-local saves at " + directory);
        }
        // Every value is clamped where Update reads it, so an out-of-range entry cannot leave
        // fixed bounds; CruiseSpeed, for example, is held to 2..25 m/s.
        speed = Config.Bind("Flight", "CruiseSpeed", 12f, "Maximum forward speed in metres per second.");
        climb = Config.Bind("Flight", "ClimbSpeed", 4f, "Ascent in metres per second.");
        descent = Config.Bind("Flight", "DescentSpeed", 3f, "Manual descent in metres per second.");
        turn = Config.Bind("Flight", "TurnRate", 85f, "Maximum yaw in degrees per second.");
        serpentExtraZoom = Config.Bind("Camera", "SerpentExtraZoom", 6f,
                                       "Extra camera distance at maximum mounted zoom for the serpent.");
        mountFirstPerson = Config.Bind("Camera", "MountFirstPerson", true,
                                       "Use mount eye view at minimum zoom when there is no first-person mod.");
        solidMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");
        // The instance is set before patching because the prefixes and the postfix read it as soon
        // as the game calls the patched methods.
        instance = this;

        // Keep every Harmony entry point in one bounded lifecycle.
        harmony = new Harmony(Id);
        GliderFireballIgnition.Patch(harmony);
        // Binds CanTakeInput to the unpatched Player.TakeInput body, so the input check here does
        // not pass through other patches on that method.
        harmony.CreateReversePatcher(
            AccessTools.Method(typeof(Player), "TakeInput"),
            new HarmonyMethod(typeof(WelviVik), nameof(CanTakeInput)))
            .Patch(HarmonyReversePatchType.Original);
        // Lets SetControlsPrefix skip the game's control update while the rider sits on this
        // mount.
        harmony.Patch(
            AccessTools.Method(typeof(Player), "SetControls"),
            prefix: new HarmonyMethod(typeof(WelviVik), nameof(SetControlsPrefix)));
        harmony.Patch(
            AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
            prefix: new HarmonyMethod(typeof(WelviVik), nameof(SyncRiderBeforeCamera)));
        var ffpCameraGuard = new HarmonyMethod(typeof(WelviVik), nameof(ApplyMountCamera));
        // First priority runs this postfix before other postfixes on GetCameraPosition, so they
        // receive the already adjusted position.
        ffpCameraGuard.priority = Priority.First;
        harmony.Patch(
            AccessTools.Method(typeof(GameCamera), "GetCameraPosition"),
            postfix: ffpCameraGuard);
        Logger.LogInfo(enableTestSummons
            ? "Mounts loaded with F8/F9 flight-test shortcuts."
            : "Mounts loaded. Summon with a fully upgraded staff.");
    }

    private void Start()
    {
        // Check all plugins once after BepInEx has had a chance to load them.
        foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
        {
            // The first plugin whose GUID or name matches stops the search.
            if (NamesFirstPerson(plugin.Metadata.GUID) || NamesFirstPerson(plugin.Metadata.Name))
            {
                externalFirstPerson = true;
                Logger.LogInfo("Deferring mounted first person to " + plugin.Metadata.Name + ".");
                break;
            }
        }
    }

    private static bool NamesFirstPerson(string value)
    {
        // Spaces, hyphens and underscores are removed before a case-insensitive search, so "First
        // Person", "first-person" and "first_person" all match.
        return value.Replace(" ", "").Replace("-", "").Replace("_", "")
                    .IndexOf("FirstPerson", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // During arrival only the arrival advances; no input or flight runs until the rider is
        // attached.
        if (arriving)
        {
            AdvanceArrival(player);
            return;
        }
        // Ends the mount when the local player has changed or become null, has died, is
        // teleporting, or is no longer on this seat.
        if (raven != null && (rider != player || player.IsDead() || player.IsTeleporting() ||
                              player.GetAttachPoint() != seat))
        {
            ClearMount();
        }

        // When the game refuses input or there is no keyboard, any charge is cancelled and the
        // mount is posed idle, so nothing stays mid-attack while it cannot be steered.
        if (player == null || !CanTakeInput(player) || Keyboard.current == null)
        {
            if (raven != null)
            {
                combat.CancelCharge(true);
                raven.SetMouthCharge(0f);
                raven.Pose(airborne, 0f, Vector3.zero, false, 1f);
            }
            return;
        }
        Keyboard keyboard = Keyboard.current;
        if (raven == null)
        {
            // F8 summons the raven and F9 the cliff glider without a staff; Mount still enforces
            // the solo-world and clear-ground rules.
            if (enableTestSummons && (keyboard.f8Key.wasPressedThisFrame || keyboard.f9Key.wasPressedThisFrame))
            {
                Mount(player, keyboard.f9Key.wasPressedThisFrame);
            }
            return;
        }
        // F8 dismounts on the ground but only requests a landing in the air, so leaving the mount
        // from flight takes a second press after touchdown.
        if (keyboard.f8Key.wasPressedThisFrame)
        {
            if (!airborne)
            {
                Dismount();
            }
            else
            {
                landing = true;
            }
            return;
        }
        // Space takes off from the ground; in the air it toggles landing, but presses during the
        // first 0.86 s of the scripted jump are ignored.
        if (keyboard.spaceKey.wasPressedThisFrame)
        {
            if (!airborne)
            {
                airborne = true;
                landing = false;
                takeoffTime = 0f;
                velocity = Vector3.zero;
            }
            else if (takeoffTime >= 0.86f)
            {
                landing = !landing;
            }
        }

        // A long frame advances flight by at most 0.08 s.
        float dt = Mathf.Min(Time.deltaTime, 0.08f);
        // Let Valheim's ordinary orbit camera choose the mounted view. Flight uses only the
        // look direction, preserving normal free-look while leaving the saddle camera native.
        float strafe = (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f);
        // Reverse is weaker than forward: S gives a throttle of -0.42.
        float throttle = keyboard.wKey.isPressed ? 1f : (keyboard.sKey.isPressed ? -0.42f : 0f);
        bool boost = (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) && throttle > 0f;
        // Mouse look is zeroed before the look direction is read; that direction is the only
        // steering input taken from the camera.
        player.SetMouseLook(Vector2.zero);
        Vector3 look = player.GetLookDir();
        Vector3 lookHorizontal = Vector3.ProjectOnPlane(look, Vector3.up);
        // Looking almost straight up or down leaves a tiny horizontal vector with an unstable
        // angle, so the current heading is kept instead.
        float lookHeading = lookHorizontal.sqrMagnitude > 0.003f
            ? Mathf.Atan2(lookHorizontal.x, lookHorizontal.z) * Mathf.Rad2Deg : heading;
        float headingError = Mathf.DeltaAngle(heading, lookHeading);
        // Heading error maps linearly to bank up to 38 degrees: 19 degrees gives 0.5, and with D
        // also held the bank becomes 0.72 + 0.28 × 0.5 = 0.86.
        float bankSource = Mathf.Clamp(headingError / 38f, -1f, 1f);
        float bank = strafe == 0f ? bankSource : Mathf.Clamp(strafe * 0.72f + bankSource * 0.28f, -1f, 1f);
        // TurnRate is held to 20..150 deg/s and reduced by dive momentum; the default 85 at full
        // momentum gives 85 × 0.52 = 44.2 deg/s.
        float turnRate = Mathf.Clamp(turn.Value, 20f, 150f) * Mathf.Lerp(1f, 0.52f, diveMomentum);
        // Preparing to move and taking wings need the same heading behaviour.
        // Waiting on the ground remains stationary.
        if (airborne || Mathf.Abs(throttle) > 0f || Mathf.Abs(strafe) > 0f)
            heading = Mathf.MoveTowardsAngle(heading, lookHeading, turnRate * dt);
        Quaternion headingRotation = Quaternion.Euler(0f, heading, 0f);

        // On the ground the mount moves at 3 m/s, or 5.4 m/s boosted, with sideways input at 65%
        // and no flight physics; combat still steps with the grounded flag.
        if (!airborne)
        {
            Vector3 groundInput = Vector3.ClampMagnitude(new Vector3(strafe * 0.65f, 0f, throttle), 1f);
            MoveOnGround(headingRotation, headingRotation * groundInput * (boost ? 5.4f : 3f), dt);
            combat.Step(raven, rider, look, Mathf.Min(Time.unscaledDeltaTime, 0.25f), false);
            return;
        }

        takeoffTime += dt;
        bool ground = GroundBelow(raven.Root.position, out RaycastHit terrainHit);
        // Clearance above walkable ground, never negative; with no walkable ground within 8 m it
        // is infinity, which leaves dive leverage unreduced and makes a landing descend at its
        // full 2.65 m/s.
        float radarHeight = ground ? Mathf.Max(0f, raven.Root.position.y - terrainHit.point.y - FeetClearance)
                                   : float.PositiveInfinity;
        bool ascend = keyboard.xKey.isPressed;
        bool requestedDescend = keyboard.cKey.isPressed || keyboard.leftCtrlKey.isPressed;
        // Climbing or boosting during a landing cancels it.
        if (landing && (ascend || boost))
        {
            landing = false;
        }
        float downwardLook = Mathf.Max(0f, -look.y);
        // Leverage needs forward throttle, no manual climb or descent, no landing and a finished
        // takeoff; it ramps smoothly from 0 at a downward look of 0.14 to 1 at 0.82.
        float diveLeverage = throttle > 0f && !ascend && !requestedDescend && !landing && takeoffTime >= 0.86f
            ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.14f, 0.82f, downwardLook))
            : 0f;
        // Without boost a full dive reaches only 0.62 leverage.
        if (!boost) diveLeverage *= 0.62f;
        // Leverage fades out between 6 m and 2 m of clearance, so a dive levels off near the
        // ground; at 4 m it is halved.
        float lowRecovery = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 6f, radarHeight));
        diveLeverage *= lowRecovery;
        bool rapidAscent = ascend || (throttle > 0f && look.y > 0.14f);
        // Momentum bleeds at 1.05/s when landing or off throttle, 0.38/s while climbing hard and
        // 0.16/s otherwise, and not at all at full leverage, because the rate is scaled by 1 -
        // leverage.
        float momentumDecay = landing || throttle <= 0f ? 1.05f : rapidAscent ? 0.38f : 0.16f;
        diveMomentum = Mathf.MoveTowards(diveMomentum, 0f, momentumDecay * (1f - diveLeverage) * dt);
        // Momentum adds up to 11 m/s of climb; the default ClimbSpeed of 4 with momentum 0.5 gives
        // 9.5 m/s.
        float supportedClimb = Mathf.Clamp(climb.Value, 1f, 10f) + diveMomentum * 11f;
        float supportedDescent = Mathf.Clamp(descent.Value, 1f, 8f);
        float cruise = Mathf.Clamp(speed.Value, 2f, 25f);
        // The default cruise of 12 gives 18.6 m/s when boosted, and full momentum adds another
        // 15.6 m/s.
        float forwardSpeedLimit = cruise * (boost ? 1.55f : 1f) + diveMomentum * cruise * 1.3f;
        float cameraPitch = Mathf.Clamp(look.y, -1f, 1f);
        // Look y acts as the sine of the pitch; near vertical it snaps to ±1, making cos exactly
        // 0, so the flight direction points straight up or down.
        if (Mathf.Abs(cameraPitch) > 0.99939f) cameraPitch = Mathf.Sign(cameraPitch); // 2 degrees
        float cos = Mathf.Sqrt(Mathf.Max(0f, 1f - cameraPitch * cameraPitch));
        Vector3 forwardDirection = headingRotation * Vector3.forward;
        // Unit vector along the heading, tilted to the camera pitch, so W flies where the camera
        // looks while yaw still follows heading.
        Vector3 cameraFlightDirection = forwardDirection * cos + Vector3.up * cameraPitch;
        Vector3 strafeDirection = Vector3.ClampMagnitude(new Vector3(strafe * 0.68f, 0f, throttle), 1f);
        // With no throttle, full A or D asks 0.68 × 12 = 8.16 m/s sideways at the default cruise;
        // with W also held the pair is clamped to length 1, which shrinks both parts.
        Vector3 intent = headingRotation * Vector3.right * (strafeDirection.x * cruise);
        if (throttle > 0f)
        {
            float lateralSpeed = cameraPitch >= 0f
                ? Mathf.Max(cruise * 0.87f, supportedClimb) : Mathf.Max(cruise * 0.72f, supportedDescent);
            // Speed blends from the level forward limit to the climb or descent limit as pitch
            // grows; looking straight up at the defaults gives max(12 × 0.87, 4) = 10.44 m/s.
            float lateralForward = Mathf.Lerp(forwardSpeedLimit, lateralSpeed, Mathf.Abs(cameraPitch));
            if (diveLeverage > 0f)
            {
                // In a dive the forward speed is pulled toward a larger target: the default cruise
                // with boost and full momentum gives 12 × (1.55 + 2.05) = 43.2 m/s.
                float diveForward = cruise * ((boost ? 1.55f : 1.12f) + 2.05f * diveMomentum);
                lateralForward = Mathf.Lerp(lateralForward, diveForward, diveLeverage);
            }
            intent += cameraFlightDirection * lateralForward * strafeDirection.z;
        }
        else
        {
            // Without forward throttle, S moves backward along the level heading at 0.42 of
            // cruise, and pitch is ignored.
            intent += forwardDirection * (strafeDirection.z * cruise);
        }
        // Manual climb or descent replaces the vertical intent rather than adding to it.
        if (ascend) intent.y = supportedClimb;
        else if (requestedDescend) intent.y = -supportedDescent;
        // Holds the vertical intent before landing overrides it; touchdown later needs a landing
        // or a negative lift, so flying level into rising ground does not land.
        float lift = intent.y;
        // For the first 0.86 s, upward intent ramps to 3.9 m/s between 0.21 s and 0.52 s, while
        // player input counts for at most 30% of its strength.
        if (takeoffTime < 0.86f)
        {
            float jump = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.21f, 0.52f, takeoffTime));
            intent = Vector3.up * (3.9f * jump) + intent * (jump * 0.3f);
            lift = intent.y;
        }
        // A landing drops straight down at 2.65 m/s, slowing to 0.72 m/s as clearance falls from
        // 3.3 m to 0.12 m; horizontal intent is discarded.
        float landingFactor = landing ? 1f - Mathf.InverseLerp(0.12f, 3.3f, radarHeight) : 0f;
        if (landing) intent = Vector3.down * Mathf.Lerp(2.65f, 0.72f, landingFactor);
        float diveAssist = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(diveLeverage + diveMomentum * 4f));
        if (landing)
        {
            // A landing eases every axis together at 13 m/s².
            velocity = Vector3.MoveTowards(velocity, intent, 13f * dt);
        }
        else
        {
            // Otherwise velocity is eased per axis in the heading frame: sideways at 22 m/s²,
            // vertically at 16 with manual climb or descent and 9 without, and forward at 10 m/s².
            Vector3 localVelocity = Quaternion.Inverse(headingRotation) * velocity;
            Vector3 localTarget = Quaternion.Inverse(headingRotation) * intent;
            localVelocity.x = Mathf.MoveTowards(localVelocity.x, localTarget.x, 22f * dt);
            localVelocity.y = Mathf.MoveTowards(localVelocity.y, localTarget.y, 
                                                (ascend || requestedDescend ? 16f : 9f) * dt);
            localVelocity.z = Mathf.MoveTowards(localVelocity.z, localTarget.z, 10f * dt);
            Vector3 recognizedVelocity = headingRotation * localVelocity;

            // While diving or carrying momentum, a second velocity that turns and accelerates
            // toward the intent is built, and diveAssist blends it into the eased one.
            if (throttle > 0f && diveAssist > 0f && intent.sqrMagnitude > 0.0001f &&
                velocity.sqrMagnitude > 0.0001f)
            {
                float diveAccel = Mathf.Lerp(8f, 22f, diveLeverage);
                Vector3 diveVelocity;
                // When a dive's intent points against the current motion, velocity moves straight
                // toward it rather than rotating through a half turn.
                if (Vector3.Dot(velocity, intent) < 0f && diveLeverage > 0f && !rapidAscent)
                {
                    diveVelocity = Vector3.MoveTowards(velocity, intent, diveAccel * dt);
                }
                else
                {
                    float turnRadiansPerSecond = 1.7802358f;
                    // Pulling up while falling within 6 m of ground raises the turn rate from the
                    // gap between total and horizontal speed over the remaining height, within
                    // 1.78..6.81 rad/s; speed 10 with horizontal 6 at 3 m gives 4 / 2.15 ≈ 1.86.
                    if (rapidAscent && velocity.y < 0f && radarHeight < 6f)
                    {
                        float speed = velocity.magnitude;
                        float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
                        float feasible = (speed - horizontalSpeed) / Mathf.Max(0.45f, radarHeight - 0.85f);
                        turnRadiansPerSecond = Mathf.Clamp(feasible, 1.7802358f, 6.806784f);
                    }
                    // A zero magnitude delta makes RotateTowards change direction only; speed is
                    // eased on the next line.
                    Vector3 diveDirection = Vector3.RotateTowards(
                        velocity.normalized, intent.normalized,
                        turnRadiansPerSecond * dt, 0f);
                    float diveSpeed = Mathf.MoveTowards(velocity.magnitude, intent.magnitude, diveAccel * dt);
                    diveVelocity = diveDirection * diveSpeed;
                }
                recognizedVelocity = Vector3.Lerp(recognizedVelocity, diveVelocity, diveAssist);
            }
            velocity = recognizedVelocity;
        }

        // Sweep the WelviVik's own bounding capsule against Valheim's published
        // collision layers.
        Transform transform = raven.Root;
        Vector3 position = transform.position;
        Vector3 requested = velocity * dt;
        Vector3 capsuleBottom = position + Vector3.down * 0.45f;
        Vector3 capsuleTop = position + Vector3.up * 1.9f;
        // The capsule spans from 0.45 m below to 1.9 m above the root; the extra 0.025 m of cast
        // distance leaves a skin, so the mount stops just short of contact.
        bool blocked = requested.sqrMagnitude > 0f && Physics.CapsuleCast(
            capsuleBottom, capsuleTop, 0.45f, requested.normalized, out RaycastHit blocker,
            requested.magnitude + 0.025f, solidMask, QueryTriggerInteraction.Ignore);
        if (blocked)
        {
            requested = requested.normalized * Mathf.Clamp(blocker.distance - 0.025f, 0f, requested.magnitude);
            // After a hit, velocity loses its component into the surface, so the next frame slides
            // along it.
            velocity = Vector3.ProjectOnPlane(velocity, blocker.normal);
        }
        if (diveLeverage > 0f && requested.y < 0f)
        {
            // Convert actually achievable downward motion back into finite momentum.
            // An obstruction or short fall therefore leaves little dive to carry.
            diveMomentum = Mathf.Clamp01(diveMomentum - requested.y * diveLeverage / 12f);
        }
        position += requested;
        // Ground under the new position pushes it back up to FeetClearance; this only lands when
        // landing or descending, otherwise the mount rides over rising terrain.
        if (GroundBelow(position, out RaycastHit hit) && position.y < hit.point.y + FeetClearance)
        {
            position.y = hit.point.y + FeetClearance;
            if (landing || lift < 0f)
            {
                airborne = false;
                landing = false;
                velocity = Vector3.zero;
                raven.TouchDown();
                rider.Message(MessageHud.MessageType.Center, "Landed. F8 dismounts.");
                Logger.LogInfo(raven.IsCliffGlider ? "Cliff Glider touchdown." : "WelviVik touchdown.");
            }
        }
        else if (landing && blocked && intent.y < 0f && requested.y >= -0.001f && velocity.y > -0.1f)
        {
            landing = false;
            rider.Message(MessageHud.MessageType.Center, "Landing blocked. Move to clear ground.");
        }
        // The root only yaws; bank, velocity and the landing and dive values are handed to Pose.
        transform.SetPositionAndRotation(position, headingRotation);
        raven.Pose(airborne, bank, velocity, landing, takeoffTime, landingFactor, diveLeverage,
                   throttle > 0f && takeoffTime >= 0.86f);
        // Combat runs on unscaled time capped at 0.25 s, separate from the flight step.
        combat.Step(raven, rider, look, Mathf.Min(Time.unscaledDeltaTime, 0.25f), airborne);
    }

    /// <summary>
    /// Takes one grounded step: the target is probed for walkable ground from 0.7 m above, and the
    /// move happens only if the height changes by under 0.35 m and a capsule sweep from the current
    /// position is clear. The rotation is applied either way, and Pose gets the motion, or zero
    /// when the step was refused, so a blocked mount is posed as standing.
    /// </summary>
    private void MoveOnGround(Quaternion rotation, Vector3 motion, float dt)
    {
        Transform transform = raven.Root;
        Vector3 requested = motion * dt;
        Vector3 motionDirection = Vector3.zero;
        if (requested.sqrMagnitude > 0f)
        {
            Vector3 candidate = transform.position + requested;
            if (GroundBelow(candidate + Vector3.up * 0.7f, out RaycastHit hit))
            {
                candidate.y = hit.point.y + FeetClearance;
                Vector3 delta = candidate - transform.position;
                if (Mathf.Abs(delta.y) < 0.35f && !Physics.CapsuleCast(
                        transform.position + Vector3.down * 0.42f,
                        transform.position + Vector3.up * 1.9f, 0.4f,
                        delta.normalized, delta.magnitude, solidMask,
                        QueryTriggerInteraction.Ignore))
                {
                    transform.position = candidate;
                    motionDirection = motion;
                }
            }
        }
        transform.rotation = rotation;
        raven.Pose(false, 0f, motionDirection);
    }

    /// <summary>
    /// Returns true when a staff summon for this player is under way; after a call to Mount it
    /// reports whether an arrival actually started, since Mount can refuse for a multiplayer
    /// session or a lack of clear ground.
    /// </summary>
    public bool TrySummonStaffMount(Player player, string staffPrefab)
    {
        // A repeated request for the same casting during arrival is accepted.
        if (arriving && rider == player && arrivalStaff == staffPrefab)
        {
            return true;
        }

        // Player.Update also runs on remote clients. Only the local owner may create
        // this local, unnetworked mount, and it must already be on foot.
        if (player == null || player != Player.m_localPlayer || raven != null ||
            !player.IsOnGround() || !CanTakeInput(player))
        {
            return false;
        }

        // Only a fully upgraded staff may summon.
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null || weapon.m_dropPrefab == null ||
            weapon.m_dropPrefab.name != staffPrefab || weapon.m_quality < weapon.m_shared.m_maxQuality)
        {
            return false;
        }

        // Only these two prefab names summon: the first gives the raven and the second the cliff
        // glider.
        switch (staffPrefab)
        {
            case "Blue_StaffRunic":
                Mount(player, false, staffPrefab);
                break;
            case "Blue_StaffDarkRing":
                Mount(player, true, staffPrefab);
                break;
            default:
                return false;
        }
        return arriving && rider == player;
    }

    /// <summary>
    /// Starts an arrival: the model and combat state are created, the model is placed 0.5 m low and
    /// hidden, and the rider is only attached when AdvanceArrival finishes.
    /// </summary>
    private void Mount(Player player, bool cliffGlider, string staffPrefab = null)
    {
        // Requires a hosting instance that is not open and has no peers, because the mount exists
        // only locally.
        if (player.IsAttached() || player.IsDebugFlying() || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZNet.IsOpenServer() || ZNet.instance.GetPeers().Count != 0)
        {
            player.Message(MessageHud.MessageType.Center,
                           "Summon your mount on foot in a private solo world.");
            return;
        }
        if (!FindMountSite(player, out Vector3 body))
        {
            player.Message(MessageHud.MessageType.Center, "Your mount needs clear ground nearby.");
            return;
        }
        // The mount starts facing the player's current yaw.
        heading = player.transform.eulerAngles.y;
        if (!motionChecked)
        {
            valkyrieMotion = ValkyrieMotion.Load(player, out plumageShader, out string report);
            Logger.LogInfo(report);
            motionChecked = true;
        }
        raven = new RavenModel(valkyrieMotion, plumageShader, solidMask, cliffGlider);
        combat = new RavenCombat(solidMask);
        arrivalPosition = body;
        arrivalStaff = staffPrefab;
        summonerPosition = player.transform.position;
        raven.Root.SetPositionAndRotation(body - Vector3.up * 0.5f, Quaternion.Euler(0f, heading, 0f));
        raven.Pose(false, 0f, Vector3.zero);
        seat = raven.Seat;
        rider = player;
        arriving = true;
        arrivalTime = 0f;
        raven.Root.gameObject.SetActive(false);
        MountArrivalEffects.Telegraph(body - Vector3.up * 1.13f, cliffGlider);
    }

    /// <summary>
    /// Steps the arrival each frame; death, teleporting, another attachment, moving over 4 m away
    /// or changing from the casting staff cancels it through ClearMount.
    /// </summary>
    private void AdvanceArrival(Player player)
    {
        if (player == null || player != rider || player.IsDead() || player.IsTeleporting() ||
            player.IsAttached() || Vector3.Distance(summonerPosition, player.transform.position) > 4f)
        {
            ClearMount();
            return;
        }
        if (arrivalStaff != null)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_dropPrefab == null ||
                weapon.m_dropPrefab.name != arrivalStaff || weapon.m_quality < weapon.m_shared.m_maxQuality)
            {
                ClearMount();
                return;
            }
        }

        float previous = arrivalTime;
        // Each frame adds at most 0.1 s to the arrival.
        arrivalTime += Mathf.Min(Time.deltaTime, 0.1f);
        if (arrivalTime < ArrivalImpact) return;

        Vector3 effectCenter = arrivalPosition - Vector3.up * 1.05f;
        // The crossing of ArrivalImpact is found by comparing it with the previous time, so the
        // impact effect and the reveal happen once.
        if (previous < ArrivalImpact)
        {
            MountArrivalEffects.Impact(effectCenter, raven.IsCliffGlider);
            // Present only one dedicated mount once its formation burst has cleared.
            raven.Root.localScale = Vector3.one * 0.14f;
            raven.Root.gameObject.SetActive(true);
        }

        // Between 0.27 s and 0.92 s the model grows from 14% to full size while rising 0.5 m into
        // place; at t = 0.5 it is at 57% size and 0.25 m low.
        float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ArrivalImpact, ArrivalDuration, arrivalTime));
        raven.Root.localScale = Vector3.one * Mathf.Lerp(0.14f, 1f, t);
        raven.Root.position = arrivalPosition - Vector3.up * (0.5f * (1f - t));
        if (arrivalTime < ArrivalDuration) return;

        arriving = false;
        arrivalStaff = null;
        AttachRider(player);
    }

    /// <summary>
    /// Attaches the player to the seat and clears the mount if the game did not attach them there;
    /// rigidbody interpolation is turned off while riding and its old mode is kept for ClearMount.
    /// </summary>
    private void AttachRider(Player player)
    {
        player.AttachStart(seat, raven.Root.gameObject, true, false,
                           false, "attach_lox", new Vector3(0, -0.7f, -1.9f));
        if (player.GetAttachPoint() != seat)
        {
            ClearMount();
            return;
        }
        riderBody = player.GetComponent<Rigidbody>();
        if (riderBody != null)
        {
            originalInterpolation = riderBody.interpolation;
            riderBody.interpolation = RigidbodyInterpolation.None;
        }
        player.Message(MessageHud.MessageType.Center,
            raven.IsCliffGlider
                ? "Cinderwing Serpent mounted. Left-click bites. Right-click spits a fireball."
                : "Galebreak Raven mounted. Space takes off. W flies where you look.");
        Logger.LogInfo(raven.IsCliffGlider ? "Cliff Glider mounted." : "WelviVik mounted.");
    }

    /// <summary>
    /// Tries four spots in order: 2 m ahead, 1 m ahead and 2 m right, 1 m ahead and 2 m left, then
    /// 2 m behind. Each ray starts 2 m above the feet and must hit walkable ground within 4 m, and
    /// the mount capsule placed there must overlap no solid.
    /// </summary>
    private bool FindMountSite(Player player, out Vector3 body)
    {
        Vector3 foot = player.transform.position;
        Vector3 forward = player.transform.forward;
        Vector3 right = player.transform.right;
        Vector3[] candidates = { forward * 2f, forward + right * 2f, forward - right * 2f, -forward * 2f };
        foreach (Vector3 candidate in candidates)
        {
            if (!GroundBelow(foot + candidate + Vector3.up * 2f, out RaycastHit hit) || hit.distance > 4f)
            {
                continue;
            }
            body = hit.point + Vector3.up * FeetClearance;
            if (!Physics.CheckCapsule(body + Vector3.down * 0.45f, body + Vector3.up * 1.9f,
                                      0.45f, solidMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }
        body = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Walkable means a hit within 8 m whose normal has y of at least 0.7, about 45 degrees of
    /// slope; steeper hits count as no ground.
    /// </summary>
    private bool GroundBelow(Vector3 position, out RaycastHit hit)
    {
        return Physics.Raycast(position, Vector3.down, out hit, 8f, solidMask, QueryTriggerInteraction.Ignore) &&
               hit.normal.y >= 0.7f;
    }

    /// <summary>
    /// Places the rider by handing the game a detach offset in seat space before stopping the
    /// attachment; if the game still reports them attached, the mount is kept. Otherwise the
    /// rigidbody is moved to the spot and stilled.
    /// </summary>
    private void Dismount()
    {
        Player rider = this.rider;
        if (!TryFindDismountPoint(rider, out Vector3 destination))
        {
            rider.Message(MessageHud.MessageType.Center, "There is no room to dismount here.");
            Logger.LogDebug("WelviVik found no clear dismount site.");
            return;
        }
        Rigidbody body = riderBody;
        DetachOffset.SetValue(rider, seat.InverseTransformPoint(destination));
        rider.AttachStop();
        if (rider.IsAttached())
        {
            return;
        }
        if (body != null)
        {
            body.position = destination;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
        }
        rider.SetMouseLook(Vector2.zero);
        ClearMount();
    }

    /// <summary>
    /// Samples eight points 1.85 m out around the mount at 45 degree steps, starting behind it, and
    /// then the point beneath it. Each needs walkable ground between 1.8 m below and 0.65 m above
    /// the mount's floor, and room for the player's own capsule widened by 0.025 m.
    /// </summary>
    private bool TryFindDismountPoint(Player player, out Vector3 destination)
    {
        Transform root = raven.Root;
        CapsuleCollider collider = player.GetComponent<CapsuleCollider>();
        // The capsule is measured from the player's scaled collider; without one it falls back to
        // radius 0.4, centre height 0.9 and half cylinder 0.5.
        float radius = collider != null
            ? collider.radius * Mathf.Max(collider.transform.lossyScale.x,
                                          collider.transform.lossyScale.z)
            : 0.4f;
        float centreHeight = collider != null
            ? collider.transform.TransformPoint(collider.center).y - player.transform.position.y
            : 0.9f;
        float cylinderHalf = collider != null
            ? Mathf.Max(0f, collider.height * collider.transform.lossyScale.y * 0.5f - radius)
            : 0.5f;
        float lowestFloor = root.position.y - FeetClearance;

        for (int step = 0; step < 9; step++)
        {
            Vector3 offset = step == 8
                ? Vector3.zero
                : Quaternion.AngleAxis(step * 45f, Vector3.up) * -root.forward * 1.85f;
            Vector3 sample = root.position + offset + Vector3.up * 1.1f;
            if (!GroundBelow(sample, out RaycastHit hit) || hit.point.y > lowestFloor + 0.65f ||
                hit.point.y < lowestFloor - 1.8f)
            {
                continue;
            }
            // Solve against the detached player's live capsule.
            float liftToClear = Mathf.Max(0.075f, cylinderHalf + radius - centreHeight + 0.075f);
            Vector3 body = hit.point + Vector3.up * liftToClear;
            Vector3 centre = body + Vector3.up * centreHeight;
            if (!Physics.CheckCapsule(centre - Vector3.up * cylinderHalf,
                                      centre + Vector3.up * cylinderHalf, radius + 0.025f,
                                      solidMask, QueryTriggerInteraction.Ignore))
            {
                destination = body;
                return true;
            }
        }
        destination = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Shared teardown for every end of a mount. It detaches only while the game objects exist and
    /// the rider is still on this seat, then restores interpolation, cancels combat and destroys
    /// the model. Heading, takeoff time and the loaded motion are left as they are.
    /// </summary>
    private void ClearMount()
    {
        if (ZNetScene.instance != null && Game.instance != null && rider != null &&
            rider.GetAttachPoint() == seat)
        {
            rider.AttachStop();
        }
        if (riderBody != null)
        {
            riderBody.interpolation = originalInterpolation;
        }
        riderBody = null;
        combat?.CancelCharge(clearMouth: true);
        combat = null;
        raven?.Destroy();
        rider = null;
        raven = null;
        seat = null;
        arriving = false;
        arrivalStaff = null;
        airborne = false;
        landing = false;
        velocity = Vector3.zero;
        diveMomentum = 0f;
    }

    /// <summary>
    /// Removes the patches made under this Harmony id and drops the static instance, so the
    /// remaining callbacks return early.
    /// </summary>
    private void OnDestroy()
    {
        ClearMount();
        harmony?.UnpatchSelf();
        instance = null;
    }

    /// <summary>
    /// Runs before the game camera update and moves the rider to the seat's current pose, so the
    /// camera follows the mount as it moved this frame.
    /// </summary>
    private static void SyncRiderBeforeCamera()
    {
        if (instance == null || instance.rider == null || instance.seat == null ||
            instance.rider.GetAttachPoint() != instance.seat)
        {
            return;
        }
        instance.rider.transform.SetPositionAndRotation(instance.seat.position, instance.seat.rotation);
        instance.rider.SetMouseLook(Vector2.zero);
    }

    /// <summary>
    /// Postfix on the camera position calculation; of the position and rotation arguments at
    /// indexes 1 and 2, only the position is changed. Near minimum zoom, or during the combat
    /// camera blend, it moves toward the mount's eyes; otherwise it pushes the cliff glider's
    /// camera farther back at high zoom.
    /// </summary>
    private static void ApplyMountCamera(GameCamera __instance, ref Vector3 __1, ref Quaternion __2)
    {
        WelviVik mod = instance;
        if (mod == null || mod.raven == null || mod.rider == null || mod.seat == null)
        {
            return;
        }
        if (mod.rider != Player.m_localPlayer || mod.rider.GetAttachPoint() != mod.seat ||
            (bool)CameraFreeFly.GetValue(__instance))
        {
            mod.raven.HideForFirstPerson(false);
            return;
        }
        float minDistance = (float)CameraMinDistance.GetValue(__instance);
        float maxDistance = (float)CameraMaxDistance.GetValue(__instance);
        float distance = (float)CameraDistance.GetValue(__instance);
        // A zoom range under 0.25 m leaves no room to tell close zoom from far zoom, so the camera
        // is left unchanged.
        if (maxDistance - minDistance < 0.25f)
        {
            mod.raven.HideForFirstPerson(false);
            return;
        }
        float zoom = Mathf.InverseLerp(minDistance, maxDistance, distance);
        float eyeBlend = 0f;
        if (mod.mountFirstPerson.Value && !mod.externalFirstPerson)
        {
            // Close zoom is 1 within 0.12 m of the minimum distance and fades to 0 by 2.2 m.
            float closeZoom = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(minDistance + 0.12f, minDistance + 2.2f, distance));
            eyeBlend = Mathf.Max(closeZoom, mod.combat.CameraBlend);
        }
        // The model is hidden once the blend reaches 0.84.
        mod.raven.HideForFirstPerson(eyeBlend >= 0.84f);
        if (eyeBlend > 0f)
        {
            Vector3 eye = mod.raven.Eyes;
            // The eye point is pulled back to 0.18 m in front of any solid between the seat and
            // the eyes.
            if (Physics.Linecast(mod.seat.position, eye, out RaycastHit wall, mod.solidMask,
                                 QueryTriggerInteraction.Ignore))
            {
                eye = wall.point + wall.normal * 0.18f;
            }
            __1 = Vector3.Lerp(__1, eye, eyeBlend);
            return;
        }
        // Extra distance applies only to the cliff glider above 45% of the zoom range; the default
        // 6 m is added in full at maximum zoom and halved, to 3 m, at 72.5%.
        if (!mod.raven.IsCliffGlider || zoom <= 0.45f)
        {
            return;
        }
        float extra = Mathf.Clamp(mod.serpentExtraZoom.Value, 0f, 16f) *
                      Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, zoom));
        Vector3 back = __2 * Vector3.back;
        // A camera that already overlaps a solid gets no extra distance; otherwise a sphere cast
        // cuts it to stop 0.06 m before the first hit.
        if (extra <= 0f || Physics.CheckSphere(__1, 0.24f, mod.solidMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        if (Physics.SphereCast(__1, 0.24f, back, out RaycastHit hit, extra, mod.solidMask,
                               QueryTriggerInteraction.Ignore))
        {
            extra = Mathf.Max(0f, hit.distance - 0.06f);
        }
        __1 = __1 + back * extra;
    }

    /// <summary>
    /// Harmony replaces this body with the original Player.TakeInput; the exception is reached only
    /// if that reverse patch was never installed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyReversePatch(HarmonyReversePatchType.Original)]
    private static bool CanTakeInput(Player player)
    {
        throw new InvalidOperationException("Harmony reverse patch was not installed.");
    }

    /// <summary>
    /// Returning false skips the game's SetControls for the rider while seated on this mount; any
    /// other player or state runs the original.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static bool SetControlsPrefix(Player __instance)
    {
        return instance == null || instance.rider != __instance || __instance.GetAttachPoint() != instance.seat;
    }

    /// <summary>
    /// Reflection handles to private game fields: the detach offset written by Dismount, plus the
    /// camera distance, its bounds and the free-fly flag read by ApplyMountCamera.
    /// </summary>
    private static readonly FieldInfo DetachOffset =
        AccessTools.Field(typeof(Player), "m_detachOffset");
    private static readonly FieldInfo CameraDistance =
        AccessTools.Field(typeof(GameCamera), "m_distance");
    private static readonly FieldInfo CameraMinDistance =
        AccessTools.Field(typeof(GameCamera), "m_minDistance");
    private static readonly FieldInfo CameraMaxDistance =
        AccessTools.Field(typeof(GameCamera), "m_maxDistance");
    private static readonly FieldInfo CameraFreeFly =
        AccessTools.Field(typeof(GameCamera), "m_freeFly");
}
