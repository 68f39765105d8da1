using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Oven.Launcher.Tests;

public class ApiClientTests : TempHome
{
    [Fact]
    public async Task AuthMetadataAndGameRevokeGoToYggdrasil()
    {
        string revoke = null, authorization = "unset";
        using var server = new TestServer(context =>
        {
            if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/yggdrasil/")
            {
                Write(context.Response, "{\"meta\":{}}");
                return;
            }
            Assert.Equal("POST /yggdrasil/authserver/invalidate", context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
            authorization = context.Request.Headers["Authorization"];
            revoke = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = 204;
        });
        using var api = new ApiClient(server.Settings);
        Assert.Equal("{\"meta\":{}}", Encoding.UTF8.GetString(await api.GetAuthMetadataAsync()));
        await api.RevokeGameAsync("game-token");
        Assert.Equal("{\"accessToken\":\"game-token\"}", revoke);
        Assert.Null(authorization);
    }

    [Fact]
    public async Task ErrorsBecomeApiExceptionsAndLargeBodiesAreRefused()
    {
        int step = 0;
        using var server = new TestServer(context =>
        {
            var response = context.Response;
            switch (step++)
            {
                case 0: response.StatusCode = 403; Write(response, "{\"detail\":\"Доступ закрыт.\"}"); break;
                case 1: response.StatusCode = 302; response.RedirectLocation = "https://elsewhere.example/"; break;
                default: Write(response, new string(' ', 16 * 1024 + 1)); break;
            }
        });
        using var api = new ApiClient(server.Settings);
        var denied = await Assert.ThrowsAsync<ApiException>(api.GetAuthMetadataAsync);
        Assert.Equal((HttpStatusCode.Forbidden, "Доступ закрыт."), (denied.Status, denied.Message));
        var redirect = await Assert.ThrowsAsync<ApiException>(api.GetAuthMetadataAsync);
        Assert.Equal("Сервер вернул перенаправление. Проверь адрес API.", redirect.Message);
        await Assert.ThrowsAsync<InvalidDataException>(api.GetAuthMetadataAsync);
    }

    private static void Write(HttpListenerResponse response, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void SavedSessionIsRestoredOnlyForItsOwnServer()
    {
        var settings = new LauncherSettings { ApiBaseUrl = "http://127.0.0.1:5080/", RegistrationUrl = "http://127.0.0.1:5080/register", AllowInsecureLoopback = true };
        using (var api = new ApiClient(settings)) SessionStore.Save(api.BaseUri, "saved-token");
        using (var other = new ApiClient(new LauncherSettings { ApiBaseUrl = "http://localhost:5080/", RegistrationUrl = settings.RegistrationUrl, AllowInsecureLoopback = true }))
            Assert.False(other.RestoreSession());
        using (var api = new ApiClient(settings))
        {
            Assert.True(api.RestoreSession());
            api.ForgetSession();
        }
        using (var api = new ApiClient(settings)) Assert.False(api.RestoreSession());
        // A damaged file reads as no session.
        using (var api = new ApiClient(settings))
        {
            SessionStore.Save(api.BaseUri, "saved-token");
            foreach (var file in Directory.GetFiles(Oven, "session-*")) File.WriteAllText(file, "damaged");
            Assert.False(api.RestoreSession());
        }
    }

    [Fact]
    public void AddressesMustBeHttpsOrLoopbackHttpWithTheFlag()
    {
        var strict = new LauncherSettings();
        var loopback = new LauncherSettings { AllowInsecureLoopback = true };
        Assert.Equal("https://api.oven.example/", strict.ValidateAddress("https://api.oven.example/").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5080/", loopback.ValidateAddress("http://127.0.0.1:5080/").AbsoluteUri);
        Assert.Throws<InvalidDataException>(() => strict.ValidateAddress("http://127.0.0.1:5080/"));
        foreach (string address in new[] { "http://api.oven.example/", "https://user:pass@api.oven.example/", "https://api.oven.example/#x", "ftp://127.0.0.1/", "api.oven.example" })
            Assert.Throws<InvalidDataException>(() => loopback.ValidateAddress(address));
        foreach (string address in new[] { "https://api.oven.example/api/", "https://api.oven.example/?x=1" })
            Assert.Throws<InvalidDataException>(() => new ApiClient(new LauncherSettings { ApiBaseUrl = address, RegistrationUrl = "https://accounts.example/register" }));
    }
}
