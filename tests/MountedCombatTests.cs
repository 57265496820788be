/*
 * Runs mounted combat and the Hollowthorn staff through StartRun and reads enemy health with
 * StartRun.EnemyHealth, from the state line StartRun.State picks for a named step. A few tests
 * skip the run: they build HollowthornCoat or Character objects directly and reach private members
 * through reflection. The enemy starts at 100 hp, as the uncharged and blocked cases show.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Mounted combat and the Hollowthorn staff, run through the start.</summary>
public class MountedCombatTests
{
    [Fact]
    public void RavenLightningAndCliffGliderFireballHurtTheEnemy()
    {
        // The look step aims at the enemy, and a 130-frame secondary hold fully charges the bolt:
        // 100 drops to 16. The Cliff Glider run adds -multiplayer and only needs the fireball to
        // do at least 8 damage.
        var raven = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "look:40:-20", "secondary:130");
        Assert.Equal(16f, StartRun.EnemyHealth(StartRun.State(raven, "secondary:130")));
        Assert.Contains("fx_chainlightning_hit", StartRun.State(raven, "secondary:130"));
        var glider = StartRun.Lines("-welvivikverify", "-multiplayer", "tap:F9", "frames:60", "look:40:-20", "secondary:5", "frames:30");
        Assert.Contains("Cliff Glider fireball cast sound", StartRun.State(glider, "frames:30"));
        Assert.True(StartRun.EnemyHealth(StartRun.State(glider, "frames:30")) <= 92f);
        Assert.DoesNotContain(raven.Concat(glider), l => l.Contains("Exception"));
    }

    [Fact]
    public void LightningChargeSetsDamageAndReachAndTheCooldownHoldsTheNextCharge()
    {
        // 20 frames is under the 0.22 charge; 64 frames is about half a charge; the next press falls in the cooldown.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "look:40:-20", "secondary:20", "secondary:64", "secondary:40");
        // The 20-frame hold releases before the charge, so no damage. The 64-frame hold deals 48
        // to 60. The 40-frame press lands in the cooldown, so health stays where the 64-frame hit
        // left it.
        Assert.Equal(100f, StartRun.EnemyHealth(StartRun.State(lines, "secondary:20")));
        Assert.InRange(StartRun.EnemyHealth(StartRun.State(lines, "secondary:64")), 40f, 52f);
        Assert.Equal(StartRun.EnemyHealth(StartRun.State(lines, "secondary:64")), StartRun.EnemyHealth(StartRun.State(lines, "secondary:40")));
        // Aimed into the ground, the bolt's reach ends there.
        var blocked = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "look:40:-60", "secondary:130");
        Assert.Equal(100f, StartRun.EnemyHealth(StartRun.State(blocked, "secondary:130")));
    }

    [Fact]
    public void GryphonIceBreathDamagesAndFreezesTheEnemyUntilTheFreezeEnds()
    {
        // A one-frame Alt-secondary with the Rimewood staff is enough to summon the gryphon. The
        // 30-frame breath must deal more than 18 and apply Blue_RimewoodSlow with FreezeAll, and
        // 200 frames later the freeze reads 0.0 s.
        var lines = StartRun.Lines("use:Blue_StaffRimewood", "secondary:1:Alt", "frames:60", "look:40:-20", "secondary:30", "frames:200");
        string breath = StartRun.State(lines, "secondary:30");
        Assert.Contains("mounted on Rimeback Gryphon", breath);
        Assert.True(StartRun.EnemyHealth(breath) < 82f);
        Assert.Contains("on enemy: Blue_RimewoodSlow", breath);
        Assert.Contains("FreezeAll", breath);
        Assert.Contains("enemy frozen 0.0s None |", StartRun.State(lines, "frames:200"));
    }

    [Fact]
    public void BatEchoMarksTheEnemyAndTheSpitOnAMarkWidensItsSplash()
    {
        // The attack casts Echo Call for 10 stamina (st 90), and the spit on the marked enemy
        // deals 12 with poison and the echo wave. The plain run leaves out the attack. The fps:7
        // run checks that the spit still deals 12 in a single frame holding several physics steps.
        var lines = StartRun.Lines("-wayfarer-bat-test", "tap:F7", "frames:60", "look:40:-14", "attack", "frames:40", "secondary", "frames:12");
        Assert.Contains("[TopLeft] Echo Call  •  1", lines);
        Assert.Contains("st 90", StartRun.State(lines, "attack"));
        string splash = StartRun.State(lines, "frames:12");
        Assert.Equal(88f, StartRun.EnemyHealth(splash));
        Assert.Contains("on enemy: Poison", splash);
        Assert.Contains("Echo Call wave", splash);
        // Without an echo the splash is the plain one.
        var plain = StartRun.Lines("-wayfarer-bat-test", "tap:F7", "frames:60", "look:40:-14", "secondary", "frames:12");
        Assert.DoesNotContain("Echo Call wave", StartRun.State(plain, "frames:12"));
        // At 7 frames a second several physics steps share a frame; the spit still strikes once.
        var slow = StartRun.Lines("-wayfarer-bat-test", "tap:F7", "frames:60", "look:40:-14", "fps:7", "secondary", "frames:1");
        Assert.Equal(88f, StartRun.EnemyHealth(StartRun.State(slow, "frames:1")));
    }

    [Fact]
    public void HollowthornCastsVenomcoatAndBlightRainUntilTheChargesRunOut()
    {
        // One Venomcoat cast leaves 2 of 3 charges and Blight Rain leaves 0, so Blight Rain uses
        // two. The final attack is refused for lack of a charge, and the rain has taken the enemy
        // to 62 after 120 frames.
        var lines = StartRun.Lines("use:Blue_StaffHollowthorn", "attack", "frames:60", "secondary", "frames:120", "attack");
        Assert.Contains("Blue_HollowthornVenomcoat", StartRun.State(lines, "attack"));
        Assert.Contains("[Center] Venomcoat  2/3", lines);
        Assert.Contains("[Center] Blight Rain  0/3", lines);
        Assert.Contains("Blight Rain ground trail", StartRun.State(lines, "secondary"));
        Assert.Equal(62f, StartRun.EnemyHealth(StartRun.State(lines, "frames:120")));
        Assert.Contains("[Center] Need 1 staff charge(s).", lines);
    }

    [Fact]
    public void VenomcoatArmorLowersTheDamageTheWearerTakes()
    {
        // The bare run waits 31 frames to match the coated run's attack step plus 30 frames. The
        // same 40-point hit then costs 40 bare but only 16.7 coated.
        var coated = StartRun.Lines("use:Blue_StaffHollowthorn", "attack", "frames:30", "hit:player:40");
        var bare = StartRun.Lines("use:Blue_StaffHollowthorn", "frames:31", "hit:player:40");
        Assert.Contains("Stand-in Viking hp 83.3 ", StartRun.State(coated, "hit:player:40"));
        Assert.Contains("Stand-in Viking hp 60 ", StartRun.State(bare, "hit:player:40"));
    }

    [Fact]
    public void VenomcoatBonusesFollowQualityAndStrength()
    {
        // ArmorBonus and PoisonBonus are private instance fields, read by reflection after each
        // SetLevel. Level 4 at strength 1 gives 24 and 22, level 1 at 0.5 gives 6 and 5, and level
        // 9 at 3 still gives 24 armor. The tooltip after that last call shows 24 and 22.
        var coat = ScriptableObject.CreateInstance<HollowthornCoat>();
        float Bonus(string name) => (float)typeof(HollowthornCoat).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(coat);
        coat.SetLevel(4, 1f);
        Assert.Equal((24f, 22f), (Bonus("ArmorBonus"), Bonus("PoisonBonus")));
        coat.SetLevel(1, .5f);
        Assert.Equal((6f, 5f), (Bonus("ArmorBonus"), Bonus("PoisonBonus")));
        coat.SetLevel(9, 3f);
        Assert.Equal(24f, Bonus("ArmorBonus"));
        Assert.Equal("Armor +24 · Weapon poison +22 · Ground poison 8 every 2s", coat.GetTooltipString());
    }

    [Fact]
    public void VenomcoatGroundTrailPoisonsAnEnemyOnItOnceEveryTwoSeconds()
    {
        // The coated player walks past the enemy; the patches last 4 s.
        var lines = StartRun.Lines("use:Blue_StaffHollowthorn", "attack", "frames:60", "look:26.6:0", "hold:W:130", "frames:90", "frames:60", "frames:60");
        Assert.Equal(92f, StartRun.EnemyHealth(StartRun.State(lines, "hold:W:130")));
        Assert.Equal(92f, StartRun.EnemyHealth(StartRun.State(lines, "frames:90")));
        Assert.Equal(84f, StartRun.EnemyHealth(lines.Last(l => l.StartsWith("[frames:60]"))));
    }

    [Fact]
    public void OnlyLivingUntamedNonPlayerEnemiesAreHostile()
    {
        // Hostile is a private static method on BatCombat taking the rider and the target, so it
        // is invoked with a null instance. Make creates a bare GameObject with the component
        // added, and the flags are set directly on the fields.
        var hostile = typeof(HollowthornCoat).Assembly.GetType("BatCombat").GetMethod("Hostile", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        Character Make(System.Type type) => (Character)new GameObject(type.Name).AddComponent(type);
        var rider = (Player)Make(typeof(Player));
        var enemy = Make(typeof(Character)); var tamed = Make(typeof(Character)); var dead = Make(typeof(Character));
        tamed.m_tamed = true; dead.m_dead = true;
        bool Hostile(Character c) => (bool)hostile.Invoke(null, new object[] { rider, c });
        Assert.True(Hostile(enemy));
        Assert.False(Hostile(tamed) || Hostile(dead) || Hostile(Make(typeof(Player))) || Hostile(null));
    }

    [Fact]
    public void RimewoodSlamStartsAnIceTrailThatHitsTheEnemyOnce()
    {
        // The first attack's slam starts the trail, and 150 frames later a second attack follows.
        // The enemy has to end at 72 with the fracture spray shown.
        var lines = StartRun.Lines("use:Blue_StaffRimewood", "look:31:0", "attack", "frames:150", "attack", "frames:60");
        Assert.Equal(72f, StartRun.EnemyHealth(StartRun.State(lines, "frames:60")));
        Assert.Contains("Frost Lance fracture spray", StartRun.State(lines, "frames:60"));
    }

    [Fact]
    public void MountSoundsPlayFromTheGameClips()
    {
        // The peck impact borrows the flint spear's hit sound.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "hold:D:125", "hold:W:60", "attack", "frames:30");
        string peck = StartRun.State(lines, "frames:30");
        Assert.Equal(60f, StartRun.EnemyHealth(peck));
        Assert.Contains("sounds: WelviVik peck sound,WelviVik peck impact sound", peck);
    }
}
