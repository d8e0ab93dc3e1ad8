/*
 * Builds and shows Windows toast notifications for pending TODAY and THIS WEEK tasks, each
 * carrying an action=open argument for activation handling. Every public show method follows one
 * pattern: a heading with the count, then up to three titles, then a line giving how many more
 * there are. The Notify methods take task objects and count the list, while the Show methods take
 * a separate count plus titles. Cleanup clears this app's toast history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using tsk.Models;

namespace tsk.Services;

/// <summary>
/// Windowsトースト通知（Microsoft.Toolkit.Uwp.Notifications使用）
/// </summary>
public class NotificationService
{
    /// <summary>TODAY未完了タスク件数をトースト通知</summary>
    public void NotifyTodayTasks(List<TaskItem> tasks)
    {
        var builder = new ToastContentBuilder()
            .AddArgument("action", "open")
            .AddText($"📋 TODAY: {tasks.Count}件の未完了タスク");

        // With five tasks this gives three bullet lines plus a remainder line of 2. An empty list
        // adds no second text.
        string lines = "";
        for (int i = 0; i < Math.Min(tasks.Count, 3); i++)
            lines += $"・{tasks[i].Title}\n";
        // The remainder line has no trailing newline. When there are three or fewer tasks, TrimEnd
        // removes only the newline after the last title.
        if (tasks.Count > 3) lines += $"…他 {tasks.Count - 3}件";

        if (lines.Length > 0)
            builder.AddText(lines.TrimEnd('\n'));

        builder.Show();
    }

    /// <summary>THIS WEEK未完了タスク件数をトースト通知</summary>
    public void NotifyWeekTasks(List<TaskItem> tasks)
    {
        var builder = new ToastContentBuilder()
            .AddArgument("action", "open")
            .AddText($"📋 THIS WEEK: {tasks.Count}件の未完了タスク");

        string lines = "";
        for (int i = 0; i < Math.Min(tasks.Count, 3); i++)
            lines += $"・{tasks[i].Title}\n";
        if (tasks.Count > 3) lines += $"…他 {tasks.Count - 3}件";

        if (lines.Length > 0)
            builder.AddText(lines.TrimEnd('\n'));

        builder.Show();
    }

    /// <summary>タスクリストを通知文字列に整形</summary>
    private static string FormatTaskList(List<TaskItem> tasks)
    {
        var lines = new List<string>();
        foreach (var t in tasks.Take(5))
        {
            // An OverdueDays value of zero or more adds the overdue marker, and a negative value
            // omits it. At most five tasks are listed.
            var overdue = t.OverdueDays >= 0 ? $" ⚠+{t.OverdueDays}d" : "";
            var dateStr = t.DisplayDate;
            lines.Add($"・{dateStr} {t.Title}{overdue}");
        }
        if (tasks.Count > 5)
            lines.Add($"  …他{tasks.Count - 5}件");
        return string.Join("\n", lines);
    }

    /// <summary>アプリ終了時に通知をクリア</summary>
    public static void Cleanup()
    {
        try
        {
            // Failures while clearing are swallowed, so shutdown continues.
            ToastNotificationManagerCompat.History.Clear();
        }
        catch
        {
            // 通知クリア失敗は無視
        }
    }
    public void ShowTodayReminder(int count, List<string> taskTitles)
    {
        var builder = new ToastContentBuilder()
            .AddArgument("action", "open")
            .AddText($"📋 TODAY: {count}件の未完了タスク");

        int displayCount = Math.Min(taskTitles.Count, 3);
        string lines = "";
        for (int i = 0; i < displayCount; i++)
        {
            lines += $"・{taskTitles[i]}\n";
        }
        if (taskTitles.Count > 3)
        {
            lines += $"…他 {taskTitles.Count - 3}件";
        }
        if (lines.Length > 0)
        {
            builder.AddText(lines.TrimEnd('\n'));
        }

        builder.Show();
    }

    public void ShowWeekReminder(int count, List<string> taskTitles)
    {
        var builder = new ToastContentBuilder()
            .AddArgument("action", "open")
            .AddText($"📋 THIS WEEK: {count}件の未完了タスク");

        int displayCount = Math.Min(taskTitles.Count, 3);
        string lines = "";
        for (int i = 0; i < displayCount; i++)
        {
            lines += $"・{taskTitles[i]}\n";
        }
        if (taskTitles.Count > 3)
        {
            lines += $"…他 {taskTitles.Count - 3}件";
        }
        if (lines.Length > 0)
        {
            builder.AddText(lines.TrimEnd('\n'));
        }

        builder.Show();
    }
}
