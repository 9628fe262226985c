using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VeldeRo.App.Services;
using Xunit;

namespace VeldeRo.App.Tests;

// Starts the web server stand-in (stubs/WebServer, copied beside the tests) on a free loopback port.
public sealed class WebServerFixture : IDisposable
{
    /// <summary>
    /// The server receives this key on its command line as "apsk_test=Tester"; the tests send only
    /// the bare key.
    /// </summary>
    public const string Key = "apsk_test";
    public string BaseUrl { get; }
    private readonly Process _server;

    public WebServerFixture()
    {
        int port = WebTests.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "WebServer.dll"), "--port", port.ToString(), "--key", Key + "=Tester" })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        // Polls every 100 ms for up to 30 seconds; the first connect that succeeds returns from
        // the constructor, and a refused connect throws SocketException and loops again.
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) { }
        }
        // Reached only after 30 seconds without a successful connect.
        throw new InvalidOperationException("web server stand-in did not start");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; the InvalidOperationException thrown when the
        // process has already exited is ignored.
        try { _server.Kill(true); } catch (InvalidOperationException) { }
        _server.Dispose();
    }
}

public class WebTests(WebServerFixture server) : IClassFixture<WebServerFixture>
{
    /// <summary>
    /// Binding to port 0 lets the OS choose a free port; the port is read from the bound endpoint,
    /// then the listener is stopped so the caller can bind it.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void ApiCheckPasses()
    {
        // api-check takes the base URL and the key, oauth-check only the URL, and pin-check no
        // extra arguments.
        var (exit, output) = CheckRunner.Run("--api-check", server.BaseUrl, WebServerFixture.Key);
        Assert.True(exit == 0, output);
        Assert.Contains("api-check: ALL PASS", output);
    }

    [Fact]
    public void OauthCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--oauth-check", server.BaseUrl);
        Assert.True(exit == 0, output);
        Assert.Contains("oauth-check: ALL PASS", output);
    }

    [Fact]
    public void PinCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--pin-check");
        Assert.True(exit == 0, output);
        Assert.Contains("pin-check: ALL PASS", output);
    }

    // Refresh keeps the chosen group, though clearing the list makes the combo box write a null selection.
    [Fact]
    public async Task RaidGroupRefreshKeepsTheSelection()
    {
        var api = new ApiClient { BaseUrl = server.BaseUrl, DeviceKey = WebServerFixture.Key };
        var made = await api.CreateRaidGroupAsync("Night Raid");
        Assert.True(made.Ok, made.Error);
        AppSettings? saved = null;
        var overlay = new OverlayServer(new DestinyFeed(), new ToastService(), OverlaySettings.Default, persist: false);
        var vm = new VeldeRo.App.ViewModels.SettingsViewModel(AppSettings.Default with { RaidMergeEnabled = true, RaidGroupToken = made.Value!.Token },
            () => { }, () => { }, u => saved = u, overlay, new ClipboardService(), new ToastService(), api, () => { });
        // The handler acts like a bound combo box: when the list is cleared with a Reset, it
        // writes a null selection.
        vm.RaidGroups.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) vm.SelectedRaidGroup = null;
        };
        // The second refresh clears a list that already holds the group, so the null write lands
        // while a selection exists; the group must still come back selected by its token, and that
        // token must be saved.
        await vm.RefreshRaidGroupsCommand.ExecuteAsync(null);
        await vm.RefreshRaidGroupsCommand.ExecuteAsync(null);
        Assert.Equal("Night Raid", vm.SelectedRaidGroup?.Name);
        Assert.Equal(made.Value.Token, saved?.RaidGroupToken);
    }

    // Concurrent 401s share one refresh: the stand-in rotates refresh tokens, so a second refresh
    // with the same token would be refused and drop the pair.
    [Fact]
    public async Task ConcurrentExpiredCallsRefreshOnce()
    {
        // The browser callback just fires a GET at the sign-in URL without awaiting it; the pair
        // that comes back holds a real refresh token.
        var (tokens, error) = await OAuthFlow.SignInAsync(server.BaseUrl, url => _ = new HttpClient().GetAsync(url), CancellationToken.None);
        Assert.True(tokens is not null, error);
        // The access token is swapped for one that expired a minute ago, and the real refresh
        // token is kept, so every call must refresh first.
        var api = new ApiClient { BaseUrl = server.BaseUrl, PersistTokens = false,
            Tokens = new StoredTokens("aosk_expired", tokens.RefreshToken, DateTimeOffset.UtcNow.AddMinutes(-1)) };
        // Four calls start at once; all four succeed only if they share one refresh, because a
        // second refresh with a refresh token that has already been rotated would be refused.
        var results = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => api.GetConfigAsync()));
        Assert.All(results, r => Assert.True(r.Ok, r.Error));
        Assert.NotNull(api.Tokens);
    }

    // A retry that still gets 401 is returned as is: one token request per call, never a loop.
    [Fact]
    public async Task RetryAfterRefreshHappensOnce()
    {
        int port = FreePort(), tokenRequests = 0, apiRequests = 0;
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop answers 200 with a new token pair on the token path and 401 with the message
        // "revoked" on any other path; GetContextAsync throws once the listener stops, which ends
        // the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                bool token = ctx.Request.Url!.AbsolutePath == OAuthFlow.TokenPath;
                if (token) Interlocked.Increment(ref tokenRequests); else Interlocked.Increment(ref apiRequests);
                ctx.Response.StatusCode = token ? 200 : 401;
                // The pair is numbered by the token request count, so the first refresh returns
                // access "aosk_1" and refresh "r1".
                var body = Encoding.UTF8.GetBytes(token
                    ? $"{{\"access_token\":\"aosk_{tokenRequests}\",\"refresh_token\":\"r{tokenRequests}\",\"expires_in\":3600}}"
                    : "{\"error\":{\"message\":\"revoked\"}}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // The token has not expired, so the first API call goes out with aosk_old and gets a 401.
        var api = new ApiClient { BaseUrl = $"http://127.0.0.1:{port}", PersistTokens = false,
            Tokens = new StoredTokens("aosk_old", "r0", DateTimeOffset.UtcNow.AddHours(1)) };
        var res = await api.GetConfigAsync();
        listener.Stop();
        // Trace: the API call gets a 401, one refresh (tokenRequests becomes 1, token aosk_1),
        // then one retry that also gets a 401 and is returned with the body's message; that gives
        // 2 API requests and 1 token request.
        Assert.Equal(401, res.Status);
        Assert.Equal("revoked", res.Error);
        Assert.Equal(1, tokenRequests);
        Assert.Equal(2, apiRequests);
        Assert.Equal("aosk_1", api.Tokens?.AccessToken);
    }
}
