// Stand-in for HDiffPatch's hpatchz tool, which cannot be had here: `hpatchz old diff new` applies a diff
// of the stand-in's own format (SimpleDiff), not HDiffPatch's. Exit code 0 on success, 1 when the diff
// does not fit the old file, 2 on wrong usage.
using HPatchStandIn;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: hpatchz oldFile diffFile outNewFile");
    return 2;
}

try
{
    File.WriteAllBytes(args[2], SimpleDiff.Apply(File.ReadAllBytes(args[0]), File.ReadAllBytes(args[1])));
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("hpatchz: " + ex.Message);
    return 1;
}
