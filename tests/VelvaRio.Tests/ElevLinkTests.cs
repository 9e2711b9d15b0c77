/*
 * Drives ElevLink against the stub helper, checking the order of the events raised from its
 * replies, and that Failed is raised when the helper cannot be started.
 */
using System.Collections.Concurrent;
using Xunit;

namespace VelvaRio.Tests;

// Runs against the stand-in NorvinexElev.exe, which the project reference puts beside the tests.
public class ElevLinkTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public void HelperRepliesAreRaised()
    {
        var replies = new BlockingCollection<string>();
        using var link = new ElevLink();
        link.Line += s => replies.Add("line " + s);
        link.ClientExit += code => replies.Add("cexit " + code);
        link.DownDone += ok => replies.Add("downdone " + ok);
        // Waits at most 20 seconds for each reply, and a timeout becomes a string that fails the
        // comparison.
        string Next() => replies.TryTake(out var reply, Wait) ? reply : "timed out";

        // Dropped with no helper running: a helper launched for it would answer downdone False first.
        link.SendIfConnected("down");
        link.Send("up");
        Assert.Equal("line tunnel up", Next());
        link.Send("up");
        // The stub answers a second up with start-err, which the link raises as ClientExit with
        // -1.
        Assert.Equal("cexit -1", Next());
        link.SendIfConnected("down");
        // Because the tunnel is up, the stub sends cexit 0 before downdone true.
        Assert.Equal("cexit 0", Next());
        Assert.Equal("downdone True", Next());
    }

    [Fact]
    public void MissingHelperRaisesFailed()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "NorvinexElev.exe");
        // With the executable moved aside, starting the helper must fail, and finally puts it back
        // for the other tests.
        File.Move(exe, exe + ".aside");
        try
        {
            using var failed = new ManualResetEventSlim();
            using var link = new ElevLink();
            link.Failed += failed.Set;
            link.Send("up");
            Assert.True(failed.Wait(Wait));
        }
        finally { File.Move(exe + ".aside", exe); }
    }
}
