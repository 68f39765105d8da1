/*
 * Reads launcher settings from launcher.settings.json beside the executable, or from the embedded
 * Oven.ReleaseSettings.json when that file is absent. It also validates server addresses against
 * those settings before ApiClient uses them.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Oven.Launcher
{
    [DataContract]
    public sealed class LauncherSettings
    {
        [DataMember(Name = "api_base_url")]
        public string ApiBaseUrl { get; set; }

        [DataMember(Name = "registration_url")]
        public string RegistrationUrl { get; set; }

        [DataMember(Name = "allow_insecure_loopback")]
        public bool AllowInsecureLoopback { get; set; }

        /// <summary>
        /// A local file takes priority over the embedded release defaults.
        /// </summary>
        public static LauncherSettings Load()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.settings.json");
            using (Stream stream = File.Exists(file)
                ? File.OpenRead(file)
                : typeof(LauncherSettings).Assembly.GetManifestResourceStream("Oven.ReleaseSettings.json"))
            {
                return (LauncherSettings)new DataContractJsonSerializer(typeof(LauncherSettings)).ReadObject(stream);
            }
        }

        public Uri ValidateAddress(string address)
        {
            Uri value;
            // Rejects relative addresses and any user info or fragment.
            if (!Uri.TryCreate(address, UriKind.Absolute, out value) || !string.IsNullOrEmpty(value.UserInfo) || !string.IsNullOrEmpty(value.Fragment))
                throw new InvalidDataException("Некорректный адрес сервера в launcher.settings.json.");
            // Loopback is recognized only by these literal host forms. IPv6 is listed both with
            // and without brackets.
            bool local = value.Host == "127.0.0.1" || value.Host == "localhost" || value.Host == "[::1]" || value.Host == "::1";
            // HTTPS always passes. Plain HTTP passes only when AllowInsecureLoopback is set and
            // the host is loopback, and every other scheme is rejected.
            if (value.Scheme != Uri.UriSchemeHttps && (!AllowInsecureLoopback || !local || value.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException("Для сервера требуется HTTPS. HTTP разрешён только для локальных тестов.");
            return value;
        }
    }
}
