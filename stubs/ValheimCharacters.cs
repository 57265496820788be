// Stand-in for the game's character side (characters, hits, status effects, items, network views): simple data and rules, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Poisoned, Burning }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float f) { m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f; }
        /// <summary>Armor lowers the physical and elemental damage together: by the armor while they reach twice the armor, else to damage² / (4 × armor).</summary>
        public void ApplyArmor(float armor)
        {
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (armor <= 0f || total <= 0f) return;
            float f = (total < armor * 2f ? total * total / (armor * 4f) : total - armor) / total;
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
        public void Add(DamageTypes o, int times = 1) { m_damage += o.m_damage * times; m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times; m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times; m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times; }
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f, m_backstabBonus = 1f;
    public bool m_dodgeable, m_blockable, m_ranged;
    public int m_variant, m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public Character m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride }
}

public class ZDO
{
    public Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void Set(string key, object value) { m_values[key] = value; }
    public int GetInt(string key, int d = 0) => m_values.TryGetValue(key, out var v) && v is int i ? i : d;
    public float GetFloat(string key, float d = 0f) => m_values.TryGetValue(key, out var v) && v is float f ? f : d;
    public bool GetBool(string key, bool d = false) => m_values.TryGetValue(key, out var v) && v is bool b ? b : d;
    public string GetString(string key, string d = "") => m_values.TryGetValue(key, out var v) && v is string s ? s : d;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool m_owner = true;
    public bool IsValid() => m_zdo != null && gameObject != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer = true;
    public bool m_isServer = true, m_openServer;
    public List<object> m_peers = new List<object>();
    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public static bool IsOpenServer() => instance != null && instance.m_openServer;
    public List<object> GetPeers() => m_peers;
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    public static float s_waterLevel = 30f; // flat sea level of the stand-in world
    /// <summary>The sea level where the point lies inside a water volume (a collider on the "Water" layer), else -10000 as for no liquid.</summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        if (type == LiquidType.Tar) return -10000f;
        int water = LayerMask.NameToLayer("Water");
        foreach (var volume in Physics.StubColliders(1 << water, QueryTriggerInteraction.Collide)) if (volume.StubDistance(point) <= 0f) return s_waterLevel;
        return -10000f;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "", m_category = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public Character m_character;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    public bool m_isNew = true;
    public int NameHash() => name.GetStableHashCode();
    public virtual StatusEffect Clone() { var c = (StatusEffect)MemberwiseClone(); c.m_character = null; c.m_time = 0f; return c; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() { m_time = 0f; }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void Stop() { }
    public virtual void OnDestroy() { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier, m_swimSpeedModifier, m_addArmor, m_staminaRegenMultiplier = 1f;
    public override void ModifyArmorMods(ref float armor) { armor += m_addArmor; }
    public override void ModifySpeed(float baseSpeed, ref float speed) { speed += baseSpeed * (m_character != null && m_character.IsSwimming() ? m_swimSpeedModifier : m_speedModifier); }
}

/// <summary>Fire (and spirit) damage dealt over time, one tick a second, while any is left.</summary>
public class SE_Burning : StatusEffect
{
    public float m_fireDamageLeft, m_spiritDamageLeft, m_fireDamagePerHit, m_spiritDamagePerHit, m_damageInterval = 1f, m_timer;
    public SE_Burning() { m_ttl = 5f; }
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.CeilToInt(m_ttl / m_damageInterval);
        if (damage / ticks < 0.2f && m_fireDamageLeft <= 0f) return false;
        m_fireDamageLeft += damage; m_fireDamagePerHit = m_fireDamageLeft / ticks; ResetTime(); return true;
    }
    public bool AddSpiritDamage(float damage)
    {
        int ticks = Mathf.CeilToInt(m_ttl / m_damageInterval);
        m_spiritDamageLeft += damage; m_spiritDamagePerHit = m_spiritDamageLeft / ticks; ResetTime(); return true;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        float fire = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft), spirit = Mathf.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
        m_fireDamageLeft -= fire; m_spiritDamageLeft -= spirit;
        m_character.ApplyDamage(fire + spirit, hit);
        if (m_fireDamageLeft <= 0.001f && m_spiritDamageLeft <= 0.001f) m_time = m_ttl + 1f;
    }
}

/// <summary>Poison dealt over time, one tick a second.</summary>
public class SE_Poison : StatusEffect
{
    public float m_damageLeft, m_damagePerHit, m_timer;
    public SE_Poison() { m_ttl = 8f; }
    public void AddDamage(float damage) { m_damageLeft += damage; m_damagePerHit = m_damageLeft / Mathf.Max(1f, m_ttl); ResetTime(); }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < 1f) return;
        m_timer -= 1f;
        float d = Mathf.Min(m_damagePerHit, m_damageLeft); m_damageLeft -= d;
        m_character.ApplyDamage(d, new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned });
        if (m_damageLeft <= 0.001f) m_time = m_ttl + 1f;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    /// <summary>Effects that can be added by name hash alone (the stand-in for the object database's list).</summary>
    public static readonly Dictionary<int, Func<StatusEffect>> s_known = new Dictionary<int, Func<StatusEffect>>
    {
        [s_statusEffectBurning] = () => { var s = ScriptableObject.CreateInstance<SE_Burning>(); s.name = "Burning"; s.m_name = "Burning"; return s; },
        [s_statusEffectPoison] = () => { var s = ScriptableObject.CreateInstance<SE_Poison>(); s.name = "Poison"; s.m_name = "Poison"; return s; },
    };
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(StatusEffect se) => se == null ? null : GetStatusEffect(se.NameHash());
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (se == null && s_known.TryGetValue(nameHash, out var make)) se = make();
        return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect se, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (se == null || m_character.IsDead()) return null;
        var existing = GetStatusEffect(se.NameHash());
        if (existing != null) { if (resetTime) { existing.ResetTime(); existing.SetLevel(itemLevel, skillLevel); } return existing; }
        var copy = se.Clone(); copy.name = se.name;
        m_statusEffects.Add(copy); copy.Setup(m_character); copy.SetLevel(itemLevel, skillLevel);
        return copy;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop(); m_statusEffects.Remove(se); se.OnDestroy(); return true;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray()) { se.UpdateStatusEffect(dt); if (se.IsDone()) RemoveStatusEffect(se.NameHash(), true); }
    }
    public void ModifyArmor(ref float armor) { foreach (var se in m_statusEffects) se.ModifyArmorMods(ref armor); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hit) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hit); }
    public void ModifySpeed(float baseSpeed, ref float speed) { foreach (var se in m_statusEffects.ToArray()) se.ModifySpeed(baseSpeed, ref speed); }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, Dverger }
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_tamed, m_flying;
    public float m_health = 100f, m_maxHealth = 100f, m_height = 1.8f, m_radius = 0.5f, m_swimDepth = 1.5f, m_speed = 5f, m_swimSpeed = 2f;
    [NonSerialized] public bool m_onGround = true, m_dead, m_staggering, m_blocking, m_teleporting, m_sitting;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Vector3 m_lastGroundNormal = Vector3.up, m_lookDir = Vector3.forward, m_moveDir;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public float m_freezeFrameTimer;
    [NonSerialized] public Animator m_freezeAnimator;
    public Character() { m_seman = new SEMan(this); }
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_health = m_maxHealth;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    public virtual void FixedUpdate() { float dt = Time.fixedDeltaTime; m_seman.Update(dt); UpdateFreezeFrame(dt); UpdateGround(); UpdateMotion(dt); }
    static int s_groundMask;
    /// <summary>A body is on the ground while solid ground (not characters) lies within 0.2 m under its feet; a body that falls or is lifted off is not.</summary>
    public void UpdateGround()
    {
        if (m_body == null) return;
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_onGround = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f, s_groundMask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>Stops the character's animation (animator speed 0) and motion for the given time; a new call restarts the timer.</summary>
    public void FreezeFrame(float duration)
    {
        m_freezeFrameTimer = duration;
        m_freezeAnimator = GetComponentInChildren<Animator>();
        if (m_freezeAnimator != null) m_freezeAnimator.speed = 0f;
    }
    public void UpdateFreezeFrame(float dt)
    {
        if (m_freezeFrameTimer <= 0f) return;
        m_freezeFrameTimer -= dt;
        if (m_freezeFrameTimer <= 0f && m_freezeAnimator != null) { m_freezeAnimator.speed = 1f; m_freezeAnimator = null; }
    }
    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters) if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }
    /// <summary>Drives the body toward the wanted move direction at the (status-modified) speed; swimming goes through OnSwimming.</summary>
    public void UpdateMotion(float dt)
    {
        if (m_body == null || IsDead() || IsAttached() || m_freezeFrameTimer > 0f) return;
        bool swim = IsSwimming();
        // Speed comes only from m_speed or m_swimSpeed plus status effects; the run, crouch and
        // jump flags from SetControls change nothing here, unlike the game, where running is
        // faster and jumping lifts the body.
        float baseSpeed = swim ? m_swimSpeed : m_speed, speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed);
        Vector3 v = m_body.linearVelocity, want = m_moveDir * Mathf.Max(0f, speed);
        if (swim) OnSwimming(want, dt);
        m_body.linearVelocity = new Vector3(want.x, swim ? 0f : v.y, want.z);
        if (want.sqrMagnitude > 0.01f) m_lookDir = want.normalized;
    }
    public virtual void OnSwimming(Vector3 targetVel, float dt) { }
    /// <summary>
    /// Calls RPC_Damage directly on this object, whereas the game sends the hit through the network
    /// view to the object's owner.
    /// </summary>
    public void Damage(HitData hit) { if (m_nview == null || m_nview.IsValid()) RPC_Damage(0L, hit); }
    /// <summary>Direct damage lands at once; fire and poison go into burning / poison effects that tick.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        // Body armor is the only reduction here; the game also weighs blocking, stagger and the
        // character's damage resistances before health is lost.
        hit.m_damage.ApplyArmor(GetBodyArmor());
        float poison = hit.m_damage.m_poison;
        float fire = hit.m_damage.m_fire;
        var d = hit.m_damage;
        float direct = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe + d.m_frost + d.m_lightning + d.m_spirit;
        if (m_body != null && hit.m_pushForce > 0f) m_body.linearVelocity += hit.m_dir.normalized * (hit.m_pushForce / Mathf.Max(1f, GetMass() * 0.1f));
        ApplyDamage(direct, hit);
        if (IsDead()) return;
        if (fire > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning) is SE_Burning burning) burning.AddFireDamage(fire);
        if (poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison p) p.AddDamage(poison);
    }
    /// <summary>Worn items' armor with the status effects' changes; only players wear any.</summary>
    public virtual float GetBodyArmor() => 0f;
    public virtual void ApplyDamage(float damage, HitData hit)
    {
        if (IsDead() || damage <= 0f) return;
        SetHealth(m_health - damage);
        if (m_health <= 0f) OnDeath();
    }
    public virtual void OnDeath() { m_dead = true; }
    public float GetHealth() => m_health;
    public void SetHealth(float health) { m_health = Mathf.Clamp(health, 0f, m_maxHealth); }
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(m_health + hp); }
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; m_health = Mathf.Min(m_health, health); }
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_health / m_maxHealth : 0f;
    public bool IsDead() => m_dead || m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (m_height * 0.9f);
    public float GetHeight() => m_height;
    public float GetRadius() => m_radius;
    public float GetMass() => m_body != null ? m_body.mass : 50f;
    public Vector3 GetLookDir() => m_lookDir;
    public bool IsOnGround() => m_onGround && !IsSwimming();
    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position);
    public bool InWater() => transform.position.y < GetLiquidLevel();
    public bool IsSwimming() => transform.position.y + m_swimDepth < GetLiquidLevel();
    public bool IsDebugFlying() => m_flying;
    public bool IsStaggering() => m_staggering;
    public bool IsBlocking() => m_blocking;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSitting() => m_sitting;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public static class BaseAI
{
    /// <summary>Players and tamed creatures are on one side; other factions are hostile to them and to each other only when one is a boss.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayerSide = a.m_faction == Character.Faction.Players || a.IsTamed(), bPlayerSide = b.m_faction == Character.Faction.Players || b.IsTamed();
        if (aPlayerSide != bPlayerSide) return true;
        return !aPlayerSide && a.m_faction != b.m_faction && (a.m_faction == Character.Faction.Boss || b.m_faction == Character.Faction.Boss);
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// Only appends, with no grid, stacking or weight, unlike the game's inventory, which places
    /// items on a width-by-height grid and merges stacks.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) { if (item == null) return false; m_inventory.Add(item); return true; }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public virtual void Awake() { if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject; }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torso, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1, m_maxStackSize = 1;
            public bool m_useDurability = true;
            public float m_maxDurability = 100f, m_attackForce = 30f, m_armor;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        /// <summary>Base damage plus the per-level damage for every quality above 1; world level adds nothing here.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { var d = m_shared.m_damages; d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1)); return d; }
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDamage = true)
        {
            var sb = new System.Text.StringBuilder(item.m_shared.m_description);
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("Quality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability) sb.Append("\nDurability: ").Append(Mathf.CeilToInt(item.m_durability));
            if (showDamage && item.IsWeapon()) sb.Append("\nDamage: ").Append(item.GetDamage(qualityLevel, worldLevel).GetTotalDamage().ToString("0.#"));
            if (item.m_shared.m_armor > 0f) sb.Append("\nArmor: ").Append(item.m_shared.m_armor.ToString("0.#"));
            return sb.ToString();
        }
    }
}

/// <summary>One swing or shot: Start checks and pays its cost, OnAttackTrigger fires at m_triggerTime, the attack ends at m_duration.</summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 1.5f, m_attackAngle = 90f, m_attackHeight = 1f, m_attackStamina = 10f, m_attackEitr, m_projectileVel = 20f, m_triggerTime = 0.3f, m_duration = 0.6f, m_damageMultiplier = 1f;
    public GameObject m_attackProjectile;
    public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_triggered;
    public Attack Clone() => (Attack)MemberwiseClone();
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // Only stamina is checked and paid; m_attackEitr is never charged, while in the game an
        // attack with an eitr cost needs and spends eitr.
        if (character is Player p && !p.HaveStamina(m_attackStamina)) return false;
        m_character = character; m_weapon = weapon; m_time = 0f; m_triggered = false;
        if (character is Player pl) pl.UseStamina(m_attackStamina);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }
    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime) { m_triggered = true; OnAttackTrigger(); }
    }
    public bool IsDone() => m_time >= m_duration;
    public void OnAttackTrigger()
    {
        if (m_character == null) return;
        m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_attackType == AttackType.Projectile || m_attackProjectile != null) FireProjectile(); else DoMeleeAttack();
    }
    public HitData MakeHit()
    {
        var hit = new HitData { m_damage = m_weapon != null ? m_weapon.GetDamage() : default, m_pushForce = m_weapon != null ? m_weapon.m_shared.m_attackForce : 0f, m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None, m_dodgeable = true, m_blockable = true };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }
    public void FireProjectile()
    {
        Vector3 dir = m_character.GetLookDir(), from = m_character.GetEyePoint() + dir * 0.5f;
        var shot = UnityEngine.Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
        var hit = MakeHit(); hit.m_ranged = true; hit.m_point = from; hit.m_dir = dir;
        shot.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, 0f, hit, m_weapon, null);
    }
    /// <summary>Hits every character within range and inside the frontal angle of the look direction.</summary>
    public void DoMeleeAttack()
    {
        Vector3 center = m_character.GetCenterPoint(), look = m_character.GetLookDir();
        var near = new List<Character>();
        // Only Characters from the shared list are candidates; the game's melee sweeps colliders
        // and also damages destructibles such as trees, rocks and build pieces.
        Character.GetCharactersInRange(center, m_attackRange + 1f, near);
        foreach (var c in near)
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - center;
            if (to.magnitude - c.GetRadius() > m_attackRange || Mathf.Abs(to.y) > m_attackHeight + c.GetHeight() * 0.5f) continue;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(new Vector3(look.x, 0f, look.z), flat) > m_attackAngle * 0.5f) continue;
            var hit = MakeHit(); hit.m_point = c.GetCenterPoint(); hit.m_dir = to.normalized;
            c.Damage(hit);
            if (m_weapon != null) m_weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        }
    }
}

/// <summary>Shows the humanoid's hand items: UpdateVisuals clones the equipped items' prefabs into the hands (or onto the back when hidden).</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand, m_backTool;
    [NonSerialized] public ItemDrop.ItemData m_rightItemData, m_leftItemData, m_rightBackItemData;
    [NonSerialized] public GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance;
    [NonSerialized] public int m_currentRightItemQuality, m_currentLeftItemQuality, m_currentRightBackItemQuality;
    public virtual void LateUpdate() { UpdateVisuals(); }
    public void UpdateVisuals()
    {
        Swap(ref m_rightItemInstance, ref m_currentRightItemQuality, m_rightItemData, m_rightHand);
        Swap(ref m_leftItemInstance, ref m_currentLeftItemQuality, m_leftItemData, m_leftHand);
        Swap(ref m_rightBackItemInstance, ref m_currentRightBackItemQuality, m_rightBackItemData, m_backTool);
    }
    static void Swap(ref GameObject instance, ref int quality, ItemDrop.ItemData item, Transform hand)
    {
        GameObject prefab = item?.m_dropPrefab;
        string wanted = prefab != null ? prefab.name + "(Clone)" : null;
        if (instance != null && (wanted == null || instance.name != wanted)) { UnityEngine.Object.Destroy(instance); instance = null; }
        if (instance == null && prefab != null) instance = UnityEngine.Object.Instantiate(prefab, hand);
        quality = item != null ? item.m_quality : 0;
    }
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new Inventory();
    [NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public VisEquipment m_visEquipment;
    public override void Awake() { base.Awake(); m_visEquipment = GetComponent<VisEquipment>(); }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
    }
    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;
    public override bool InAttack() => m_currentAttack != null;
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsAttached()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        var attack = template.Clone();
        if (target != null) m_lookDir = (target.GetCenterPoint() - GetCenterPoint()).normalized;
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
    /// <summary>Equippable items toggle on/off; others are not used by the stand-in.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item) || !item.IsEquipable()) return;
        if (item.m_equipped) UnequipItem(item); else EquipItem(item);
    }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        var type = item.m_shared.m_itemType;
        // Any equipable item other than a shield, bow or two-handed weapon, armor included,
        // replaces the right-hand item, unlike the game, which keeps separate helmet, chest, legs,
        // shoulder and utility slots.
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Bow) { UnequipItem(m_leftItem); m_leftItem = item; }
        else if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) { UnequipItem(m_rightItem); UnequipItem(m_leftItem); m_rightItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        SetupVisEquipment();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect);
        SetupVisEquipment();
    }
    public void HideHandItems() { if (m_rightItem == null && m_leftItem == null) return; var r = m_rightItem; var l = m_leftItem; UnequipItem(r); UnequipItem(l); m_hiddenRightItem = r; m_hiddenLeftItem = l; SetupVisEquipment(); }
    public void ShowHandItems() { var r = m_hiddenRightItem; var l = m_hiddenLeftItem; m_hiddenRightItem = m_hiddenLeftItem = null; if (r != null) EquipItem(r); if (l != null) EquipItem(l); }
    public void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.m_rightItemData = m_rightItem; m_visEquipment.m_leftItemData = m_leftItem; m_visEquipment.m_rightBackItemData = m_hiddenRightItem;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_swimStaminaDrainPerSec = 5f;
    public EffectList m_dodgeEffects = new EffectList();
    public SoftReferenceableAssets.SoftReference<GameObject> m_valkyrie;
    [NonSerialized] public float m_stamina = 100f, m_staminaRegenTimer, m_queuedAttackTimer, m_queuedSecondAttackTimer;
    [NonSerialized] public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_run, m_crouch, m_dodge, m_jump, m_inDodge, m_sleeping, m_placeMode, m_attached;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public Vector3 m_detachOffset;
    [NonSerialized] public string m_attachAnimation = "";
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Player() { m_faction = Faction.Players; }
    public override void Awake() { base.Awake(); m_stamina = m_maxStamina; }
    public virtual void Start() { if (m_localPlayer == null) m_localPlayer = this; }
    public override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }
    public virtual void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && TakeInput()) PlayerAttackInput(dt);
        UpdateEnvStatusEffects(dt);
        if ((m_staminaRegenTimer -= dt) <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_attached && m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
    public override bool IsPlayer() => true;
    public override float GetBodyArmor()
    {
        float armor = m_inventory.GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_armor);
        m_seman.ModifyArmor(ref armor);
        return armor;
    }
    public bool TakeInput() => true;
    [NonSerialized] public float m_lookYaw, m_lookPitch;
    /// <summary>Turns the look direction by the mouse delta (degrees): x is yaw, y is pitch (clamped to +-89).</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x; m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward;
    }
    /// <summary>Stores this frame's control state; attack presses are queued for half a second.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsAttached()) movedir = Vector3.zero;
        m_moveDir = movedir; m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold; m_jump = jump; m_crouch = crouch; m_run = run; m_dodge = dodge;
        if (attack) m_queuedAttackTimer = 0.5f;
        if (secondaryAttack) m_queuedSecondAttackTimer = 0.5f;
    }
    public void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        m_queuedAttackTimer -= dt; m_queuedSecondAttackTimer -= dt;
        if ((m_attack || m_attackHold || m_queuedAttackTimer > 0f) && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        else if ((m_secondaryAttack || m_secondaryAttackHold || m_queuedSecondAttackTimer > 0f) && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }
    /// <summary>Water puts out burning.</summary>
    public void UpdateEnvStatusEffects(float dt) { if (InWater()) m_seman.RemoveStatusEffect(SEMan.s_statusEffectBurning, true); }
    /// <summary>Swimming with a wanted velocity costs stamina; drowning is not simulated.</summary>
    public override void OnSwimming(Vector3 targetVel, float dt) { if (targetVel.magnitude > 0.1f) UseStamina(m_swimStaminaDrainPerSec * dt); }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount || amount <= 0f;
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public bool InPlaceMode() => m_placeMode;
    public bool IsSleeping() => m_sleeping;
    public override bool InDodge() => m_inDodge;
    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null || IsDead()) return;
        m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset; m_attachAnimation = attachAnimation; m_sleeping = isBed;
        if (hideWeapons) HideHandItems();
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false; m_sleeping = false; m_attachPoint = null; m_attachAnimation = "";
        ShowHandItems();
    }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

/// <summary>The game's input path: each frame turns the local player's look by the mouse delta and hands keyboard and mouse to its SetControls.</summary>
public class PlayerController : MonoBehaviour
{
    public virtual void Update()
    {
        var player = GetComponent<Player>(); var k = UnityEngine.InputSystem.Keyboard.current; var m = UnityEngine.InputSystem.Mouse.current;
        if (player == null || player != Player.m_localPlayer || !player.TakeInput()) return;
        player.SetMouseLook(m.delta.ReadValue());
        Vector3 look = player.GetLookDir(); look.y = 0f; look = look.sqrMagnitude > 1E-6f ? look.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, look);
        Vector3 move = look * ((k.wKey.isPressed ? 1f : 0f) - (k.sKey.isPressed ? 1f : 0f)) + right * ((k.dKey.isPressed ? 1f : 0f) - (k.aKey.isPressed ? 1f : 0f));
        // Here the right button is secondary attack and the middle button blocks, while the game's
        // default bindings block with the right button and use the middle button for secondary
        // attack; auto-run and dodge are always false.
        player.SetControls(move.normalized, m.leftButton.wasPressedThisFrame, m.leftButton.isPressed, m.rightButton.wasPressedThisFrame, m.rightButton.isPressed,
            m.middleButton.wasPressedThisFrame, m.middleButton.isPressed, k.spaceKey.wasPressedThisFrame, k.leftCtrlKey.isPressed, k.leftShiftKey.isPressed, false, false);
    }
}
