/*
 * Wraps the launcher's HTTP API around one HttpClient rooted at the configured base address. Every
 * request goes through SendAsync, which adds a bearer token when one is given, signs paths under
 * /v1/ with DeviceIdentity, and raises ApiException for non-success statuses. Response bodies are
 * read through ReadBoundedAsync under per-call size caps, deserialized with
 * DataContractJsonSerializer, and checked against strict patterns before they are returned. The
 * token field is set by LoginAsync or RestoreSession and cleared by LogoutAsync, ForgetSession and
 * Dispose. Until it is set, authenticated calls fail in RequireToken. A shared
 * CancellationTokenSource lets Dispose abort requests and body reads that are still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Oven.Launcher
{
    /// <summary>
    /// Account data returned by login, /v1/me and skin upload. ValidateProfile checks Username,
    /// Rank and SkinModel, while Id and SkinRevision pass through unchecked.
    /// </summary>
    [DataContract]
    public sealed class UserProfile
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "rank")] public string Rank { get; set; }
        [DataMember(Name = "skin_model")] public string SkinModel { get; set; }
        [DataMember(Name = "skin_revision")] public string SkinRevision { get; set; }
    }

    /// <summary>
    /// JSON body for v1/auth/login. Password holds the plaintext only between the SecureString copy
    /// and serialization inside LoginAsync.
    /// </summary>
    [DataContract]
    sealed class LoginRequest
    {
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    [DataContract]
    sealed class LoginResponse
    {
        /// <summary>
        /// Accepted only if it is exactly 43 characters from A-Z, a-z, 0-9, '_' and '-'.
        /// </summary>
        [DataMember(Name = "access_token")] public string Token { get; set; }
        [DataMember(Name = "user")] public UserProfile User { get; set; }
    }

    [DataContract]
    sealed class ErrorResponse
    {
        /// <summary>
        /// Shown to the user in place of the generic message only when it is non-blank and shorter
        /// than 400 characters.
        /// </summary>
        [DataMember(Name = "detail")] public string Detail { get; set; }
    }

    /// <summary>
    /// Status keeps the HTTP status so callers can filter on it, as LogoutAsync does for 401.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public HttpStatusCode Status { get; private set; }
        public ApiException(HttpStatusCode status, string message) : base(message) { Status = status; }
    }

    public sealed class SkinDownload
    {
        public byte[] Bytes { get; set; }
        /// <summary>
        /// Set from the X-Skin-Model response header, not from the image.
        /// </summary>
        public bool Slim { get; set; }
    }

    public sealed class ApiClient : IDisposable
    {
        readonly HttpClient client;
        /// <summary>
        /// Cancelled by Dispose. Its token is passed to every send and linked into every body-read
        /// timeout.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// A null value means signed out.
        /// </summary>
        string token;

        /// <summary>
        /// Restores the token saved for this base address. True only means a stored token exists;
        /// the server is not asked whether it is still valid.
        /// </summary>
        public bool RestoreSession()
        {
            token = SessionStore.Load(BaseUri);
            return token != null;
        }
        public Uri RegistrationUri { get; private set; }
        public Uri BaseUri { get { return client.BaseAddress; } }

        public ApiClient(LauncherSettings settings)
        {
            Uri baseUri = settings.ValidateAddress(settings.ApiBaseUrl);
            // Relative request paths resolve against this root, so "v1/me" becomes /v1/me, which
            // the /v1/ signing test in SendAsync depends on.
            if (baseUri.AbsolutePath != "/" || !String.IsNullOrEmpty(baseUri.Query)) throw new InvalidDataException("Адрес API должен указывать на корень домена.");
            RegistrationUri = settings.ValidateAddress(settings.RegistrationUrl);
            // Redirects are not followed, so any 3xx reaches the error branch of SendAsync. No
            // cookie container is used, and the proxy is skipped for loopback hosts.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = !baseUri.IsLoopback };
            // With ResponseHeadersRead this timeout covers the request up to the headers. Body
            // reads get their own deadlines.
            client = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        }

        static T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                byte[] result = stream.ToArray();
                // Zeroes the stream's backing buffer once ToArray has made a separate copy, so the
                // serialized text (a password in LoginAsync) survives only in the returned array,
                // which the caller clears.
                Array.Clear(stream.GetBuffer(), 0, (int)stream.Length);
                return result;
            }
        }

        async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int limit)
        {
            long? length = response.Content.Headers.ContentLength;
            // When the header is missing, the nullable comparison is false and only the counting
            // loop below enforces the limit.
            if (length > limit) throw new InvalidDataException("Ответ сервера слишком большой.");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                // A 30-second budget for the whole body. It is also cut short when Dispose cancels
                // lifetime.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (var output = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                    {
                        // Checked before writing, so nothing past the limit is buffered. For
                        // example, with limit 16384, after two full 8192-byte reads a further
                        // 1-byte read gives 16385 and throws.
                        if (output.Length + read > limit) throw new InvalidDataException("Ответ сервера слишком большой.");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string bearer)
        {
            if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // Resolves the path against the base, so "v1/game/session" yields /v1/game/session and
            // is signed, while "yggdrasil/..." requests go unsigned.
            if (new Uri(BaseUri, request.RequestUri).AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal))
                await DeviceIdentity.SignAsync(request, BaseUri, bearer);
            // Only the headers are awaited here. Each caller reads the body itself through
            // ReadBoundedAsync or discards it.
            HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
            if (response.IsSuccessStatusCode) return response;
            LauncherLog.Event("api.request_failed", null, (int)response.StatusCode);
            using (response)
            {
                string message = "Не удалось выполнить запрос. Попробуй позже.";
                // Redirects are never followed (AllowAutoRedirect is off), so a 3xx here means the
                // configured address is wrong.
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                    message = "Сервер вернул перенаправление. Проверь адрес API.";
                else try
                {
                    // Malformed JSON or XML keeps the generic message. A body over 16 KiB or a
                    // read timeout throws out of here instead of producing an ApiException.
                    var error = Deserialize<ErrorResponse>(await ReadBoundedAsync(response, 16 * 1024));
                    if (!String.IsNullOrWhiteSpace(error.Detail) && error.Detail.Length < 400) message = error.Detail;
                }
                catch (SerializationException) { }
                catch (System.Xml.XmlException) { }
                // The using block disposes the failed response as the exception leaves it.
                throw new ApiException(response.StatusCode, message);
            }
        }

        public async Task<UserProfile> LoginAsync(string username, SecureString password)
        {
            // pointer and payload start empty so the outer finally can tell which plaintext
            // buffers were created and must be wiped, whichever step failed.
            IntPtr pointer = IntPtr.Zero;
            byte[] payload = null;
            var credentials = new LoginRequest { Username = username };
            try
            {
                // Copies the SecureString into unmanaged memory that ZeroFreeGlobalAllocUnicode
                // later zeroes. The managed string made from it is released right after
                // serialization.
                pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
                credentials.Password = Marshal.PtrToStringUni(pointer);
                payload = Serialize(credentials);
                credentials.Password = null;
                using (var request = new HttpRequestMessage(HttpMethod.Post, "v1/auth/login"))
                {
                    request.Content = new ByteArrayContent(payload);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Login sends no bearer. The path is still under /v1/, so the request is
                    // signed.
                    using (HttpResponseMessage response = await SendAsync(request, null))
                    {
                        byte[] body = await ReadBoundedAsync(response, 16 * 1024);
                        try
                        {
                            var result = Deserialize<LoginResponse>(body);
                            // A missing user or a token not matching the 43-character pattern is
                            // rejected before any state changes.
                            if (result.User == null || !Regex.IsMatch(result.Token ?? "", @"\A[A-Za-z0-9_-]{43}\z"))
                                throw new InvalidDataException("Некорректный ответ сервера авторизации.");
                            ValidateProfile(result.User);
                            token = result.Token;
                            // The token is stored and persisted only after both token and profile
                            // pass validation.
                            SessionStore.Save(BaseUri, token);
                            return result.User;
                        }
                        finally { Array.Clear(body, 0, body.Length); }
                    }
                }
            }
            finally
            {
                credentials.Password = null;
                // Zeroes the unmanaged password copy before freeing it.
                if (pointer != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                if (payload != null) Array.Clear(payload, 0, payload.Length);
            }
        }

        string RequireToken()
        {
            // Fails locally with a 401 ApiException, without a network call, when no session
            // exists.
            return token ?? throw new ApiException(HttpStatusCode.Unauthorized, "Войди в аккаунт.");
        }
        /// <summary>
        /// Usernames must be 3 to 16 letters, digits or underscores. Rank must be player, pro or
        /// premium, and SkinModel must be classic or slim. A null user also fails.
        /// </summary>
        static UserProfile ValidateProfile(UserProfile user)
        {
            if (user == null || !Regex.IsMatch(user.Username ?? "", @"\A[A-Za-z0-9_]{3,16}\z") ||
                (user.Rank != "player" && user.Rank != "pro" && user.Rank != "premium") ||
                (user.SkinModel != "classic" && user.SkinModel != "slim"))
                throw new InvalidDataException("Некорректные данные аккаунта от сервера.");
            return user;
        }

        public async Task<UserProfile> GetProfileAsync()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/me"))
            using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
                return ValidateProfile(Deserialize<UserProfile>(await ReadBoundedAsync(response, 16 * 1024)));
        }

        /// <summary>
        /// Allows up to 8 MiB, far more than the 16 KiB cap on other JSON. The manifest's contents
        /// are not checked here.
        /// </summary>
        public async Task<GameManifest> GetManifestAsync()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/game/manifest"))
            using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
                return Deserialize<GameManifest>(await ReadBoundedAsync(response, 8 * 1024 * 1024));
        }

        public async Task<GameSession> CreateGameSessionAsync(string packId)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, "v1/game/session"))
            {
                request.Content = new ByteArrayContent(Serialize(new GameSessionRequest { PackId = packId }));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
                {
                    GameSession session = Deserialize<GameSession>(await ReadBoundedAsync(response, 16 * 1024));
                    // UUID must be 32 lowercase hex digits without dashes. AuthServer must equal
                    // the base address with yggdrasil/ appended, so a session cannot point the
                    // game at another auth host.
                    if (!Regex.IsMatch(session.Token ?? "", @"\A[A-Za-z0-9_-]{43}\z") ||
                        !Regex.IsMatch(session.Uuid ?? "", @"\A[0-9a-f]{32}\z") ||
                        !Regex.IsMatch(session.Username ?? "", @"\A[A-Za-z0-9_]{3,16}\z") ||
                        session.AuthServer != new Uri(BaseUri, "yggdrasil/").AbsoluteUri)
                        throw new InvalidDataException("Некорректная игровая сессия.");
                    return session;
                }
            }
        }

        /// <summary>
        /// Anonymous and unsigned because the path is outside /v1/. The raw bytes are returned
        /// unparsed.
        /// </summary>
        public async Task<byte[]> GetAuthMetadataAsync()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "yggdrasil/"))
            using (HttpResponseMessage response = await SendAsync(request, null))
                return await ReadBoundedAsync(response, 16 * 1024);
        }

        /// <summary>
        /// Invalidates a game token without a bearer. The response body is ignored and only the
        /// status matters, through SendAsync.
        /// </summary>
        public async Task RevokeGameAsync(string gameToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, "yggdrasil/authserver/invalidate"))
            {
                request.Content = new ByteArrayContent(Serialize(new GameRevokeRequest { Token = gameToken }));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (await SendAsync(request, null)) { }
            }
        }

        public async Task<SkinDownload> GetSkinAsync()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/me/skin"))
            using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
            {
                // The media type is checked before any of the body is read. The image itself is
                // then capped at 1 MiB.
                if (response.Content.Headers.ContentType?.MediaType != "image/png") throw new InvalidDataException("Сервер вернул некорректный скин.");
                IEnumerable<string> values;
                // Slim only when the first header value is exactly "slim". A missing or different
                // header means classic.
                bool slim = response.Headers.TryGetValues("X-Skin-Model", out values) && values.FirstOrDefault() == "slim";
                return new SkinDownload { Bytes = await ReadBoundedAsync(response, 1024 * 1024), Slim = slim };
            }
        }

        public async Task DownloadPackFileAsync(string hash, string destination, CancellationToken cancellation)
        {
            // Only 64 lowercase hex characters pass, so the value is safe to append to the URL
            // path and compare against the computed digest.
            if (!Regex.IsMatch(hash, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Invalid file hash");
            using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/game/files/" + hash))
            using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                // The whole download must finish within 10 minutes. It also stops on the caller's
                // token or on Dispose.
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                long? length = response.Content.Headers.ContentLength;
                // 134217728 bytes is 128 MiB (128 × 1024 × 1024). The declared length is checked
                // before any write.
                if (length > 134217728) throw new InvalidDataException("Private file too large");
                // A random suffix keeps the temporary file unique beside the destination, and
                // CreateNew refuses an existing file. The finally below deletes it unless it was
                // already moved into place.
                string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
                try
                {
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920]; long total = 0; int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                        {
                            total += read;
                            // The running total enforces the cap even when Content-Length is
                            // absent or understated.
                            if (total > 134217728) throw new InvalidDataException("Private file too large");
                            await output.WriteAsync(buffer, 0, read, timeout.Token);
                        }
                    }
                    // Hashes the file from disk after the writer is closed. BitConverter gives
                    // uppercase pairs like "AB-CD", which become "abcd" to match the lowercase
                    // hash.
                    using (var stream = File.OpenRead(temporary))
                    using (SHA256 sha = SHA256.Create())
                        if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != hash)
                            throw new InvalidDataException("Хеш приватного файла не совпадает.");
                    // File.Replace needs an existing destination and File.Move needs a missing
                    // one, so the branch picks whichever applies.
                    if (File.Exists(destination)) File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }

        public async Task<UserProfile> UploadSkinAsync(byte[] skin, bool slim)
        {
            // The skin model travels as a query parameter and the PNG bytes as the body. The
            // response profile is validated like the others.
            using (var request = new HttpRequestMessage(HttpMethod.Put, "v1/me/skin?model=" + (slim ? "slim" : "classic")))
            {
                request.Content = new ByteArrayContent(skin);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                using (HttpResponseMessage response = await SendAsync(request, RequireToken()))
                    return ValidateProfile(Deserialize<UserProfile>(await ReadBoundedAsync(response, 16 * 1024)));
            }
        }

        public async Task LogoutAsync()
        {
            // Local state is cleared before the network call, so the user is signed out even if
            // the server request fails.
            string current = token;
            token = null;
            SessionStore.Clear(BaseUri);
            if (current == null) return;
            using (var request = new HttpRequestMessage(HttpMethod.Post, "v1/auth/logout"))
            {
                // A 401 means the server already treats the token as invalid. Other failures still
                // propagate, after local state is already gone.
                try { using (await SendAsync(request, current)) { } }
                catch (ApiException error) when (error.Status == HttpStatusCode.Unauthorized) { }
            }
        }

        /// <summary>
        /// Drops the session locally and in storage, without telling the server.
        /// </summary>
        public void ForgetSession()
        {
            token = null;
            SessionStore.Clear(BaseUri);
        }

        public void Dispose()
        {
            token = null;
            // Cancelling first aborts pending sends and reads before the client and the token
            // source are disposed.
            lifetime.Cancel();
            client.Dispose();
            lifetime.Dispose();
        }
    }
}
