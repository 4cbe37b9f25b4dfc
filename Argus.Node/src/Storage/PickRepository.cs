/*
 * Records which physical files are picked, keyed by sha256, and lists the picked files that are
 * still present, one path each. SetPick adds or removes a row and Count counts all pick rows.
 * GetPickedFiles inner-joins to present files, so a pick whose file is not present is counted but
 * not listed.
 */
using System;
using System.Collections.Generic;

using Argus.Core.Models;

using Dapper;

using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;
public sealed class PickRepository : IPickRepository
{
    private readonly IInventoryConnectionFactory _connectionFactory;

    public PickRepository(IInventoryConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public void SetPick(string sha256, bool picked, DateTime nowUtc)
    {
        using SqliteConnection connection = _connectionFactory.Open();
        if (picked)
        {
            // Picking an already picked file keeps its first created_utc, because the clash on
            // sha256 is ignored.
            connection.Execute(
                "INSERT INTO picks (sha256, created_utc) VALUES (@sha256, @nowUtc) ON CONFLICT(sha256) DO NOTHING;",
                new { sha256, nowUtc });
            return;
        }

        // Unpicking a sha256 that has no row deletes nothing and raises no error.
        connection.Execute("DELETE FROM picks WHERE sha256 = @sha256;", new { sha256 });
    }


    public int Count()
    {
        using SqliteConnection connection = _connectionFactory.Open();
        return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM picks;");
    }

    public IReadOnlyList<PickedFile> GetPickedFiles()
    {
        using SqliteConnection connection = _connectionFactory.Open();

        // A pick is per physical file (sha256), but `files` may have several
        // rows for that sha256. MIN() picks a stable path across runs.
        List<PickedFile> pickedFiles = new();
        // For one sha256 stored at both b/x.jpg and a/x.jpg, a/x.jpg is returned.
        IEnumerable<dynamic> rows = connection.Query("""
            SELECT p.sha256 AS sha256, MIN(f.relative_path) AS relative_path
            FROM picks p
            JOIN files f ON f.sha256 = p.sha256 AND f.state = @State
            GROUP BY p.sha256;
            """, new { State = (int)FileState.Present });
        foreach (dynamic row in rows)
        {
            pickedFiles.Add(new((string)row.sha256, (string)row.relative_path));
        }

        return pickedFiles;
    }
}
