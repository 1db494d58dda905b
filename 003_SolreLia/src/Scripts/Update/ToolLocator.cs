/*
 * Finds the hpatchz.exe patch tool. It first climbs from the application's base directory through
 * at most eight directories, checking Tools/hdiffpatch in each, and then scans the PATH entries;
 * the first file that exists is returned, and null means neither search found it.
 */
using System;
using System.IO;

namespace SolreLia.Scripts.Update;

/// <summary>定位随更新器分发的增量补丁工具 hpatchz.exe。</summary>
internal static class ToolLocator
{
    private const int MaxSearchDepth = 8;

    /// <summary>从程序目录起逐级向上查找 Tools/hdiffpatch 目录，再回退到 PATH，未找到时返回 null。</summary>
    public static string? FindHPatch()
    {
        return Find("hpatchz.exe");
    }

    private static string? Find(string exeName)
    {
        DirectoryInfo start = new(AppContext.BaseDirectory);
        DirectoryInfo? cursor = start;
        // Depth 0 is the base directory itself. From bin/Release/app, the probes are
        // bin/Release/app/Tools/hdiffpatch, then bin/Release/Tools/hdiffpatch and so on, stopping
        // early at the root, where Parent is null.
        for (int depth = 0; depth < MaxSearchDepth && cursor is not null; depth++, cursor = cursor.Parent)
        {
            string bundled = Path.Combine(cursor.FullName, "Tools", "hdiffpatch", exeName);
            if (File.Exists(bundled))
            {
                return bundled;
            }
        }

        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Any exception while building or probing one entry skips only that entry.
            try
            {
                string candidate = Path.Combine(directory.Trim(), exeName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
