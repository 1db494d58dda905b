/*
 * Plain data holder describing one available update release; its string properties start empty
 * rather than null and its numbers at zero.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Updater;

public class UpdateInfo
{
    public int VersionCode { get; set; }
    public string Version { get; set; } = "";
    public string Md5 { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public long FileSize { get; set; }
}
