/*
 * The start: plays the mod loader's part (BepInEx) and the game's part on the stand-ins in stubs/.
 * It loads the three plug-in assemblies (and the Jotunn stand-in's plug-in in Stubs.dll), orders their plug-ins by [BepInDependency], builds the
 * stand-in world with the vanilla prefabs the plug-ins clone or look up, raises Jotunn's events
 * and runs the frame loop, driven by the steps given on the command line:
 *   hold:KEY[+KEY..]:N   hold keys for N frames (W A S D Shift Space X C Ctrl Alt F7 F8 F9)
 *   tap:KEY              press a key for one frame
 *   attack[:N[:KEY+..]] / secondary[:N[:KEY+..]]   hold the left / right mouse button for N frames (default 1), with the keys held too (e.g. attack:10:Alt)
 *   look:YAW[:PITCH]     move the mouse for one frame, turning the look (and a ridden mount) by these degrees (pitch up is positive)
 *   use:PREFAB[:QUALITY] equip or use an item by prefab name (added to the inventory at max quality if missing, or set to QUALITY)
 *   hit:player:N / hit:mount:N   the enemy hits the player or the mount for N damage
 *   enemy:X:Z            place another enemy like the first on the ground at (X, Z)
 *   frames:N             run N frames
 *   fps:N                run the later frames at N frames a second (default 60; under 50 several physics steps fall in one frame)
 *   scroll:N             turn the mouse wheel N notches for one frame (positive zooms the camera in)
 * Arguments starting with '-' are the game's own flags; Environment.GetCommandLineArgs() sees them.
 * The flag -multiplayer starts a world shared with other players (ZNet.IsSinglePlayer false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Sets up a save folder and the single-player flag, builds the scene and prefab databases, then
/// loads the plug-ins, raises the Jotunn events and prints what the plug-ins registered. After that
/// it reads the saved profile and runs each step from the arguments, printing one State line after
/// every step. Fields shared across methods carry the run's state: prefabRoot parents every prefab,
/// enemy is the attacker for Hit, and Run records mountSpeed and reads fps. BuildWorld must come
/// before Item lookups and plug-in loading, and LoadProfile after the items exist, because Carry
/// looks them up in ObjectDB.
/// </summary>
public static class Program
{
    /// <summary>
    /// File names without ".dll", looked up in AppContext.BaseDirectory. A missing file is skipped
    /// without a message. Among plug-ins with no dependency between them, this order sets the load
    /// order.
    /// </summary>
    static readonly string[] PluginFiles = { "Stubs", "WelviVik", "WayfarersStaff", "PrivateCinderwingNativeFire" };
    /// <summary>
    /// Set inactive in BuildWorld, so every child made by Prefab is inactive in the hierarchy.
    /// State's scene-effect filter also wants root objects, which keeps these prefabs out of its
    /// lists.
    /// </summary>
    static GameObject prefabRoot;
    /// <summary>
    /// The first enemy, placed in BuildWorld. Hit always uses it as the attacker and as the source
    /// of the hit direction, even when more enemies exist.
    /// </summary>
    static Character enemy;
    /// <summary>
    /// Filled only by "enemy" steps and only read by State for its last field.
    /// </summary>
    static readonly List<Character> moreEnemies = new List<Character>();
    /// <summary>
    /// mountSpeed holds the last frame's seat-root travel times fps. State uses it when the mount
    /// root has no Rigidbody. fps sets both the step length in Run and that multiplier.
    /// </summary>
    static float mountSpeed, fps = 60f;

    public static int Main(string[] args)
    {
        // The save path adds the process id, so two runs at once get separate save folders. The
        // same string is compared at the end to decide whether to save.
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "welvivik-start"));
        string throwaway = Path.Combine(Path.GetTempPath(), "welvivik-start", "saves-" + Environment.ProcessId);
        Utils.SetSaveDataPath(throwaway);
        Physics.StubGravity = true; Debug.Echo = true;
        // Only the exact argument "-multiplayer" matches. Any other dash argument leaves the world
        // single-player.
        ZNet.IsSinglePlayer = !args.Contains("-multiplayer");
        // The prefabs and databases must exist first: Item already looks up sound and effect
        // prefabs in ZNetScene, and the plug-ins load into this scene.
        BuildWorld();
        LoadPlugins();
        // Raised after LoadPlugins, so handlers that the plug-in components set up when they are
        // added are already listening.
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Jotunn.Managers.ItemManager.RaiseVanillaItemsAvailable();
        Run(1);
        foreach (var item in Jotunn.Managers.ItemManager.Instance.Items) Console.WriteLine("item: " + item.ItemPrefab.name + " (" + item.ItemDrop.m_itemData.m_shared.m_name + ")");
        // Each item's data is cloned before m_dropPrefab is set, so the registered ItemDrop data
        // is left untouched. Tooltips are built at max quality, with line breaks turned into " / "
        // to keep one line per item.
        foreach (var item in Jotunn.Managers.ItemManager.Instance.Items.Select(i => { var d = i.ItemDrop.m_itemData.Clone(); d.m_dropPrefab = i.ItemPrefab; return d; }))
            Console.WriteLine("tooltip: " + item.m_dropPrefab.name + " | " + ItemDrop.ItemData.GetTooltip(item, item.m_shared.m_maxQuality, false, 0f).Replace("\n", " / "));
        // A recipe with no crafting station prints "-". Each resource prints as its name, amount
        // and per-level extra, for example "Eitr 10 +5/level".
        foreach (var recipe in ObjectDB.instance.m_recipes) Console.WriteLine("recipe: " + recipe.name
            + " | at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "-") + " level " + recipe.m_minStationLevel + ": " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + " +" + r.m_amountPerLevel + "/level")));
        foreach (var effect in Jotunn.Managers.ItemManager.Instance.StatusEffects) Console.WriteLine("status effect: " + effect.StatusEffect.name);
        // Runs after the item events, because saved "item" lines go through Carry, which needs the
        // prefab in ObjectDB.
        LoadProfile();
        State("start");
        // Every argument not starting with '-' is one step, split on ':'. An unknown step prints a
        // line and returns 2 right away, with no State line and no profile save. A malformed
        // number makes int.Parse or float.Parse throw.
        foreach (string step in args.Where(a => !a.StartsWith("-")))
        {
            string[] part = step.Split(':');
            // Count uses int.Parse, so "hold:W:30" gives 30 from index 2. A missing index gives
            // the fallback.
            int Count(int index, int fallback) => part.Length > index ? int.Parse(part[index]) : fallback;
            // Number gives 0 for a missing index, so "look:15" turns the yaw by 15 and the pitch
            // by 0.
            float Number(int index) => part.Length > index ? float.Parse(part[index], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            switch (part[0])
            {
                case "hold":
                    // All keys stay down for every frame of the count and are released together
                    // after it. For example, "hold:W+Shift:30" runs 30 frames with both keys held.
                    var keys = part[1].Split('+').Select(KeyOf).ToArray();
                    foreach (var key in keys) InputStub.Press(key);
                    Run(Count(2, 1));
                    foreach (var key in keys) InputStub.Release(key);
                    break;
                case "tap": InputStub.Tap(KeyOf(part[1])); Run(1); break;
                case "attack": case "secondary":
                    var button = part[0] == "attack" ? MouseButton.Left : MouseButton.Right;
                    var modifiers = part.Length > 2 ? part[2].Split('+').Select(KeyOf).ToArray() : new Key[0];
                    foreach (var key in modifiers) InputStub.Press(key);
                    // One extra frame runs after the button is released, with the modifiers still
                    // held. So "attack:10:Alt" spans 11 frames, and Alt is released only after
                    // them.
                    InputStub.PressMouse(button); Run(Count(1, 1)); InputStub.ReleaseMouse(button); Run(1);
                    foreach (var key in modifiers) InputStub.Release(key);
                    break;
                // A quality of 0 (no third part) leaves the item's quality as it is.
                case "use": Use(part[1], Count(2, 0)); Run(1); break;
                // The delta is zeroed after one frame so the look doesn't keep turning on later
                // frames.
                case "look": Mouse.current.delta.value = new Vector2(Number(1), Number(2)); Run(1); Mouse.current.delta.value = Vector2.zero; break;
                // Any target word other than "mount" hits the player. When the player is not
                // seated, Mount returns null and Hit only prints a message.
                case "hit": Hit(part[1] == "mount" ? Mount() : Player.m_localPlayer, Number(2)); Run(1); break;
                // Y = 36 is the top of the ground box (centre 31, height 10). Body puts the
                // capsule's bottom at the origin, so the enemy stands on the surface.
                case "enemy": moreEnemies.Add(Enemy(new Vector3(Number(1), 36f, Number(2)))); Run(1); break;
                case "frames": Run(Count(1, 1)); break;
                // Takes effect from the next frame on, including the one this step runs.
                case "fps": fps = Number(1); Run(1); break;
                // One notch is 120 units, so "scroll:2" sets a scroll of 240 for one frame. A
                // negative count scrolls the other way.
                case "scroll": Mouse.current.scroll.value = new Vector2(0f, Count(1, 0) * 120f); Run(1); Mouse.current.scroll.value = Vector2.zero; break;
                default: Console.WriteLine("unknown step: " + step); return 2;
            }
            // The line is labelled with the full step text, so each printed state can be matched
            // to its argument.
            State(step);
        }
        // The start's own save path is a throwaway (a new character each run); a path a plug-in chose keeps the profile.
        if (Utils.GetSaveDataPath() != throwaway) SaveProfile();
        return 0;
    }

    /// <summary>The game's player profile: the player's custom data and inventory ("item PREFAB QUALITY"), read when the world loads and written when the session ends.</summary>
    static string ProfilePath() => Path.Combine(Utils.GetSaveDataPath(), "characters", "stand-in_viking.fch");

    static void LoadProfile()
    {
        // The path is printed even when no file exists. A missing file leaves the new character as
        // it is.
        Console.WriteLine("profile " + ProfilePath());
        if (!File.Exists(ProfilePath())) return;
        // A line with '=' after its first character sets a custom-data key from the text before
        // the first '='. The value keeps any later '='. Otherwise only a line of exactly three
        // words starting with "item" is used, for example "item StaffFireball 3". Every other line
        // is ignored.
        foreach (string line in File.ReadAllLines(ProfilePath()))
            if (line.IndexOf('=') > 0) Player.m_localPlayer.m_customData[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            else if (line.Split(' ') is [ "item", var prefab, var quality ]) Carry(prefab, int.Parse(quality));
    }

    static void SaveProfile()
    {
        // Creates the "characters" folder first, since the save path may be new. Custom data is
        // written before the items, in the same two formats LoadProfile reads back.
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath()));
        File.WriteAllLines(ProfilePath(), Player.m_localPlayer.m_customData.Select(e => e.Key + "=" + e.Value)
            .Concat(Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null).Select(i => "item " + i.m_dropPrefab.name + " " + i.m_quality)));
    }

    /// <summary>
    /// Three short names map to the left-side keys. Any other name goes through a case-insensitive
    /// Enum.Parse, so "w" gives Key.W, and an unknown name throws ArgumentException.
    /// </summary>
    static Key KeyOf(string name) =>
        name == "Shift" ? Key.LeftShift : name == "Ctrl" ? Key.LeftCtrl : name == "Alt" ? Key.LeftAlt : (Key)Enum.Parse(typeof(Key), name, true);

    static void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // Cleared every frame, so State lists only the boxes drawn in the last frame of a
            // step.
            GUI.Drawn.Clear();
            // Takes the seat's root position before the step, so the distance it moved can be
            // measured after it.
            var seat = Player.m_localPlayer ? Player.m_localPlayer.GetAttachPoint() : null; var root = seat ? seat.root : null; var before = root ? root.position : Vector3.zero;
            StubEngine.Step(1f / fps);
            // For example, a root that moved 0.1 m at 60 fps gives 6 m/s. When the player is not
            // seated the value is 0, and only the last frame of a Run is kept.
            mountSpeed = root ? Vector3.Distance(root.position, before) * fps : 0f;
        }
    }

    /// <summary>The loader's part: every BaseUnityPlugin, dependencies first, each on its own GameObject.</summary>
    static void LoadPlugins()
    {
        // Only concrete BaseUnityPlugin subclasses that carry [BepInPlugin] are kept.
        // Assembly.GetTypes throws if any type in an existing file fails to load.
        var types = PluginFiles.Where(f => File.Exists(Path.Combine(AppContext.BaseDirectory, f + ".dll"))).SelectMany(f => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, f + ".dll")).GetTypes())
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        var ordered = new List<Type>();
        // Depth-first: each dependency found among the loaded types is added before the type that
        // names it. The Contains check stops a type shared by several dependents from being added
        // twice. A dependency GUID with no matching type doesn't change the order.
        void Visit(Type type)
        {
            if (ordered.Contains(type)) return;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                var needed = types.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                if (needed != null) Visit(needed);
            }
            ordered.Add(type);
        }
        types.ForEach(Visit);
        foreach (var type in ordered)
        {
            var plugin = type.GetCustomAttribute<BepInPlugin>();
            // A hard dependency counts as present only if its GUID is in Chainloader.PluginInfos
            // at this point. If it isn't, the plug-in is skipped with a message. Soft dependencies
            // only affect the order.
            var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null) { Console.WriteLine("not loading " + plugin.GUID + ": hard dependency " + missing.DependencyGUID + " is not loaded"); continue; }
            Console.WriteLine("loading " + plugin.GUID + " " + plugin.Version);
            // Each plug-in gets its own GameObject named after the plug-in, kept across scene
            // loads. Adding the component is what starts the plug-in.
            var host = new GameObject(plugin.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent(type);
        }
    }

    /// <summary>The game's part: prefab databases, the local player on the ground, an enemy, water, camera and HUD.</summary>
    static void BuildWorld()
    {
        // Made and deactivated first, because Prefab parents everything under it and the calls
        // below make prefabs.
        prefabRoot = new GameObject("vanilla prefabs"); prefabRoot.SetActive(false);
        var db = new GameObject("_GameMain");
        db.AddComponent<Game>(); db.AddComponent<ZNet>(); db.AddComponent<AudioMan>(); db.AddComponent<MessageHud>();
        // scene and objects are the registries the loops below fill, and that Item reaches again
        // through ZNetScene.instance.
        var scene = db.AddComponent<ZNetScene>(); var objects = db.AddComponent<ObjectDB>();
        // Each effect prefab gets one child with a ParticleSystem, so State can spot live copies
        // by their particles.
        foreach (string name in new[] { "fx_eikthyr_forwardshockwave", "fx_chainlightning_hit", "vfx_Lightning", "fx_lightningstaffprojectile_hit",
            "fx_chainlightning_spread", "fx_Lightning", "vfx_burning", "vfx_blob_hit", "vfx_blob_attack", "vfx_Hatchling_Hit", "fx_fenring_frost",
            "vfx_poisonarrow_hit", "vfx_frostarrow_hit", "vfx_ColdBall_hit", "fx_hatchling_projectile_hit", "fx_frostarrow_hit",
            "fx_fenring_frost_hand_aoestart", "fx_fenring_frost_hand", "fire_pit", "torch", "bonfire" })
            scene.AddPrefab(Effect(name));
        // The sounds are registered before the items, because Item looks up "sfx_sledge_hit" and
        // "sfx_dragon_coldbreath_start" in ZNetScene.
        foreach (string name in new[] { "sfx_jotunwitch_attackblast", "sfx_hatchling_attack", "sfx_blob_attack", "sfx_lox_attack_bite", "sfx_leech_attack_hit",
            "sfx_eikthyr_forwardshockwave", "sfx_dragon_coldbreath", "sfx_wolf_attack_hit", "sfx_wishbone_ping_closer", "sfx_sledge_hit", "sfx_frostarrow_hit",
            "sfx_dragon_coldbreath_trailon", "sfx_dragon_coldbreath_start", "sfx_blob_hit", "sfx_bat_attack", "sfx_bat_alerted" })
            scene.AddPrefab(Sound(name));
        // Each station gets a Piece and a CraftingStation named "$piece_" plus the prefab name,
        // for example "$piece_forge".
        foreach (string name in new[] { "forge", "piece_magetable" })
        { var station = Prefab(name); station.AddComponent<Piece>(); station.AddComponent<CraftingStation>().m_name = "$piece_" + name; scene.AddPrefab(station); }
        // The hit effect names given here, such as "vfx_frostarrow_hit" for StaffIce, must already
        // be in the effect list above, because Item looks them up by name.
        var items = new List<GameObject>
        {
            Item("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_fireball_projectile", "vfx_burning"),
            Item("StaffIce", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_ice_projectile", "vfx_frostarrow_hit"),
            Item("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_iceshard_projectile", "vfx_ColdBall_hit"),
            Item("StaffLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_lightning_projectile", "fx_lightningstaffprojectile_hit"),
            Item("BowFineWood", ItemDrop.ItemData.ItemType.Bow, "bow_projectile", "vfx_poisonarrow_hit"),
            Item("ArrowPoison", ItemDrop.ItemData.ItemType.Ammo, "arrow_poison_projectile", "vfx_poisonarrow_hit"),
            Item("BombOoze", ItemDrop.ItemData.ItemType.OneHandedWeapon, "oozebomb_projectile", "vfx_blob_hit"),
            Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon), Item("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon),
            Item("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon), Item("SledgeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon),
            Item("SledgeStagbreaker", ItemDrop.ItemData.ItemType.TwoHandedWeapon), Item("SaddleLox", ItemDrop.ItemData.ItemType.Utility),
        };
        foreach (string name in new[] { "SurtlingCore", "FreezeGland", "ElderBark", "YggdrasilWood", "WolfPelt", "LeatherScraps", "JuteRed",
            "FlametalNew", "CelestialFeather", "BlackMetal", "BlackCore", "Crystal", "Guck", "Ooze", "Eitr", "Blackwood", "Softtissue", "SerpentScale" })
            items.Add(Item(name, ItemDrop.ItemData.ItemType.Material));
        // Every item goes into both ObjectDB.m_items and ZNetScene, so it can be found either way.
        foreach (var item in items) { objects.m_items.Add(item); scene.AddPrefab(item); }
        // Each registered factory in SEMan.s_known is called once to make the status effect
        // instance for ObjectDB.
        foreach (var known in SEMan.s_known.Values) objects.m_StatusEffects.Add(known());

        var ground = new GameObject("ground"); ground.layer = LayerMask.NameToLayer("terrain");
        // The ground box spans x −200..200 and z −30..30, with its top at y = 36.
        var box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(400f, 10f, 60f); ground.transform.position = new Vector3(0f, 31f, 0f);
        var seabed = new GameObject("seabed"); seabed.layer = LayerMask.NameToLayer("terrain");
        // The seabed covers z 30..370 with its top at y = 20. The water trigger above it is
        // centred 5 m under the water level and is 10 m tall, so its top is at the water level.
        var bed = seabed.AddComponent<BoxCollider>(); bed.size = new Vector3(400f, 10f, 340f); seabed.transform.position = new Vector3(0f, 15f, 200f);
        var sea = new GameObject("water volume"); sea.layer = LayerMask.NameToLayer("Water");
        var volume = sea.AddComponent<BoxCollider>(); volume.isTrigger = true; volume.size = new Vector3(400f, 10f, 340f); sea.transform.position = new Vector3(0f, Floating.s_waterLevel - 5f, 200f);
        var shoal = new GameObject("sandbar"); shoal.layer = LayerMask.NameToLayer("terrain");
        // The sandbar covers z 60..80, with its top 0.7 m under the water level (centre −5.7,
        // half-height 5).
        var bar = shoal.AddComponent<BoxCollider>(); bar.size = new Vector3(400f, 10f, 20f); shoal.transform.position = new Vector3(0f, Floating.s_waterLevel - 5.7f, 70f);
        Console.WriteLine("water level " + Floating.s_waterLevel + " from z=30 on, a sandbar 0.7 m under it from z=60 to z=80");

        new GameObject("GameCamera", typeof(Camera), typeof(GameCamera));
        new GameObject("Hud", typeof(RectTransform), typeof(Hud));
        // Spawns at y = 36, on the ground's top surface.
        var player = Body("Player", new Vector3(0f, 36f, 0f), typeof(PlayerController), typeof(Player));
        var vis = player.AddComponent<VisEquipment>();
        // Hands and back slot are placed relative to the player's origin at its feet. The right
        // hand is at x 0.3, y 1.2, and the left hand mirrors it.
        vis.m_rightHand = new GameObject("RightHand").transform; vis.m_rightHand.SetParent(player.transform, false); vis.m_rightHand.localPosition = new Vector3(0.3f, 1.2f, 0.2f);
        vis.m_leftHand = new GameObject("LeftHand").transform; vis.m_leftHand.SetParent(player.transform, false); vis.m_leftHand.localPosition = new Vector3(-0.3f, 1.2f, 0.2f);
        vis.m_backTool = new GameObject("BackTool").transform; vis.m_backTool.SetParent(player.transform, false); vis.m_backTool.localPosition = new Vector3(0f, 1.3f, -0.2f);
        player.GetComponent<Player>().m_visEquipment = vis;
        player.GetComponent<Player>().m_name = "Stand-in Viking";
        var rig = new GameObject("Visual", typeof(Animator)); rig.transform.SetParent(player.transform, false);
        // The empty key stands for the Visual root. Each tuple's parent must appear earlier in the
        // list, because the loop looks it up in this dictionary before adding the new bone.
        var bones = new Dictionary<string, Transform> { [""] = rig.transform };
        foreach (var (bone, parent, at) in new[] { ("Hips", "", new Vector3(0f, 1f, 0f)), ("Spine", "Hips", new Vector3(0f, 0.45f, 0f)),
            ("LeftUpLeg", "Hips", new Vector3(-0.12f, -0.05f, 0f)), ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f)), ("LeftFoot", "LeftLeg", new Vector3(0f, -0.42f, 0f)),
            ("RightUpLeg", "Hips", new Vector3(0.12f, -0.05f, 0f)), ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f)), ("RightFoot", "RightLeg", new Vector3(0f, -0.42f, 0f)),
            ("LeftArm", "Spine", new Vector3(-0.2f, 0f, 0f)), ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)), ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)), ("LeftHandMiddle2", "LeftHand", new Vector3(-0.08f, 0f, 0f)),
            ("RightArm", "Spine", new Vector3(0.2f, 0f, 0f)), ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)), ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)), ("RightHandMiddle2", "RightHand", new Vector3(0.08f, 0f, 0f)) })
        { var t = new GameObject(bone).transform; t.SetParent(bones[parent], false); t.localPosition = at; bones[bone] = t; }
        // Wrapped in a SoftReference, the form the Player field takes.
        player.GetComponent<Player>().m_valkyrie = new SoftReferenceableAssets.SoftReference<GameObject>(Valkyrie());
        // The first enemy stands 4 m to the side and 8 m ahead of the player, on the same ground.
        enemy = Enemy(new Vector3(4f, 36f, 8f));
    }

    static Character Enemy(Vector3 position)
    {
        // Only a Character component is added to the body. Its behaviour comes only from what the
        // steps do to it.
        var greydwarf = Body("Greydwarf", position, typeof(Character)).GetComponent<Character>();
        greydwarf.m_name = "$enemy_greydwarf";
        return greydwarf;
    }

    static GameObject Body(string name, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name); go.layer = LayerMask.NameToLayer("character"); go.transform.position = position;
        // The capsule is 1.8 m tall with its centre 0.9 m up, so its bottom sits at the object's
        // origin: the position given is where the feet go.
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = 1.8f; capsule.radius = 0.5f; capsule.center = new Vector3(0f, 0.9f, 0f);
        // freezeRotation keeps the 50 kg body upright when it is hit or pushed.
        var body = go.AddComponent<Rigidbody>(); body.mass = 50f; body.freezeRotation = true;
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>The player's Valkyrie prefab: a wing rig whose animator holds a flapping "Fly" clip and a nearly still "Glide" clip.</summary>
    static GameObject Valkyrie()
    {
        var go = Prefab("Valkyrie"); var animator = go.AddComponent<Animator>();
        // The wing chains hang off a "spine2" bone 1.5 m up. Each side builds arm0, arm1, arm2 and
        // arm2_feathers as a nested chain, each 0.4 m further out along x (negative for "l").
        var spine = new GameObject("spine2").transform; spine.SetParent(go.transform, false); spine.localPosition = new Vector3(0f, 1.5f, 0f);
        foreach (string side in new[] { "l", "r" })
        {
            var parent = spine; float x = side == "l" ? -1f : 1f;
            foreach (string bone in new[] { "0", "1", "2", "2_feathers" })
            { var t = new GameObject(side + "_arm" + bone).transform; t.SetParent(parent, false); t.localPosition = new Vector3(x * 0.4f, 0f, 0f); parent = t; }
        }
        go.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Flat("Valkyrie plumage");
        // The sampler turns the first three bones of each wing about z. Bone i swings by
        // sweep/(i+1) and lags 0.08 of a cycle behind the bone before it, and the left side is
        // mirrored. For Fly, the swings are 35, 17.5 and about 11.7 degrees over a 1.2 s loop. For
        // i = 2 the path is "spine2/l_arm0/l_arm1/l_arm2".
        AnimationClip Clip(string name, float length, float sweep) => new AnimationClip { name = name, length = length, isLooping = true, stubSample = (target, time) =>
        {
            foreach (string side in new[] { "l", "r" })
                for (int i = 0; i < 3; i++)
                    target.transform.Find("spine2/" + side + "_arm0" + (i > 0 ? "/" + side + "_arm1" : "") + (i > 1 ? "/" + side + "_arm2" : "")).localRotation =
                        Quaternion.Euler(0f, 0f, (side == "l" ? -1f : 1f) * sweep / (i + 1) * Mathf.Sin((time / length - i * 0.08f) * 2f * Mathf.PI));
        } };
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { Clip("Fly", 1.2f, 35f), Clip("Glide", 2.4f, 4f) } };
        return go;
    }

    /// <summary>
    /// Every prefab hangs under the inactive prefabRoot, so it stays out of the active scene until
    /// something copies it.
    /// </summary>
    static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(prefabRoot.transform, false); return go; }

    /// <summary>
    /// A Standard-shader material with its own 4×4 texture. Both carry the name, so a copy in the
    /// scene can be recognised.
    /// </summary>
    static Material Flat(string name) =>
        new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(4, 4) { name = name }, color = Color.white };

    static GameObject Effect(string name)
    {
        var go = Prefab(name);
        // A name containing "fire" or "burning", or the name "torch", gets a child named "flames"
        // (for example fire_pit, bonfire, vfx_burning). All others get "particles". The material
        // is named after both, as in "torch flames".
        var flames = new GameObject(name.Contains("fire") || name.Contains("burning") || name == "torch" ? "flames" : "particles");
        flames.transform.SetParent(go.transform, false);
        flames.AddComponent<ParticleSystem>();
        flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = Flat(name + " " + flames.name);
        return go;
    }

    static GameObject Sound(string name)
    {
        var go = Prefab(name); go.AddComponent<AudioSource>();
        // The clip lasts 1 to 3 seconds, based on the name length modulo 3. "sfx_bat_attack" has
        // 14 characters, 14 % 3 = 2, so it gets 3 × 44100 samples, which is 3 s.
        go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 44100 * (1 + name.Length % 3), 1, 44100, false) };
        return go;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string projectile = null, string hitEffect = null)
    {
        var go = Prefab(name);
        // The model sits under an "attach" child. StaffVisuals.Apply looks for that child and
        // replaces the largest mesh below it.
        var attach = new GameObject("attach"); attach.transform.SetParent(go.transform, false);
        var model = new GameObject(name + "_model"); model.transform.SetParent(attach.transform, false);
        // One triangle, 0.1 m wide and 1.6 m tall. Its bounds' longest axis is y, so StaffVisuals
        // lays a replacement staff along y at 1.6 m.
        var mesh = new Mesh { name = name, vertices = new[] { new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 1.6f, 0.05f), new Vector3(0.05f, 0f, -0.05f) }, triangles = new[] { 0, 1, 2 } };
        mesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = mesh; model.AddComponent<MeshRenderer>().sharedMaterial = Flat(name);
        var drop = go.AddComponent<ItemDrop>(); var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_itemType = type; shared.m_damages.m_blunt = 10f;
        // Every item gets "sfx_sledge_hit" as its trigger effect, which is why the sounds are
        // registered before the items.
        shared.m_triggerEffect = Effects(ZNetScene.instance.GetPrefab("sfx_sledge_hit"));
        // A melee item without a projectile gets its own new hit-sound prefab, such as
        // "sfx_club_hit". That prefab sits under prefabRoot but is not added to ZNetScene.
        if (projectile == null && (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon))
            shared.m_hitEffect = Effects(Sound("sfx_" + name.ToLowerInvariant() + "_hit"));
        if (projectile != null)
        {
            // The projectile prefab is registered in ZNetScene by its own name. Its hit effect is
            // looked up by name and must already exist.
            var shot = Prefab(projectile); var p = shot.AddComponent<Projectile>();
            p.m_hitEffects = Effects(ZNetScene.instance.GetPrefab(hitEffect));
            ZNetScene.instance.AddPrefab(shot);
            shared.m_attack.m_attackType = Attack.AttackType.Projectile; shared.m_attack.m_attackProjectile = shot;
            shared.m_attack.m_triggerEffect = Effects(ZNetScene.instance.GetPrefab("sfx_dragon_coldbreath_start"));
            // Only StaffFireball adds 40 fire damage. Every item also carries the 10 blunt damage
            // set above.
            shared.m_damages.m_fire = name == "StaffFireball" ? 40f : 0f;
        }
        return go;
    }

    static EffectList Effects(GameObject prefab) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };

    static void Use(string prefab, int quality = 0)
    {
        var player = Player.m_localPlayer; var inventory = player.GetInventory();
        // Uses the first inventory item with this prefab name. Only when there is none is a new
        // one carried. An unknown prefab gives null, and the step does nothing more.
        var item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab) ?? Carry(prefab);
        if (item == null) return;
        if (quality > 0) item.m_quality = quality;
        player.UseItem(inventory, item, false);
    }

    /// <summary>Adds the item to the player's inventory, at max quality unless one is given.</summary>
    static ItemDrop.ItemData Carry(string prefab, int quality = 0)
    {
        var source = ObjectDB.instance.GetItemPrefab(prefab);
        if (source == null) { Console.WriteLine("no item prefab " + prefab); return null; }
        // The prefab's item data is cloned, so changing this item's quality leaves the prefab
        // unchanged. A quality of 0 or less means the shared max quality.
        var item = source.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = source; item.m_quality = quality > 0 ? quality : item.m_shared.m_maxQuality;
        Player.m_localPlayer.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>The ridden mount is hit through its seated rider, as the game hits whoever sits on it; WelviVik turns that damage into mount damage.</summary>
    static Character Mount() => Player.m_localPlayer.GetAttachPoint() == null ? null : Player.m_localPlayer;

    /// <summary>The mount's name, health and stamina as the HUD's mount panel shows them (the active panel under the HUD root).</summary>
    static string MountPanel()
    {
        var root = Hud.instance.m_rootObject.transform;
        // The panel is the first active child of the HUD root that has a "HealthText" child.
        var panel = Enumerable.Range(0, root.childCount).Select(root.GetChild).FirstOrDefault(t => t.gameObject.activeInHierarchy && t.Find("HealthText") != null);
        string Text(string name) => panel.Find(name).GetComponent<TMPro.TMP_Text>().text;
        // Text is called only when a panel was found. With no active panel the field reads "-".
        return panel == null ? "-" : Text("Name") + " hp " + Text("HealthText") + " st " + Text("StaminaText");
    }

    static void Hit(Character target, float damage)
    {
        if (target == null) { Console.WriteLine("no target to hit"); return; }
        // The hit lands at the target's centre and points away from the first enemy. It is pure
        // blunt damage with that enemy as the attacker.
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - enemy.transform.position).normalized };
        hit.m_damage.m_blunt = damage; hit.SetAttacker(enemy);
        target.Damage(hit);
    }

    static string Vitals(Character c) =>
        c == null ? "-" : c.m_name + " hp " + c.GetHealth().ToString("0.#") + (c is Player p ? " st " + p.GetStamina().ToString("0.#") : "");

    static string EffectNames(Character c) => string.Join(",", c.GetSEMan().GetStatusEffects().Select(s => s.name));

    static void State(string step)
    {
        // The seat's root is taken as the mount.
        var player = Player.m_localPlayer; var seat = player.GetAttachPoint();
        var root = seat == null ? null : seat.root; var body = root == null ? null : root.GetComponent<Rigidbody>();
        // Altitude is measured from the water level, not from the ground. Speed prefers the root
        // Rigidbody's velocity and falls back to the mountSpeed Run measured.
        string riding = root == null ? "on foot" : "mounted on " + root.name + " at " + root.position + " alt " + (root.position.y - Floating.s_waterLevel).ToString("0.0") + " above sea"
            + " speed " + (body != null ? body.linearVelocity.magnitude : mountSpeed).ToString("0.0");
        // Only active root objects that have particles or a line renderer somewhere below them
        // count. Names are de-duplicated, so several copies show once.
        var effects = StubEngine.GameObjects.Where(g => g && g.activeInHierarchy && g.transform.parent == null && (g.GetComponentInChildren<ParticleSystem>() != null || g.GetComponentInChildren<LineRenderer>() != null))
            .Select(g => g.name).Distinct();
        // The saddle field shows the mesh name of a child MeshFilter named "Fitted riding saddle",
        // or "-". Sounds list active root objects whose AudioSource is playing. The enemy's freeze
        // timer is clamped at 0.
        Console.WriteLine("[" + step + "] t=" + Time.time.ToString("0.00") + " player " + player.transform.position + " " + riding
            + " | " + Vitals(player) + " | mount " + MountPanel() + " | enemy " + Vitals(enemy)
            + " | effects on player: " + EffectNames(player)
            + " | on enemy: " + EffectNames(enemy)
            + " | scene effects: " + string.Join(",", effects)
            + " | saddle " + (root != null ? root.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "Fitted riding saddle").Select(f => f.sharedMesh.name).FirstOrDefault() ?? "-" : "-")
            + " | camera " + Vector3.Distance(GameCamera.instance.transform.position, player.GetEyePoint()).ToString("0.0") + " m from the eyes"
            + " | gui: " + string.Join(",", GUI.Drawn.Where(d => d.kind == "Box").Select(d => d.text))
            + " | sounds: " + string.Join(",", StubEngine.GameObjects.Where(g => g && g.transform.parent == null && g.GetComponent<AudioSource>() != null && g.GetComponent<AudioSource>().isPlaying).Select(g => g.name).Distinct())
            + " | enemy frozen " + Mathf.Max(0f, enemy.m_freezeFrameTimer).ToString("0.0") + "s " + enemy.GetComponent<Rigidbody>().constraints
            + " | enemy at " + enemy.transform.position + " | tornado at: " + string.Join(",", StubEngine.GameObjects.Where(g => g && g.name == "Cinderwing charged fire tornado").Select(g => g.transform.position))
            + " | more enemies: " + string.Join("; ", moreEnemies.Select(e => Vitals(e) + " at " + e.transform.position + " effects " + EffectNames(e))));
    }
}
