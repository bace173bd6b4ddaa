/*
 * Spot-checks the UnicodeData property lookups and the word enumeration of TextSegmenter.
 */
using JalleDor.Unicode;

namespace JalleDor.Text.Tests;

public class UnicodeTests
{
    [Fact]
    public void TablesAnswerScriptsAndClasses()
    {
        Assert.Equal(Script.Arabic, UnicodeData.GetScript(0x0627));
        Assert.Equal(0x4C61746Eu, UnicodeData.GetScriptTag(Script.Latin));
        Assert.Equal(EastAsianWidth.Wide, UnicodeData.GetEastAsianWidth(0x4E00));
        Assert.Equal(LineBreakClass.LineFeed, UnicodeData.GetLineBreakClass('\n'));
        Assert.Equal(JoiningType.D, UnicodeData.GetJoiningType(0x0628));
        Assert.Equal(230, UnicodeData.GetCombiningClass(0x0301));
        Assert.True(UnicodeData.IsDefaultIgnorable(0x200D));
    }

    [Fact]
    public void WordsSplitAtSpacesAndKeepApostrophes()
    {
        var words = new List<(int, int, bool)>();
        var e = TextSegmenter.EnumerateWords("can't stop".AsSpan());
        while (e.MoveNext()) words.Add((e.Current.Start, e.Current.End, e.Current.IsWordLike));
        // The apostrophe stays inside "can't", so the segments are 0..5 as a word, the space 5..6
        // as not word-like, and 6..10 as a word.
        Assert.Equal(new[] { (0, 5, true), (5, 6, false), (6, 10, true) }, words);
    }
}
