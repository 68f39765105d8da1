/*
 * Runs a throwaway HTTP server on a free loopback port, so updater tests can answer the launcher's
 * requests with canned responses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Oven.Launcher.Tests;

/// <summary>An HttpListener on 127.0.0.1 that answers every request with the given handler.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();
    public Uri Root { get; }

    public TestServer(Action<HttpListenerContext> handler)
    {
        // Port 0 lets the operating system pick a free port. The probe is stopped at once so that
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
        probe.Stop();
        listener.Prefixes.Add(Root.AbsoluteUri);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends this
                // loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The response is closed even when the handler throws, so the client still
                // receives an answer.
                try { handler(context); } finally { context.Response.Close(); }
            }
        });
    }

    public LauncherSettings Settings => new() { ApiBaseUrl = Root.AbsoluteUri, RegistrationUrl = Root.AbsoluteUri, AllowInsecureLoopback = true };

    public void Dispose() => listener.Close();
}
