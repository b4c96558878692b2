/*
 * Wraps a native instrument-control library in a disposable .NET class. A nested class declares
 * one P/Invoke entry point per native function, and each public device method forwards its
 * arguments along with the stored instrument handle, then passes the returned status to one shared
 * check. Negative statuses become an ExternalException whose text is fetched from the library;
 * zero and positive statuses go back to the caller unchanged. The handle is obtained once, by
 * opening a resource or by adopting an existing pointer, and every call uses it until Dispose or
 * the finalizer closes it. Several methods expose a bool where the native parameter is a 16-bit
 * integer, and arrays and StringBuilder arguments are caller-allocated buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Thorlabs.BP2;
namespace Thorlabs.TLBP2.Interop
{
  /// <summary>
  /// Holds a single native session. Construct it with one of the two constructors, call any number
  /// of device methods, then dispose it so the native close runs exactly once. Each device method
  /// returns the native status only when it is zero or positive, because any negative status has
  /// already been thrown as an ExternalException.
  /// </summary>
  public class TLBP2 : IDisposable
  {
    /// <summary>
    /// HandleRef pairs the native handle with this wrapper. That keeps the wrapper reachable, and
    /// so not finalized, while a native call that received the handle is still running. After
    /// disposal it is reset to a zero handle with no wrapper.
    /// </summary>
    private HandleRef _handle;
    /// <summary>
    /// Starts as true so that an object whose constructor threw before getting a usable handle
    /// counts as already disposed. In that case the finalizer skips the native close. The
    /// constructors set it to false only after the handle is in place.
    /// </summary>
    private bool _disposed = true;
    /// <summary>
    /// Groups the raw native imports with the two status helpers. Every import is private to this
    /// class and returns the library's int status code, so the public wrappers are the only way
    /// callers reach the library.
    /// </summary>
    private class PInvoke
    {
            /// <summary>
            /// Opens a session on the named resource and writes the new handle to the out
            /// parameter. The two ushort flags carry 0 or 1, converted from bool by the
            /// constructor, and the result is the status code that the constructor checks.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_init", CallingConvention = CallingConvention.StdCall)]
      public static extern int init(string Resource_Name, ushort ID_Query, ushort Reset_Device, out IntPtr Instrument_Handle);

            /// <summary>
            /// The Device_List array is marked In and Out, so whatever the library writes into its
            /// elements is copied back to the managed array. No length is passed, so the array must
            /// already be large enough for the entries the library writes; the found count comes
            /// back separately.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_connected_devices", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_connected_devices(HandleRef Instrument_Handle, [In, Out] bp2_device[] Device_List, out uint Device_Count);

            /// <summary>
            /// The message buffer is a StringBuilder whose capacity sets how much room the library
            /// gets to write text. The numeric result arrives through the out short.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_self_test", CallingConvention = CallingConvention.StdCall)]
      public static extern int self_test(HandleRef Instrument_Handle, out short Self_Test_Result, StringBuilder Self_Test_Message);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_reset", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset(HandleRef Instrument_Handle);

            /// <summary>
            /// Both revision strings are written into caller-supplied StringBuilder buffers, and
            /// each must have enough capacity before the call.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_revision_query", CallingConvention = CallingConvention.StdCall)]
      public static extern int revision_query(HandleRef Instrument_Handle, StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision);

            /// <summary>
            /// This queries the instrument's own error state through the handle. It is separate
            /// from error_message, which only turns a status code into text.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_error_query", CallingConvention = CallingConvention.StdCall)]
      public static extern int error_query(HandleRef Instrument_Handle, out int Error_Code, StringBuilder Error_Message);

            /// <summary>
            /// Password is a single byte, so only values 0 to 255 can be sent.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_service_mode", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_service_mode(HandleRef Instrument_Handle, byte Password);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_instrument_name", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_instrument_name(HandleRef Instrument_Handle, StringBuilder Instrument_Name);

            /// <summary>
            /// Plain string parameters like this one are marshalled in one direction only, into the
            /// library. Their setters need no buffer sizing, unlike the StringBuilder getters.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_instrument_name", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_instrument_name(HandleRef Instrument_Handle, string Instrument_Name);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_serial_number", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_serial_number(HandleRef Instrument_Handle, StringBuilder Serial_Number);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_serial_number", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_serial_number(HandleRef Instrument_Handle, string Serial_Number);

            /// <summary>
            /// The counter arrives split into five separate out fields: years as ushort and the
            /// smaller units as bytes. The caller has to combine them itself if it needs a single
            /// duration.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_elapsed_time_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_elapsed_time_counter(HandleRef Instrument_Handle, out ushort Years, out byte Months, out byte Days, out byte Hours, out byte Minutes);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_update_elapsed_time_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int update_elapsed_time_counter(HandleRef Instrument_Handle);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_cpld_version", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_cpld_version(HandleRef Instrument_Handle, StringBuilder CPLD_Version);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_wavelength_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_wavelength_range(HandleRef Instrument_Handle, out ushort Min_Wavelength, out ushort Max_Wavelength);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_wavelength_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_wavelength_range(HandleRef Instrument_Handle, ushort Min_Wavelength, ushort Max_Wavelength);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_start_offset_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_start_offset_range(HandleRef Instrument_Handle, out ushort Min_Offset, out ushort Max_Offset);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_start_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_start_offset(HandleRef Instrument_Handle, out ushort Start_Offset);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_start_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_start_offset(HandleRef Instrument_Handle, ushort Offset);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_drum_circum", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_circum(HandleRef Instrument_Handle, out double Drum_Circum);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_drum_circum", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_circum(HandleRef Instrument_Handle, double Drum_Circum);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_fwbias_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_fwbias_range(HandleRef Instrument_Handle, out ushort Min_FWBias, out ushort Max_FWBias);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_fwbias", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_fwbias(HandleRef Instrument_Handle, out ushort FW_Bias);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_fwbias", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_fwbias(HandleRef Instrument_Handle, ushort FW_Bias);

            /// <summary>
            /// The four byte arrays are filled in place and copied back because they are marked In
            /// and Out. All four must be allocated to the length the library writes, since no
            /// length is passed.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_parameter(HandleRef Instrument_Handle, [In, Out] byte[] Slit_Used, [In, Out] byte[] Slit_Length, [In, Out] byte[] Slit_Width, [In, Out] byte[] Slit_Orientation);

            /// <summary>
            /// These arrays carry no In/Out attributes, so they are marshalled as input to the
            /// library. The setter wrapper passes the same four-array layout that the getter fills.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_slit_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_parameter(HandleRef Instrument_Handle, byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation);

            /// <summary>
            /// The count, the wavelength bounds and the step come back as out values, while the
            /// response samples fill the caller's short array. The array must be sized before the
            /// call, so the caller cannot use the returned count to size it for this same call.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_sensor_response", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_sensor_response(HandleRef Instrument_Handle, out byte Response_Data_Count, out ushort Lowest_Wavelength, out ushort Highest_Wavelength, out byte Wavelength_Step, [In, Out] short[] Response_Data);

            /// <summary>
            /// The count is a byte, so at most 255 response values can be described.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_sensor_response", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_sensor_response(HandleRef Instrument_Handle, byte Response_Data_Count, ushort Lowest_Wavelength, ushort Highest_Wavelength, byte Wavelength_Step, short[] Response_Data);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_construction_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_construction_parameter(HandleRef Instrument_Handle, out byte Constrution_Year, out byte Constrution_Month, out byte Constrution_Day, StringBuilder Assembler_Name);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_construction_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_construction_parameter(HandleRef Instrument_Handle, byte Constrution_Year, byte Constrution_Month, byte Constrution_Day, string Assembler_Name);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_calibration_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calibration_parameter(HandleRef Instrument_Handle, out byte Calibration_Year, out byte Calibration_Month, out byte Calibration_Day, StringBuilder Calibration_Firmware, StringBuilder Calibration_SW_Version, StringBuilder Assembler_Name);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_calibration_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_calibration_parameter(HandleRef Instrument_Handle, byte Calibration_Year, byte Calibration_Month, byte Calibration_Day, string Calibration_Firmware, string Calibration_SW_Version, string Assembler_Name);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_position_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_position_range(HandleRef Instrument_Handle, out ushort Min_Position, out ushort Max_Position);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_positions(HandleRef Instrument_Handle, [In, Out] short[] Slit_Positions);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_positions(HandleRef Instrument_Handle, short[] Slit_Positions);

            /// <summary>
            /// This takes the same short-array shape as set_slit_positions but is a separate native
            /// entry point. Callers choose between the two by which native function they want.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_save_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int save_slit_positions(HandleRef Instrument_Handle, short[] Slit_Positions);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_positions_roi(HandleRef Instrument_Handle, [In, Out] short[] Slit_Positions_ROI);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_positions_roi(HandleRef Instrument_Handle, short[] Slit_Positions_ROI);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_save_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int save_slit_positions_roi(HandleRef Instrument_Handle, short[] Slit_Positions_ROI);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_motor_dac_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac_range(HandleRef Instrument_Handle, out ushort Min_DAC_Value, out ushort Max_DAC_Value);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_motor_dac", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac(HandleRef Instrument_Handle, out ushort Motor_DAC_Value);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_motor_dac", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_motor_dac(HandleRef Instrument_Handle, ushort Motor_DAC_Value);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_motor_dac_5_20hz", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac_5_20hz(HandleRef Instrument_Handle, out ushort DAC_Value_5Hz, out ushort DAC_Value_20Hz);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_motor_dac_5_20hz", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_motor_dac_5_20hz(HandleRef Instrument_Handle, ushort DAC_Value_5Hz, ushort DAC_Value_20Hz);

            /// <summary>
            /// Like the elapsed-time counter, these operating-hours counters are split into days,
            /// hours and minutes out fields instead of one value.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_construction_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_construction_operating_hours_counter(HandleRef Instrument_Handle, out ushort Days, out byte Hours, out byte Minutes);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_calibration_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calibration_operating_hours_counter(HandleRef Instrument_Handle, out ushort Days, out byte Hours, out byte Minutes);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_reset_calibration_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset_calibration_operating_hours_counter(HandleRef Instrument_Handle);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_reset_construction_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset_construction_operating_hours_counter(HandleRef Instrument_Handle);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_power_factor(HandleRef Instrument_Handle, out double Power_Factor);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_power_factor(HandleRef Instrument_Handle, double Power_Factor);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_device_status", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_device_status(HandleRef Instrument_Handle, out ushort Device_Status);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_samples_count_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_count_range(HandleRef Instrument_Handle, out ushort Min_Sample_Count, out ushort Max_Sample_Count);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_samples_counts", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_counts(HandleRef Instrument_Handle, [In, Out] short[] Sample_Count_Buffer);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_slit_samples_counts", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_samples_counts(HandleRef Instrument_Handle, short[] Sample_Count_Buffer);

            /// <summary>
            /// This range comes back as float, while the frequency getter and setter just below use
            /// double arrays, so values need converting when they are compared against the range.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_samples_frequency_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_frequency_range(HandleRef Instrument_Handle, out float Min_Samples_Frequency, out float Max_Samples_Frequency);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_samples_frequencies", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_frequencies(HandleRef Instrument_Handle, [In, Out] double[] Samples_Frequencies_Buffer);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_slit_samples_frequencies", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_samples_frequencies(HandleRef Instrument_Handle, double[] Samples_Frequencies);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_offset_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_offset_range(HandleRef Instrument_Handle, out ushort Min_Offset, out ushort Max_Offset);

            /// <summary>
            /// One call returns both a per-slit short array, filled in place, and a single power
            /// offset through an out ushort.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_offsets", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_offsets(HandleRef Instrument_Handle, [In, Out] short[] Offset_Slits, out ushort Offset_Power);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_offsets", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_offsets(HandleRef Instrument_Handle, short[] Offset_Slits, ushort Offset_Power);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_gain_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_gain_range(HandleRef Instrument_Handle, out byte Min_Gain, out byte Max_Gain);

            /// <summary>
            /// The per-slit gains fill the byte array in place, and the power channel gain comes
            /// back as a separate out byte.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_gains", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_gains(HandleRef Instrument_Handle, [In, Out] byte[] Gain_Buffer, out byte Gain_Power);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_gains", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_gains(HandleRef Instrument_Handle, byte[] Gain_Buffer, byte Gain_Power);

            /// <summary>
            /// The flag is a ushort on the native side. The public wrapper exposes it as bool.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_auto_gain", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_auto_gain(HandleRef Instrument_Handle, out ushort Auto_Gain);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_auto_gain", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_auto_gain(HandleRef Instrument_Handle, ushort Auto_Gain);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_bandwidth_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_bandwidth_range(HandleRef Instrument_Handle, out double Min_Bandwidth, out double Max_Bandwidth);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_bandwidths", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_bandwidths(HandleRef Instrument_Handle, [In, Out] double[] Bandwidth_Buffer);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_bandwidths", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_bandwidths(HandleRef Instrument_Handle, double[] Bandwidth_Buffer);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_drum_speed_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_speed_range(HandleRef Instrument_Handle, out double Min_Speed, out double Max_Speed);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_speed(HandleRef Instrument_Handle, out double Drum_Speed);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_speed(HandleRef Instrument_Handle, double Drum_Speed);

            /// <summary>
            /// Besides setting the speed, this returns the resulting sample count and resolution,
            /// so the caller does not need separate queries afterwards.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_drum_speed_ex", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_speed_ex(HandleRef Instrument_Handle, double Drum_Speed, out ushort Sample_Count, out double Sample_Resolution);

            /// <summary>
            /// The offset is a float, while the absolute speed functions use double.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_add_drum_speed_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int add_drum_speed_offset(HandleRef Instrument_Handle, float Drum_Speed_Offset);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_clear_drum_speed_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int clear_drum_speed_offset(HandleRef Instrument_Handle);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_speed_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_speed_correction(HandleRef Instrument_Handle, out ushort Auto_Correction);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_speed_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_speed_correction(HandleRef Instrument_Handle, ushort Auto_Correction);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_averaged_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_averaged_drum_speed(HandleRef Instrument_Handle, out double Averaged_Drum_Speed);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_user_power_factor_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_user_power_factor_range(HandleRef Instrument_Handle, out double Min_Power_Factor, out double Max_Power_Factor);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_user_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_user_power_factor(HandleRef Instrument_Handle, out double Power_Factor);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_user_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_user_power_factor(HandleRef Instrument_Handle, double Power_Factor);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_wavelength", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_wavelength(HandleRef Instrument_Handle, out double Wavelength);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_wavelength", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_wavelength(HandleRef Instrument_Handle, double Wavelength);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_use_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_use_roi(HandleRef Instrument_Handle, out ushort Use_ROI);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_use_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_use_roi(HandleRef Instrument_Handle, ushort Use_ROI);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_averaging", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_averaging(HandleRef Instrument_Handle, out byte Number_of_Scans_Averaged, out byte Average_Mode);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_averaging", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_averaging(HandleRef Instrument_Handle, byte Number_of_Scans_Averaged, byte Average_Mode);

            /// <summary>
            /// Per-slit functions like this take a byte Slit_Index as their first argument after
            /// the handle. That limits the index to 0 to 255, and the library decides which indices
            /// are valid.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_scanning_method", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_scanning_method(HandleRef Instrument_Handle, byte Slit_Index, out byte Scanning_Method);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_scanning_method", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_scanning_method(HandleRef Instrument_Handle, byte Slit_Index, byte Scanning_Method);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_clip_level", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_clip_level(HandleRef Instrument_Handle, out float Clip_Level);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_clip_level", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_clip_level(HandleRef Instrument_Handle, float Clip_Level);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_max_hold", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_max_hold(HandleRef Instrument_Handle, out ushort Max_Hold);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_max_hold", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_max_hold(HandleRef Instrument_Handle, ushort Max_Hold);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_base_line", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_base_line(HandleRef Instrument_Handle, byte Slit_Index, out byte Mode, out float Base_Line);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_base_line", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_base_line(HandleRef Instrument_Handle, byte Slit_Index, byte Mode, float Base_Line);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_beam_width_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_beam_width_correction(HandleRef Instrument_Handle, byte Slit_Index, out ushort Beam_Width_Correction);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_beam_width_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_beam_width_correction(HandleRef Instrument_Handle, byte Slit_Index, ushort Beam_Width_Correction);

            /// <summary>
            /// Mode is the only field here carried as a ushort flag. The public wrapper turns it
            /// into a bool, while the clip level and the two borders stay float.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_calculation_area", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calculation_area(HandleRef Instrument_Handle, byte Slit_Index, out ushort Mode, out float Automatic_Mode_Clip_Level, out float Left_Border, out float Right_Border);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_calculation_area", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_calculation_area(HandleRef Instrument_Handle, byte Slit_Index, ushort Mode, float Automatic_Mode_Clip_Level, float Left_Border, float Right_Border);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_position_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_position_correction(HandleRef Instrument_Handle, out ushort Position_Correction);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_position_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_position_correction(HandleRef Instrument_Handle, ushort Position_Correction);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_reference_position", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_reference_position(HandleRef Instrument_Handle, byte Slit_Index, out byte Preset, out double Reference_Position);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_set_reference_position", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_reference_position(HandleRef Instrument_Handle, byte Slit_Index, byte Preset, double Reference_Position);

            /// <summary>
            /// The slit data and calculation arrays hold structs from the referenced library and
            /// are copied back after the call. Power and saturation come back as out scalars, and
            /// the intensity array is filled in place; every array must be preallocated.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_scan_data", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_scan_data(HandleRef Instrument_Handle, [In, Out] bp2_slit_data[] Slit_Data, [In, Out] bp2_calculations[] Calculation_Results, out double Power, out float Power_Window_Saturation, [In, Out] double[] Power_Intensities);

            /// <summary>
            /// Slit_Indices has no Out attribute and is only input. The two knife-edge result
            /// arrays are marked In and Out and receive the reconstructed output beside the
            /// original slit data and calculations.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_knife_edge_reconstruction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_knife_edge_reconstruction(HandleRef Instrument_Handle, [In, Out] bp2_slit_data[] Slit_Data, [In, Out] bp2_calculations[] Calculation_Results, ushort[] Slit_Indices, [In, Out] bp2_slit_data[] Slit_Data_Knife_Edge, [In, Out] bp2_calculations[] Calculation_Results_Knife_Edge);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_drum_elapsed_times", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_elapsed_times(HandleRef Instrument_Handle, [In, Out] short[] Elapsed_Time_Buffer);

            /// <summary>
            /// This returns the power values and fills the intensity buffer. It does not take the
            /// slit data and calculation arrays that get_slit_scan_data fills.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_request_scan_data", CallingConvention = CallingConvention.StdCall)]
      public static extern int request_scan_data(HandleRef Instrument_Handle, out double Power, out float Power_Window_Saturation, [In, Out] double[] Power_Intensities);

            /// <summary>
            /// This returns the per-slit sample count and dark level. The sample count tells the
            /// caller how large to make the two arrays passed to get_sample_intensities for the
            /// same slit.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_scan_data_information", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_scan_data_information(HandleRef Instrument_Handle, byte Slit_Index, out ushort Sample_Count, out float Dark_Level);

            /// <summary>
            /// Both arrays are filled in place, one with intensities and one with positions, and
            /// both must be long enough for the slit's sample count.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_sample_intensities", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_sample_intensities(HandleRef Instrument_Handle, byte Slit_Index, [In, Out] double[] Sample_Intensities, [In, Out] double[] Sample_Positions);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_peak", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_peak(HandleRef Instrument_Handle, byte Slit_Index, out ushort Peak_Index, out float Peak_Position, out float Peak_Intensity);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_centroid", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_centroid(HandleRef Instrument_Handle, byte Slit_Index, out ushort Centroid_Index, out float Centroid_Position);

            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_beam_width", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_beam_width(HandleRef Instrument_Handle, byte Slit_Index, out float Beam_Width_Clip, out float Sigma_Width);

            /// <summary>
            /// Three scalar fit results come back as out floats, and the fitted curve fills the
            /// caller's double array.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_get_slit_gaussian_fit", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_gaussian_fit(HandleRef Instrument_Handle, byte Slit_Index, out float Gaussian_Fit_Amplitude, out float Gaussian_Fit_Diameter, out float Gaussian_Fit_Percentage, [In, Out] double[] Gaussian_Fit_Intensities);

            /// <summary>
            /// Called only from Dispose(bool), at most once per wrapper, because the _disposed flag
            /// blocks a second call.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_close", CallingConvention = CallingConvention.StdCall)]
      public static extern int close(HandleRef Instrument_Handle);

            /// <summary>
            /// Turns a status code into text written to the StringBuilder. ThrowError calls it to
            /// build exception messages, and its own returned status is not checked there.
            /// </summary>
            [DllImport("TLBP2_64.dll", EntryPoint = "TLBP2_error_message", CallingConvention = CallingConvention.StdCall)]
      public static extern int error_message(HandleRef Instrument_Handle, int Error_Code, StringBuilder Error_Message_2);

      /// <summary>
      /// The shared status gate behind every public device method. A negative status always throws,
      /// so the return statement runs only for zero or positive codes. Example: -5 goes to
      /// ThrowError and never returns here, while 0 or 3 is returned unchanged.
      /// </summary>
      public static int TestForError(HandleRef handle, int status)
      {
        if (status < 0)
          TLBP2.PInvoke.ThrowError(handle, status);
        return status;
      }

      /// <summary>
      /// Always ends by throwing. The declared int return type lets it sit in expression positions,
      /// but no value is ever returned.
      /// </summary>
      public static int ThrowError(HandleRef handle, int code)
      {
        // A capacity of 256 sets the size of the buffer the library can write the message into.
        // Longer text cannot come back through this StringBuilder.
        StringBuilder error_Message_2 = new StringBuilder(256);
        // The handle is passed in case the message lookup needs the session. The status of this
        // lookup is not checked, so a failed lookup still leads to the throw below, possibly with
        // an empty message.
        TLBP2.PInvoke.error_message(handle, code, error_Message_2);
        // The original native code is kept as the exception's ErrorCode, so callers can tell
        // failures apart without parsing the message text.
        throw new ExternalException(error_Message_2.ToString(), code);
      }
    }

    /// <summary>
    /// Adopts a handle that was opened elsewhere. From here on this wrapper closes that handle on
    /// Dispose or finalization, so nothing else may close it. No status check runs because no
    /// native call is made.
    /// </summary>
    public TLBP2(IntPtr Instrument_Handle)
    {
      // The handle is wrapped before _disposed is cleared, so the close path always sees a valid
      // HandleRef once the object counts as open.
      this._handle = new HandleRef(this, Instrument_Handle);
      this._disposed = false;
    }

    /// <summary>
    /// Opens a new session by name. The two bools become 0 or 1 for the native flags: for example,
    /// true and false are sent as 1 and 0.
    /// </summary>
    public TLBP2(string Resource_Name, bool ID_Query, bool Reset_Device)
    {
      IntPtr Instrument_Handle;
      // The out parameter receives whatever handle the library writes, even if the status it
      // returns is negative.
      int status = TLBP2.PInvoke.init(Resource_Name, Convert.ToUInt16(ID_Query), Convert.ToUInt16(Reset_Device), out Instrument_Handle);
      // The handle is wrapped before the check because TestForError and ThrowError need a
      // HandleRef to ask the library for the error text.
      this._handle = new HandleRef(this, Instrument_Handle);
      // On a negative status this throws before the next line runs, so _disposed stays true and
      // the finalizer will not call close on a session that failed to open.
      TLBP2.PInvoke.TestForError(this._handle, status);
      this._disposed = false;
    }

    /// <summary>
    /// Runs only when Dispose was never called, because Dispose suppresses finalization. It closes
    /// the handle through the same path, guarded by _disposed.
    /// </summary>
    ~TLBP2()
    {
      this.Dispose(false);
    }

    /// <summary>
    /// Exposes the raw pointer, for example to hand it to the IntPtr constructor of another
    /// wrapper. After disposal it returns IntPtr.Zero.
    /// </summary>
    public IntPtr Handle
    {
      get
      {
        return this._handle.Handle;
      }
    }

    /// <summary>
    /// Device_List must be preallocated, and its elements are updated in place. Device_Count is
    /// assigned by the library, and this method returns normally only when the status is zero or
    /// positive.
    /// </summary>
    public int get_connected_devices(bp2_device[] Device_List, out uint Device_Count)
    {
      int status = TLBP2.PInvoke.get_connected_devices(this._handle, Device_List, out Device_Count);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Forwards to the native self-test. The Self_Test_Message builder must have capacity before
    /// the call, because the library writes into its buffer and does not grow it.
    /// </summary>
    public int self_test(out short Self_Test_Result, StringBuilder Self_Test_Message)
    {
      int status = TLBP2.PInvoke.self_test(this._handle, out Self_Test_Result, Self_Test_Message);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Takes no arguments beyond the handle. A negative status becomes an ExternalException, and
    /// success returns the status code.
    /// </summary>
    public int reset()
    {
      int status = TLBP2.PInvoke.reset(this._handle);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Both StringBuilders are filled by the library and need enough capacity beforehand.
    /// </summary>
    public int revision_query(StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision)
    {
      int status = TLBP2.PInvoke.revision_query(this._handle, Instrument_Driver_Revision, Firmware_Revision);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// This reports the instrument's pending error through the out values. Failure of the query
    /// itself is still turned into an exception by the shared check.
    /// </summary>
    public int error_query(out int Error_Code, StringBuilder Error_Message)
    {
      int status = TLBP2.PInvoke.error_query(this._handle, out Error_Code, Error_Message);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the one-byte password unchanged. Whether service mode is granted is decided natively
    /// and shows up only in the status.
    /// </summary>
    public int set_service_mode(byte Password)
    {
      int status = TLBP2.PInvoke.set_service_mode(this._handle, Password);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The name is written into the caller's StringBuilder buffer and is limited by its capacity.
    /// </summary>
    public int get_instrument_name(StringBuilder Instrument_Name)
    {
      int status = TLBP2.PInvoke.get_instrument_name(this._handle, Instrument_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the string as input only. The instrument may reject it, and a negative status then
    /// surfaces as an exception.
    /// </summary>
    public int set_instrument_name(string Instrument_Name)
    {
      int status = TLBP2.PInvoke.set_instrument_name(this._handle, Instrument_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Same buffer rule as the name getter: capacity must be set before the call.
    /// </summary>
    public int get_serial_number(StringBuilder Serial_Number)
    {
      int status = TLBP2.PInvoke.get_serial_number(this._handle, Serial_Number);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int set_serial_number(string Serial_Number)
    {
      int status = TLBP2.PInvoke.set_serial_number(this._handle, Serial_Number);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the counter as five separate fields. All out values are assigned by the native call
    /// before the status check, and the caller only sees them on a normal return.
    /// </summary>
    public int get_elapsed_time_counter(out ushort Years, out byte Months, out byte Days, out byte Hours, out byte Minutes)
    {
      int status = TLBP2.PInvoke.get_elapsed_time_counter(this._handle, out Years, out Months, out Days, out Hours, out Minutes);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Has no inputs beyond the handle. Any update the library performs is reported only through
    /// the status.
    /// </summary>
    public int update_elapsed_time_counter()
    {
      int status = TLBP2.PInvoke.update_elapsed_time_counter(this._handle);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The version text is written into the caller's buffer.
    /// </summary>
    public int get_cpld_version(StringBuilder CPLD_Version)
    {
      int status = TLBP2.PInvoke.get_cpld_version(this._handle, CPLD_Version);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The range comes back as two ushorts, so both bounds lie between 0 and 65535.
    /// </summary>
    public int get_wavelength_range(out ushort Min_Wavelength, out ushort Max_Wavelength)
    {
      int status = TLBP2.PInvoke.get_wavelength_range(this._handle, out Min_Wavelength, out Max_Wavelength);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Passes the bounds as given. This wrapper does not check that the minimum is below the
    /// maximum, so any rejection comes from the library as a negative status.
    /// </summary>
    public int set_wavelength_range(ushort Min_Wavelength, ushort Max_Wavelength)
    {
      int status = TLBP2.PInvoke.set_wavelength_range(this._handle, Min_Wavelength, Max_Wavelength);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The range query pairs with set_start_offset. Values outside this range can be checked by the
    /// caller first, since the wrapper itself does not validate.
    /// </summary>
    public int get_start_offset_range(out ushort Min_Offset, out ushort Max_Offset)
    {
      int status = TLBP2.PInvoke.get_start_offset_range(this._handle, out Min_Offset, out Max_Offset);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int get_start_offset(out ushort Start_Offset)
    {
      int status = TLBP2.PInvoke.get_start_offset(this._handle, out Start_Offset);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends one ushort offset. As with every setter here, the new value is not read back.
    /// </summary>
    public int set_start_offset(ushort Offset)
    {
      int status = TLBP2.PInvoke.set_start_offset(this._handle, Offset);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The circumference arrives as a double in the unit the library uses, and this wrapper does no
    /// conversion.
    /// </summary>
    public int get_drum_circum(out double Drum_Circum)
    {
      int status = TLBP2.PInvoke.get_drum_circum(this._handle, out Drum_Circum);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int set_drum_circum(double Drum_Circum)
    {
      int status = TLBP2.PInvoke.set_drum_circum(this._handle, Drum_Circum);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// This gives the allowed bounds for the ushort accepted by set_fwbias.
    /// </summary>
    public int get_fwbias_range(out ushort Min_FWBias, out ushort Max_FWBias)
    {
      int status = TLBP2.PInvoke.get_fwbias_range(this._handle, out Min_FWBias, out Max_FWBias);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int get_fwbias(out ushort FW_Bias)
    {
      int status = TLBP2.PInvoke.get_fwbias(this._handle, out FW_Bias);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Passes the value directly. Staying inside the range from get_fwbias_range is left to the
    /// caller and the library.
    /// </summary>
    public int set_fwbias(ushort FW_Bias)
    {
      int status = TLBP2.PInvoke.set_fwbias(this._handle, FW_Bias);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// All four arrays are updated in place. Allocate each one to the length the library writes,
    /// because no length is passed.
    /// </summary>
    public int get_slit_parameter(byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation)
    {
      int status = TLBP2.PInvoke.get_slit_parameter(this._handle, Slit_Used, Slit_Length, Slit_Width, Slit_Orientation);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the four arrays as input. To change one attribute and keep the rest, fill all four
    /// from get_slit_parameter first.
    /// </summary>
    public int set_slit_parameter(byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation)
    {
      int status = TLBP2.PInvoke.set_slit_parameter(this._handle, Slit_Used, Slit_Length, Slit_Width, Slit_Orientation);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The scalar outs describe the response table, and Response_Data receives the values. The
    /// buffer has to be sized before the count is known.
    /// </summary>
    public int get_sensor_response(out byte Response_Data_Count, out ushort Lowest_Wavelength, out ushort Highest_Wavelength, out byte Wavelength_Step, short[] Response_Data)
    {
      int status = TLBP2.PInvoke.get_sensor_response(this._handle, out Response_Data_Count, out Lowest_Wavelength, out Highest_Wavelength, out Wavelength_Step, Response_Data);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The count, bounds and step are sent as given beside the array. The wrapper does not check
    /// that they agree with the array length.
    /// </summary>
    public int set_sensor_response(byte Response_Data_Count, ushort Lowest_Wavelength, ushort Highest_Wavelength, byte Wavelength_Step, short[] Response_Data)
    {
      int status = TLBP2.PInvoke.set_sensor_response(this._handle, Response_Data_Count, Lowest_Wavelength, Highest_Wavelength, Wavelength_Step, Response_Data);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The three date parts come back as bytes, and the name is written into the caller's
    /// StringBuilder.
    /// </summary>
    public int get_construction_parameter(out byte Constrution_Year, out byte Constrution_Month, out byte Constrution_Day, StringBuilder Assembler_Name)
    {
      int status = TLBP2.PInvoke.get_construction_parameter(this._handle, out Constrution_Year, out Constrution_Month, out Constrution_Day, Assembler_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Each date part is a byte, so values above 255 cannot be passed. The name is sent as an input
    /// string.
    /// </summary>
    public int set_construction_parameter(byte Constrution_Year, byte Constrution_Month, byte Constrution_Day, string Assembler_Name)
    {
      int status = TLBP2.PInvoke.set_construction_parameter(this._handle, Constrution_Year, Constrution_Month, Constrution_Day, Assembler_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Three separate StringBuilders are filled, and each needs its own capacity before the call.
    /// </summary>
    public int get_calibration_parameter(out byte Calibration_Year, out byte Calibration_Month, out byte Calibration_Day, StringBuilder Calibration_Firmware, StringBuilder Calibration_SW_Version, StringBuilder Assembler_Name)
    {
      int status = TLBP2.PInvoke.get_calibration_parameter(this._handle, out Calibration_Year, out Calibration_Month, out Calibration_Day, Calibration_Firmware, Calibration_SW_Version, Assembler_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Mirrors the getter's field order, with the three text fields passed as input strings.
    /// </summary>
    public int set_calibration_parameter(byte Calibration_Year, byte Calibration_Month, byte Calibration_Day, string Calibration_Firmware, string Calibration_SW_Version, string Assembler_Name)
    {
      int status = TLBP2.PInvoke.set_calibration_parameter(this._handle, Calibration_Year, Calibration_Month, Calibration_Day, Calibration_Firmware, Calibration_SW_Version, Assembler_Name);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the ushort bounds for positions, while the position arrays below use short elements.
    /// Values above 32767 in this range cannot be stored in those arrays without wrapping.
    /// </summary>
    public int get_slit_position_range(out ushort Min_Position, out ushort Max_Position)
    {
      int status = TLBP2.PInvoke.get_slit_position_range(this._handle, out Min_Position, out Max_Position);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Fills the short array in place, and the array length must match what the library writes.
    /// </summary>
    public int get_slit_positions(short[] Slit_Positions)
    {
      int status = TLBP2.PInvoke.get_slit_positions(this._handle, Slit_Positions);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the array as input, with one short per element.
    /// </summary>
    public int set_slit_positions(short[] Slit_Positions)
    {
      int status = TLBP2.PInvoke.set_slit_positions(this._handle, Slit_Positions);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Uses the same array shape as set_slit_positions but calls the separate save entry point.
    /// </summary>
    public int save_slit_positions(short[] Slit_Positions)
    {
      int status = TLBP2.PInvoke.save_slit_positions(this._handle, Slit_Positions);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// This ROI variant follows the same buffer rules as get_slit_positions.
    /// </summary>
    public int get_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int status = TLBP2.PInvoke.get_slit_positions_roi(this._handle, Slit_Positions_ROI);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the ROI positions as input.
    /// </summary>
    public int set_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int status = TLBP2.PInvoke.set_slit_positions_roi(this._handle, Slit_Positions_ROI);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Calls the separate save entry point for the ROI positions.
    /// </summary>
    public int save_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int status = TLBP2.PInvoke.save_slit_positions_roi(this._handle, Slit_Positions_ROI);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the allowed bounds for the motor DAC setters.
    /// </summary>
    public int get_motor_dac_range(out ushort Min_DAC_Value, out ushort Max_DAC_Value)
    {
      int status = TLBP2.PInvoke.get_motor_dac_range(this._handle, out Min_DAC_Value, out Max_DAC_Value);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int get_motor_dac(out ushort Motor_DAC_Value)
    {
      int status = TLBP2.PInvoke.get_motor_dac(this._handle, out Motor_DAC_Value);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the DAC value unchanged. Range checking is left to the library.
    /// </summary>
    public int set_motor_dac(ushort Motor_DAC_Value)
    {
      int status = TLBP2.PInvoke.set_motor_dac(this._handle, Motor_DAC_Value);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns two DAC values in one call, one per parameter, as the names suggest.
    /// </summary>
    public int get_motor_dac_5_20hz(out ushort DAC_Value_5Hz, out ushort DAC_Value_20Hz)
    {
      int status = TLBP2.PInvoke.get_motor_dac_5_20hz(this._handle, out DAC_Value_5Hz, out DAC_Value_20Hz);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sets both values in a single native call, so they cannot be changed one at a time through
    /// this API.
    /// </summary>
    public int set_motor_dac_5_20hz(ushort DAC_Value_5Hz, ushort DAC_Value_20Hz)
    {
      int status = TLBP2.PInvoke.set_motor_dac_5_20hz(this._handle, DAC_Value_5Hz, DAC_Value_20Hz);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The days part is a ushort, while hours and minutes are bytes.
    /// </summary>
    public int get_construction_operating_hours_counter(out ushort Days, out byte Hours, out byte Minutes)
    {
      int status = TLBP2.PInvoke.get_construction_operating_hours_counter(this._handle, out Days, out Hours, out Minutes);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int get_calibration_operating_hours_counter(out ushort Days, out byte Hours, out byte Minutes)
    {
      int status = TLBP2.PInvoke.get_calibration_operating_hours_counter(this._handle, out Days, out Hours, out Minutes);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Takes no inputs, and success is seen only through the returned status.
    /// </summary>
    public int reset_calibration_operating_hours_counter()
    {
      int status = TLBP2.PInvoke.reset_calibration_operating_hours_counter(this._handle);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// This is the construction-counter counterpart of the reset above.
    /// </summary>
    public int reset_construction_operating_hours_counter()
    {
      int status = TLBP2.PInvoke.reset_construction_operating_hours_counter(this._handle);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The factor comes back as a double, with no conversion in this wrapper.
    /// </summary>
    public int get_power_factor(out double Power_Factor)
    {
      int status = TLBP2.PInvoke.get_power_factor(this._handle, out Power_Factor);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int set_power_factor(double Power_Factor)
    {
      int status = TLBP2.PInvoke.set_power_factor(this._handle, Power_Factor);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the raw ushort status word. Interpreting its bits is left to the caller.
    /// </summary>
    public int get_device_status(out ushort Device_Status)
    {
      int status = TLBP2.PInvoke.get_device_status(this._handle, out Device_Status);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the bounds for the entries written by set_slit_samples_counts.
    /// </summary>
    public int get_slit_samples_count_range(out ushort Min_Sample_Count, out ushort Max_Sample_Count)
    {
      int status = TLBP2.PInvoke.get_slit_samples_count_range(this._handle, out Min_Sample_Count, out Max_Sample_Count);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Fills the short array in place, one entry per element the library writes.
    /// </summary>
    public int get_slit_samples_counts(short[] Sample_Count_Buffer)
    {
      int status = TLBP2.PInvoke.get_slit_samples_counts(this._handle, Sample_Count_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the counts as input. Entries above 32767 cannot be represented in this short array.
    /// </summary>
    public int set_slit_samples_counts(short[] Sample_Count_Buffer)
    {
      int status = TLBP2.PInvoke.set_slit_samples_counts(this._handle, Sample_Count_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    public int get_slit_samples_frequency_range(out float Min_Samples_Frequency, out float Max_Samples_Frequency)
    {
      int status = TLBP2.PInvoke.get_slit_samples_frequency_range(this._handle, out Min_Samples_Frequency, out Max_Samples_Frequency);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The double buffer is filled in place and must be preallocated.
    /// </summary>
    public int get_slit_samples_frequencies(double[] Samples_Frequencies_Buffer)
    {
      int status = TLBP2.PInvoke.get_slit_samples_frequencies(this._handle, Samples_Frequencies_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the frequencies as input.
    /// </summary>
    public int set_slit_samples_frequencies(double[] Samples_Frequencies)
    {
      int status = TLBP2.PInvoke.set_slit_samples_frequencies(this._handle, Samples_Frequencies);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the bounds for the offsets used by get_offsets and set_offsets.
    /// </summary>
    public int get_offset_range(out ushort Min_Offset, out ushort Max_Offset)
    {
      int status = TLBP2.PInvoke.get_offset_range(this._handle, out Min_Offset, out Max_Offset);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns per-slit offsets in the array and the power offset through the out ushort.
    /// </summary>
    public int get_offsets(short[] Offset_Slits, out ushort Offset_Power)
    {
      int status = TLBP2.PInvoke.get_offsets(this._handle, Offset_Slits, out Offset_Power);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends both the slit array and the power offset in one call, so setting either one means
    /// supplying both.
    /// </summary>
    public int set_offsets(short[] Offset_Slits, ushort Offset_Power)
    {
      int status = TLBP2.PInvoke.set_offsets(this._handle, Offset_Slits, Offset_Power);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Both bounds are bytes, matching the byte elements of the gain buffer.
    /// </summary>
    public int get_gain_range(out byte Min_Gain, out byte Max_Gain)
    {
      int status = TLBP2.PInvoke.get_gain_range(this._handle, out Min_Gain, out Max_Gain);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The gain buffer is filled in place, and the power gain comes back separately.
    /// </summary>
    public int get_gains(byte[] Gain_Buffer, out byte Gain_Power)
    {
      int status = TLBP2.PInvoke.get_gains(this._handle, Gain_Buffer, out Gain_Power);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Like set_offsets, this needs both the per-slit array and the power value.
    /// </summary>
    public int set_gains(byte[] Gain_Buffer, byte Gain_Power)
    {
      int status = TLBP2.PInvoke.set_gains(this._handle, Gain_Buffer, Gain_Power);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Reads the native ushort and turns it into a bool: any non-zero value becomes true, so 0
    /// gives false and 1 or 2 give true. The conversion runs before the status check, but on a
    /// negative status the exception is thrown anyway.
    /// </summary>
    public int get_auto_gain(out bool Auto_Gain)
    {
      ushort Auto_Gain1;
      int status = TLBP2.PInvoke.get_auto_gain(this._handle, out Auto_Gain1);
      Auto_Gain = Convert.ToBoolean(Auto_Gain1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool is sent as 1 for true and 0 for false.
    /// </summary>
    public int set_auto_gain(bool Auto_Gain)
    {
      int status = TLBP2.PInvoke.set_auto_gain(this._handle, Convert.ToUInt16(Auto_Gain));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bandwidth bounds come back as doubles.
    /// </summary>
    public int get_bandwidth_range(out double Min_Bandwidth, out double Max_Bandwidth)
    {
      int status = TLBP2.PInvoke.get_bandwidth_range(this._handle, out Min_Bandwidth, out Max_Bandwidth);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Fills the bandwidth array in place, and the caller sizes it beforehand.
    /// </summary>
    public int get_bandwidths(double[] Bandwidth_Buffer)
    {
      int status = TLBP2.PInvoke.get_bandwidths(this._handle, Bandwidth_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the bandwidth array as input.
    /// </summary>
    public int set_bandwidths(double[] Bandwidth_Buffer)
    {
      int status = TLBP2.PInvoke.set_bandwidths(this._handle, Bandwidth_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the bounds for set_drum_speed and set_drum_speed_ex.
    /// </summary>
    public int get_drum_speed_range(out double Min_Speed, out double Max_Speed)
    {
      int status = TLBP2.PInvoke.get_drum_speed_range(this._handle, out Min_Speed, out Max_Speed);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the current set speed. get_averaged_drum_speed is a separate query.
    /// </summary>
    public int get_drum_speed(out double Drum_Speed)
    {
      int status = TLBP2.PInvoke.get_drum_speed(this._handle, out Drum_Speed);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the speed only. Use set_drum_speed_ex to also get back the sample count and
    /// resolution.
    /// </summary>
    public int set_drum_speed(double Drum_Speed)
    {
      int status = TLBP2.PInvoke.set_drum_speed(this._handle, Drum_Speed);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sets the speed and returns the sample count and resolution that go with it in the same call.
    /// </summary>
    public int set_drum_speed_ex(double Drum_Speed, out ushort Sample_Count, out double Sample_Resolution)
    {
      int status = TLBP2.PInvoke.set_drum_speed_ex(this._handle, Drum_Speed, out Sample_Count, out Sample_Resolution);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Passes a float offset, separate from the absolute speed.
    /// </summary>
    public int add_drum_speed_offset(float Drum_Speed_Offset)
    {
      int status = TLBP2.PInvoke.add_drum_speed_offset(this._handle, Drum_Speed_Offset);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Takes no inputs and pairs with add_drum_speed_offset.
    /// </summary>
    public int clear_drum_speed_offset()
    {
      int status = TLBP2.PInvoke.clear_drum_speed_offset(this._handle);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Non-zero native values map to true, the same way as in get_auto_gain.
    /// </summary>
    public int get_speed_correction(out bool Auto_Correction)
    {
      ushort Auto_Correction1;
      int status = TLBP2.PInvoke.get_speed_correction(this._handle, out Auto_Correction1);
      Auto_Correction = Convert.ToBoolean(Auto_Correction1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool is sent as 0 or 1.
    /// </summary>
    public int set_speed_correction(bool Auto_Correction)
    {
      int status = TLBP2.PInvoke.set_speed_correction(this._handle, Convert.ToUInt16(Auto_Correction));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the averaged value as a double. It is separate from get_drum_speed.
    /// </summary>
    public int get_averaged_drum_speed(out double Averaged_Drum_Speed)
    {
      int status = TLBP2.PInvoke.get_averaged_drum_speed(this._handle, out Averaged_Drum_Speed);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Gives the bounds for the user power factor setter below.
    /// </summary>
    public int get_user_power_factor_range(out double Min_Power_Factor, out double Max_Power_Factor)
    {
      int status = TLBP2.PInvoke.get_user_power_factor_range(this._handle, out Min_Power_Factor, out Max_Power_Factor);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// This user factor is a separate pair of native calls from get_power_factor.
    /// </summary>
    public int get_user_power_factor(out double Power_Factor)
    {
      int status = TLBP2.PInvoke.get_user_power_factor(this._handle, out Power_Factor);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the value unchanged, with no check against the range query.
    /// </summary>
    public int set_user_power_factor(double Power_Factor)
    {
      int status = TLBP2.PInvoke.set_user_power_factor(this._handle, Power_Factor);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The wavelength here is a double, while get_wavelength_range and set_wavelength_range use
    /// ushort bounds.
    /// </summary>
    public int get_wavelength(out double Wavelength)
    {
      int status = TLBP2.PInvoke.get_wavelength(this._handle, out Wavelength);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the double as given. Staying inside the wavelength range is left to the library.
    /// </summary>
    public int set_wavelength(double Wavelength)
    {
      int status = TLBP2.PInvoke.set_wavelength(this._handle, Wavelength);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Turns the native ushort into a bool, so any non-zero value reads as true.
    /// </summary>
    public int get_use_roi(out bool Use_ROI)
    {
      ushort Use_ROI1;
      int status = TLBP2.PInvoke.get_use_roi(this._handle, out Use_ROI1);
      Use_ROI = Convert.ToBoolean(Use_ROI1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool is sent as 0 or 1.
    /// </summary>
    public int set_use_roi(bool Use_ROI)
    {
      int status = TLBP2.PInvoke.set_use_roi(this._handle, Convert.ToUInt16(Use_ROI));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Both values come back as bytes.
    /// </summary>
    public int get_averaging(out byte Number_of_Scans_Averaged, out byte Average_Mode)
    {
      int status = TLBP2.PInvoke.get_averaging(this._handle, out Number_of_Scans_Averaged, out Average_Mode);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The scan count is a byte, so at most 255 can be requested.
    /// </summary>
    public int set_averaging(byte Number_of_Scans_Averaged, byte Average_Mode)
    {
      int status = TLBP2.PInvoke.set_averaging(this._handle, Number_of_Scans_Averaged, Average_Mode);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The method is read per slit, with the index sent as a byte.
    /// </summary>
    public int get_scanning_method(byte Slit_Index, out byte Scanning_Method)
    {
      int status = TLBP2.PInvoke.get_scanning_method(this._handle, Slit_Index, out Scanning_Method);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sets the method for one slit only. Other slits need their own calls.
    /// </summary>
    public int set_scanning_method(byte Slit_Index, byte Scanning_Method)
    {
      int status = TLBP2.PInvoke.set_scanning_method(this._handle, Slit_Index, Scanning_Method);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The clip level is a float.
    /// </summary>
    public int get_clip_level(out float Clip_Level)
    {
      int status = TLBP2.PInvoke.get_clip_level(this._handle, out Clip_Level);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the float unchanged.
    /// </summary>
    public int set_clip_level(float Clip_Level)
    {
      int status = TLBP2.PInvoke.set_clip_level(this._handle, Clip_Level);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Non-zero native values read as true.
    /// </summary>
    public int get_max_hold(out bool Max_Hold)
    {
      ushort Max_Hold1;
      int status = TLBP2.PInvoke.get_max_hold(this._handle, out Max_Hold1);
      Max_Hold = Convert.ToBoolean(Max_Hold1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool is sent as 0 or 1.
    /// </summary>
    public int set_max_hold(bool Max_Hold)
    {
      int status = TLBP2.PInvoke.set_max_hold(this._handle, Convert.ToUInt16(Max_Hold));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the mode and baseline for one slit.
    /// </summary>
    public int get_base_line(byte Slit_Index, out byte Mode, out float Base_Line)
    {
      int status = TLBP2.PInvoke.get_base_line(this._handle, Slit_Index, out Mode, out Base_Line);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sets the mode and baseline together for one slit.
    /// </summary>
    public int set_base_line(byte Slit_Index, byte Mode, float Base_Line)
    {
      int status = TLBP2.PInvoke.set_base_line(this._handle, Slit_Index, Mode, Base_Line);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The per-slit flag is read as a ushort and turned into a bool, with non-zero meaning true.
    /// </summary>
    public int get_beam_width_correction(byte Slit_Index, out bool Beam_Width_Correction)
    {
      ushort Beam_Width_Correction1;
      int status = TLBP2.PInvoke.get_beam_width_correction(this._handle, Slit_Index, out Beam_Width_Correction1);
      Beam_Width_Correction = Convert.ToBoolean(Beam_Width_Correction1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool becomes 0 or 1 before being sent for the given slit.
    /// </summary>
    public int set_beam_width_correction(byte Slit_Index, bool Beam_Width_Correction)
    {
      int status = TLBP2.PInvoke.set_beam_width_correction(this._handle, Slit_Index, Convert.ToUInt16(Beam_Width_Correction));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Only Mode is converted to bool, with non-zero meaning true. The clip level and the borders
    /// pass through as floats.
    /// </summary>
    public int get_calculation_area(byte Slit_Index, out bool Mode, out float Automatic_Mode_Clip_Level, out float Left_Border, out float Right_Border)
    {
      ushort Mode1;
      int status = TLBP2.PInvoke.get_calculation_area(this._handle, Slit_Index, out Mode1, out Automatic_Mode_Clip_Level, out Left_Border, out Right_Border);
      Mode = Convert.ToBoolean(Mode1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Mode is sent as 0 or 1, and the three floats are sent unchanged for the given slit.
    /// </summary>
    public int set_calculation_area(byte Slit_Index, bool Mode, float Automatic_Mode_Clip_Level, float Left_Border, float Right_Border)
    {
      int status = TLBP2.PInvoke.set_calculation_area(this._handle, Slit_Index, Convert.ToUInt16(Mode), Automatic_Mode_Clip_Level, Left_Border, Right_Border);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Non-zero native values read as true.
    /// </summary>
    public int get_position_correction(out bool Position_Correction)
    {
      ushort Position_Correction1;
      int status = TLBP2.PInvoke.get_position_correction(this._handle, out Position_Correction1);
      Position_Correction = Convert.ToBoolean(Position_Correction1);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// The bool is sent as 0 or 1.
    /// </summary>
    public int set_position_correction(bool Position_Correction)
    {
      int status = TLBP2.PInvoke.set_position_correction(this._handle, Convert.ToUInt16(Position_Correction));
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns a byte preset and a double position for one slit.
    /// </summary>
    public int get_reference_position(byte Slit_Index, out byte Preset, out double Reference_Position)
    {
      int status = TLBP2.PInvoke.get_reference_position(this._handle, Slit_Index, out Preset, out Reference_Position);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Sends the preset and position for one slit.
    /// </summary>
    public int set_reference_position(byte Slit_Index, byte Preset, double Reference_Position)
    {
      int status = TLBP2.PInvoke.set_reference_position(this._handle, Slit_Index, Preset, Reference_Position);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// All three arrays must be preallocated, and the struct arrays are copied back element by
    /// element after the call. Power and saturation are assigned through outs.
    /// </summary>
    public int get_slit_scan_data(bp2_slit_data[] Slit_Data, bp2_calculations[] Calculation_Results, out double Power, out float Power_Window_Saturation, double[] Power_Intensities)
    {
      int status = TLBP2.PInvoke.get_slit_scan_data(this._handle, Slit_Data, Calculation_Results, out Power, out Power_Window_Saturation, Power_Intensities);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Slit_Indices is input only, while the other four arrays are written by the library and
    /// copied back.
    /// </summary>
    public int get_knife_edge_reconstruction(bp2_slit_data[] Slit_Data, bp2_calculations[] Calculation_Results, ushort[] Slit_Indices, bp2_slit_data[] Slit_Data_Knife_Edge, bp2_calculations[] Calculation_Results_Knife_Edge)
    {
      int status = TLBP2.PInvoke.get_knife_edge_reconstruction(this._handle, Slit_Data, Calculation_Results, Slit_Indices, Slit_Data_Knife_Edge, Calculation_Results_Knife_Edge);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Fills the short buffer in place.
    /// </summary>
    public int get_drum_elapsed_times(short[] Elapsed_Time_Buffer)
    {
      int status = TLBP2.PInvoke.get_drum_elapsed_times(this._handle, Elapsed_Time_Buffer);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Fills the intensity buffer and returns power and saturation, without the per-slit data.
    /// </summary>
    public int request_scan_data(out double Power, out float Power_Window_Saturation, double[] Power_Intensities)
    {
      int status = TLBP2.PInvoke.request_scan_data(this._handle, out Power, out Power_Window_Saturation, Power_Intensities);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Call this before get_sample_intensities for the same slit to learn how many samples to
    /// allocate for.
    /// </summary>
    public int get_scan_data_information(byte Slit_Index, out ushort Sample_Count, out float Dark_Level)
    {
      int status = TLBP2.PInvoke.get_scan_data_information(this._handle, Slit_Index, out Sample_Count, out Dark_Level);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Both arrays need the sample count from get_scan_data_information as their minimum length.
    /// </summary>
    public int get_sample_intensities(byte Slit_Index, double[] Sample_Intensities, double[] Sample_Positions)
    {
      int status = TLBP2.PInvoke.get_sample_intensities(this._handle, Slit_Index, Sample_Intensities, Sample_Positions);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the peak as a sample index and as a float position and intensity.
    /// </summary>
    public int get_slit_peak(byte Slit_Index, out ushort Peak_Index, out float Peak_Position, out float Peak_Intensity)
    {
      int status = TLBP2.PInvoke.get_slit_peak(this._handle, Slit_Index, out Peak_Index, out Peak_Position, out Peak_Intensity);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns the centroid as both an index and a position.
    /// </summary>
    public int get_slit_centroid(byte Slit_Index, out ushort Centroid_Index, out float Centroid_Position)
    {
      int status = TLBP2.PInvoke.get_slit_centroid(this._handle, Slit_Index, out Centroid_Index, out Centroid_Position);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns two width values for one slit, both as floats.
    /// </summary>
    public int get_slit_beam_width(byte Slit_Index, out float Beam_Width_Clip, out float Sigma_Width)
    {
      int status = TLBP2.PInvoke.get_slit_beam_width(this._handle, Slit_Index, out Beam_Width_Clip, out Sigma_Width);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Returns three scalar fit values and fills the caller's array with the fitted intensities.
    /// </summary>
    public int get_slit_gaussian_fit(byte Slit_Index, out float Gaussian_Fit_Amplitude, out float Gaussian_Fit_Diameter, out float Gaussian_Fit_Percentage, double[] Gaussian_Fit_Intensities)
    {
      int status = TLBP2.PInvoke.get_slit_gaussian_fit(this._handle, Slit_Index, out Gaussian_Fit_Amplitude, out Gaussian_Fit_Diameter, out Gaussian_Fit_Percentage, Gaussian_Fit_Intensities);
      TLBP2.PInvoke.TestForError(this._handle, status);
      return status;
    }

    /// <summary>
    /// Closes the session and suppresses the finalizer so the close is not attempted again.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Both Dispose and the finalizer land here. The _disposed check makes repeated calls do
    /// nothing, so close runs at most once per opened handle.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!this._disposed)
      {
        // The status returned by close is ignored, and no exception is raised from here.
        TLBP2.PInvoke.close(this._handle);
        // Replacing the handle with a zero, owner-less HandleRef makes the Handle property report
        // IntPtr.Zero afterwards.
        this._handle = new HandleRef(null, IntPtr.Zero);
      }
      // Set outside the if so the flag is true after any Dispose call, whether or not a close ran.
      this._disposed = true;
    }
  }
}
