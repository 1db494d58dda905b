// Stand-in for the product's servers (StandInServer.cs) and the update server's publishing (Publisher.cs),
// which cannot be had here.
//   StandIn serve [--port 8080] [--data <dir>] [--root <dir>] [--chunk-size 16] [--large-file-threshold 64]
//       copies the data folder (default: data/ beside the program) to the root (default: standin-run in
//       the temp folder), publishes its versions/ folder into <root>/game and serves the root.
//   StandIn publish <versionsDir> <outDir> [--chunk-size 16] [--large-file-threshold 64]
using StandIn;
using UpdateSystem.Services;

var positional = new List<string>();
var named = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length)
        named[args[i][2..]] = args[++i];
    else
        positional.Add(args[i]);
}

var generatorOptions = new FileManifestGenerator.Options
{
    ChunkSize = long.Parse(named.GetValueOrDefault("chunk-size", "16")),
    LargeFileThreshold = long.Parse(named.GetValueOrDefault("large-file-threshold", "64"))
};

switch (positional.FirstOrDefault())
{
    case "publish" when positional.Count == 3:
        var registry = await Publisher.PublishAsync(positional[1], positional[2], generatorOptions);
        Console.WriteLine($"Published {registry.Releases.Count} version(s) and {registry.Patches.Count} patch(es) to {positional[2]}");
        return 0;

    case "serve":
        string data = named.GetValueOrDefault("data", Path.Combine(AppContext.BaseDirectory, "data"));
        string root = named.GetValueOrDefault("root", Path.Combine(Path.GetTempPath(), "standin-run"));
        await Publisher.PrepareRootAsync(data, root, generatorOptions);
        using (var server = new StandInServer(root, int.Parse(named.GetValueOrDefault("port", "8080"))))
        {
            server.Start();
            Console.WriteLine($"Serving {root} on port {server.Port}; what is posted is kept in {server.KeptDirectory}. Press Ctrl+C to stop.");
            var stop = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
            await stop.Task;
        }
        return 0;

    default:
        Console.Error.WriteLine("usage: StandIn serve [--port N] [--data DIR] [--root DIR] [--chunk-size N] [--large-file-threshold N]");
        Console.Error.WriteLine("       StandIn publish <versionsDir> <outDir> [--chunk-size N] [--large-file-threshold N]");
        return 2;
}
