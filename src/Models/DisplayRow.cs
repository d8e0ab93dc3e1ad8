/*
 * One line of the task list as MainViewModel builds it: a category header, a task, or the
 * expanded note under a task. Memo rows carry the same Task as the task row above them.
 */
namespace tsk.Models;

/// <summary>
/// 表示用の1行
/// </summary>
public class DisplayRow
{
    public enum RowType { Header, Task, Memo }

    public RowType Type { get; set; }
    /// <summary>Reload sets the label first and then again with the visible count.</summary>
    public string HeaderText { get; set; } = "";
    public string? MemoText { get; set; }
    public TaskItem? Task { get; set; }
    public bool IsSelected { get; set; }
    public bool IsOverdue => Task != null && Task.OverdueDays >= 0;

    /// <summary>ヘッダー行の表示文字列</summary>
    public string ToDisplayString() => HeaderText;
}
