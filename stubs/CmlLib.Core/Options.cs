// Stand-in for the parts of CmlLib.Core that Oven Launcher uses (the library is not served by
// NuGet). It installs nothing: it reads the game folder's own files and builds the java command.
using System.Collections.Generic;
using System.Runtime.Serialization;
using CmlLib.Core.Auth;

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string Username { get; set; }
        public string UUID { get; set; }
        public string AccessToken { get; set; }
        public string UserType { get; set; }
    }
}

namespace CmlLib.Core.Installers
{
    public class FileProgressChangedEventArgs(int totalTasks, int progressedTasks) : System.EventArgs
    {
        public int TotalTasks { get; } = totalTasks;
        public int ProgressedTasks { get; } = progressedTasks;
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MArgument(string value)
    {
        public string Value { get; } = value;
    }

    public class MLaunchOption
    {
        public string JavaPath { get; set; }
        public int MaximumRamMb { get; set; }
        public int MinimumRamMb { get; set; }
        public MSession Session { get; set; }
        public string GameLauncherName { get; set; }
        public string GameLauncherVersion { get; set; }
        public string ServerIp { get; set; }
        public int ServerPort { get; set; }
        public IEnumerable<MArgument> ExtraJvmArguments { get; set; }
    }
}

namespace CmlLib.Core.Version
{
    /// <summary>
    /// A version JSON in the launcher-profile form (versions/&lt;id&gt;/&lt;id&gt;.json); Parent is
    /// the version named by inheritsFrom once resolved.
    /// </summary>
    [DataContract]
    public class MVersion
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "inheritsFrom")] public string InheritsFrom { get; set; }
        [DataMember(Name = "mainClass")] public string MainClass { get; set; }
        [DataMember(Name = "libraries")] public MLibrary[] Libraries { get; set; }
        public MVersion Parent { get; set; }
    }

    [DataContract]
    public class MLibrary
    {
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
