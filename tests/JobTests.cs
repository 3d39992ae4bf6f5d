/*
 * Runs the example program as a separate dotnet process and checks what it prints. Config writes
 * the plug-in's .cfg, and optionally its names file, into a named subdirectory of Root. Run passes
 * that directory, the shared CSV folder and Prefab=$token pairs, then returns standard output
 * after asserting exit code zero. The German output is built once and shared by three tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LocalizedContainerSigns;
using Xunit;

// The plug-in keeps static state (patches, localization loaded once), so each config runs the
// start in a process of its own, as a user does.
public class JobTests
{
    /// <summary>
    /// Each test process gets a fresh temp root, so config folders from earlier runs are never
    /// seen.
    /// </summary>
    private static readonly string Root = Directory.CreateTempSubdirectory("lcs").FullName;

    private static string Config(string name, string cfg, string names)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), cfg);
        // A null names value writes no names file, leaving the plug-in's first-start path open.
        if (names != null) File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".names.txt"), names);
        return dir;
    }

    // The game's localization files, the same for every run.
    private static readonly string Loc = Localizations();

    private static string Localizations()
    {
        string loc = Directory.CreateDirectory(Path.Combine(Root, "loc")).FullName;
        // Resin has an empty German cell and b.csv has only English, so the expected sign shows
        // both as their prefab names.
        File.WriteAllText(Path.Combine(loc, "a.csv"),
            "KEY,English,Russian,German\nitem_coal,Coal,Уголь,Kohle\nitem_wood,Wood,Дерево,Holz\nitem_resin,Resin,Смола,\n");
        File.WriteAllText(Path.Combine(loc, "b.csv"), "KEY,English\nitem_flint,Flint\n");
        return loc;
    }

    private static string Run(string configDir, params string[] items)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // example.dll must sit beside the test assembly; arguments follow the example's usage
        // order.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), configDir, Loc }.Concat(items))
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private static readonly Lazy<string> German = new Lazy<string>(() => Run(
        Config("german", "[General]\nLanguage = German\n", "Coal = Уголь древесный\nno equals\nStone = b=c\n"),
        "Coal=$item_coal", "Wood=$item_wood", "Resin=$item_resin", "Flint=$item_flint", "Stone=$item_stone", "Mystery=$item_mystery"));

    [Fact]
    public void SignShowsNamesInTranslateOrder() =>
        Assert.Contains("<i ls></i>Уголь древесный<br>Holz<br>Resin<br>Flint<br>b=c<br>Mystery", German.Value);

    /// <summary>
    /// Six items in a 5×2 chest give 6 of 10 slots.
    /// </summary>
    [Fact]
    public void FillLineClosesContentList() =>
        Assert.EndsWith("<br><color=yellow>6/10</color><i le></i>", German.Value.TrimEnd());

    [Fact]
    public void NamesFileSkipsLineWithoutEqualsAndSplitsAtFirst()
    {
        Assert.Contains("строка без '=' пропущена: no equals", German.Value);
        // "Stone = b=c" splits at the first '=', so the name keeps "b=c".
        Assert.Contains("<br>b=c<br>", German.Value);
    }

    [Fact]
    public void FirstStartWritesCommentedNamesFile()
    {
        // This directory does not exist yet; the example creates it.
        string dir = Path.Combine(Root, "empty", "config");
        Run(dir, "Wood=$item_wood");
        Assert.All(File.ReadAllLines(Path.Combine(dir, Plugin.Guid + ".names.txt")), line => Assert.StartsWith("# ", line));
    }

    [Fact]
    public void FillDisabledLeavesSignWithoutLine() =>
        Assert.Contains("<i ls></i>Дерево<i le></i>", Run(Config("nofill", "[Fill]\nEnabled = false\n", null), "Wood=$item_wood"));
}
