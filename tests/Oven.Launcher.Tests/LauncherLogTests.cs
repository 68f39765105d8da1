using System;
using System.IO;
using Xunit;

namespace Oven.Launcher.Tests;

public class LauncherLogTests : TempHome
{
    [Fact]
    public void EventWritesCodeValueTypeAndHResultButNoMessage()
    {
        LauncherLog.Event("game.exit", new InvalidDataException("secret text"), 3);
        string line = File.ReadAllText(Path.Combine(LauncherLog.DirectoryPath, "launcher.log"));
        Assert.StartsWith(Oven, LauncherLog.DirectoryPath);
        Assert.Contains(" game.exit value=3 type=System.IO.InvalidDataException hresult=" + new InvalidDataException().HResult, line);
        Assert.DoesNotContain("secret", line);
    }
}
