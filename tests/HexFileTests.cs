/*
 * Tests HEXFileDecoder on small record sets written to a temporary file, which Dispose deletes.
 * Each case checks both the parse result and how many records HexCnt reached.
 */
using System;
using System.IO;
using STM32FX;
using Xunit;

public class HexFileTests : IDisposable
{
    readonly string path = Path.GetTempFileName();

    public void Dispose() => File.Delete(path);

    const string Data1 = ":10010000214601360121470136007EFE09D2190140";
    const string Data2 = ":100110002146017E17C20001FF5F16002148011928";
    const string StartLinear = ":0400000508000131BD";
    const string EndOfFile = ":00000001FF";

    /// <summary>
    /// Writes the text, parses it and asserts the expected result, then returns the record count so
    /// that a case can show where parsing stopped.
    /// </summary>
    long Parse(string text, bool expected)
    {
        File.WriteAllText(path, text);
        var decoder = new HEXFileDecoder();
        Assert.Equal(expected, decoder.ParseHEXFile(path));
        return decoder.HexCnt;
    }

    /// <summary>
    /// A count of four means the End of File record itself is included in HexCnt.
    /// </summary>
    [Fact]
    public void ParseHEXFile_CountsRecordsUpToEndOfFile()
    {
        // The line after the End of File record is never read.
        Assert.Equal(4, Parse(string.Join("\n", Data1, Data2, StartLinear, EndOfFile, "garbage"), true));
    }

    /// <summary>
    /// A bad second record leaves the count at 1, so the failing record is not counted; without an
    /// End of File record both data records count, yet the result is still false.
    /// </summary>
    [Theory]
    [InlineData(Data1 + "\n:100110002146017E17C20001FF5F16002148011929\n" + EndOfFile, 1)] // bad checksum
    [InlineData(Data1 + "\n100110002146017E17C20001FF5F16002148011928\n" + EndOfFile, 1)] // no ':'
    [InlineData(Data1 + "\n" + Data2 + "\n", 2)]                                            // no End of File
    public void ParseHEXFile_BadRecordOrMissingEnd_Fails(string text, long counted)
    {
        Assert.Equal(counted, Parse(text, false));
    }
}
