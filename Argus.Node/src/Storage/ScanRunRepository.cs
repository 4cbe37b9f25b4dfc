/*
 * Records the lifecycle of scan runs in the scan_runs table. Start inserts a row in the Running
 * state and returns its generated id. Complete later overwrites that row's end time, status and
 * counters from the same ScanRun object. FailInterruptedRuns closes out any row still left
 * Running. Each call opens and disposes its own connection, and the status enum is stored as its
 * integer value.
 */
using Argus.Core.Models;
using Dapper;

namespace Argus.Node.Storage;

public sealed class ScanRunRepository : IScanRunRepository
{
    private readonly IInventoryConnectionFactory _connectionFactory;

    public ScanRunRepository(IInventoryConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public ScanRun Start(DateTime startedUtc)
    {
        using var connection = _connectionFactory.Open();

        // Both statements run in one command on one connection because last_insert_rowid() reports
        // the rowid of the last insert on that connection; ExecuteScalar returns the value from
        // the SELECT's single row.
        const string sql = """
            INSERT INTO scan_runs (started_utc, status) VALUES (@startedUtc, @status);
            SELECT last_insert_rowid();
            """;

        var id = connection.ExecuteScalar<long>(sql, new
        {
            startedUtc,
            status = (int)ScanStatus.Running
        });

        // Only Id, StartedUtc and Status are set here, and Complete later finds this row by that
        // Id.
        return new ScanRun { Id = id, StartedUtc = startedUtc, Status = ScanStatus.Running };
    }

    public void Complete(ScanRun run)
    {
        using var connection = _connectionFactory.Open();

        const string sql = """
            UPDATE scan_runs SET
                completed_utc   = @CompletedUtc,
                status          = @Status,
                files_seen      = @FilesSeen,
                files_added     = @FilesAdded,
                files_modified  = @FilesModified,
                files_removed   = @FilesRemoved,
                files_unchanged = @FilesUnchanged,
                bytes_hashed    = @BytesHashed,
                error           = @Error
            WHERE id = @Id;
            """;

        // If no row has run.Id, the UPDATE changes nothing and the returned row count is
        // discarded, so no error is raised.
        connection.Execute(sql, new
        {
            run.CompletedUtc,
            Status = (int)run.Status,
            run.FilesSeen,
            run.FilesAdded,
            run.FilesModified,
            run.FilesRemoved,
            run.FilesUnchanged,
            run.BytesHashed,
            run.Error,
            run.Id
        });
    }

    public int FailInterruptedRuns(DateTime nowUtc)
    {
        using var connection = _connectionFactory.Open();

        const string sql = """
            UPDATE scan_runs SET
                status        = @Failed,
                completed_utc = @nowUtc,
                error         = COALESCE(error, 'Interrupted (process restarted)')
            WHERE status = @Running;
            """;

        // Returns the number of rows changed: with two rows still Running, both become Failed with
        // completed_utc set to nowUtc and the method returns 2. COALESCE keeps any error text a
        // row already had.
        return connection.Execute(sql, new
        {
            Failed = (int)ScanStatus.Failed,
            Running = (int)ScanStatus.Running,
            nowUtc
        });
    }
}
