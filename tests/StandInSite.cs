using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Log;
using StandIn;
using UpdateSystem.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One stand-in server for the whole run, started before any test: the product's HttpClients are
/// static and take HttpClient.DefaultProxy on their first request, so every host they name reaches it.
/// </summary>
internal static class StandInSite
{
    public static readonly FileManifestGenerator.Options StoreOptions = new() { ChunkSize = 16, LargeFileThreshold = 64 };

    public static string DataDirectory => Path.Combine(AppContext.BaseDirectory, "data");

    public static string Root { get; } = Path.Combine(Path.GetTempPath(), $"solrelia-tests-{Environment.ProcessId}");

    public static string Store => Path.Combine(Root, Publisher.StoreDirectory);

    public static StandInServer Server { get; private set; } = null!;

    /// <summary>The checkout, found upward from the test output by the solution file.</summary>
    public static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SolreLia.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    [ModuleInitializer]
    internal static void Start()
    {
        // As App.OnStartup does, the log is configured before anything logs.
        Logger.Initialize();
        Publisher.PrepareRootAsync(DataDirectory, Root, StoreOptions).GetAwaiter().GetResult();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new StandInServer(Root, port);
        Server.Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Server.Dispose();
        PutHPatchOnPath();
    }

    /// <summary>ToolLocator looks for hpatchz.exe on PATH; here that name runs the hpatchz stand-in.</summary>
    private static void PutHPatchOnPath()
    {
        string tools = AppContext.BaseDirectory;
        if (!OperatingSystem.IsWindows())
        {
            tools = Path.Combine(Root, "tools");
            Directory.CreateDirectory(tools);
            string script = Path.Combine(tools, "hpatchz.exe");
            File.WriteAllText(script, $"#!/bin/sh\nexec \"{Path.Combine(AppContext.BaseDirectory, "hpatchz")}\" \"$@\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Loads the launcher's config as it starts. ConfigManager's Config\ paths name files with a
    /// backslash in their name here, so Load falls back to launcher_config.json in the base folder;
    /// and InitializeAsync ends in the Windows-only start-up registry step, which throws here after
    /// everything is loaded. A test may give its own local config instead of the shipped one.
    /// </summary>
    public static async Task InitializeLauncherConfigAsync(string? localConfig = null)
    {
        string local = Path.Combine(AppContext.BaseDirectory, "launcher_config.json");
        if (localConfig != null)
            File.WriteAllText(local, localConfig);
        else
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Config", "launcher_config.json"), local, overwrite: true);
        try
        {
            await ConfigManager.InitializeAsync();
        }
        catch (Exception ex) when (ex.StackTrace?.Contains(nameof(ConfigManager.SetStartupRegistry)) == true)
        {
        }
    }

    /// <summary>Copies a published game version into a folder, with the version.json the launcher writes.</summary>
    public static void CopyVersion(string version, string gameDir)
    {
        string source = Path.Combine(DataDirectory, "versions", version);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(gameDir, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(gameDir, "version.json"), JsonSerializer.Serialize(new { version }));
    }

    /// <summary>Reads a WPF resource of the launcher as Application.GetResourceStream would find it.</summary>
    public static Stream? LauncherResource(string packPath)
    {
        var resources = new ResourceManager("SolreLia.g", typeof(ConfigManager).Assembly);
        return resources.GetStream(packPath.TrimStart('/').ToLowerInvariant());
    }

    public static string NewTempDirectory()
    {
        string dir = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
