using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace VeldeRo.App.Services;

/// <summary>
/// Opaque storage for sensitive config values; the implementation is chosen per platform.
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// Chosen once at type initialisation; all callers share the one store.
    /// </summary>
    public static ISecretStore Instance { get; } = OperatingSystem.IsWindows()
        ? new DpapiSecretStore()
        : new FileSecretStore();
}

/// <summary>
/// Windows DPAPI wrapper (CurrentUser scope: bound to the local Windows login).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>
    /// CurrentUser scope means the bytes only decrypt under the same Windows user that saved them.
    /// </summary>
    public byte[]? Load(string path)
    {
        try { return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); }
        catch { return null; }
    }

    public void Save(string path, byte[] plaintext) =>
        File.WriteAllBytes(path, ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser));
}

/// <summary>
/// Non-Windows fallback: plaintext with owner-only permissions.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    public byte[]? Load(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch { return null; }
    }

    public void Save(string path, byte[] plaintext)
    {
        // The file is created owner-only and an existing one is narrowed before the secret is
        // written, so the plaintext is never readable by others. Unix modes are unsupported on
        // Windows, so the guards keep this class usable there.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(stream.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        stream.Write(plaintext);
    }
}
