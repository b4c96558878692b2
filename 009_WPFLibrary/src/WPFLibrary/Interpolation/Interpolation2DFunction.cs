using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Globalization;
using System.Linq;
using CommsLibrary;


namespace WPFLibrary.Interpolation
{
	/// <summary>
	/// Creates a Two Dimensional Interpolation Function made to be used
	/// with AOM calibration coefficients
	/// </summary>
	public class Interpolation2DFunction : INotifyPropertyChanged
	{
		#region Private Fields
		private const int PowerTableColumns = 15;
		private const int FreqTableLines = 621;
		private const int FreqTableColumns = 2;

		//All data region delimiters are assumed to start with '[' and end with ']'
		private const string powerTableDelimiter = "[Tunable RF Power vs Wavelength vs Transmission]";
		private const string freqTableDelimiter = "[Tunable Wavelength vs RF Frequency]";

		public AOMDevice aom;
		public Device laser;

		public string PowerRegion;
		public string FrequencyRegion;

		private double[,] rawCalibrationData;
		private double[] powerAxisValues;
		private double[] wavelengthAxisValues;
		private double[] transmissionAxisValues;
		private double[,] powerData;
		private double[,] normalizedData;

		private Dictionary<int, double> rawFreqCalibrationData = new Dictionary<int, double>();
		private bool aomInternalToLaser = false;
		private int lastGoodWavelength = 680;

		private int wavelength = 680;
		private double transmission = 0;
		private double calculatedValue = 0;

		public bool powerRegionIsGood = false;
		#endregion

		#region Public Properties
		public bool AOMInternalToLaser
		{
			get
			{
				return aomInternalToLaser;
			}
			set
			{
				aomInternalToLaser = value;

				// Once the AOM is driven through the laser, the separate controller connection is
				// closed and commands go to the laser.
				if (aom != null && aom.IsOpen && value)
				{
					aom.Close();
				}
			}
		}
		public double[,] NormalizedData
		{
			get
			{
				return normalizedData;
			}
			set
			{
				normalizedData = value;
				// Re-runs only the inversion and skips normalization. It returns false unless a
				// parse has already set both axis arrays.
				FlipData(true);
			}
		}
		public Dictionary<int, double> FrequencyData
		{
			get
			{
				return rawFreqCalibrationData;
			}
			set
			{
				rawFreqCalibrationData = value;
			}
		}
		#endregion

		#region Public Methods
		public bool ParseRawFile(string filename, bool silentMode)
		{
			bool success = true;
			powerRegionIsGood = true;

			string[] tempStringArray;
			string[] rowStrings;

			//Reset the value of the arrays used to store the interpolated portion of the AOM File
			if (normalizedData != null)
			{
				for (int i = 0; i < normalizedData.GetLength(0); i++)
				{
					for (int j = 0; j < normalizedData.GetLength(1); j++)
					{
						normalizedData[i, j] = 0.0;
					}
				}
			}
			// The dictionary must be empty before the 680..1300 keys are added below, because Add
			// throws on a key that already exists when a second file is parsed.
			rawFreqCalibrationData.Clear();

			if (!GetRawStrings(filename,silentMode))
			{
				powerRegionIsGood = success = false;
				return success;
			}
			
			//Get table values from table string data
			rowStrings = PowerRegion.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			if (rowStrings.Length != 0)
			{
				int row = 0;
				foreach (string rowString in rowStrings)
				{
					// Trailing tabs are removed first, so a row must have exactly 15 tab-separated
					// fields: one power column plus 14 wavelengths.
					string rowStringTrim = rowString.TrimEnd(new char[] { '\t' });
					tempStringArray = rowStringTrim.Split(new char[] { '\t' });
					if (tempStringArray.Length == PowerTableColumns)
					{
						// The table is sized from the total line count when the first row is read.
						// Row 0 is the wavelength header, and column 0 of later rows is the power
						// axis.
						if (row == 0)
							rawCalibrationData = new double[rowStrings.Length, tempStringArray.Length];

						for (int col = 0; col < rawCalibrationData.GetLength(1); col++)
						{
							double temp;
							if (!double.TryParse(tempStringArray[col], out temp))
							{
								if (!silentMode)
									MessageBox.Show("Invalid data in " + powerTableDelimiter + " region of " + filename + " at row " + (row + 1).ToString(), "AOM File Error");
								powerRegionIsGood = success = false;
								// This break leaves only the column loop. Later rows are still
								// parsed, but success stays false.
								break;
							}
							rawCalibrationData[row, col] = temp;
						}
					}
					else
					{
						if (!silentMode)
							MessageBox.Show("Missing column data in " + powerTableDelimiter + " region of " + filename + " at row " + (row + 1).ToString(), "AOM File Error");
						powerRegionIsGood = success = false;
						break;
					}
					row++;
				}
			}
			else
			{
				if (!silentMode)
					MessageBox.Show("Missing row data in " + powerTableDelimiter + " region of " + filename, "AOM File Error");
				powerRegionIsGood = success = false;
				return success;
			}

			//Save the axis values from rawCalibrationData as wavelength and power axis values
			if (rawCalibrationData != null)
			{
				wavelengthAxisValues = new double[rawCalibrationData.GetLength(1) - 1];
				for (int column = 1; column < rawCalibrationData.GetLength(1); column++)
				{
					wavelengthAxisValues[column - 1] = rawCalibrationData[0, column];
				}

				powerAxisValues = new double[rawCalibrationData.GetLength(0) - 1];
				for (int row = 1; row < rawCalibrationData.GetLength(0); row++)
				{
					powerAxisValues[row - 1] = rawCalibrationData[row, 0];
				}
				if (!FlipData(false))
				{
					if (!silentMode)
						MessageBox.Show("Encountered a problem processing " + filename, "AOM File Error");
					success = false;
				}

				//Initialize 'Tunable Wavelength vs. RF Frequency' Dictionary Values
				for (int i = 680; i <= 1300; i++)
				{
					// Every key is pre-filled with 0.0, so a wavelength the file does not list
					// reads as 0 MHz. SendAOMString later raises that to its 73 MHz minimum.
					rawFreqCalibrationData.Add(i, 0.0);
				}

				//Get the 'Tunable Wavelength vs. RF Frequency' Dictionary values from file
				rowStrings = FrequencyRegion.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
				// The count must be exactly 621, one line per whole wavelength from 680 to 1300
				// inclusive (1300 - 680 + 1 = 621).
				if (rowStrings.Length == FreqTableLines)
				{
					int row = 0;
					foreach (string rowString in rowStrings)
					{
						string rowStringTrim = rowString.TrimEnd(new char[] { '\t' });
						tempStringArray = rowStringTrim.Split(new char[] { '\t' });
						if (tempStringArray.Length == FreqTableColumns)
						{
							double keyTemp;
							double valTemp;
							if (!double.TryParse(tempStringArray[0], out keyTemp))
							{
								if (!silentMode)
									MessageBox.Show("Invalid data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString(), "AOM File Error");
								success = false;
								break;
							}
							if (!double.TryParse(tempStringArray[1], out valTemp))
							{
								if (!silentMode)
									MessageBox.Show("Invalid data in " + freqTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString(), "AOM File Error");
								success = false;
								break;
							}

							// The key is truncated to a whole number, so 700.9 overwrites 700. A
							// duplicate key overwrites the earlier line, and a key outside
							// 680..1300 adds a new entry.
							rawFreqCalibrationData[(int)keyTemp] = valTemp;
						}
						else
						{
							if (!silentMode)
								MessageBox.Show("Missing column data in " + powerTableDelimiter + " region of " + filename + "at line " + (row + 1).ToString(), "AOM File Error");
							success = false;
							break;
						}
						row++;
					}
				}
				else
				{
					if (!silentMode)
						MessageBox.Show("Missing row data in " + filename, "AOM File Error");
					success = false;
				}
			}
			else
			{
				if (!silentMode)
					MessageBox.Show("Formatting problem in " + filename, "AOM File Error");
				success = false;
			}
			return success;
		}
		public bool FlipData(bool FlipOnly)
		{
			bool success = true;

			if (((FlipOnly) || (StripAndNormalize())) && (wavelengthAxisValues != null && powerAxisValues != null))
			{
				double x1 = 0.0;
				double x2 = 0.0;
				double y1 = 0.0;
				double y2 = 0.0;
				double yScale = 0.0;
				double y = 0.0;
				// 21 points hold the transmissions 0, 5, ..., 100 percent (j * 5).
				transmissionAxisValues = new double[21];
				powerData = new double[transmissionAxisValues.Length, wavelengthAxisValues.Length];
				try
				{
					for (int i = 0; i < wavelengthAxisValues.Length; i++)
					{
						int first = 0;
						int last = 0;
						int numberPointsForInterpolation = 0;

						// This scale holds every normalized power row, including the last one.
						double[] wavelengthScale = new double[normalizedData.GetLength(0)];
						for (int powerIndex = 0; powerIndex < normalizedData.GetLength(0); powerIndex++)
						{
							wavelengthScale[powerIndex] = normalizedData[powerIndex, i];
						}

						//This ensures that only the points before the max can be used to interpolate
						foreach (double t in wavelengthScale)
						{
							numberPointsForInterpolation++;
							// Counting stops at the first occurrence of the column maximum, and
							// that point is included. Points after the peak never take part in the
							// inversion.
							if (t == wavelengthScale.Max())
							{
								break;
							}
						}

						double[] validScale = new double[numberPointsForInterpolation];
						double[] validPowerScale = new double[numberPointsForInterpolation];
						for (int w = 0; w < numberPointsForInterpolation; w++)
						{
							validScale[w] = wavelengthScale[w];
							validPowerScale[w] = powerAxisValues[w];
						}

						for (int j = 0; j < transmissionAxisValues.Length; j++)
						{
							int transmissionPercentage = j * 5;
							transmissionAxisValues[j] = transmissionPercentage;
							if (numberPointsForInterpolation > 1)
							{
								for (int k = 0; k < validPowerScale.Length; k++)
								{
									if (k == validPowerScale.Length - 1)
									{
										first = k - 1;
										last = k;
										break;
									}

									// Finds the segment where validScale[k] <= target <
									// validScale[k+1]. A target below the first point extrapolates
									// from the first two points; past the data, the k == last check
									// above falls back to the last two points and extrapolates.
									if ((k == 0 && transmissionPercentage < validScale[0]) || ((transmissionPercentage >= validScale[k]) && (transmissionPercentage < validScale[k + 1])))
									{
										first = k;
										last = k + 1;
										break;
									}
								}
							}
							else
							{
								// With a single usable point, rows 0 and 1 of the full column are
								// used instead.
								last = 1;
								first = 0;
							}
							x1 = powerAxisValues[first];
							y1 = normalizedData[first, i];
							x2 = powerAxisValues[last];
							y2 = normalizedData[last, i];
							if (x1 != x2)
							{
								yScale = (y2 - y1) / (x2 - x1);
							}
							// Inverts the line through (x1,y1) and (x2,y2) to find the power for a
							// transmission. For example, (10,20) and (20,60) give slope 4 and
							// intercept -20, so 50% maps to (50+20)/4 = 17.5.
							y = (transmissionPercentage - (y1 - yScale * x1)) / yScale;
							powerData[j, i] = y;
						}
					}
				}
				catch
				{
					success = false;
				}
			}
			else
			{
				return false;
			}
			return success;
		}
		public bool GetRawStrings(string filename, bool silentMode)
		{
			int powerIndex = 0;
			int freqIndex = 0;
			bool tablePresent = false;
			bool tableFreqPresent = false;
			int powerTableIndex = 0;
			int freqTableIndex = 0;

			//Reset the current culture to InvariantCulture (Making indexing by number, rather than letter)
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			StreamReader file;
			try
			{
				file = new StreamReader(filename);
			}
			catch (System.Exception)
			{
				if (!silentMode)
					MessageBox.Show("Unable to access file: " + filename + ".", "AOM File Error");
				return false;
			}
			TextReader readFile = file;
			string fileString = string.Empty;

			//Read file into string, skipping commented lines that begin with #
			while (!file.EndOfStream)
			{
				string temp = readFile.ReadLine();
				// Only lines whose first character is '#' are dropped. A '#' later in a line is
				// kept.
				if (!temp.StartsWith("#"))
				{
					fileString += temp;
					fileString += "\r\n";
				}
			}
			file.Close();

			//Split String into regions
			string[] regions = fileString.Split(new char[] { '[' }, System.StringSplitOptions.RemoveEmptyEntries);
			if (regions.Length != 0)
			{
				int i = 0;
				// The file was split on '[', so regions no longer carry it, and the delimiters are
				// matched without it. Any '[' inside data would also start a new region.
				string powerDelimiter = powerTableDelimiter.TrimStart(new char[] { '[' });
				string freqDelimiter = freqTableDelimiter.TrimStart(new char[] { '[' });
				foreach (string region in regions)
				{
					if (region.Contains(powerDelimiter))
					{
						if (tablePresent)
						{
							if (!silentMode)
								MessageBox.Show("Duplicate " + powerTableDelimiter + " region found in " + filename + ".", "AOM File Error");
							return false;
						}
						tablePresent = true;
						powerTableIndex = i;
						// Skips the header text (without its '[') plus 2 characters, which are the
						// "\r\n" that GetRawStrings appended to the header line, so the region
						// starts at the first data row.
						powerIndex = region.IndexOf(powerDelimiter) + powerDelimiter.Length + 2;
					}
					if (region.Contains(freqDelimiter))
					{
						if (tableFreqPresent)
						{
							if (!silentMode)
								MessageBox.Show("Duplicate " + freqTableDelimiter + " region found in " + filename + ".", "AOM File Error");
							return false;
						}
						tableFreqPresent = true;
						freqTableIndex = i;
						freqIndex = region.IndexOf(freqDelimiter) + freqDelimiter.Length + 2;
					}
					i++;
				}
			}
			else
			{
				if (!silentMode)
					MessageBox.Show("No regions found in " + filename + ".", "AOM File Error");
				return false;
			}
			if (tablePresent)
			{
				// Trimming removes the trailing "\r\n" and spaces, so the row split does not yield
				// an empty last row.
				PowerRegion = regions[powerTableIndex].Substring(powerIndex, (regions[powerTableIndex].Length - powerIndex));
				PowerRegion = PowerRegion.TrimStart();
				PowerRegion = PowerRegion.Trim();
			}
			else
			{
				if (!silentMode)
					MessageBox.Show("Missing " + powerTableDelimiter + " region in " + filename + ".", "AOM File Error");
				return false;
			}

			if (tableFreqPresent)
			{
				FrequencyRegion = regions[freqTableIndex].Substring(freqIndex, (regions[freqTableIndex].Length - freqIndex));
				FrequencyRegion = FrequencyRegion.TrimStart();
				FrequencyRegion = FrequencyRegion.TrimEnd();
			}
			else
			{
				if (!silentMode)
					MessageBox.Show("Missing " + freqTableDelimiter + " region in " + filename + ".", "AOM File Error");
				return false;
			}

			//Reset Thread Culture to EN-GB
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

			return true;
		}
		public void DoInterpolate()
		{
			
			if ((transmissionAxisValues == null) || (wavelengthAxisValues == null) || (powerData == null))
			{
				CalculatedValue = 0.0;
			}
			else
			{
				//Add one point to the transmission axis for interpolation
				double[] xValue = new double[transmissionAxisValues.Length + 1];
				for (int i = 0; i < transmissionAxisValues.Length; i++)
				{
					xValue[i] = transmissionAxisValues[i];
				}
				// BilinearInterpolation matches half-open cells [x1,x2), so without this extra
				// point 100% transmission (or the last wavelength) would fall in no cell and give
				// 0. For example, 100 now lands in [100,100.01).
				xValue[transmissionAxisValues.Length] = transmissionAxisValues[transmissionAxisValues.Length - 1] + 0.01;

				//Add one point to the wavelength axis for interpolation
				double[] yValue = new double[wavelengthAxisValues.Length + 1];
				for (int wavelength = 0; wavelength < wavelengthAxisValues.Length; wavelength++)
				{
					yValue[wavelength] = wavelengthAxisValues[wavelength];
				}
				yValue[wavelengthAxisValues.Length] = wavelengthAxisValues[wavelengthAxisValues.Length - 1] + 0.01;

				//Add extra points to the end of both axes of powerData
				double[,] zValue = new double[xValue.Length, yValue.Length];
				for (int index = 0; index < wavelengthAxisValues.Length; index++)
				{
					for (int transmissionIndex = 0; transmissionIndex < transmissionAxisValues.Length; transmissionIndex++)
					{
						zValue[transmissionIndex, index] = powerData[transmissionIndex, index];
					}
				}
				// The padded last row is filled before the padded last column, so the corner cell
				// takes the padded-row value + 0.01. Swapping the loops changes that corner.
				for (int i = 0; i < yValue.Length; i++)
				{
					zValue[xValue.Length - 1, i] = zValue[xValue.Length - 2, i] + 0.01;
				}
				for (int i = 0; i < xValue.Length; i++)
				{
					zValue[i, yValue.Length - 1] = zValue[i, yValue.Length - 2] + 0.01;
				}

				CalculatedValue = BilinearInterpolation(xValue, yValue, zValue, transmission, wavelength);

				
				SendAOMString(false);
				
			}			
		}
		public void DoInterpolateUsingPolynomial()
		{
			if ((transmissionAxisValues == null) || (wavelengthAxisValues == null) || (powerData == null))
			{
				CalculatedValue = 0.0;
			}
			else
			{
				//Add one point to the transmission axis for interpolation
				double[] xValue = new double[transmissionAxisValues.Length + 1];
				for (int i = 0; i < transmissionAxisValues.Length; i++)
				{
					xValue[i] = transmissionAxisValues[i];
				}
				xValue[transmissionAxisValues.Length] = transmissionAxisValues[transmissionAxisValues.Length - 1] + 0.01;

				//Add one point to the wavelength axis for interpolation
				double[] yValue = new double[wavelengthAxisValues.Length + 1];
				for (int wavelength = 0; wavelength < wavelengthAxisValues.Length; wavelength++)
				{
					yValue[wavelength] = wavelengthAxisValues[wavelength];
				}
				yValue[wavelengthAxisValues.Length] = wavelengthAxisValues[wavelengthAxisValues.Length - 1] + 0.01;

				//Add extra points to the end of both axes of powerData
				double[,] zValue = new double[xValue.Length, yValue.Length];
				for (int index = 0; index < wavelengthAxisValues.Length; index++)
				{
					for (int transmissionIndex = 0; transmissionIndex < transmissionAxisValues.Length; transmissionIndex++)
					{
						zValue[transmissionIndex, index] = powerData[transmissionIndex, index];
					}
				}
				for (int i = 0; i < yValue.Length; i++)
				{
					zValue[xValue.Length - 1, i] = zValue[xValue.Length - 2, i] + 0.01;
				}
				for (int i = 0; i < xValue.Length; i++)
				{
					zValue[i, yValue.Length - 1] = zValue[i, yValue.Length - 2] + 0.01;
				}

				double ans = BilinearInterpolation(xValue, yValue, zValue, transmission, wavelength);
				// The result is rounded to a whole number through decimal. Casting NaN or infinity
				// to decimal throws OverflowException.
				CalculatedValue = (int)System.Math.Round((decimal)ans);
				SendAOMString(true);
			}
		}
		public double DoReverseInterpolate(double freq, double power)
		{
			if (powerAxisValues == null || wavelengthAxisValues == null || normalizedData == null)
			{
				return 0.0;
			}
			else
			{
				int[] xcords = rawFreqCalibrationData.Keys.ToArray();
				double[] ycords = rawFreqCalibrationData.Values.ToArray();
				// The frequency is first turned into a wavelength through the frequency table,
				// truncated to whole nm, and then used as the second axis.
				int wavelength = (int)Interpolate1DForX(xcords, ycords, freq);

				//Add one point to the power axis for interpolation
				double[] xValue = new double[powerAxisValues.Length + 1];
				for (int i = 0; i < powerAxisValues.Length; i++)
				{
					xValue[i] = powerAxisValues[i];
				}
				xValue[powerAxisValues.Length] = powerAxisValues[powerAxisValues.Length - 1] + 1;

				//Add one point to the wavelength axis for interpolation
				double[] yValue = new double[wavelengthAxisValues.Length + 1];
				for (int i = 0; i < wavelengthAxisValues.Length; i++)
				{
					yValue[i] = wavelengthAxisValues[i];
				}
				// The reverse lookup pads by 1 instead of 0.01 because its axes are power and
				// wavelength rather than transmission.
				yValue[wavelengthAxisValues.Length] = wavelengthAxisValues[wavelengthAxisValues.Length - 1] + 1;
				//Add extra points to the end of both axes of normalizedData
				double[,] zValue = new double[xValue.Length, yValue.Length];
				for (int index = 0; index < wavelengthAxisValues.Length; index++)
				{
					for (int powerIndex = 0; powerIndex < powerAxisValues.Length; powerIndex++)
					{
						zValue[powerIndex, index] = normalizedData[powerIndex, index];
					}
				}
				for (int i = 0; i < yValue.Length; i++)
				{
					zValue[xValue.Length - 1, i] = zValue[xValue.Length - 2, i] + 1;
				}
				for (int i = 0; i < xValue.Length; i++)
				{
					zValue[i, yValue.Length - 1] = zValue[i, yValue.Length - 2] + 1;
				}
				double temp = (BilinearInterpolation(xValue, yValue, zValue, power, wavelength));
				// Returns the transmission percentage rounded to a whole number.
				return ((int)System.Math.Round((decimal)temp));
			}
		}

		#endregion

		#region Public Properties
		public int Wavelength
		{
			get
			{
				return wavelength;
			}
			set
			{
				wavelength = value;
				// Only values in 650..1300 update lastGoodWavelength; any value is still stored.
				// No PropertyChanged is raised for Wavelength.
				if (value >= 650 && value <= 1300)
					lastGoodWavelength = value;
			}
		}
		public int Transmission
		{
			get
			{
				return (int)(transmission);
			}
			set
			{
				if (value > 100)
					transmission = 100;
				else if (value < 0)
					transmission = 0;
				else
					transmission = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Transmission"));
			}
		}
		public double CalculatedValue
		{
			get
			{
				return calculatedValue;
			}
			set
			{
				calculatedValue = value;
				OnPropertyChanged(new PropertyChangedEventArgs("CalculatedValue"));
			}
		}
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, e);
			}
		}

		#region Private Implementations
		private double BilinearInterpolation(double[] x, double[] y, double[,] z, double xval, double yval)
		{
			double result = 0.0;

			// Both axes must be ascending. A point outside every cell leaves the result at 0.
			for (int i = 0; i < x.Length - 1; i++)
			{
				for (int j = 0; j < y.Length - 1; j++)
				{
					double x1 = x[i];
					double x2 = x[i + 1];
					double y1 = y[j];
					double y2 = y[j + 1];

					//Only the cell that contains the requested point contributes
					if ((xval >= x1) && (xval < x2) && (yval >= y1) && (yval < y2))
					{
						// The four corner weights sum to 1. At the centre of a cell each corner
						// counts 0.25.
						result = z[i, j] * (x2 - xval) * (y2 - yval) / (x2 - x1) / (y2 - y1)
							+ z[i + 1, j] * (xval - x1) * (y2 - yval) / (x2 - x1) / (y2 - y1)
							+ z[i, j + 1] * (x2 - xval) * (yval - y1) / (x2 - x1) / (y2 - y1)
							+ z[i + 1, j + 1] * (xval - x1) * (yval - y1) / (x2 - x1) / (y2 - y1);
					}
				}
			}
			return result;
		}
		private void SendAOMString(bool usePolynomial)
		{
			// If AOM is internal to the TLS, all we have to do is send a command to the TLS
			if (AOMInternalToLaser)
			{
				if ((laser != null) && laser.Connected)
				{
					//write the command we need for AOM calibration to a string
					string AOMCalString = "AOMTT=";
					// Sends the clamped whole-number transmission, for example "AOMTT=45". The
					// interpolated value is not sent on this path.
					AOMCalString += Transmission.ToString("D");

					laser.SendCommand(AOMCalString);
				}
			}
			//send the string to the AOM controller
			else
			{
				//write initial aom command string, F will represent the "interpolated frequency" for the AOM
				string AOMCalString = "L1F";

				// The command reads L1F<MHz, 3 decimals>D<value, 2 decimals>. For example, 109.083
				// MHz and 12.5 give "L1F109.083D12.50"; the invariant culture keeps '.' as the
				// separator.
				double wavelengthToUse;

				//this should never happen, but just incase set this default value
				double aomFrequencyToUse = 109.083;

				//if using the polynomial, then just calculate the frequency
				if (usePolynomial)
					aomFrequencyToUse = CalculateAOMFrequency();
				//otherwise, look in the data for the wavelength (interpolated data)
				else
				{
					//we want to get the defined "lastGoodWavelength", it will be between 650nm and 1300nm, as opposed
					//to using the class level "wavelength" variable... the reasoning is that if, for some reason, the 
					//wavelength was outside of the range above the AOM frequency would be undefined.   
					if ((wavelength >= 680) && (wavelength <= 1300))
						wavelengthToUse = wavelength;
					else
						wavelengthToUse = lastGoodWavelength;

					//set a try catch because we don't know if the wavelength given is in the interpolated data
					try
					{
						// lastGoodWavelength can hold 650..679, which has no key. The lookup then
						// throws, and the 109.083 default is used.
						aomFrequencyToUse = rawFreqCalibrationData[(int)wavelengthToUse];
					}
					catch { }
				}

				//minimum of 73 MHz
				if (aomFrequencyToUse < 73) aomFrequencyToUse = 73;
				//maximum of 147 MHz
				if (aomFrequencyToUse > 147) aomFrequencyToUse = 147;

				//We need to reset the current culture to Invariant Culture to make sure the AOMCalString is formatted as a number rather
				//than as a letter.
				Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

				//add the value in MHz to the AOMCalString
				AOMCalString += aomFrequencyToUse.ToString("F3") + "D";

				//add the interpolated value to the AOMCalString and put the CurrentCulture back to british.
				AOMCalString += calculatedValue.ToString("F2");
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

				//if the AOM is defined and is connected, send the command.
				if ((aom != null) && aom.IsOpen)
				{
					aom.SendCommand(AOMCalString);
				}
			}
		}
		private bool StripAndNormalize()
		{
			if (rawCalibrationData == null)
				return false;
			// Drops the header row and the power column, so normalizedData[p, w] lines up with
			// powerAxisValues[p] and wavelengthAxisValues[w].
			normalizedData = new double[rawCalibrationData.GetLength(0) - 1, rawCalibrationData.GetLength(1) - 1];
			for (int wavelength = 1; wavelength < rawCalibrationData.GetLength(1); wavelength++)
			{
				List<double> tempList = new List<double>();
				for (int row = 1; row < rawCalibrationData.GetLength(0); row++)
				{
					tempList.Add(rawCalibrationData[row, wavelength]);
				}
				double max = tempList.Max();
				if (max != 0.0)
				{
					for (int i = 0; i < normalizedData.GetLength(0); i++)
					{
						// Each column becomes a percentage of its own maximum. For example, 2, 5
						// and 10 become 20, 50 and 100. A column whose maximum is 0 is left all
						// zeros.
						normalizedData[i, wavelength - 1] = ((rawCalibrationData[i + 1, wavelength] / max) * 100);
					}
				}
			}
			return true;
		}
		private double CalculateAOMFrequency()
		{
			// A cubic in nm using the raw wavelength field, not lastGoodWavelength. For example,
			// 680 nm gives about 144.2 MHz.
			return (418.954 - (.659408 * wavelength) + (.000454036 * wavelength * wavelength) - (.000000115463 * wavelength * wavelength * wavelength));
		}
		private double Interpolate1DForX(int[] yAxis, double[] xAxis, double xcord)
		{
			int first = 0;
			int last = 0;

			double x1 = 0.0;
			double x2 = 0.0;
			double y1 = 0.0;
			double y2 = 0.0;
			double yScale = 0.0;
			double y = 0.0;

			for (int k = 0; k < xAxis.Length; k++)
			{
				if (k == xAxis.Length - 1)
				{
					first = k - 1;
					last = k;
					break;
				}

				// The values must fall as the index rises. For example, 121 MHz at 700 and 119 MHz
				// at 701 give 120 MHz → 700.5. A frequency outside the table extrapolates from the
				// last two entries.
				if ((xcord <= xAxis[k]) && (xcord > xAxis[k + 1]))
				{
					first = k;
					last = k + 1;
					break;
				}
			}

			x1 = xAxis[first];
			y1 = yAxis[first];
			x2 = xAxis[last];
			y2 = yAxis[last];

			// Equal neighbouring frequencies return 0.
			if (x1 != x2)
			{
				yScale = (y2 - y1) / (x2 - x1);
				return (yScale * xcord) - (yScale * x1) + y1;
			}

			return 0.0;
		}
		#endregion
	}
}
