/*
 * Separates a trailing #tag from task input text and holds the fixed colour palette that
 * ConfigService looks colour names up in.
 */
using System;
using System.Text.RegularExpressions;

namespace tsk.Services;

/// <summary>
/// タグ管理ユーティリティ
/// </summary>
public static class TagHelper
{
    /// <summary>テキストから #タグ を抽出し、タグと残りテキストを返す</summary>
    public static (string text, string? tag) ExtractTag(string input)
    {
        if (string.IsNullOrEmpty(input)) return (input, null);

        string? tag = null;
        string text = input;

        // Only the last '#' is considered. For example, "buy milk #home" gives ("buy milk",
        // "home").
        int hashIndex = input.LastIndexOf('#');
        if (hashIndex >= 0)
        {
            string tagCandidate = input.Substring(hashIndex + 1).Trim();

            // Only a space ends the tag. Other whitespace stays part of it.
            int spaceIndex = tagCandidate.IndexOf(' ');
            if (spaceIndex >= 0)
                tagCandidate = tagCandidate.Substring(0, spaceIndex);

            // Input such as "abc #" has an empty candidate, so no tag is returned and the text is
            // unchanged.
            if (tagCandidate.Length > 0)
            {
                tag = tagCandidate;
                string tagWithHash = "#" + tagCandidate;
                // Every whole "#tag" word is removed, including earlier ones, but not a longer
                // hashtag that starts with it; Trim only clears the ends.
                text = Regex.Replace(input, Regex.Escape(tagWithHash) + @"(?!\S)", "").Trim();
            }
        }

        return (text, tag);
    }

    /// <summary>カラーパレット（10色）</summary>
    public static readonly (string name, byte r, byte g, byte b)[] Palette = new[]
    {
        ("シアン",    (byte)100, (byte)220, (byte)220),
        ("ラベンダー", (byte)180, (byte)150, (byte)255),
        ("コーラル",  (byte)240, (byte)140, (byte)120),
        ("サンド",    (byte)220, (byte)200, (byte)140),
        ("ミント",    (byte)120, (byte)220, (byte)170),
        ("ローズ",    (byte)220, (byte)140, (byte)180),
        ("スカイ",    (byte)120, (byte)170, (byte)240),
        ("ピーチ",    (byte)240, (byte)180, (byte)140),
        ("ライム",    (byte)180, (byte)230, (byte)100),
        ("グレー",    (byte)170, (byte)170, (byte)170),
    };

    /// <summary>
    /// Equal to the grey entry, so unknown names look the same as untagged items.
    /// </summary>
    public static (byte r, byte g, byte b) DefaultColor = (170, 170, 170);
}
