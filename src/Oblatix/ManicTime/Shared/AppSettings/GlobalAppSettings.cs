using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// All settings scopes in one JSON file: the global scope at the root, every other scope under
/// "scopes". Snapshots are immutable; an updater works on a copy that CommitAsync writes to the
/// file before it notifies the subscribers.
/// </summary>
public class GlobalAppSettings
{
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    private JObject _data;

    public GlobalAppSettings(string filePath)
    {
        FilePath = Path.GetFullPath(filePath);
        _data = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
    }

    public string FilePath { get; }

    /// <summary>The "leave" settings.</summary>
    public SettingsSection<LeaveSettings> Leave => new(this, "leave");

    /// <summary>The "webAccess" settings.</summary>
    public WebAccessSettings WebAccess => GetSnapshot().Get<WebAccessSettings>("webAccess") ?? new();

    public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot(this, _data, []);

    /// <summary>The given scopes, innermost last, over the global one unless scopesOnly.</summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes, bool scopesOnly) => new GlobalAppSettingsSnapshot(this, _data, scopes ?? [], scopesOnly);

    /// <summary>The global scope of a tenant; null is the server's own.</summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantId, bool scopesOnly) =>
        GetSnapshot(tenantId == null ? null : [new SettingsScope("Tenant", tenantId)], scopesOnly);

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) => GetUpdaterAsync(null, cancellationToken);

    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[]? scopes = null, CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(this, (JObject)_data.DeepClone(), scopes ?? []);
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> callback)
    {
        lock (_subscribers)
        {
            _subscribers.Add(callback);
        }

        return new Subscription(() => { lock (_subscribers) _subscribers.Remove(callback); });
    }

    internal async Task CommitAsync(JObject data, CancellationToken cancellationToken)
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(FilePath, data.ToString(), cancellationToken).ConfigureAwait(false);
        _data = (JObject)data.DeepClone();

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
            subscriber(snapshot);
    }

    internal void ReleaseUpdater() => _updateLock.Release();

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}

/// <summary>A settings scope besides the global one, such as ("User", "5").</summary>
public record SettingsScope(string Type, string Id)
{
    public string Key => Type + ":" + Id;
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>The folder that relative paths in the settings are resolved against.</summary>
    string BaseDir { get; }

    /// <summary>Reads a dotted camel-case key, the innermost scope first; default when missing.</summary>
    T? Get<T>(string key);
}

public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    protected readonly JObject Data;
    protected readonly SettingsScope[] Scopes;
    private readonly bool _scopesOnly;

    internal GlobalAppSettingsSnapshot(GlobalAppSettings settings, JObject data, SettingsScope[] scopes, bool scopesOnly = false)
    {
        BaseDir = Path.GetDirectoryName(settings.FilePath)!;
        Data = data;
        Scopes = scopes;
        _scopesOnly = scopesOnly;
    }

    public string BaseDir { get; }

    public T? Get<T>(string key)
    {
        foreach (var scope in Scopes.Reverse())
        {
            if (Find(ScopeObject(scope, false), key) is { Type: not JTokenType.Null } token)
                return token.ToObject<T>();
        }

        return !_scopesOnly && Find(Data, key) is { Type: not JTokenType.Null } value ? value.ToObject<T>() : default;
    }

    protected JObject? ScopeObject(SettingsScope? scope, bool create)
    {
        if (scope == null)
            return Data;
        if (Data["scopes"] is not JObject scopes)
        {
            if (!create)
                return null;
            Data["scopes"] = scopes = new JObject();
        }

        if (scopes[scope.Key] is JObject result)
            return result;
        return create ? (JObject)(scopes[scope.Key] = new JObject()) : null;
    }

    protected static JToken? Find(JObject? root, string key)
    {
        JToken? token = root;
        foreach (var part in key.Split('.'))
            token = token is JObject o ? o[part] : null;
        return token;
    }
}

/// <summary>
/// Changes a copy of the settings, in the innermost of its scopes. Only CommitAsync makes them
/// real; disposing releases the updater, so one updater works at a time.
/// </summary>
public sealed class GlobalAppSettingsUpdater : GlobalAppSettingsSnapshot, IDisposable
{
    private readonly GlobalAppSettings _settings;
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings settings, JObject data, SettingsScope[] scopes)
        : base(settings, data, scopes)
    {
        _settings = settings;
    }

    public void Set<T>(string key, T value) => Set(ScopeObject(Scopes.LastOrDefault(), true)!, key, value);

    /// <summary>Reads a key of the global scope, whatever the updater's scopes.</summary>
    public T? GetGlobal<T>(string key) => Find(Data, key) is { Type: not JTokenType.Null } value ? value.ToObject<T>() : default;

    /// <summary>Sets a key of the global scope, whatever the updater's scopes.</summary>
    public void SetGlobal<T>(string key, T value) => Set(Data, key, value);

    private static readonly Newtonsoft.Json.JsonSerializer CamelCase = Newtonsoft.Json.JsonSerializer.Create(new() { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() });

    private static void Set<T>(JObject current, string key, T value)
    {
        var parts = key.Split('.');
        foreach (var part in parts[..^1])
        {
            if (current[part] is not JObject next)
                current[part] = next = new JObject();
            current = next;
        }

        current[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, CamelCase);
    }

    public Task CommitAsync(CancellationToken cancellationToken = default) => _settings.CommitAsync(Data, cancellationToken);

    /// <summary>The top-level keys of the innermost scope.</summary>
    public string[] GetAllRootKeys() => ScopeObject(Scopes.LastOrDefault(), false)?.Properties().Select(p => p.Name).Where(n => Scopes.Length > 0 || n != "scopes").ToArray() ?? [];

    /// <summary>Deletes a dotted key from the innermost scope.</summary>
    public void Delete(string key, DeleteOptions options)
    {
        if (Find(ScopeObject(Scopes.LastOrDefault(), false), key) is { Parent: JProperty property })
            property.Remove();
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _settings.ReleaseUpdater();
        }
    }
}
