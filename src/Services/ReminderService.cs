/*
 * Decides on each call whether to send reminders. Within the TODAY hour and minute it sends the
 * TODAY reminder at most once per day, and within the WEEK hour and minute on the configured
 * weekday it sends the WEEK reminder at most once that day. The last-sent dates stop repeats when
 * Check runs more than once during a minute.
 */
using System;
using System.Linq;
using tsk.Data;
using tsk.Models;

namespace tsk.Services;

/// <summary>
/// 定時リマインド通知サービス
/// 指定時刻になるとTODAY・WEEKの未完了タスクを通知
/// </summary>
public class ReminderService
{
    private readonly DatabaseHelper _db;
    private readonly NotificationService _notification;
    private DateTime? _lastTodayNotifyDate;
    private DateTime? _lastWeekNotifyDate;

    public int ReminderHour { get; set; } = 17;
    public int ReminderMinute { get; set; } = 0;
    public DayOfWeek WeekReminderDay { get; set; } = DayOfWeek.Friday;
    public int WeekReminderHour { get; set; } = 17;
    public int WeekReminderMinute { get; set; } = 0;

    public ReminderService(DatabaseHelper db)
    {
        _db = db;
        _notification = new NotificationService();
    }

    /// <summary>
    /// リマインドチェック（1分ごと呼ばれる）
    /// 各指定時刻の1分間だけ通知を送信
    /// </summary>
    public void Check()
    {
        var now = DateTime.Now;
        // If Check is not called during the exact minute, that day's reminder does not fire.
        bool todayTime = now.Hour == ReminderHour && now.Minute == ReminderMinute;
        bool weekTime = now.DayOfWeek == WeekReminderDay && now.Hour == WeekReminderHour && now.Minute == WeekReminderMinute;
        if (!todayTime && !weekTime)
            return;

        var today = DateTime.Today;

        var tasks = _db.GetAllTasks();

        // TODAY通知
        if (todayTime && _lastTodayNotifyDate != today)
        {
            // The list is read again on each call so it reflects tasks completed since the last
            // call.
            var todayPending = tasks.Where(t => t.Category == "TODAY" && !t.IsCompleted).ToList();
            if (todayPending.Count > 0)
            {
                _notification.NotifyTodayTasks(todayPending);
                // The date is recorded only when something was sent. An empty list leaves later
                // calls in the same minute free to send if tasks are added.
                _lastTodayNotifyDate = today;
            }
        }

        // WEEK通知（指定曜日のみ）
        if (weekTime && _lastWeekNotifyDate != today)
        {
            var weekPending = tasks.Where(t => t.Category == "WEEK" && !t.IsCompleted).ToList();
            if (weekPending.Count > 0)
            {
                _notification.NotifyWeekTasks(weekPending);
                _lastWeekNotifyDate = today;
            }
        }
    }

    /// <summary>日付をリセット（翌日通知を受け取るために）</summary>
    public void ResetFlags()
    {
        // Clearing both dates allows another notification if Check runs again in the matching
        // minute.
        _lastTodayNotifyDate = null;
        _lastWeekNotifyDate = null;
    }
}
