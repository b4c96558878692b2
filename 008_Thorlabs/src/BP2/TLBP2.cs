/*
 * Wraps a native instrument driver DLL in a disposable .NET class. A nested static PInvoke class
 * declares the stdcall entry points, and each instrument method forwards its arguments, plus the
 * one stored handle, to the matching entry point. Each instrument method then passes the returned
 * status to PInvoke.TestForError. That throws an ExternalException carrying the driver's text for
 * negative codes, and otherwise hands the status back as the method's return value. A session
 * either comes from the string constructor, which opens it through init, or is adopted from an
 * existing IntPtr. Either way this object owns the handle and closes it at most once, in Dispose
 * or the finalizer, and callers allocate every StringBuilder and array the driver writes into.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Thorlabs.BP2
{
  /// <summary>
  /// Holds a single driver session handle for its whole life. Every instrument method shares that
  /// handle, and IDisposable lets callers end the session at a known point instead of waiting for
  /// the finalizer.
  /// </summary>
  public class TLBP2:IDisposable
  {
    /// <summary>
    /// HandleRef pairs the raw handle with this wrapper, so the garbage collector cannot finalize
    /// the wrapper, and close the handle, while a native call that uses it is still running. After
    /// disposal it holds a zero handle with no wrapper attached.
    /// </summary>
    private HandleRef _handle;           // This is the handle for our instrument

    // Our finalize method will just call our dispose method.
    ~TLBP2()
    {
      // Reached only when Dispose was never called, because Dispose suppresses finalization. The
      // false argument still leads to the same close call an explicit Dispose makes.
      Dispose(false);
    }

    // This handles our clean up, both for when dispose is called and on our finalize.
    // Note that _disposed is set to true after the first time dispose is called.
    private bool _disposed = true;
    // This constructor just attaches a previously created instruments handle to an instance of this class.
    public TLBP2(IntPtr Instrument_Handle)
    {
      // The handle is taken as given: the driver is not called and zero is not rejected. From here
      // on this instance owns the handle, so disposing it ends the session for every other object
      // that shares the same handle.
      _handle = new HandleRef(this, Instrument_Handle);
      // Clearing the flag is what makes Dispose and the finalizer close this handle; without it,
      // neither would ever call close.
      _disposed = false;
    }
    // This constructor initiates communication with an instrument with the VISA address specified in Resource_Name 
    // then attaches the instrument handle to an instance of this class. 
    // You should close or dispose of instruments when you are done with them (as you would open file handles etc.).
    public TLBP2(string Resource_Name, bool ID_Query, bool Reset_Device)
    {
      // Receives the session handle from init; it is stored even when init reports failure, so
      // that the error lookup can use it.
      IntPtr pInstrument_Handle;
      int retVal;
      // Convert.ToUInt16 turns each bool into 1 for true and 0 for false, the ushort form init
      // declares; ID_Query true with Reset_Device false is passed as 1 and 0.
      retVal = PInvoke.init(Resource_Name, Convert.ToUInt16(ID_Query), Convert.ToUInt16(Reset_Device), out pInstrument_Handle);
      // Wrapping happens before the status check, so TestForError and its error_message lookup
      // receive whatever handle init produced.
      _handle = new HandleRef(this, pInstrument_Handle);
      // A negative status throws here and leaves _disposed true. The finalizer still runs for this
      // partly built object, but it then skips close, so the failed handle is never closed.
      PInvoke.TestForError(_handle, retVal);
      // Reached only after a non-negative init status, so only an opened session is ever handed to
      // close by this instance.
      _disposed = false;
    }

    // Use this property to access the internal instrument handle this object wraps.
    // This can be used to e.g. share instrument communications between multiple .NET objects.
    public IntPtr Handle
    {
      get
      {
        // Returns IntPtr.Zero once the object is disposed, because Dispose replaces _handle. A
        // value read earlier has already been passed to close by then.
        return _handle.Handle;
      }
    }

    /// <summary>
    /// No CharSet is set, so string parameters and StringBuilders are marshalled as ANSI character
    /// buffers. Each EntryPoint maps a short C# name onto the prefixed export name, and every
    /// declaration uses StdCall.
    /// </summary>
    private static class PInvoke
    {
      // The following call out to the matching C/C++ methods in the TLBP2_32.DLL (for this driver).
      // They are wrapped in the TLBP2 object (which follows these import statements). 
      // The TLBP2 methods throw an ExternalException (with the error code and the driver's message)
      // when these methods return with negative error codes.

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_init", CallingConvention = CallingConvention.StdCall)]
      public static extern int init(string Resource_Name, ushort ID_Query, ushort Reset_Device, out IntPtr Instrument_Handle);

      /// <summary>
      /// Device_List is allocated by the caller. With [Out, In], the driver's writes show up in the
      /// managed array on return, whether the marshaller pins the struct array or copies it.
      /// Device_Count comes back through its own out parameter and is not derived from the array
      /// length.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_connected_devices", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_connected_devices(HandleRef Instrument_Handle, [Out, In] bp2_device[] Device_List, out uint Device_Count);

      /// <summary>
      /// Self_Test_Message is marshalled as a native buffer the size of the builder's capacity, so
      /// the caller must set that capacity before the call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_self_test", CallingConvention = CallingConvention.StdCall)]
      public static extern int self_test(HandleRef Instrument_Handle, out short Self_Test_Result, StringBuilder Self_Test_Message);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_reset", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset(HandleRef Instrument_Handle);

      /// <summary>
      /// Both builders are handed to the driver as buffers of their current capacity; neither this
      /// declaration nor the wrapper sets a size.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_revision_query", CallingConvention = CallingConvention.StdCall)]
      public static extern int revision_query(HandleRef Instrument_Handle, StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision);

      /// <summary>
      /// Error_Code and Error_Message are data returned by the query; only the int return value is
      /// the status of the call itself.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_error_query", CallingConvention = CallingConvention.StdCall)]
      public static extern int error_query(HandleRef Instrument_Handle, out int Error_Code, StringBuilder Error_Message);

      /// <summary>
      /// The single byte is passed through by value, unchanged.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_service_mode", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_service_mode(HandleRef Instrument_Handle, byte Password);

      /// <summary>
      /// Output text lands in a caller-sized StringBuilder, while the matching setter below takes a
      /// plain string.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_instrument_name", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_instrument_name(HandleRef Instrument_Handle, StringBuilder Instrument_Name);

      /// <summary>
      /// A string parameter is marshalled as an input-only ANSI copy, so the driver cannot write
      /// back into it.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_instrument_name", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_instrument_name(HandleRef Instrument_Handle, string Instrument_Name);

      /// <summary>
      /// Same output-buffer pattern as get_instrument_name: the caller sets the capacity.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_serial_number", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_serial_number(HandleRef Instrument_Handle, StringBuilder Serial_Number);

      /// <summary>
      /// Input-only ANSI string, like set_instrument_name.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_serial_number", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_serial_number(HandleRef Instrument_Handle, string Serial_Number);

      /// <summary>
      /// Five out values arrive in one call: Years is a ushort, and the other four are single bytes
      /// limited to 0 through 255.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_elapsed_time_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_elapsed_time_counter(HandleRef Instrument_Handle, out ushort Years, out byte Months, out byte Days, out byte Hours, out byte Minutes);

      /// <summary>
      /// Takes only the handle; any data involved stays on the driver side.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_update_elapsed_time_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int update_elapsed_time_counter(HandleRef Instrument_Handle);

      /// <summary>
      /// Another caller-sized StringBuilder output.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_cpld_version", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_cpld_version(HandleRef Instrument_Handle, StringBuilder CPLD_Version);

      /// <summary>
      /// Wavelength limits are exchanged as ushort, so each lies in 0 through 65535. This is the
      /// only range getter here that has a setter taking the same pair.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_wavelength_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_wavelength_range(HandleRef Instrument_Handle, out ushort Min_Wavelength, out ushort Max_Wavelength);

      /// <summary>
      /// Sends both limits in one call; the managed side does not compare Min_Wavelength with
      /// Max_Wavelength.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_wavelength_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_wavelength_range(HandleRef Instrument_Handle, ushort Min_Wavelength, ushort Max_Wavelength);

      /// <summary>
      /// This class declares only a getter for this range; the current value is read and written
      /// through get_start_offset and set_start_offset.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_start_offset_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_start_offset_range(HandleRef Instrument_Handle, out ushort Min_Offset, out ushort Max_Offset);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_start_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_start_offset(HandleRef Instrument_Handle, out ushort Start_Offset);

      /// <summary>
      /// The value is passed as given; no check against get_start_offset_range happens in managed
      /// code.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_start_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_start_offset(HandleRef Instrument_Handle, ushort Offset);

      /// <summary>
      /// Exchanged as a double, unlike the ushort offsets above.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_drum_circum", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_circum(HandleRef Instrument_Handle, out double Drum_Circum);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_drum_circum", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_circum(HandleRef Instrument_Handle, double Drum_Circum);

      /// <summary>
      /// Read-only limit pair, with the current value handled by get_fwbias and set_fwbias.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_fwbias_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_fwbias_range(HandleRef Instrument_Handle, out ushort Min_FWBias, out ushort Max_FWBias);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_fwbias", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_fwbias(HandleRef Instrument_Handle, out ushort FW_Bias);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_fwbias", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_fwbias(HandleRef Instrument_Handle, ushort FW_Bias);

      /// <summary>
      /// All four caller-allocated byte arrays are marked [Out, In], so the driver's writes are
      /// visible on return. The code does not tie their lengths to each other.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_parameter(HandleRef Instrument_Handle, [Out, In] byte[] Slit_Used, [Out, In] byte[] Slit_Length, [Out, In] byte[] Slit_Width, [Out, In] byte[] Slit_Orientation);

      /// <summary>
      /// The same four arrays, passed without [Out], so here they serve as input.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_slit_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_parameter(HandleRef Instrument_Handle, byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation);

      /// <summary>
      /// The count, both wavelength limits and the step come back as scalars, while the samples
      /// fill Response_Data. The count is known only after the call, so the caller sizes the array
      /// beforehand.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_sensor_response", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_sensor_response(HandleRef Instrument_Handle, out byte Response_Data_Count, out ushort Lowest_Wavelength, out ushort Highest_Wavelength, out byte Wavelength_Step, [Out, In] short[] Response_Data);

      /// <summary>
      /// Response_Data_Count travels separately from Response_Data and is never compared with the
      /// array's length on the managed side.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_sensor_response", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_sensor_response(HandleRef Instrument_Handle, byte Response_Data_Count, ushort Lowest_Wavelength, ushort Highest_Wavelength, byte Wavelength_Step, short[] Response_Data);

      /// <summary>
      /// Year, month and day are single bytes; Assembler_Name is a caller-sized output buffer.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_construction_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_construction_parameter(HandleRef Instrument_Handle, out byte Constrution_Year, out byte Constrution_Month, out byte Constrution_Day, StringBuilder Assembler_Name);

      /// <summary>
      /// Byte date fields plus an input-only ANSI string.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_construction_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_construction_parameter(HandleRef Instrument_Handle, byte Constrution_Year, byte Constrution_Month, byte Constrution_Day, string Assembler_Name);

      /// <summary>
      /// Three StringBuilders are filled in one call, each limited by its own capacity.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_calibration_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calibration_parameter(HandleRef Instrument_Handle, out byte Calibration_Year, out byte Calibration_Month, out byte Calibration_Day, StringBuilder Calibration_Firmware, StringBuilder Calibration_SW_Version, StringBuilder Assembler_Name);

      /// <summary>
      /// Three input-only strings after the three byte date fields.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_calibration_parameter", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_calibration_parameter(HandleRef Instrument_Handle, byte Calibration_Year, byte Calibration_Month, byte Calibration_Day, string Calibration_Firmware, string Calibration_SW_Version, string Assembler_Name);

      /// <summary>
      /// Read-only limit pair for the short values exchanged by the slit position calls below.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_position_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_position_range(HandleRef Instrument_Handle, out ushort Min_Position, out ushort Max_Position);

      /// <summary>
      /// The getter marks the short[] [Out, In]; the set and save variants below pass the same
      /// layout as input only.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_positions(HandleRef Instrument_Handle, [Out, In] short[] Slit_Positions);

      /// <summary>
      /// Input-only short array; its length is the caller's choice.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_positions(HandleRef Instrument_Handle, short[] Slit_Positions);

      /// <summary>
      /// Same signature as set_slit_positions but a separate entry point in the driver.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_save_slit_positions", CallingConvention = CallingConvention.StdCall)]
      public static extern int save_slit_positions(HandleRef Instrument_Handle, short[] Slit_Positions);

      /// <summary>
      /// ROI variant of get_slit_positions with the same [Out, In] short[] shape.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_positions_roi(HandleRef Instrument_Handle, [Out, In] short[] Slit_Positions_ROI);

      /// <summary>
      /// Input-only, like set_slit_positions.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_positions_roi(HandleRef Instrument_Handle, short[] Slit_Positions_ROI);

      /// <summary>
      /// Input-only, like save_slit_positions.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_save_slit_positions_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int save_slit_positions_roi(HandleRef Instrument_Handle, short[] Slit_Positions_ROI);

      /// <summary>
      /// Limit pair for the ushort DAC value used by get_motor_dac and set_motor_dac.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_motor_dac_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac_range(HandleRef Instrument_Handle, out ushort Min_DAC_Value, out ushort Max_DAC_Value);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_motor_dac", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac(HandleRef Instrument_Handle, out ushort Motor_DAC_Value);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_motor_dac", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_motor_dac(HandleRef Instrument_Handle, ushort Motor_DAC_Value);

      /// <summary>
      /// Both values come back from one call, in the order the entry point name lists them.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_motor_dac_5_20hz", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_motor_dac_5_20hz(HandleRef Instrument_Handle, out ushort DAC_Value_5Hz, out ushort DAC_Value_20Hz);

      /// <summary>
      /// Both values are sent together in one call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_motor_dac_5_20hz", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_motor_dac_5_20hz(HandleRef Instrument_Handle, ushort DAC_Value_5Hz, ushort DAC_Value_20Hz);

      /// <summary>
      /// Days is a ushort, and hours and minutes are bytes.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_construction_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_construction_operating_hours_counter(HandleRef Instrument_Handle, out ushort Days, out byte Hours, out byte Minutes);

      /// <summary>
      /// Same three-field layout as the construction counter.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_calibration_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calibration_operating_hours_counter(HandleRef Instrument_Handle, out ushort Days, out byte Hours, out byte Minutes);

      /// <summary>
      /// Handle-only call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_reset_calibration_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset_calibration_operating_hours_counter(HandleRef Instrument_Handle);

      /// <summary>
      /// Handle-only call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_reset_construction_operating_hours_counter", CallingConvention = CallingConvention.StdCall)]
      public static extern int reset_construction_operating_hours_counter(HandleRef Instrument_Handle);

      /// <summary>
      /// Exchanged as a double.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_power_factor(HandleRef Instrument_Handle, out double Power_Factor);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_power_factor(HandleRef Instrument_Handle, double Power_Factor);

      /// <summary>
      /// The status arrives as a raw ushort; nothing here splits it into parts.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_device_status", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_device_status(HandleRef Instrument_Handle, out ushort Device_Status);

      /// <summary>
      /// Limit pair returned as ushort values.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_samples_count_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_count_range(HandleRef Instrument_Handle, out ushort Min_Sample_Count, out ushort Max_Sample_Count);

      /// <summary>
      /// The count buffer is a caller-allocated short[] marked [Out, In].
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_samples_counts", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_counts(HandleRef Instrument_Handle, [Out, In] short[] Sample_Count_Buffer);

      /// <summary>
      /// The same short[] layout, passed as input.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_slit_samples_counts", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_samples_counts(HandleRef Instrument_Handle, short[] Sample_Count_Buffer);

      /// <summary>
      /// These limits come back as float, while the frequencies themselves travel as doubles.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_samples_frequency_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_frequency_range(HandleRef Instrument_Handle, out float Min_Samples_Frequency, out float Max_Samples_Frequency);

      /// <summary>
      /// Caller-allocated double[] marked [Out, In].
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_samples_frequencies", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_samples_frequencies(HandleRef Instrument_Handle, [Out, In] double[] Samples_Frequencies_Buffer);

      /// <summary>
      /// Input-only double[].
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_slit_samples_frequencies", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_slit_samples_frequencies(HandleRef Instrument_Handle, double[] Samples_Frequencies);

      /// <summary>
      /// Read-only limit pair for the offset calls that follow.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_offset_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_offset_range(HandleRef Instrument_Handle, out ushort Min_Offset, out ushort Max_Offset);

      /// <summary>
      /// The array receives the slit offsets, and Offset_Power comes back separately as a ushort.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_offsets", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_offsets(HandleRef Instrument_Handle, [Out, In] short[] Offset_Slits, out ushort Offset_Power);

      /// <summary>
      /// Sends the array and the extra power value together.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_offsets", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_offsets(HandleRef Instrument_Handle, short[] Offset_Slits, ushort Offset_Power);

      /// <summary>
      /// Gain limits are single bytes.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_gain_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_gain_range(HandleRef Instrument_Handle, out byte Min_Gain, out byte Max_Gain);

      /// <summary>
      /// The byte array receives the gains, and Gain_Power comes back as a separate byte.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_gains", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_gains(HandleRef Instrument_Handle, [Out, In] byte[] Gain_Buffer, out byte Gain_Power);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_gains", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_gains(HandleRef Instrument_Handle, byte[] Gain_Buffer, byte Gain_Power);

      /// <summary>
      /// The flag travels as a ushort; the public wrapper converts it to and from bool.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_auto_gain", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_auto_gain(HandleRef Instrument_Handle, out ushort Auto_Gain);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_auto_gain", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_auto_gain(HandleRef Instrument_Handle, ushort Auto_Gain);

      /// <summary>
      /// Limits come back as doubles.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_bandwidth_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_bandwidth_range(HandleRef Instrument_Handle, out double Min_Bandwidth, out double Max_Bandwidth);

      /// <summary>
      /// Caller-allocated double[] marked [Out, In].
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_bandwidths", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_bandwidths(HandleRef Instrument_Handle, [Out, In] double[] Bandwidth_Buffer);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_bandwidths", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_bandwidths(HandleRef Instrument_Handle, double[] Bandwidth_Buffer);

      /// <summary>
      /// Limits for the double speed values below.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_drum_speed_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_speed_range(HandleRef Instrument_Handle, out double Min_Speed, out double Max_Speed);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_speed(HandleRef Instrument_Handle, out double Drum_Speed);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_speed(HandleRef Instrument_Handle, double Drum_Speed);

      /// <summary>
      /// Sets the speed and, in the same call, returns Sample_Count and Sample_Resolution through
      /// out parameters.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_drum_speed_ex", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_drum_speed_ex(HandleRef Instrument_Handle, double Drum_Speed, out ushort Sample_Count, out double Sample_Resolution);

      /// <summary>
      /// The offset is a float, unlike the double speed values elsewhere.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_add_drum_speed_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int add_drum_speed_offset(HandleRef Instrument_Handle, float Drum_Speed_Offset);

      /// <summary>
      /// Handle-only call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_clear_drum_speed_offset", CallingConvention = CallingConvention.StdCall)]
      public static extern int clear_drum_speed_offset(HandleRef Instrument_Handle);

      /// <summary>
      /// A ushort flag, converted to bool by the wrapper.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_speed_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_speed_correction(HandleRef Instrument_Handle, out ushort Auto_Correction);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_speed_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_speed_correction(HandleRef Instrument_Handle, ushort Auto_Correction);

      /// <summary>
      /// Read-only double value; this class declares no matching setter.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_averaged_drum_speed", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_averaged_drum_speed(HandleRef Instrument_Handle, out double Averaged_Drum_Speed);

      /// <summary>
      /// Limits for the user power factor, exchanged as doubles.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_user_power_factor_range", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_user_power_factor_range(HandleRef Instrument_Handle, out double Min_Power_Factor, out double Max_Power_Factor);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_user_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_user_power_factor(HandleRef Instrument_Handle, out double Power_Factor);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_user_power_factor", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_user_power_factor(HandleRef Instrument_Handle, double Power_Factor);

      /// <summary>
      /// The wavelength here is a double, unlike the ushort wavelength limits.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_wavelength", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_wavelength(HandleRef Instrument_Handle, out double Wavelength);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_wavelength", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_wavelength(HandleRef Instrument_Handle, double Wavelength);

      /// <summary>
      /// A ushort flag, converted to bool by the wrapper.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_use_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_use_roi(HandleRef Instrument_Handle, out ushort Use_ROI);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_use_roi", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_use_roi(HandleRef Instrument_Handle, ushort Use_ROI);

      /// <summary>
      /// Both values are single bytes.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_averaging", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_averaging(HandleRef Instrument_Handle, out byte Number_of_Scans_Averaged, out byte Average_Mode);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_averaging", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_averaging(HandleRef Instrument_Handle, byte Number_of_Scans_Averaged, byte Average_Mode);

      /// <summary>
      /// Slit_Index picks which slit a per-slit call addresses; it is a byte passed by value, and
      /// managed code does not check its range.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_scanning_method", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_scanning_method(HandleRef Instrument_Handle, byte Slit_Index, out byte Scanning_Method);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_scanning_method", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_scanning_method(HandleRef Instrument_Handle, byte Slit_Index, byte Scanning_Method);

      /// <summary>
      /// The clip level is a float.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_clip_level", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_clip_level(HandleRef Instrument_Handle, out float Clip_Level);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_clip_level", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_clip_level(HandleRef Instrument_Handle, float Clip_Level);

      /// <summary>
      /// A ushort flag, converted to bool by the wrapper.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_max_hold", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_max_hold(HandleRef Instrument_Handle, out ushort Max_Hold);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_max_hold", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_max_hold(HandleRef Instrument_Handle, ushort Max_Hold);

      /// <summary>
      /// Mode is a byte here, not converted to bool like the ushort flags.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_base_line", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_base_line(HandleRef Instrument_Handle, byte Slit_Index, out byte Mode, out float Base_Line);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_base_line", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_base_line(HandleRef Instrument_Handle, byte Slit_Index, byte Mode, float Base_Line);

      /// <summary>
      /// A per-slit ushort flag, converted to bool by the wrapper.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_beam_width_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_beam_width_correction(HandleRef Instrument_Handle, byte Slit_Index, out ushort Beam_Width_Correction);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_beam_width_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_beam_width_correction(HandleRef Instrument_Handle, byte Slit_Index, ushort Beam_Width_Correction);

      /// <summary>
      /// Mode is a ushort that the wrapper turns into a bool; the clip level and both borders come
      /// back as floats.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_calculation_area", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_calculation_area(HandleRef Instrument_Handle, byte Slit_Index, out ushort Mode, out float Automatic_Mode_Clip_Level, out float Left_Border, out float Right_Border);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_calculation_area", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_calculation_area(HandleRef Instrument_Handle, byte Slit_Index, ushort Mode, float Automatic_Mode_Clip_Level, float Left_Border, float Right_Border);

      /// <summary>
      /// A ushort flag, converted to bool by the wrapper.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_position_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_position_correction(HandleRef Instrument_Handle, out ushort Position_Correction);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_position_correction", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_position_correction(HandleRef Instrument_Handle, ushort Position_Correction);

      /// <summary>
      /// Preset is a raw byte and the position a double, both for the given Slit_Index.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_reference_position", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_reference_position(HandleRef Instrument_Handle, byte Slit_Index, out byte Preset, out double Reference_Position);

      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_set_reference_position", CallingConvention = CallingConvention.StdCall)]
      public static extern int set_reference_position(HandleRef Instrument_Handle, byte Slit_Index, byte Preset, double Reference_Position);

      /// <summary>
      /// Both struct arrays and Power_Intensities are caller-allocated and marked [Out, In]; Power
      /// and the saturation value come back as scalars.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_scan_data", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_scan_data(HandleRef Instrument_Handle, [Out, In] bp2_slit_data[] Slit_Data, [Out, In] bp2_calculations[] Calculation_Results, out double Power, out float Power_Window_Saturation, [Out, In] double[] Power_Intensities);

      /// <summary>
      /// Slit_Data and Calculation_Results are marked [Out, In], and Slit_Indices has no attribute,
      /// so it is input only. The two knife-edge arrays are [Out, In] outputs.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_knife_edge_reconstruction", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_knife_edge_reconstruction(HandleRef Instrument_Handle, [Out, In] bp2_slit_data[] Slit_Data, [Out, In] bp2_calculations[] Calculation_Results, ushort[] Slit_Indices, [Out, In] bp2_slit_data[] Slit_Data_Knife_Edge, [Out, In] bp2_calculations[] Calculation_Results_Knife_Edge);

      /// <summary>
      /// Caller-allocated short[] marked [Out, In].
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_drum_elapsed_times", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_drum_elapsed_times(HandleRef Instrument_Handle, [Out, In] short[] Elapsed_Time_Buffer);

      /// <summary>
      /// Same power outputs as get_slit_scan_data, without the struct arrays.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_request_scan_data", CallingConvention = CallingConvention.StdCall)]
      public static extern int request_scan_data(HandleRef Instrument_Handle, out double Power, out float Power_Window_Saturation, [Out, In] double[] Power_Intensities);

      /// <summary>
      /// Returns a ushort sample count and a float level for one slit.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_scan_data_information", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_scan_data_information(HandleRef Instrument_Handle, byte Slit_Index, out ushort Sample_Count, out float Dark_Level);

      /// <summary>
      /// Two parallel double arrays, both caller-allocated; nothing here sizes them from the
      /// Sample_Count reported by get_scan_data_information.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_sample_intensities", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_sample_intensities(HandleRef Instrument_Handle, byte Slit_Index, [Out, In] double[] Sample_Intensities, [Out, In] double[] Sample_Positions);

      /// <summary>
      /// The index comes back as a ushort, and the position and intensity as floats.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_peak", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_peak(HandleRef Instrument_Handle, byte Slit_Index, out ushort Peak_Index, out float Peak_Position, out float Peak_Intensity);

      /// <summary>
      /// An index and a position for the chosen slit.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_centroid", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_centroid(HandleRef Instrument_Handle, byte Slit_Index, out ushort Centroid_Index, out float Centroid_Position);

      /// <summary>
      /// Two float widths from one call.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_beam_width", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_beam_width(HandleRef Instrument_Handle, byte Slit_Index, out float Beam_Width_Clip, out float Sigma_Width);

      /// <summary>
      /// Three float results plus a caller-allocated double[] for the fitted curve.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_get_slit_gaussian_fit", CallingConvention = CallingConvention.StdCall)]
      public static extern int get_slit_gaussian_fit(HandleRef Instrument_Handle, byte Slit_Index, out float Gaussian_Fit_Amplitude, out float Gaussian_Fit_Diameter, out float Gaussian_Fit_Percentage, [Out, In] double[] Gaussian_Fit_Intensities);

      /// <summary>
      /// Called only from Dispose(bool), where its status is not checked.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_close", CallingConvention = CallingConvention.StdCall)]
      public static extern int close(HandleRef Instrument_Handle);

      /// <summary>
      /// Turns a status code into text for the given session; ThrowError is its only caller in this
      /// class.
      /// </summary>
      [DllImport("TLBP2_32.dll", EntryPoint = "TLBP2_error_message", CallingConvention = CallingConvention.StdCall)]
      public static extern int error_message(HandleRef Instrument_Handle, int Error_Code, StringBuilder Error_Message_2);

      /// <summary>
      /// Negative statuses throw, and zero or positive ones are returned unchanged, so the
      /// instrument methods never return a negative value. For example, a status of 3 comes back as
      /// 3, while -3 becomes an ExternalException whose ErrorCode is -3.
      /// </summary>
      public static int TestForError(HandleRef handle, int status)
      {
        // Only the sign is tested; positive codes pass through as ordinary return values.
        if (status < 0)
          ThrowError(handle, status);
        // The status is returned unchanged, so a caller can still tell zero from a positive code.
        return status;
      }
      /// <summary>
      /// Declared to return int, but every path ends in the throw.
      /// </summary>
      public static int ThrowError(HandleRef handle, int code)
      {
        // The driver is offered a fixed 256-character buffer for the message.
        var message = new StringBuilder(256);
        // The lookup's own status is ignored, so the exception is raised with whatever the builder
        // holds, even if it is empty, and the original code is kept either way.
        error_message(handle, code, message);

        // ExternalException stores the driver's code in ErrorCode, so callers can branch on the
        // number instead of parsing the message.
        throw new ExternalException(message.ToString(), code);
      }
    } //PInvoke

    /// <summary>
    /// Like every instrument method below, this one forwards to the native entry point with the
    /// stored handle, lets TestForError throw on a negative status, and returns the status
    /// otherwise. The caller allocates Device_List.
    /// </summary>
    public int get_connected_devices(bp2_device[] Device_List, out uint Device_Count)
    {
      int retVal = PInvoke.get_connected_devices(_handle, Device_List, out Device_Count);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Only the call status is checked; whatever Self_Test_Result holds is handed back, not thrown.
    /// </summary>
    public int self_test(out short Self_Test_Result, StringBuilder Self_Test_Message)
    {
      int retVal = PInvoke.self_test(_handle, out Self_Test_Result, Self_Test_Message);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Handle-only call.
    /// </summary>
    public int reset()
    {
      int retVal = PInvoke.reset(_handle);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both builders must have their capacity set by the caller before the call.
    /// </summary>
    public int revision_query(StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision)
    {
      int retVal = PInvoke.revision_query(_handle, Instrument_Driver_Revision, Firmware_Revision);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Error_Code is returned as data and never thrown, even when it is non-zero; an exception
    /// comes only from a negative status of the query call itself.
    /// </summary>
    public int error_query(out int Error_Code, StringBuilder Error_Message)
    {
      // The query is handed the handle like any other call.
      int retVal = PInvoke.error_query(_handle, out Error_Code, Error_Message);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The byte is passed straight through.
    /// </summary>
    public int set_service_mode(byte Password)
    {
      int retVal = PInvoke.set_service_mode(_handle, Password);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller sets the capacity of Instrument_Name before the call.
    /// </summary>
    public int get_instrument_name(StringBuilder Instrument_Name)
    {
      int retVal = PInvoke.get_instrument_name(_handle, Instrument_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Marshalled as an input-only ANSI string.
    /// </summary>
    public int set_instrument_name(string Instrument_Name)
    {
      int retVal = PInvoke.set_instrument_name(_handle, Instrument_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller sets the capacity of Serial_Number.
    /// </summary>
    public int get_serial_number(StringBuilder Serial_Number)
    {
      int retVal = PInvoke.get_serial_number(_handle, Serial_Number);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int set_serial_number(string Serial_Number)
    {
      int retVal = PInvoke.set_serial_number(_handle, Serial_Number);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The out values are narrowed types: Years is a ushort and the rest are bytes.
    /// </summary>
    public int get_elapsed_time_counter(out ushort Years, out byte Months, out byte Days, out byte Hours, out byte Minutes)
    {
      int retVal = PInvoke.get_elapsed_time_counter(_handle, out Years, out Months, out Days, out Hours, out Minutes);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Handle-only call; it returns only the status.
    /// </summary>
    public int update_elapsed_time_counter()
    {
      int retVal = PInvoke.update_elapsed_time_counter(_handle);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller sets the capacity of CPLD_Version.
    /// </summary>
    public int get_cpld_version(StringBuilder CPLD_Version)
    {
      int retVal = PInvoke.get_cpld_version(_handle, CPLD_Version);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Returns the pair in one call; the order of the out parameters is minimum, then maximum.
    /// </summary>
    public int get_wavelength_range(out ushort Min_Wavelength, out ushort Max_Wavelength)
    {
      int retVal = PInvoke.get_wavelength_range(_handle, out Min_Wavelength, out Max_Wavelength);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both limits are sent unchecked on the managed side.
    /// </summary>
    public int set_wavelength_range(ushort Min_Wavelength, ushort Max_Wavelength)
    {
      int retVal = PInvoke.set_wavelength_range(_handle, Min_Wavelength, Max_Wavelength);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the value handled by get_start_offset and set_start_offset.
    /// </summary>
    public int get_start_offset_range(out ushort Min_Offset, out ushort Max_Offset)
    {
      int retVal = PInvoke.get_start_offset_range(_handle, out Min_Offset, out Max_Offset);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int get_start_offset(out ushort Start_Offset)
    {
      int retVal = PInvoke.get_start_offset(_handle, out Start_Offset);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The offset goes out without any range check here.
    /// </summary>
    public int set_start_offset(ushort Offset)
    {
      int retVal = PInvoke.set_start_offset(_handle, Offset);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The circumference comes back as a double.
    /// </summary>
    public int get_drum_circum(out double Drum_Circum)
    {
      int retVal = PInvoke.get_drum_circum(_handle, out Drum_Circum);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int set_drum_circum(double Drum_Circum)
    {
      int retVal = PInvoke.set_drum_circum(_handle, Drum_Circum);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the value handled by get_fwbias and set_fwbias.
    /// </summary>
    public int get_fwbias_range(out ushort Min_FWBias, out ushort Max_FWBias)
    {
      int retVal = PInvoke.get_fwbias_range(_handle, out Min_FWBias, out Max_FWBias);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int get_fwbias(out ushort FW_Bias)
    {
      int retVal = PInvoke.get_fwbias(_handle, out FW_Bias);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The value goes out without any range check here.
    /// </summary>
    public int set_fwbias(ushort FW_Bias)
    {
      int retVal = PInvoke.set_fwbias(_handle, FW_Bias);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates all four arrays; the driver's writes are visible on return.
    /// </summary>
    public int get_slit_parameter(byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation)
    {
      int retVal = PInvoke.get_slit_parameter(_handle, Slit_Used, Slit_Length, Slit_Width, Slit_Orientation);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The four arrays act as input for this call.
    /// </summary>
    public int set_slit_parameter(byte[] Slit_Used, byte[] Slit_Length, byte[] Slit_Width, byte[] Slit_Orientation)
    {
      int retVal = PInvoke.set_slit_parameter(_handle, Slit_Used, Slit_Length, Slit_Width, Slit_Orientation);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The count is known only after the call, so Response_Data must already be large enough.
    /// </summary>
    public int get_sensor_response(out byte Response_Data_Count, out ushort Lowest_Wavelength, out ushort Highest_Wavelength, out byte Wavelength_Step, short[] Response_Data)
    {
      int retVal = PInvoke.get_sensor_response(_handle, out Response_Data_Count, out Lowest_Wavelength, out Highest_Wavelength, out Wavelength_Step, Response_Data);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The count and the array length are passed separately and are not compared here.
    /// </summary>
    public int set_sensor_response(byte Response_Data_Count, ushort Lowest_Wavelength, ushort Highest_Wavelength, byte Wavelength_Step, short[] Response_Data)
    {
      int retVal = PInvoke.set_sensor_response(_handle, Response_Data_Count, Lowest_Wavelength, Highest_Wavelength, Wavelength_Step, Response_Data);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Date fields come back as bytes; Assembler_Name needs a preset capacity.
    /// </summary>
    public int get_construction_parameter(out byte Constrution_Year, out byte Constrution_Month, out byte Constrution_Day, StringBuilder Assembler_Name)
    {
      int retVal = PInvoke.get_construction_parameter(_handle, out Constrution_Year, out Constrution_Month, out Constrution_Day, Assembler_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Date bytes and an input-only string are sent together.
    /// </summary>
    public int set_construction_parameter(byte Constrution_Year, byte Constrution_Month, byte Constrution_Day, string Assembler_Name)
    {
      int retVal = PInvoke.set_construction_parameter(_handle, Constrution_Year, Constrution_Month, Constrution_Day, Assembler_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Each of the three builders is bounded by its own capacity.
    /// </summary>
    public int get_calibration_parameter(out byte Calibration_Year, out byte Calibration_Month, out byte Calibration_Day, StringBuilder Calibration_Firmware, StringBuilder Calibration_SW_Version, StringBuilder Assembler_Name)
    {
      int retVal = PInvoke.get_calibration_parameter(_handle, out Calibration_Year, out Calibration_Month, out Calibration_Day, Calibration_Firmware, Calibration_SW_Version, Assembler_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// All three strings are marshalled as input-only ANSI copies.
    /// </summary>
    public int set_calibration_parameter(byte Calibration_Year, byte Calibration_Month, byte Calibration_Day, string Calibration_Firmware, string Calibration_SW_Version, string Assembler_Name)
    {
      int retVal = PInvoke.set_calibration_parameter(_handle, Calibration_Year, Calibration_Month, Calibration_Day, Calibration_Firmware, Calibration_SW_Version, Assembler_Name);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the short values in the slit position arrays.
    /// </summary>
    public int get_slit_position_range(out ushort Min_Position, out ushort Max_Position)
    {
      int retVal = PInvoke.get_slit_position_range(_handle, out Min_Position, out Max_Position);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes Slit_Positions.
    /// </summary>
    public int get_slit_positions(short[] Slit_Positions)
    {
      int retVal = PInvoke.get_slit_positions(_handle, Slit_Positions);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array acts as input for this call.
    /// </summary>
    public int set_slit_positions(short[] Slit_Positions)
    {
      int retVal = PInvoke.set_slit_positions(_handle, Slit_Positions);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same shape as set_slit_positions, but it calls the save entry point.
    /// </summary>
    public int save_slit_positions(short[] Slit_Positions)
    {
      int retVal = PInvoke.save_slit_positions(_handle, Slit_Positions);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes Slit_Positions_ROI.
    /// </summary>
    public int get_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int retVal = PInvoke.get_slit_positions_roi(_handle, Slit_Positions_ROI);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array acts as input for this call.
    /// </summary>
    public int set_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int retVal = PInvoke.set_slit_positions_roi(_handle, Slit_Positions_ROI);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same shape as set_slit_positions_roi, but it calls the save entry point.
    /// </summary>
    public int save_slit_positions_roi(short[] Slit_Positions_ROI)
    {
      int retVal = PInvoke.save_slit_positions_roi(_handle, Slit_Positions_ROI);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for get_motor_dac and set_motor_dac.
    /// </summary>
    public int get_motor_dac_range(out ushort Min_DAC_Value, out ushort Max_DAC_Value)
    {
      int retVal = PInvoke.get_motor_dac_range(_handle, out Min_DAC_Value, out Max_DAC_Value);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int get_motor_dac(out ushort Motor_DAC_Value)
    {
      int retVal = PInvoke.get_motor_dac(_handle, out Motor_DAC_Value);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The value goes out without any range check here.
    /// </summary>
    public int set_motor_dac(ushort Motor_DAC_Value)
    {
      int retVal = PInvoke.set_motor_dac(_handle, Motor_DAC_Value);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both DAC values come back from one call.
    /// </summary>
    public int get_motor_dac_5_20hz(out ushort DAC_Value_5Hz, out ushort DAC_Value_20Hz)
    {
      int retVal = PInvoke.get_motor_dac_5_20hz(_handle, out DAC_Value_5Hz, out DAC_Value_20Hz);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both DAC values are sent in one call.
    /// </summary>
    public int set_motor_dac_5_20hz(ushort DAC_Value_5Hz, ushort DAC_Value_20Hz)
    {
      int retVal = PInvoke.set_motor_dac_5_20hz(_handle, DAC_Value_5Hz, DAC_Value_20Hz);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Days comes back as a ushort, and hours and minutes as bytes.
    /// </summary>
    public int get_construction_operating_hours_counter(out ushort Days, out byte Hours, out byte Minutes)
    {
      int retVal = PInvoke.get_construction_operating_hours_counter(_handle, out Days, out Hours, out Minutes);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same layout as the construction counter.
    /// </summary>
    public int get_calibration_operating_hours_counter(out ushort Days, out byte Hours, out byte Minutes)
    {
      int retVal = PInvoke.get_calibration_operating_hours_counter(_handle, out Days, out Hours, out Minutes);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Handle-only call.
    /// </summary>
    public int reset_calibration_operating_hours_counter()
    {
      int retVal = PInvoke.reset_calibration_operating_hours_counter(_handle);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Handle-only call.
    /// </summary>
    public int reset_construction_operating_hours_counter()
    {
      int retVal = PInvoke.reset_construction_operating_hours_counter(_handle);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The factor comes back as a double.
    /// </summary>
    public int get_power_factor(out double Power_Factor)
    {
      int retVal = PInvoke.get_power_factor(_handle, out Power_Factor);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The value goes out without any range check here.
    /// </summary>
    public int set_power_factor(double Power_Factor)
    {
      int retVal = PInvoke.set_power_factor(_handle, Power_Factor);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The raw ushort is returned without any bit decoding.
    /// </summary>
    public int get_device_status(out ushort Device_Status)
    {
      int retVal = PInvoke.get_device_status(_handle, out Device_Status);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the sample count calls that follow.
    /// </summary>
    public int get_slit_samples_count_range(out ushort Min_Sample_Count, out ushort Max_Sample_Count)
    {
      int retVal = PInvoke.get_slit_samples_count_range(_handle, out Min_Sample_Count, out Max_Sample_Count);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes the short buffer.
    /// </summary>
    public int get_slit_samples_counts(short[] Sample_Count_Buffer)
    {
      int retVal = PInvoke.get_slit_samples_counts(_handle, Sample_Count_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The buffer acts as input for this call.
    /// </summary>
    public int set_slit_samples_counts(short[] Sample_Count_Buffer)
    {
      int retVal = PInvoke.set_slit_samples_counts(_handle, Sample_Count_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Float limits, while the frequency buffers below hold doubles.
    /// </summary>
    public int get_slit_samples_frequency_range(out float Min_Samples_Frequency, out float Max_Samples_Frequency)
    {
      int retVal = PInvoke.get_slit_samples_frequency_range(_handle, out Min_Samples_Frequency, out Max_Samples_Frequency);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes the double buffer.
    /// </summary>
    public int get_slit_samples_frequencies(double[] Samples_Frequencies_Buffer)
    {
      int retVal = PInvoke.get_slit_samples_frequencies(_handle, Samples_Frequencies_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array acts as input for this call.
    /// </summary>
    public int set_slit_samples_frequencies(double[] Samples_Frequencies)
    {
      int retVal = PInvoke.set_slit_samples_frequencies(_handle, Samples_Frequencies);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the offsets handled by get_offsets and set_offsets.
    /// </summary>
    public int get_offset_range(out ushort Min_Offset, out ushort Max_Offset)
    {
      int retVal = PInvoke.get_offset_range(_handle, out Min_Offset, out Max_Offset);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array receives the slit offsets, and Offset_Power comes back through its own out
    /// parameter.
    /// </summary>
    public int get_offsets(short[] Offset_Slits, out ushort Offset_Power)
    {
      int retVal = PInvoke.get_offsets(_handle, Offset_Slits, out Offset_Power);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Sends the array and the power offset together.
    /// </summary>
    public int set_offsets(short[] Offset_Slits, ushort Offset_Power)
    {
      int retVal = PInvoke.set_offsets(_handle, Offset_Slits, Offset_Power);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Byte limits, so both lie in 0 through 255.
    /// </summary>
    public int get_gain_range(out byte Min_Gain, out byte Max_Gain)
    {
      int retVal = PInvoke.get_gain_range(_handle, out Min_Gain, out Max_Gain);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The gain array is caller-sized, and Gain_Power is a separate out byte.
    /// </summary>
    public int get_gains(byte[] Gain_Buffer, out byte Gain_Power)
    {
      int retVal = PInvoke.get_gains(_handle, Gain_Buffer, out Gain_Power);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array and the power gain are sent together.
    /// </summary>
    public int set_gains(byte[] Gain_Buffer, byte Gain_Power)
    {
      int retVal = PInvoke.set_gains(_handle, Gain_Buffer, Gain_Power);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The driver's ushort is turned into a bool: Convert.ToBoolean is true for any non-zero value,
    /// so 1 or 2 both read as true and only 0 reads as false.
    /// </summary>
    public int get_auto_gain(out bool Auto_Gain)
    {
      ushort Auto_Gain_2;
      int retVal = PInvoke.get_auto_gain(_handle, out Auto_Gain_2);
      // The conversion runs before the status check, so the caller's variable is already written
      // if TestForError then throws.
      Auto_Gain = Convert.ToBoolean(Auto_Gain_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Convert.ToUInt16 sends 1 for true and 0 for false, so the driver gets only those two values
    /// from this method.
    /// </summary>
    public int set_auto_gain(bool Auto_Gain)
    {
      int retVal = PInvoke.set_auto_gain(_handle, Convert.ToUInt16(Auto_Gain));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The limits come back as doubles.
    /// </summary>
    public int get_bandwidth_range(out double Min_Bandwidth, out double Max_Bandwidth)
    {
      int retVal = PInvoke.get_bandwidth_range(_handle, out Min_Bandwidth, out Max_Bandwidth);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes Bandwidth_Buffer.
    /// </summary>
    public int get_bandwidths(double[] Bandwidth_Buffer)
    {
      int retVal = PInvoke.get_bandwidths(_handle, Bandwidth_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The array acts as input for this call.
    /// </summary>
    public int set_bandwidths(double[] Bandwidth_Buffer)
    {
      int retVal = PInvoke.set_bandwidths(_handle, Bandwidth_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Limits for the double drum speed.
    /// </summary>
    public int get_drum_speed_range(out double Min_Speed, out double Max_Speed)
    {
      int retVal = PInvoke.get_drum_speed_range(_handle, out Min_Speed, out Max_Speed);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int get_drum_speed(out double Drum_Speed)
    {
      int retVal = PInvoke.get_drum_speed(_handle, out Drum_Speed);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The speed goes out without any range check here.
    /// </summary>
    public int set_drum_speed(double Drum_Speed)
    {
      int retVal = PInvoke.set_drum_speed(_handle, Drum_Speed);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Unlike set_drum_speed, this also returns Sample_Count and Sample_Resolution from the same
    /// call.
    /// </summary>
    public int set_drum_speed_ex(double Drum_Speed, out ushort Sample_Count, out double Sample_Resolution)
    {
      int retVal = PInvoke.set_drum_speed_ex(_handle, Drum_Speed, out Sample_Count, out Sample_Resolution);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Takes a float offset while the speed itself is a double.
    /// </summary>
    public int add_drum_speed_offset(float Drum_Speed_Offset)
    {
      int retVal = PInvoke.add_drum_speed_offset(_handle, Drum_Speed_Offset);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Handle-only call.
    /// </summary>
    public int clear_drum_speed_offset()
    {
      int retVal = PInvoke.clear_drum_speed_offset(_handle);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same ushort-to-bool conversion as get_auto_gain: any non-zero value becomes true.
    /// </summary>
    public int get_speed_correction(out bool Auto_Correction)
    {
      ushort Auto_Correction_2;
      int retVal = PInvoke.get_speed_correction(_handle, out Auto_Correction_2);
      Auto_Correction = Convert.ToBoolean(Auto_Correction_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Sent as 1 or 0.
    /// </summary>
    public int set_speed_correction(bool Auto_Correction)
    {
      int retVal = PInvoke.set_speed_correction(_handle, Convert.ToUInt16(Auto_Correction));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Read-only double; this class declares no setter for it.
    /// </summary>
    public int get_averaged_drum_speed(out double Averaged_Drum_Speed)
    {
      int retVal = PInvoke.get_averaged_drum_speed(_handle, out Averaged_Drum_Speed);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Double limits for the user power factor.
    /// </summary>
    public int get_user_power_factor_range(out double Min_Power_Factor, out double Max_Power_Factor)
    {
      int retVal = PInvoke.get_user_power_factor_range(_handle, out Min_Power_Factor, out Max_Power_Factor);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Kept separate from get_power_factor, with its own entry point.
    /// </summary>
    public int get_user_power_factor(out double Power_Factor)
    {
      int retVal = PInvoke.get_user_power_factor(_handle, out Power_Factor);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The value goes out without any range check here.
    /// </summary>
    public int set_user_power_factor(double Power_Factor)
    {
      int retVal = PInvoke.set_user_power_factor(_handle, Power_Factor);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The current wavelength is a double, while its limits are ushort.
    /// </summary>
    public int get_wavelength(out double Wavelength)
    {
      int retVal = PInvoke.get_wavelength(_handle, out Wavelength);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int set_wavelength(double Wavelength)
    {
      int retVal = PInvoke.set_wavelength(_handle, Wavelength);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same ushort-to-bool conversion: any non-zero value reads as true.
    /// </summary>
    public int get_use_roi(out bool Use_ROI)
    {
      ushort Use_ROI_2;
      int retVal = PInvoke.get_use_roi(_handle, out Use_ROI_2);
      Use_ROI = Convert.ToBoolean(Use_ROI_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Sent as 1 or 0.
    /// </summary>
    public int set_use_roi(bool Use_ROI)
    {
      int retVal = PInvoke.set_use_roi(_handle, Convert.ToUInt16(Use_ROI));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both values come back as bytes.
    /// </summary>
    public int get_averaging(out byte Number_of_Scans_Averaged, out byte Average_Mode)
    {
      int retVal = PInvoke.get_averaging(_handle, out Number_of_Scans_Averaged, out Average_Mode);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both bytes go out unchanged.
    /// </summary>
    public int set_averaging(byte Number_of_Scans_Averaged, byte Average_Mode)
    {
      int retVal = PInvoke.set_averaging(_handle, Number_of_Scans_Averaged, Average_Mode);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The slit index is a byte passed by value, and the method comes back as a raw byte.
    /// </summary>
    public int get_scanning_method(byte Slit_Index, out byte Scanning_Method)
    {
      int retVal = PInvoke.get_scanning_method(_handle, Slit_Index, out Scanning_Method);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int set_scanning_method(byte Slit_Index, byte Scanning_Method)
    {
      int retVal = PInvoke.set_scanning_method(_handle, Slit_Index, Scanning_Method);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The level comes back as a float.
    /// </summary>
    public int get_clip_level(out float Clip_Level)
    {
      int retVal = PInvoke.get_clip_level(_handle, out Clip_Level);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    public int set_clip_level(float Clip_Level)
    {
      int retVal = PInvoke.set_clip_level(_handle, Clip_Level);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same ushort-to-bool conversion: any non-zero value reads as true.
    /// </summary>
    public int get_max_hold(out bool Max_Hold)
    {
      ushort Max_Hold_2;
      int retVal = PInvoke.get_max_hold(_handle, out Max_Hold_2);
      Max_Hold = Convert.ToBoolean(Max_Hold_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Sent as 1 or 0.
    /// </summary>
    public int set_max_hold(bool Max_Hold)
    {
      int retVal = PInvoke.set_max_hold(_handle, Convert.ToUInt16(Max_Hold));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Mode stays a raw byte here, unlike the bool mode of get_calculation_area.
    /// </summary>
    public int get_base_line(byte Slit_Index, out byte Mode, out float Base_Line)
    {
      int retVal = PInvoke.get_base_line(_handle, Slit_Index, out Mode, out Base_Line);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The index, mode and level go out unchanged.
    /// </summary>
    public int set_base_line(byte Slit_Index, byte Mode, float Base_Line)
    {
      int retVal = PInvoke.set_base_line(_handle, Slit_Index, Mode, Base_Line);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Per-slit flag; a ushort of 0 becomes false and any other value becomes true.
    /// </summary>
    public int get_beam_width_correction(byte Slit_Index, out bool Beam_Width_Correction)
    {
      ushort Beam_Width_Correction_2;
      int retVal = PInvoke.get_beam_width_correction(_handle, Slit_Index, out Beam_Width_Correction_2);
      Beam_Width_Correction = Convert.ToBoolean(Beam_Width_Correction_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The slit index goes through unchanged, and the bool is sent as 1 or 0.
    /// </summary>
    public int set_beam_width_correction(byte Slit_Index, bool Beam_Width_Correction)
    {
      int retVal = PInvoke.set_beam_width_correction(_handle, Slit_Index, Convert.ToUInt16(Beam_Width_Correction));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Mode is converted from ushort to bool, while the clip level and both borders pass through as
    /// floats.
    /// </summary>
    public int get_calculation_area(byte Slit_Index, out bool Mode, out float Automatic_Mode_Clip_Level, out float Left_Border, out float Right_Border)
    {
      ushort Mode_2;
      int retVal = PInvoke.get_calculation_area(_handle, Slit_Index, out Mode_2, out Automatic_Mode_Clip_Level, out Left_Border, out Right_Border);
      Mode = Convert.ToBoolean(Mode_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Mode goes out as 1 or 0, and the three floats go out unchanged.
    /// </summary>
    public int set_calculation_area(byte Slit_Index, bool Mode, float Automatic_Mode_Clip_Level, float Left_Border, float Right_Border)
    {
      int retVal = PInvoke.set_calculation_area(_handle, Slit_Index, Convert.ToUInt16(Mode), Automatic_Mode_Clip_Level, Left_Border, Right_Border);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same ushort-to-bool conversion: any non-zero value reads as true.
    /// </summary>
    public int get_position_correction(out bool Position_Correction)
    {
      ushort Position_Correction_2;
      int retVal = PInvoke.get_position_correction(_handle, out Position_Correction_2);
      Position_Correction = Convert.ToBoolean(Position_Correction_2);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Sent as 1 or 0.
    /// </summary>
    public int set_position_correction(bool Position_Correction)
    {
      int retVal = PInvoke.set_position_correction(_handle, Convert.ToUInt16(Position_Correction));
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Preset comes back as a raw byte and the position as a double.
    /// </summary>
    public int get_reference_position(byte Slit_Index, out byte Preset, out double Reference_Position)
    {
      int retVal = PInvoke.get_reference_position(_handle, Slit_Index, out Preset, out Reference_Position);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The index, preset and position go out unchanged.
    /// </summary>
    public int set_reference_position(byte Slit_Index, byte Preset, double Reference_Position)
    {
      int retVal = PInvoke.set_reference_position(_handle, Slit_Index, Preset, Reference_Position);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller sizes all three arrays; Power and the saturation value are scalar outputs.
    /// </summary>
    public int get_slit_scan_data(bp2_slit_data[] Slit_Data, bp2_calculations[] Calculation_Results, out double Power, out float Power_Window_Saturation, double[] Power_Intensities)
    {
      int retVal = PInvoke.get_slit_scan_data(_handle, Slit_Data, Calculation_Results, out Power, out Power_Window_Saturation, Power_Intensities);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Slit_Indices is input only, and the other four arrays receive output from the driver.
    /// </summary>
    public int get_knife_edge_reconstruction(bp2_slit_data[] Slit_Data, bp2_calculations[] Calculation_Results, ushort[] Slit_Indices, bp2_slit_data[] Slit_Data_Knife_Edge, bp2_calculations[] Calculation_Results_Knife_Edge)
    {
      int retVal = PInvoke.get_knife_edge_reconstruction(_handle, Slit_Data, Calculation_Results, Slit_Indices, Slit_Data_Knife_Edge, Calculation_Results_Knife_Edge);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The caller allocates and sizes the short buffer.
    /// </summary>
    public int get_drum_elapsed_times(short[] Elapsed_Time_Buffer)
    {
      int retVal = PInvoke.get_drum_elapsed_times(_handle, Elapsed_Time_Buffer);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Same power outputs as get_slit_scan_data, without the struct arrays.
    /// </summary>
    public int request_scan_data(out double Power, out float Power_Window_Saturation, double[] Power_Intensities)
    {
      int retVal = PInvoke.request_scan_data(_handle, out Power, out Power_Window_Saturation, Power_Intensities);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Returns a sample count and a dark level for the given slit.
    /// </summary>
    public int get_scan_data_information(byte Slit_Index, out ushort Sample_Count, out float Dark_Level)
    {
      int retVal = PInvoke.get_scan_data_information(_handle, Slit_Index, out Sample_Count, out Dark_Level);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Both double arrays are caller-sized; this wrapper does not use the Sample_Count from
    /// get_scan_data_information to size them.
    /// </summary>
    public int get_sample_intensities(byte Slit_Index, double[] Sample_Intensities, double[] Sample_Positions)
    {
      int retVal = PInvoke.get_sample_intensities(_handle, Slit_Index, Sample_Intensities, Sample_Positions);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// The index comes back as a ushort, and the position and intensity as floats.
    /// </summary>
    public int get_slit_peak(byte Slit_Index, out ushort Peak_Index, out float Peak_Position, out float Peak_Intensity)
    {
      int retVal = PInvoke.get_slit_peak(_handle, Slit_Index, out Peak_Index, out Peak_Position, out Peak_Intensity);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Returns an index and a position for the chosen slit.
    /// </summary>
    public int get_slit_centroid(byte Slit_Index, out ushort Centroid_Index, out float Centroid_Position)
    {
      int retVal = PInvoke.get_slit_centroid(_handle, Slit_Index, out Centroid_Index, out Centroid_Position);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Two float widths come back from one call.
    /// </summary>
    public int get_slit_beam_width(byte Slit_Index, out float Beam_Width_Clip, out float Sigma_Width)
    {
      int retVal = PInvoke.get_slit_beam_width(_handle, Slit_Index, out Beam_Width_Clip, out Sigma_Width);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Three float results plus a caller-sized double array of fitted intensities.
    /// </summary>
    public int get_slit_gaussian_fit(byte Slit_Index, out float Gaussian_Fit_Amplitude, out float Gaussian_Fit_Diameter, out float Gaussian_Fit_Percentage, double[] Gaussian_Fit_Intensities)
    {
      int retVal = PInvoke.get_slit_gaussian_fit(_handle, Slit_Index, out Gaussian_Fit_Amplitude, out Gaussian_Fit_Diameter, out Gaussian_Fit_Percentage, Gaussian_Fit_Intensities);
      PInvoke.TestForError(_handle, retVal);
      return retVal;
    }

    /// <summary>
    /// Closes the session now and takes the object off the finalization queue, so the close happens
    /// here and not again on the finalizer thread.
    /// </summary>
    public void Dispose()
    {
      // Runs the shared cleanup before finalization is suppressed, so a throw inside it would
      // still leave the finalizer registered.
      Dispose(true);
      // Without this call, the finalizer would run later, find _disposed true and do nothing;
      // suppressing it spares that pass.
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The disposing flag is not consulted, so the explicit and finalizer paths make the same close
    /// call. Because of the _disposed guard, a second Dispose only sets the flag again.
    /// </summary>
    private void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!_disposed)
      {
        // The close status is discarded rather than passed to TestForError, so neither Dispose nor
        // the finalizer throws on a driver error code.
        PInvoke.close(_handle);
        // Replacing the handle drops this HandleRef's reference to the wrapper, and later Handle
        // reads return IntPtr.Zero; any instrument call after this passes a zero handle to the
        // driver.
        _handle = new HandleRef(null, IntPtr.Zero);
      }
      // Set on every path; the flag only ever moves from false to true here.
      _disposed = true;
    }
  }
}
