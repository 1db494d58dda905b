/*
 * Tests update rules in isolation. UpdatePathPlanner runs on an in-memory registry,
 * HttpRetryPolicy classes a range of exceptions, and HttpDownloader resumes a partial file from
 * the server.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using UpdateSystem.Models;
using UpdateSystem.Services;
using Xunit;

namespace Tests;

/// <summary>The rules under the game update: planning, what counts as transient, and resuming a download.</summary>
public class UpdateEngineTests
{
    /// <summary>
    /// The registry's latest version is 3, with a direct 1 to 3 patch costing 500 and a 1 to 2 to 3
    /// chain costing 100 + 100; only the full size changes between cases.
    /// </summary>
    private static ReleaseRegistry Registry(long fullSize) => new()
    {
        LatestVersion = "3",
        Releases = [new ReleaseInfo { Version = "3", FullDownloadSize = fullSize, FileManifestResource = "manifests/3.json" }],
        Patches =
        [
            new PatchInfo { FromVersion = "1", ToVersion = "3", DownloadSize = 500, PatchManifestResource = "patches/1_3.json" },
            new PatchInfo { FromVersion = "1", ToVersion = "2", DownloadSize = 100, PatchManifestResource = "patches/1_2.json" },
            new PatchInfo { FromVersion = "2", ToVersion = "3", DownloadSize = 100, PatchManifestResource = "patches/2_3.json" },
        ]
    };

    [Fact]
    public void Planner_takes_the_cheapest_chain_unless_the_full_install_is_smaller()
    {
        // With a full size of 300, the 200 chain beats both the 500 direct patch and the full
        // install, so the plan is the two-step chain.
        var patch = UpdatePathPlanner.Plan(Registry(fullSize: 300), "1");
        Assert.Equal("patch", patch.Strategy);
        Assert.Equal(new[] { "patches/1_2.json", "patches/2_3.json" }, patch.Steps.Select(s => s.ManifestResource));
        Assert.Equal((200L, 2, 200L), (patch.PatchChainSize!.Value, patch.PatchChainLength, patch.TotalDownloadSize));

        // With a full size of 150, the full install is cheaper than the 200 chain and is chosen;
        // PatchChainSize still reports the 200 the chain would have cost.
        var full = UpdatePathPlanner.Plan(Registry(fullSize: 150), "1");
        Assert.Equal("full", full.Strategy);
        Assert.Equal(UpdateStepKind.FullInstall, full.Steps.Single().Kind);
        Assert.Equal((150L, 200L), (full.TotalDownloadSize, full.PatchChainSize!.Value));

        // An empty or unlisted installed version has no patch starting from it, so the plan falls
        // back to the full manifest.
        foreach (var unknown in new[] { "", "0.9" })
            Assert.Equal("manifests/3.json", UpdatePathPlanner.Plan(Registry(fullSize: 300), unknown).Steps.Single().ManifestResource);

        // Already on the latest version, the plan has no steps.
        Assert.Empty(UpdatePathPlanner.Plan(Registry(fullSize: 300), "3").Steps);
    }

    [Fact]
    public void Transient_failures_are_timeouts_connection_failures_and_busy_servers()
    {
        // Transient cases are a cancellation caused by a timeout, socket errors inside HTTP or IO
        // exceptions, and statuses 408, 429 and 502.
        Assert.True(HttpRetryPolicy.IsTransient(new TaskCanceledException("timeout", new TimeoutException())));
        Assert.True(HttpRetryPolicy.IsTransient(new HttpRequestException("refused", new SocketException())));
        Assert.True(HttpRetryPolicy.IsTransient(new IOException("reset", new SocketException())));
        foreach (var status in new[] { HttpStatusCode.RequestTimeout, HttpStatusCode.TooManyRequests, HttpStatusCode.BadGateway })
            Assert.True(HttpRetryPolicy.IsTransient(new HttpRequestException("busy", null, status)));

        // Not transient: a 404, an IO error with no socket cause, and a cancellation with no
        // timeout inside it.
        Assert.False(HttpRetryPolicy.IsTransient(new HttpRequestException("missing", null, HttpStatusCode.NotFound)));
        Assert.False(HttpRetryPolicy.IsTransient(new IOException("disk full")));
        Assert.False(HttpRetryPolicy.IsTransient(new TaskCanceledException("cancelled by the user")));
    }

    [Fact]
    public async Task Download_resumes_a_partial_file_and_counts_each_byte_once()
    {
        string installer = Path.Combine(StandInSite.Root, "launcher", "SolreLiaSetup_1.0.0.exe");
        var expected = File.ReadAllBytes(installer);
        string part = Path.Combine(StandInSite.NewTempDirectory(), "setup.part");
        // The first 1000 bytes become the partial file, so only the rest should be fetched.
        File.WriteAllBytes(part, expected[..1000]);

        long streamed = 0, credited = 0;
        // The two callbacks count separately: streamed receives bytes from the network, credited
        // receives bytes already on disk.
        var context = new DownloadContext(null, n => streamed += n, n => credited += n);
        var downloader = new HttpDownloader(new HttpClient(), "http://launcher.example/launcher/");
        await downloader.DownloadToFileAsync("SolreLiaSetup_1.0.0.exe", part, context);

        Assert.Equal(expected, File.ReadAllBytes(part));
        // For a 5000-byte installer this gives credited 1000 and streamed 4000, whose sum is the
        // file length, so no byte is counted twice.
        Assert.Equal((1000L, expected.Length - 1000L), (credited, streamed));
    }
}
