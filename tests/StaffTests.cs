/*
 * Drives the Wayfarer staffs mostly through full start runs with scripted steps, checking centre
 * messages, recipe and tooltip lines and state lines. The main enemy starts at (4, 36, 8) with 100
 * health, and extra enemies are placed with enemy:x:z. Other tests build players and enemies in
 * this process with Body and call hidden members through reflection. Those tests change shared
 * statics such as Player.m_localPlayer, Time.time and ZNet.IsSinglePlayer. PlayerAt and
 * SecondEnemy cut single fields out of a state line.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>The Wayfarer staffs, through the start. look:26.565 turns the player at the enemy (4, 36, 8).</summary>
public class StaffTests
{
    /// <summary>
    /// Returns the text between " player " and " on foot", for example "(20.00, 36.00, 0.00)".
    /// </summary>
    static string PlayerAt(string state) => state.Split(" player ")[1].Split(" on foot")[0];

    [Fact]
    public void RegistersTheStaffsWithRecipesAndSpellTooltips()
    {
        var lines = StartRun.Lines();
        // The full recipe line is matched exactly, so any change to the station, its level or the
        // amounts breaks this check.
        Assert.Contains("recipe: Recipe_Blue_StaffDarkRing | at $piece_piece_magetable level 1: Blackwood 10 +5/level, FlametalNew 4 +2/level, CelestialFeather 3 +1/level, SurtlingCore 1 +0/level", lines);
        foreach (string staff in new[] { "Blue_StaffRunic", "Blue_StaffRimewood" })
            Assert.Contains(lines, l => l.StartsWith("recipe: Recipe_" + staff + " | at $piece_piece_magetable level 1: "));
        // Single requires exactly one tooltip line for the Runic staff.
        var tooltip = lines.Single(l => l.StartsWith("tooltip: Blue_StaffRunic | "));
        Assert.Contains("Quality: 4", tooltip);
        Assert.Contains("Primary · Chain Lightning: 46 lightning first hit, 25 lightning per jump", tooltip);
        Assert.Contains("Secondary · Storm Cage: 24 frost + 12 spirit", tooltip);
    }

    /// <summary>The health and status effects of the first extra enemy, as the state line shows them.</summary>
    static string SecondEnemy(string state) => state.Split(" | more enemies: ")[1].Split(';')[0];

    [Fact]
    public void ChainLightningHopsToTheNextEnemyWithTheHopDamage()
    {
        // enemy:6:11 adds a second greydwarf at x 6, z 11, which is where the chain hops.
        var state = StartRun.State(StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "enemy:6:11", "attack"), "attack");
        // 100 − 46 first-hit lightning = 54.
        Assert.Equal(54f, StartRun.EnemyHealth(state));
        // 100 − 25 hop lightning = 75.
        Assert.StartsWith("$enemy_greydwarf hp 75 ", SecondEnemy(state));
    }

    [Fact]
    public void AFireballKillSetsTheNextSwingAtAnotherEnemyOnFire()
    {
        // The Runic attack and the Cinderwing secondary kill the main enemy within 360 frames. A
        // new enemy at (1, 2) is then hit with the alt swing.
        var lines = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "attack", "frames:60", "use:Blue_StaffDarkRing", "secondary", "frames:360", "enemy:1:2", "attack:30:Alt");
        Assert.Equal(0f, StartRun.EnemyHealth(StartRun.State(lines, "frames:360")));
        // The exact position shows the swing set the enemy burning without knocking it away.
        Assert.Equal("$enemy_greydwarf hp 75 at (1.00, 36.00, 2.00) effects Burning", SecondEnemy(StartRun.State(lines, "attack:30:Alt")));
    }

    [Fact]
    public void ChargesAreSpentPerCastRefusedWhenOutAndBackAfterTenSeconds()
    {
        // Three casts spend all three charges and the fourth is refused. After 600 frames one
        // charge has returned for the last cast.
        var lines = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "attack", "frames:60", "attack", "frames:60", "attack", "frames:60", "attack", "frames:600", "attack:2");
        var messages = lines.Where(l => l.StartsWith("[Center]")).ToList();
        Assert.Equal(new[] { "[Center] Chain Lightning  2/3", "[Center] Chain Lightning  1/3", "[Center] Chain Lightning  0/3" }, messages.Take(3));
        Assert.StartsWith("[Center] Need 1 charge(s). Next charge in ", messages[3]);
        // Skip(4) starts after the refusal: first the recharge notice, then the cast that spends
        // that charge.
        Assert.Equal(new[] { "[Center] Magic recharged  1/3", "[Center] Chain Lightning  0/3" }, messages.Skip(4));
    }

    [Fact]
    public void CostAndQualityGatesKeepTheirMessages()
    {
        // Quality 2 is below both gates: the secondary needs 3 and the mount needs 4.
        var low = StartRun.Lines("use:Blue_StaffRunic:2", "secondary", "frames:10", "secondary:1:Alt");
        Assert.Contains("[Center] Secondary spell unlocks at Quality 3.", low);
        Assert.Contains("[Center] Upgrade this staff to Quality 4 to summon its mount.", low);
        // Two casts leave one charge, so the first secondary needs 2. After 600 frames it has 2,
        // so only the aim check is left to refuse it.
        var lines = StartRun.Lines("use:Blue_StaffRunic", "attack", "frames:60", "attack", "frames:60", "secondary", "hold:W:240", "frames:600", "secondary");
        Assert.StartsWith("[Center] Need 2 charge(s). Next charge in ", lines.First(l => l.StartsWith("[Center] Need")));
        Assert.Equal("[Center] Aim at clear ground within reach.", lines.Last(l => l.StartsWith("[Center]")));
    }

    [Fact]
    public void ChargesReadClampedAndFullWhenMissing()
    {
        // Charges is hidden and static, so it is read through reflection on a bare Player.
        var charges = typeof(WayfarersStaff).GetMethod("Charges", BindingFlags.NonPublic | BindingFlags.Static);
        var player = new GameObject("charges").AddComponent<Player>();
        // With no stored value, charges read as full: 3.
        Assert.Equal(3, charges.Invoke(null, new object[] { player }));
        // The stored text is clamped to 0..3: "7" reads 3, "-2" reads 0 and "2" stays 2. Text that
        // is not a number, "x", reads as full.
        foreach (var (stored, read) in new[] { ("7", 3), ("-2", 0), ("2", 2), ("x", 3) })
        {
            player.m_customData["Blue.WayfarersStaff.charges"] = stored;
            Assert.Equal(read, charges.Invoke(null, new object[] { player }));
        }
    }

    [Fact]
    public void CinderwingWindstepsIntoTheEnemyAndLaunchesTheFireball()
    {
        var lines = StartRun.Lines("use:Blue_StaffDarkRing", "look:26.565", "attack", "frames:60", "frames:30", "secondary", "frames:120");
        Assert.Contains("[Center] Windstep  2/3", lines);
        // After landing, the player's x has moved from the start to 3.something.
        Assert.StartsWith("(3.", PlayerAt(StartRun.State(lines, "frames:60")));
        // 100 − 40 from the Windstep landing = 60.
        Assert.Equal(60f, StartRun.EnemyHealth(StartRun.State(lines, "frames:60")));
        // Windstep leaves 2/3 and the fireball drops it to 0/3, so the fireball costs two charges.
        Assert.Contains("[Center] Cinderwing Fireball  0/3", lines);
        Assert.True(StartRun.EnemyHealth(StartRun.State(lines, "frames:120")) < 60f);
    }

    [Fact]
    public void WindstepFollowsTheLookWithItsLiftAndIsRefusedWhenBlocked()
    {
        // A Windstep facing along x, then after landing a second one with the changed look.
        var lines = StartRun.Lines("use:Blue_StaffDarkRing", "look:90", "attack", "frames:18", "frames:60", "look:0:60", "attack", "frames:17");
        // 18 frames into the jump the lift has raised the player about 0.95 m.
        Assert.Equal("(10.24, 36.95, 0.00)", PlayerAt(StartRun.State(lines, "frames:18")));
        // The landing is 20 m along x at the starting height.
        Assert.Equal("(20.00, 36.00, 0.00)", PlayerAt(StartRun.State(lines, "frames:60")));
        Assert.StartsWith("(29.", PlayerAt(StartRun.State(lines, "frames:17")));
        Assert.Contains("39.", PlayerAt(StartRun.State(lines, "frames:17")));
        // Walking 100 frames toward the enemy first leaves no room for the Windstep, so it is
        // refused.
        var blocked = StartRun.Lines("use:Blue_StaffDarkRing", "look:26.565", "hold:W:100", "attack", "frames:30");
        Assert.Contains("[Center] Windstep blocked.", blocked);
        // No charge message means a refused Windstep spends nothing.
        Assert.DoesNotContain(blocked, l => l.StartsWith("[Center] Windstep  "));
    }

    [Fact]
    public void GalebreakChainsLightningAndItsCageHoldsTheEnemy()
    {
        var lines = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "attack:10", "frames:60", "secondary", "frames:60");
        var chain = StartRun.State(lines, "attack:10");
        // 100 − 46 = 54, the same first hit as a plain Chain Lightning.
        Assert.Equal(54f, StartRun.EnemyHealth(chain));
        Assert.Contains("Chain Lightning trail", chain);
        Assert.Contains("st 100", chain);
        Assert.Contains("Storm Cage lightning and fog", StartRun.State(lines, "secondary"));
        // Storm Cage does 24 frost + 12 spirit = 36: 54 − 36 = 18.
        Assert.Equal(18f, StartRun.EnemyHealth(StartRun.State(lines, "frames:60")));
        // A Windstep landing pushes the enemy away unless the cage holds it.
        var free = StartRun.Lines("use:Blue_StaffDarkRing", "look:26.565", "attack", "frames:120");
        // The enemy is pushed from (4, 8) to about (8.47, 16.94), the same direction and about 2.1
        // times as far from the origin.
        Assert.Contains("enemy at (8.47, 36.00, 16.94) |", StartRun.State(free, "frames:120"));
        var caged = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "secondary", "frames:60", "use:Blue_StaffDarkRing", "attack", "frames:120");
        Assert.Contains("enemy at (4.00, 36.00, 8.00) |", StartRun.State(caged, "frames:120"));
        // 100 − 36 cage − 40 landing = 24, with the enemy held at its start.
        Assert.Equal(24f, StartRun.EnemyHealth(StartRun.State(caged, "frames:120")));
    }

    /// <summary>
    /// Body places a body at height 36 on the character layer. Its capsule is 1.8 m tall with
    /// centre 0.9, so the capsule base sits at the object's position.
    /// </summary>
    static Character Body(string name, float x, float z, System.Type type)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") }; go.transform.position = new Vector3(x, 36f, z);
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f);
        return (Character)go.AddComponent(type);
    }

    [Fact]
    public void ChainHitsTheFirstEnemyOnThePathThenHopsToTheNearest()
    {
        var ground = new GameObject("chain ground") { layer = LayerMask.NameToLayer("terrain") };
        // The box is 10 m tall centred at y 31, so its top is at y 36, where the bodies stand.
        ground.AddComponent<BoxCollider>().size = new Vector3(60f, 10f, 60f); ground.transform.position = new Vector3(0f, 31f, 0f);
        var caster = (Player)Body("caster", 0f, 0f, typeof(Player));
        // first is on the aim line at z 5. hop is 4 m from first, farther is 5 m from it, and
        // beyond is farther still, so the nearest target for the hop is hop.
        Character first = Body("first", 0f, 5f, typeof(Character)), hop = Body("hop", 4f, 5f, typeof(Character)),
            farther = Body("farther", 0f, 10f, typeof(Character)), beyond = Body("beyond", 0f, 12f, typeof(Character));
        var cast = typeof(WayfarersStaff).Assembly.GetType("StaffSpells").GetMethod("Cast", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("Chain Lightning", cast.Invoke(null, new object[] { caster, "Blue_StaffRunic", 4, false }));
        // first takes 46 and hop takes 25. The enemies behind first on the line are untouched.
        Assert.Equal(new[] { 54f, 75f, 100f, 100f }, new[] { first, hop, farther, beyond }.Select(c => c.GetHealth()));
    }

    [Fact]
    public void RimewoodPrimesSlamsAndLaunchesTheFlurry()
    {
        var lines = StartRun.Lines("use:Blue_StaffRimewood", "look:26.565", "hold:W:84", "attack", "frames:180", "attack", "frames:61", "secondary", "frames:60");
        Assert.Contains("[Center] Frost Lance primed  2/3", lines);
        Assert.Contains("effects on player: Blue_FrostLanceChargeWeight", StartRun.State(lines, "frames:180"));
        var slam = StartRun.State(lines, "frames:61");
        Assert.True(StartRun.EnemyHealth(slam) <= 50f); // 38 frost + 12 blunt, 1.5 m ahead of the feet
        Assert.DoesNotContain("Blue_FrostLanceChargeWeight", slam);
        Assert.Contains("[Center] Flurry  1/3", lines);
        var flurry = StartRun.State(lines, "frames:60");
        Assert.Contains("on enemy: Blue_RimewoodSlow", flurry);
        Assert.True(StartRun.EnemyHealth(flurry) < StartRun.EnemyHealth(slam));
        var swap = StartRun.Lines("use:Blue_StaffRimewood", "attack", "frames:180", "use:Club");
        Assert.DoesNotContain("Blue_FrostLanceChargeWeight", StartRun.State(swap, "use:Club"));
    }

    [Fact]
    public void AltPrimarySwingsTheStaffAndKillsOpenInfusions()
    {
        var lines = StartRun.Lines("use:Blue_StaffDarkRing", "look:26.565", "hold:W:84", "attack:30:Alt");
        var swing = StartRun.State(lines, "attack:30:Alt");
        // The alt swing does 25 damage: 100 → 75.
        Assert.Equal(75f, StartRun.EnemyHealth(swing));
        Assert.Contains("st 93", swing);
        var fire = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "attack", "frames:60", "use:Blue_StaffDarkRing", "secondary", "frames:360");
        Assert.Contains("[Center] Cinderwing ignited: 20s of fire strikes", fire);
        var lightning = StartRun.Lines("use:Blue_StaffRunic", "look:26.565", "attack", "frames:60", "attack", "frames:600", "secondary", "frames:60");
        Assert.Contains("[Center] Galebreak charged: next hit crackles with lightning", lightning);
    }

    [Fact]
    public void FireKillsInfuseStaffSwingsForTwentySecondsAndLightningKillsForOneHit()
    {
        var infusions = typeof(WayfarersStaff).Assembly.GetType("StaffMeleeInfusions");
        var harmony = new HarmonyLib.Harmony("staff-tests");
        // The two nested Harmony patch classes are applied by hand, because this process has no
        // plug-in loader.
        foreach (string patch in new[] { "StaffSwingScope", "StaffMeleeHit" }) harmony.CreateClassProcessor(infusions.GetNestedType(patch, BindingFlags.NonPublic)).Patch();
        var caster = (Player)Body("swinger", 100f, 0f, typeof(Player)); Player.m_localPlayer = caster;
        var target = Body("target", 100f, 1.5f, typeof(Character)); target.m_maxHealth = target.m_health = 1000f;
        void Record(string kill) => infusions.GetMethod(kill, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { caster });
        float Swing(string staff)
        {
            // Each swing uses a fresh quality 4 weapon with 25 blunt damage, named by the staff
            // prefab.
            var weapon = new ItemDrop.ItemData { m_quality = 4, m_dropPrefab = new GameObject(staff) }; weapon.m_shared.m_damages.m_blunt = 25f;
            float before = target.GetHealth();
            new Attack { m_character = caster, m_weapon = weapon, m_attackRange = 2.4f }.DoMeleeAttack();
            return before - target.GetHealth();
        }
        Record("RecordFireKill");
        // A fire kill leaves the hit at 25 damage and adds a Burning effect with 9 fire damage
        // left.
        Assert.Equal(25f, Swing("Blue_StaffDarkRing"));
        Assert.Equal(9f, ((SE_Burning)target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning)).m_fireDamageLeft);
        target.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning);
        // Moving Time.time on by 20 s ends the fire infusion, so the next swing sets nothing
        // burning.
        Time.time += 20f;
        Swing("Blue_StaffDarkRing");
        Assert.False(target.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
        Record("RecordLightningKill");
        // After a lightning kill, the first swing does 41, 16 more than base, and the next does 25
        // again: one hit only.
        Assert.Equal(new[] { 41f, 25f }, new[] { Swing("Blue_StaffRunic"), Swing("Blue_StaffRunic") });
    }

    [Fact]
    public void AltSecondaryAtMaxQualitySummonsTheMount()
    {
        var lines = StartRun.Lines("use:Blue_StaffRunic", "secondary:1:Alt", "frames:300");
        Assert.Contains(" mounted on ", StartRun.State(lines, "frames:300"));
    }

    [Fact]
    public void WithoutTheMountsPluginOrSoloPlayStaffsRefuseWithTheirMessages()
    {
        var hud = new GameObject("hud").AddComponent<MessageHud>();
        var player = (Player)Body("summoner", 200f, 0f, typeof(Player)); Player.m_localPlayer = player;
        var staff = new ItemDrop.ItemData { m_quality = 4, m_dropPrefab = new GameObject("Blue_StaffRunic") }; staff.m_shared.m_maxQuality = 4;
        // With no mounts plug-in, the summon is refused with a message.
        typeof(WayfarersStaff).GetMethod("SummonMount", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { player, staff });
        // Leaving solo play makes the cast refuse. The finally restores solo play for the other
        // tests.
        ZNet.IsSinglePlayer = false;
        try { typeof(WayfarersStaff).GetNestedType("StaffAttack", BindingFlags.NonPublic).GetMethod("Cast", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { player, false }); }
        finally { ZNet.IsSinglePlayer = true; }
        // Both refusals appear, in call order.
        Assert.Equal(new[] { "Install the WelviVik mounts plugin to summon this staff's mount.", "Staff spells are available in solo play." }, hud.m_messages.Select(m => m.text));
    }
}
