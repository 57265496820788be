using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Runs the start (start/Program.cs) as a user would, in its own process, and returns its output lines.</summary>
static class StartRun
{
    public static string[] Lines(params string[] args) => LinesIn(System.AppContext.BaseDirectory, args);

    /// <summary>The start run from the given folder, which holds Start.dll and the plug-in files beside it.</summary>
    public static string[] LinesIn(string folder, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = folder };
        info.ArgumentList.Add(Path.Combine(folder, "Start.dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + error.Result);
        return output.Split('\n');
    }

    /// <summary>The state line printed after the step with this name (the last one when repeated).</summary>
    public static string State(string[] lines, string step) => lines.Last(l => l.StartsWith("[" + step + "]"));

    /// <summary>The enemy's health in a state line.</summary>
    public static float EnemyHealth(string state) =>
        float.Parse(state.Split("enemy $enemy_greydwarf hp ")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
}
