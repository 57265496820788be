using Xunit;

public class BuildTests {
    [Fact]
    public void PluginAssembliesLoad() {
        Assert.NotNull(System.Reflection.Assembly.Load("WelviVik"));
        Assert.NotNull(System.Reflection.Assembly.Load("WayfarersStaff"));
        Assert.NotNull(System.Reflection.Assembly.Load("PrivateCinderwingNativeFire"));
    }
}
