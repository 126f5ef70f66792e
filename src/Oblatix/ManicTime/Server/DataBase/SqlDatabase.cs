using System.Data;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.StartupServices;
using SQLitePCL;

namespace Oblatix.ManicTime.Server.DataBase;

/// <summary>
/// A connection to the server's database with one open transaction: queries run inside it, and
/// ExecuteInTransactionAsync commits them; disposing without that rolls them back.
/// </summary>
public sealed class SqlDatabase : IAsyncDisposable
{
    private readonly SqliteConnection _connection;
    private readonly SqliteTransaction _transaction;

    private SqlDatabase(SqliteConnection connection)
    {
        _connection = connection;
        _transaction = connection.BeginTransaction();
    }

    public static Task<SqlDatabase> OpenAsync(StorageConfigurationStartupService storage, CancellationToken cancellationToken) =>
        Task.FromResult(new SqlDatabase(storage.OpenConnection()));

    /// <summary>Runs the query and gives its first value; a refused write throws with the given messages.</summary>
    public async Task<T?> ComputeScalarAsync<T>(string query, Parameter[] parameters, string[] insufficientPermissionMessages, CommandType commandType)
    {
        await using var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = query;
        command.CommandType = commandType;
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue("@" + parameter.Name, parameter.Value ?? DBNull.Value);
        try
        {
            return await command.ExecuteScalarAsync().ConfigureAwait(false) is T value ? value : default;
        }
        catch (SqliteException e) when (e.SqliteErrorCode is raw.SQLITE_PERM or raw.SQLITE_BUSY or raw.SQLITE_READONLY or raw.SQLITE_AUTH)
        {
            throw new UnauthorizedAccessException(string.Join(" ", insufficientPermissionMessages), e);
        }
    }

    public Task ExecuteInTransactionAsync() => _transaction.CommitAsync();

    public async ValueTask DisposeAsync()
    {
        await _transaction.DisposeAsync().ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
