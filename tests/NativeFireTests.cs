/*
 * Checks the fire tornado and the native fire plug-in in two ways: by running the start in its own
 * process with scripted steps and reading its printed state lines, and by calling the plug-in's
 * hidden members through reflection. The Tornado step list is shared by two tests. Windstep runs
 * its steps once, lazily, and its lines are reused by two tests. LinesWithout runs the same start
 * from a folder that lacks one plug-in DLL, so a test can see behaviour without that plug-in.
 * Vector and Parse read "(x, y, z)" triples out of state lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>The mounted fire tornado and the PrivateCinderwingNativeFire plug-in.</summary>
public class NativeFireTests
{
    /// <summary>Mounts the cliff glider, lines it up behind the enemy, charges right mouse in full and lets go.</summary>
    static readonly string[] Tornado = { "-welvivikverify", "tap:F9", "frames:60", "hold:D:123", "hold:S:1000", "secondary:60",
        "frames:30", "frames:30", "frames:30", "frames:30", "frames:30", "frames:30", "frames:60" };

    /// <summary>One Windstep with the Cinderwing Staff, landing 40 frames on.</summary>
    static readonly Lazy<string[]> Windstep = new Lazy<string[]>(() => StartRun.Lines("use:Blue_StaffDarkRing", "attack", "frames:40"));

    /// <summary>The start run from a copy of its folder without one plug-in file, as a user who did not install it.</summary>
    static string[] LinesWithout(string plugin, params string[] args)
    {
        // A fresh GUID in the folder name keeps repeated or parallel runs from sharing or deleting
        // each other's folder.
        string folder = Path.Combine(Path.GetTempPath(), "start-without-" + plugin + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Copies only the top-level files of the test output folder and skips exactly
        // "<plugin>.dll". For example, "WayfarersStaff" leaves out WayfarersStaff.dll and keeps
        // every other file.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != plugin + ".dll"))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // The finally deletes the copy even when LinesIn fails its exit-code assertion.
        try { return StartRun.LinesIn(folder, args); }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>The state lines of the repeated frames:30 steps after the release.</summary>
    static string[] Flight(string[] lines) => lines.Where(l => l.StartsWith("[frames:30]")).ToArray();

    /// <summary>
    /// Reads the three numbers after the first "label (" up to the next ")". For example, "tornado
    /// at: (1.00, 2.50, 3.00)" gives (1, 2.5, 3).
    /// </summary>
    static Vector3 Vector(string state, string label)
    {
        // The split on ", ", comma plus space, matches how the state line prints its vectors.
        string[] xyz = state.Substring(state.IndexOf(label + " (") + label.Length + 2).Split(')')[0].Split(", ");
        return new Vector3(Parse(xyz[0]), Parse(xyz[1]), Parse(xyz[2]));
    }

    /// <summary>
    /// Invariant culture makes "5.50" parse the same whatever the machine's locale is.
    /// </summary>
    static float Parse(string number) => float.Parse(number, CultureInfo.InvariantCulture);

    [Fact]
    public void MountedGliderChargesAndLaunchesTheFireTornado()
    {
        // Without PrivateCinderwingNativeFire, the tornado has to come from the staff plug-in
        // alone.
        var lines = LinesWithout("PrivateCinderwingNativeFire", Tornado);
        Assert.Contains("[Info: Wayfarer's Staff] Cinderwing: charge-and-release tornado attached to Serpent combat.", lines);
        Assert.Contains("[Center] Fire tornado ready. Release right mouse.", lines);
        // flight[0] and flight[1] are the first two frames:30 states after the release.
        var flight = Flight(lines);
        // The tornado moves forward at its own 11 m/s: 5.5 m every half second.
        Assert.InRange(Vector(flight[1], "tornado at:").z - Vector(flight[0], "tornado at:").z, 5.3f, 5.7f);
        // Tornado has two frames:60 steps, and State returns the last one, which is the end of the
        // run.
        string last = StartRun.State(lines, "frames:60");
        Assert.Contains("on enemy: Burning", last);
        // The enemy starts at z 8, so z above 10 means the hit carried it forward.
        Assert.True(Vector(last, "enemy at").z > 10f, last);
        Assert.True(StartRun.EnemyHealth(last) < 80f, last);
    }

    [Fact]
    public void TornadoNeedsAFullCharge()
    {
        // Holds right mouse for only 30 frames, where Tornado holds it for 60.
        var lines = StartRun.Lines("-welvivikverify", "tap:F9", "frames:60", "secondary:30", "frames:30");
        Assert.Contains("[Center] Hold right mouse until the tornado is charged.", lines);
        // Joining the lines turns this into a substring check across all output, not an exact-line
        // match.
        Assert.DoesNotContain("Fire tornado ready", string.Join("\n", lines));
        Assert.DoesNotContain("Cinderwing charged fire tornado", StartRun.State(lines, "frames:30"));
    }

    [Fact]
    public void NativeFireLoadsAfterTheStaffsAndFindsTheFlameOnce()
    {
        var lines = Windstep.Value;
        // The plug-in id is the second space-separated word of each "loading ..." line.
        var loads = lines.Where(l => l.StartsWith("loading ")).Select(l => l.Split(' ')[1]).ToList();
        Assert.True(loads.IndexOf("Blue.WayfarersStaff") < loads.IndexOf("blue.private.cinderwingfire"));
        Assert.DoesNotContain(lines, l => l.Contains("not found") || l.Contains("Exception"));
        // Single fails if the flame lookup message is missing or is printed more than once.
        Assert.Single(lines, l => l.StartsWith("[Info: Wayfarer native fire visuals] Using Valheim flame asset fire_pit / flames / fire_pit flames"));
    }

    [Fact]
    public void WithoutTheStaffsTheNativeFireIsNotLoaded()
    {
        var lines = LinesWithout("WayfarersStaff");
        Assert.Contains("not loading blue.private.cinderwingfire: hard dependency Blue.WayfarersStaff is not loaded", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("loading blue.private.cinderwingfire"));
    }

    [Fact]
    public void WindstepLandsInANativeFireSpiral()
    {
        var lines = Windstep.Value;
        string landed = StartRun.State(lines, "frames:40");
        Assert.Contains("Windstep native landing spiral", landed);
        Assert.DoesNotContain("Cinder spell choreography", landed);
    }

    [Fact]
    public void MountedTornadoFollowsItsBallisticPathAndBurnsTheEnemy()
    {
        var lines = StartRun.Lines(Tornado);
        // path[0] is the tornado at the release step, and path[1..] are the half-second flight
        // states after it.
        var path = new[] { StartRun.State(lines, "secondary:60") }.Concat(Flight(lines)).Select(l => Vector(l, "tornado at:")).ToArray();
        // 25 m/s along the aim with lift: up first, then down to the ground, where it stays.
        Assert.InRange(path[1].z - path[0].z, 12f, 13f);
        Assert.True(path[1].y > path[0].y && path[2].y < path[1].y);
        // Exact equality of two later samples shows the grounded tornado no longer moves.
        Assert.Equal(path[3], path[5]);
        string last = StartRun.State(lines, "frames:60");
        Assert.Contains("on enemy: Burning", last);
        Assert.True(StartRun.EnemyHealth(last) < 80f, last);
    }

    [Fact]
    public void LandingFlagSkipsBurstsUntilClearedAndTheBallisticMotionFollowsTheAim()
    {
        var fire = typeof(PrivateCinderwingNativeFire);
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        object Call(string name, params object[] args) => fire.GetMethod(name, Hidden).Invoke(null, args);
        // Gives the hidden static nativeFlame field a material directly, so the landing code has a
        // flame to use without a game asset load.
        fire.GetField("nativeFlame", Hidden).SetValue(null, new Material(Shader.Find("Standard")) { name = "flame" });
        var host = new GameObject("landing host").transform;
        // No landing has run yet, so the flag is clear and bursts are replaced.
        Assert.True((bool)Call("ReplacePrimitiveBurst"));
        // x 5000 places the landing away from anything else in the scene.
        Call("WindstepLanding", host, new Vector3(5000f, 0f, 0f), Vector3.up);
        Assert.False((bool)Call("ReplacePrimitiveBurst"));
        // The finalizer clears the flag and hands a StartPulse exception on unchanged.
        var thrown = new InvalidOperationException("pulse");
        // The finalizer returns the exact exception object it was given.
        Assert.Same(thrown, Call("WindstepLanded", host, thrown));
        Assert.True((bool)Call("ReplacePrimitiveBurst"));

        // Ballistic motion: 25 m/s along the launch aim plus lift, under gravity; grounded, it spins up.
        var motionType = fire.Assembly.GetType("TornadoBallisticMotion");
        // Invokes a hidden member on one motion component. Arguments are passed as an array so
        // that by-reference changes can be read back.
        object On(Component motion, string name, params object[] args) => motionType.GetMethod(name, Hidden).Invoke(motion, args);
        var flying = new GameObject("ballistic").AddComponent(motionType);
        On(flying, "Launch", new Vector3(0f, 0f, 2f));
        // The array is reused so that Advance's change to the position shows up in step[0]. A
        // layer mask of 0 means no ground can be hit.
        var step = new object[] { new Vector3(5000f, 100f, 0f), 0 };
        On(flying, "Advance", step);
        // Aim (0, 0, 2) still yields 25 m/s. One 0.02 s step moves it 0.5 m along z.
        Assert.Equal(25f * 0.02f, ((Vector3)step[0]).z, 3);
        // 100 + (4.2 − 0.135) × 0.02 = 100 + 4.065 × 0.02 ≈ 100.081.
        Assert.Equal(100f + (4.2f - 13.5f * 0.01f) * 0.02f, ((Vector3)step[0]).y, 3);
        var ground = new GameObject("ballistic ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
        // The box is 1 m tall and centred at y −0.5, so its top is at y 0, 0.6 m below the falling
        // start.
        ground.transform.position = new Vector3(5000f, -0.5f, -5000f);
        var falling = new GameObject("falling").AddComponent(motionType);
        On(falling, "Launch", Vector3.down);
        // This time the mask includes terrain, so Advance can meet the box.
        var fall = new object[] { new Vector3(5000f, 0.6f, -5000f), LayerMask.GetMask("terrain") };
        On(falling, "Advance", fall);
        Assert.True((bool)motionType.GetProperty("Grounded", Hidden).GetValue(falling));
        // On the first grounded step the spin phase comes back unchanged. After another grounded
        // Advance it grows.
        Assert.Equal(1f, (float)Call("GroundSpinPhase", 1f, falling));
        On(falling, "Advance", fall);
        Assert.True((float)Call("GroundSpinPhase", 1f, falling) > 1f);
        UnityEngine.Object.DestroyImmediate(ground);
    }
}
