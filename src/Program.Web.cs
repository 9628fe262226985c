/*
 * Self-checks for the HTTP and sign-in side. ApiCheck drives ApiClient through config, sync, raid,
 * fight, island and error calls against a live server. OauthCheck runs the browser sign-in flow
 * and the refresh-on-401 path. PinCheck tests CertPinService offline and then through real TLS
 * handshakes on loopback. Each method keeps its own pass flag, which any failed Check clears, and
 * returns 0 or 1. CertPinService is configured through static calls, so PinCheck sets it for each
 * case and resets it to the built-in pins before finishing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // Round trips through the real ApiClient against a web server (the stand-in in stubs/WebServer
    // will do) with a device key it accepts.
    static async Task<int> ApiCheck(string baseUrl, string deviceKey)
    {
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"api-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        // Reads an integer count from a response object; a non-object, a missing property or a
        // non-integer gives -1, so the count checks fail instead of throwing.
        int Int(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out int i) ? i : -1;

        // PersistTokens=false keeps this run from writing tokens to the local store; requests
        // authenticate with the device key.
        var api = new ApiClient { BaseUrl = baseUrl, DeviceKey = deviceKey, PersistTokens = false };
        var cfg = await api.GetConfigAsync();
        Check("GET /config with the device key", cfg.Ok && cfg.Value?.User is { DisplayName.Length: > 0 } && cfg.Value.Feeds is not null,
            cfg.Error ?? $"user={cfg.Value?.User?.DisplayName}");
        // Later calls use the region the server reported, or an empty string when config failed.
        string region = cfg.Value?.Region ?? "";

        var bonus = await api.GetBonusAsync(region);
        Check("GET /bonus for the config's region", bonus.Ok && bonus.Value.ValueKind == JsonValueKind.Object
            && bonus.Value.TryGetProperty("region", out var br) && br.GetString() == region, bonus.Error ?? bonus.Value.ToString());

        var now = DateTimeOffset.UtcNow;
        // Two prices and one order are sent, so the server should report pricesApplied 2 and
        // ordersUpserted 1.
        var market = await api.SyncMarketAsync(new MarketSyncPayload(now, region, "3005",
            [new MarketPriceDto("T4_BAG", 1, 100, 200, 50, 90, now), new MarketPriceDto("T5_BAG", 2, 300, 400, 0, 0, now)],
            [new MarketOrderDto("o1", "T4_BAG", 1, "sell", 2, 150, null, "active", now)]));
        Check("POST /market/sync counted by the server", market.Ok && Int(market.Value, "pricesApplied") == 2 && Int(market.Value, "ordersUpserted") == 1,
            market.Error ?? market.Value.ToString());
        var bank = await api.SyncBankAsync(new BankSyncPayload(now, 1000, 600, 400, null, false,
            [new BankLocationDto("3005", "Lymhurst", 1, 12, 600, null, "bank")]));
        Check("POST /bank/sync counted by the server", bank.Ok && Int(bank.Value, "locations") == 1, bank.Error ?? bank.Value.ToString());
        // Two skill entries, so the server should report levels 2.
        var destiny = await api.SyncDestinyAsync(new DestinySyncPayload("char-1", new Dictionary<string, int> { ["COMBAT_AXES"] = 40, ["GATHER_ORE_T7"] = 12 }, now));
        Check("POST /destiny/sync counted by the server", destiny.Ok && Int(destiny.Value, "levels") == 2, destiny.Error ?? destiny.Value.ToString());
        var report = await api.ReportProtocolAsync(new ProtocolReportPayload("fp-1", "1.0", [new ProtocolChangeDto("EventCodes", "Shifted", "Join", 2, 3)]));
        Check("POST /protocol/report counted by the server", report.Ok && Int(report.Value, "changes") == 1, report.Error ?? report.Value.ToString());

        // Six hex digits of a new GUID give each run its own group name, so the listing check
        // finds this run's group.
        string groupName = "Raid " + Guid.NewGuid().ToString("N")[..6];
        var created = await api.CreateRaidGroupAsync(groupName);
        Check("POST /raid/groups creates a group with token and invite code",
            created.Ok && created.Value is { Token.Length: > 0, InviteCode.Length: > 0 } && created.Value.Name == groupName, created.Error ?? "");
        var groups = await api.GetRaidGroupsAsync();
        // The list must hold a group with the same token and name; if creation failed the token is
        // null and nothing matches.
        Check("GET /raid/groups lists the created group", groups.Ok && groups.Value!.Any(g => g.Token == created.Value?.Token && g.Name == groupName),
            groups.Error ?? $"{groups.Value?.Count} groups");
        var rows = new List<FightShareRowDto> { new("Alice", 5000, 50, 0, 0, 100, 100, 0.6), new("Bob", 3000, 30, 800, 8, 50, 100, 0.4) };
        // The slice goes to the new group's token, or to an empty one if creation failed; both
        // rows should be counted.
        var slice = await api.UploadRaidSliceAsync(new RaidSlicePayload(created.Value?.Token ?? "", now, 100, null, rows));
        Check("POST /raid/slices accepted for the group", slice.Ok && Int(slice.Value, "rows") == 2, slice.Error ?? slice.Value.ToString());
        var share = await api.ShareFightAsync(new FightSharePayload("Boss", now, 100, "Caerleon", rows));
        // The share URL must contain the returned token.
        Check("POST /fights returns ok, token and url", share.Ok && share.Value is { Ok: true, Token.Length: > 0 } && share.Value.Url.Contains(share.Value.Token),
            share.Error ?? "");

        // Islands: the caller's own island and everything hung on it round-trips through the detail.
        var self = await api.CreateSelfIslandAsync(region);
        // iid stays empty when the self-island call fails, and every island call below then uses
        // an empty id.
        string iid = self.Ok && self.Value.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        var list = await api.GetIslandsAsync();
        Check("POST /islands/self then GET /islands lists it as owned", iid.Length > 0 && list.Ok && list.Value!.Owned.Any(c => c.Id == iid), self.Error ?? list.Error ?? "");
        // The initializer awaits each call in order, so each step sees the earlier ones; Id reads
        // results by position, so adding or moving an entry shifts indexes 7, 8, 9, 10 and 13.
        var steps = new List<ApiClient.Result<JsonElement>>
        {
            await api.AddIslandAsync(iid, new AddIslandBody("Farm A", "Lymhurst", 6, 9)),
            await api.AddIslandAsync(iid, new AddIslandBody("Farm B")),
            await api.UpdateIslandSetupAsync(iid, new IslandSetupBody("Farm A", new IslandSetupPatch(Crops: "carrots", Laborers: 3))),
            await api.RemoveIslandAsync(iid, "Farm B"),
            await api.UpdateIslandConfigAsync(iid, new ConfigBody(DefaultPayPerIsland: 50000, PayoutDayOfWeek: 1, ManagerEditPayments: true)),
            await api.SetIslandRegionAsync(iid, "asia"),
            await api.SyncIslandsAsync(iid, new IslandBulkSyncBody("asia", [new IslandSyncItem("g1", "Farm A", "Tester", "forest", false, 9, null, 2, 7, DateTime.UtcNow)])),
            await api.AddPaymentAsync(iid, new AddPaymentBody("in", 50000, "week 1")),
            await api.AddPaymentAsync(iid, new AddPaymentBody("out", 7000)),
            await api.UpsertCycleAsync(iid, new CycleBody("2026-01-05", 3, 150000, "first")),
            await api.UpsertCycleAsync(iid, new CycleBody("2026-01-12", 3, 150000)),
            await api.PostMessageAsync(iid, "hello island"),
            await api.IntakeSatCodeAsync(iid, "SAT-PAYOUT-1"),
            await api.MintUploadKeyAsync(iid, "laptop"),
        };
        Check("island writes accepted", steps.All(x => x.Ok), string.Join("; ", steps.Where(x => !x.Ok).Select(x => x.Error)));
        // The id field of step i, or an empty string if that step failed or returned no id.
        string Id(int i) => steps[i].Ok && steps[i].Value.TryGetProperty("id", out var v) ? v.GetString() ?? "" : "";
        // Steps 7 and 8 are the in and out payments, and 9 and 10 are the two cycles; cycle 10 is
        // deleted.
        var edits = new List<ApiClient.Result<JsonElement>>
        {
            await api.SetPaymentStatusAsync(Id(7), "paid"),
            await api.UpdatePaymentAsync(Id(8), new UpdatePaymentBody("out", 8000, "pending", "week 2", null, "fuel")),
            await api.UpdateCycleAsync(Id(9), new UpdateCycleBody(Amount: 160000)),
            await api.DeleteCycleAsync(Id(10)),
        };
        Check("payment and cycle edits accepted", edits.All(x => x.Ok), string.Join("; ", edits.Where(x => !x.Ok).Select(x => x.Error)));
        var detail = await api.GetIslandDetailAsync(iid);
        var d = detail.Value;
        // Only Farm A should remain, with tier 6 from its creation and the patched setup. Both
        // payments should carry their edits, and the one cycle should hold the new amount with its
        // original notes. The message and the synced region and plot count should also be there.
        Check("GET /islands/{id} holds what was sent", detail.Ok && d is not null
            && d.Islands is [{ Name: "Farm A", Setup: { Tier: 6, Crops: "carrots", Laborers: 3 } }]
            && d.PayConfig?.DefaultPayPerIsland == 50000 && d.Permissions?.ManagerEditPayments == true && d.Can.Payments
            && d.Payments is { Count: 2 } pays && pays.Any(x => x.Id == Id(7) && x.Status == "paid" && x.PaidAt != null) && pays.Any(x => x.Id == Id(8) && x.Amount == 8000 && x.Note == "fuel")
            && d.Cycles is [{ Amount: 160000, Notes: "first" }] && d.Messages is [{ Body: "hello island" }]
            && d.Snapshot is { Region: "asia", PlotCount: 9 }, detail.Error ?? "mismatch");
        // The payment is deleted only after the detail check, which still expected two payments.
        var del = await api.DeletePaymentAsync(Id(8));
        var keys = await api.ListUploadKeysAsync(iid);
        // Step 13 minted the upload key labelled laptop.
        string keyId = Id(13);
        var revoke = await api.RevokeUploadKeyAsync(iid, keyId);
        var keysAfter = await api.ListUploadKeysAsync(iid);
        // The key must first be listed with no RevokedAt, and carry one after the revoke.
        Check("upload key minted, listed, revoked", del.Ok && keys.Ok && keys.Value!.Keys.Any(k => k.Id == keyId && k.Label == "laptop" && k.RevokedAt == null)
            && revoke.Ok && keysAfter.Value?.Keys.Single(k => k.Id == keyId).RevokedAt != null, keys.Error ?? revoke.Error ?? "");
        // The same code sent a second time should come back as 409, and an unknown island as 404
        // with the server's message.
        var again = await api.IntakeSatCodeAsync(iid, "SAT-PAYOUT-1");
        var missing = await api.GetIslandDetailAsync("nope");
        Check("server errors come back with status and message", again.Status == 409 && missing.Status == 404 && missing.Error == "No such island.",
            $"{again.Status} {again.Error} / {missing.Status} {missing.Error}");

        // An override is sent as is: a 401 comes back with the server's message and no refresh is
        // tried (a refresh with this bogus pair would drop Tokens).
        var stale = new StoredTokens("aosk_stale", "bogus-refresh", now.AddHours(-1));
        api.Tokens = stale;
        // keyOverride replaces the credentials for this one request.
        var bad = await api.GetConfigAsync(keyOverride: "apsk_invalid");
        Check("unknown key: 401 with the server's message", bad.Status == 401 && bad.Error is { Length: > 0 } && !bad.Error.StartsWith("HTTP "),
            $"status={bad.Status} error={bad.Error}");
        Check("key override never triggers a refresh", ReferenceEquals(api.Tokens, stale));
        // Cleared so the stale pair does not stay on the client.
        api.Tokens = null;

        Console.WriteLine(pass ? "api-check: ALL PASS" : "api-check: FAILED");
        return pass ? 0 : 1;
    }

    // Browser sign-in and token refresh against a server whose sign-in page approves at once; an
    // HttpClient plays the browser.
    static async Task<int> OauthCheck(string baseUrl)
    {
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"oauth-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        // Plays the browser by requesting the authorize URL and following the server's redirect to
        // the loopback listener.
        using var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Builds the callback that SignInAsync uses to open a URL; the GET is started and not
        // awaited, and edit can rewrite the URL first.
        Action<string> Browse(Func<string, string>? edit = null) => url => _ = browser.GetAsync(edit?.Invoke(url) ?? url);

        // The verifier must be 43 characters long, and Challenge is checked against a fixed
        // verifier and challenge pair.
        var verifier = OAuthFlow.RandomToken();
        Check("PKCE S256: challenge is unpadded base64url of SHA-256(verifier)", verifier.Length == 43
            && OAuthFlow.Challenge("dBjftJeZ4CVP-mJ0kTcBPbNIgWlYoOlIdZEBGgDfMqE") == "xSx8YBkV5sIlpAKagxarsNOIzRg0-SzB449dpN9XOGg");
        // Nothing listens on port 5; only the built string is checked, including the
        // percent-encoded redirect.
        var url = OAuthFlow.AuthorizeUrl(baseUrl, "http://127.0.0.1:5/callback/", "st", "ch");
        Check("authorize URL on the server with loopback redirect, state and S256",
            url.StartsWith(baseUrl.TrimEnd('/') + OAuthFlow.AuthorizePath + "?") && url.Contains("redirect_uri=http%3A%2F%2F127.0.0.1%3A5%2Fcallback%2F")
            && url.Contains("state=st") && url.Contains("code_challenge_method=S256"), url);

        // 20 seconds bound the whole sign-in, including the wait for the redirect.
        var (tokens, err) = await OAuthFlow.SignInAsync(baseUrl, Browse(), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        Check("sign-in: redirect to the loopback listener, code exchanged for a token pair", tokens is { AccessToken.Length: > 0, RefreshToken.Length: > 0 }
            && tokens.ExpiresUtc > DateTimeOffset.UtcNow, err ?? "");
        // The later steps need a token pair, so without one the method stops here with exit code
        // 1.
        if (tokens is null)
        {
            Console.WriteLine("oauth-check: FAILED");
            return 1;
        }

        var api = new ApiClient { BaseUrl = baseUrl, PersistTokens = false, Tokens = tokens };
        var cfg = await api.GetConfigAsync();
        // The same instance after the call shows that no refresh took place.
        Check("GET /config with the access token", cfg.Ok && cfg.Value?.User is not null && ReferenceEquals(api.Tokens, tokens), cfg.Error ?? "");

        // The stored token blob is read here and compared after the refreshes.
        byte[]? storeBefore = SecretStore.Instance.Load(AppPaths.OauthTokens);
        // An expired access token: the server answers 401, the client refreshes once and retries.
        var expired = new StoredTokens("aosk_expired", tokens.RefreshToken, DateTimeOffset.UtcNow.AddMinutes(-1));
        api.Tokens = expired;
        cfg = await api.GetConfigAsync();
        var renewed = api.Tokens;
        // A new pair with a different refresh token shows the server rotated it.
        Check("401 -> one refresh -> retry succeeds with a new pair", cfg.Ok && renewed is not null && !ReferenceEquals(renewed, expired)
            && renewed.RefreshToken != tokens.RefreshToken, cfg.Error ?? "");
        // Posts the original, now used, refresh token straight to the token endpoint; the server
        // must refuse it with 400 or 401.
        var (again, againErr, againStatus) = await OAuthFlow.PostTokenAsync(baseUrl, new OauthTokenRequest("refresh_token", null, null, null, tokens.RefreshToken), default);
        Check("a used refresh token is refused (rotation)", again is null && againStatus is 400 or 401, $"status={againStatus} {againErr}");

        // The refresh with a bogus token fails, so the client keeps the 401 and clears Tokens.
        api.Tokens = new StoredTokens("aosk_expired", "bogus-refresh", DateTimeOffset.UtcNow.AddMinutes(-1));
        cfg = await api.GetConfigAsync();
        Check("bogus refresh token: 401 kept, tokens dropped", cfg.Status == 401 && api.Tokens is null, $"status={cfg.Status} tokens={api.Tokens}");
        byte[]? storeAfter = SecretStore.Instance.Load(AppPaths.OauthTokens);
        // Passes when both reads are null or the two blobs are byte for byte equal.
        Check("PersistTokens=false leaves the token store untouched",
            storeBefore is null ? storeAfter is null : storeAfter is not null && storeBefore.AsSpan().SequenceEqual(storeAfter));

        // Puts an x in front of the state value, so the redirect carries a state the flow did not
        // issue.
        var (mism, mismErr) = await OAuthFlow.SignInAsync(baseUrl, Browse(u => u.Replace("state=", "state=x")), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        Check("redirect with a wrong state is rejected", mism is null && mismErr?.Contains("state") == true, mismErr ?? "");
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // The callback never opens the URL, so no redirect arrives and only the 300 ms
        // cancellation ends the wait.
        var (none, noneErr) = await OAuthFlow.SignInAsync(baseUrl, _ => { }, cancel.Token);
        Check("cancelled wait ends without tokens", none is null && noneErr is not null, noneErr ?? "");

        Console.WriteLine(pass ? "oauth-check: ALL PASS" : "oauth-check: FAILED");
        return pass ? 0 : 1;
    }

    // Certificate pinning, offline: a TLS listener on loopback with a self-signed certificate.
    static int PinCheck()
    {
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"pin-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        // A self-signed 2048-bit RSA certificate for the loopback name, valid from a day ago to a
        // day ahead, used by the TLS server below.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exported to PFX and loaded back so the certificate object carries its private key for
        // AuthenticateAsServerAsync.
        using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        string fp = CertPinService.Fingerprint(cert);
        // fp is upper-case hex; spaced rewrites it as 32 lower-case byte pairs joined by colons.
        string spaced = string.Join(":", Enumerable.Range(0, 32).Select(i => fp.Substring(i * 2, 2).ToLowerInvariant()));

        Check("fingerprint is SHA-256 of the certificate", fp == Convert.ToHexString(SHA256.HashData(cert.RawData)));
        Check("pins normalized (case, ':' and spaces)", CertPinService.Normalize(spaced) == fp && CertPinService.Normalize(" " + fp.ToLowerInvariant() + " ") == fp);

        // A matching pin is accepted despite chain errors, which a self-signed certificate
        // produces.
        CertPinService.Configure(true, [spaced]);
        Check("matching pin accepts a self-signed certificate", CertPinService.Validate(cert, SslPolicyErrors.RemoteCertificateChainErrors));
        // The pin differs from fp, and a mismatch throws instead of returning false; IsPinMismatch
        // must still find that exception when it sits inside an HttpRequestException.
        CertPinService.Configure(true, [new string('A', 64)]);
        Exception? thrown = null;
        try { CertPinService.Validate(cert, SslPolicyErrors.None); } catch (Exception ex) { thrown = ex; }
        Check("non-matching pin is rejected as a pin mismatch", thrown is not null && CertPinService.IsPinMismatch(new HttpRequestException("tls", thrown)));
        Check("ordinary network errors are no pin mismatch", !CertPinService.IsPinMismatch(new HttpRequestException("refused", new SocketException())));
        // Null pins select DefaultPins.
        CertPinService.Configure(true, null);
        Check("empty pins fall back to the built-in list", CertPinService.Pins.SequenceEqual(CertPinService.DefaultPins));
        // Runs only when the built-in list is empty: then the OS verdict alone decides.
        if (CertPinService.DefaultPins.Count == 0)
            Check("no pin known: OS validation decides", !CertPinService.Validate(cert, SslPolicyErrors.RemoteCertificateChainErrors)
                && CertPinService.Validate(cert, SslPolicyErrors.None));
        // With pinning off, even a configured pin is ignored.
        CertPinService.Configure(false, [new string('A', 64)]);
        Check("pinning off: OS validation decides", !CertPinService.Validate(cert, SslPolicyErrors.RemoteCertificateChainErrors)
            && CertPinService.Validate(cert, SslPolicyErrors.None));

        // Real handshakes through ApiClient against a loopback TLS listener.
        int port = FreePort();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        using var stop = new CancellationTokenSource();
        // The accept loop runs until stop is cancelled; a failed accept, including the one
        // cancellation or listener shutdown causes, ends it.
        var serve = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(stop.Token); } catch (Exception) { return; }
                // Each connection runs on its own task so the loop can accept the next one.
                _ = Task.Run(async () =>
                {
                    using (tcp)
                    try
                    {
                        using var ssl = new SslStream(tcp.GetStream());
                        // The handshake completes only if the client's pin check accepts this
                        // certificate; a client that aborts it ends in the catch below.
                        await ssl.AuthenticateAsServerAsync(cert);
                        var buf = new byte[8192];
                        var head = new StringBuilder();
                        // Reads until the end of the request headers; a connection closed before
                        // then ends the task.
                        while (!head.ToString().Contains("\r\n\r\n"))
                        {
                            int n = await ssl.ReadAsync(buf);
                            if (n == 0) return;
                            head.Append(Encoding.ASCII.GetString(buf, 0, n));
                        }
                        // A fixed config reply whose display name, Pinned, the client check looks
                        // for.
                        var body = Encoding.UTF8.GetBytes("{\"captureEnabled\":true,\"minAppVersion\":\"0.0.0\",\"feeds\":{\"destiny\":true,\"market\":true,\"events\":true},\"user\":{\"id\":\"u1\",\"displayName\":\"Pinned\"},\"region\":\"europe\"}");
                        // Content-Length and Connection: close let the client read the whole body
                        // and finish.
                        await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await ssl.WriteAsync(body);
                    }
                    catch (Exception) { }
                });
            }
        });
        // PinCheck is synchronous, so these calls block on their tasks.
        var api = new ApiClient { BaseUrl = $"https://127.0.0.1:{port}", DeviceKey = "apsk_pin" };
        CertPinService.Configure(true, [fp]);
        var ok = api.GetConfigAsync().GetAwaiter().GetResult();
        Check("TLS handshake with the pinned certificate succeeds", ok.Ok && ok.Value?.User.DisplayName == "Pinned", ok.Error ?? "");
        CertPinService.Configure(true, [new string('B', 64)]);
        // The pin is not fp, so the handshake fails, and ApiClient reports exactly this message.
        var blocked = new ApiClient { BaseUrl = $"https://127.0.0.1:{port}", DeviceKey = "apsk_pin" }.GetConfigAsync().GetAwaiter().GetResult();
        Check("TLS handshake with another pin is blocked as a pin mismatch", blocked.Error == "certificate pin mismatch - connection blocked", blocked.Error ?? "ok");
        // Back to the built-in pins, then the accept loop and the listener are shut down.
        CertPinService.Configure(true, null);
        stop.Cancel();
        listener.Stop();

        // A settings copy with pinning off and one pin must round-trip, and '{}' must give the
        // defaults: pinning on and no pins.
        var round = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(AppSettings.Default with { CertPinning = false, CertPins = [fp] }));
        var defaults = JsonSerializer.Deserialize<AppSettings>("{}");
        Check("CertPinning/CertPins round-trip through settings JSON (defaults on/null)", round is { CertPinning: false, CertPins: [var p] } && p == fp
            && defaults is { CertPinning: true, CertPins: null });

        Console.WriteLine(pass ? "pin-check: ALL PASS" : "pin-check: FAILED");
        return pass ? 0 : 1;
    }
}
