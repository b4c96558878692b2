/*
 * Loads a two-column calibration table of RF power against measured transmission from a text file
 * and turns it into a power lookup by transmission percentage, returned as a command string.
 * ParseRawFile drives the load. GetRawStrings cuts the text of the one named section out of the
 * file, and the parse loop fills rawCalibrationData and powerAxisValues. FlipData then normalizes
 * the readings and inverts them onto a 0 to 100 percent grid in steps of 5. DoInterpolate reads
 * only that grid, and it returns null while fixedRegionIsGood is false or no grid has been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace AOMInterpolationLibrary
{
    public class FixedAOMInterpolation
    {
        private const int FixedTableColumns = 2;
        /// <summary>
        /// False until ParseRawFile runs. Each parse sets it true at the start, and every failure
        /// path clears it; DoInterpolate refuses to run while it is false.
        /// </summary>
        private bool fixedRegionIsGood;
        /// <summary>
        /// Holds the reason for the latest failure. ParseRawFile clears it first, so it stays empty
        /// after a successful parse.
        /// </summary>
        private string fixedRegionFailure = "";
        /// <summary>
        /// Section header that marks the table. GetRawStrings matches it without its leading '[',
        /// because the file text is split on that character.
        /// </summary>
        private const string fixedTableDelimiter = "[Fixed RF Power vs Transmission]";
        public bool FixedRegionIsGood
        {
            get { return fixedRegionIsGood; }
        }
        public string FixedRegionFailure
        {
            get { return fixedRegionFailure; }
        }
        /// <summary>
        /// Text of the table section after its header line, trimmed of surrounding whitespace.
        /// GetRawStrings sets it, and ParseRawFile splits it into lines.
        /// </summary>
        private string FixedRegion;

        /// <summary>
        /// Transmission readings from the second column, index-aligned with powerAxisValues, which
        /// holds the power from the first column of the same parsed row.
        /// </summary>
        private double[] rawCalibrationData;
        private double[] powerAxisValues;
        /// <summary>
        /// Output grid built by FlipData. transmissionAxisValues holds 0, 5, ..., 100, and
        /// powerData holds the power that gives each of those percentages.
        /// </summary>
        private double[] transmissionAxisValues;
        private double[] normalizedData;
        private double[] powerData;

        //Constructor
        public FixedAOMInterpolation()
        {

        }

        /// <summary>
        /// Returns true only when the section was found, every two-column line parsed, and FlipData
        /// succeeded. On false, FixedRegionFailure says why.
        /// </summary>
        public bool ParseRawFile(string filename)
        {
            fixedRegionFailure = "";
            fixedRegionIsGood = true;
            if (GetRawStrings(filename) == false) {
                fixedRegionIsGood = false;
                return fixedRegionIsGood;
            }

            char[] seperatorStrings = { '\r', '\n' };
            string[] fixedRegionData = FixedRegion.Split(seperatorStrings, StringSplitOptions.RemoveEmptyEntries);

            if (fixedRegionData.Length > 0)
            {
                int row = 0;
                foreach (string fixedRow in fixedRegionData)
                {
                    // Both arrays are sized to the line count. A line without exactly two columns
                    // is skipped without advancing row, so skipped lines leave unused zero slots
                    // at the end.
                    if (row == 0) { 
                        rawCalibrationData = new double[fixedRegionData.Length]; 
                        powerAxisValues = new double[fixedRegionData.Length];
                    }
                    // Trailing tabs are dropped first, so a line ending in an extra tab still
                    // counts as two columns.
                    string fixedRow2 = fixedRow.TrimEnd(new char[] { '\t' });
                    string[] col = fixedRow2.Split(new char[] { '\t' });
                    if (col.Length == FixedTableColumns)
                    {
                        double data = 0;
                        // The reading in the second column is parsed before the power in the
                        // first. Either failure stops the loop, and the reported line is row + 1,
                        // which counts parsed rows rather than file lines.
                        if (double.TryParse(col[1], NumberStyles.Float, CultureInfo.InvariantCulture, out data) == false)
                        {
                            fixedRegionFailure = "Invalid data in " + fixedTableDelimiter + " region of " + filename + " at line " + (row+1).ToString();
                            fixedRegionIsGood = false;
                            break;
                        } else {
                            rawCalibrationData[row] = data;
                            double power = 0;
                            if (double.TryParse(col[0], NumberStyles.Float, CultureInfo.InvariantCulture, out power))
                            {
                                powerAxisValues[row] = power;
                            }
                            else
                            {
                                fixedRegionFailure = "Invalid line format in " + fixedTableDelimiter + " region of " + filename + " at line " + (row + 1).ToString();
                                fixedRegionIsGood = false;
                                break;
                            }
                            row++;
                        }
                    } 
                }
            }
            else
            {
                fixedRegionFailure = "No data found in " + fixedTableDelimiter + " region of " + filename;
                fixedRegionIsGood = false;
                return fixedRegionIsGood;
            }

            // FlipData runs only when every line parsed, because it reads the arrays this loop
            // filled.
            if (fixedRegionIsGood && FlipData() == false)
            {
                fixedRegionFailure = "Encountered a problem processing " + fixedTableDelimiter + " region of " + filename;
                fixedRegionIsGood = false;
            }

            return fixedRegionIsGood;
        }

        /// <summary>
        /// Returns "L1D" followed by the power for the percentage, with two decimals in invariant
        /// culture; for example, a power of 1.234 gives "L1D1.23". Returns null outside 0 to 100 or
        /// when no good grid exists.
        /// </summary>
        public string DoInterpolate(int transmission)
        {
            if (powerData == null || transmissionAxisValues == null || fixedRegionIsGood == false || transmission > 100 || transmission < 0)
                return null;

            // A 22nd point at 101 percent is appended, with power 0.01 above the 100 percent
            // power, so that 100 falls in the segment [100, 101] and comes back as the grid value
            // itself. Other values use their 5-percent segment: 42 reads 40 to 45 and gives p40 +
            // (p45 - p40) * 2 / 5.
            double[] tempTrans = new double[transmissionAxisValues.Length + 1];
            for (int i = 0; i < transmissionAxisValues.Length; i++)
                tempTrans[i] = transmissionAxisValues[i];
            tempTrans[transmissionAxisValues.Length] = transmissionAxisValues[transmissionAxisValues.Length - 1] + 1.0;
            double[] tempPowData = new double[tempTrans.Length];
            for (int i = 0; i < transmissionAxisValues.Length; i++)
                tempPowData[i] = powerData[i];
            tempPowData[tempTrans.Length - 1] = powerData[tempTrans.Length - 2] + 0.01;
            double transPower = Interpolate1DForX(tempPowData, tempTrans, transmission);

            string outputCommand = "L1D";
            outputCommand = outputCommand + transPower.ToString("F2", CultureInfo.InvariantCulture);
            return outputCommand;
        }

        /// <summary>
        /// Reads the whole file, drops lines that begin with '#', and rejoins the rest with CR LF.
        /// Splitting that text on '[' gives one piece per bracketed section, plus any text before
        /// the first '['.
        /// </summary>
        private bool GetRawStrings(string filename)
        {
            
            int subRegionStringStart = 0;
            bool fixedRegionFound = false;
            int fixedRegionIndex = 0;

            System.IO.StreamReader readFile;
            try
            {
                readFile = new System.IO.StreamReader(filename);
            }
            catch (Exception)
            {
                fixedRegionFailure = "Unable to access file: " + filename;
                return false;
            }
            System.IO.TextReader tr = readFile;
            var calibrationFileText = String.Empty;
            while (readFile.EndOfStream == false)
            {
                var tempString = tr.ReadLine();
                if (tempString.StartsWith("#") == false)
                {
                    calibrationFileText = calibrationFileText + tempString;
                    calibrationFileText = calibrationFileText + "\r\n";
                }
            }
            readFile.Close();

            string[] seperatorStrings = { "[" };
            string[] regionData = calibrationFileText.Split(seperatorStrings, StringSplitOptions.RemoveEmptyEntries);
            if (regionData.Length > 0)
            {
                int row = 0;
                string fixedTrimmedDelimiter = fixedTableDelimiter.TrimStart(new char[] { '[' });
                foreach (string regionText in regionData)
                {
                    // A second piece naming the section fails the read; it is neither merged nor
                    // ignored.
                    if (regionText.Contains(fixedTrimmedDelimiter))
                    {
                        if (fixedRegionFound)
                        {
                            fixedRegionFailure = "Duplicate " + fixedTableDelimiter + " region found in " + filename;
                            return false;
                        }
                        else
                        {
                            fixedRegionFound = true;
                            fixedRegionIndex = row;
                            // The start skips the name, which still ends in ']', and the two CR LF
                            // characters appended after the header line. The section text
                            // therefore begins on the next line.
                            subRegionStringStart = regionText.IndexOf(fixedTrimmedDelimiter) + fixedTrimmedDelimiter.Length + 2;
                        }
                    }
                    row++;
                }
            }
            else
            {
                fixedRegionFailure = "No regions found in " + filename;
                return false;
            }

            if (fixedRegionFound)
            {
                // TrimStart with an empty array and Trim both remove whitespace, including the
                // trailing line breaks before the next section.
                FixedRegion = regionData[fixedRegionIndex].Substring(subRegionStringStart, regionData[fixedRegionIndex].Length - subRegionStringStart);
                FixedRegion = FixedRegion.TrimStart(new char[0]);
                FixedRegion = FixedRegion.Trim();
            }
            else
            {
                fixedRegionFailure = "Missing " + fixedTableDelimiter + " region in " + filename;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes the readings, keeps them only up to their first maximum, and inverts the kept
        /// curve: for each of 0, 5, ..., 100 percent it finds the power at which the curve reaches
        /// that percentage. For example, normalized [10, 60, 100, 90] keeps [10, 60, 100] and their
        /// three powers.
        /// </summary>
        private bool FlipData()
        {
            bool processSuccessful = true;
            if (StripAndNormalize() == false) return false;
            if (powerAxisValues == null) return false;

            // maxValueIndex ends as the count of entries up to and including the first maximum.
            // Max() is recomputed on each step, but it gives the same value every time.
            int maxValueIndex = 0;
            foreach (double currValue in normalizedData)
            {
                maxValueIndex++;
                if (currValue == normalizedData.Max())
                    break;
            }
            double[] tempDataArray = new double[maxValueIndex];
            double[] tempPowerArray = new double[maxValueIndex];
            for (int i = 0; i < maxValueIndex; i++)
            {
                tempDataArray[i] = normalizedData[i];
                tempPowerArray[i] = powerAxisValues[i];
            }

            transmissionAxisValues = new double[21];
            powerData = new double[transmissionAxisValues.Length];
            for (int i = 0; i < transmissionAxisValues.Length; i++)
            {
                int transValue = i * 5;
                transmissionAxisValues[i] = transValue;
                // Interpolate1DForY throws when only one point is kept, because it indexes -1.
                // Each failing slot then keeps 0, and the whole flip reports failure.
                try
                {
                    powerData[i] = Interpolate1DForY(tempDataArray, tempPowerArray, transValue);
                }
                catch
                {
                    processSuccessful = false;
                }
            }

            return processSuccessful;

        }

        /// <summary>
        /// Scales each reading to a percent of the largest reading from index 1 onward; entry 0 is
        /// scaled too but is left out of the maximum. For example, [5, 20, 40] becomes [12.5, 50,
        /// 100]. A maximum of 0 leaves every normalized value at 0. With fewer than two readings
        /// the list is empty, and Max() throws InvalidOperationException.
        /// </summary>
        private bool StripAndNormalize()
        {
            if (rawCalibrationData == null) return false;
            normalizedData = new double[rawCalibrationData.Length];
            List<double> targetColumn = new List<double>();
            for (int i = 1; i < rawCalibrationData.GetLength(0); i++)
            {
                targetColumn.Add(rawCalibrationData[i]);
            }
            double maxValue = targetColumn.Max();
            if (maxValue != 0)
            {
                for (int i = 0; i < normalizedData.Length; i++)
                {
                    normalizedData[i] = (rawCalibrationData[i] / maxValue) * 100;
                }
            }
            return true;
        }

        /// <summary>
        /// Inverse lookup: finds the segment whose y values bracket ycord and returns the x on that
        /// line. Below the data it extrapolates from the first two points, past it from the last
        /// two. A flat segment yields 0.
        /// </summary>
        private double Interpolate1DForY(double[] yAxis, double[] xAxis, int ycord)
        {
            int lowerIndex = 0, upperIndex = 0;
            double xLower = 0, xUpper = 0, yLower = 0, yUpper = 0, dydx = 0;
            if (xAxis.Length > 0 && xAxis[0] == 0 && ycord == 0)
                return 0; //this is a special case where dydx = 1, y = x
            // The segment choice assumes yAxis ascends. Below yAxis[0] it uses the first segment,
            // inside the data it uses the segment with yAxis[i] <= ycord < yAxis[i+1], and when
            // nothing matches, including above the top value, it uses the last segment.
            for (int i = 0; i < xAxis.Length; i++)
            {
                if (i == xAxis.Length - 1)
                {
                    lowerIndex = i - 1;
                    upperIndex = i;
                    break;
                }
                else if ((i == 0 && ycord < yAxis[0]) || (ycord >= yAxis[i] && ycord < yAxis[i + 1]))
                {
                    lowerIndex = i;
                    upperIndex = i + 1;
                    break;
                }
            }
            xLower = xAxis[lowerIndex];
            yLower = yAxis[lowerIndex];
            xUpper = xAxis[upperIndex];
            yUpper = yAxis[upperIndex];
            // Rearranged, the result is xLower + (ycord - yLower) / dydx. With points (1, 20) and
            // (2, 60) and ycord 40, dydx is 40 and the result is 1.5. Equal y values give a zero
            // slope, and the division then yields infinity or NaN rather than throwing.
            if (xLower != xUpper)
            {
                dydx = (yUpper - yLower) / (xUpper - xLower); //This is the slope between the values
                return (((ycord + (dydx * xLower)) - yLower) / dydx); //This is interpolation
            }
            else
                return 0;
        }
        /// <summary>
        /// Forward linear lookup. It picks the segment with xAxis[i] &lt;= xcord &lt; xAxis[i+1],
        /// or the last segment when none matches, and returns yLower + dydx * (xcord - xLower);
        /// equal x values return 0.
        /// </summary>
        private double Interpolate1DForX(double[] yAxis, double[] xAxis, int xcord)
        {
            int lowerIndex = 0, upperIndex = 0;
            double xLower = 0, xUpper = 0, yLower = 0, yUpper = 0, dydx = 0;
            for (int i = 0; i < xAxis.Length; i++)
            {
                if (i == xAxis.Length - 1)
                {
                    lowerIndex = i - 1;
                    upperIndex = i;
                    break;
                }
                else if (xcord >= xAxis[i] && xcord < xAxis[i + 1])
                {
                    lowerIndex = i;
                    upperIndex = i + 1;
                    break;
                }
            }
            xLower = xAxis[lowerIndex];
            yLower = yAxis[lowerIndex];
            xUpper = xAxis[upperIndex];
            yUpper = yAxis[upperIndex];
            if (xLower != xUpper)
            {
                dydx = (yUpper - yLower) / (xUpper - xLower); //This is the slope between the values
                return ((dydx * xcord) - (dydx * xLower) + yLower); //This is interpolation
            }
            else
                return 0;
        }

    }
}
