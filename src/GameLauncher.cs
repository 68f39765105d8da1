/*
 * Prepares and launches a NeoForge Minecraft 1.21.1 client kept under the user's local application
 * data folder. PrepareAsync validates the server-sent manifest and takes an exclusive lock file.
 * It then has CmlLib install vanilla and Java, downloads the authlib agent and NeoForge installer,
 * runs that installer once per installer hash, and calls SynchronizePackAsync to make local pack
 * files match the manifest, backing up whatever it displaces. The returned PreparedGame carries
 * the lock, which the caller must dispose. BuildAsync creates the Java process, and StartPrivate
 * moves its arguments into a per-user argument file before starting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace Oven.Launcher;

public static class GameLauncher
{
    /// <summary>
    /// Top-level names owned by the launcher. SafePackPath rejects pack entries under them, and
    /// PackFiles skips them at the root, so sync never backs up or moves the lock file, backups,
    /// runtime cache or CmlLib folders.
    /// </summary>
    private static readonly string[] RuntimeRoots = ["assets", "libraries", "versions", "runtime", "oven-runtime", "oven-backups", ".oven-update.lock", "launcher_profiles.json"];
    /// <summary>
    /// User data folders, matched only as the first path segment. Stray files inside them are never
    /// moved to backup, and a pack file here that already exists locally is never overwritten.
    /// </summary>
    private static readonly string[] PersonalRoots = ["shaderpacks", "resourcepacks", "saves", "screenshots", "logs", "crash-reports"];
    /// <summary>
    /// Exactly 64 lowercase hex digits, which matches Hash's output; an uppercase digest fails
    /// validation.
    /// </summary>
    private static readonly Regex HashPattern = new("\\A[0-9a-f]{64}\\z");
    /// <summary>
    /// Owns one argument file path and deletes it on Dispose. IO and access errors are swallowed so
    /// cleanup never throws.
    /// </summary>
    private sealed class ArgumentFile(string path) : IDisposable
    {
        public void Dispose()
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Checks only the first forward-slash segment, ignoring case: "Libraries/x.jar" counts as
    /// runtime, but "mods/libraries/x.jar" does not.
    /// </summary>
    public static bool IsRuntime(string path)=>RuntimeRoots.Contains(path.Split('/')[0],StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The file pattern is anchored and excludes slashes, so it matches only root files such as
    /// "optionsof.txt", "servers.dat_old" or "usercache.json", never "config/options.txt".
    /// </summary>
    public static bool IsPersonal(string path)=>PersonalRoots.Contains(path.Split('/')[0],StringComparer.OrdinalIgnoreCase)||Regex.IsMatch(path,"\\A(?:options[^/]*\\.txt|servers\\.dat(?:_old)?|usercache\\.json)\\z",RegexOptions.IgnoreCase);
    private static bool Matches(string[]? patterns,string path)=>(patterns??[]).Any(pattern=>Regex.IsMatch(path,"\\A"+Regex.Escape(pattern).Replace("\\*\\*","{ALL}").Replace("\\*","[^/]*").Replace("\\?","[^/]").Replace("{ALL}",".*")+"\\z",RegexOptions.IgnoreCase));
    /// <summary>
    /// Computed on every access; nothing here creates the folder.
    /// </summary>
    public static string GameDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Oven","minecraft"); } }
    /// <summary>
    /// Splits a command line with the Windows rules; the returned array must be released with
    /// LocalFree.
    /// </summary>
    [DllImport("shell32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern IntPtr CommandLineToArgvW(string commandLine,out int count);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    /// <summary>
    /// Field order mirrors the native memory-status structure; Length must hold the struct size
    /// before the call.
    /// </summary>
    private struct MemoryStatus { public uint Length,Load; public ulong TotalPhysical,AvailablePhysical,TotalPageFile,AvailablePageFile,TotalVirtual,AvailableVirtual,AvailableExtended; }
    public static void ValidateManifest(GameManifest? pack)
    {
        // Pins the exact game, Java and NeoForge 21.1.x versions and bounds the id, host, port and
        // file count. Any mismatch throws InvalidDataException with a user-facing message.
        if(pack==null||pack.Minecraft!="1.21.1"||pack.Java!=21||!Regex.IsMatch(pack.NeoForge??"","\\A21\\.1\\.[0-9]{1,5}\\z")||!Regex.IsMatch(pack.Id??"","\\A[A-Za-z0-9_.-]{1,80}\\z")||!Regex.IsMatch(pack.ServerHost??"","\\A[A-Za-z0-9][A-Za-z0-9.-]{0,252}\\z")||pack.ServerPort<1||pack.ServerPort>65535||pack.Files==null||pack.Files.Length>10000) throw new InvalidDataException("Сервер вернул неподдерживаемую сборку.");
        // Both runtime files are required; a null entry fails inside ValidateFile.
        ValidateFile(pack.Installer);ValidateFile(pack.Authlib);
        // Exclusions may use only glob characters and no "..", with at most 100 patterns of up to
        // 200 characters each.
        if((pack.FirstIgnore??[]).Length>100||pack.Exclusions!=null&&(pack.Exclusions.Length>100||pack.Exclusions.Any(x=>string.IsNullOrEmpty(x)||x.Length>200||x.Contains("..")||!Regex.IsMatch(x,"\\A[A-Za-z0-9_./*?-]+\\z"))))throw new InvalidDataException("Некорректные исключения сборки.");
        // FirstIgnore patterns are looser: any characters except backslash, but still no ".." and
        // no blank entries.
        if((pack.FirstIgnore??[]).Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>200||x.Contains("..")||x.Contains("\\")))throw new InvalidDataException("Некорректный .firstignore.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // SafePackPath is called only for its checks; it throws if a path escapes the game folder
        // or crosses a reparse point. Duplicates are compared ignoring case, as Windows paths are.
        foreach(var f in pack.Files){ValidateFile(f);SafePackPath(GameDirectory,f.Path);if(!seen.Add(f.Path))throw new InvalidDataException("В сборке повторяется путь файла.");}
        // Rejects a file entry that is also a parent folder of another entry. For "mods/a.jar" it
        // probes "mods"; if "mods" is itself listed as a file, the two cannot coexist on disk.
        foreach(var file in seen){var i=file.IndexOf('/');while(i>=0){if(seen.Contains(file.Substring(0,i)))throw new InvalidDataException("Путь файла в сборке совпадает с папкой.");i=file.IndexOf('/',i+1);}}
    }
    /// <summary>
    /// The "api:" plus hash form is accepted without a URL check. Download fetches these files
    /// through ApiClient, not over plain HTTP. Every other entry needs an absolute https URL with
    /// no user info and no fragment.
    /// </summary>
    private static void ValidateFile(PackFile? file) { if(file!=null&&HashPattern.IsMatch(file.Sha256??"")&&file.Url=="api:"+file.Sha256)return;if(file==null||!HashPattern.IsMatch(file.Sha256??"")||!Uri.TryCreate(file.Url,UriKind.Absolute,out var u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new InvalidDataException("Файл сборки должен иметь HTTPS-адрес и SHA-256."); }
    /// <summary>
    /// Returns the absolute path for a pack-relative path under root, or throws
    /// InvalidDataException.
    /// </summary>
    public static string SafePackPath(string root,string relative)
    {
        // The whitelist allows letters, digits, space and _ . / ( ) + @ -; backslashes are
        // refused, so the separator is always "/".
        if(string.IsNullOrEmpty(relative)||relative.Length>200||!Regex.IsMatch(relative,"\\A[\\p{L}\\p{N} _./()+@-]+\\z")||IsRuntime(relative))throw new InvalidDataException("Недопустимый путь файла сборки.");
        // Guards against Windows quirks. Trailing dots and spaces get trimmed, reserved device
        // names apply even with an extension such as "nul.txt", and an empty segment catches
        // leading, trailing or doubled slashes.
        foreach(var part in relative.Split('/'))if(part=="."||part==".."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||Regex.IsMatch(part,"\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase))throw new InvalidDataException("Недопустимый путь файла сборки.");
        // The separator is appended before the prefix test so a sibling like "minecraft2" cannot
        // pass as inside "minecraft".
        var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));var rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);if(!full.StartsWith(rootFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Файл находится вне папки игры.");
        CheckReparse(full);return full;
    }
    private static void CheckReparse(string path)
    {
        // Walks from the path up to the drive root, testing every component that exists, including
        // folders above the game directory. Components that do not exist yet are skipped.
        for(string? current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Папка игры не должна содержать символические ссылки.");
    }
    /// <summary>
    /// Lowercase hex without dashes, the same form the manifest hashes must use.
    /// </summary>
    private static string Hash(string path) { using var sha=SHA256.Create(); using var stream=File.OpenRead(path);return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    private static async Task Download(PackFile file,string destination,CancellationToken cancellation,ApiClient? api=null)
    {
        // Skips the download when the destination already has the expected hash. The random temp
        // name sits beside the destination so the final move stays on one volume.
        ValidateFile(file);CheckReparse(destination);if(File.Exists(destination)&&Hash(destination)==file.Sha256)return;Directory.CreateDirectory(Path.GetDirectoryName(destination)!);var temp=destination+"."+Guid.NewGuid().ToString("N")+".part";
        // "api:" entries go straight to ApiClient, writing to the destination itself; no temp file
        // or hash check happens here.
        if(file.Url=="api:"+file.Sha256){if(api==null)throw new IOException("Для загрузки требуется вход в аккаунт.");await api.DownloadPackFileAsync(file.Sha256,destination,cancellation);return;}
        try
        {
            // Redirects are followed by hand so every hop can be checked, and cookies are
            // disabled.
            using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromMinutes(15)};var url=new Uri(file.Url);
            for(int redirect=0;;redirect++)
            {
                using var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancellation);
                // A relative Location is resolved against the current URL, and a hop to non-HTTPS
                // or to a URL with user info throws. The count is checked before following, so
                // five redirects are followed and a sixth 3xx throws.
                if((int)response.StatusCode>=300&&(int)response.StatusCode<400){ if(redirect>=5||response.Headers.Location==null)throw new IOException("Не удалось загрузить файл сборки.");url=new Uri(url,response.Headers.Location);if(url.Scheme!="https"||!string.IsNullOrEmpty(url.UserInfo))throw new IOException("Небезопасное перенаправление загрузки.");continue;}
                // 536870912 bytes is 512 MiB. The declared length is rejected up front, and the
                // running byte count is also enforced because the header can be missing or wrong.
                response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is > 536870912)throw new IOException("Файл сборки слишком большой.");
                using Stream input=await response.Content.ReadAsStreamAsync();using var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true);byte[] buffer=new byte[81920];long total=0;int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,cancellation))>0){total+=read;if(total>536870912)throw new IOException("Файл сборки слишком большой.");await output.WriteAsync(buffer,0,read,cancellation);}
                // Leaves the redirect loop after one body has been written.
                break;
            }
            cancellation.ThrowIfCancellationRequested();
            // The hash is checked on the temp file, so a bad download never becomes visible at the
            // destination.
            if(Hash(temp)!=file.Sha256)throw new IOException("Проверка SHA-256 не пройдена. Файл не установлен.");
            // Replace is used when the destination exists, Move otherwise. The finally block
            // removes the temp file after any failure; after success it no longer exists.
            if(File.Exists(destination))File.Replace(temp,destination,null);else File.Move(temp,destination);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public static async Task<PreparedGame> PrepareAsync(GameManifest pack,IProgress<LaunchProgress> progress,CancellationToken cancellation,ApiClient? api=null)
    {
        // Sets a process-wide connection limit.
        ValidateManifest(pack);System.Net.ServicePointManager.DefaultConnectionLimit=32;
        // FileShare.None makes the open fail with IOException while another instance holds it,
        // which becomes the "already running" error. The handle stays open into PreparedGame.
        string root=GameDirectory;CheckReparse(root);Directory.CreateDirectory(root);FileStream updateLock;try{updateLock=new FileStream(Path.Combine(root,".oven-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new InvalidDataException("Игра или обновление уже запущены в другом окне Oven.");}
        try
        {
        // Reports 0 percent while CmlLib has no total task count yet.
        var launcher=new MinecraftLauncher(new MinecraftPath(root));launcher.FileProgressChanged+=(_,e)=>progress.Report(new LaunchProgress{Title="Файлы Minecraft",Percent=e.TotalTasks>0?100.0*e.ProgressedTasks/e.TotalTasks:0});
        progress.Report(new LaunchProgress{Title="Подготовка Minecraft 1.21.1"});await launcher.InstallAsync(pack.Minecraft,cancellation);
        // The Java runtime that CmlLib picks for vanilla also runs the NeoForge installer and the
        // game.
        var vanilla=await launcher.GetVersionAsync(pack.Minecraft,cancellation);string? java=launcher.GetJavaPath(vanilla);if(string.IsNullOrEmpty(java)||!File.Exists(java))throw new IOException("Не удалось установить Java 21.");
        // File names include the hash, so a changed agent or installer downloads to a new name
        // instead of overwriting the old one.
        string cache=Path.Combine(root,"oven-runtime");string agent=Path.Combine(cache,"authlib-"+pack.Authlib.Sha256+".jar");await Download(pack.Authlib,agent,cancellation,api);
        string installer=Path.Combine(cache,"neoforge-"+pack.Installer.Sha256+".jar");await Download(pack.Installer,installer,cancellation,api);
        string version="neoforge-"+pack.NeoForge;string marker=Path.Combine(cache,"neoforge-"+pack.Installer.Sha256+".installed");string versionFolder=Path.Combine(root,"versions",version);
        // The installer runs again if its hash-keyed marker or the NeoForge version JSON is
        // missing.
        if(!File.Exists(marker)||!File.Exists(Path.Combine(versionFolder,version+".json")))
        {
            // The installer needs launcher_profiles.json, so an empty one is written first. Output
            // is drained into empty handlers so full pipes cannot stall it, and cancellation kills
            // it. The marker is written only after a zero exit code.
            progress.Report(new LaunchProgress{Title="Установка NeoForge "+pack.NeoForge});string profiles=Path.Combine(root,"launcher_profiles.json");if(!File.Exists(profiles))File.WriteAllText(profiles,"{\"profiles\":{}}",new UTF8Encoding(false));using var install=new Process{StartInfo=new ProcessStartInfo(java,"-jar \""+installer+"\" --installClient \""+root+"\"") {WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}};install.OutputDataReceived+=(_,e)=>{};install.ErrorDataReceived+=(_,e)=>{};install.Start();install.BeginOutputReadLine();install.BeginErrorReadLine();using(cancellation.Register(()=>{try{if(!install.HasExited)install.Kill();}catch(InvalidOperationException){}})) await Task.Run(()=>install.WaitForExit());cancellation.ThrowIfCancellationRequested();if(install.ExitCode!=0)throw new IOException("Установщик NeoForge завершился с ошибкой. Повтори загрузку.");File.WriteAllText(marker,pack.NeoForge);
        }
        // Reloads the version list so CmlLib sees the new NeoForge version, installs its
        // libraries, then syncs the pack.
        await launcher.GetAllVersionsAsync(cancellation);await launcher.InstallAsync(version,cancellation);await SynchronizePackAsync(root,pack,progress,cancellation,api);
        // From here the lock belongs to PreparedGame; any earlier exception closes it in the
        // catch.
        return new PreparedGame{Launcher=launcher,Manifest=pack,Version=version,JavaPath=java,AgentPath=agent,DirectoryLease=updateLock};
        }catch{updateLock.Dispose();throw;}
    }
    /// <summary>
    /// The same glob conversion as Matches, applied to Exclusions. Excluded paths are neither
    /// downloaded nor backed up.
    /// </summary>
    public static bool IsExcluded(GameManifest pack,string relative) => (pack.Exclusions??[]).Any(pattern=>Regex.IsMatch(relative,"\\A"+Regex.Escape(pattern).Replace("\\*\\*","{ALL}").Replace("\\*","[^/]*").Replace("\\?","[^/]").Replace("{ALL}",".*")+"\\z",RegexOptions.IgnoreCase));
    /// <summary>
    /// Lazily yields every file under the directory and checks each for reparse points. Runtime and
    /// personal folders are skipped only at the top level; nested folders with those names are
    /// entered.
    /// </summary>
    private static IEnumerable<string> PackFiles(string directory,bool top=true)
    {
        if(!Directory.Exists(directory))yield break;CheckReparse(directory);
        foreach(var file in Directory.EnumerateFiles(directory)){CheckReparse(file);yield return file;}
        foreach(var child in Directory.EnumerateDirectories(directory))if(!top||(!RuntimeRoots.Contains(Path.GetFileName(child),StringComparer.OrdinalIgnoreCase)&&!PersonalRoots.Contains(Path.GetFileName(child),StringComparer.OrdinalIgnoreCase)))foreach(var file in PackFiles(child,false))yield return file;
    }
    public static async Task SynchronizePackAsync(string root,GameManifest pack,IProgress<LaunchProgress> progress,CancellationToken cancellation,ApiClient? api=null)
    {
        // paths holds the wanted manifest paths; local files outside it become candidates for
        // backup.
        var desired=pack.Files.Where(f=>!IsExcluded(pack,f.Path)).ToArray();var paths=new HashSet<string>(desired.Select(f=>f.Path),StringComparer.OrdinalIgnoreCase);
        // Staged copies are named by hash, so entries with identical content share one staged
        // file.
        var stage=Path.Combine(root,"oven-runtime","staging");CheckReparse(stage);Directory.CreateDirectory(stage);int done=0;var changed=new List<PackFile>();
        foreach(var file in desired)
        {
            cancellation.ThrowIfCancellationRequested();progress.Report(new LaunchProgress{Title="Проверяем сборку Oven",Percent=100.0*done++/Math.Max(1,desired.Length)});
            // An existing file is kept if it is personal, matches FirstIgnore, or already has the
            // right hash. FirstIgnore files are therefore placed only when missing, and user edits
            // survive later syncs.
            string local=SafePackPath(root,file.Path);if(File.Exists(local)&&(IsPersonal(file.Path)||Matches(pack.FirstIgnore,file.Path)||Hash(local)==file.Sha256))continue;string staged=Path.Combine(stage,file.Sha256);
            await Download(file,staged,cancellation,api);changed.Add(file);
        }
        // The UTC timestamp plus a GUID gives each run its own backup folder.
        cancellation.ThrowIfCancellationRequested();string backup=Path.Combine(root,"oven-backups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));var movedOldOnly=new List<string>();var replacedOld=new List<string>();
        try
        {
        // Candidates are stray local files that are not runtime, personal, excluded or wanted,
        // plus every changed path. The stray list is materialized before any file moves, since
        // moving files while enumerating would be unsafe.
        foreach(var relative in PackFiles(root).Select(f=>f.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace('\\','/')).Where(p=>!IsRuntime(p)&&!IsPersonal(p)&&!IsExcluded(pack,p)&&!paths.Contains(p)).ToList().Concat(changed.Select(f=>f.Path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string source=SafePackPath(root,relative);
            // Only existing files are moved; a changed path that is new locally has nothing to
            // back up.
            if(File.Exists(source)){string target=SafePackPath(backup,relative);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(source,target);movedOldOnly.Add(relative);}
        }
        // A folder blocking the destination is removed only if empty. The path is recorded before
        // the copy so a partial copy is also cleaned up. On any exception the catch deletes the
        // recorded files, moves every backed-up file back, and rethrows.
        foreach(var file in changed)
        {string destination=SafePackPath(root,file.Path);if(Directory.Exists(destination))RemoveEmptyDirectory(destination);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);replacedOld.Add(file.Path);File.Copy(Path.Combine(stage,file.Sha256),destination);}
        }catch{foreach(var replaced in replacedOld){string path=SafePackPath(root,replaced);if(File.Exists(path))File.Delete(path);}foreach(var moved in movedOldOnly){string backedUp=SafePackPath(backup,moved);string target=SafePackPath(root,moved);if(Directory.Exists(target))RemoveEmptyDirectory(target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(backedUp,target);}throw;}
    }
    /// <summary>
    /// Deletes child folders first; the non-recursive delete throws if any file remains, leaving
    /// data in place.
    /// </summary>
    private static void RemoveEmptyDirectory(string directory){CheckReparse(directory);foreach(var child in Directory.EnumerateDirectories(directory))RemoveEmptyDirectory(child);Directory.Delete(directory,false);}
    public static async Task<Process> BuildAsync(PreparedGame game,GameSession session,byte[] metadata,int ramMb,CancellationToken cancellation)
    {
        // The authlib agent is pointed at the session's auth server, and its metadata is passed
        // prefetched in Base64. The server host and port make the game connect there directly.
        var option=new MLaunchOption{JavaPath=game.JavaPath,MaximumRamMb=ramMb,MinimumRamMb=1024,Session=new MSession{Username=session.Username,UUID=session.Uuid,AccessToken=session.Token,UserType="mojang"},GameLauncherName="Oven",GameLauncherVersion="0.2.0",ServerIp=game.Manifest.ServerHost,ServerPort=game.Manifest.ServerPort,ExtraJvmArguments=new MArgument[]{new("-javaagent:"+game.AgentPath+"="+session.AuthServer),new("-Dauthlibinjector.yggdrasil.prefetched="+Convert.ToBase64String(metadata))}};
        // Only builds the process; StartPrivate starts it.
        return await game.Launcher.BuildProcessAsync(game.Version,option,cancellation);
    }
    public static string ToJavaArgumentFile(string commandLine)
    {
        // "java " is prepended so argv[0] is a dummy and real arguments start at index 1.
        var argv=CommandLineToArgvW("java "+commandLine,out int count);if(argv==IntPtr.Zero)throw new IOException("Не удалось подготовить аргументы Java.");
        // Writes each argument quoted on its own line, escaping backslash, quote, CR, LF and tab
        // as Java argument files expect; for example, C:\a b becomes "C:\\a b". The native buffer
        // is freed in finally.
        try {var builder=new StringBuilder();for(int i=1;i<count;i++){string arg=Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,i*IntPtr.Size))!;builder.Append('"').Append(arg.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t")).AppendLine("\"");}return builder.ToString();}finally{LocalFree(argv);}
    }
    /// <summary>
    /// Returns the argument file's cleanup handle; disposing it deletes the file, so the caller
    /// should dispose it only after Java has read the file.
    /// </summary>
    public static IDisposable StartPrivate(Process process)
    {
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Oven","sessions");CheckReparse(root);
        // Access protection drops inherited rules, leaving only the current user with full control
        // on the folder and its contents. SetAccessControl also applies this to a folder that
        // already existed.
        var access=new DirectorySecurity();access.SetAccessRuleProtection(true,false);access.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.CreateDirectory(root,access);Directory.SetAccessControl(root,access);
        // Argument files left for more than 12 hours are deleted.
        foreach(var old in Directory.EnumerateFiles(root,"*.args"))if(File.GetLastWriteTimeUtc(old)<DateTime.UtcNow.AddHours(-12))new ArgumentFile(old).Dispose();
        string path=Path.Combine(root,Guid.NewGuid().ToString("N")+".args");var cleanup=new ArgumentFile(path);
        // CreateNew fails rather than overwrite, the byte buffer is cleared after writing, and
        // output is drained so the game cannot block on a full pipe. On failure the file is
        // deleted and the error rethrown.
        try {var bytes=new UTF8Encoding(false).GetBytes(ToJavaArgumentFile(process.StartInfo.Arguments));try{using var handle=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);handle.Write(bytes,0,bytes.Length);}finally{Array.Clear(bytes,0,bytes.Length);}process.StartInfo.Arguments="@\""+path+"\"";process.StartInfo.UseShellExecute=false;process.StartInfo.CreateNoWindow=true;process.StartInfo.RedirectStandardOutput=true;process.StartInfo.RedirectStandardError=true;process.OutputDataReceived+=(_,e)=>{};process.ErrorDataReceived+=(_,e)=>{};process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();return cleanup;}catch{cleanup.Dispose();throw;}
    }
    /// <summary>
    /// Takes half of physical RAM, clamps it to 2048–8192 MB and rounds down to a multiple of 512.
    /// For example, 12000 MB total gives 6000, which becomes 5632; if the native call fails, 4096
    /// is returned.
    /// </summary>
    public static int AutomaticRamMb(){var status=new MemoryStatus{Length=(uint)Marshal.SizeOf(typeof(MemoryStatus))};if(!GlobalMemoryStatusEx(ref status))return 4096;return (int)Math.Max(2048,Math.Min(8192,(long)(status.TotalPhysical/1024/1024)/2))/512*512;}
}
