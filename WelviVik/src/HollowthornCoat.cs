/*
 * Adds armor and weapon poison to the character it is applied to, attaches poison mist to the body
 * and the drawn weapon, and leaves poison patches where a player walks. SetLevel fixes the three
 * bonuses, which the armor, attack and tooltip hooks then read. UpdateStatusEffect runs every
 * frame: it advances the ground trail each frame but checks the weapon mist only every 0.16
 * seconds. Stop and OnDestroy both call ClearEffects, which destroys the mist objects and the
 * trail.
 */
using System;
using UnityEngine;

public sealed class HollowthornCoat : StatusEffect {
    internal float ArmorBonus;
    internal float PoisonBonus;
    internal float TrailDamage { get; private set; }
    private const float TrailSpacing = 0.9f;
    private static readonly Predicate<Character> RainCovers = HollowthornStaff.RainCovers;
    private GameObject gas, coatedWeapon, weaponGas;
    private float equipmentTimer;
    private HollowthornGroundPoison groundTrail;
    private Vector3 lastFoot;
    private bool hasFoot;

    public override void SetLevel(int itemLevel, float skillLevel) {
        // Skill is clamped to 0..1, so a skill of 0.5 gives half of each item-level value, and any
        // skill above 1 gives the full value.
        ArmorBonus = Mathf.Clamp01(skillLevel) * HollowthornStaff.Armor(itemLevel);
        PoisonBonus = Mathf.Clamp01(skillLevel) * HollowthornStaff.Poison(itemLevel);
        TrailDamage = Mathf.Clamp01(skillLevel) * HollowthornStaff.CoatTrailDamage(itemLevel);
    }
    public override void Setup(Character character) {
        base.Setup(character);
        gas = HollowthornFx.Mist("Venomcoat mist", character.transform, new Vector3(0f, 1f, 0f), 0.50f, 7f);
        // Only players get a trail. For other characters groundTrail stays null, and
        // UpdateFootTrail then does nothing.
        if (character is Player) groundTrail = new HollowthornGroundPoison("Venomcoat ground trail", 1f, 4f);
    }
    public override void UpdateStatusEffect(float dt) {
        base.UpdateStatusEffect(dt);
        // The timer runs down every frame, so the weapon check below happens at most once per 0.16
        // seconds.
        equipmentTimer -= dt;
        Player player = m_character as Player;
        if (player == null) return;
        UpdateFootTrail(player);
        if (equipmentTimer > 0f) return;
        equipmentTimer = 0.16f;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        VisEquipment visual = player.GetVisEquipment();
        GameObject next = null;
        if (visual != null && weapon != null && weapon.IsWeapon()) {
            // The current weapon is compared by reference with the humanoid's right and left item
            // fields, read by reflection, to pick the matching hand's visual instance.
            if (weapon == RightItem.GetValue(player)) next = RightVisual.GetValue(visual) as GameObject;
            else if (weapon == LeftItem.GetValue(player)) next = LeftVisual.GetValue(visual) as GameObject;
        }
        // If the same weapon visual is still coated, the existing mist stays. Otherwise the old
        // mist is destroyed, and a new one is added only if there is a new visual.
        if (next == coatedWeapon) return;
        if (weaponGas != null) UnityEngine.Object.Destroy(weaponGas);
        coatedWeapon = next;
        if (next == null) return;
        var renderer = next.GetComponentInChildren<MeshRenderer>();
        // Renderer bounds are in world space, so the center is converted into the weapon's local
        // space before the mist is parented there.
        Vector3 origin = renderer != null ? next.transform.InverseTransformPoint(renderer.bounds.center) : Vector3.zero;
        weaponGas = HollowthornFx.Mist("Venomcoat weapon", next.transform, origin, 0.17f, 7f);
    }
    private void UpdateFootTrail(Player player) {
        if (groundTrail == null) return;
        // The trail is destroyed and nulled here. Setup is the only place that creates it, so it
        // does not come back while this effect lasts.
        if (player.IsDead() || player.IsTeleporting()) {
            groundTrail.Destroy();
            groundTrail = null;
            return;
        }
        groundTrail.Update(player, TrailDamage, RainCovers);
        // Clearing hasFoot makes the next grounded frame start from the current position instead
        // of filling the gap.
        if (player.IsAttached() || player.IsSwimming() || !player.IsOnGround()) {
            hasFoot = false;
            return;
        }
        Vector3 foot = player.transform.position;
        Vector3 movement = foot - lastFoot;
        // A jump of more than 3 units (squared 9) counts as a teleport-like move. It resets the
        // anchor without dropping patches.
        if (!hasFoot || movement.sqrMagnitude > 9f) { lastFoot = foot; hasFoot = true; return; }
        // Only horizontal distance counts. For example, 2.0 units gives patches at 0.9 and 1.8,
        // and the remaining 0.2 carries over because lastFoot stays that far behind.
        float distance = new Vector2(movement.x, movement.z).magnitude;
        RaycastHit hit;
        while (distance >= TrailSpacing) {
            lastFoot += (foot - lastFoot) * (TrailSpacing / distance);
            distance -= TrailSpacing;
            // The ray starts 0.55 above the point and reaches 0.65 below it. Ground steeper than
            // 60 degrees (normal.y < 0.5), or no hit, skips that patch.
            if (Physics.Raycast(lastFoot + Vector3.up*.55f, Vector3.down, out hit, 1.2f, HollowthornGroundPoison.Ground, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.5f) groundTrail.Add(hit.point, hit.normal);
        }
    }
    public override void ModifyArmorMods(ref float armor) { armor += ArmorBonus; }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hit) {
        var player = m_character as Player;
        var weapon = player != null ? player.GetCurrentWeapon() : null;
        // Non-player characters and players without a weapon get no poison added.
        if (hit != null && weapon != null && weapon.IsWeapon()) hit.m_damage.m_poison += PoisonBonus;
    }
    public override string GetTooltipString() { return "Armor +" + ArmorBonus.ToString("0.#") + " · Weapon poison +" + PoisonBonus.ToString("0.#") + " · Ground poison " + TrailDamage.ToString("0.#") + " every 2s"; }
    /// <summary>
    /// Each field is nulled after destruction, so calling this from Stop and again from OnDestroy
    /// does no double work.
    /// </summary>
    private void ClearEffects() {
        if (gas != null) UnityEngine.Object.Destroy(gas);
        if (weaponGas != null) UnityEngine.Object.Destroy(weaponGas);
        if (groundTrail != null) groundTrail.Destroy();
        groundTrail = null;
        hasFoot = false;
        gas = weaponGas = null;
    }
    public override void Stop() { ClearEffects(); base.Stop(); }
    public override void OnDestroy() { ClearEffects(); base.OnDestroy(); }

    /// <summary>
    /// Reflection handles are looked up once, when the type is initialized.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RightVisual = HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    private static readonly System.Reflection.FieldInfo LeftVisual = HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    private static readonly System.Reflection.FieldInfo RightItem = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly System.Reflection.FieldInfo LeftItem = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_leftItem");
}
