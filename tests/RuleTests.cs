/*
 * Unit tests that call the plug-in's static helpers in this process: CSV splitting, reading one
 * language column, and formatting the fill line.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using LocalizedContainerSigns;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void SplitCsvHandlesQuotesNewlinesAndLastRow() =>
        Assert.Equal(new[] { new List<string> { "a", "b,c", "d\"e", "f\ng" }, new List<string> { "h", "i" } },
            Plugin.SplitCsv("a,\"b,c\",\"d\"\"e\",\"f\ng\"\r\nh,i"));

    [Fact]
    public void ReadColumnSkipsCommentAndEmptyKeysAndUnknownLanguage()
    {
        var asset = new TextAsset("\"KEY\",\"German\"\n//note,x\n,y\nitem_a,A\n");
        var words = new Dictionary<string, string>();
        // French is not a header column, so nothing is added.
        Plugin.ReadColumn(asset, "French", words);
        Assert.Empty(words);
        // The row starting with // and the row with an empty key are both skipped.
        Plugin.ReadColumn(asset, "German", words);
        Assert.Equal(new Dictionary<string, string> { ["item_a"] = "A" }, words);
    }

    [Fact]
    public void FormatLineRoundsPercentAndSkipsEmptyChest()
    {
        // 9/16 is 56.25% and shows as 56; 1/8 is 12.5% and shows as 12.
        Assert.Equal("56% 12%", ChestFill.FormatLine(9, 16, "{2}%") + " " + ChestFill.FormatLine(1, 8, "{2}%"));
        // A chest with no slots gives null, so no line is written.
        Assert.Null(ChestFill.FormatLine(0, 0, "{0}/{1}"));
    }

    [Fact]
    public void BadFormatFallsBackToUsedOfTotal()
    {
        Plugin.Log = new ManualLogSource("test");
        Assert.Equal("5/10", ChestFill.FormatLine(5, 10, "{3}"));
    }
}
