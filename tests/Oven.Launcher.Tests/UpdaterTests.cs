/*
 * Exercises the launcher updater against a local test server and temporary folders. It covers
 * release checks, the update helper's command-line handling, ready-file acknowledgement, and the
 * refusal of bad release manifests.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Oven.Launcher.Tests;

public class UpdaterTests : TempHome
{
    [Fact]
    public async Task CheckFindsNoReleaseWhenTheServerAnswers204()
    {
        string path = null;
        using var server = new TestServer(context => { path = context.Request.Url.AbsolutePath; context.Response.StatusCode = 204; });
        // The callback throws, so the test fails if a 204 answer is ever treated as an available
        // release.
        Assert.False(await LauncherUpdater.CheckAsync(server.Settings, _ => throw new InvalidOperationException("no update expected")));
        Assert.Equal("/v1/launcher/latest", path);
    }

    [Fact]
    public void HelperRunsOnlyForApplyUpdateAndLogsItsFailure()
    {
        // An unrelated flag is not handled and must not even create the log file.
        Assert.False(LauncherUpdater.HandleHelper(["--skip-update-once"]));
        Assert.False(File.Exists(Path.Combine(LauncherLog.DirectoryPath, "launcher.log")));
        Assert.True(LauncherUpdater.HandleHelper(["--apply-update", "1"]));
        // Applying with the argument 1 fails, and the failure is logged with its code and
        // exception type.
        Assert.Contains("update.apply_failed type=System.IO.InvalidDataException", File.ReadAllText(Path.Combine(LauncherLog.DirectoryPath, "launcher.log")));
    }

    [Fact]
    public void AcknowledgeWritesReadyOnlyInsideUpdateRoot()
    {
        string inside = Path.Combine(LauncherUpdater.UpdateRoot, "a"), outside = Path.Combine(Home, "updates2");
        Directory.CreateDirectory(inside);
        Directory.CreateDirectory(outside);
        // Two writes must be refused: one to a file outside UpdateRoot, and one to a file inside
        // it whose name is not ready.
        LauncherUpdater.Acknowledge(["--update-ready", Path.Combine(outside, "ready")]);
        LauncherUpdater.Acknowledge(["--update-ready", Path.Combine(inside, "other")]);
        Assert.Empty(Directory.GetFiles(outside));
        Assert.Empty(Directory.GetFiles(inside));
        LauncherUpdater.Acknowledge(["--update-ready", Path.Combine(inside, "ready")]);
        Assert.Equal("ready", File.ReadAllText(Path.Combine(inside, "ready")));
    }

    [Fact]
    public void VerifyRefusesOversizedAndForeignSignedReleases()
    {
        // 16385 bytes is one more than 16 KiB, so the size check alone has to reject this input.
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.Verify(new byte[16385]));
        // The expiry is one day ahead and the fields are well formed, so only the signature can
        // cause the refusal.
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":10,\"expires\":" + DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() + "}");
        // A freshly generated RSA key signs the payload, so the launcher must reject the signature
        // as foreign.
        using var foreign = new RSACryptoServiceProvider(2048);
        byte[] signature = foreign.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        string envelope = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
        Assert.Throws<CryptographicException>(() => LauncherUpdater.Verify(Encoding.UTF8.GetBytes(envelope)));
    }
}
