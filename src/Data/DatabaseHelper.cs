/*
 * Stores tasks in one SQLite file, tsk.db, in the same per-user folder as the settings and the
 * CSV exports. The table is created on first use. Archived tasks stay in the table with
 * is_archived set, so GetAllTasks leaves them out and Unarchive brings them back. Every value
 * goes into the SQL as a parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using tsk.Models;
using tsk.Parsers;

namespace tsk.Data;

/// <summary>
/// SQLiteでタスクを永続化
/// </summary>
public class DatabaseHelper
{
    /// <summary>
    /// Built once in the constructor; every call opens its own connection from it, so no connection
    /// is held open between calls.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>近い順のカテゴリ（PromoteTasksの比較用）</summary>
    private static readonly string[] CategoryOrder = { "TODAY", "WEEK", "NEXT", "SOMEDAY" };

    /// <summary>
    /// Column order is relied on twice: Query reads the reader by index 0 to 9 in this order, and
    /// ReInsert's VALUES list follows it. is_archived is left out, so reads never return it and
    /// only WHERE clauses look at it.
    /// </summary>
    private const string Columns = "id, title, category, due_date, is_completed, repeat_rule, tag, note, sort_order, created_at";

    public DatabaseHelper()
    {
        // CreateDirectory does nothing when the tsk folder already exists, so the constructor can
        // run on every start.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tsk");
        Directory.CreateDirectory(dir);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, "tsk.db") }.ToString();

        // IF NOT EXISTS makes this a no-op once tsk.db has the table. sort_order and is_archived
        // default to 0 for rows that omit them.
        Execute(@"CREATE TABLE IF NOT EXISTS tasks (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            title TEXT NOT NULL,
            category TEXT NOT NULL,
            due_date TEXT,
            is_completed INTEGER NOT NULL DEFAULT 0,
            repeat_rule TEXT,
            tag TEXT,
            note TEXT,
            sort_order INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            is_archived INTEGER NOT NULL DEFAULT 0)");
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// A null value is bound as DBNull.Value and stored as SQL NULL, so optional fields such as
    /// due_date and note can be cleared.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection conn, string sql, (string name, object? value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>SQLを実行し、変更行数を返す</summary>
    private int Execute(string sql, params (string name, object? value)[] parameters)
    {
        // The connection and command are disposed on return. The row count from ExecuteNonQuery is
        // what PurgeArchived reports.
        using var conn = Open();
        using var cmd = Command(conn, sql, parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>保存する全フィールドのパラメータ</summary>
    private static (string, object?)[] TaskParameters(TaskItem task) => new (string, object?)[]
    {
        ("@id", task.Id), ("@title", task.Title), ("@category", task.Category), ("@due", task.DueDate),
        ("@done", task.IsCompleted ? 1 : 0), ("@rule", task.RepeatRule), ("@tag", task.Tag),
        ("@note", task.Note), ("@order", task.SortOrder), ("@created", task.CreatedAt)
    };

    /// <summary>
    /// The two callers below pass a fixed WHERE fragment. Rows come back by sort_order, and rows
    /// with equal sort_order are ordered by id.
    /// </summary>
    private List<TaskItem> Query(string where)
    {
        var list = new List<TaskItem>();
        using var conn = Open();
        using var cmd = Command(conn, $"SELECT {Columns} FROM tasks WHERE {where} ORDER BY sort_order, id", []);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Nullable text columns are checked with IsDBNull first, so they come back as null
            // rather than failing in GetString.
            list.Add(new TaskItem
            {
                Id = r.GetInt64(0),
                Title = r.GetString(1),
                Category = r.GetString(2),
                DueDate = r.IsDBNull(3) ? null : r.GetString(3),
                IsCompleted = r.GetInt64(4) != 0,
                RepeatRule = r.IsDBNull(5) ? null : r.GetString(5),
                Tag = r.IsDBNull(6) ? null : r.GetString(6),
                Note = r.IsDBNull(7) ? null : r.GetString(7),
                SortOrder = r.GetInt32(8),
                CreatedAt = r.GetDateTime(9)
            });
        }
        return list;
    }

    /// <summary>アーカイブ以外の全タスク（SortOrder順、同順はId順）</summary>
    public List<TaskItem> GetAllTasks() => Query("is_archived = 0");

    public List<TaskItem> GetArchivedTasks() => Query("is_archived = 1");

    /// <summary>カテゴリの末尾に追加し、新しいIdを返す</summary>
    public long Insert(TaskItem task)
    {
        // CreatedAt is stamped here, overwriting whatever the caller set, and is bound as
        // @created.
        task.CreatedAt = DateTime.Now;
        using var conn = Open();
        // sort_order is computed inside the INSERT as one past the highest in the same category,
        // or 0 for an empty category, so a new task lands at the end of its category. The @id and
        // @order values from TaskParameters are not referenced. last_insert_rowid is read on the
        // same connection, because SQLite tracks it per connection.
        using var cmd = Command(conn, @"INSERT INTO tasks (title, category, due_date, is_completed, repeat_rule, tag, note, sort_order, created_at)
            VALUES (@title, @category, @due, @done, @rule, @tag, @note,
                (SELECT COALESCE(MAX(sort_order) + 1, 0) FROM tasks WHERE category = @category), @created);
            SELECT last_insert_rowid();", TaskParameters(task));
        // The scalar is the trailing SELECT's new id. The task's own Id property is not set here.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Idの行の全フィールドを書き戻す</summary>
    public void Update(TaskItem task)
    {
        // Every stored field except is_archived is overwritten from the object, so an archived
        // task stays archived.
        Execute(@"UPDATE tasks SET title = @title, category = @category, due_date = @due, is_completed = @done,
            repeat_rule = @rule, tag = @tag, note = @note, sort_order = @order, created_at = @created WHERE id = @id",
            TaskParameters(task));
    }

    /// <summary>
    /// Removes the row outright; ReInsert is how a deleted task comes back.
    /// </summary>
    public void Delete(long id) => Execute("DELETE FROM tasks WHERE id = @id", ("@id", id));

    /// <summary>スナップショットを元のIdで戻す（削除済みでもアーカイブ済みでも）</summary>
    public void ReInsert(TaskItem task)
    {
        // INSERT OR REPLACE with the explicit id replaces an existing row of that id entirely, or
        // recreates a deleted one under the same id. is_archived is forced to 0, so the restored
        // task shows in GetAllTasks.
        Execute($"INSERT OR REPLACE INTO tasks ({Columns}, is_archived) VALUES (@id, @title, @category, @due, @done, @rule, @tag, @note, @order, @created, 0)",
            TaskParameters(task));
    }

    /// <summary>
    /// 1 - is_completed flips 0 to 1 and 1 to 0 in one statement. An unknown id matches no row and
    /// changes nothing.
    /// </summary>
    public void ToggleCompleted(long id) => Execute("UPDATE tasks SET is_completed = 1 - is_completed WHERE id = @id", ("@id", id));

    public void UpdateCategory(long id, string category) =>
        Execute("UPDATE tasks SET category = @category WHERE id = @id", ("@id", id), ("@category", category));

    /// <summary>
    /// Each pair runs as its own statement on its own connection. An empty list does nothing.
    /// </summary>
    public void UpdateSortOrders(List<(long Id, int Order)> orders)
    {
        foreach (var (id, order) in orders)
            Execute("UPDATE tasks SET sort_order = @order WHERE id = @id", ("@id", id), ("@order", order));
    }

    /// <summary>完了済みタスクをアーカイブへ移す</summary>
    public void ClearCompleted() => Execute("UPDATE tasks SET is_archived = 1 WHERE is_completed = 1 AND is_archived = 0");

    /// <summary>
    /// Only the flag changes; category and sort order stay as they were.
    /// </summary>
    public void Unarchive(long id) => Execute("UPDATE tasks SET is_archived = 0 WHERE id = @id", ("@id", id));

    /// <summary>アーカイブを完全削除し、削除件数を返す</summary>
    public int PurgeArchived() => Execute("DELETE FROM tasks WHERE is_archived = 1");

    /// <summary>
    /// 期限日から見て今より近いカテゴリがあれば移す（未完了・日付ありのみ）。移した件数を返す
    /// </summary>
    public int PromoteTasks()
    {
        // GetAllTasks leaves out archived rows, so they are never promoted.
        int count = 0;
        foreach (var task in GetAllTasks())
        {
            // Done tasks, undated tasks and tasks whose date cannot be parsed are skipped.
            if (task.IsCompleted || task.DueDate == null || !DateTime.TryParse(task.DueDate, out var due)) continue;
            var target = DateParser.ClassifyCategory(due);
            // A task moves only toward a nearer category. A SOMEDAY task due today gets target
            // TODAY, index 0 against 3, and moves. A TODAY task due in three weeks gets SOMEDAY, 3
            // against 0, and stays. A category missing from CategoryOrder has index -1, which no
            // target is below, so such a task never moves.
            if (Array.IndexOf(CategoryOrder, target) < Array.IndexOf(CategoryOrder, task.Category))
            {
                UpdateCategory(task.Id, target);
                count++;
            }
        }
        return count;
    }
}
