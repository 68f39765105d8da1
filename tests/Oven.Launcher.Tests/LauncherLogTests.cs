/*
 * Checks two things about the launcher's event log: what a single event line records, and how the
 * log rotates once it grows past 1 MiB. Each test starts from an empty data folder supplied by the
 * base class.
 */
using System;
using System.IO;
using Xunit;

namespace Oven.Launcher.Tests;

public class LauncherLogTests : TempHome
{
    private string Log => Path.Combine(LauncherLog.DirectoryPath, "launcher.log");

    [Fact]
    public void EventWritesCodeValueTypeAndHResultButNoMessage()
    {
        // The exception message must never reach the file. Only the exception's type name and
        // HResult may appear.
        LauncherLog.Event("game.exit", new InvalidDataException("secret text"), 3);
        Assert.StartsWith(Oven, LauncherLog.DirectoryPath);
        string line = File.ReadAllText(Log);
        Assert.Contains(" game.exit value=3 type=System.IO.InvalidDataException hresult=" + new InvalidDataException().HResult, line);
        Assert.DoesNotContain("secret", line);
    }

    [Fact]
    public void RotationPast1MiBKeepsFourOlderFiles()
    {
        Directory.CreateDirectory(LauncherLog.DirectoryPath);
        // The prefix plus 1048576 filler characters makes the file just over 1 MiB, so the next
        // event has to rotate it.
        File.WriteAllText(Log, "L0" + new string('x', 1048576));
        for (int i = 1; i <= 4; i++) File.WriteAllText(Log + "." + i, "L" + i);
        LauncherLog.Event("app.start");
        Assert.StartsWith("L0", File.ReadAllText(Log + ".1"));
        for (int i = 2; i <= 4; i++) Assert.Equal("L" + (i - 1), File.ReadAllText(Log + "." + i));
        Assert.False(File.Exists(Log + ".5"));
        Assert.EndsWith(" app.start" + Environment.NewLine, File.ReadAllText(Log));
    }
}
