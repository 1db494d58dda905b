using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Utils;
using Xunit;

namespace Tests;

/// <summary>Moving the installed client, telling whether the game runs, and the language codes.</summary>
public class GameClientTests
{
    [Fact]
    public async Task Moving_the_client_copies_its_files_refuses_a_target_inside_and_cleans_the_source()
    {
        string version = Path.Combine(StandInSite.DataDirectory, "versions", "1.1.0");
        string source = StandInSite.NewTempDirectory();
        // The expected client files are every file of the 1.1.0 version folder, relative to it,
        // plus version.json; only these are compared between source and target.
        var clientFiles = Directory.EnumerateFiles(version, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(version, f)).Append("version.json").ToList();
        StandInSite.CopyVersion("1.1.0", source);
        // This file is not in that list, so the test can check that the move does not copy it and
        // the cleanup does not remove it.
        File.WriteAllText(Path.Combine(source, "notes.txt"), "not part of the client");
        string target = Path.Combine(StandInSite.NewTempDirectory(), "Game");

        // A target inside the source is refused, and no folder may be left behind there.
        Assert.False(await GameMigrationService.MigrateAsync(source, Path.Combine(source, "Inner")));
        Assert.False(Directory.Exists(Path.Combine(source, "Inner")));

        Assert.True(await GameMigrationService.MigrateAsync(source, target));
        foreach (var file in clientFiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), File.ReadAllBytes(Path.Combine(target, file)));
        Assert.False(File.Exists(Path.Combine(target, "notes.txt")));

        GameMigrationService.CleanupSourceGameFiles(source);
        // After cleanup, notes.txt must be the only entry left, so the cleanup removes the
        // client's files and folders and keeps foreign ones.
        Assert.Equal(["notes.txt"], Directory.EnumerateFileSystemEntries(source).Select(Path.GetFileName));
    }

    [Fact]
    public void Game_is_running_while_another_thread_holds_the_game_mutex()
    {
        Assert.False(GameMutex.IsGameRunningUsingMutex());
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // This thread owns the named mutex from the moment it creates it until release is set, and
        // ReleaseMutex has to run on this same owning thread.
        var game = new Thread(() =>
        {
            using var mutex = new Mutex(true, GameMutex.MutexName);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        game.Start();
        held.Wait();

        Assert.True(GameMutex.IsGameRunningUsingMutex());

        release.Set();
        game.Join();
        Assert.False(GameMutex.IsGameRunningUsingMutex());
    }

    [Fact]
    public void Language_codes_and_display_names_resolve_with_zh_CN_as_the_fallback()
    {
        Assert.Equal("en", LocalizationManager.ResolveLanguageCode("en"));
        Assert.Equal("en", LocalizationManager.ResolveLanguageCode("English"));
        Assert.Equal("zh-CN", LocalizationManager.ResolveLanguageCode("简体中文"));
        // A regional code that is not listed falls back to zh-CN, as null does.
        Assert.Equal("zh-CN", LocalizationManager.ResolveLanguageCode("en-US"));
        Assert.Equal("zh-CN", LocalizationManager.ResolveLanguageCode(null));
    }
}
