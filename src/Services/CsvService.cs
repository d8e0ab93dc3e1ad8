/*
 * Writes every task from DatabaseHelper to a dated CSV file in the app-data folder and reads such
 * files back, inserting only rows whose date-and-title pair is not already present. Export turns
 * categories and completion into Japanese labels, and Import maps them back, defaulting to
 * SOMEDAY. Dates are written as DisplayDate produces them but are read back only in a four-digit
 * month-day form. ParseCsvLine undoes EscapeCsv for fields that fit on one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using tsk.Data;
using tsk.Models;

namespace tsk.Services;

/// <summary>
/// CSVエクスポート/インポート
/// </summary>
public class CsvService
{
    private readonly DatabaseHelper _db;

    public CsvService(DatabaseHelper db)
    {
        _db = db;
    }

    /// <summary>
    /// 全タスクをCSVにエクスポート
    /// 戻り値: エクスポートしたファイル名
    /// </summary>
    public string Export()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "tsk");
        Directory.CreateDirectory(dir);

        // One file per day, so exporting twice on the same day overwrites the earlier file.
        var fileName = $"tsk_{DateTime.Today:yyyyMMdd}.csv";
        var filePath = Path.Combine(dir, fileName);

        var tasks = _db.GetAllTasks();
        var sb = new StringBuilder();
        sb.AppendLine("日付,カテゴリ,状態,タイトル");
        foreach (var t in tasks)
        {
            var date = t.DisplayDate;
            // Unknown categories are written unchanged, and Import turns them into SOMEDAY.
            var cat = t.Category switch
            {
                "TODAY" => "今日",
                "WEEK" => "今週",
                "SOMEDAY" => "いつか",
                _ => t.Category
            };
            var comp = t.IsCompleted ? "完了" : "未完了";
            var title = EscapeCsv(t.Title);
            sb.AppendLine($"{date},{cat},{comp},{title}");
        }

        // UTF8Encoding(true) writes a byte-order mark, so readers that look for one detect UTF-8.
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
        return fileName;
    }

    private string EscapeCsv(string value)
    {
        // CSV特殊文字をエスケープ
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }

    /// <summary>
    /// CSVからタスクをインポート
    /// 戻り値: (インポート件数, スキップ件数)
    /// </summary>
    public (int imported, int skipped) Import(string filePath)
    {
        // A missing file returns (0, 0), the same result as an empty one.
        if (!File.Exists(filePath)) return (0, 0);

        var existingTasks = _db.GetAllTasks();
        // 既存タスクのユニーク識別（日付+タイトルの組み合わせ）
        var existingKeys = new HashSet<string>();
        // Existing keys are built from DisplayDate, so a CSV date column matches only when it has
        // that same text form.
        foreach (var t in existingTasks)
            existingKeys.Add(MakeKey(t.DisplayDate, t.Title));

        var lines = File.ReadAllLines(filePath, Encoding.UTF8);
        int imported = 0;
        int skipped = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            // The header is skipped only when it is the first line.
            if (i == 0 && lines[i].StartsWith("日付")) continue; // ヘッダー行

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            var parsed = ParseCsvLine(line);
            // Rows with fewer than four fields are dropped without being counted as imported or
            // skipped. Fields beyond the fourth are ignored.
            if (parsed.Length < 4) continue;

            var dateStr = parsed[0].Trim();
            var catJa = parsed[1].Trim();
            var statusJa = parsed[2].Trim();
            var titleStr = parsed[3].Trim();
            var key = MakeKey(dateStr, titleStr);

            // 重複チェック
            if (existingKeys.Contains(key))
            {
                skipped++;
                continue;
            }

            // カテゴリ変換
            string category = catJa switch
            {
                "今日"     => "TODAY",
                "今週"     => "WEEK",
                "いつか"   => "SOMEDAY",
                _          => "SOMEDAY"
            };

            // 日付変換
            string? dueDate = null;
            // Only a month-day form is read, with the current year added. For example, "0230"
            // gives month 2 and day 30, which passes the 1 to 31 check but exceeds DaysInMonth, so
            // the task gets no due date.
            if (dateStr != "----" && dateStr.Length == 4)
            {
                if (int.TryParse(dateStr.Substring(0, 2), out int month) &&
                    int.TryParse(dateStr.Substring(2, 2), out int day) &&
                    month >= 1 && month <= 12 && day >= 1 && day <= 31)
                {
                    int year = DateTime.Today.Year;
                    if (day <= DateTime.DaysInMonth(year, month))
                    {
                        var d = new DateTime(year, month, day);
                        dueDate = d.ToString("yyyy-MM-dd");
                    }
                }
            }

            var task = new TaskItem
            {
                Title = titleStr,
                Category = category,
                DueDate = dueDate,
                IsCompleted = statusJa == "完了"
            };

            _db.Insert(task);
            // Adding the key here makes a second identical row in the same file count as skipped.
            existingKeys.Add(key);
            imported++;
        }

        return (imported, skipped);
    }

    private string MakeKey(string? date, string title)
    {
        // A null date is keyed as "----", the same text Import treats as having no date.
        return $"{date ?? "----"}|{title}";
    }

    /// <summary>CSV行をパース（ダブルクォート対応）</summary>
    private string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuote = false;
        var current = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes, a doubled quote adds one literal quote and skips its partner, a
            // single quote ends quoting, and commas are kept as text.
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuote = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                // A quote outside quoting starts quoting even in the middle of a field.
                if (c == '"')
                {
                    inQuote = true;
                }
                else if (c == ',')
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }
        // The last field is added after the loop, so "a,b," gives three fields with the last one
        // empty.
        result.Add(current.ToString());

        return result.ToArray();
    }
}
