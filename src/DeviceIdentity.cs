/*
 * Signs outgoing requests so that each one is tied to this Windows machine. A hardware hash of the
 * registry MachineGuid and the WMI system UUID is computed once in the background. SignAsync then
 * signs a newline-joined summary of the request with an RSA key held in the Windows key store, and
 * adds the key, signature, hash, time and nonce as headers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Oven.Launcher;

internal static class DeviceIdentity
{
  private const string KeyName = "Oven.Launcher.Device.v1";
  /// <summary>
  /// Computed once; if it fails, the faulted task stays cached and every later SignAsync call
  /// rethrows the error.
  /// </summary>
  private static readonly Lazy<Task<string>> Hardware = new(() => Task.Run(ReadHardware));
  private static readonly object KeyLock = new();

  public static string Hash(byte[] data)
  {
    using var sha = SHA256.Create();
    // The result is lowercase hex with no dashes, 64 characters long.
    return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
  }

  private static string ReadHardware()
  {
    string machine = "";
    using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
    using (var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
    {
      machine = key?.GetValue("MachineGuid") as string ?? "";
    }
    string board = "";
    try
    {
      using var search = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
      using var result = search.Get();
      foreach (ManagementObject item in result)
      {
        using (item)
        {
          board = Convert.ToString(item["UUID"], CultureInfo.InvariantCulture) ?? "";
          break;
        }
      }
    }
    catch (ManagementException) { }
    catch (COMException) { }
    // Only the machine GUID is required; WMI errors just leave the board part empty.
    if (string.IsNullOrWhiteSpace(machine)) throw new IOException("Не удалось определить устройство Windows.");
    return Hash(Encoding.UTF8.GetBytes("Oven-Hardware-v1\n" + machine.Trim().ToLowerInvariant() + "\n" + board.Trim().ToLowerInvariant()));
  }

  public static async Task SignAsync(HttpRequestMessage request, Uri baseUri, string token)
  {
    string hardware = await Hardware.Value;
    byte[] body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync();
    string bodyHash = Hash(body);
    string stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    string nonce = Guid.NewGuid().ToString("N");
    // Resolving against baseUri lets a relative request URI be signed by its absolute path and
    // query.
    string route = new Uri(baseUri, request.RequestUri).PathAndQuery;
    // A null token is signed as the hash of an empty string.
    byte[] message = Encoding.UTF8.GetBytes(string.Join("\n", "OVEN1", request.Method.Method, route, stamp, nonce, bodyHash, Hash(Encoding.UTF8.GetBytes(token ?? "")), hardware));

    string[] identity = await Task.Run(() =>
    {
      // The lock serializes callers within this process; if creation still throws but the key
      // exists afterwards, the existing key is used.
      lock (KeyLock)
      {
        if (!CngKey.Exists(KeyName))
        {
          var parameters = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
          parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
          try { using var created = CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters); }
          catch (CryptographicException) { if (!CngKey.Exists(KeyName)) throw; }
        }
        using var key = CngKey.Open(KeyName);
        using var rsa = new RSACng(key);
        // Only the modulus is sent, not the public exponent.
        var publicKey = rsa.ExportParameters(false).Modulus!;
        return new[] { Convert.ToBase64String(publicKey), Convert.ToBase64String(rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
      }
    });

    request.Headers.Add("X-Oven-Key", identity[0]);
    request.Headers.Add("X-Oven-Proof", identity[1]);
    request.Headers.Add("X-Oven-Hardware", hardware);
    request.Headers.Add("X-Oven-Time", stamp);
    request.Headers.Add("X-Oven-Nonce", nonce);
  }
}
