using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace VeldeRo.App.Services;

/// <summary>
/// Storage for small secrets (the UDP auth token, …). Callers just pick up an
/// <see cref="ISecretStore"/> instance and don't care which platform's underneath.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Returns the previously-saved bytes, or <c>null</c> when the blob is absent or unreadable.
    /// </summary>
    byte[]? Load(string path);

    /// <summary>Persist <paramref name="plaintext"/> so only the current user can read it back.</summary>
    void Save(string path, byte[] plaintext);
}
