// Stand-in for the SDK1 camera driver's managed wrapper, written for this project so its code can
// run here. It simulates a CCD camera (parameters, a scene, acquisition on a driver thread); it is
// not the real driver.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using P = thorlabs_teldevia_camera_sdk1_cli.TELDEVIA_PARAM_ID_MANAGED;

namespace thorlabs_teldevia_camera_sdk1_cli
{
    /// <summary>
    /// Numbers as in the project's TELDEVIA_PARAM_ID (FenmeNexConstants.cs); only the simulated
    /// parameters are named. 73, the NIR boost switch, is the first ID after USB_ENABLE_LED.
    /// </summary>
    public enum TELDEVIA_PARAM_ID_MANAGED
    {
        TELDEVIA_PARAM_ID_FW_VER = 3,
        TELDEVIA_PARAM_ID_HW_MODEL = 5,
        TELDEVIA_PARAM_ID_HW_SER_NUM = 6,
        TELDEVIA_PARAM_ID_EXPOSURE_TIME = 11,
        TELDEVIA_PARAM_ID_HSIZE = 13,
        TELDEVIA_PARAM_ID_VSIZE = 14,
        TELDEVIA_PARAM_ID_ROI_AND_BIN = 15,
        TELDEVIA_PARAM_ID_FRAME_COUNT = 16,
        TELDEVIA_PARAM_ID_OP_MODE = 18,
        TELDEVIA_PARAM_ID_GAIN = 21,
        TELDEVIA_PARAM_ID_OPTICAL_BLACK_LEVEL = 22,
        TELDEVIA_PARAM_ID_READOUT_SPEED_INDEX = 24,
        TELDEVIA_PARAM_ID_FRAME_TIME = 26,
        TELDEVIA_PARAM_ID_FRAME_RATE = 27,
        TELDEVIA_PARAM_ID_COOLING_MODE = 28,
        TELDEVIA_PARAM_ID_XORIGIN = 33,
        TELDEVIA_PARAM_ID_YORIGIN = 34,
        TELDEVIA_PARAM_ID_XPIXELS = 35,
        TELDEVIA_PARAM_ID_YPIXELS = 36,
        TELDEVIA_PARAM_ID_XBIN = 37,
        TELDEVIA_PARAM_ID_YBIN = 38,
        TELDEVIA_PARAM_ID_TAPS_INDEX = 41,
        TELDEVIA_PARAM_ID_TAPS_VALUE = 42,
        TELDEVIA_PARAM_ID_RESERVED_1 = 43,
        TELDEVIA_PARAM_ID_RESERVED_2 = 44,
        TELDEVIA_PARAM_ID_RESERVED_3 = 45,
        TELDEVIA_PARAM_ID_GLOBAL_CAMERA_NAME = 47,
        TELDEVIA_PARAM_ID_PIXEL_SIZE = 49,
        TELDEVIA_PARAM_ID_BITS_PER_PIXEL = 50,
        TELDEVIA_PARAM_ID_BYTES_PER_PIXEL = 51,
        TELDEVIA_PARAM_ID_READOUT_TIME = 52,
        TELDEVIA_PARAM_ID_HW_TRIGGER_ACTIVE = 53,
        TELDEVIA_PARAM_ID_HW_TRIG_POLARITY = 55,
        TELDEVIA_PARAM_ID_TAP_BALANCE_ENABLE = 56,
        TELDEVIA_PARAM_ID_DROPPED_FRAMES = 57,
        TELDEVIA_PARAM_ID_EXPOSURE_TIME_US = 58,
        TELDEVIA_PARAM_ID_RESERVED_5 = 59,
        TELDEVIA_PARAM_ID_RESERVED_6 = 60,
        TELDEVIA_PARAM_ID_UPDATE_PARAMETERS = 62,
        TELDEVIA_PARAM_ID_FEATURE_LIST = 63,
        TELDEVIA_PARAM_ID_FEATURE_VALID = 64,
        TELDEVIA_PARAM_ID_NUM_IMAGE_BUFFERS = 65,
        TELDEVIA_PARAM_ID_COLOR_FILTER_ARRAY_PHASE = 67,
        TELDEVIA_PARAM_ID_USB_ENABLE_LED = 72,
        TELDEVIA_PARAM_ID_NIR_BOOST = 73
    }

    /// <summary>
    /// One simulated camera. Every member is safe to call from any thread; callbacks are never
    /// called while the camera's lock is held.
    /// </summary>
    public class TeldeviaCameraDotNet
    {
        private class Param
        {
            public double Value;
            public string Text;
            public uint Min, Max;
            public bool ReadOnly;
        }

        /// <summary>
        /// Colour camera filter response at (x%2, y%2), Bayer phase code 1 (red at the sensor's top
        /// left): R, G / G, B.
        /// </summary>
        private static readonly double[] filterResponse = { 1.0, 0.7, 0.7, 0.4 };

        private readonly object sync = new object();
        private readonly Dictionary<int, Param> parameters = new Dictionary<int, Param>();
        private readonly Queue<TeldeviaImageDotNet> pending = new Queue<TeldeviaImageDotNet>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly int context;
        private readonly bool isColor;
        private bool isConnected = true, isOpen, isAcquiring, isTriggered;
        private int run;
        private long framesToMake; // -1: until stopped
        private uint frameNumber, droppedFrames;
        private long framesDelivered, bytesDelivered;
        private double firstFrame_ms, previousFrame_ms, lastFrame_ms;
        private int lastFrameBytes;
        private byte[] tapBalanceData;
        private ManagedNotificationCallBackDelegate notificationCallBack;
        private ManagedCameraControlCallBackDelegate controlCallBack;
        private ManagedTextCallBackDelegate textCallBack;

        internal TeldeviaCameraDotNet(int context, bool isColor, string model, string serialNumber, string name, uint width, uint height, uint bitsPerPixel, float pixelSize_um, string usbPortType)
        {
            this.context = context;
            this.isColor = isColor;
            UsbPortType = usbPortType;
            // Cooling, a second tap, tap balance and NIR boost: the mono camera only.
            uint monoOnly = isColor ? 0u : 1u;
            AddText(P.TELDEVIA_PARAM_ID_FW_VER, "1.0.3", true);
            AddText(P.TELDEVIA_PARAM_ID_HW_MODEL, model, true);
            AddText(P.TELDEVIA_PARAM_ID_HW_SER_NUM, serialNumber, true);
            AddText(P.TELDEVIA_PARAM_ID_GLOBAL_CAMERA_NAME, name, false);
            Add(P.TELDEVIA_PARAM_ID_HSIZE, width, width, width, true);
            Add(P.TELDEVIA_PARAM_ID_VSIZE, height, height, height, true);
            Add(P.TELDEVIA_PARAM_ID_FRAME_COUNT, 1, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_OP_MODE, 0, 0, 3);
            Add(P.TELDEVIA_PARAM_ID_GAIN, 0, 0, 1023);
            Add(P.TELDEVIA_PARAM_ID_OPTICAL_BLACK_LEVEL, 0, 0, 1023);
            Add(P.TELDEVIA_PARAM_ID_READOUT_SPEED_INDEX, 0, 0, 1);
            Add(P.TELDEVIA_PARAM_ID_FRAME_TIME, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_FRAME_RATE, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_COOLING_MODE, 0, 0, monoOnly);
            Add(P.TELDEVIA_PARAM_ID_XORIGIN, 0, 0, width - 1);
            Add(P.TELDEVIA_PARAM_ID_YORIGIN, 0, 0, height - 1);
            Add(P.TELDEVIA_PARAM_ID_XPIXELS, width, 4, width);
            Add(P.TELDEVIA_PARAM_ID_YPIXELS, height, 4, height);
            Add(P.TELDEVIA_PARAM_ID_XBIN, 1, 1, 8);
            Add(P.TELDEVIA_PARAM_ID_YBIN, 1, 1, 8);
            Add(P.TELDEVIA_PARAM_ID_TAPS_INDEX, 0, 0, monoOnly);
            Add(P.TELDEVIA_PARAM_ID_TAPS_VALUE, 1, 1, 1 + monoOnly);
            Add(P.TELDEVIA_PARAM_ID_RESERVED_1, 0, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_RESERVED_2, 0, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_RESERVED_3, 0, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_PIXEL_SIZE, pixelSize_um, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_BITS_PER_PIXEL, bitsPerPixel, bitsPerPixel, bitsPerPixel, true);
            Add(P.TELDEVIA_PARAM_ID_BYTES_PER_PIXEL, 2, 2, 2, true);
            Add(P.TELDEVIA_PARAM_ID_READOUT_TIME, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_HW_TRIGGER_ACTIVE, 0, 0, 1);
            Add(P.TELDEVIA_PARAM_ID_HW_TRIG_POLARITY, 0, 0, 1);
            Add(P.TELDEVIA_PARAM_ID_TAP_BALANCE_ENABLE, 0, 0, monoOnly);
            Add(P.TELDEVIA_PARAM_ID_DROPPED_FRAMES, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_EXPOSURE_TIME_US, 10000, 20, 5000000);
            Add(P.TELDEVIA_PARAM_ID_RESERVED_5, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_RESERVED_6, 0, 0, uint.MaxValue, true);
            Add(P.TELDEVIA_PARAM_ID_FEATURE_LIST, 0, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_FEATURE_VALID, 0, 0, uint.MaxValue);
            Add(P.TELDEVIA_PARAM_ID_NUM_IMAGE_BUFFERS, 8, 1, 64);
            Add(P.TELDEVIA_PARAM_ID_USB_ENABLE_LED, 1, 0, 1);
            Add(P.TELDEVIA_PARAM_ID_NIR_BOOST, 0, 0, monoOnly);
            if (isColor)
                Add(P.TELDEVIA_PARAM_ID_COLOR_FILTER_ARRAY_PHASE, 1, 1, 4, true);
        }

        internal string UsbPortType { get; }

        internal string Model => parameters[(int)P.TELDEVIA_PARAM_ID_HW_MODEL].Text;

        internal string SerialNumber => parameters[(int)P.TELDEVIA_PARAM_ID_HW_SER_NUM].Text;

        public bool Open()
        {
            lock (sync)
            {
                if (!isConnected || isOpen)
                    return false;
                isOpen = true;
                return true;
            }
        }

        public void Close()
        {
            EndAcquisition();
            lock (sync)
            {
                notificationCallBack = null;
                controlCallBack = null;
                textCallBack = null;
                isOpen = false;
            }
            FreeAllPendingImages();
        }

        private void Add(P id, double value, uint min, uint max, bool readOnly = false) => parameters[(int)id] = new Param { Value = value, Min = min, Max = max, ReadOnly = readOnly };

        private void AddText(P id, string text, bool readOnly) => parameters[(int)id] = new Param { Text = text, ReadOnly = readOnly };

        /// <summary>EXPOSURE_TIME is the same setting as EXPOSURE_TIME_US, in microseconds.</summary>
        private Param Find(P id)
        {
            if (id == P.TELDEVIA_PARAM_ID_EXPOSURE_TIME)
                id = P.TELDEVIA_PARAM_ID_EXPOSURE_TIME_US;
            return isConnected && parameters.TryGetValue((int)id, out Param param) ? param : null;
        }

        private uint UIntParameter(P id) => (uint)parameters[(int)id].Value;

        private bool TryGet(P id, out double value)
        {
            lock (sync)
            {
                Param param = Find(id);
                value = 0;
                if (param == null || param.Text != null)
                    return false;
                switch (id)
                {
                    case P.TELDEVIA_PARAM_ID_FRAME_TIME: value = FrameInterval_ms() / 1000; break;
                    case P.TELDEVIA_PARAM_ID_FRAME_RATE: value = 1000 / FrameInterval_ms(); break;
                    case P.TELDEVIA_PARAM_ID_READOUT_TIME: value = Readout_s(); break;
                    case P.TELDEVIA_PARAM_ID_DROPPED_FRAMES: value = droppedFrames; break;
                    default: value = param.Value; break;
                }
                return true;
            }
        }

        private bool TrySet(P id, double value)
        {
            lock (sync)
            {
                Param param = Find(id);
                if (param == null || param.Text != null || param.ReadOnly || value < param.Min || value > param.Max)
                    return false;
                if (id >= P.TELDEVIA_PARAM_ID_XORIGIN && id <= P.TELDEVIA_PARAM_ID_YBIN)
                {
                    uint[] roiAndBin = RoiAndBin();
                    roiAndBin[id - P.TELDEVIA_PARAM_ID_XORIGIN] = (uint)value;
                    return SetRoiAndBin(roiAndBin);
                }
                param.Value = value;
                return true;
            }
        }

        /// <summary>Origin X, origin Y, width, height (sensor pixels), bin X, bin Y.</summary>
        private uint[] RoiAndBin()
        {
            uint[] values = new uint[6];
            for (int i = 0; i < 6; i++)
                values[i] = UIntParameter(P.TELDEVIA_PARAM_ID_XORIGIN + i);
            return values;
        }

        private bool SetRoiAndBin(uint[] values)
        {
            for (int i = 0; i < 6; i++)
            {
                Param param = parameters[(int)P.TELDEVIA_PARAM_ID_XORIGIN + i];
                if (values[i] < param.Min || values[i] > param.Max)
                    return false;
            }
            if (values[0] + values[2] > UIntParameter(P.TELDEVIA_PARAM_ID_HSIZE) || values[1] + values[3] > UIntParameter(P.TELDEVIA_PARAM_ID_VSIZE)
                || values[2] < values[4] || values[3] < values[5])
            {
                return false;
            }
            for (int i = 0; i < 6; i++)
                parameters[(int)P.TELDEVIA_PARAM_ID_XORIGIN + i].Value = values[i];
            return true;
        }

        public unsafe bool GetParameter_uint(P id, uint* value) => Get(id, value, v => (uint)v);

        public unsafe bool GetParameter_int(P id, int* value) => Get(id, value, v => (int)v);

        public unsafe bool GetParameter_float(P id, float* value) => Get(id, value, v => (float)v);

        private unsafe bool Get<T>(P id, T* value, Func<double, T> convert) where T : unmanaged
        {
            if (value == null || !TryGet(id, out double v))
                return false;
            *value = convert(v);
            return true;
        }

        /// <summary>ROI_AND_BIN only; a missing or short array is replaced by a new one of six.</summary>
        public bool GetParameter_uint(P id, ref uint[] values)
        {
            lock (sync)
            {
                if (id != P.TELDEVIA_PARAM_ID_ROI_AND_BIN || !isConnected)
                    return false;
                if (values == null || values.Length < 6)
                    values = new uint[6];
                Array.Copy(RoiAndBin(), values, 6);
                return true;
            }
        }

        public bool GetParameter_string(P id, out string value)
        {
            lock (sync)
            {
                value = Find(id)?.Text;
                return value != null;
            }
        }

        public unsafe bool GetParamInfo(P id, uint* min, uint* max)
        {
            lock (sync)
            {
                Param param = Find(id);
                if (param == null || param.Text != null || min == null || max == null)
                    return false;
                *min = param.Min;
                *max = param.Max;
                return true;
            }
        }

        public bool SetParameter_uint(P id, uint value) => TrySet(id, value);

        public bool SetParameter_int(P id, int value) => TrySet(id, value);

        public bool SetParameter_float(P id, float value) => TrySet(id, value);

        /// <summary>ROI_AND_BIN only, six values in the order of RoiAndBin; refused if they do not fit the sensor.</summary>
        public bool SetParameter_uint(P id, uint[] values)
        {
            lock (sync) { return id == P.TELDEVIA_PARAM_ID_ROI_AND_BIN && isConnected && values != null && values.Length == 6 && SetRoiAndBin(values); }
        }

        public bool SetParameter_string(P id, string value)
        {
            lock (sync)
            {
                Param param = Find(id);
                if (param == null || param.Text == null || param.ReadOnly || value == null)
                    return false;
                param.Text = value;
                return true;
            }
        }

        /// <summary>Settings apply at once, so UPDATE_PARAMETERS, the one command ID, only succeeds.</summary>
        public bool SetParameter_noType(P id)
        {
            lock (sync) { return isConnected && id == P.TELDEVIA_PARAM_ID_UPDATE_PARAMETERS; }
        }

        /// <summary>
        /// The private IDs 0x80000001..0x80000006 give the maximum data rate in bytes per second for
        /// 1, 2, 4 taps at 20 MHz, then at 40 MHz. Takes any enum with those numbers.
        /// </summary>
        public bool GetPrivateParameter_ulong(Enum id, ref ulong[] values)
        {
            long privateIndex = (Convert.ToInt64(id) & 0xFFFFFFFFL) - 0x80000001L;
            lock (sync)
            {
                if (privateIndex < 0 || privateIndex > 5 || !isConnected)
                    return false;
                if (values == null || values.Length < 1)
                    values = new ulong[1];
                values[0] = (1UL << (int)(privateIndex % 3)) * (privateIndex < 3 ? 20UL : 40UL) * 1000000UL * UIntParameter(P.TELDEVIA_PARAM_ID_BYTES_PER_PIXEL);
                return true;
            }
        }

        /// <summary>
        /// Text commands "get ID" and "set ID VALUE" (ID a parameter number); the reply, "ID=VALUE"
        /// or "ERROR: " and the command, goes to the text callback with this camera's context.
        /// </summary>
        public bool SetTextCommand(string command)
        {
            string[] words = (command ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string reply = null;
            if (words.Length >= 2 && int.TryParse(words[1], out int number))
            {
                P id = (P)number;
                bool done = (words[0] == "get" && words.Length == 2)
                    || (words[0] == "set" && words.Length == 3 && (double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? TrySet(id, value) : SetParameter_string(id, words[2])));
                string text = done ? ReadAsText(id) : null;
                reply = text == null ? null : number + "=" + text;
            }
            ManagedTextCallBackDelegate callBack;
            lock (sync)
            {
                callBack = textCallBack;
            }
            callBack?.Invoke(reply ?? "ERROR: " + command, context);
            return reply != null;
        }

        private string ReadAsText(P id) => GetParameter_string(id, out string text) ? text : TryGet(id, out double value) ? value.ToString(CultureInfo.InvariantCulture) : null;

        public string GetCameraName()
        {
            lock (sync) { return parameters[(int)P.TELDEVIA_PARAM_ID_GLOBAL_CAMERA_NAME].Text; }
        }

        public bool SetCameraName(string name) => SetParameter_string(P.TELDEVIA_PARAM_ID_GLOBAL_CAMERA_NAME, name);

        public uint GetBitsPerPixel()
        {
            lock (sync) { return UIntParameter(P.TELDEVIA_PARAM_ID_BITS_PER_PIXEL); }
        }

        public bool IsColorCamera() => isColor;

        /// <summary>Colour space of GetColorCameraCorrectionMatrix's output; empty for the mono camera.</summary>
        public string GetOutputColorSpace() => isColor ? "sRGB" : string.Empty;

        /// <summary>Row-major 3x3, white-balanced camera RGB to sRGB; empty for the mono camera.</summary>
        public double[] GetColorCameraCorrectionMatrix() => isColor ? new[] { 1.7, -0.5, -0.2, -0.3, 1.6, -0.3, -0.1, -0.5, 1.6 } : new double[0];

        /// <summary>Diagonal 3x3 gains (R, G, B) that bring the filters' responses to green's.</summary>
        public double[] GetDefaultWhiteBalanceMatrix()
        {
            if (!isColor)
                return new double[0];
            double green = filterResponse[1];
            return new[] { green / filterResponse[0], 0, 0, 0, 1, 0, 0, 0, green / filterResponse[3] };
        }

        public TELDEVIA_COMMUNICATION_TYPE_MANAGED GetCameraCommunicationType() => TELDEVIA_COMMUNICATION_TYPE_MANAGED.TELDEVIA_COMMUNICATION_USB;

        /// <summary>Accepted either way: the simulated frames are always raw (see TELDEVIA_COLOR_PROCESSING).</summary>
        public bool SetIsColorOperationEnabled(bool isEnabled) => true;

        /// <summary>The simulated frames are noise-free, so an average of n frames equals one frame.</summary>
        public bool SetImageAvgNumFrames(int numberOfFrames) => numberOfFrames >= 1;

        public bool SetupScratchpadColorPipeline() => isColor;

        public bool TapBalanceLoadDataFromFile(string fileName)
        {
            if (!File.Exists(fileName))
                return false;
            byte[] data = File.ReadAllBytes(fileName);
            lock (sync)
            {
                tapBalanceData = data;
                return true;
            }
        }

        public bool TapBalanceWriteDataToCamera()
        {
            lock (sync) { return isConnected && tapBalanceData != null; }
        }

        public void SetManagedNotificationCallBack(ManagedNotificationCallBackDelegate callBack)
        {
            lock (sync) { notificationCallBack = callBack; }
        }

        public void SetManagedCameraControlCallBack(ManagedCameraControlCallBackDelegate callBack)
        {
            lock (sync) { controlCallBack = callBack; }
        }

        public void SetManagedTextCallBack(ManagedTextCallBackDelegate callBack)
        {
            lock (sync) { textCallBack = callBack; }
        }

        /// <summary>Test hook: the camera reports an error, which the control callback gets as DISCONNECT.</summary>
        public void SimulateCameraError()
        {
            ManagedCameraControlCallBackDelegate callBack;
            lock (sync)
            {
                callBack = controlCallBack;
            }
            callBack?.Invoke(TELDEVIA_CAMERA_CONTROL_EVENT_ID_MANAGED.TELDEVIA_CAMERA_CONTROL_DISCONNECT, context);
        }

        /// <summary>Unplugging closes the camera; a running acquisition ends with ACQUISITION_ERROR.</summary>
        internal void SetConnected(bool connected)
        {
            ManagedNotificationCallBackDelegate callBack = null;
            bool wasAcquiring = !connected && EndAcquisition();
            lock (sync)
            {
                isConnected = connected;
                isOpen &= connected;
                if (wasAcquiring)
                    callBack = notificationCallBack;
            }
            callBack?.Invoke(TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED.TELDEVIA_IMAGE_NOTIFICATION_ACQUISITION_ERROR, context);
        }

        /// <summary>Continuous frames: FRAME_COUNT of them, or until Stop when it is 0.</summary>
        public bool Start()
        {
            uint frameCount;
            lock (sync)
            {
                frameCount = UIntParameter(P.TELDEVIA_PARAM_ID_FRAME_COUNT);
            }
            return Begin(false, frameCount == 0 ? -1 : frameCount);
        }

        /// <summary>Waits for triggers; each SWTrigger makes FRAME_COUNT frames (at least one).</summary>
        public bool StartTriggerAcquisition() => Begin(true, 0);

        public bool SWTrigger()
        {
            lock (sync)
            {
                if (!isTriggered)
                    return false;
                framesToMake += Math.Max(1, UIntParameter(P.TELDEVIA_PARAM_ID_FRAME_COUNT));
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>Stops any acquisition, continuous or triggered.</summary>
        public bool Stop()
        {
            EndAcquisition();
            return true;
        }

        /// <summary>Stops any acquisition; with true, also frees the images not yet taken.</summary>
        public bool StopTriggerAcquisition(bool freePendingImages)
        {
            EndAcquisition();
            if (freePendingImages)
                FreeAllPendingImages();
            return true;
        }

        /// <summary>
        /// Starts a run with its own driver thread. A start from stopped flushes the pending images
        /// and numbers frames from 1 again; a start while running replaces the run and goes on counting.
        /// </summary>
        private bool Begin(bool triggered, long frames)
        {
            lock (sync)
            {
                if (!isConnected)
                    return false;
                if (!isAcquiring)
                {
                    FreeAllPendingImages();
                    frameNumber = 0;
                    framesDelivered = 0;
                    bytesDelivered = 0;
                }
                int thisRun = ++run;
                isAcquiring = true;
                isTriggered = triggered;
                framesToMake = frames;
                Monitor.PulseAll(sync);
                new Thread(() => Acquire(thisRun)) { IsBackground = true, Name = "SDK1 stand-in acquisition" }.Start();
                return true;
            }
        }

        /// <summary>Ends the current run; its thread leaves at its next check. True if one was running.</summary>
        private bool EndAcquisition()
        {
            lock (sync)
            {
                bool wasAcquiring = isAcquiring;
                run++;
                isAcquiring = false;
                isTriggered = false;
                framesToMake = 0;
                Monitor.PulseAll(sync);
                return wasAcquiring;
            }
        }

        /// <summary>The driver thread of one run: expose, queue the image, announce it.</summary>
        private void Acquire(int thisRun)
        {
            while (true)
            {
                ManagedNotificationCallBackDelegate callBack;
                lock (sync)
                {
                    while (thisRun == run && framesToMake == 0)
                        Monitor.Wait(sync);
                    double due = clock.Elapsed.TotalMilliseconds + FrameInterval_ms();
                    for (double now = clock.Elapsed.TotalMilliseconds; thisRun == run && now < due; now = clock.Elapsed.TotalMilliseconds)
                        Monitor.Wait(sync, (int)Math.Ceiling(due - now));
                    if (thisRun != run)
                        return;
                    if (framesToMake > 0)
                        framesToMake--;
                    Deliver(MakeImage());
                    callBack = notificationCallBack;
                }
                callBack?.Invoke(TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED.TELDEVIA_IMAGE_NOTIFICATION_IMAGE_READY, context);
            }
        }

        private double Readout_s()
        {
            uint[] roiAndBin = RoiAndBin();
            double pixelsPerSecond = 20e6 * (1 + UIntParameter(P.TELDEVIA_PARAM_ID_READOUT_SPEED_INDEX)) * (1 << (int)UIntParameter(P.TELDEVIA_PARAM_ID_TAPS_INDEX));
            return (roiAndBin[2] / roiAndBin[4]) * (roiAndBin[3] / roiAndBin[5]) / pixelsPerSecond;
        }

        /// <summary>Exposure plus readout, at least 2 ms.</summary>
        private double FrameInterval_ms() => Math.Max(2, UIntParameter(P.TELDEVIA_PARAM_ID_EXPOSURE_TIME_US) / 1000.0 + Readout_s() * 1000);

        /// <summary>Scene brightness in counts per ms at gain 0: a diagonal ramp, seen through the colour filters.</summary>
        private double Scene(uint x, uint y)
        {
            double ramp = 20 + 80.0 * (x + y) / (UIntParameter(P.TELDEVIA_PARAM_ID_HSIZE) + UIntParameter(P.TELDEVIA_PARAM_ID_VSIZE));
            return isColor ? ramp * filterResponse[(y % 2) * 2 + x % 2] : ramp;
        }

        /// <summary>value = black + binned scene * exposure_ms * (1 + gain/100), clipped to the bit depth.</summary>
        private TeldeviaImageDotNet MakeImage()
        {
            uint[] roiAndBin = RoiAndBin();
            uint width = roiAndBin[2] / roiAndBin[4], height = roiAndBin[3] / roiAndBin[5], bits = UIntParameter(P.TELDEVIA_PARAM_ID_BITS_PER_PIXEL);
            double factor = UIntParameter(P.TELDEVIA_PARAM_ID_EXPOSURE_TIME_US) / 1000.0 * (1 + UIntParameter(P.TELDEVIA_PARAM_ID_GAIN) / 100.0);
            double black = UIntParameter(P.TELDEVIA_PARAM_ID_OPTICAL_BLACK_LEVEL), max = (1 << (int)bits) - 1;
            ushort[] data = new ushort[width * height];
            for (uint y = 0; y < height; y++)
            {
                for (uint x = 0; x < width; x++)
                {
                    double signal = 0;
                    for (uint by = 0; by < roiAndBin[5]; by++)
                    {
                        for (uint bx = 0; bx < roiAndBin[4]; bx++)
                            signal += Scene(roiAndBin[0] + x * roiAndBin[4] + bx, roiAndBin[1] + y * roiAndBin[5] + by);
                    }
                    data[y * width + x] = (ushort)Math.Min(max, Math.Round(black + signal * factor));
                }
            }
            return new TeldeviaImageDotNet(++frameNumber, width, height, 1, bits, data);
        }

        /// <summary>Queues the image; when all NUM_IMAGE_BUFFERS are taken the oldest is dropped.</summary>
        private void Deliver(TeldeviaImageDotNet image)
        {
            while (pending.Count >= UIntParameter(P.TELDEVIA_PARAM_ID_NUM_IMAGE_BUFFERS))
            {
                pending.Dequeue().Free();
                droppedFrames++;
            }
            pending.Enqueue(image);
            double now = clock.Elapsed.TotalMilliseconds;
            if (framesDelivered == 0)
                firstFrame_ms = now;
            previousFrame_ms = lastFrame_ms;
            lastFrame_ms = now;
            framesDelivered++;
            lastFrameBytes = image.SizeInBytes(UIntParameter(P.TELDEVIA_PARAM_ID_BYTES_PER_PIXEL));
            bytesDelivered += lastFrameBytes;
        }

        public TeldeviaImageDotNet GetPendingImage(TELDEVIA_COLOR_PROCESSING processing)
        {
            lock (sync) { return pending.Count > 0 ? pending.Dequeue() : null; }
        }

        /// <summary>The newest pending image; the older ones are freed.</summary>
        public TeldeviaImageDotNet GetLastPendingImage(TELDEVIA_COLOR_PROCESSING processing)
        {
            lock (sync)
            {
                while (pending.Count > 1)
                    pending.Dequeue().Free();
                return pending.Count > 0 ? pending.Dequeue() : null;
            }
        }

        public void FreeImage(TeldeviaImageDotNet image)
        {
            image?.Free();
        }

        public void FreeAllPendingImages()
        {
            lock (sync)
            {
                while (pending.Count > 0)
                    pending.Dequeue().Free();
            }
        }

        /// <summary>Frames per second between the last two frames delivered.</summary>
        public double GetFrameRate()
        {
            lock (sync) { return framesDelivered < 2 || lastFrame_ms <= previousFrame_ms ? 0 : 1000 / (lastFrame_ms - previousFrame_ms); }
        }

        /// <summary>Frames per second from the first to the last frame of this acquisition.</summary>
        public double GetFrameRateAvg()
        {
            lock (sync) { return framesDelivered < 2 || lastFrame_ms <= firstFrame_ms ? 0 : (framesDelivered - 1) * 1000 / (lastFrame_ms - firstFrame_ms); }
        }

        /// <summary>Bytes per second: the last frame's size at the last frame rate.</summary>
        public double GetBandwidth()
        {
            lock (sync) { return lastFrameBytes * GetFrameRate(); }
        }

        public double GetBandwidthAvg()
        {
            lock (sync) { return framesDelivered == 0 ? 0 : (double)bytesDelivered / framesDelivered * GetFrameRateAvg(); }
        }
    }
}
