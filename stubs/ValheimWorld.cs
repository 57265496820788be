// Stand-in for the game's world side (prefab databases, projectiles, effects, HUD, camera, audio, weather): simple data and rules, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Deterministic string hash (same value in every run), used as the name key of prefabs and status effects.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            // A null string gives 0 in this stub, while the game's own method has no null check
            // and throws a NullReferenceException.
            if (str == null) return 0;
            // This loop hashes every character up to the string's length, while the game's method
            // stops at the first '\0' character, so strings that hold one can hash differently
            // here.
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string s_saveDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-saves");
    public static void SetSaveDataPath(string path) { s_saveDataPath = path; }
    public static string GetSaveDataPath() => s_saveDataPath;
}

/// <summary>Game session: one instance while a world is loaded; the stamina rate scales all stamina use.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRate = 1f;
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>All network prefabs by name. Prefabs can be listed in m_prefabs or added with AddPrefab.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public virtual void Awake() { instance = this; foreach (var p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public void AddPrefab(GameObject prefab) { if (!prefab) return; if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) && p ? p : m_prefabs.FirstOrDefault(x => x && x.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public List<string> GetPrefabNames() => m_prefabs.Where(p => p).Select(p => p.name).Concat(m_namedPrefabs.Values.Where(p => p).Select(p => p.name)).Distinct().ToList();
}

/// <summary>Item prefabs, recipes and status effects of the world.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Piece : MonoBehaviour
{
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A list of effect prefabs spawned together (particles, sounds, lights).</summary>
[Serializable]
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true, m_attach, m_scale; public int m_variant = -1; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab);
    /// <summary>Spawns a clone of every enabled prefab (of the variant, if one is given) at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab || variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale && scale != 1f) go.transform.localScale *= scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>Plays one of its clips on the AudioSource beside it when it wakes.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public virtual void Awake()
    {
        var source = GetComponent<AudioSource>();
        if (source == null || m_audioClips == null || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        source.volume *= AudioMan.GetSFXVolume();
        source.Play();
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public static float s_sfxVolume = 1f;
    public AudioClip m_windAudio;
    public static float GetSFXVolume() => s_sfxVolume;
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
}

[Serializable] public class EnvSetup { public string m_name = ""; public AudioClip m_ambientLoop; public float m_windMin, m_windMax = 1f; public bool m_isWet; }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Area damage: when it starts it plays its effect and hits every character in range except its owner, then goes away after m_ttl.</summary>
public class Aoe : MonoBehaviour
{
    public EffectList m_initiateEffect = new EffectList();
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f, m_ttl = 4f;
    public Character m_owner;
    public List<Character> m_hitList = new List<Character>();
    public void Setup(Character owner) { m_owner = owner; }
    public virtual void Start()
    {
        m_initiateEffect?.Create(transform.position, transform.rotation);
        if (m_damage.GetTotalDamage() > 0f)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(transform.position, m_radius, near);
            foreach (var c in near)
            {
                if (c == null || c == m_owner || c.IsDead() || m_hitList.Contains(c) || m_owner != null && !BaseAI.IsEnemy(m_owner, c)) continue;
                m_hitList.Add(c);
                var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dir = (c.GetCenterPoint() - transform.position).normalized };
                hit.SetAttacker(m_owner);
                c.Damage(hit);
            }
        }
        if (m_ttl > 0f) Destroy(gameObject, m_ttl);
    }
}

/// <summary>
/// A flying shot: each physics step it moves by its velocity (with gravity), sweeps the path for colliders,
/// and on the first one that is not its owner's calls OnHit, which damages the character hit (or all in m_aoe),
/// spawns its hit effects and m_spawnOnHit, and destroys the shot. It is removed unhit after m_ttl seconds.
/// </summary>
public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData, m_hitData;
    public ItemDrop.ItemData m_weapon, m_ammo;
    public float m_hitNoise, m_gravity, m_ttl = 4f, m_rayRadius = 0.1f, m_aoe, m_time;
    public bool m_didHit, m_canHitWater = true;
    public int m_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList(), m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_hitNoise = hitNoise; m_originalHitData = hitData; m_hitData = hitData != null ? hitData.Clone() : new HitData();
        m_weapon = item; m_ammo = ammo;
        if (velocity.sqrMagnitude > 1E-6f) transform.rotation = Quaternion.LookRotation(velocity);
    }
    public Vector3 GetVelocity() => m_vel;
    public virtual void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        if (m_time > m_ttl) { Destroy(gameObject); return; }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        float distance = step.magnitude;
        if (distance < 1E-6f) return;
        var hits = Physics.SphereCastAll(from, m_rayRadius, step / distance, distance, m_rayMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance);
        foreach (var h in hits)
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            var who = h.collider.GetComponentInParent<Character>();
            if (who != null && who == m_owner) continue;
            OnHit(h.collider, h.distance > 0f ? h.point : from, false, h.normal);
            return;
        }
        Vector3 to = from + step;
        float level = Floating.GetLiquidLevel(to);
        if (m_canHitWater && from.y >= level && to.y < level)
        {
            float t = (from.y - level) / Mathf.Max(1E-6f, from.y - to.y);
            OnHit(null, Vector3.Lerp(from, to, t), true, Vector3.up);
            return;
        }
        transform.position = to;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        transform.position = hitPoint;
        Vector3 dir = m_vel.sqrMagnitude > 1E-6f ? m_vel.normalized : transform.forward;
        var targets = new List<Character>();
        if (m_aoe > 0f) Character.GetCharactersInRange(hitPoint, m_aoe, targets);
        else if (collider != null) { var c = collider.GetComponentInParent<Character>(); if (c != null) targets.Add(c); }
        foreach (var c in targets)
        {
            if (c == null || c == m_owner || c.IsDead() || m_owner != null && !BaseAI.IsEnemy(m_owner, c)) continue;
            var hit = m_hitData.Clone();
            hit.m_point = hitPoint; hit.m_dir = dir;
            c.Damage(hit);
        }
        Quaternion facing = normal.sqrMagnitude > 1E-6f ? Quaternion.LookRotation(normal) : Quaternion.identity;
        (water ? m_hitWaterEffects : m_hitEffects)?.Create(hitPoint, facing);
        m_spawnOnHitEffects?.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null)
        {
            var spawned = Instantiate(m_spawnOnHit, hitPoint, Quaternion.LookRotation(dir));
            foreach (var aoe in spawned.GetComponentsInChildren<Aoe>(true)) aoe.Setup(m_owner);
        }
        Destroy(gameObject);
    }
}

/// <summary>A horizontal fill bar: the bar's width is the value's share of the maximum.</summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f, m_value = 1f, m_maxValue = 1f;
    public Color m_color = Color.white;
    public void SetValue(float value) { m_value = Mathf.Clamp(value, 0f, m_maxValue); if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * GetValue(), m_bar.sizeDelta.y); }
    public void SetMaxValue(float max) { m_maxValue = Mathf.Max(0f, max); SetValue(m_value); }
    public float GetValue() => m_maxValue > 0f ? m_value / m_maxValue : 0f;
    public void SetColor(Color color) { m_color = color; }
}

/// <summary>The player's HUD. Awake builds any widget not assigned yet; the native mount panel is shown only while riding a native saddle, which this world has none of.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject, m_mountPanel;
    public RectTransform m_healthBarRoot, m_foodBarRoot;
    public GuiBar m_mountHealthBarFast, m_mountHealthBarSlow, m_mountStaminaBar;
    public TMPro.TMP_Text m_mountHealthText, m_mountStaminaText, m_mountNameText;
    public UnityEngine.UI.Image m_mountIcon;
    public Character m_nativeMount;
    static GameObject Child(Transform parent, string name) { var go = new GameObject(name); go.AddComponent<RectTransform>(); go.transform.SetParent(parent, false); return go; }
    static GuiBar Bar(Transform parent, string name) { var bar = Child(parent, name).AddComponent<GuiBar>(); bar.m_bar = (RectTransform)Child(bar.transform, "bar").transform; return bar; }
    public virtual void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = Child(transform, "hudroot");
        var root = m_rootObject.transform;
        if (m_healthBarRoot == null) m_healthBarRoot = (RectTransform)Child(root, "healthpanel").transform;
        if (m_foodBarRoot == null) m_foodBarRoot = (RectTransform)Child(root, "foodpanel").transform;
        if (m_mountPanel == null)
        {
            m_mountPanel = Child(root, "MountPanel");
            var p = m_mountPanel.transform;
            m_mountHealthBarSlow = Bar(p, "HealthSlow"); m_mountHealthBarFast = Bar(p, "HealthFast"); m_mountStaminaBar = Bar(p, "Stamina");
            m_mountHealthText = Child(p, "HealthText").AddComponent<TMPro.TextMeshProUGUI>();
            m_mountStaminaText = Child(p, "StaminaText").AddComponent<TMPro.TextMeshProUGUI>();
            m_mountNameText = Child(p, "Name").AddComponent<TMPro.TextMeshProUGUI>();
            m_mountIcon = Child(p, "Icon").AddComponent<UnityEngine.UI.Image>();
            m_mountPanel.SetActive(false);
        }
    }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;
    public virtual void Update() { UpdateMount(Player.m_localPlayer, Time.deltaTime); }
    public void UpdateMount(Player player, float dt)
    {
        bool riding = player != null && !player.IsDead() && m_nativeMount != null && !m_nativeMount.IsDead();
        if (m_mountPanel != null && m_mountPanel.activeSelf != riding) m_mountPanel.SetActive(riding);
        if (!riding) return;
        float health = m_nativeMount.GetHealthPercentage();
        m_mountHealthBarFast?.SetValue(health); m_mountHealthBarSlow?.SetValue(health);
        if (m_mountHealthText != null) m_mountHealthText.text = Mathf.CeilToInt(m_nativeMount.GetHealth()).ToString();
        if (m_mountNameText != null) m_mountNameText.text = m_nativeMount.m_name;
    }
}

/// <summary>Messages to the player; each is also written to the console.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (amount > 0) text += " x" + amount;
        m_messages.Add((type, text));
        Console.WriteLine("[" + type + "] " + text);
    }
}

/// <summary>
/// Third-person camera behind the local player: each late update it zooms by the mouse wheel (120 a notch, a metre
/// a notch), asks GetCameraPosition for the place m_distance back along the look direction from the eye point, and moves there.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f, m_zoomSens = 10f, m_height = 0.3f;
    public bool m_freeFly;
    public Camera m_camera;
    public virtual void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public virtual void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }
    public void Zoom(float delta) { m_distance = Mathf.Clamp(m_distance - delta * m_zoomSens, m_minDistance, m_maxDistance); }
    public void UpdateCamera(float dt)
    {
        if (m_freeFly || Player.m_localPlayer == null) return;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse != null) Zoom(mouse.scroll.ReadValue().y / 1200f);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { pos = transform.position; rot = transform.rotation; return; }
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 1E-6f) look = player.transform.forward;
        rot = Quaternion.LookRotation(look);
        Vector3 eye = player.GetEyePoint() + Vector3.up * m_height;
        pos = eye - look.normalized * m_distance;
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is only available between Load and Release.</summary>
    [Serializable]
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T m_asset;
        public int m_loadCount;
        public SoftReference(T asset) { m_asset = asset; m_loadCount = 0; }
        public bool IsValid => !(m_asset is null);
        public bool IsLoaded => m_loadCount > 0;
        public void Load() { m_loadCount++; }
        public void Release() { if (m_loadCount > 0) m_loadCount--; }
        public T Asset => m_loadCount > 0 ? m_asset : null;
    }
}

/// <summary>The weather's thunder: the effect it plays.</summary>
public class Thunder : MonoBehaviour { public EffectList m_thunderEffect = new EffectList(); }

namespace GUIFramework
{
    /// <summary>The game's GUI manager (only named here).</summary>
    public class GUIManager : MonoBehaviour { }
}
