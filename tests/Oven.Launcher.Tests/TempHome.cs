/*
 * Gives each test its own empty data folder by redirecting XDG_DATA_HOME, and deletes that folder
 * afterwards.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oven.Launcher.Tests;

/// <summary>Points LocalApplicationData (XDG_DATA_HOME under Mono) at a fresh folder for one test.</summary>
public abstract class TempHome : IDisposable
{
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "oven-test-" + Guid.NewGuid().ToString("N"));

    protected TempHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    protected string Oven => Path.Combine(Home, "Oven");

    public virtual void Dispose() => Directory.Delete(Home, true);
}
