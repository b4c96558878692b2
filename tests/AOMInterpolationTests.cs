/*
 * Checks the two AOM calibration readers against calibration text written into a temporary folder
 * for each test. TunableAOMInterpolation reads a power-by-wavelength transmission table and a
 * wavelength-to-frequency map, then turns a wavelength and a transmission percent into an L1F…D…
 * command. FixedAOMInterpolation reads a single power-to-transmission table and gives an L1D…
 * command. DoInterpolate answers only after a successful ParseRawFile; a failed parse leaves a
 * region failure text and makes DoInterpolate return null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AOMInterpolationLibrary;
using Xunit;

public class AOMInterpolationTests : IDisposable
{
    const string FixedHead = "[Fixed RF Power vs Transmission]";
    const string PowerHead = "[Tunable RF Power vs Wavelength vs Transmission]";
    const string FreqHead = "[Tunable Wavelength vs RF Frequency]";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("aom").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Write(string text)
    {
        // A fresh GUID name lets one test write several files into the same folder without
        // overwriting an earlier one.
        string path = Path.Combine(dir, Guid.NewGuid() + ".txt");
        File.WriteAllText(path, text);
        return path;
    }

    // Power rows 0..5; wavelengths 650..1300 in steps of 50. Columns up to 800 reach full
    // transmission at power 2, later columns at power 4 (both fall off afterwards).
    static readonly double[] curveLow = { 0, 50, 100, 90, 80, 70 };
    static readonly double[] curveHigh = { 0, 25, 50, 75, 100, 90 };

    /// <summary>
    /// The first row holds a 0 corner cell followed by the wavelengths. Each row after it is one
    /// power from 0 to 5, with cell p of each wavelength's curve written in invariant culture.
    /// Passing 13 columns ends the table at 1250 nm instead of 1300.
    /// </summary>
    static string PowerRegion(Func<int, double[]> curveFor, int columns = 14)
    {
        var waves = Enumerable.Range(0, columns).Select(i => 650 + 50 * i).ToArray();
        var rows = new[] { "0\t" + string.Join("\t", waves) }.Concat(Enumerable.Range(0, 6).Select(p =>
            p + "\t" + string.Join("\t", waves.Select(w => curveFor(w)[p].ToString(CultureInfo.InvariantCulture)))));
        return PowerHead + "\n" + string.Join("\n", rows) + "\n";
    }

    // 621 lines, 680..1300 nm, frequency 80 + 0.05 MHz per nm above 680.
    static string FreqRegion(int lines = 621, int duplicateAt = -1) =>
        FreqHead + "\n" + string.Join("\n", Enumerable.Range(0, lines).Select(i =>
            (i == duplicateAt ? 680 : 680 + i) + "\t" + (80 + 0.05 * i).ToString(CultureInfo.InvariantCulture))) + "\n";

    static string TunableFile() => "# tunable AOM\n" + PowerRegion(w => w <= 800 ? curveLow : curveHigh) + FreqRegion();

    [Fact]
    public void Tunable_CalibrationFile_GivesFrequencyAndBilinearPowerCommand()
    {
        var aom = new TunableAOMInterpolation();
        Assert.True(aom.ParseRawFile(Write(TunableFile())), aom.PowerRegionFailure + aom.FrequencyRegionFailure);
        // 52 % between the 800 nm column (power 1.04) and the 850 nm column (2.08).
        Assert.Equal("L1F87.250D1.56", aom.DoInterpolate(825, 52));
        // 1300 nm is the last map line, so 80 + 0.05 × 620 = 111 MHz, and curveHigh reaches 100 %
        // exactly at power 4.
        Assert.Equal("L1F111.000D4.00", aom.DoInterpolate(1300, 100));
        Assert.Null(aom.DoInterpolate(1301, 50));
        // 660 nm is in range, but the frequency map starts at 680 nm.
        Assert.Null(aom.DoInterpolate(660, 50));
        // 101 % is above the highest transmission either column reaches, and the test expects null
        // here, not extrapolation.
        Assert.Null(aom.DoInterpolate(825, 101));
    }

    // 50 % lies between 40 % (power 4) and 100 % (power 5): 4 + 10/60. 0 % lies below the
    // first point and extrapolates from the first segment (10 % to 30 %): 0 - 10/20.
    [Theory]
    [InlineData(new double[] { 0, 10, 20, 30, 40, 100 }, 50, "L1F96.000D4.17")]
    [InlineData(new double[] { 10, 30, 50, 70, 100, 90 }, 0, "L1F96.000D-0.50")]
    public void Tunable_CurveEnds_UseTheirOwnSegment(double[] curve, int transmission, string expected)
    {
        var aom = new TunableAOMInterpolation();
        Assert.True(aom.ParseRawFile(Write(PowerRegion(w => curve) + FreqRegion())));
        // At 1000 nm the frequency is 80 + 0.05 × 320 = 96 MHz, so the cases differ only in the D
        // part.
        Assert.Equal(expected, aom.DoInterpolate(1000, transmission));
    }

    [Theory]
    [InlineData("columns", "Missing column data in " + PowerHead + " region of {0} at row 1", true)]
    [InlineData("rows", "Missing row data in {0}", false)]
    [InlineData("duplicate", "Duplicate data in " + FreqHead + " region of {0}", false)]
    [InlineData("freqcolumns", "Missing column data in " + FreqHead + " region of {0}", false)]
    [InlineData("nofreq", "Missing " + FreqHead + " region in {0}", false)]
    public void Tunable_BrokenFile_ReportsFailure(string fault, string expected, bool inPowerRegion)
    {
        // Each case breaks one thing: the power table stops at 1250 nm, the map is one line short,
        // 680 nm appears twice, the 700 nm line has three cells, or the map is missing.
        string text = fault switch
        {
            "columns" => PowerRegion(w => curveHigh, 13) + FreqRegion(),
            "rows" => PowerRegion(w => curveHigh) + FreqRegion(620),
            "duplicate" => PowerRegion(w => curveHigh) + FreqRegion(duplicateAt: 1),
            "freqcolumns" => PowerRegion(w => curveHigh) + FreqRegion().Replace("\n700\t", "\n700\t1\t"),
            _ => PowerRegion(w => curveHigh),
        };
        string path = Write(text);
        var aom = new TunableAOMInterpolation();
        Assert.False(aom.ParseRawFile(path));
        string failure = inPowerRegion ? aom.PowerRegionFailure : aom.FrequencyRegionFailure;
        // The path fills the {0} place, and StartsWith allows more text after the message.
        Assert.StartsWith(string.Format(expected, path), failure);
        Assert.Null(aom.DoInterpolate(1000, 50));
    }

    // Comment line dropped, trailing tab allowed, a one-column line skipped, data after the peak cut.
    const string FixedFile = "# fixed AOM\n" + FixedHead + "\n0\t0\n1\t10\t\nnote\n2\t20\n3\t30\n4\t100\n5\t90\n";

    [Fact]
    public void Fixed_CalibrationFile_GivesPowerCommand()
    {
        var aom = new FixedAOMInterpolation();
        Assert.True(aom.ParseRawFile(Write(FixedFile)), aom.FixedRegionFailure);
        // 50 % lies between 30 % (power 3) and 100 % (power 4): 3 + 20/70.
        Assert.Equal("L1D3.29", aom.DoInterpolate(50));
        Assert.Equal("L1D4.00", aom.DoInterpolate(100));
        Assert.Null(aom.DoInterpolate(-1));
    }

    [Fact]
    public void Fixed_FirstPointAboveLowSteps_ExtrapolatesFromFirstSegmentInCommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, ',' is the decimal mark. The test expects "10.0" to still be read as ten
        // and the command to still be written with '.'.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var aom = new FixedAOMInterpolation();
            // Powers 1..4 give 10.0, 20, 60 and 100 %, so 5 % lies below the first point.
            Assert.True(aom.ParseRawFile(Write(FixedHead + "\n1\t10.0\n2\t20\n3\t60\n4\t100\n")), aom.FixedRegionFailure);
            // 5 % falls on the first segment, from 10 % at power 1 to 20 % at power 2: 1 − 5/10 =
            // 0.50.
            Assert.Equal("L1D0.50", aom.DoInterpolate(5));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("[Other]\n0\t0\n", "Missing " + FixedHead + " region in {0}")]
    [InlineData(FixedHead + "\n0\t0\n" + FixedHead + "\n1\t1\n", "Duplicate " + FixedHead + " region found in {0}")]
    [InlineData(FixedHead + "\n", "No data found in " + FixedHead + " region of {0}")]
    [InlineData(FixedHead + "\n0\t0\n1\tabc\n", "Invalid data in " + FixedHead + " region of {0} at line 2")]
    [InlineData(FixedHead + "\nx\t5\n", "Invalid line format in " + FixedHead + " region of {0} at line 1")]
    [InlineData(null, "Unable to access file: {0}")]
    public void Fixed_BrokenFile_ReportsFailure_UntilAGoodFileIsParsed(string text, string expected)
    {
        string path = text == null ? Path.Combine(dir, "absent.txt") : Write(text);
        var aom = new FixedAOMInterpolation();
        Assert.False(aom.ParseRawFile(path));
        // The line numbers count data lines after the heading: "1\tabc" is the second and "x\t5"
        // the first.
        Assert.Equal(string.Format(expected, path), aom.FixedRegionFailure);
        Assert.Null(aom.DoInterpolate(50));

        // A later good parse on the same object must reset the failure text to empty.
        Assert.True(aom.ParseRawFile(Write(FixedFile)));
        Assert.Equal("", aom.FixedRegionFailure);
    }
}
