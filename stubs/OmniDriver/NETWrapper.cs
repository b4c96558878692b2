// Stand-in for the spectrometer driver's .NET wrapper (OmniDriver), which no registry here
// serves. It is a device driver: by default no spectrometer is attached; a test attaches one,
// giving its serial number, model name, wavelength table and a function that returns the
// counts for an integration time in microseconds.
using System;
using System.Collections.Generic;

namespace OmniDriver
{
    public class NETWrapper
    {
        public class Spectrometer
        {
            public string SerialNumber;
            public string Name;
            public double[] Wavelengths;
            public Func<int, double[]> Measure;
        }

        public static List<Spectrometer> Attached { get; } = new List<Spectrometer>();

        readonly List<Spectrometer> open = new List<Spectrometer>();
        readonly Dictionary<int, int> integrationTimes = new Dictionary<int, int>();

        public void CreateWrapper()
        {
        }

        public int openAllSpectrometers()
        {
            open.Clear();
            open.AddRange(Attached);
            return open.Count;
        }

        public void closeAllSpectrometers()
        {
            open.Clear();
        }

        public string getSerialNumber(int index)
        {
            return open[index].SerialNumber;
        }

        public string getName(int index)
        {
            return open[index].Name;
        }

        public void setExternalTriggerMode(int index, int mode)
        {
            _ = open[index];
        }

        public void setIntegrationTime(int index, int microseconds)
        {
            _ = open[index];
            integrationTimes[index] = microseconds;
        }

        public void setBoxcarWidth(int index, int width)
        {
            _ = open[index];
        }

        public double[] getSpectrum(int index)
        {
            int time;
            integrationTimes.TryGetValue(index, out time);
            return (double[])open[index].Measure(time).Clone();
        }

        public double[] getWavelengths(int index)
        {
            return (double[])open[index].Wavelengths.Clone();
        }
    }
}
