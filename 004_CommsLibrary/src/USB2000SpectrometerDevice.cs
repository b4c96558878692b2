using System;
using System.Collections.Generic;
using System.Collections;
using OmniDriver; //This namespace has OmniDriver.NETWrapper

namespace CommsLibrary
{
    /// <summary>
    /// Class USB2000Spectrometer facilitates transmission of commands, parameters and data to a spectrometer connected to the USB port of a 
    /// PC/104 embedded computer or a standard PC. Note that it is possible to connect multiple spectrometers to a
    /// single PC/104 embedded computer or a standard PC. This class inherits abstract class Device which defines the methods that this
    /// class implements.
    /// </summary>
public class USB2000SpectrometerDevice : Device
{
    public OmniDriver.NETWrapper wrapper;
    int numberOfSpectrometers;

    private string deviceName = "";

    public delegate void UpdateReadings(double[] xPoints, double[] yPoints, string name, string peak, int peakIndex, int peakCount);
    public event UpdateReadings SpectrometerDataAvailable;

    public bool auto_integrate = true;

    public int integrate_time = 80;

    public int boxcar = 15;
    public float peakWavelength;
    public int peakIndex;
    public int peakCount;
    private bool lastAcquisitionOk;

    static Dictionary<string, int> deviceList = new Dictionary<string, int>();

    private static ArrayList functionList = new ArrayList()
    {
        "PeakWavelength",              
        "PeakIndex",
        "PeakCount"    
    };

    public static Dictionary<string, int> DeviceList
    {
        get
        {
            return deviceList;
        }
    }

    public static ArrayList FunctionList
    {
        get
        {
            return functionList;
        }
    }

    /// <summary>
    /// Builds the static serial-number-to-index map by opening every attached unit, reading each
    /// serial, and closing them all again. DeviceName only accepts serials found here, so this must
    /// run first. A repeated serial makes Dictionary.Add throw.
    /// </summary>
    public static void GetDevices()
    {        
        int numberOfSpectrometers = 0;        
        deviceList.Clear();
        OmniDriver.NETWrapper wrapper = null;

        try
        {
            wrapper = new OmniDriver.NETWrapper();
            wrapper.CreateWrapper();
        }
        catch { }

        if (wrapper != null)
        {
            numberOfSpectrometers = wrapper.openAllSpectrometers();            
        }

        if (numberOfSpectrometers > 0)
        {           
            for (int x = 0; x < numberOfSpectrometers; x++)
            {
                string deviceName = wrapper.getSerialNumber(x);
                deviceList.Add(deviceName, x);                
            }
        }
        if (wrapper != null)
        {
            wrapper.closeAllSpectrometers();            
        }
    }

    /// <summary>
    /// For USB2000Spectrometer device, this string holds the serial number that identifies the spectrometer connected on the USB port.
    /// </summary>
    public string DeviceName
    {
        get
        {
            return deviceName;
        }
        set
        {
            // An unknown serial leaves the previous deviceName unchanged but resets the index to
            // 0.
            if (deviceList.ContainsKey(value))
            {
                deviceName = value;
                Connected = true;
                DeviceInstance = deviceList[value];
            }
            else
            {
                DeviceInstance = 0;
                Connected = false;
            }
        }
    }

    /// <summary>
    /// For an enumerated USB2000Spectrometer device, initialize the device identifier string, set the type of device and set the connected
    /// flag to true.
    /// </summary>
    /// <param name="deviceSN">device identifier string (device serial number)</param>
    public USB2000SpectrometerDevice(string deviceSN)
    {
        bool wrapperCreated = true;
        try
        {
            wrapper = new OmniDriver.NETWrapper();
            wrapper.CreateWrapper();
        }
        catch (Exception ex)
        {
            wrapperCreated = false;
            Connected = false;
        }

        TypeOfDevice = DeviceType.USB2000Spectrometer;
        DeviceName = deviceSN;
        if (!wrapperCreated) Connected = false;
    }

    /// <summary>
    /// Acquires a spectrum with its associated wavelengths, updates the peak values and raises SpectrometerDataAvailable.
    /// </summary>
    public void GetSpectrum()
    {
        int number_of_pixels = 0;

        double[] spectrum = null, wavelength = null;
        bool done = false;
        double maximum = 2500, minimum = 500;
        string modelName = "";
        lastAcquisitionOk = false;

        if (IsOpen)
        {
            try
            {
                modelName = wrapper.getName(DeviceInstance); //"USB4000" or "USB2000+"
                wrapper.setExternalTriggerMode(DeviceInstance, 0x04);
            }
            catch (Exception ex)
            {
                Close();
                return;
            }
            // The USB4000 has a wider count window than other models: 10000 to 50000 instead of
            // 500 to 2500.
            if (modelName == "USB4000")
            {
                maximum = 50000;
                minimum = 10000;
            }

            double maxValue = 0;
            int maxIndex = 0;
            int baselineRetries = 0;
            // With auto-integration off, the stored integrate_time is used as set and one
            // acquisition is taken.
            if (auto_integrate)
            {
                integrate_time = 20;
            }
            while (!done)
                {
                try
                {
                    // The time is multiplied by 1000 before it reaches the driver, so 20 becomes
                    // 20000.
                    wrapper.setIntegrationTime(DeviceInstance, integrate_time * 1000);                        
                    wrapper.setBoxcarWidth(DeviceInstance, boxcar);
                    spectrum = wrapper.getSpectrum(DeviceInstance); 
                    wavelength = wrapper.getWavelengths(DeviceInstance); 
                }
                catch (Exception ex)
                {
                    Close();
                    break;
                }

                // Pixel 20 serves as the dark baseline, so the spectrum must have at least 21
                // pixels. After subtraction pixel 20 reads exactly zero and other pixels can go
                // negative.
                number_of_pixels = spectrum.GetLength(0);
                double dark = spectrum[20];
                for(int i =0; i<number_of_pixels; i++)
                {
                    spectrum[i] -= dark;
                }

                maxValue = 0;
                double minValue = 1e6;
                for (int i = 0; i < number_of_pixels; i++)
                {
                    if (spectrum[i] > maxValue)
                    {
                        maxIndex = i;
                        maxValue = spectrum[i];
                    }
                    if (spectrum[i] < minValue)
                    {
                        minValue = spectrum[i];
                    }
                }

                // A strongly negative pixel means the baseline sample was unusable. The spectrum
                // is taken again with the same integration time, up to 10 times, and the peak and
                // step logic below are skipped. A baseline that stays unusable fails the acquisition.
                if (minValue < -4000)
                {
                    if (baselineRetries++ < 10) continue;
                    break;
                }

                // Peak index and count are taken before scaling, so peakCount holds raw
                // dark-subtracted counts.
                peakIndex = maxIndex;
                peakCount = (int)spectrum[maxIndex];

                // Auto-integration starts at 20 and moves toward the count window. Too dim adds
                // 20, stopping at a cap of 80. Too bright subtracts 1, stopping at a floor of 1.
                // For example, 20 -> 40 -> 60 -> 80 -> 100 is clamped to 80 and ends the loop.
                if (auto_integrate)
                {
                    if (maxValue > maximum || maxValue < minimum)
                    {
                        if (maxValue < minimum)
                        {
                            integrate_time += 20;
                            if (integrate_time > 80)
                            {
                                integrate_time = 80;
                                done = true;
                            }
                        }
                        if (maxValue > maximum)
                        {
                            integrate_time--;
                            if (integrate_time <= 1)
                            {
                                integrate_time = 1;
                                done = true;
                            }
                        }
                    }
                    else
                    {
                        done = true;
                    }
                }
                else
                {
                    done = true;
                }

                
            }
            lastAcquisitionOk = done;
            // The output is normalised so the peak reads 800. For example, a maxValue of 2000
            // gives a scale of 0.4.
            double scale = 800 / maxValue;
            for (int i = 0; i < number_of_pixels; i++)
            {
                spectrum[i] *= scale;
            }

            if (wavelength != null)
                peakWavelength = (float)wavelength[maxIndex];

            if (SpectrometerDataAvailable != null && wavelength != null && spectrum != null)
                SpectrometerDataAvailable(wavelength, spectrum, "Spectrum", ((int)peakWavelength).ToString(), peakIndex, peakCount);
        }
    }

    /// <summary>
    /// Opensthe USB2000Spectrometer device and  sets the IsOpen flag to true. 
    /// </summary>
    public override void Open()
    {
        try
        {
            // This opens every attached spectrometer, not only this instance's one. The device
            // counts as open when at least one is found.
            numberOfSpectrometers = wrapper.openAllSpectrometers();
            if (numberOfSpectrometers != 0)
            {
                IsOpen = true;
            }
            else
            {
                IsOpen = false;
            }
        }
        catch (Exception ex)
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// Closes the USB2000Spectrometer device and  sets the IsOpen flag to false. 
    /// </summary>
    public override void Close()
    {
        if (wrapper != null && IsOpen)
        {
            // The driver is closed only if the last Open found spectrometers.
            if (numberOfSpectrometers > 0)
            {
                wrapper.closeAllSpectrometers();
            }
            IsOpen = false;
        }
    }

    /// <summary>
    /// Gets the current value of one of the readback function types below :
    /// FunctionList.Add("PeakWavelength"); 
	///  FunctionList.Add("PeakIndex"); 
	///  FunctionList.Add("PeakCount");                                   
    /// </summary>
    /// <param name="function">reference to the FunctionType string.</param>
    /// <param name="param">Returns a float value to the parameter caller.</param>
    /// <returns>returns 'true' if the gettor action is executed successfully.</returns>
    public override bool GetParam(string function, out float param)
    {
        // Every read takes a fresh spectrum, including the auto-integration loop. The name is
        // matched with Contains in the order listed. An unmatched name leaves NaN and still
        // returns true.
        param = float.NaN;
        GetSpectrum();
        if (function.Contains("PeakWavelength")) param = peakWavelength;
        else if (function.Contains("PeakIndex")) param = peakIndex;
        else if (function.Contains("PeakCount")) param = peakCount;
        return lastAcquisitionOk;
    }

    /// <summary>
    /// Gets the current value of one of the readback  function types below :
    /// FunctionList.Add("PeakWavelength"); 
	///  FunctionList.Add("PeakIndex"); 
	///  FunctionList.Add("PeakCount");
    /// </summary>
    /// <param name="function">reference to the FunctionType string.</param>
    /// <param name="param">Returns an integer value to the parameter caller.</param>
    /// <returns>returns 'true' if the gettor action is executed successfully.</returns>
    public override bool GetParam(string function, out int param)
    {
        // An unmatched name leaves -1 and still returns true.
        param = -1;
        GetSpectrum();
        // The wavelength is truncated toward zero, not rounded.
        if (function.Contains("PeakWavelength")) param = (int)peakWavelength;
        else if (function.Contains("PeakIndex")) param = peakIndex;
        else if (function.Contains("PeakCount")) param = peakCount;

        return lastAcquisitionOk;
    }

    /// <summary>
    /// Gets the current value of one of the readback  function types below :
    /// FunctionList.Add("PeakWavelength"); 
	///  FunctionList.Add("PeakIndex"); 
	///  FunctionList.Add("PeakCount");
    /// </summary>
    /// <param name="function">reference to the FunctionType string.</param>
    /// <param name="param">Returns a string value of the function value to the parameter caller.</param>
    /// <returns>returns 'true' if the gettor action is executed successfully.</returns>
    public override bool GetParam(string function, out string param)
    {
        // An unmatched name leaves an empty string and still returns true.
        param = string.Empty;
        GetSpectrum();
        if (function.Contains("PeakWavelength")) param = peakWavelength.ToString();
        else if (function.Contains("PeakIndex")) param = peakIndex.ToString();
        else if (function.Contains("PeakCount")) param = peakCount.ToString();
        return lastAcquisitionOk;
    }
}
}
