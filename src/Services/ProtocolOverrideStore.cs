using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>
/// Owns the persistent protocol overlay. It pushes the current maps into
/// each registered sink (the wire parser tables + the UI name maps) and exposes
/// the capture hooks: <see cref="Apply"/> for our own diffs, <see cref="MergeServer"/>
/// for a server-supplied overlay. Writes are merge-only.
///
/// Resolution (pushing into the sinks) happens once at startup (Load order) and
/// again whenever the maps change.
/// </summary>
public sealed class ProtocolOverrideStore {
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private static string FilePath => AppPaths.ProtocolOverrides;

    private sealed record Data(Dictionary<string, string> Names,
                               Dictionary<string, int> Aliases)
    {
        public Data() : this(new(), new()) { }
    }

    private Data _data = new();
    private readonly List<IProtocolOverrideSink> _sinks = [];

    /// <summary>Register a sink; it is pushed the current maps immediately.</summary>
    public void RegisterSink(IProtocolOverrideSink sink) {
        _sinks.Add(sink);
        PushTo(sink);
    }

    /// <summary>Load the overlay file and push it to every sink. Call once at startup.</summary>
    public void Load() {
        _data = LoadFile();
        Push();
    }

    /// <summary>
    /// Record the non-removed entries of the diff in the overlay (names, and
    /// aliases for shifted codes). Returns how many entries were added or
    /// changed (0 if nothing needed writing).
    /// </summary>
    public int Apply(IEnumerable<ProtocolChange> changes) {
        int n = 0;
        foreach (var c in changes) {
            if (c.Type == ProtocolChangeType.Removed || c.ClientCode is not int code
                || string.IsNullOrEmpty(c.Name)) {
                continue;
            }
            string kind = c.Enum == "EventCodes" ? "EVENT" : "OP";
            string key = $"{kind}:{code}";
            bool dirty = false;
            // Keys are "EVENT:<code>" or "OP:<code>" from the client code, e.g. an EventCodes
            // entry with code 12 becomes "EVENT:12"; any other enum is treated as OP.
            if (!_data.Names.TryGetValue(key, out string? cur) || cur != c.Name) {
                _data.Names[key] = c.Name;
                dirty = true;
            }
            // Only shifted entries carry an alias, and a shifted entry without an app code still
            // records its name.
            if (c.Type == ProtocolChangeType.Shifted && c.AppCode is int app
                && (!_data.Aliases.TryGetValue(key, out int a) || a != app)) {
                _data.Aliases[key] = app;
                dirty = true;
            }
            // An entry counts once even when both its name and its alias changed.
            if (dirty) n++;
        }
        // Nothing is saved or pushed when no entry changed, so repeated identical diffs cause no
        // disk write.
        if (n == 0) return 0;
        Save();
        Push();
        return n;
    }

    /// <summary>
    /// Merge a server-supplied overlay. Only well-formed EVENT:/OP: keys
    /// with the right value kinds are accepted. Returns the number merged.
    /// </summary>
    public int MergeServer(JsonElement overrides) {
        if (overrides.ValueKind != JsonValueKind.Object) {
            return 0;
        }
        int n = 0;
        if (overrides.TryGetProperty("names", out var names)
            && names.ValueKind == JsonValueKind.Object) {
            foreach (var p in names.EnumerateObject()) {
                if (!IsKey(p.Name) || p.Value.ValueKind != JsonValueKind.String) continue;
                string? v = p.Value.GetString();
                // An empty name is never merged, matching the rule in Apply.
                if (v is null or "") continue;
                if (!_data.Names.TryGetValue(p.Name, out string? cur) || cur != v) {
                    _data.Names[p.Name] = v;
                    n++;
                }
            }
        }
        if (overrides.TryGetProperty("aliases", out var aliases)
            && aliases.ValueKind == JsonValueKind.Object) {
            foreach (var p in aliases.EnumerateObject()) {
                if (!IsKey(p.Name) || p.Value.ValueKind != JsonValueKind.Number) continue;
                // Numbers outside the int range or with a fraction are skipped instead of failing
                // the whole merge.
                if (!p.Value.TryGetInt32(out int v)) continue;
                if (!_data.Aliases.TryGetValue(p.Name, out int cur) || cur != v) {
                    _data.Aliases[p.Name] = v;
                    n++;
                }
            }
        }
        // The return value counts names and aliases separately, so one key can add two.
        if (n == 0) return 0;
        Save();
        Push();
        return n;
    }

    private static bool IsKey(string key) {
        int colon = key.IndexOf(':');
        // The prefix is checked before the colon index is used, so colon is never -1 here; "OP:"
        // followed by a non-integer such as "OP:x" or "OP:" alone is rejected.
        return (key.StartsWith("EVENT:", StringComparison.Ordinal)
                || key.StartsWith("OP:", StringComparison.Ordinal))
               && int.TryParse(key.AsSpan(colon + 1), out _);
    }

    private void Push() {
        foreach (var s in _sinks) {
            PushTo(s);
        }
    }

    private void PushTo(IProtocolOverrideSink sink) {
        // Sinks receive the live dictionaries, which later Apply and MergeServer calls mutate in
        // place.
        sink.SetNames(_data.Names);
        sink.SetAliases(_data.Aliases);
    }

    private static Data LoadFile() {
        try {
            if (File.Exists(FilePath)) {
                // A null result, from a file holding the JSON literal null, falls back to empty
                // maps like a missing file.
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new();
            }
        } catch { /* corrupt file, start clean */ }
        return new();
    }

    private void Save() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A failed write is ignored; the in-memory maps and sinks still change, so the file
            // can lag behind until the next successful save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, JsonOpts));
        } catch { /* best effort */ }
    }
}
