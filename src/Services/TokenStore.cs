/*
 * Persists the token pair as JSON bytes and the device key as UTF-8 text through SecretStore, each
 * under its own path. A token load returns null when nothing is stored or when reading or parsing
 * fails; a device key load returns null when the key is missing or blank. Saves log failures
 * instead of throwing, and clears delete the file and ignore any error.
 */
using System.Text;
using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>A reference type on purpose: ApiClient tells a refreshed pair from the old one by reference.</summary>
public sealed record StoredTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresUtc);

/// <summary>The OAuth pair in <c>oauth.tokens</c> and the device key in <c>device.key</c>, both through SecretStore.</summary>
public static class TokenStore
{
    public static StoredTokens? Load()
    {
        try
        {
            var bytes = SecretStore.Instance.Load(AppPaths.OauthTokens);
            return bytes is null ? null : JsonSerializer.Deserialize<StoredTokens>(bytes);
        }
        catch (Exception) { return null; }
    }

    public static void Save(StoredTokens tokens) => Write(AppPaths.OauthTokens, JsonSerializer.SerializeToUtf8Bytes(tokens));

    public static void Clear() => Delete(AppPaths.OauthTokens);

    public static string? LoadDeviceKey()
    {
        var bytes = SecretStore.Instance.Load(AppPaths.DeviceKey);
        var key = bytes is null ? null : Encoding.UTF8.GetString(bytes).Trim();
        // Surrounding whitespace is trimmed, so a whitespace-only key reads as no key.
        return string.IsNullOrEmpty(key) ? null : key;
    }

    public static void SaveDeviceKey(string key) => Write(AppPaths.DeviceKey, Encoding.UTF8.GetBytes(key));

    public static void ClearDeviceKey() => Delete(AppPaths.DeviceKey);

    private static void Write(string path, byte[] bytes)
    {
        try
        {
            // Creates the base directory first, so the store has a directory to write into.
            Directory.CreateDirectory(AppPaths.BaseDir);
            SecretStore.Instance.Save(path, bytes);
        }
        catch (Exception ex) { Log.Error($"could not save {Path.GetFileName(path)}: {ex.Message}"); }
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }
}
