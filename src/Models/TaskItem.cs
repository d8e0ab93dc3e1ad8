/*
 * One task as stored in the database. DueDate is kept as yyyy-MM-dd text, and the derived
 * properties below turn it into what the list, the CSV file and the notifications show. Clone
 * copies every field, so an undo snapshot is unaffected by later changes to the original.
 */
using System;
using System.Globalization;

namespace tsk.Models;

/// <summary>
/// タスク1件
/// </summary>
public class TaskItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>TODAY / WEEK / NEXT / SOMEDAY</summary>
    public string Category { get; set; } = "SOMEDAY";
    public string? DueDate { get; set; }
    public bool IsCompleted { get; set; }
    /// <summary>daily / weekly:N / monthly:N / monthly:end</summary>
    public string? RepeatRule { get; set; }
    public string? Tag { get; set; }
    public string? Note { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>期限日（DueDateが読めなければnull）</summary>
    private DateTime? Due =>
        DateTime.TryParseExact(DueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// The due date as MMdd, or "----" without one; CsvService.Import reads this same form back.
    /// </summary>
    public string DisplayDate => Due?.ToString("MMdd") ?? "----";

    /// <summary>
    /// Days since the due date for an open task that is past due, so a task due yesterday gives
    /// 1; -1 when it is done, undated or not yet due.
    /// </summary>
    public int OverdueDays
    {
        get
        {
            if (IsCompleted || Due == null || Due.Value >= DateTime.Today) return -1;
            return (DateTime.Today - Due.Value).Days;
        }
    }

    public string RepeatIcon => string.IsNullOrEmpty(RepeatRule) ? "" : "🔁";

    /// <summary>Undo用のコピー（全フィールドが値か不変の文字列なので浅いコピーで足りる）</summary>
    public TaskItem Clone() => (TaskItem)MemberwiseClone();
}
