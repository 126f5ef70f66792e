using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Creates and opens the server's SQLite file in the data folder. The provider comes from the
/// "storage.provider" setting, DefaultProviderName unless set.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    /// <summary>
    /// IF NOT EXISTS keeps the data of an existing file, but changes to a table already created are
    /// not applied to it.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS Documents (Collection TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Collection, Id));
        CREATE TABLE IF NOT EXISTS Timelines (TimelineKey TEXT PRIMARY KEY, UserId INTEGER NOT NULL, SchemaName TEXT NOT NULL, DeviceDisplayName TEXT);
        CREATE TABLE IF NOT EXISTS TimelineSegments (Id INTEGER PRIMARY KEY, TimelineKey TEXT NOT NULL, UserId INTEGER NOT NULL, Data TEXT);
        CREATE TABLE IF NOT EXISTS OpenTimelines (TimelineKey TEXT NOT NULL, UserId INTEGER NOT NULL, OpenedUtcTime TEXT);
        CREATE TABLE IF NOT EXISTS CustomWorkTimeSettings (Id INTEGER PRIMARY KEY, UserId INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS CustomWorkDays (Id INTEGER PRIMARY KEY, CustomWorkTimeSettingsId INTEGER NOT NULL, DayOfWeek INTEGER, Hours REAL);
        CREATE TABLE IF NOT EXISTS CustomWorkTimeSettingsCustomWorkPeriod (Id INTEGER PRIMARY KEY, CustomWorkTimeSettingsId INTEGER NOT NULL, StartDate TEXT, EndDate TEXT);
        """;

    private readonly Lazy<string> _connectionString;

    public StorageConfigurationStartupService(IGlobalAppSettingsSnapshot settings)
    {
        // The file and schema are created once, on first use. If Create throws, Lazy keeps that
        // exception and rethrows it on every later access.
        _connectionString = new Lazy<string>(() => Create(settings));
    }

    public static string DefaultProviderName { get; set; } = "SQLite";

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Forces creation here, so a bad provider or folder fails at startup rather than at the
        // first query.
        _ = _connectionString.Value;
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Closes pooled connections so the database file is released.
        SqliteConnection.ClearAllPools();
        return Task.CompletedTask;
    }

    public SqliteConnection OpenConnection()
    {
        // The caller owns the open connection and must dispose it.
        var connection = new SqliteConnection(_connectionString.Value);
        connection.Open();
        return connection;
    }

    private static string Create(IGlobalAppSettingsSnapshot settings)
    {
        var provider = settings.Get<string>("storage.provider") ?? DefaultProviderName;
        // Any name other than "SQLite" throws NotSupportedException, and case matters.
        if (provider != "SQLite")
            throw new NotSupportedException("Storage provider '" + provider + "' is not supported.");

        Directory.CreateDirectory(settings.DataDir());
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(settings.DataDir(), "server.db") }.ToString();
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
        return connectionString;
    }
}
