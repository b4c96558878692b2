using System.ComponentModel;
using System.Globalization;
using System.Threading;
using AOMInterpolationLibrary;
using CommsLibrary;

namespace WPFLibrary.Interpolation
{
	/// <summary>
	/// The fixed-wavelength twin of Interpolation2DFunction: turns a transmission percentage into
	/// the fixed AOM's RF power through the calibration table of FixedAOMInterpolation, and sends it
	/// to the AOM controller, or the transmission to the laser when the AOM is driven through it.
	/// </summary>
	public class Interpolation1DFunction : INotifyPropertyChanged
	{
		#region Private Fields
		public AOMDevice aom;
		public Device laser;

		private FixedAOMInterpolation fixedInterpolation = new FixedAOMInterpolation();
		private bool aomInternalToLaser = false;
		private double transmission = 0;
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
		#endregion

		#region Public Methods
		/// <summary>
		/// Reads the [Fixed RF Power vs Transmission] region of a calibration file; false when it is
		/// missing or bad (FixedAOMInterpolation.FixedRegionFailure tells why).
		/// </summary>
		public bool ParseRawFile(string filename)
		{
			return fixedInterpolation.ParseRawFile(filename);
		}

		/// <summary>
		/// Interpolates the RF power for Transmission and sends it. Without a parsed table nothing
		/// goes to the AOM controller.
		/// </summary>
		public void DoInterpolate()
		{
			SendAOMString();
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
		private void SendAOMString()
		{
			// If AOM is internal to the laser, all we have to do is send a command to the laser
			if (AOMInternalToLaser)
			{
				if ((laser != null) && laser.Connected)
				{
					// Sends the clamped whole-number transmission, for example "AOMFT=45".
					laser.SendCommand("AOMFT=" + Transmission.ToString("D"));
				}
			}
			//send the string to the AOM controller
			else
			{
				// The command reads L1D<power, 2 decimals>, formatted in the invariant culture so
				// the separator is '.'.
				Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
				string AOMCalString = fixedInterpolation.DoInterpolate(Transmission);
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

				//if the AOM is defined and is connected, send the command.
				if ((AOMCalString != null) && (aom != null) && aom.IsOpen)
				{
					aom.SendCommand(AOMCalString);
				}
			}
		}
		#endregion
	}
}
