/*
 * The start: plays the mod loader's part (BepInEx) and the game's part on the stand-ins in stubs/.
 * It loads the three plug-in assemblies (and the Jotunn stand-in's plug-in in Stubs.dll), orders their plug-ins by [BepInDependency], builds the
 * stand-in world with the vanilla prefabs the plug-ins clone or look up, raises Jotunn's events
 * and runs the frame loop, driven by the steps given on the command line:
 *   hold:KEY[+KEY..]:N   hold keys for N frames (W A S D Shift Space X C Ctrl Alt F7 F8 F9)
 *   tap:KEY              press a key for one frame
 *   attack[:N] / secondary[:N]   hold the left / right mouse button for N frames (default 1)
 *   use:PREFAB           equip or use an item by prefab name (added to the inventory if missing)
 *   hit:player:N / hit:mount:N   the enemy hits the player or the mount for N damage
 *   frames:N             run N frames
 * Arguments starting with '-' are the game's own flags; Environment.GetCommandLineArgs() sees them.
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

public static class Program
{
    static readonly string[] PluginFiles = { "Stubs", "WelviVik", "WayfarersStaff", "PrivateCinderwingNativeFire" };
    static GameObject prefabRoot;
    static Character enemy;

    public static int Main(string[] args)
    {
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "welvivik-start"));
        Physics.StubGravity = true; Debug.Echo = true;
        BuildWorld();
        LoadPlugins();
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Jotunn.Managers.ItemManager.RaiseVanillaItemsAvailable();
        foreach (var item in Jotunn.Managers.ItemManager.Instance.Items) Console.WriteLine("item: " + item.ItemPrefab.name + " (" + item.ItemDrop.m_itemData.m_shared.m_name + ")");
        foreach (var recipe in ObjectDB.instance.m_recipes) Console.WriteLine("recipe: " + recipe.name);
        foreach (var effect in Jotunn.Managers.ItemManager.Instance.StatusEffects) Console.WriteLine("status effect: " + effect.StatusEffect.name);
        Run(1);
        State("start");
        foreach (string step in args.Where(a => !a.StartsWith("-")))
        {
            string[] part = step.Split(':');
            int Count(int index, int fallback) => part.Length > index ? int.Parse(part[index]) : fallback;
            switch (part[0])
            {
                case "hold":
                    var keys = part[1].Split('+').Select(KeyOf).ToArray();
                    foreach (var key in keys) InputStub.Press(key);
                    Run(Count(2, 1));
                    foreach (var key in keys) InputStub.Release(key);
                    break;
                case "tap": InputStub.Tap(KeyOf(part[1])); Run(1); break;
                case "attack": case "secondary":
                    var button = part[0] == "attack" ? MouseButton.Left : MouseButton.Right;
                    InputStub.PressMouse(button); Run(Count(1, 1)); InputStub.ReleaseMouse(button); Run(1);
                    break;
                case "use": Use(part[1]); Run(1); break;
                case "hit": Hit(part[1] == "mount" ? Mount() : Player.m_localPlayer, float.Parse(part[2], System.Globalization.CultureInfo.InvariantCulture)); Run(1); break;
                case "frames": Run(Count(1, 1)); break;
                default: Console.WriteLine("unknown step: " + step); return 2;
            }
            State(step);
        }
        return 0;
    }

    static Key KeyOf(string name) =>
        name == "Shift" ? Key.LeftShift : name == "Ctrl" ? Key.LeftCtrl : name == "Alt" ? Key.LeftAlt : (Key)Enum.Parse(typeof(Key), name, true);

    static void Run(int frames) { for (int i = 0; i < frames; i++) StubEngine.Step(1f / 60f); }

    /// <summary>The loader's part: every BaseUnityPlugin, dependencies first, each on its own GameObject.</summary>
    static void LoadPlugins()
    {
        var types = PluginFiles.Where(f => File.Exists(Path.Combine(AppContext.BaseDirectory, f + ".dll"))).SelectMany(f => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, f + ".dll")).GetTypes())
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        var ordered = new List<Type>();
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
            var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null) { Console.WriteLine("not loading " + plugin.GUID + ": hard dependency " + missing.DependencyGUID + " is not loaded"); continue; }
            Console.WriteLine("loading " + plugin.GUID + " " + plugin.Version);
            var host = new GameObject(plugin.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent(type);
        }
    }

    /// <summary>The game's part: prefab databases, the local player on the ground, an enemy, water, camera and HUD.</summary>
    static void BuildWorld()
    {
        prefabRoot = new GameObject("vanilla prefabs"); prefabRoot.SetActive(false);
        var db = new GameObject("_GameMain");
        db.AddComponent<Game>(); db.AddComponent<ZNet>(); db.AddComponent<AudioMan>(); db.AddComponent<MessageHud>();
        var scene = db.AddComponent<ZNetScene>(); var objects = db.AddComponent<ObjectDB>();
        foreach (string name in new[] { "fx_eikthyr_forwardshockwave", "fx_chainlightning_hit", "vfx_Lightning", "fx_lightningstaffprojectile_hit",
            "fx_chainlightning_spread", "fx_Lightning", "vfx_burning", "vfx_blob_hit", "vfx_blob_attack", "vfx_Hatchling_Hit", "fx_fenring_frost",
            "vfx_poisonarrow_hit", "vfx_frostarrow_hit", "vfx_ColdBall_hit", "fx_hatchling_projectile_hit", "fx_frostarrow_hit",
            "fx_fenring_frost_hand_aoestart", "fx_fenring_frost_hand", "fire_pit", "torch", "bonfire" })
            scene.AddPrefab(Effect(name));
        foreach (string name in new[] { "sfx_jotunwitch_attackblast", "sfx_hatchling_attack", "sfx_blob_attack", "sfx_lox_attack_bite", "sfx_leech_attack_hit",
            "sfx_eikthyr_forwardshockwave", "sfx_dragon_coldbreath", "sfx_wolf_attack_hit", "sfx_wishbone_ping_closer", "sfx_sledge_hit", "sfx_frostarrow_hit",
            "sfx_dragon_coldbreath_trailon", "sfx_dragon_coldbreath_start", "sfx_blob_hit", "sfx_bat_attack", "sfx_bat_alerted" })
            scene.AddPrefab(Sound(name));
        foreach (string name in new[] { "forge", "piece_magetable" })
        { var station = Prefab(name); station.AddComponent<Piece>(); station.AddComponent<CraftingStation>().m_name = "$piece_" + name; scene.AddPrefab(station); }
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
        foreach (var item in items) { objects.m_items.Add(item); scene.AddPrefab(item); }
        foreach (var known in SEMan.s_known.Values) objects.m_StatusEffects.Add(known());

        var ground = new GameObject("ground"); ground.layer = LayerMask.NameToLayer("terrain");
        var box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(400f, 10f, 60f); ground.transform.position = new Vector3(0f, 31f, 0f);
        var seabed = new GameObject("seabed"); seabed.layer = LayerMask.NameToLayer("terrain");
        var bed = seabed.AddComponent<BoxCollider>(); bed.size = new Vector3(400f, 10f, 340f); seabed.transform.position = new Vector3(0f, 15f, 200f);
        var sea = new GameObject("water volume"); sea.layer = LayerMask.NameToLayer("Water");
        var volume = sea.AddComponent<BoxCollider>(); volume.isTrigger = true; volume.size = new Vector3(400f, 10f, 340f); sea.transform.position = new Vector3(0f, Floating.s_waterLevel - 5f, 200f);
        Console.WriteLine("water level " + Floating.s_waterLevel + " from z=30 on");

        new GameObject("GameCamera", typeof(Camera), typeof(GameCamera));
        new GameObject("Hud", typeof(RectTransform), typeof(Hud));
        var player = Body("Player", new Vector3(0f, 36f, 0f), typeof(PlayerController), typeof(Player));
        var vis = player.AddComponent<VisEquipment>();
        vis.m_rightHand = new GameObject("RightHand").transform; vis.m_rightHand.SetParent(player.transform, false); vis.m_rightHand.localPosition = new Vector3(0.3f, 1.2f, 0.2f);
        vis.m_leftHand = new GameObject("LeftHand").transform; vis.m_leftHand.SetParent(player.transform, false); vis.m_leftHand.localPosition = new Vector3(-0.3f, 1.2f, 0.2f);
        vis.m_backTool = new GameObject("BackTool").transform; vis.m_backTool.SetParent(player.transform, false); vis.m_backTool.localPosition = new Vector3(0f, 1.3f, -0.2f);
        player.GetComponent<Player>().m_visEquipment = vis;
        player.GetComponent<Player>().m_name = "Stand-in Viking";
        enemy = Body("Greydwarf", new Vector3(4f, 36f, 8f), typeof(Character)).GetComponent<Character>();
        enemy.m_name = "$enemy_greydwarf";
    }

    static GameObject Body(string name, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name); go.layer = LayerMask.NameToLayer("character"); go.transform.position = position;
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = 1.8f; capsule.radius = 0.5f; capsule.center = new Vector3(0f, 0.9f, 0f);
        var body = go.AddComponent<Rigidbody>(); body.mass = 50f; body.freezeRotation = true;
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(prefabRoot.transform, false); return go; }

    static Material Flat(string name) =>
        new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(4, 4) { name = name }, color = Color.white };

    static GameObject Effect(string name)
    {
        var go = Prefab(name);
        var flames = new GameObject(name.Contains("fire") || name.Contains("burning") || name == "torch" ? "flames" : "particles");
        flames.transform.SetParent(go.transform, false);
        flames.AddComponent<ParticleSystem>();
        flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = Flat(name + " " + flames.name);
        return go;
    }

    static GameObject Sound(string name)
    {
        var go = Prefab(name); go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 44100 * (1 + name.Length % 3), 1, 44100, false) };
        return go;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string projectile = null, string hitEffect = null)
    {
        var go = Prefab(name);
        var attach = new GameObject("attach"); attach.transform.SetParent(go.transform, false);
        var model = new GameObject(name + "_model"); model.transform.SetParent(attach.transform, false);
        var mesh = new Mesh { name = name, vertices = new[] { new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 1.6f, 0.05f), new Vector3(0.05f, 0f, -0.05f) }, triangles = new[] { 0, 1, 2 } };
        mesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = mesh; model.AddComponent<MeshRenderer>().sharedMaterial = Flat(name);
        var drop = go.AddComponent<ItemDrop>(); var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_itemType = type; shared.m_damages.m_blunt = 10f;
        shared.m_triggerEffect = Effects(ZNetScene.instance.GetPrefab("sfx_sledge_hit"));
        if (projectile != null)
        {
            var shot = Prefab(projectile); var p = shot.AddComponent<Projectile>();
            p.m_hitEffects = Effects(ZNetScene.instance.GetPrefab(hitEffect));
            ZNetScene.instance.AddPrefab(shot);
            shared.m_attack.m_attackType = Attack.AttackType.Projectile; shared.m_attack.m_attackProjectile = shot;
            shared.m_attack.m_triggerEffect = Effects(ZNetScene.instance.GetPrefab("sfx_dragon_coldbreath_start"));
            shared.m_damages.m_fire = name == "StaffFireball" ? 40f : 0f;
        }
        return go;
    }

    static EffectList Effects(GameObject prefab) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };

    static void Use(string prefab)
    {
        var player = Player.m_localPlayer; var inventory = player.GetInventory();
        var item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        if (item == null)
        {
            var source = ObjectDB.instance.GetItemPrefab(prefab);
            if (source == null) { Console.WriteLine("no item prefab " + prefab); return; }
            item = source.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = source; item.m_quality = item.m_shared.m_maxQuality;
            inventory.AddItem(item);
        }
        player.UseItem(inventory, item, false);
    }

    static Character Mount()
    {
        var seat = Player.m_localPlayer.GetAttachPoint();
        return seat == null ? null : seat.GetComponentInParent<Character>();
    }

    static void Hit(Character target, float damage)
    {
        if (target == null) { Console.WriteLine("no target to hit"); return; }
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - enemy.transform.position).normalized };
        hit.m_damage.m_damage = damage; hit.SetAttacker(enemy);
        target.Damage(hit);
    }

    static string Vitals(Character c) =>
        c == null ? "-" : c.m_name + " hp " + c.GetHealth().ToString("0.#") + (c is Player p ? " st " + p.GetStamina().ToString("0.#") : "");

    static void State(string step)
    {
        var player = Player.m_localPlayer; var mount = Mount(); var seat = player.GetAttachPoint();
        var root = seat == null ? null : seat.root; var body = root == null ? null : root.GetComponent<Rigidbody>();
        string riding = root == null ? "on foot" : "mounted on " + root.name + " at " + root.position + " alt " + (root.position.y - Floating.s_waterLevel).ToString("0.0") + " above sea"
            + " speed " + (body != null ? body.linearVelocity.magnitude.ToString("0.0") : "?");
        var effects = StubEngine.GameObjects.Where(g => g && g.activeInHierarchy && g.transform.parent == null && (g.GetComponentInChildren<ParticleSystem>() != null || g.GetComponentInChildren<LineRenderer>() != null))
            .Select(g => g.name).Distinct();
        Console.WriteLine("[" + step + "] t=" + Time.time.ToString("0.00") + " player " + player.transform.position + " " + riding
            + " | " + Vitals(player) + " | mount " + Vitals(mount) + " | enemy " + Vitals(enemy)
            + " | effects on player: " + string.Join(",", player.GetSEMan().GetStatusEffects().Select(s => s.name))
            + " | on enemy: " + string.Join(",", enemy.GetSEMan().GetStatusEffects().Select(s => s.name))
            + " | scene effects: " + string.Join(",", effects)
            + " | enemy at " + enemy.transform.position + " | tornado at: " + string.Join(",", StubEngine.GameObjects.Where(g => g && g.name == "Cinderwing charged fire tornado").Select(g => g.transform.position)));
    }
}
