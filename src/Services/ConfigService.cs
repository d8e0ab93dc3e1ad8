/*
 * Keeps application settings as indented UTF-8 JSON in a per-user application-data folder and
 * mirrors the start-with-Windows choice in the current user's Run registry key. The constructor
 * loads the file once into _config. Every setter clamps or stores its value in that one in-memory
 * object and then writes the whole file back, so callers reading Config always see the latest
 * values. Tag colours are stored by colour name, and GetTagColor turns a name into RGB through the
 * palette in TagHelper. Load and save failures are swallowed, so the app keeps running on
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace tsk.Services;

/// <summary>
/// アプリ設定をJSONで永続化（透明度・リマインド時刻）
/// </summary>
public class ConfigService
{
    private readonly string _filePath;
    private AppConfig _config;
    private const string REG_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The same text names the application-data folder and the Run registry value.
    /// </summary>
    private const string REG_VALUE = "tsk";

    public ConfigService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), REG_VALUE);
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "config.json");
        // Load reads _filePath, so it has to run after the path is assigned.
        _config = Load();
    }

    public AppConfig Config => _config;

    private AppConfig Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath, Encoding.UTF8);
                var config = JsonSerializer.Deserialize<AppConfig>(json);
                if (config != null)
                {
                    // If the JSON sets TagColors to null it is replaced with an empty dictionary,
                    // because the tag methods below index it without null checks.
                    if (config.TagColors == null)
                        config.TagColors = new Dictionary<string, string>();
                    return config;
                }
            }
        }
        catch
        {
            // 破損時はデフォルトを返す
        }
        // Reached when the file is missing, cannot be read, is not valid JSON, or deserializes to
        // null.
        return new AppConfig();
    }

    public void Save()
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_config, options);
            // Rewrites the whole file each time. If the write fails, the in-memory value has still
            // changed but is not persisted.
            File.WriteAllText(_filePath, json, Encoding.UTF8);
        }
        catch
        {
            // 保存失敗は無視（UIは動作する）
        }
    }

    public void SetOpacity(int value)
    {
        // Out-of-range input is pulled to the nearest bound: 30 becomes 50 and 120 becomes 100.
        _config.Opacity = Math.Clamp(value, 50, 100);
        Save();
    }

    public void SetFontSize(int value)
    {
        _config.FontSize = Math.Clamp(value, 8, 24);
        Save();
    }

    public void SetTodayReminder(int hour, int minute)
    {
        _config.TodayReminderHour = Math.Clamp(hour, 0, 23);
        _config.TodayReminderMinute = Math.Clamp(minute, 0, 59);
        Save();
    }

    public void SetWeekReminderDay(string day)
    {
        // Stored without checks. Any value other than the seven English day names falls back to
        // Friday in the two getters below.
        _config.WeekReminderDay = day;
        Save();
    }

    public void SetWeekReminder(int hour, int minute)
    {
        _config.WeekReminderHour = Math.Clamp(hour, 0, 23);
        _config.WeekReminderMinute = Math.Clamp(minute, 0, 59);
        Save();
    }

    public void SetAutoStart(bool enable)
    {
        _config.AutoStart = enable;
        // The flag is saved before the registry is touched, so it persists even when the registry
        // write fails or the executable is not found.
        Save();

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REG_KEY, true);
            if (key == null) return;

            if (enable)
            {
                // BaseDirectory ends with a separator, so plain concatenation forms the full path.
                // The quotes written below keep a path with spaces as one command.
                var exePath = AppDomain.CurrentDomain.BaseDirectory + "tsk.exe";
                if (File.Exists(exePath))
                    key.SetValue(REG_VALUE, $"\"{exePath}\"");
            }
            else
            {
                // Passing false makes a missing value a no-op instead of an exception.
                key.DeleteValue(REG_VALUE, false);
            }
        }
        catch
        {
        }
    }

    public DayOfWeek GetWeekReminderDayOfWeek()
    {
        // Unknown or null values map to Friday, the same default ReminderService starts with.
        return _config.WeekReminderDay switch
        {
            "Monday" => DayOfWeek.Monday,
            "Tuesday" => DayOfWeek.Tuesday,
            "Wednesday" => DayOfWeek.Wednesday,
            "Thursday" => DayOfWeek.Thursday,
            "Friday" => DayOfWeek.Friday,
            "Saturday" => DayOfWeek.Saturday,
            "Sunday" => DayOfWeek.Sunday,
            _ => DayOfWeek.Friday
        };
    }

    public string GetWeekReminderDayJapanese()
    {
        return _config.WeekReminderDay switch
        {
            "Monday" => "月曜",
            "Tuesday" => "火曜",
            "Wednesday" => "水曜",
            "Thursday" => "木曜",
            "Friday" => "金曜",
            "Saturday" => "土曜",
            "Sunday" => "日曜",
            _ => "金曜"
        };
    }

    /// <summary>日本語の曜日文字列を英語に変換</summary>
    public static string? JapaneseToDayString(string jp)
    {
        // Accepts one-character, short and full day forms and returns null for anything else, so a
        // caller can reject the input before storing it.
        return jp switch
        {
            "月" or "月曜" or "月曜日" => "Monday",
            "火" or "火曜" or "火曜日" => "Tuesday",
            "水" or "水曜" or "水曜日" => "Wednesday",
            "木" or "木曜" or "木曜日" => "Thursday",
            "金" or "金曜" or "金曜日" => "Friday",
            "土" or "土曜" or "土曜日" => "Saturday",
            "日" or "日曜" or "日曜日" => "Sunday",
            _ => null
        };
    }
    /// <summary>
    /// This lookup also registers the tag: an unknown non-empty tag is stored as grey and saved, so
    /// it appears in GetAllTags afterwards. Null or empty tags are never stored.
    /// </summary>
    public string GetTagColorName(string? tag)
    {
        if (string.IsNullOrEmpty(tag)) return "グレー";
        if (_config.TagColors.ContainsKey(tag))
            return _config.TagColors[tag];

        // 未登録タグのデフォルトは常にグレー
        _config.TagColors[tag] = "グレー";
        Save();
        return "グレー";
    }

    /// <summary>タグの色（RGB）を取得</summary>
    public (byte R, byte G, byte B) GetTagColor(string? tag)
    {
        string colorName = GetTagColorName(tag);

        // A stored name that is missing from the palette, such as one set through SetTagColor,
        // falls through to DefaultColor, which equals the grey entry.
        foreach (var (name, r, g, b) in TagHelper.Palette)
        {
            if (name == colorName)
                return (r, g, b);
        }
        return TagHelper.DefaultColor;
    }

    public void SetTagColor(string tag, string colorName)
    {
        // The colour name is not checked against the palette.
        _config.TagColors[tag] = colorName;
        Save();
    }

    /// <summary>指定タグの色設定を削除（他のタグは維持）</summary>
    public void RemoveTagColor(string tag)
    {
        if (_config.TagColors.ContainsKey(tag))
        {
            _config.TagColors.Remove(tag);
            Save();
        }
    }

    /// <summary>登録済みの全タグ名を取得</summary>
    public List<string> GetAllTags()
    {
        // The keys are copied before sorting, so the dictionary itself is left unchanged.
        var tags = new List<string>(_config.TagColors.Keys);
        tags.Sort();
        return tags;
    }
}
