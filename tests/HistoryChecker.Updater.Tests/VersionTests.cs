/*
 * Checks that Parse drops a leading "v" and returns the version, a rank (alpha 0, beta 1, rc 2,
 * release 3) and a build number, such as 7 from alpha.x.7.
 */
using Xunit;

namespace HistoryChecker.Updater.Tests;

public class VersionTests
{
    [Fact]
    public void Parse_orders_prereleases_before_the_release_and_reads_the_build()
    {
        var alpha = Program.Parse("v1.2.0-alpha.3");
        Assert.Equal((new System.Version(1, 2, 0), 0, 3), alpha);
        Assert.Equal(1, Program.Parse("1.2.0-beta.1").Rank);
        Assert.Equal(2, Program.Parse("1.2.0-rc.1").Rank);
        Assert.Equal(3, Program.Parse("1.2.0").Rank);
        Assert.Equal(7, Program.Parse("1.2.0-alpha.x.7").Build);
    }
}
