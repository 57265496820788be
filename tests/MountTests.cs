/*
 * Drives the game start through StartRun.Lines with launch flags and scripted input steps, then
 * checks the printed output line by line. States keeps only the "[step] t=" lines, which the
 * asserts index so that states[i] follows the i-th input step after the flags. The helpers cut
 * single numbers out of one state line by regex. The last two tests write and read the profile
 * file in the temp folder, so each one deletes or rewrites it before starting.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>WelviVik's mounts, run through the start as a user would.</summary>
public class MountTests
{
    /// <summary>The state lines in step order.</summary>
    static string[] States(string[] lines) => lines.Where(l => Regex.IsMatch(l, @"^\[[^\]]+\] t=")).ToArray();

    /// <summary>
    /// Reads the first capture group of the pattern as an invariant-culture float, so "7.3" parses
    /// the same under any locale. If the pattern does not match, the group is empty and float.Parse
    /// throws, which fails the test rather than yielding zero.
    /// </summary>
    static float Number(string state, string pattern) => float.Parse(Regex.Match(state, pattern).Groups[1].Value, CultureInfo.InvariantCulture);
    /// <summary>
    /// The optional minus lets swimming mounts below sea level read back, as in the -0.4 asserts.
    /// </summary>
    static float Alt(string state) => Number(state, @" alt (-?[\d.]+) above sea");
    static float Speed(string state) => Number(state, @" speed ([\d.]+) \|");
    /// <summary>
    /// Takes the third coordinate of the mount position, which the walking and flying tests use as
    /// the forward distance.
    /// </summary>
    static float MountZ(string state) => Number(state, @" at \([-\d.]+, [-\d.]+, (-?[\d.]+)\) alt");
    /// <summary>
    /// The lazy ".*?" skips the mount name and any tag after it, such as "(Saddled)", up to the
    /// first " hp ".
    /// </summary>
    static float MountHp(string state) => Number(state, @"\| mount .*? hp ([\d.]+) st");
    static float MountSt(string state) => Number(state, @"\| mount .*? hp [\d.]+ st ([\d.]+) \|");

    [Fact]
    public void TestKeysSummonTheRavenTheCliffGliderAndTheBat()
    {
        // Steps after the flags: tap F8 (1), frames (2), F8 (3), frames (4), F9 (5), frames (6),
        // F8 (7), frames (8), F7 (9), frames (10). The asserts check the raven at 2, on foot at 4,
        // the glider at 6 and the bat at 10.
        var lines = StartRun.Lines("-welvivikverify", "-wayfarer-bat-test", "tap:F8", "frames:60", "tap:F8", "frames:5", "tap:F9", "frames:60", "tap:F8", "frames:5", "tap:F7", "frames:60");
        var states = States(lines);
        Assert.Contains("scene effects: Mount arrival warning", states[1]);
        Assert.Contains("mounted on WelviVik", states[2]);
        Assert.Contains("WelviVik arrival sparks", states[2]);
        Assert.Contains("on foot", states[4]);
        Assert.Contains("mounted on Cliff Glider", states[6]);
        Assert.Contains("mounted on Wayfarer Bat", states[10]);
        Assert.Contains(lines, l => l.Contains("Rider seat and stirrup pose is active."));
    }

    [Fact]
    public void EachFullyUpgradedStaffSummonsItsOwnKindWithAltAndSecondary()
    {
        // Each staff is used, then Alt-secondary summons its mount, and a tap of F8 followed by 5
        // frames dismounts before the next staff.
        var lines = StartRun.Lines("use:Blue_StaffRunic", "secondary:5:Alt", "frames:60", "tap:F8", "frames:5",
            "use:Blue_StaffDarkRing", "secondary:5:Alt", "frames:60", "tap:F8", "frames:5",
            "use:Blue_StaffRimewood", "secondary:5:Alt", "frames:60", "tap:F8", "frames:5",
            "use:Blue_StaffHollowthorn", "secondary:5:Alt", "frames:60");
        // Strips the optional " — Tripo" suffix so that both forms of a name count as one.
        // Distinct keeps first-seen order, so the Equal below also checks the order of summons,
        // one per staff.
        var mounted = States(lines).Where(s => s.Contains(" mounted on ")).Select(s => Regex.Match(s, @"mounted on (.+?)( — Tripo)? at \(").Groups[1].Value).Distinct();
        Assert.Equal(new[] { "WelviVik", "Cliff Glider", "Rimeback Gryphon", "Wayfarer Bat" }, mounted);
        Assert.Contains(lines, l => l.Contains("scene effects: Player,Rimeback arrival snow"));
    }

    [Fact]
    public void NoSummonWhileFallingButTheHollowthornBatArrivesSwimmingInDeepWater()
    {
        // Holding W for 380 frames walks the player off the ground, so the first Alt-secondary
        // (step 3) is refused mid-fall. The second one (step 5) lands in deep water, and states[6]
        // shows the bat swimming.
        var lines = StartRun.Lines("use:Blue_StaffHollowthorn", "hold:W:380", "secondary:2:Alt", "frames:120", "secondary:2:Alt", "frames:60");
        var states = States(lines);
        Assert.Contains(lines, l => l == "[Center] Your bat needs clear ground or deep water nearby.");
        Assert.Contains("on foot", states[3]);
        Assert.Contains(lines, l => l.Contains("Wayfarer Bat entered mounted swim."));
        // The precision argument rounds both sides to one decimal, so -0.4f passes despite float
        // error.
        Assert.Equal(-0.4f, Alt(states[6]), 1);
    }

    [Fact]
    public void WalksOnTheGroundAndSprintsWithShift()
    {
        // states[3] follows the 60-frame walk and states[4] the 60-frame sprint.
        var states = States(StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "hold:W:60", "hold:W+Shift:60"));
        Assert.Equal(3f, Speed(states[3]), 1);
        Assert.Equal(5.4f, Speed(states[4]), 1);
        Assert.Equal(7.3f, Alt(states[4]), 1);
        // The expected 10.4 reads as a start near z 2 plus one hold at each speed (3 and 5.4).
        // With precision 0, only the rounded value, 10, has to match.
        Assert.Equal(2f + 3f + 5.4f, MountZ(states[4]), 0);
    }

    [Fact]
    public void SpaceTakesOffXClimbsCDescendsAndWFliesForward()
    {
        // Steps: F8 (1), frames (2), Space (3), frames (4), hold X (5), hold C (6), hold W for 120
        // frames (7). Take-off has to add more than 1.5 m, X adds about 4 m, C loses more than 1
        // m, and W flies at 12 for over 15 m.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "tap:Space", "frames:60", "hold:X:60", "hold:C:60", "hold:W:120");
        Assert.Contains(lines, l => l.Contains("Valkyrie Fly and Glide sampled in game"));
        var states = States(lines);
        Assert.True(Alt(states[4]) > Alt(states[2]) + 1.5f, states[4]);
        Assert.Equal(Alt(states[4]) + 4f, Alt(states[5]), 0);
        Assert.True(Alt(states[6]) < Alt(states[5]) - 1f, states[6]);
        Assert.Equal(12f, Speed(states[7]), 1);
        Assert.True(MountZ(states[7]) > MountZ(states[6]) + 15f, states[7]);
    }

    [Fact]
    public void TheGryphonJumpsOnAHeldSpaceDashesWithShiftAndGlides()
    {
        // Steps: use (1), summon (2), frames (3), Space held 50 frames (4), frames (5), Shift
        // tapped (6), frames (7). The held jump has to rise more than 10 m, the dash has to pass
        // 70, and the glide has to stay above 30 while moving more than 30 m.
        var states = States(StartRun.Lines("use:Blue_StaffRimewood", "secondary:5:Alt", "frames:60", "hold:Space:50", "frames:20", "tap:Shift", "frames:60"));
        Assert.True(Alt(states[5]) > Alt(states[3]) + 10f, states[5]);
        Assert.True(Speed(states[6]) > 70f, states[6]);
        Assert.True(Speed(states[7]) > 30f && MountZ(states[7]) > MountZ(states[6]) + 30f, states[7]);
    }

    [Fact]
    public void F8LandsFirstWhenAirborneThenDismounts()
    {
        // After take-off and 30 frames of climbing, the F8 at step 6 leaves the rider still
        // mounted. The 240 frames at step 7 bring the mount down to the 7.3 ground altitude, and
        // only the next F8 (step 8) dismounts.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "tap:Space", "frames:60", "hold:X:30", "tap:F8", "frames:240", "tap:F8", "frames:5");
        var states = States(lines);
        Assert.Contains(" mounted on ", states[6]);
        Assert.Contains(lines, l => l.Contains("WelviVik touchdown."));
        Assert.Equal(7.3f, Alt(states[7]), 1);
        Assert.Contains("on foot", states[8]);
        Assert.Contains("player (0.00, 36.0", states[9]);
        Assert.DoesNotContain("Tripo", states[9]);
    }

    [Fact]
    public void AMountLandingInTheSeaSwimsAndClimbsOutOnTheSandbar()
    {
        // Flying forward for 240 frames ends over the sea, so the landing ordered by F8 turns into
        // a swim at -0.4 (states[7]). Holding W for 400 frames then brings the mount ashore at
        // 0.5, more than 60 m along z.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "tap:Space", "frames:60", "hold:W:240", "tap:F8", "frames:300", "hold:W:400");
        var states = States(lines);
        Assert.Contains(lines, l => l.Contains("WelviVik entered mounted swim."));
        Assert.Equal(-0.4f, Alt(states[7]), 1);
        Assert.Contains(lines, l => l.Contains("WelviVik reached shore."));
        Assert.Equal(0.5f, Alt(states[8]), 1);
        Assert.True(MountZ(states[8]) > 60f, states[8]);
    }

    [Fact]
    public void WasdMovesTheMountWithItsRiderAndTheCameraFollowsIt()
    {
        // Steps: F9 (1), frames (2), look (3), hold W (4), scroll (5). The rider's x and z must
        // stay within 1 m of the mount's, and the camera moves from 4.0 m on foot to 5.1 m
        // mounted, then under 2 m after the scroll.
        var states = States(StartRun.Lines("-welvivikverify", "tap:F9", "frames:60", "look:30", "hold:W:60", "scroll:10"));
        var rider = Regex.Match(states[4], @"player \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        var mount = Regex.Match(states[4], @" at \(([-\d.]+), [-\d.]+, ([-\d.]+)\) alt");
        Assert.True(float.Parse(mount.Groups[1].Value, CultureInfo.InvariantCulture) > 0.5f, states[4]);
        Assert.InRange(float.Parse(rider.Groups[1].Value, CultureInfo.InvariantCulture) - float.Parse(mount.Groups[1].Value, CultureInfo.InvariantCulture), -1f, 1f);
        Assert.InRange(float.Parse(rider.Groups[2].Value, CultureInfo.InvariantCulture) - float.Parse(mount.Groups[2].Value, CultureInfo.InvariantCulture), -1f, 1f);
        Assert.Contains("camera 4.0 m from the eyes", states[0]);
        Assert.Contains("camera 5.1 m from the eyes", states[4]);
        Assert.True(Number(states[5], @"camera ([\d.]+) m from the eyes") < 2f, states[5]);
    }

    [Fact]
    public void TheMountPanelShowsVitalsAndADownedMountCountsDownItsRecovery()
    {
        // A 300-point hit exceeds the 220 hp shown at states[3], so the mount goes down. The
        // second summon at step 6 is refused with the 60 s recovery message.
        var lines = StartRun.Lines("use:Blue_StaffRunic", "secondary:5:Alt", "frames:60", "hit:mount:300", "frames:30", "secondary:5:Alt");
        var states = States(lines);
        Assert.Contains("| mount WelviVik hp 220 st 100 |", states[3]);
        Assert.Contains("on foot", states[5]);
        Assert.Contains("gui: Mount recovering  60s", states[5]);
        Assert.Contains(lines, l => l == "[Center] Your mount is recovering. Summon again in 60s.");
        Assert.Contains("on foot", states[6]);
    }

    [Fact]
    public void EnemyHitsGoToTheMountAndFlightSpendsStaminaThatRefillsOnTheGround()
    {
        // The 50-point hit leaves the mount at 220 - 50 = 170 while the rider keeps 100. Take-off
        // drops stamina to 85 and the climb to 80 or below. After F8 and 300 frames on the ground
        // (7.3), another 120 frames refill it to 100.
        var states = States(StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "hit:mount:50", "tap:Space", "frames:60", "hold:X:60", "tap:F8", "frames:300", "frames:120"));
        Assert.Equal(170f, MountHp(states[3]));
        Assert.Contains("Stand-in Viking hp 100 ", states[3]);
        Assert.Equal(85f, MountSt(states[5]), 0);
        Assert.True(MountSt(states[6]) <= 80f, states[6]);
        Assert.Equal(7.3f, Alt(states[8]), 1);
        Assert.Equal(100f, MountSt(states[9]));
    }

    [Fact]
    public void VitalsAreSavedUnderTheLocalSavePathAndReadBack()
    {
        // Deleting the profile first means the first run starts from full vitals. That run saves
        // health 170 under the staff's key. The second run with the same flag reads 170 back,
        // while a run without -welvivik-local-saves still shows 220.
        string profile = Path.Combine(Path.GetTempPath(), "welvivik-start", "isolated-saves", "characters", "stand-in_viking.fch");
        if (File.Exists(profile)) File.Delete(profile);
        var first = StartRun.Lines("-welvivik-local-saves", "tap:F8", "frames:60", "hit:mount:50", "frames:40");
        Assert.Contains(first, l => l == "profile " + profile);
        Assert.Contains("Blue.WayfarersMounts.Blue_StaffRunic.health=170", File.ReadAllLines(profile));
        var again = States(StartRun.Lines("-welvivik-local-saves", "tap:F8", "frames:60"));
        Assert.Equal(170f, MountHp(again[2]));
        var fresh = States(StartRun.Lines("-welvivikverify", "tap:F8", "frames:60"));
        Assert.Equal(220f, MountHp(fresh[2]));
    }

    [Fact]
    public void ADownedMountComesBackFullOnceItsReadyTimeHasPassed()
    {
        string profile = Path.Combine(Path.GetTempPath(), "welvivik-start", "isolated-saves", "characters", "stand-in_viking.fch");
        // The ready key holds Unix seconds. With now + 30 the refusal may report any value from 20
        // to 30 s, allowing for time spent starting up. With now - 1 the time has passed, so the
        // summon comes back at 220 hp and the ready key is removed from the file.
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Directory.CreateDirectory(Path.GetDirectoryName(profile));
        File.WriteAllLines(profile, new[] { "Blue.WayfarersMounts.Blue_StaffRunic.health=0", "Blue.WayfarersMounts.Blue_StaffRunic.ready=" + (now + 30) });
        var lines = StartRun.Lines("-welvivik-local-saves", "use:Blue_StaffRunic", "secondary:5:Alt", "frames:5");
        Assert.Contains(lines, l => Regex.IsMatch(l, @"^\[Center\] Your mount is recovering. Summon again in (2\d|30)s.$"));
        Assert.Contains("on foot", States(lines)[3]);
        File.WriteAllLines(profile, new[] { "Blue.WayfarersMounts.Blue_StaffRunic.health=0", "Blue.WayfarersMounts.Blue_StaffRunic.ready=" + (now - 1) });
        var states = States(StartRun.Lines("-welvivik-local-saves", "use:Blue_StaffRunic", "secondary:5:Alt", "frames:60"));
        Assert.Contains("| mount WelviVik hp 220 st 100 |", states[3]);
        Assert.DoesNotContain(File.ReadAllLines(profile), l => l.Contains(".ready="));
    }

    [Fact]
    public void SaddlesAreCraftedAtTheGaldrTableAndFitOnlyTheirOwnMount()
    {
        // The wrong saddle (step 3) is refused, leaving "saddle -". The matching one (step 4) tags
        // the mount as Saddled. A 100-point hit then leaves 135 rather than 120, so the saddled
        // mount takes 85 of it.
        var lines = StartRun.Lines("-welvivikverify", "tap:F8", "frames:60", "use:Blue_CinderwingSaddle", "use:Blue_GalebreakSaddle", "hit:mount:100");
        Assert.Contains(lines, l => l == "recipe: Recipe_Blue_GalebreakSaddle | at $piece_piece_magetable level 1: LeatherScraps 12 +0/level, BlackMetal 4 +0/level, WolfPelt 4 +0/level");
        Assert.Contains(lines, l => l == "recipe: Recipe_Blue_WayfarerBatSaddle | at $piece_piece_magetable level 1: LeatherScraps 12 +0/level, BlackMetal 4 +0/level, JuteRed 4 +0/level");
        var states = States(lines);
        Assert.Contains(lines, l => l == "[Center] Ride the matching mount to fit this saddle.");
        Assert.Contains("| saddle - |", states[3]);
        Assert.Contains("| mount WelviVik (Saddled) hp 220", states[4]);
        Assert.Contains("| saddle welvivik molded saddle |", states[4]);
        Assert.Equal(135f, MountHp(states[5]));
    }
}
