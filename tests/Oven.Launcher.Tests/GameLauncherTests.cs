using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Oven.Launcher.Tests;

public class GameLauncherTests : TempHome
{
    private static readonly IProgress<LaunchProgress> Progress = new Progress<LaunchProgress>();
    private string Root => GameLauncher.GameDirectory;

    private static string Sha(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    private static PackFile Api(string path, string content) => new() { Path = path, Url = "api:" + Sha(content), Sha256 = Sha(content) };

    private static GameManifest Manifest(params PackFile[] files) => new()
    {
        Id = "oven-main", Minecraft = "1.21.1", NeoForge = "21.1.77", Java = 21, ServerHost = "play.oven.example", ServerPort = 25565,
        Authlib = new PackFile { Path = "authlib.jar", Url = "https://files.example/authlib.jar", Sha256 = Sha("authlib") },
        Installer = new PackFile { Path = "installer.jar", Url = "https://files.example/installer.jar", Sha256 = Sha("installer") },
        Files = files,
    };

    private void Write(string relative, string content, string root = null)
    {
        string path = Path.Combine(root ?? Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    private void Stage(string content, string root = null) => Write(Path.Combine("oven-runtime", "staging", Sha(content)), content, root);

    /// <summary>
    /// A game folder as an earlier run leaves it: Minecraft and NeoForge installed, the authlib and
    /// installer jars downloaded, the pack file staged; Java in JAVA_HOME.
    /// </summary>
    private GameManifest LayOut()
    {
        Write("versions/1.21.1/1.21.1.json", "{\"id\":\"1.21.1\",\"mainClass\":\"net.minecraft.client.main.Main\",\"libraries\":[{\"name\":\"com.example:base:1.0\"}]}");
        Write("versions/1.21.1/1.21.1.jar", "client");
        Write("libraries/com/example/base/1.0/base-1.0.jar", "base");
        Write("versions/neoforge-21.1.77/neoforge-21.1.77.json", "{\"id\":\"neoforge-21.1.77\",\"inheritsFrom\":\"1.21.1\",\"mainClass\":\"net.neoforged.Launch\",\"libraries\":[{\"name\":\"net.neoforged:neoforge:21.1.77:universal\"}]}");
        Write("libraries/net/neoforged/neoforge/21.1.77/neoforge-21.1.77-universal.jar", "neoforge");
        var pack = Manifest(Api("mods/oven.jar", "mod"));
        Write("oven-runtime/authlib-" + pack.Authlib.Sha256 + ".jar", "authlib");
        Write("oven-runtime/neoforge-" + pack.Installer.Sha256 + ".jar", "installer");
        Write("oven-runtime/neoforge-" + pack.Installer.Sha256 + ".installed", "21.1.77");
        Stage("mod");
        Write("jdk/bin/java", "", Home);
        Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(Home, "jdk"));
        return pack;
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        api.Dispose();
        base.Dispose();
    }

    /// <summary>A client that is never called: every pack file is already staged.</summary>
    private readonly ApiClient api = new(new LauncherSettings { ApiBaseUrl = "http://127.0.0.1:5080/", RegistrationUrl = "http://127.0.0.1:5080/", AllowInsecureLoopback = true });

    private Task<PreparedGame> Prepare(GameManifest pack) => GameLauncher.PrepareAsync(pack, Progress, CancellationToken.None, api);

    [Fact]
    public async Task PrepareInstallsThePackOnTheNeoForgeVersion()
    {
        using var game = await Prepare(LayOut());
        Assert.Equal("neoforge-21.1.77", game.Version);
        Assert.Equal(Path.Combine(Home, "jdk", "bin", "java"), game.JavaPath);
        Assert.Equal(Path.Combine(Root, "oven-runtime", "authlib-" + Sha("authlib") + ".jar"), game.AgentPath);
        Assert.Equal("mod", File.ReadAllText(Path.Combine(Root, "mods", "oven.jar")));
    }

    [Fact]
    public async Task PrepareRefusesASecondRunWhileTheFirstHoldsTheFolder()
    {
        var pack = LayOut();
        using (await Prepare(pack))
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(pack));
        (await Prepare(pack)).Dispose();
    }

    [Fact]
    public async Task BuildPassesTheAgentSessionMemoryAndServerToJava()
    {
        using var game = await Prepare(LayOut());
        var session = new GameSession { Username = "Steve_1", Uuid = new string('a', 32), Token = "game-token", AuthServer = "http://127.0.0.1:5080/yggdrasil/" };
        using var process = await GameLauncher.BuildAsync(game, session, Encoding.UTF8.GetBytes("{\"meta\":{}}"), 6144, CancellationToken.None);
        Assert.Equal(game.JavaPath, process.StartInfo.FileName);
        string arguments = process.StartInfo.Arguments;
        foreach (string expected in new[] { "-javaagent:" + game.AgentPath + "=http://127.0.0.1:5080/yggdrasil/", "-Dauthlibinjector.yggdrasil.prefetched=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"meta\":{}}")),
            "-Xmx6144m", "-Xms1024m", "net.neoforged.Launch", "--username\" \"Steve_1", "--uuid\" \"" + session.Uuid, "--accessToken\" \"game-token", "--server\" \"play.oven.example\" \"--port\" \"25565" })
            Assert.Contains("\"" + expected + "\"", arguments);
    }

    [Fact]
    public void ManifestAndPathRulesRefuseUnsafeEntries()
    {
        GameLauncher.ValidateManifest(Manifest(Api("mods/a.jar", "a")));
        var broken = new Action<GameManifest>[]
        {
            pack => pack.Minecraft = "1.20.1",
            pack => pack.Files[0].Url = "http://files.example/a.jar",
            pack => pack.Files = [pack.Files[0], Api("MODS/A.jar", "b")],
            pack => pack.Files = [pack.Files[0], Api("mods", "b")],
            pack => pack.Exclusions = ["mods/../x"],
        };
        foreach (var change in broken)
        {
            var pack = Manifest(Api("mods/a.jar", "a"));
            change(pack);
            Assert.Throws<InvalidDataException>(() => GameLauncher.ValidateManifest(pack));
        }
        Assert.Equal(Path.Combine(Root, "mods", "a.jar"), GameLauncher.SafePackPath(Root, "mods/a.jar"));
        foreach (string path in new[] { "mods/../../x.jar", "CON", "mods/nul.txt", "versions/x.json", "mods/a.", "/etc/passwd" })
            Assert.Throws<InvalidDataException>(() => GameLauncher.SafePackPath(Root, path));
    }

    [Fact]
    public async Task SynchronizeBacksUpStraysKeepsPersonalFilesAndReplacesChanged()
    {
        string root = Path.Combine(Home, "game");
        Write("stray.jar", "stray", root);
        Write("options.txt", "my options", root);
        Write("config/client.toml", "my config", root);
        Write("mods/old.jar", "old", root);
        var pack = Manifest(Api("options.txt", "pack options"), Api("config/client.toml", "pack config"), Api("mods/old.jar", "new"), Api("mods/client-only.jar", "skip"));
        pack.FirstIgnore = ["config/*.toml"];
        pack.Exclusions = ["mods/client-*"];
        Stage("new", root);
        await GameLauncher.SynchronizePackAsync(root, pack, Progress, CancellationToken.None, api);
        Assert.Equal("my options", File.ReadAllText(Path.Combine(root, "options.txt")));
        Assert.Equal("my config", File.ReadAllText(Path.Combine(root, "config", "client.toml")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "mods", "old.jar")));
        Assert.False(File.Exists(Path.Combine(root, "mods", "client-only.jar")));
        Assert.False(File.Exists(Path.Combine(root, "stray.jar")));
        string backup = Directory.GetDirectories(Path.Combine(root, "oven-backups")).Single();
        Assert.Equal("stray", File.ReadAllText(Path.Combine(backup, "stray.jar")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "mods", "old.jar")));
    }
}
