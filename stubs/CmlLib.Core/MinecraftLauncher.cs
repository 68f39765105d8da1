// Stand-in for the parts of CmlLib.Core that Oven Launcher uses (the library is not served by
// NuGet). It works offline on the game folder's own files: there is no download server to reach.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace CmlLib.Core
{
    public class MinecraftPath(string basePath)
    {
        public string BasePath { get; } = Path.GetFullPath(basePath);
        public string Versions => Path.Combine(BasePath, "versions");
        public string Libraries => Path.Combine(BasePath, "libraries");
        public string Assets => Path.Combine(BasePath, "assets");
    }

    public class MinecraftLauncher(MinecraftPath path)
    {
        private Dictionary<string, MVersion> versions;

        public event EventHandler<FileProgressChangedEventArgs> FileProgressChanged;

        public Task<IReadOnlyCollection<MVersion>> GetAllVersionsAsync(CancellationToken cancellation)
        {
            // The folder is read again on every call, so a version written since the last call is found.
            var found = new Dictionary<string, MVersion>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(path.Versions))
                foreach (var folder in Directory.EnumerateDirectories(path.Versions))
                {
                    cancellation.ThrowIfCancellationRequested();
                    string file = Path.Combine(folder, Path.GetFileName(folder) + ".json");
                    if (!File.Exists(file)) continue;
                    using var stream = File.OpenRead(file);
                    var version = (MVersion)new DataContractJsonSerializer(typeof(MVersion)).ReadObject(stream);
                    found[version.Id ?? Path.GetFileName(folder)] = version;
                }
            versions = found;
            return Task.FromResult<IReadOnlyCollection<MVersion>>(found.Values);
        }

        public async Task<MVersion> GetVersionAsync(string name, CancellationToken cancellation)
        {
            if (versions == null) await GetAllVersionsAsync(cancellation);
            if (!versions.TryGetValue(name, out var version)) throw new FileNotFoundException("Missing game file: " + Path.Combine(path.Versions, name, name + ".json"));
            version.Parent = version.InheritsFrom == null ? null : await GetVersionAsync(version.InheritsFrom, cancellation);
            return version;
        }

        /// <summary>Libraries from the root of the inheritance chain first, then the client jar of that root.</summary>
        private List<string> Files(MVersion version)
        {
            var chain = new List<MVersion>();
            for (var current = version; current != null; current = current.Parent) chain.Insert(0, current);
            var files = chain.SelectMany(v => v.Libraries ?? []).Select(l => LibraryPath(l.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            files.Add(Path.Combine(path.Versions, chain[0].Id, chain[0].Id + ".jar"));
            return files;
        }

        /// <summary>group:artifact:version[:classifier] becomes libraries/group/as/folders/artifact/version/artifact-version[-classifier].jar.</summary>
        private string LibraryPath(string name)
        {
            string[] parts = (name ?? "").Split(':');
            if (parts.Length < 3) throw new InvalidDataException("Invalid library name: " + name);
            string file = parts[1] + "-" + parts[2] + (parts.Length > 3 ? "-" + parts[3] : "") + ".jar";
            return Path.Combine(new[] { path.Libraries }.Concat(parts[0].Split('.')).Concat(new[] { parts[1], parts[2], file }).ToArray());
        }

        public async Task InstallAsync(string name, CancellationToken cancellation)
        {
            var files = Files(await GetVersionAsync(name, cancellation));
            for (int i = 0; i < files.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Nothing can be downloaded, so a missing file stops the install.
                if (!File.Exists(files[i])) throw new IOException("Missing game file: " + files[i]);
                FileProgressChanged?.Invoke(this, new FileProgressChangedEventArgs(files.Count, i + 1));
            }
        }

        public string GetJavaPath(MVersion version)
        {
            string name = Environment.OSVersion.Platform == PlatformID.Win32NT ? "java.exe" : "java";
            string home = Environment.GetEnvironmentVariable("JAVA_HOME");
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Prepend(string.IsNullOrEmpty(home) ? "" : Path.Combine(home, "bin"));
            return folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, name)).Where(File.Exists).Select(Path.GetFullPath).FirstOrDefault();
        }

        public async Task<Process> BuildProcessAsync(string name, MLaunchOption option, CancellationToken cancellation)
        {
            var version = await GetVersionAsync(name, cancellation);
            string mainClass = null;
            for (var current = version; current != null && mainClass == null; current = current.Parent) mainClass = current.MainClass;
            var arguments = new List<string> { "-Xmx" + option.MaximumRamMb + "m", "-Xms" + option.MinimumRamMb + "m", "-Dminecraft.launcher.brand=" + option.GameLauncherName, "-Dminecraft.launcher.version=" + option.GameLauncherVersion };
            arguments.AddRange((option.ExtraJvmArguments ?? []).Select(a => a.Value));
            arguments.AddRange(new[] { "-cp", string.Join(Path.PathSeparator.ToString(), Files(version)), mainClass,
                "--username", option.Session.Username, "--uuid", option.Session.UUID, "--accessToken", option.Session.AccessToken, "--userType", option.Session.UserType,
                "--version", name, "--gameDir", path.BasePath, "--assetsDir", path.Assets });
            if (!string.IsNullOrEmpty(option.ServerIp)) arguments.AddRange(new[] { "--server", option.ServerIp, "--port", option.ServerPort.ToString() });
            var process = new Process();
            process.StartInfo.FileName = option.JavaPath;
            process.StartInfo.Arguments = string.Join(" ", arguments.Select(Quote));
            return process;
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes are doubled only
        /// where they precede a quote or the closing quote, and quotes are escaped.
        /// </summary>
        private static string Quote(string argument)
        {
            var builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                builder.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return builder.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
