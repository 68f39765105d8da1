/*
 * Plain data holders: a progress title with its percentage, and the prepared launch state, whose
 * Dispose releases the directory lease and clears it so repeated calls do nothing.
 */
using System;

namespace Oven.Launcher;

public sealed class LaunchProgress
{
  public string Title { get; set; }
  public double Percent { get; set; }
}

public sealed class PreparedGame : IDisposable
{
  internal IDisposable DirectoryLease { get; set; }
  public void Dispose()
  {
    this.DirectoryLease?.Dispose();
    this.DirectoryLease = null;
  }
  public CmlLib.Core.MinecraftLauncher Launcher { get; set; }
  public GameManifest Manifest { get; set; }
  public string Version { get; set; }
  public string JavaPath { get; set; }
  public string AgentPath { get; set; }
}
