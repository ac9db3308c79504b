/*
 * Declares managed entry points into one native camera SDK library through platform invoke, plus
 * one helper that turns the library's last-error pointer into a managed string. Cameras are
 * addressed through an opaque void* handle. tl_camera_open_camera writes the handle through a ref
 * parameter, and nearly every other import takes it back as its first argument, so callers need an
 * unsafe context. Readings come back through out or ref parameters, text through caller-sized
 * StringBuilder buffers, and frames either by polling tl_camera_get_pending_frame_or_null or
 * through a registered callback delegate. The class holds no state of its own, and nothing here
 * enforces an order of calls.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;

namespace Thorlabs.TELDEVIA.FenmeNex
{
    /// <summary>
    /// Static holder whose only member besides the imports and helper is the library name, so it
    /// cannot track which handles are open. Callers own each handle's lifetime and must pass back
    /// the same void* that tl_camera_open_camera wrote.
    /// </summary>
    public static class FenmeNexDLLImports
    {
        /// <summary>
        /// Every DllImport below names this constant, so changing it retargets all of them at once.
        /// The runtime loads the library lazily on the first call to any import, so a missing or
        /// unloadable file shows up as an exception at that call, not when the class is first
        /// touched.
        /// </summary>
        public const string DLLName = @"thorlabs_teldevia_camera_sdk.dll";

        #region FenmeNex

        /// <summary>
        /// Every import repeats these attributes. Cdecl must match how the native exports were
        /// built, since under it the caller removes the arguments from the stack. SetLastError
        /// makes the runtime save the thread's OS error code for Marshal.GetLastWin32Error, which
        /// is separate from the library's own message read by get_last_error_as_string.
        /// BestFitMapping off stops the marshaller from swapping non-ANSI characters for
        /// look-alikes. SuppressUnmanagedCodeSecurity skips the per-call security stack walk.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl , SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_arm(void* camera_handle, Int32 number_of_frames_in_buffer);

        /// <summary>
        /// The handle is passed by value, so this call cannot clear the caller's copy; the managed
        /// variable keeps the same address afterwards.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_close_camera(void* camera_handle);

        /// <summary>
        /// Takes no arguments, unlike the per-camera imports, so it acts on the library as a whole
        /// rather than on one handle.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int tl_camera_close_sdk();

        /// <summary>
        /// The gain index goes in by value and is not changed; the converted decibel figure is
        /// written through gain_dB as a double.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_convert_gain_to_decibels(void* tl_camera_handle, Int32 gain_index, out double gain_dB);

        /// <summary>
        /// Same shape as tl_camera_arm but without a frame count; only the handle crosses.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_disarm(void* camera_handle);

        /// <summary>
        /// Needs no handle. The marshaller allocates a native buffer sized from the StringBuilder's
        /// Capacity and copies the ANSI text back after the call, so str_length must not exceed
        /// that Capacity, because the native side only knows the size it is told. How several
        /// serial numbers are laid out in the text is decided on the native side.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 tl_camera_discover_available_cameras([MarshalAs(UnmanagedType.LPStr)]StringBuilder camera_serial_numbers, Int32 str_length);    

        /// <summary>
        /// out means any value the caller stored in hbin beforehand is ignored and overwritten.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_binx(void* tl_camera_handle, out Int32 hbin);

        /// <summary>
        /// Both bounds are written in one call. tl_camera_set_binx takes a plain Int32 and does no
        /// managed check against them, so compare against these bounds before setting.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_binx_range(void* tl_camera_handle, out Int32 hbin_min, out Int32 hbin_max);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_biny(void* tl_camera_handle, out Int32 vbin);

        /// <summary>
        /// Counterpart of the binx range query; the bounds are for tl_camera_set_biny, which is
        /// equally unchecked on the managed side.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_biny_range(void* tl_camera_handle, out Int32 vbin_min, out Int32 vbin_max);

        /// <summary>
        /// If this reports 12, pixel values fit in 0 to 4095 (2^12 - 1), and since frame pointers
        /// here are UInt16*, the top four bits of each 16-bit element are unused.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_bit_depth(void* tl_camera_handle, out Int32 pixel_bit_depth);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_black_level(void* tl_camera_handle, out Int32 blackLevel);

        /// <summary>
        /// min and max arrive together; tl_camera_set_black_level passes its Int32 straight through
        /// with no managed clamp to this range.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_black_level_range(void* tl_camera_handle, out Int32 min,
            out Int32 max);
       
        /// <summary>
        /// Has the same signature as tl_camera_get_measured_frame_rate; both write a
        /// frames-per-second double.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_calculated_frame_rate(void* tl_camera_handle, out double frames_per_second);

        /// <summary>
        /// Has no length parameter and no LPStr attribute. With no CharSet the default Ansi
        /// marshalling still applies, so the native buffer is sized from the builder's Capacity
        /// alone; allocate it large enough before calling.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_camera_color_correction_matrix_output_color_space(void* tl_camera_handle, StringBuilder outputColorSpace);

        /// <summary>
        /// The enum is filled in directly as its underlying integer, so a native value with no
        /// named member still lands in the enum unchanged rather than failing.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_camera_sensor_type(void* tl_camera_handle, out CameraSensorType cameraSensorType);

        /// <summary>
        /// polarPhase comes back as a plain int; this class maps it to no enum.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_polar_phase(void* tl_camera_handle, out int polarPhase);

        /// <summary>
        /// float[] is blittable, so the marshaller pins the managed array and passes a pointer to
        /// its first element, and the native side writes straight into it. No length goes across,
        /// so the array must already be as long as the native side fills.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_color_correction_matrix(void* tl_camera_handle, float[] matrix);

        /// <summary>
        /// cfaPhase is a plain int, like the polar phase query.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_color_filter_array_phase(void* tl_camera_handle, out int cfaPhase);

        /// <summary>
        /// Like the other enum out parameters, the value is written as the enum's underlying
        /// integer.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_communication_interface(void* tl_camera_handle, out CommunicationInterface communication_interface);

        /// <summary>
        /// data_rate_enum is a raw Int32 here, while tl_camera_get_is_data_rate_supported takes the
        /// DataRate enum; cast between them when passing a value from one to the other.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_data_rate(void* tl_camera_handle, out Int32 data_rate_enum);

        
        /// <summary>
        /// Same array contract as tl_camera_get_color_correction_matrix: the caller allocates, the
        /// array is pinned for the call and filled in place.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl , SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_default_white_balance_matrix(void* tl_camera_handle, float[] matrix);

        /// <summary>
        /// Returns a raw Int32 status, while tl_camera_get_is_eep_supported answers with bool and
        /// tl_camera_set_is_eep_enabled takes an Int32 flag.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl , SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern  int tl_camera_get_eep_status(void* tl_camera_handle, out Int32 eep_status);

        /// <summary>
        /// Int64 lets the value exceed Int32's 2,147,483,647; with the microsecond unit in the
        /// parameter name, that limit would be about 2147 seconds, roughly 35.8 minutes.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_exposure_time(void* tl_camera_handle, out Int64 exposure_us);

        /// <summary>
        /// Both bounds are Int64 to match tl_camera_set_exposure_time, which passes its Int64
        /// through without a managed check.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_exposure_time_range(void* tl_camera_handle, out Int64 exposure_min_us, out Int64 exposure_max_us);

        /// <summary>
        /// length should match the builder's Capacity, since it is the only buffer size the native
        /// side sees.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_firmware_version(void* tl_camera_handle,  [MarshalAs(UnmanagedType.LPStr)]StringBuilder firmware_version, int length);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_frame_rate_control_value(void* tl_camera_handle, out double frame_rate_fps);

        /// <summary>
        /// Bounds for the double passed to tl_camera_set_frame_rate_control_value, which is not
        /// range-checked in managed code.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_frame_rate_control_value_range(void* tl_camera_handle, out double frame_rate_fps_min, out double frame_rate_fps_max);

        /// <summary>
        /// Written as a signed Int32, so the largest value it can hold is 2,147,483,647.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_frame_time(void* tl_camera_handle, out Int32 frame_time_us);

        /// <summary>
        /// UInt32 bounds match the UInt32 taken by
        /// tl_camera_set_frames_per_trigger_zero_for_unlimited.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_frames_per_trigger_range(void* tl_camera_handle, out UInt32 nframes_min, out UInt32 nframes_max);

        /// <summary>
        /// ref rather than out: the caller's current value is passed in and the native side writes
        /// back through the same address, so the variable must be assigned before the call. The
        /// name gives 0 as the unlimited case.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_frames_per_trigger_zero_for_unlimited(void* tl_camera_handle, ref UInt32 number_of_frames);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_gain(void* tl_camera_handle, out Int32 gain);

        /// <summary>
        /// Bounds for the Int32 gain index used by tl_camera_set_gain and
        /// tl_camera_convert_gain_to_decibels.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_gain_range(void* tl_camera_handle, out Int32 gain_min, out Int32 gain_max);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_hot_pixel_correction_threshold(void* tl_camera_handle, out Int32 hot_pixel_correction_threshold);

        /// <summary>
        /// Bounds for the threshold passed to tl_camera_set_hot_pixel_correction_threshold, which
        /// does no managed check.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_hot_pixel_correction_threshold_range(void* tl_camera_handle, out Int32 hot_pixel_correction_threshold_min, out Int32 hot_pixel_correction_threshold_max);

        /// <summary>
        /// Image height is a separate query from tl_camera_get_sensor_height; the two calls can
        /// return different numbers.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_image_height(void* tl_camera_handle, out Int32 height_pixels);

        /// <summary>
        /// Reads back the Int32 millisecond value that tl_camera_set_image_poll_timeout takes.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_image_poll_timeout(void* camera_handle, out Int32 timeout_ms);

        /// <summary>
        /// Image width is queried separately from tl_camera_get_sensor_width, matching the height
        /// pair above.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_image_width(void* tl_camera_handle, out Int32 width_pixels);

        /// <summary>
        /// Default bool marshalling in platform invoke is the 4-byte Win32 BOOL, so the native side
        /// writes a 32-bit integer and any nonzero value reads as true. Every bool out parameter
        /// below follows the same rule.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_cooling_supported(void* tl_camera_handle, out bool isCoolingSupported);

        /// <summary>
        /// dataRate goes in by value as the DataRate enum's underlying integer, and the answer
        /// comes back through the bool.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_data_rate_supported(void* tl_camera_handle, DataRate dataRate, out bool isDataRateSupported);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_eep_supported(void* tl_camera_handle, out bool isEEPSupported);

        /// <summary>
        /// Unlike the is-supported queries, this writes an Int32 flag rather than a bool, so test
        /// it against zero instead of expecting exactly 1.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_frame_rate_control_enabled(void* tl_camera_handle, out Int32 is_frame_rate_control_enabled);

        /// <summary>
        /// Declared ref, so the variable must be assigned before the call; the native side writes
        /// an Int32 flag back through it, matching the Int32 taken by
        /// tl_camera_set_is_hot_pixel_correction_enabled.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_hot_pixel_correction_enabled(void* tl_camera_handle, ref Int32 is_hot_pixel_correction_enabled);

        /// <summary>
        /// Also ref, so initialise status_led first; the flag pairs with the Int32 taken by
        /// tl_camera_set_is_led_on.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_led_on(void* tl_camera_handle, ref Int32 status_led);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_led_supported(void* tl_camera_handle, out bool isLEDSupported);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_nir_boost_supported(void* tl_camera_handle, out bool isNIRBoostSupported);

        /// <summary>
        /// Argument order differs from tl_camera_get_is_data_rate_supported: here the bool out
        /// comes before the Taps value, so calls must follow this order.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_is_taps_supported(void* tl_camera_handle, out bool isTapSupported, Taps tap);

        /// <summary>
        /// Returns IntPtr, not string: with a string return type the marshaller would free the
        /// returned memory with CoTaskMemFree, while an IntPtr leaves that memory alone and only
        /// get_last_error_as_string reads it.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern System.IntPtr tl_camera_get_last_error();

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_measured_frame_rate(void* tl_camera_handle, out double frames_per_second);

        /// <summary>
        /// The length-range query that follows can be used to choose a Capacity, which is then
        /// passed as str_length.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_model(void* tl_camera_handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder model, int str_length);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_model_string_length_range(void* tl_camera_handle, out Int32 model_min, out Int32 model_max);

        /// <summary>
        /// Same buffer rule as the model query: str_length must not exceed the builder's Capacity.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_name(void* tl_camera_handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder name, int str_length);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_name_string_length_range(void* tl_camera_handle, out Int32 name_min, out Int32 name_max);

        /// <summary>
        /// The mode is written as OperationMode's underlying integer; tl_camera_set_operation_mode
        /// takes the same enum by value.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_operation_mode(void* tl_camera_handle, out OperationMode operationMode);

        /// <summary>
        /// Every pointer here refers to memory the native library owns. Copy the pixels before
        /// calling into this camera again. The name says a frame can come back as null, so check
        /// image_buffer before reading through it.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_pending_frame_or_null(
            void* camera_handle,
            out UInt16* image_buffer,
            out Int32 frame_count,
            out byte* metadata,
            out Int32 metadata_size_in_bytes);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_pixel_height(void* tl_camera_handle, out double pixel_height_um);

        /// <summary>
        /// All four coordinates are ref, so they must be assigned before the call; the native side
        /// writes the current corners back into them. The order is upper-left x, y then lower-right
        /// x, y, the same order tl_camera_set_roi takes.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_roi(void* tl_camera_handle,ref Int32 upper_left_x, ref Int32 upper_left_y, ref Int32 lower_right_x, ref Int32 lower_right_y);

        /// <summary>
        /// Eight outs in a fixed order: the four corner minimums first, then the four maximums,
        /// each group in upper-left x, upper-left y, lower-right x, lower-right y order. Swapped
        /// positions still compile but mix up the bounds.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_roi_range(void* tl_camera_handle, out Int32 upper_left_x_pixels_min, out Int32 upper_left_y_pixels_min, out Int32 lower_right_x_pixels_min, out Int32 lower_right_y_pixels_min, out Int32 upper_left_x_pixels_max, out Int32 upper_left_y_pixels_max, out Int32 lower_right_x_pixels_max, out Int32 lower_right_y_pixels_max);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_sensor_height(void* tl_camera_handle, out Int32 sensor_height_pixels);

        /// <summary>
        /// pixel_size is reported as a byte count in an Int32, while the frame pointers in this
        /// class are typed UInt16*, two bytes per element.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_sensor_pixel_size_bytes(void* tl_camera_handle, out Int32 pixel_size);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_sensor_pixel_width(void* tl_camera_handle, out double pixel_width_um);

        /// <summary>
        /// Int32 nanoseconds top out at 2,147,483,647 ns, about 2.15 seconds.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_sensor_readout_time(void* tl_camera_handle, out Int32 sensor_readout_time_ns);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_sensor_width(void* tl_camera_handle, out Int32 sensor_width_pixels);

        /// <summary>
        /// Same buffer rule as the other string getters; pair it with the serial number
        /// length-range query below.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_serial_number(void* tl_camera_handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder serial_number, int str_length);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_serial_number_string_length_range(void* tl_camera_handle, out Int32 serial_number_min, out Int32 serial_number_max);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_trigger_polarity(void* tl_camera_handle, out TriggerPolarity trigger_polarity_enum);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_get_usb_port_type(void* tl_camera_handle, out CameraUSBPortType usb_port_type);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_issue_software_trigger(void* camera_handle);

        /// <summary>
        /// ref void*: the caller passes the address of its handle variable and the native side
        /// writes the new handle into it. The serial number is marshalled as a null-terminated ANSI
        /// copy; with BestFitMapping off, characters with no ANSI equivalent become '?'.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_open_camera([MarshalAs(UnmanagedType.LPStr)] string camera_serial_number, ref void* camera_handle);

        /// <summary>
        /// Takes no handle and returns an Int32, the opening counterpart by name of
        /// tl_camera_close_sdk.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 tl_camera_open_sdk();

        /// <summary>
        /// Sends data as an ANSI copy and receives text into response, whose Capacity must cover
        /// response_size.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int _internal_command(void* tl_camera_handle, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)]  StringBuilder response, int response_size);

        /// <summary>
        /// Width and height go across by value as two Int32 values, with no managed validation.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int _set_image_size_overrides(void* tl_camera_handle, Int32 width, Int32 height);

        /// <summary>
        /// Passes the Int32 straight through; compare against tl_camera_get_binx_range first if the
        /// value comes from user input.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_binx(void* tl_camera_handle, Int32 binx);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_biny(void* tl_camera_handle, Int32 biny);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_black_level(void* tl_camera_handle, Int32 black_level);
       
        /// <summary>
        /// When an instance is passed to tl_camera_set_camera_connect_callback, the runtime builds
        /// a native thunk but does not keep the delegate alive. If the delegate is garbage
        /// collected while the native side still holds the pointer, the next callback fails, so
        /// keep it referenced in a field while registered. cameraSerialNumber arrives as a managed
        /// copy of the ANSI text.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void tl_camera_connect_callback([MarshalAs(UnmanagedType.LPStr)]string cameraSerialNumber, Int32 usb_bus_speed, void* context);
        /// <summary>
        /// Takes no camera handle, unlike the frame callback registration; the lifetime rule from
        /// the delegate type applies to handler.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_camera_connect_callback(tl_camera_connect_callback handler, void* context);

        /// <summary>
        /// Same lifetime rule as the connect delegate; this one carries no bus speed.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void tl_camera_disconnect_callback([MarshalAs(UnmanagedType.LPStr)]string cameraSerialNumber, void* context);
        /// <summary>
        /// Keep the handler instance referenced for as long as it stays registered.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_camera_disconnect_callback(tl_camera_disconnect_callback handler, void* context);

        /// <summary>
        /// Takes a raw Int32 rather than the DataRate enum, so cast the enum when setting.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_data_rate(void* tl_camera_handle, Int32 data_rate_enum);

        /// <summary>
        /// Int64 microseconds per the parameter name, with no managed clamp to
        /// tl_camera_get_exposure_time_range.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_exposure_time(void* tl_camera_handle, Int64 exposure_time_us);
       
        /// <summary>
        /// The pointers arrive as raw unmanaged addresses that the marshaller does nothing to keep
        /// valid after the handler returns, so copy pixels or metadata out inside the handler if
        /// they are needed later. frame_count is UInt32 here, while the polling import reports it
        /// as Int32.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void tl_camera_frame_available_callback(void* camera_handle,
                                                                UInt16* image_buffer,
                                                                UInt32 frame_count,
                                                                byte* metadata,
                                                                Int32 metadata_size_in_bytes,
                                                                void* context);

        /// <summary>
        /// Registers the handler for one camera handle; as with the other callbacks, the delegate
        /// instance must stay referenced while registered.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_frame_available_callback(void* camera_handle,                       
                                                                       tl_camera_frame_available_callback handler,
                                            void* context);

        /// <summary>
        /// The double passes straight through; check it against
        /// tl_camera_get_frame_rate_control_value_range first.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_frame_rate_control_value(void* tl_camera_handle, double frame_rate_fps);

        /// <summary>
        /// UInt32, so negative counts cannot be expressed; 0 is the value the name reserves for
        /// unlimited.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_frames_per_trigger_zero_for_unlimited(void* tl_camera_handle, UInt32 number_of_frames);

        /// <summary>
        /// The Int32 gain index passes unchecked; its valid span comes from
        /// tl_camera_get_gain_range.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_gain(void* tl_camera_handle, Int32 gain);

        /// <summary>
        /// Unchecked Int32; the bounds come from
        /// tl_camera_get_hot_pixel_correction_threshold_range.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_hot_pixel_correction_threshold(void* tl_camera_handle, Int32 hot_pixel_correction_threshold);

        /// <summary>
        /// Signed Int32 milliseconds per the parameter name; the value passes through as written.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_image_poll_timeout(void* camera_handle, Int32 timeout_ms);

        /// <summary>
        /// The flag is a plain Int32 and passes as written; no bool conversion happens, unlike the
        /// bool out parameters of the query imports.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_is_eep_enabled(void* tl_camera_handle, Int32 is_eep_enabled);

        /// <summary>
        /// Int32 flag, matching the Int32 read back by tl_camera_get_is_frame_rate_control_enabled.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_is_frame_rate_control_enabled(void* tl_camera_handle, Int32 is_frame_rate_control_enabled);

        /// <summary>
        /// Int32 flag, matching the ref Int32 read by
        /// tl_camera_get_is_hot_pixel_correction_enabled.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_is_hot_pixel_correction_enabled(void* tl_camera_handle, Int32 is_hot_pixel_correction_enabled);

        /// <summary>
        /// Int32 flag, matching the ref Int32 read by tl_camera_get_is_led_on.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_is_led_on(void* tl_camera_handle, Int32 status_led);

        /// <summary>
        /// The name is marshalled as a null-terminated ANSI copy; characters with no ANSI
        /// equivalent become '?'. The name length-range query gives bounds to check before calling.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_name(void* tl_camera_handle, [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// The enum goes across by value as its underlying integer, the same type
        /// tl_camera_get_operation_mode writes.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_operation_mode(void* tl_camera_handle, OperationMode operation_mode);

        /// <summary>
        /// Corner order matches tl_camera_get_roi and the ROI range query; no managed check is made
        /// against that range.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_roi(void* tl_camera_handle, Int32 upper_left_x_pixels, Int32 upper_left_y_pixels, Int32 lower_right_x_pixels, Int32 lower_right_y_pixels);

        /// <summary>
        /// The enum goes across by value, the same type tl_camera_get_trigger_polarity writes.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, SetLastError = true, BestFitMapping = false)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int tl_camera_set_trigger_polarity(void* tl_camera_handle, TriggerPolarity trigger_polarity_enum);

        #endregion

        #region Helper methods

        /// <summary>
        /// Copies the library's last-error text into a managed string. Marshal.PtrToStringAnsi
        /// returns null when the pointer is IntPtr.Zero, so callers should expect null as well as
        /// text.
        /// </summary>
        public static string get_last_error_as_string()
        {
           // The copy is made at once, so later library calls cannot change the returned string;
           // this call neither frees nor holds the native memory.
           return Marshal.PtrToStringAnsi(tl_camera_get_last_error());
        }
        #endregion
    }
}
