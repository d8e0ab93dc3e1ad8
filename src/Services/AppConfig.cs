/*
 * A plain settings container: every value is a public read-write property with an initializer
 * default. A fresh instance is therefore a complete configuration, and both collections start
 * empty rather than null.
 */
using System.Collections.Generic;

namespace tsk.Services
{
    public class AppConfig
    {
        public string Theme { get; set; } = "Green";
        public string Hotkey { get; set; } = "Ctrl+Alt+T";
        public int Opacity { get; set; } = 85;
        public bool AutoStart { get; set; } = false;
        public int TodayReminderHour { get; set; } = 17;
        public int TodayReminderMinute { get; set; } = 0;
        public string WeekReminderDay { get; set; } = "Friday";
        public int WeekReminderHour { get; set; } = 17;
        public int WeekReminderMinute { get; set; } = 0;
        public int FontSize { get; set; } = 13; // 通常テキストサイズ（11/13/18）
        public Dictionary<string, string> TagColors { get; set; } = new(); // tag→カラー名
        public List<string> InputHistory { get; set; } = new(); // 入力履歴（最新5件）
    }
}
