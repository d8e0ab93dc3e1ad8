/*
 * Reads a leading date or repeat word from task input, as the help screen lists them, and returns
 * the rest as the title (a #tag stays in it for TagHelper). Weeks start on Monday. A task with a
 * due date is filed by ClassifyCategory; one without goes to SOMEDAY.
 */
using System;
using System.Text.RegularExpressions;

namespace tsk.Parsers;

/// <summary>Parse の結果</summary>
public class ParseResult
{
    public string Title { get; set; } = "";
    public string Category { get; set; } = "SOMEDAY";
    public DateTime? DueDate { get; set; }
    public string? RepeatRule { get; set; }
}

/// <summary>
/// 日付・繰り返し指定の解析
/// </summary>
public class DateParser
{
    /// <summary>曜日文字（月曜始まり）</summary>
    private const string WeekdayChars = "月火水木金土日";

    public ParseResult Parse(string text)
    {
        var parts = text.Split(' ', 2);
        if (parts.Length == 2)
        {
            var (due, rule) = ParseWord(parts[0], DateTime.Today);
            if (due.HasValue)
            {
                return new ParseResult
                {
                    Title = parts[1].Trim(),
                    Category = ClassifyCategory(due.Value),
                    DueDate = due,
                    RepeatRule = rule
                };
            }
        }
        // 日付指定なし
        return new ParseResult { Title = text };
    }

    /// <summary>先頭の単語を日付（と繰り返しルール）に変換。日付語でなければ (null, null)</summary>
    private static (DateTime? due, string? rule) ParseWord(string word, DateTime today)
    {
        var monday = WeekStart(today);
        var monthEnd = DayInMonth(today, 31);

        switch (word)
        {
            case "来週": return (monday.AddDays(7), null);
            case "今月末":
            case "月末": return (monthEnd, null);
            case "来月末": return (DayInMonth(today.AddMonths(1), 31), null);
            case "毎日": return (today, "daily");
            case "毎月末": return (monthEnd, "monthly:end");
        }

        // 0502 → 今年の5/2（存在しない日付は日付語ではない）
        if (Regex.IsMatch(word, @"^[0-9]{4}$"))
        {
            int month = int.Parse(word.Substring(0, 2)), day = int.Parse(word.Substring(2, 2));
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(today.Year, month))
                return (null, null);
            return (new DateTime(today.Year, month, day), null);
        }

        // 3d → 3日後 / 2w → 2週間後
        var m = Regex.Match(word, @"^([0-9]+)([dw])$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var n))
            return (today.AddDays(m.Groups[2].Value == "w" ? n * 7 : n), null);

        // 金 → 今週の金曜
        if (word.Length == 1 && WeekdayChars.Contains(word))
            return (monday.AddDays(WeekdayChars.IndexOf(word)), null);

        // 毎週金 → 次の金曜（今日を含む）
        if (word.Length == 3 && word.StartsWith("毎週") && WeekdayChars.Contains(word[2]))
        {
            var due = today;
            while (WeekdayChars[((int)due.DayOfWeek + 6) % 7] != word[2])
                due = due.AddDays(1);
            return (due, "weekly:" + (int)due.DayOfWeek);
        }

        // 毎月15 → 次の15日（今日を含む、短い月は月末）
        m = Regex.Match(word, @"^毎月([0-9]{1,2})$");
        int target = m.Success ? int.Parse(m.Groups[1].Value) : 0;
        if (target >= 1 && target <= 31)
        {
            var due = DayInMonth(today, target);
            if (due < today) due = DayInMonth(today.AddMonths(1), target);
            return (due, "monthly:" + target);
        }

        return (null, null);
    }

    /// <summary>その月のday日（月の日数を超える分は月末日）</summary>
    private static DateTime DayInMonth(DateTime month, int day) =>
        new(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));

    /// <summary>その日を含む週の月曜日</summary>
    private static DateTime WeekStart(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>
    /// 期限日からカテゴリを判定: 今日以前 TODAY、今週（日曜まで）WEEK、来週 NEXT、それ以降 SOMEDAY
    /// </summary>
    public static string ClassifyCategory(DateTime date)
    {
        var today = DateTime.Today;
        var nextMonday = WeekStart(today).AddDays(7);
        if (date.Date <= today) return "TODAY";
        if (date.Date < nextMonday) return "WEEK";
        if (date.Date < nextMonday.AddDays(7)) return "NEXT";
        return "SOMEDAY";
    }
}
