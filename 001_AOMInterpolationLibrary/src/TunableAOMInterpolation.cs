/*
 * Loads two calibration tables from one text file and turns them into a command string that gives
 * an RF frequency and an RF power for a requested wavelength and transmission percentage.
 * ParseRawFile drives the load. GetRawStrings cuts out the power table section and the frequency
 * map section. The power table is parsed into rawCalibrationData, its header row and column become
 * the wavelength and power axes, and FlipData rebuilds it as a power grid over transmission 0 to
 * 100 in steps of 5 by wavelength. The frequency map is then parsed into rawFreqCalibrationData,
 * and DoInterpolate blends four grid points with BilinearInterpolation and looks up the frequency
 * in that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace AOMInterpolationLibrary
{
    public class TunableAOMInterpolation
    {
        /// <summary>
        /// Each power table line holds a power in column 0 followed by 14 wavelength columns. Row 0
        /// carries the wavelengths in columns 1 and up, and its column 0 must still parse as a
        /// number.
        /// </summary>
        private const int PowerTableColumns = 15;
        /// <summary>
        /// The frequency section must split into exactly this many non-blank lines; otherwise the
        /// whole map is rejected.
        /// </summary>
        private const int FreqTableLines = 621;
        private const int FreqTableColumns = 2;
        /// <summary>
        /// Both flags start false, so DoInterpolate returns null until a parse has set both to
        /// true.
        /// </summary>
        private bool frequencyRegionIsGood;
        private bool powerRegionIsGood;
        private string frequencyRegionFailure = "";
        private string powerRegionFailure = "";
        private const string powerTableDelimiter = "[Tunable RF Power vs Wavelength vs Transmission]";
        private const string freqTableDelimiter = "[Tunable Wavelength vs RF Frequency]";

        public bool FrequencyRegionIsGood
        {
            get { return frequencyRegionIsGood; }
        }
        public string FrequencyRegionFailure
        {
            get { return frequencyRegionFailure; }
        }
        public bool PowerRegionIsGood
        {
            get { return powerRegionIsGood; }
        }
        public string PowerRegionFailure
        {
            get { return powerRegionFailure; }
        }
        private string PowerRegion, FrequencyRegion;
        /// <summary>
        /// Maps a wavelength, truncated to an int, to its RF frequency. It is cleared before each
        /// frequency parse.
        /// </summary>
        private Dictionary<int, double> rawFreqCalibrationData = new Dictionary<int, double>();

        /// <summary>
        /// The full power table, including the header row and column. normalizedData drops both, so
        /// normalizedData[r, c] pairs with rawCalibrationData[r + 1, c + 1], powerAxisValues[r] and
        /// wavelengthAxisValues[c].
        /// </summary>
        private double[,] rawCalibrationData;
        private double[] powerAxisValues;
        private double[] wavelengthAxisValues;
        private double[] transmissionAxisValues;
        private double[,] normalizedData;
        /// <summary>
        /// powerData[t, w] is the power that gives transmission t * 5 percent at
        /// wavelengthAxisValues[w].
        /// </summary>
        private double[,] powerData;

        //Constructor
        public TunableAOMInterpolation()
        {

        }

        /// <summary>
        /// Returns true only when both regions succeed. A GetRawStrings failure returns at once
        /// with PowerRegionIsGood false, although a duplicate or missing frequency section leaves
        /// its message in FrequencyRegionFailure. A FlipData failure does not stop the frequency
        /// map from being parsed.
        /// </summary>
        public bool ParseRawFile(string filename)
        {
            // Only the power state is reset here. The frequency flag is reset after the power
            // table is processed, so it keeps its old value when GetRawStrings fails.
            powerRegionFailure = "";
            powerRegionIsGood = true;
            if (GetRawStrings(filename) == false) {
                powerRegionIsGood = false;
                return powerRegionIsGood;
            }

            char[] seperatorStrings = { '\r', '\n' };
            string[] powerRegionData = PowerRegion.Split(seperatorStrings, StringSplitOptions.RemoveEmptyEntries);

            if (powerRegionData.Length > 0)
            {
                int row = 0;
                foreach (string powerRow in powerRegionData)
                {
                    string powerRow2 = powerRow.TrimEnd(new char[] { '\t' });
                    string[] col = powerRow2.Split(new char[] { '\t' });
                    // Every line, the header included, must have exactly 15 tab-separated columns
                    // once trailing tabs are dropped, and every cell must parse. The first bad
                    // line ends the parse, with row + 1 in the message.
                    if (col.Length == PowerTableColumns)
                    {
                        // The table is sized on the first line. Any other column count returns
                        // early, so every allocated row gets filled.
                        if (row == 0) { rawCalibrationData = new double[powerRegionData.Length, col.Length]; }
                        for (int i = 0; i < rawCalibrationData.GetLength(1); i++)
                        {
                            double data = 0;
                            if (double.TryParse(col[i], NumberStyles.Float, CultureInfo.InvariantCulture, out data) == false)
                            {
                                powerRegionFailure = "Invalid data in "+ powerTableDelimiter +" region of " + filename + " at row " + (row+1).ToString();
                                powerRegionIsGood = false;
                                return powerRegionIsGood;
                            }
                            rawCalibrationData[row, i] = data;
                        }
                    } else {
                        powerRegionFailure = "Missing column data in " + powerTableDelimiter + " region of " + filename + " at row " + (row + 1).ToString();
                        powerRegionIsGood = false;
                        return powerRegionIsGood;
                    }
                    row++;
                }
            }
            else
            {
                powerRegionFailure = "No data found in " + powerTableDelimiter + " region of " + filename;
                powerRegionIsGood = false;
                return powerRegionIsGood;
            }
            // Header row values, skipping the corner cell, become the wavelength axis. Column 0
            // values below the header become the power axis, so each axis is one shorter than its
            // table dimension.
            wavelengthAxisValues = new double[rawCalibrationData.GetLength(1)-1];
            for (int i = 1; i < rawCalibrationData.GetLength(1); i++)
            {
                wavelengthAxisValues[i-1] = rawCalibrationData[0, i];
            }
            powerAxisValues = new double[rawCalibrationData.GetLength(0) - 1];
            for (int i = 1; i < rawCalibrationData.GetLength(0); i++)
            {
                powerAxisValues[i-1] = rawCalibrationData[i, 0];
            }
            if (FlipData() == false)
            {
                powerRegionFailure = "Encountered a problem processing " + filename;
                powerRegionIsGood = false;
            }


                frequencyRegionIsGood = true;
                frequencyRegionFailure = "";
                // The map is cleared first, so a reparse does not hit duplicate keys left from the
                // previous file.
                rawFreqCalibrationData.Clear();
                string[] freqRegionData = FrequencyRegion.Split(seperatorStrings, StringSplitOptions.RemoveEmptyEntries);
                if (freqRegionData.Length == FreqTableLines)
                {
                    int row = 0;
                    foreach (string freqRow in freqRegionData)
                    {
                        string freqRow2 = freqRow.TrimEnd(new char[] { '\t' });
                        string[] col = freqRow2.Split(new char[] { '\t' });
                        if (col.Length == FreqTableColumns)
                        {
                            double wavelength = 0, freq = 0;
                            if (double.TryParse(col[0], NumberStyles.Float, CultureInfo.InvariantCulture, out wavelength) == false)
                            {
                                frequencyRegionFailure = "Invalid data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString();
                                frequencyRegionIsGood = false;
                                break;
                            }
                            if (double.TryParse(col[1], NumberStyles.Float, CultureInfo.InvariantCulture, out freq) == false)
                            {
                                frequencyRegionFailure = "Invalid data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString();
                                frequencyRegionIsGood = false;
                                break;
                            }
                            // Keys are truncated, not rounded, so 700.2 and 700.9 both map to 700
                            // and the second is reported as a duplicate. On any error the loop
                            // stops with the map only partly filled.
                            if (rawFreqCalibrationData.ContainsKey((int)wavelength) == false)
                            {
                                rawFreqCalibrationData.Add((int)wavelength, freq);
                            } else {
                                frequencyRegionFailure = "Duplicate data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString();
                                frequencyRegionIsGood = false;
                                break;
                            }
                        } else {
                            frequencyRegionFailure = "Missing column data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString();
                            frequencyRegionIsGood = false;
                            break;
                        }
                    row++;
                }
            }
            else
            {
                frequencyRegionFailure = "Missing row data in " + filename;
                frequencyRegionIsGood = false;
            }

            return frequencyRegionIsGood && powerRegionIsGood;
        }

        /// <summary>
        /// Returns "L1F&lt;freq&gt;D&lt;power&gt;", with the frequency to 3 decimals and the power
        /// to 2, or null outside 0..100 percent and 650..1300 wavelength, or at a wavelength that
        /// the frequency map lacks.
        /// </summary>
        public string DoInterpolate(int wavelength, int transmission)
        {
            if (transmissionAxisValues == null || wavelengthAxisValues == null || powerData == null || powerRegionIsGood == false || frequencyRegionIsGood == false || transmission > 100 || transmission < 0 || wavelength < 650 || wavelength > 1300)
                return null;

            // The transmission and wavelength axes each get one extra point 0.01 past their last
            // value, and the power grid gets an extra row and column 0.01 above their neighbours.
            // BilinearInterpolation matches only half-open cells, so without these additions 100
            // percent or the top wavelength would match no cell. With them, 100 percent falls in
            // [100, 100.01] with full weight on the real 100 percent row.
            double[] tempTrans = new double[transmissionAxisValues.Length + 1];
            for (int i = 0; i < transmissionAxisValues.Length; i++)
                tempTrans[i] = transmissionAxisValues[i];
            tempTrans[transmissionAxisValues.Length] = transmissionAxisValues[transmissionAxisValues.Length - 1] + 0.01;

            double[] tempWaves = new double[wavelengthAxisValues.Length + 1];
            for (int i = 0; i < wavelengthAxisValues.Length; i++)
                tempWaves[i] = wavelengthAxisValues[i];
            tempWaves[wavelengthAxisValues.Length] = wavelengthAxisValues[wavelengthAxisValues.Length - 1] + 0.01;

            double[,] tempPowData = new double[tempTrans.Length, tempWaves.Length];
            for (int i = 0; i < wavelengthAxisValues.Length; i++)
                for (int j = 0; j < transmissionAxisValues.Length; j++)
                    tempPowData[j, i] = powerData[j, i];
            // The extra row is filled first, and its last column takes 0.01 from a still-empty
            // cell. The extra column loop then overwrites that corner from its left neighbour.
            for (int i = 0; i < tempWaves.Length; i++)
                tempPowData[tempTrans.Length - 1, i] = tempPowData[tempTrans.Length - 2, i] + 0.01;
            for (int i = 0; i < tempTrans.Length; i++)
                tempPowData[i, tempWaves.Length - 1] = tempPowData[i, tempWaves.Length - 2] + 0.01;

           // A wavelength within 650 to 1300 but outside the table's wavelength span matches no
           // cell and gives a power of 0. The request still succeeds if the frequency map has that
           // wavelength.
           double outputValue = BilinearInterpolation(tempTrans, tempWaves, tempPowData, transmission, wavelength);
           string outputCommand = "L1F";
           // A wavelength not present in the frequency map has no frequency to send.
           double outputFrequency;
           try {
               outputFrequency = rawFreqCalibrationData[wavelength];
           } catch { return null; }
           // For example, a frequency of 80.5 and a power of 1.234 give "L1F80.500D1.23".
           outputCommand = outputCommand + outputFrequency.ToString("F3", CultureInfo.InvariantCulture) + "D";
           outputCommand = outputCommand + outputValue.ToString("F2", CultureInfo.InvariantCulture);
           return outputCommand; 
        }

        /// <summary>
        /// For each wavelength column, drops the normalized values after their first maximum. Then,
        /// for each of 0, 5, ..., 100 percent, it finds the bracketing segment in what remains and
        /// solves that line for the power that reaches the percentage. One try wraps all columns,
        /// so an exception stops the remaining columns and returns false with powerData only partly
        /// filled. One such exception is the index -1 reached when a column's first value is
        /// already its maximum.
        /// </summary>
        private bool FlipData()
        {
            bool processSuccessful = true;

            if (StripAndNormalize() == false) return false;
            if (wavelengthAxisValues == null) return false;
            if (powerAxisValues == null) return false;
            
            double xBefore = 0, xAfter = 0;
            double yBefore = 0, yAfter = 0;
            double slopeBefore = 0;
            double yInterpolant = 0;
            //For this lib, the axis are "flipped" as the Y-Axis is the fixed transmission % 
            //and the X-Axis is RF Value, this allows for easier pulling of data when interpolated
            transmissionAxisValues = new double[21];
            powerData = new double[transmissionAxisValues.Length, wavelengthAxisValues.Length];

            try
            {
                for (int wavelengthIndex = 0; wavelengthIndex < wavelengthAxisValues.Length; wavelengthIndex++)
                {
                    int lowerIndex = 0;
                    int upperIndex = 0;
                    int maxValueIndex = 0;

                    double[] tempDataArray = new double[normalizedData.GetLength(0)];
                    for (int i = 0; i < normalizedData.GetLength(0); i++)
                    {
                        tempDataArray[i] = normalizedData[i, wavelengthIndex];
                    }

                    //To cut off the high side of array
                    foreach (double currValue in tempDataArray)
                    {
                        maxValueIndex++;
                        if (currValue == tempDataArray.Max())
                            break;
                    }
                    // maxValueIndex counts the entries up to and including the first maximum; for
                    // example, [10, 60, 100, 90] keeps 3.
                    double[] tempMaxedDataArray = new double[maxValueIndex];
                    double[] tempPowerDataArray = new double[maxValueIndex];
                    for (int i = 0; i < maxValueIndex; i++)
                    {
                        tempMaxedDataArray[i] = tempDataArray[i];
                        tempPowerDataArray[i] = powerAxisValues[i];
                    }

                    for (int transmissionTableIndex = 0; transmissionTableIndex < transmissionAxisValues.Length; transmissionTableIndex++)
                    {

                        int transmissionValue = transmissionTableIndex * 5;
                        transmissionAxisValues[transmissionTableIndex] = transmissionValue;
                        // Uses the first segment below the lowest kept value and the bracketing
                        // segment inside the kept values. Otherwise it uses the last segment,
                        // which covers percentages above the kept values.
                        for (int i = 0; i < tempPowerDataArray.Length; i++)
                        {
                            if (i == tempPowerDataArray.Length - 1)
                            {
                                lowerIndex = i - 1;
                                upperIndex = i;
                                break;
                            }
                            else if ((i == 0 && transmissionValue < tempMaxedDataArray[0]) || (transmissionValue >= tempMaxedDataArray[i] && transmissionValue < tempMaxedDataArray[i + 1]))
                            {
                                lowerIndex = i;
                                upperIndex = i + 1;
                                break;
                            }
                        }
                        // The bracket indices lie within the kept prefix, so reading
                        // powerAxisValues and normalizedData directly gives the same points as the
                        // truncated copies.
                        xBefore = powerAxisValues[lowerIndex];
                        yBefore = normalizedData[lowerIndex, wavelengthIndex];
                        xAfter = powerAxisValues[upperIndex];
                        yAfter = normalizedData[upperIndex, wavelengthIndex];
                        // When the two powers are equal, the slope keeps its value from the last
                        // segment solved, or 0 before any. With 0, the division yields infinity or
                        // NaN rather than throwing.
                        if (xBefore != xAfter) { slopeBefore = (yAfter - yBefore) / (xAfter - xBefore); }
                        // Solves transmissionValue = yBefore + slope * (x - xBefore) for x. With
                        // points (1, 20) and (2, 60) and 40 percent, slope 40 and intercept -20
                        // give (40 + 20) / 40 = 1.5.
                        yInterpolant = (transmissionValue - (yBefore - (slopeBefore * xBefore))) / slopeBefore;
                        powerData[transmissionTableIndex, wavelengthIndex] = yInterpolant;
                    }
                }
            }
            catch
            {
                processSuccessful = false;
            }

            return processSuccessful;
        }

        /// <summary>
        /// Drops lines that start with '#', rejoins the rest with CR LF and splits the text on '['.
        /// Each piece is checked for both section names separately. A failure to open the file is
        /// reported in PowerRegionFailure, a duplicate or missing frequency section in
        /// FrequencyRegionFailure, and every failure returns false.
        /// </summary>
        private bool GetRawStrings(string filename)
        {
            
            int subRegionStringStart = 0, subRegionStringStart2 = 0;
            bool powerRegionFound = false, freqRegionFound = false;
            int powerRegionIndex = 0, freqRegionIndex = 0;

            System.IO.StreamReader readFile;
            try
            {
                readFile = new System.IO.StreamReader(filename);
            }
            catch (Exception)
            {
                powerRegionFailure = "Unable to access file: " + filename;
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
                string powerTrimmedDelimiter = powerTableDelimiter.TrimStart(new char[] { '[' });
                string freqTrimmedDelimiter = freqTableDelimiter.TrimStart(new char[] { '[' });
                foreach (string currRegion in regionData)
                {
                    //Checks for Power Delimiter
                    if (currRegion.Contains(powerTrimmedDelimiter))
                    {
                        if (powerRegionFound)
                        {
                            powerRegionFailure = "Duplicate " + powerTableDelimiter + " region found in " + filename;
                            return false;
                        }
                        else
                        {
                            powerRegionFound = true;
                            powerRegionIndex = row;
                            // The +2 skips the two CR LF characters added after the header line;
                            // the name itself already ends in ']'.
                            subRegionStringStart = currRegion.IndexOf(powerTrimmedDelimiter) + powerTrimmedDelimiter.Length + 2;
                        }
                    }
                    //Checks for Freq Delimiter
                    if (currRegion.Contains(freqTrimmedDelimiter))
                    {
                        if (freqRegionFound)
                        {
                            frequencyRegionFailure = "Duplicate " + freqTableDelimiter + " region found in " + filename;
                            return false;
                        }
                        else
                        {
                            freqRegionFound = true;
                            freqRegionIndex = row;
                            subRegionStringStart2 = currRegion.IndexOf(freqTrimmedDelimiter) + freqTrimmedDelimiter.Length + 2;
                        }
                    }
                    row++;
                }
            }
            else
            {
                powerRegionFailure = "No regions found in " + filename;
                return false;
            }

            // The power section is checked first, so when both sections are missing only the power
            // message is set.
            if (powerRegionFound)
            {
                PowerRegion = regionData[powerRegionIndex].Substring(subRegionStringStart, regionData[powerRegionIndex].Length - subRegionStringStart);
                PowerRegion = PowerRegion.TrimStart(new char[0]);
                PowerRegion = PowerRegion.Trim();
            }
            else
            {
                powerRegionFailure = "Missing " + powerTableDelimiter + " region in " + filename;
                return false;
            }
            if (freqRegionFound)
            {
                // TrimStart and TrimEnd with an empty array trim whitespace, which matches the
                // Trim used for the power section.
                FrequencyRegion = regionData[freqRegionIndex].Substring(subRegionStringStart2, regionData[freqRegionIndex].Length - subRegionStringStart2);
                FrequencyRegion = FrequencyRegion.TrimStart(new char[0]);
                FrequencyRegion = FrequencyRegion.TrimEnd(new char[0]);
            }
            else
            {
                frequencyRegionFailure = "Missing " + freqTableDelimiter + " region in " + filename;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Fills normalizedData, which drops the header row and column, and scales each wavelength
        /// column to a percent of its own maximum over the data rows. For example, a column of 10,
        /// 40, 80, 60 becomes 12.5, 50, 100, 75. A column whose maximum is 0 stays all zeros. A
        /// table with only the header row leaves the list empty, so Max() throws
        /// InvalidOperationException, which passes out of ParseRawFile.
        /// </summary>
        private bool StripAndNormalize()
        {
            if (rawCalibrationData == null) return false;
            normalizedData = new double[rawCalibrationData.GetLength(0) - 1, rawCalibrationData.GetLength(1) - 1];
            for (int i = 1; i < rawCalibrationData.GetLength(1); i++)
            {
                List<double> targetColumn = new List<double>();
                for (int i1 = 1; i1 < rawCalibrationData.GetLength(0); i1++)
                {
                    targetColumn.Add(rawCalibrationData[i1, i]);
                }
                double maxValue = targetColumn.Max();
                if (maxValue != 0)
                {
                    for (int targetRow = 0; targetRow < normalizedData.GetLength(0); targetRow++)
                    {
                        normalizedData[targetRow, i - 1] = (rawCalibrationData[targetRow + 1, i] / maxValue) * 100;
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Scans every cell for the one with x[indx] &lt;= xval &lt; x[indx+1] and y[indy] &lt;=
        /// yval &lt; y[indy+1]. It weights that cell's four corners by the opposite sub-rectangle
        /// areas over the cell area, and x indexes the first dimension of z. For a cell from 40 to
        /// 45 by 700 to 750 and the point (42, 710), the corners (40, 700), (45, 700), (40, 750)
        /// and (45, 750) get weights 0.48, 0.32, 0.12 and 0.08. When no cell matches, it returns 0.
        /// </summary>
        private double BilinearInterpolation(double[] x, double[] y, double[,] z, double xval, double yval)
        {
            double retVal = 0;
            for (int indx = 0; indx < x.Length - 1; indx++)
            {
                for (int indy = 0; indy < y.Length - 1; indy++)
                {
                    if (xval >= x[indx] && xval < x[indx + 1] && yval >= y[indy] &&  yval < y[indy+1])
                    {
                        //This is the actual math to blend the 4  nearest points
                        retVal = ((((((z[indx, indy] * (x[indx + 1] - xval)) * (y[indy + 1] - yval)) / (x[indx + 1] - x[indx])) / (y[indy + 1] - y[indy])) +
                                  (((((z[(indx + 1), indy] * (xval - x[indx])) * (y[indy + 1] - yval)) / (x[indx + 1] - x[indx])) / (y[indy + 1] - y[indy])))) +
                                  (((((z[indx, (indy + 1)] * (x[indx + 1] - xval)) * (yval - y[indy])) / (x[indx + 1] - x[indx])) / (y[indy + 1] - y[indy])))) + 
                                  (((((z[(indx+1), (indy + 1)] * (xval - x[indx])) * (yval - y[indy])) / (x[indx + 1] - x[indx])) / (y[indy + 1] - y[indy])));
                    }
                }
            }
            return retVal;
        }
    }
}
