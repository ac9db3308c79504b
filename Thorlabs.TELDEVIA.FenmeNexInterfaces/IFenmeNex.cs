/*
 * Declares the contract for controlling one camera and pulling its captured images. Clients set
 * acquisition parameters, taking valid values from the matching Range properties such as GainRange
 * for Gain, or from the GetIs...Supported queries for enum settings. They then call Arm and pull
 * frames with GetPendingFrameOrNull, typically when OnImageFrameAvailable fires.
 * MaximumNumberOfFramesToQueue, NumberOfQueuedFrames and FreeAllButGivenNumberOfFrames all concern
 * that pending-frame queue. IFenmeNexInternal extends the same contract with reserved parameters,
 * raw commands and image release.
 */
using System;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.ColorInterfaces;
using Thorlabs.TELDEVIA.PolarizationInterfaces;


namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    /// <summary>
    /// Values are numbered from zero in declared order, so inserting a member shifts the numbers of
    /// later ones, including Reserved1 and Reserved2.
    /// </summary>
    public enum OperationMode
    {
        SoftwareTriggered,
        HardwareTriggered,
        Bulb,
        Reserved1,
        Reserved2,
    }

    public enum TriggerPolarity
    {
        ActiveHigh,
        ActiveLow,
    }

    public enum Taps
    {
        SingleTap,
        DualTap,
        QuadTap,
    }

    /// <summary>
    /// Because this is a value type, reading the ROIAndBin property returns a copy. Change fields
    /// on a local and assign the whole struct back through the setter, since editing a field of the
    /// property result directly does not compile.
    /// </summary>
    public struct ROIAndBin
    {
        /// <summary>
        /// The origin and size are in pixels. GetROIRange gives the corner bounds and BinXRange and
        /// BinYRange give the bin factor bounds.
        /// </summary>
        public uint ROIOriginX_pixels;
        public uint ROIOriginY_pixels;
        public uint ROIWidth_pixels;
        public uint ROIHeight_pixels;
        public uint BinX;
        public uint BinY;
    }

    /// <summary>
    /// Both delegates pass the camera as sender, so one handler can serve several cameras.
    /// </summary>
    public delegate void OnDiagnosticsMessageDelegate(IFenmeNex sender, DiagnosticsMessageEventArgs eventArgs);
    /// <summary>
    /// Carries no image itself; the handler must fetch frames with GetPendingFrameOrNull.
    /// </summary>
    public delegate void OnImageFrameAvailableDelegate(IFenmeNex sender, EventArgs eventArgs);

    public interface IFenmeNex : IDisposable
    {
        Range<uint> BinXRange { get; }
        Range<uint> BinYRange { get; }
        uint BitDepth { get; }
        uint BlackLevel { get; set; }
        Range<uint> BlackLevelRange { get; }
        ColorCorrectionMatrixOutputColorSpace CameraColorCorrectionMatrixOutputColorSpace { get; }
        CameraSensorType CameraSensorType { get; }
        CameraUSBPortType CameraUSBPortType { get; }
        ColorFilterArrayPhase ColorFilterArrayPhase { get; }
        CommunicationInterface CommunicationInterface { get; }
        DataRate DataRate { get; set; }
        EEPStatus EEPStatus { get; }
        uint ExposureTime_us { get; set; }
        Range<uint> ExposureTimeRange_us { get; }
        string FirmwareVersion { get; }
        uint FramesPerTrigger_zeroForUnlimited { get; set; }
        Range<uint> FramesPerTriggerRange { get; }
        float FrameTime_us { get; }
        bool IsFrameRateControlEnabled { get; set; } 
        double FrameRateControlValue_fps { get; set; }
        Range<double> FrameRateControlValueRange_fps { get; }
        uint Gain { get; set; }
        Range<uint> GainRange { get; }
        uint HotPixelCorrectionThreshold { get; set; }
        Range<uint> HotPixelCorrectionThresholdRange { get; }
        /// <summary>
        /// These are int while SensorWidth_pixels and SensorHeight_pixels are uint, so comparing or
        /// mixing them needs a cast.
        /// </summary>
        int ImageHeight_pixels { get; }
        int ImageWidth_pixels { get; }
        bool IsArmed { get; }
        bool IsCoolingEnabled { get; set; }
        bool IsCoolingSupported { get; }
        bool IsEEPSupported { get; }
        bool IsHotPixelCorrectionEnabled { get; set; }
        bool IsLEDOn { get; set; }
        bool IsLEDSupported { get; }
        bool IsNIRBoostEnabled { get; set; }
        bool IsNIRBoostSupported { get; }
        bool IsTapBalanceEnabled { get; set; }
        int MaximumNumberOfFramesToQueue { get; set; }
        string Model { get; }
        string Name { get; set; }
        int NumberOfQueuedFrames { get; }
        OperationMode OperationMode { get; set; }
        PolarPhase PolarPhase { get; }
        ROIAndBin ROIAndBin { get; set; }
        uint SensorHeight_pixels { get; }
        float SensorPixelHeight_um { get; }
        uint SensorPixelSize_bytes { get; }
        float SensorPixelWidth_um { get; }
        uint SensorReadoutTime_ns { get; }
        uint SensorWidth_pixels { get; }
        string SerialNumber { get; }
        Taps Taps { get; set; }
        TriggerPolarity TriggerPolarity { get; set; }

        void Arm();
        void Disarm();

        /// <summary>
        /// Disposes of queued but unseen frames, leaving the given number in the queue.
        /// </summary>
        void FreeAllButGivenNumberOfFrames(int numberOfFramesToLeaveInTheQueue);

        float[] GetCameraColorCorrectionMatrix();
        /// <summary>
        /// Returns the default white balance matrix.
        /// </summary>
        float[] GetDefaultWhiteBalanceMatrix();
        /// <summary>
        /// These queries let a caller test a DataRate, OperationMode or Taps value before assigning
        /// the matching property.
        /// </summary>
        bool GetIsDataRateSupported(DataRate dataRate);
        bool GetIsOperationModeSupported(OperationMode operationMode);
        bool GetIsTapsSupported(Taps taps);
        double GetMeasuredFrameRate();
        /// <summary>
        /// Takes the gain index as an int although Gain is a uint; pass a value within GainRange.
        /// </summary>
        double ConvertGainToDecibels(int index);

        /// <summary>
        /// May be null
        /// </summary>
        /// <returns>A pending frame or null if none pending</returns>
        Frame GetPendingFrameOrNull();

        /// <summary>
        /// Bounds come as a min and max for the upper left and lower right corners, not as Range
        /// values. Convert the chosen corners to an origin plus width and height when building a
        /// ROIAndBin.
        /// </summary>
        void GetROIRange(out uint upper_left_x_min, out uint upper_left_x_max, out uint upper_left_y_min, out uint upper_left_y_max, out uint lower_right_x_min, out uint lower_right_x_max, out uint lower_right_y_min, out uint lower_right_y_max);
       
        void IssueSoftwareTrigger();

        /// <summary>
        /// Handlers receive DiagnosticsMessageEventArgs, and either message in it may be null.
        /// IFenmeNexSDK.OpenCamera takes a flag for enabling these messages.
        /// </summary>
        event OnDiagnosticsMessageDelegate OnDiagnosticsMessage;

        /// <summary>
        /// Client applications typically subscribe to this event as a signal to retrieve images using GetPendingFrameOrNull
        /// </summary>
        event OnImageFrameAvailableDelegate OnImageFrameAvailable;

        /// <summary>
        /// EEP has only this setter method; its state is read through EEPStatus, and IsEEPSupported
        /// reports whether the camera offers it.
        /// </summary>
        void SetIsEEPEnabled(bool isEnabled);
    }


    // intended to contain methods/properties which should not be part of the external C# API
    public interface IFenmeNexInternal : IFenmeNex, IDisposable
    {
        /// <summary>
        /// The uint reserved parameters are read-write; the float ones are read-only.
        /// </summary>
        uint _ReservedParameter1 { get; set; }
        uint _ReservedParameter2 { get; set; }
        uint _ReservedParameter3 { get; set; }
        float _ReservedParameter5 { get; }
        float _ReservedParameter6 { get; }
        uint FeatureList { get; }
        uint FeatureValidFlags { get; }
        bool IsHardwareTriggerActive { get; set; }
        uint numberExposureAttempts { get; set; }

        void _SetReservedCommandCallBack(Action<string,int> reservedCommandCallback);
        void InternalCommand(string commands);
        /// <summary>
        /// Accepts the same IImageData type that Frame.ImageData holds.
        /// </summary>
        void ReleaseImageData(Thorlabs.TELDEVIA.ImageDataInterfaces.IImageData imageData);
    }
}
