/*
 * Builds the login window and checks its icon and several image resources, with test
 * parallelization off for the assembly because the tests share process-wide settings and statics.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorroRel.Tests;

public class StartupTests
{
    [Fact]
    public void LoginWindowBuildsWithItsIconsAndArt()
    {
        using var login = new Login(false, false);

        Assert.NotNull(login.Icon);
        Assert.NotNull(Properties.Resources.connected_icon);
        Assert.NotNull(Properties.Resources.mivizo_logo_white);
        Assert.Null(Properties.Resources.back);
    }
}
