/*
 * Runs the start with no arguments and checks its printed lines: the three plug-ins load in
 * dependency order, every staff and the saddle are registered as items, and no line mentions an
 * exception.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadsThePlugInsInDependencyOrderAndRegistersTheirItems()
    {
        var lines = StartRun.Lines();
        var loads = lines.Where(l => l.StartsWith("loading ")).Select(l => l.Split(' ')[1]).ToList();
        Assert.True(loads.IndexOf("blue.valheim.welvivik") < loads.IndexOf("Blue.WayfarersStaff"));
        Assert.True(loads.IndexOf("Blue.WayfarersStaff") < loads.IndexOf("blue.private.cinderwingfire"));
        foreach (string item in new[] { "Blue_StaffDarkRing", "Blue_StaffRunic", "Blue_StaffRimewood", "Blue_StaffHollowthorn", "Blue_GalebreakSaddle" })
            Assert.Contains(lines, l => l.StartsWith("item: " + item));
        Assert.DoesNotContain(lines, l => l.Contains("Exception"));
    }
}
