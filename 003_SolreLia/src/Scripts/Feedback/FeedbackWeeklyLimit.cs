/*
 * Keeps a client-side count of feedback submissions per ISO week in a small JSON file under the
 * base directory, capped at MaxPerWeek. The stored year and week tag the count. When they differ
 * from the current ISO week, GetUsedThisWeek reads the count as zero and TryConsume resets it
 * before incrementing. Read and write errors are logged and treated as an empty state.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolreLia.Scripts.Feedback;

/// <summary>
/// 反馈周限额管理（UI 显示与阻拦用）。
///
/// 状态文件：{exeDir}/Config/feedback_state.json，内容
/// { "IsoYear": 2026, "IsoWeek": 28, "Count": 5 }
/// </summary>
public static class FeedbackWeeklyLimit
{
    public const int MaxPerWeek = 15;
    private const string StateRelativePath = @"Config\feedback_state.json";

    private static string GetPath()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StateRelativePath);
    }

    /// <summary>返回 (ISO 周所在 ISO 年, 周数)。年与周都取自 ISOWeek（边界年安全）。</summary>
    private static (int isoYear, int isoWeek) GetCurrentIsoWeek()
    {
        // Local time is used, so the week rolls over at local midnight between Sunday and Monday.
        var now = DateTime.Now;
        int week = System.Globalization.ISOWeek.GetWeekOfYear(now);
        // The ISO year can differ from the calendar year near New Year; e.g. some early-January
        // days fall in week 52 or 53 of the previous ISO year, so the year and the week must come
        // from the same API.
        int year = System.Globalization.ISOWeek.GetYear(now);
        return (year, week);
    }

    private static State Load()
    {
        try
        {
            string path = GetPath();
            // A missing file yields a State with all zeros, whose year never matches a real ISO
            // week, so it counts as nothing used.
            if (!File.Exists(path)) return new State();
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<State>(json) ?? new State();
        }
        catch (Exception ex)
        {
            Log.Logger.Error("Failed to load feedback weekly state", ex);
            return new State();
        }
    }

    private static void Save(State state)
    {
        try
        {
            string path = GetPath();
            string dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            Log.Logger.Error("Failed to save feedback weekly state", ex);
        }
    }

    /// <summary>
    /// 纯查询：返回当前周已使用的次数。
    /// 不修改状态。
    /// </summary>
    public static int GetUsedThisWeek()
    {
        var state = Load();
        var (isoYear, isoWeek) = GetCurrentIsoWeek();
        if (state.IsoYear != isoYear || state.IsoWeek != isoWeek)
            return 0;   // 状态过期，已滚动到新的周
        // Clamps a negative stored count to 0.
        return Math.Max(0, state.Count);
    }

    public static int GetRemainingThisWeek()
    {
        // E.g. 12 used gives 3 remaining; a hand-edited count above 15 still gives 0.
        return Math.Max(0, MaxPerWeek - GetUsedThisWeek());
    }

    /// <summary>
    /// 尝试消费一次配额。周过期则滚动重置。
    /// 返回 false 表示本周已超限。
    /// </summary>
    public static bool TryConsume()
    {
        // E.g. with a stored count of 15 for this week, it returns false and writes nothing; with
        // 14, it saves 15 and returns true.
        var state = Load();
        var (isoYear, isoWeek) = GetCurrentIsoWeek();
        if (state.IsoYear != isoYear || state.IsoWeek != isoWeek)
        {
            state.IsoYear = isoYear;
            state.IsoWeek = isoWeek;
            state.Count = 0;
        }

        if (state.Count >= MaxPerWeek) return false;
        state.Count++;
        // A failed save is only logged and the method still returns true, so that use is not
        // recorded in the file.
        Save(state);
        return true;
    }

    /// <summary>
    /// Properties are written in PascalCase and read case-sensitively, which matches the layout of
    /// the state file.
    /// </summary>
    private sealed class State
    {
        public int IsoYear { get; set; }
        public int IsoWeek { get; set; }
        public int Count { get; set; }
    }
}
