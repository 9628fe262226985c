using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VeldeRo.App.Services;

/// <summary>
/// Pins the web server's TLS certificate on the SHA-256 of its DER bytes. The configuration is
/// static and read on every handshake, so clients made before a settings change follow it.
/// Pinning applies to https only; with pinning off or no pins known, the OS validation decides.
/// </summary>
public static class CertPinService
{
    /// <summary>Built-in pins used when neither the settings nor the server give any; the product's
    /// pins are not known to this build, so it is empty and the OS validation decides.</summary>
    public static readonly IReadOnlyList<string> DefaultPins = [];

    private static volatile bool _enabled = true;
    private static volatile string[] _pins = [];

    public static bool Enabled => _enabled;
    public static IReadOnlyList<string> Pins => _pins.Length > 0 ? _pins : DefaultPins;

    /// <summary>Null or empty pins fall back to <see cref="DefaultPins"/>.</summary>
    public static void Configure(bool enabled, IEnumerable<string>? pins)
    {
        _pins = (pins ?? []).Select(Normalize).Where(p => p.Length == 64).Distinct().ToArray();
        _enabled = enabled;
    }

    /// <summary>Upper-case hex without separators: "ab:cd 01" gives "ABCD01".</summary>
    public static string Normalize(string fingerprint) =>
        new string(fingerprint.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    public static string Fingerprint(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>True to accept; a certificate that misses every pin throws <see cref="PinMismatchException"/>.</summary>
    public static bool Validate(X509Certificate? cert, SslPolicyErrors errors)
    {
        var pins = Pins;
        if (!_enabled || pins.Count == 0) return errors == SslPolicyErrors.None;
        if (cert is null) return false;
        var fp = Fingerprint(cert);
        if (pins.Contains(fp)) return true;
        throw new PinMismatchException(fp);
    }

    public static HttpClient CreateHttpClient(TimeSpan timeout) => new(new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, cert, _, errors) => Validate(cert, errors),
        },
    }) { Timeout = timeout };

    public static bool IsPinMismatch(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is PinMismatchException) return true;
        return false;
    }
}

public sealed class PinMismatchException(string fingerprint)
    : Exception("certificate pin mismatch: " + fingerprint)
{
    public string Fingerprint { get; } = fingerprint;
}
