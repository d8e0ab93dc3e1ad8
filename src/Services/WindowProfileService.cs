/*
 * Remembers the window's position and size as JSON in the per-user application-data folder.
 * RestorePosition does nothing until a file has been saved. Read and write failures are
 * swallowed, so the window keeps the size from its markup.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace tsk.Services;

/// <summary>
/// ウィンドウ位置・サイズの保存/復元
/// </summary>
public class WindowProfileService
{
    private record Profile(double Left, double Top, double Width, double Height);

    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tsk", "window.json");

    public void RestorePosition(Window window)
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var p = JsonSerializer.Deserialize<Profile>(File.ReadAllText(_filePath));
            if (p == null) return;
            window.Left = p.Left;
            window.Top = p.Top;
            window.Width = p.Width;
            window.Height = p.Height;
        }
        catch
        {
            // 破損時は既定の位置のまま
        }
    }

    public void SavePosition(Window window)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(new Profile(window.Left, window.Top, window.Width, window.Height)));
        }
        catch
        {
            // 保存失敗は無視
        }
    }
}
