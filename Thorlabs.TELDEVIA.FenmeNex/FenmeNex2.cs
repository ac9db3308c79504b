/*
 * Wraps one native camera handle behind the FenmeNexBase API. Most properties make a single driver
 * call on that handle, convert the int result to the unsigned or enum type the base class exposes,
 * and turn any non-zero return code into an InvalidOperationException that names the driver
 * function. A group of members throw NotSupportedException without calling the driver at all.
 * Acquisition starts with Arm, which records the mode, image size and bit depth and registers a
 * callback. The driver then calls NotificationCallBack_invokedOnSDKThread on its own thread, which
 * copies each frame and queues it for consumers under the shared lock. Disarm clears those records
 * and detaches the callback, and Dispose or the finalizer closes the handle.
 */
namespace Thorlabs.TELDEVIA.FenmeNex
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Windows.Threading;
    using JetBrains.Annotations;
    using Thorlabs.TELDEVIA.ColorInterfaces;
    using Thorlabs.TELDEVIA.Core;
    using Thorlabs.TELDEVIA.CoreInterfaces;
    using Thorlabs.TELDEVIA.ImageData;
    using Thorlabs.TELDEVIA.PolarizationInterfaces;
    using Thorlabs.TELDEVIA.FenmeNexInterfaces;

    /// <summary>
    /// Members differ in whether they lock. Some wrap their driver call in lock
    /// (this.lockableSharedData) and others call the driver directly, so only the locked ones are
    /// ordered against each other, the frame callback's queueing section, Arm and Dispose.
    /// </summary>
    public sealed class FenmeNex2 : FenmeNexBase
    {
        #region Fields

        /// <summary>
        /// This state is read by the native frame callback and by API calls on other threads. Its
        /// instance also serves as the lock object for the whole class.
        /// </summary>
        private class LockableSharedData
        {
            #region Fields

            /// <summary>
            /// Within this class only IsUsingOnlyLatestPendingImage reads or writes this flag, and
            /// both its accessors do so under the lock. The frame callback trims the queue by
            /// MaximumNumberOfFramesToQueue and does not look at this flag.
            /// </summary>
            public bool IsUseOnlyLatestPendingImageRequested;

            /// <summary>
            /// Assigned only in the constructor. Every driver call in the class reads the handle
            /// from here, including the close calls in Dispose and in the finalizer.
            /// </summary>
            public unsafe void* SDK2Camera;

            /// <summary>
            /// With the default of 1, the callback frees every queued frame before adding a new
            /// one, so a consumer sees at most one pending frame until this value is raised.
            /// </summary>
            public int MaximumNumberOfFramesToQueue = 1;

            #endregion
        }

        /// <summary>
        /// Created by the field initializer, so it already exists when the constructor body runs
        /// and can be locked by FirmwareVersion during construction.
        /// </summary>
        private readonly LockableSharedData lockableSharedData = new LockableSharedData();

        /// <summary>
        /// Set only in Arm, from a live driver read, and left unchanged by Disarm.
        /// IssueSoftwareTrigger compares against this snapshot instead of asking the driver for the
        /// current mode.
        /// </summary>
        private OperationMode armedOperationMode;

        /// <summary>
        /// Null whenever the camera is not armed. Arm fills it from BitDepth and Disarm clears it,
        /// and the callback drops any frame that arrives while it is null.
        /// </summary>
        private int? bitDepthOrNull;

        /// <summary>
        /// Assigned a new delegate instance each time Arm runs. Disarm unregisters it from the
        /// driver but leaves this field holding the last delegate.
        /// </summary>
        private FenmeNexDLLImports.tl_camera_frame_available_callback frameAvailableCallback;

        /// <summary>
        /// Paired with imageWidthOrNull. Both are set together in Arm and cleared together in
        /// Disarm, and their product is the pixel count the callback copies.
        /// </summary>
        private int? imageHeightOrNull;

        /// <summary>
        /// Read once per frame by the callback without taking the lock. A null value here means the
        /// frame is discarded.
        /// </summary>
        private int? imageWidthOrNull;

        /// <summary>
        /// Replaced under the lock by _SetReservedCommandCallBack. InvokeTextCallback calls it with
        /// the combined responses of one InternalCommand call, and a null value means no one
        /// receives them.
        /// </summary>
        private Action<string, int> managedTextCallBack;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The native camera pointer comes from the caller, and this instance takes responsibility
        /// for closing it in Dispose or the finalizer.
        /// </summary>
        internal unsafe FenmeNex2(string serialNumber, void* sdk2Camera, bool isVerboseDiagnosticsMessagingEnabled)
            : base(isVerboseDiagnosticsMessagingEnabled)
        {
            // Every driver access made during construction sits inside this try, so a failure in
            // Disarm or in the verbose firmware query ends up in the catch below.
            try
            {
                // Must be stored before Disarm runs, because Disarm and FirmwareVersion read the
                // handle from lockableSharedData rather than from the constructor parameter.
                this.lockableSharedData.SDK2Camera = sdk2Camera;

                // If disarming or reading the firmware version fails, the constructor cleans up
                // through Cleaner.CleanConstructor and throws with a message naming the serial
                // number.
                this.Disarm();

                // FirmwareVersion is queried only when verbose diagnostics are on. Without them,
                // construction makes only the two driver calls inside Disarm.
                if (isVerboseDiagnosticsMessagingEnabled)
                {
                    // The serial number in this message is the one passed to the constructor, not
                    // one read back from the driver through SerialNumber.
                    this.ReportMessage(
                        "FenmeNex2: Opened camera with serial number '" + serialNumber + "' with firmware version: "
                        + this.FirmwareVersion);
                }
            }
            catch (Exception e)
            {
                // The new message ends with the caught exception's Message after a blank line.
                // Only that text is carried into the InvalidOperationException built here, not the
                // caught exception object.
                Cleaner.CleanConstructor(
                    this,
                    new InvalidOperationException(
                        "FenmeNex2: Error opening the camera with serial number " + serialNumber
                        + ". Please check the camera connection and the location of the camera-SDK DLLs.\n\n"
                        + e.Message));
            }
        }

        /// <summary>
        /// Dispose runs the base disposal and then closes the native camera, both under the shared
        /// lock. The callback checks IsDisposed under this same lock, so it cannot queue a frame
        /// once disposal has started.
        /// </summary>
        public override unsafe void Dispose()
        {
            // The cleaner runs each step even if an earlier one throws, and collects a failing
            // close code as a message rather than stopping.
            using (var cleaner = new Cleaner())
            {
                // Holding the lock across both steps means a frame callback blocked on this lock
                // resumes only after base disposal and the native close have both finished.
                lock (this.lockableSharedData)
                {
                    // Base disposal runs first, while the native handle is still open.
                    cleaner.Clean(() => base.Dispose());
                    cleaner.Clean(
                        () =>
                        {
                            int ret = FenmeNexDLLImports.tl_camera_close_camera(this.lockableSharedData.SDK2Camera);
                            if (ret != 0)
                            {
                                // Uses the same format as the exceptions elsewhere in the class.
                                // For example, code 5 gives 'FenmeNex2: tl_camera_close_camera
                                // error: (Error Code 5)'.
                                cleaner.AddMessage(
                                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_close_camera)
                                    + " error: (Error Code " + ret + ")");
                            }
                        });
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The three reserved uint parameters throw on both get and set, with a fixed message built
        /// inline. The float reserved parameters below go through CreateNotSupportedException
        /// instead.
        /// </summary>
        public override uint _ReservedParameter1
        {
            get
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter1 is not available for this camera.");
            }
            set
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter1 is not available for this camera.");
            }
        }

        public override uint _ReservedParameter2
        {
            get
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter2 is not available for this camera.");
            }
            set
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter2 is not available for this camera.");
            }
        }

        public override uint _ReservedParameter3
        {
            get
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter3 is not available for this camera.");
            }
            set
            {
                throw new NotSupportedException("FenmeNex2: _ReservedParameter3 is not available for this camera.");
            }
        }

        /// <summary>
        /// Read-only. The getter passes its own name to CreateNotSupportedException, so the message
        /// tells the caller to use '_ReservedParameter5' to test for support.
        /// </summary>
        public override float _ReservedParameter5 => throw CreateNotSupportedException(nameof(_ReservedParameter5));
        public override float _ReservedParameter6 => throw CreateNotSupportedException(nameof(_ReservedParameter6));

        /// <summary>
        /// Queried from the driver on every read; nothing is cached between calls.
        /// </summary>
        public override unsafe Range<uint> BinXRange
        {
            get
            {
                // Both bounds come back as int and are cast to uint below without a sign check. A
                // bound of -1 would therefore read as 4294967295.
                int ret = FenmeNexDLLImports.tl_camera_get_binx_range(
                    this.lockableSharedData.SDK2Camera,
                    out int minimumValue,
                    out int maximumValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_binx_range)
                        + " error: (Error Code " + ret + ")");
                }

                return new Range<uint>((uint)minimumValue, (uint)maximumValue);
            }
        }

        public override unsafe Range<uint> BinYRange
        {
            get
            {
                // Same shape as BinXRange, for the vertical axis. A non-zero code throws before
                // either bound is used.
                int ret = FenmeNexDLLImports.tl_camera_get_biny_range(
                    this.lockableSharedData.SDK2Camera,
                    out int minimumValue,
                    out int maximumValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_biny_range)
                        + " error: (Error Code " + ret + ")");
                }

                return new Range<uint>((uint)minimumValue, (uint)maximumValue);
            }
        }

        /// <summary>
        /// Arm reads this property while already holding the lock. Monitor locks are re-entrant on
        /// the same thread, so the inner lock here does not deadlock.
        /// </summary>
        public override unsafe uint BitDepth
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    int ret = FenmeNexDLLImports.tl_camera_get_bit_depth(
                        this.lockableSharedData.SDK2Camera,
                        out int returnValue);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_bit_depth)
                            + " error: (Error Code " + ret + ")");
                    }

                    // The driver's int is reinterpreted as uint. Arm casts it back to int for its
                    // snapshot, so a non-negative depth such as 12 round-trips unchanged.
                    return (uint)returnValue;
                }
            }
        }

        public override unsafe uint BlackLevel
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_black_level(
                    this.lockableSharedData.SDK2Camera,
                    out int returnValue);
                // Any driver error from black level is reported as not supported rather than as a
                // driver failure.
                if (ret != 0)
                {
                    throw CreateNotSupportedException("BlackLevel not supported.");
                }

                return (uint)returnValue;
            }
            // The value is cast to int for the driver, so values above int.MaxValue wrap to
            // negative before being sent.
            set
            {
                // This setter raises no property-changed notification, unlike setters such as
                // DataRate and ExposureTime_us.
                if (FenmeNexDLLImports.tl_camera_set_black_level(this.lockableSharedData.SDK2Camera, (int)value) != 0)
                {
                    throw CreateNotSupportedException("BlackLevel not supported.");
                }
            }
        }

        /// <summary>
        /// A failing range query is not treated as an error here. It yields the range 0 to 0, which
        /// marks black level as unavailable.
        /// </summary>
        public override unsafe Range<uint> BlackLevelRange
        {
            get
            {
                int retVal = FenmeNexDLLImports.tl_camera_get_black_level_range(
                    this.lockableSharedData.SDK2Camera,
                    out int minValue,
                    out int maxValue);

                if (retVal != 0)
                {
                    return new Range<uint>(0, 0);
                }

                return new Range<uint>((uint)minValue, (uint)maxValue);
            }
        }

        /// <summary>
        /// A fixed value returned without any driver call. IsXyz, by contrast, asks the driver for
        /// the colour-correction output space name.
        /// </summary>
        public override ColorCorrectionMatrixOutputColorSpace
            CameraColorCorrectionMatrixOutputColorSpace => ColorCorrectionMatrixOutputColorSpace.CCIR_709;

        public override unsafe CameraSensorType CameraSensorType
        {
            get
            {
                // A locked read. The driver writes the sensor type straight into the out variable,
                // which already has the CameraSensorType type, so no cast is needed on return.
                lock (this.lockableSharedData)
                {
                    int ret = FenmeNexDLLImports.tl_camera_get_camera_sensor_type(
                        this.lockableSharedData.SDK2Camera,
                        out var sensorType);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_camera_sensor_type)
                            + " error: (Error Code " + ret + ")");
                    }

                    return sensorType;
                }
            }
        }

        public override unsafe CameraUSBPortType CameraUSBPortType
        {
            get
            {
                // An unlocked read. The out value already has the CameraUSBPortType type and is
                // returned unchanged.
                int ret = FenmeNexDLLImports.tl_camera_get_usb_port_type(
                    this.lockableSharedData.SDK2Camera,
                    out var usbPortType);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_usb_port_type)
                        + " error: (Error Code " + ret + ")");
                }

                return usbPortType;
            }
        }

        public override unsafe ColorFilterArrayPhase ColorFilterArrayPhase
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // The raw driver value is cast to ColorFilterArrayPhase. The cast does not
                    // check that the number names a defined member, so an unknown value comes back
                    // as a bare number of the enum type.
                    var ret = FenmeNexDLLImports.tl_camera_get_color_filter_array_phase(
                        this.lockableSharedData.SDK2Camera,
                        out var colorFilterArrayPhase);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_color_filter_array_phase) + " error: (Error Code "
                            + ret + ")");
                    }

                    return (ColorFilterArrayPhase)colorFilterArrayPhase;
                }
            }
        }

        public override unsafe PolarPhase PolarPhase
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // Follows the same cast rule as ColorFilterArrayPhase: the driver's int
                    // becomes a PolarPhase without validation, so 99 would come back as
                    // (PolarPhase)99.
                    int ret = FenmeNexDLLImports.tl_camera_get_polar_phase(
                        this.lockableSharedData.SDK2Camera,
                        out int polarPhase);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_polar_phase)
                            + " error: (Error Code " + ret + ")");
                    }

                    return (PolarPhase)polarPhase;
                }
            }
        }

        public override unsafe CommunicationInterface CommunicationInterface
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // A locked read whose out value already has the CommunicationInterface type
                    // and is returned as is.
                    int ret = FenmeNexDLLImports.tl_camera_get_communication_interface(
                        this.lockableSharedData.SDK2Camera,
                        out var communicationInterface);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_communication_interface) + " error: (Error Code "
                            + ret + ")");
                    }

                    return communicationInterface;
                }
            }
        }

        public override unsafe DataRate DataRate
        {
            get
            {
                // The driver reports an int that is cast to DataRate. The setter below sends
                // (int)value, so the enum's numeric values are exactly what the driver sees in
                // both directions.
                int ret = FenmeNexDLLImports.tl_camera_get_data_rate(
                    this.lockableSharedData.SDK2Camera,
                    out int dataRate);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_data_rate)
                        + " error: (Error Code " + ret + ")");
                }

                return (DataRate)dataRate;
            }

            set
            {
                int ret = FenmeNexDLLImports.tl_camera_set_data_rate(this.lockableSharedData.SDK2Camera, (int)value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_data_rate) + " error: (Error Code "
                        + ret + ")");
                }

                // Reached only when the driver accepted the rate, because a non-zero code throws
                // first. A rejected value therefore raises no notification.
                this.RaisePropertyChanged(() => this.DataRate);
            }
        }

        public override unsafe EEPStatus EEPStatus
        {
            get
            {
                // Reads the status as an int and casts it to EEPStatus. SetIsEEPEnabled is the
                // matching write, and no setter exists on this property.
                int ret = FenmeNexDLLImports.tl_camera_get_eep_status(
                    this.lockableSharedData.SDK2Camera,
                    out int status);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_eep_status) + " error: (Error Code " + ret
                        + ")");
                }

                return (EEPStatus)status;
            }
        }

        /// <summary>
        /// The driver returns a 64-bit time that is truncated to uint. The setter likewise casts to
        /// int, so only values up to int.MaxValue microseconds pass through unchanged.
        /// </summary>
        public override unsafe uint ExposureTime_us
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_exposure_time(
                    this.lockableSharedData.SDK2Camera,
                    out long exposure_time_us);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_exposure_time) + " error:  (Error Code "
                        + ret + ")");
                }

                // The driver value is 64-bit and this cast keeps only the low 32 bits. For
                // example, 5000000000 us would read as 5000000000 - 4294967296 = 705032704.
                return (uint)exposure_time_us;
            }

            set
            {
                // Only the setter takes the lock; the getter above reads without it.
                lock (this.lockableSharedData)
                {
                    int ret = FenmeNexDLLImports.tl_camera_set_exposure_time(
                        this.lockableSharedData.SDK2Camera,
                        (int)value);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_exposure_time) + " error: (Error Code "
                            + ret + ")");
                    }
                }

                // Raised after the lock is released, and only if the driver accepted the value.
                this.RaisePropertyChanged(() => this.ExposureTime_us);
            }
        }

        public override unsafe Range<uint> ExposureTimeRange_us
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_exposure_time_range(
                    this.lockableSharedData.SDK2Camera,
                    out long exposureTimeRange_us_min,
                    out long exposureTimeRange_us_max);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_exposure_time_range) + " error: (Error Code " + ret
                        + ")");
                }

                // Both 64-bit bounds are truncated to uint in the same way as ExposureTime_us, so
                // a maximum above uint.MaxValue would not survive the cast.
                return new Range<uint>((uint)exposureTimeRange_us_min, (uint)exposureTimeRange_us_max);
            }
        }

        public override uint FeatureList
        {
            // Both accessors throw without calling the driver. The message names FeatureList
            // itself as the member to test with.
            get => throw CreateNotSupportedException(nameof(this.FeatureList));

            set => throw CreateNotSupportedException(nameof(this.FeatureList));
        }

        public override uint FeatureValidFlags
        {
            // Follows the same pattern as FeatureList: no driver call, and both accessors throw
            // NotSupportedException.
            get => throw CreateNotSupportedException(nameof(this.FeatureValidFlags));

            set => throw CreateNotSupportedException(nameof(this.FeatureValidFlags));
        }

        public override unsafe string FirmwareVersion
        {
            get
            {
                // The same buffer capacity is given to the driver, so a version string longer than
                // this is limited by the buffer.
                int length = 300;
                var firmwareVersion = new StringBuilder(length);

                lock (this.lockableSharedData)
                {
                    int ret = FenmeNexDLLImports.tl_camera_get_firmware_version(
                        this.lockableSharedData.SDK2Camera,
                        firmwareVersion,
                        length);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_firmware_version) + " error: (Error Code " + ret
                            + ")");
                    }

                    // Returned while still inside the lock. The StringBuilder is local to this
                    // call, so concurrent reads each fill their own buffer.
                    return firmwareVersion.ToString();
                }
            }
        }

        /// <summary>   Gets the frames per second.</summary>
        ///
        /// <returns>   The frames per second. </returns>
        public unsafe double FramesPerSecond
        {
            // Not an override, so it is reachable only through a FenmeNex2 reference. FrameTime_us
            // makes the same driver call without the lock and returns the raw microseconds.
            get
            {
                lock (this.lockableSharedData)
                {
                    // The driver reports the frame time in microseconds, and the rate is its
                    // reciprocal scaled to seconds. For example, 20000 us gives 1 / 20000 *
                    // 1000000 = 50 frames per second.
                    var ret = FenmeNexDLLImports.tl_camera_get_frame_time(
                        this.lockableSharedData.SDK2Camera,
                        out var frameTime_us);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_frame_time)
                            + " error: (Error Code " + ret + ")");
                    }

                    // The division is done in double, so a reported frame time of 0 yields
                    // positive infinity rather than an exception.
                    return 1.0 / frameTime_us * 1000000;
                }
            }
        }

        public override unsafe uint FramesPerTrigger_zeroForUnlimited
        {
            get
            {
                // Initialized because the driver takes it by ref. On success, the value the driver
                // writes replaces this 0.
                uint numberOfFramesPerTrigger = 0;
                var ret = FenmeNexDLLImports.tl_camera_get_frames_per_trigger_zero_for_unlimited(
                    this.lockableSharedData.SDK2Camera,
                    ref numberOfFramesPerTrigger);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_frames_per_trigger_zero_for_unlimited)
                        + " error: (Error Code " + ret + ")");
                }

                return numberOfFramesPerTrigger;
            }

            set
            {
                uint numberOfFramesPerTrigger = value;
                // The requested count is clamped into FramesPerTriggerRange rather than rejected,
                // so an out-of-range value is quietly replaced by the nearest bound. Each bound is
                // fetched from the driver on every comparison.
                if (numberOfFramesPerTrigger > this.FramesPerTriggerRange.Maximum)
                {
                    numberOfFramesPerTrigger = this.FramesPerTriggerRange.Maximum;
                }
                else if (numberOfFramesPerTrigger < this.FramesPerTriggerRange.Minimum)
                {
                    // With a reported range of 1 to 1000, a request of 5000 is sent as 1000 and a
                    // request of 0 is raised to 1. A requested 0 reaches the driver unchanged only
                    // when the driver's minimum is 0.
                    numberOfFramesPerTrigger = this.FramesPerTriggerRange.Minimum;
                }

                int ret = FenmeNexDLLImports.tl_camera_set_frames_per_trigger_zero_for_unlimited(
                    this.lockableSharedData.SDK2Camera,
                    numberOfFramesPerTrigger);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_set_frames_per_trigger_zero_for_unlimited)
                        + " error: (Error Code " + ret + ")");
                }

                // Raised only after the driver accepted the possibly clamped count. Listeners that
                // read the property back may see a value different from the one they set.
                this.RaisePropertyChanged(() => this.FramesPerTrigger_zeroForUnlimited);
            }
        }

        public override unsafe Range<uint> FramesPerTriggerRange
        {
            get
            {
                // The driver returns uint bounds directly, so unlike the int-based ranges no cast
                // is needed.
                int ret = FenmeNexDLLImports.tl_camera_get_frames_per_trigger_range(
                    this.lockableSharedData.SDK2Camera,
                    out uint framesPerTriggerMinValue,
                    out uint framesPerTriggerMaxValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_frames_per_trigger_range) + " error: (Error Code " + ret
                        + ")");
                }

                return new Range<uint>(framesPerTriggerMinValue, framesPerTriggerMaxValue);
            }
        }

        /// <summary>
        /// The frame time is returned exactly as the driver reports it, in microseconds.
        /// </summary>
        public override unsafe float FrameTime_us
        {
            get
            {
                // Makes the same driver call as FramesPerSecond, but this property takes no lock
                // and does no unit conversion.
                int ret = FenmeNexDLLImports.tl_camera_get_frame_time(
                    this.lockableSharedData.SDK2Camera,
                    out var frameTime_us);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_frame_time) + " error:  (Error Code "
                        + ret + ")");
                }

                return frameTime_us;
            }
        }

        public override unsafe uint Gain
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_gain(
                    this.lockableSharedData.SDK2Camera,
                    out int returnValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_gain) + " error: (Error Code " + ret
                        + ")");
                }

                return (uint)returnValue;
            }

            set
            {
                // The value is cast to int for the driver. This setter raises no property-changed
                // notification, so listeners are not told of the change by this class.
                var ret = FenmeNexDLLImports.tl_camera_set_gain(this.lockableSharedData.SDK2Camera, (int)value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_gain) + " error: (Error Code " + ret
                        + ")");
                }
            }
        }

        public override unsafe Range<uint> GainRange
        {
            get
            {
                // Gain bounds arrive from the driver as int and are cast to uint, like the other
                // int-based ranges.
                int ret = FenmeNexDLLImports.tl_camera_get_gain_range(
                    this.lockableSharedData.SDK2Camera,
                    out int minimum,
                    out int maximum);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_gain_range) + " error: (Error Code "
                        + ret + ")");
                }

                return new Range<uint>((uint)minimum, (uint)maximum);
            }
        }

        public override unsafe bool IsFrameRateControlEnabled
        {
            get
            {
                // Any non-zero flag from the driver counts as enabled, while the setter below
                // writes exactly 1 or 0.
                int ret = FenmeNexDLLImports.tl_camera_get_is_frame_rate_control_enabled(
                    this.lockableSharedData.SDK2Camera,
                    out int isEnabled);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_is_frame_rate_control_enabled) + " error: (Error Code " + ret
                        + ")");
                }

                return isEnabled != 0;
            }

            set
            {
                int ret = FenmeNexDLLImports.tl_camera_set_is_frame_rate_control_enabled(this.lockableSharedData.SDK2Camera, value ? 1 : 0);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_is_frame_rate_control_enabled) + " error: (Error Code " + ret
                        + ")");
                }

                this.RaisePropertyChanged(() => this.IsFrameRateControlEnabled);
            }
        }

        public override unsafe double FrameRateControlValue_fps
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_frame_rate_control_value(
                    this.lockableSharedData.SDK2Camera,
                    out double frameRate_fps);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_frame_rate_control_value) + " error: (Error Code " + ret
                        + ")");
                }

                return frameRate_fps;
            }

            set
            {
                // The value is sent without checking FrameRateControlValueRange_fps, unlike
                // FramesPerTrigger_zeroForUnlimited, which clamps. An out-of-range value passes
                // through to the driver unchanged.
                int ret = FenmeNexDLLImports.tl_camera_set_frame_rate_control_value(this.lockableSharedData.SDK2Camera, value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_frame_rate_control_value) + " error: (Error Code " + ret
                        + ")");
                }

                this.RaisePropertyChanged(() => this.FrameRateControlValue_fps);
            }
        }

        public override unsafe Range<double> FrameRateControlValueRange_fps
        {
            get
            {
                // Unlike the other ranges, these bounds stay as double and are returned unchanged.
                int ret = FenmeNexDLLImports.tl_camera_get_frame_rate_control_value_range(
                    this.lockableSharedData.SDK2Camera,
                    out double minimum,
                    out double maximum);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_frame_rate_control_value_range) + " error: (Error Code " + ret
                        + ")");
                }

                return new Range<double>(minimum, maximum);
            }
        }

        public override unsafe double ConvertGainToDecibels(int index)
        {
            // The index is passed to the driver unchanged and the decibel value it reports is
            // returned. No check against GainRange is made here.
            int ret = FenmeNexDLLImports.tl_camera_convert_gain_to_decibels(
                this.lockableSharedData.SDK2Camera,
                index,
                out double gain_dB);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_convert_gain_to_decibels) + " error: (Error Code " + ret
                    + ")");
            }

            return gain_dB;
        }

        public override unsafe uint HotPixelCorrectionThreshold
        {
            get
            {
                // Like the other int-backed settings, the threshold is cast to uint on read and to
                // int on write.
                var ret = FenmeNexDLLImports.tl_camera_get_hot_pixel_correction_threshold(
                    this.lockableSharedData.SDK2Camera,
                    out int returnValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_hot_pixel_correction_threshold) + " error: (Error Code "
                        + ret + ")");
                }

                return (uint)returnValue;
            }

            set
            {
                var ret = FenmeNexDLLImports.tl_camera_set_hot_pixel_correction_threshold(
                    this.lockableSharedData.SDK2Camera,
                    (int)value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_set_hot_pixel_correction_threshold) + " error: (Error Code "
                        + ret + ")");
                }

                this.RaisePropertyChanged(() => this.HotPixelCorrectionThreshold);
            }
        }

        public override unsafe Range<uint> HotPixelCorrectionThresholdRange
        {
            get
            {
                // Read without the lock; both int bounds are cast to uint.
                int ret = FenmeNexDLLImports.tl_camera_get_hot_pixel_correction_threshold_range(
                    this.lockableSharedData.SDK2Camera,
                    out int minimum,
                    out int maximum);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_hot_pixel_correction_threshold_range)
                        + " error: (Error Code " + ret + ")");
                }

                return new Range<uint>((uint)minimum, (uint)maximum);
            }
        }

        public override unsafe int ImageHeight_pixels
        {
            get
            {
                // Returned as int without a cast. Arm stores this value in imageHeightOrNull, and
                // the callback uses it to size every frame.
                int ret = FenmeNexDLLImports.tl_camera_get_image_height(
                    this.lockableSharedData.SDK2Camera,
                    out var imageHeight);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_image_height)
                        + " error:  (Error Code " + ret + ")");
                }

                return imageHeight;
            }
        }

        public override unsafe int ImageWidth_pixels
        {
            get
            {
                // Returned as int. Arm stores it in imageWidthOrNull, and the callback multiplies
                // it by the height to get the pixel count.
                int ret = FenmeNexDLLImports.tl_camera_get_image_width(
                    this.lockableSharedData.SDK2Camera,
                    out var imageWidth);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_image_width)
                        + " error:  (Error Code " + ret + ")");
                }

                return imageWidth;
            }
        }

        public override bool IsCoolingEnabled
        {
            // Both accessors throw and point the caller at IsCoolingSupported, which does query
            // the driver. Its answer does not change what these two accessors do.
            get => throw CreateNotSupportedException(nameof(this.IsCoolingSupported));

            set => throw CreateNotSupportedException(nameof(this.IsCoolingSupported));
        }

        public override unsafe bool IsCoolingSupported
        {
            get
            {
                // The driver's Boolean out value is returned unchanged.
                var ret = FenmeNexDLLImports.tl_camera_get_is_cooling_supported(
                    this.lockableSharedData.SDK2Camera,
                    out var isCoolingSupported);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_is_cooling_supported) + " error: (Error Code " + ret
                        + ")");
                }

                return isCoolingSupported;
            }
        }

        public override unsafe bool IsEEPSupported
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_is_eep_supported(
                    this.lockableSharedData.SDK2Camera,
                    out bool isEEPSupported);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_is_eep_supported)
                        + " error: (Error Code " + ret + ")");
                }

                return isEEPSupported;
            }
        }

        public override bool IsHardwareTriggerActive
        {
            // Both accessors throw without calling the driver; trigger behaviour is set through
            // OperationMode and TriggerPolarity.
            get => throw CreateNotSupportedException(nameof(this.IsHardwareTriggerActive));

            set => throw CreateNotSupportedException(nameof(this.IsHardwareTriggerActive));
        }

        public override unsafe bool IsHotPixelCorrectionEnabled
        {
            get
            {
                // Set to 0 first because it is passed by ref. Any non-zero value from the driver
                // reads as enabled.
                int isHotPixelCorrectionEnabled = 0;
                var ret = FenmeNexDLLImports.tl_camera_get_is_hot_pixel_correction_enabled(
                    this.lockableSharedData.SDK2Camera,
                    ref isHotPixelCorrectionEnabled);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_is_hot_pixel_correction_enabled) + " error: (Error Code "
                        + ret + ")");
                }

                return isHotPixelCorrectionEnabled != 0;
            }

            set
            {
                // The second lock on the same object is re-entrant, so it adds no extra exclusion.
                lock (this.lockableSharedData)
                {
                    lock (this.lockableSharedData)
                    {
                        var ret = FenmeNexDLLImports.tl_camera_set_is_hot_pixel_correction_enabled(
                            this.lockableSharedData.SDK2Camera,
                            value ? 1 : 0);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(
                                nameof(FenmeNex2) + ": "
                                + nameof(FenmeNexDLLImports.tl_camera_set_is_hot_pixel_correction_enabled)
                                + " error: (Error Code " + ret + ")");
                        }
                    }

                    // Raised while the lock is still held, so handlers run on the setter's thread
                    // with the camera lock taken. MaximumNumberOfFramesToQueue, by contrast,
                    // raises its notification after releasing the lock.
                    this.RaisePropertyChanged(() => this.IsHotPixelCorrectionEnabled);
                }
            }
        }

        public override unsafe bool IsLEDOn
        {
            get
            {
                // Initialized for the by-ref call. As with hot-pixel correction, any non-zero
                // result is treated as on.
                int ledOn = 0;
                int ret = FenmeNexDLLImports.tl_camera_get_is_led_on(this.lockableSharedData.SDK2Camera, ref ledOn);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_is_led_on)
                        + " error: (Error Code " + ret + ")");
                }

                return ledOn != 0;
            }

            set
            {
                lock (this.lockableSharedData)
                {
                    lock (this.lockableSharedData)
                    {
                        var ret = FenmeNexDLLImports.tl_camera_set_is_led_on(
                            this.lockableSharedData.SDK2Camera,
                            value ? 1 : 0);
                        if (ret != 0)
                        {
                            throw new InvalidOperationException(
                                nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_is_led_on)
                                + " error: (Error Code " + ret + ")");
                        }
                    }

                    // Like IsHotPixelCorrectionEnabled, the notification fires inside the lock,
                    // after the driver has accepted the write.
                    this.RaisePropertyChanged(() => this.IsLEDOn);
                }
            }
        }

        public override unsafe bool IsLEDSupported
        {
            get
            {
                var ret = FenmeNexDLLImports.tl_camera_get_is_led_supported(
                    this.lockableSharedData.SDK2Camera,
                    out var isLEDSupported);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_is_led_supported)
                        + " error: (Error Code " + ret + ")");
                }

                return isLEDSupported;
            }
        }

        public override bool IsNIRBoostEnabled
        {
            // The message names IsNIRBoostSupported, the member that queries the driver, as the
            // test for support.
            get => throw CreateNotSupportedException(nameof(this.IsNIRBoostSupported));

            set => throw CreateNotSupportedException(nameof(this.IsNIRBoostSupported));
        }

        public override unsafe bool IsNIRBoostSupported
        {
            get
            {
                var ret = FenmeNexDLLImports.tl_camera_get_is_nir_boost_supported(
                    this.lockableSharedData.SDK2Camera,
                    out var isNirBoostSupported);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_is_nir_boost_supported) + " error: (Error Code " + ret
                        + ")");
                }

                return isNirBoostSupported;
            }
        }

        public override bool IsTapBalanceEnabled
        {
            get => throw CreateNotSupportedException(nameof(this.IsTapBalanceSupported));

            set => throw CreateNotSupportedException(nameof(this.IsTapBalanceSupported));
        }

        /// <summary>
        /// Whether tap balance is available is answered by the driver, even though the tap
        /// properties themselves always throw.
        /// </summary>
        public override bool IsTapBalanceSupported => this.GetIsTapsSupported(Taps.DualTap);

        /// <summary>   Gets a value indicating whether the camera discards older frames if a new frame arrives before an
        ///             older frame has been returned by GetPendingImage. </summary>
        /// <value> True if is use only latest pending image, false if not. </value>
        public override bool IsUsingOnlyLatestPendingImage
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    return this.lockableSharedData.IsUseOnlyLatestPendingImageRequested;
                }
            }

            // Setting the same value returns early, so no property-changed event is raised.
            set
            {
                lock (this.lockableSharedData)
                {
                    if (this.lockableSharedData.IsUseOnlyLatestPendingImageRequested == value)
                    {
                        return; // Nothing to do here.
                    }

                    this.lockableSharedData.IsUseOnlyLatestPendingImageRequested = value;
                    this.RaisePropertyChanged(() => this.IsUsingOnlyLatestPendingImage);
                }
            }
        }

        /// <summary>
        /// True only when the driver names the colour-correction output space exactly "XYZ". Any
        /// other name, including an empty one, gives false.
        /// </summary>
        public override unsafe bool IsXyz
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // No buffer length is passed to the driver for this query, unlike Model and
                    // Name, which pass their builder capacity.
                    var ccmColorSpaceName = new StringBuilder(4096);
                    int ret = FenmeNexDLLImports.tl_camera_get_camera_color_correction_matrix_output_color_space(
                        this.lockableSharedData.SDK2Camera,
                        ccmColorSpaceName);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(
                                FenmeNexDLLImports.tl_camera_get_camera_color_correction_matrix_output_color_space)
                            + " error: (Error Code " + ret + ")");
                    }

                    // C# string equality is ordinal and case-sensitive, so 'xyz' or 'XYZ ' gives
                    // false.
                    return ccmColorSpaceName.ToString() == "XYZ";
                }
            }
        }

        public override int MaximumNumberOfFramesToQueue
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    return this.lockableSharedData.MaximumNumberOfFramesToQueue;
                }
            }

            // A value below 1 is rejected because the callback frees frames down to this maximum
            // minus one before adding. A maximum of 0 would have nothing left to keep.
            set
            {
                // Checked before taking the lock, so a rejected value such as 0 throws without
                // touching the shared state.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "FenmeNex: The maximum number of queued frames must be one or more.");
                }

                lock (this.lockableSharedData)
                {
                    if (this.lockableSharedData.MaximumNumberOfFramesToQueue == value)
                    {
                        return;
                    }

                    this.lockableSharedData.MaximumNumberOfFramesToQueue = value;
                }

                // The change notification is raised outside the lock, and only when the value
                // actually changed.
                this.RaisePropertyChanged(() => this.MaximumNumberOfFramesToQueue);
            }
        }

        public override unsafe string Model
        {
            get
            {
                // The same constant sizes the builder and is passed as the length argument, as in
                // Name and SerialNumber.
                const int Length = 1024;
                var model = new StringBuilder(Length);
                var ret = FenmeNexDLLImports.tl_camera_get_model(this.lockableSharedData.SDK2Camera, model, Length);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_model) + " error: (Error Code " + ret
                        + ")");
                }

                return model.ToString();
            }
        }

        public override unsafe string Name
        {
            get
            {
                const int Length = 1024;
                var name = new StringBuilder(Length);
                var ret = FenmeNexDLLImports.tl_camera_get_name(this.lockableSharedData.SDK2Camera, name, Length);

                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_name) + " error: (Error Code " + ret
                        + ")");
                }

                return name.ToString();
            }

            set
            {
                // The string is passed through without any check here, and this setter raises no
                // property-changed notification.
                var ret = FenmeNexDLLImports.tl_camera_set_name(this.lockableSharedData.SDK2Camera, value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_name) + " error: (Error Code " + ret
                        + ")");
                }
            }
        }

        public override int NumberOfImageBuffers_sdkLevel
        {
            // Both accessors throw without calling the driver.
            get => throw CreateNotSupportedException(nameof(this.NumberOfImageBuffers_sdkLevel));

            set => throw CreateNotSupportedException(nameof(this.NumberOfImageBuffers_sdkLevel));
        }

        public override unsafe OperationMode OperationMode
        {
            get
            {
                // Read and written without the lock. The getter returns the driver's enum value
                // directly.
                int ret = FenmeNexDLLImports.tl_camera_get_operation_mode(
                    this.lockableSharedData.SDK2Camera,
                    out var operationMode);
                if (ret != 0)
                {
                    // Operation mode is read and written without the lock. Arm reads it under the
                    // lock into the armed snapshot.
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_operation_mode)
                        + " error: (Error Code " + ret + ")");
                }

                return operationMode;
            }

            set
            {
                // Changing the mode here does not update armedOperationMode. IssueSoftwareTrigger
                // keeps acting on the mode from the last Arm until Arm runs again.
                int ret = FenmeNexDLLImports.tl_camera_set_operation_mode(
                    this.lockableSharedData.SDK2Camera,
                    value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_operation_mode) + " error: (Error Code "
                        + ret + ")");
                }
            }
        }

        /// <summary>
        /// The ROI is exchanged with the driver as inclusive corners, while this type uses an
        /// origin and a size. For example, corners 10 and 109 give a width of 109 - 10 + 1 = 100.
        /// </summary>
        public override unsafe ROIAndBin ROIAndBin
        {
            // This property was introduced to make ROI and Bin parameters easier to manage with fewer SDK accesses.
            get
            {
                // All four corners start at 0 because the driver fills them by ref.
                int upperLeftX = 0;
                int lowerRightX = 0;
                int upperLeftY = 0;
                int lowerRightY = 0;
                int ret = FenmeNexDLLImports.tl_camera_get_roi(
                    this.lockableSharedData.SDK2Camera,
                    ref upperLeftX,
                    ref upperLeftY,
                    ref lowerRightX,
                    ref lowerRightY);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_roi) + " error: (Error Code " + ret
                        + ")");
                }

                ROIAndBin result;
                // Origins are cast from int to uint directly. The sizes below add one because both
                // corners are inclusive, so equal corners of 0 and 0 still give a width of 1.
                result.ROIOriginX_pixels = (uint)upperLeftX;
                result.ROIOriginY_pixels = (uint)upperLeftY;
                result.ROIWidth_pixels = (uint)(lowerRightX - upperLeftX + 1);
                result.ROIHeight_pixels = (uint)(lowerRightY - upperLeftY + 1);
                // Binning is read through two more driver calls, so the returned value is not one
                // atomic snapshot.
                result.BinX = this.BinX;
                result.BinY = this.BinY;
                return result;
            }

            set
            {
                // The setter holds the lock across all three writes, while the getter above reads
                // without it.
                lock (this.lockableSharedData)
                {
                    // Every component is checked against int.MaxValue before any call. Nothing is
                    // sent if a value would wrap when cast to int.
                    if (value.BinX > int.MaxValue || value.BinY > int.MaxValue || value.ROIOriginX_pixels > int.MaxValue
                        || value.ROIOriginY_pixels > int.MaxValue || value.ROIWidth_pixels > int.MaxValue
                        || value.ROIHeight_pixels > int.MaxValue)
                    {
                        throw new InvalidOperationException(
                            "data out of range."); // Such large values are not supported.
                    }

                    // Binning is set before the ROI, so the ROI is checked against the new
                    // binning. A failure partway leaves the earlier settings applied.
                    int ret = FenmeNexDLLImports.tl_camera_set_binx(
                        this.lockableSharedData.SDK2Camera,
                        (int)value.BinX);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_binx) + " error: (Error Code "
                            + ret + ")");
                    }

                    ret = FenmeNexDLLImports.tl_camera_set_biny(
                        this.lockableSharedData.SDK2Camera,
                        (int)value.BinY);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_biny) + " error: (Error Code "
                            + ret + ")");
                    }

                    // Origin plus size minus one gives the inclusive lower-right corner. An origin
                    // of 10 with a width of 100 gives 109.
                    ret = FenmeNexDLLImports.tl_camera_set_roi(
                        this.lockableSharedData.SDK2Camera,
                        (int)value.ROIOriginX_pixels,
                        (int)value.ROIOriginY_pixels,
                        (int)(value.ROIOriginX_pixels + value.ROIWidth_pixels) - 1,
                        (int)(value.ROIOriginY_pixels + value.ROIHeight_pixels) - 1);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_roi) + " error: (Error Code " + ret
                            + ")");
                    }
                }

                // Raised after the lock is released, and only when binning and ROI were all
                // accepted. A throw at any step skips it.
                this.RaisePropertyChanged(() => this.ROIAndBin);
            }
        }

        public override unsafe Range<uint> ROIOriginXRange
        {
            get
            {
                // All eight bounds are fetched, but only the x bounds are used for this property.
                int retVal = FenmeNexDLLImports.tl_camera_get_roi_range(
                    this.lockableSharedData.SDK2Camera,
                    out int upper_left_x_min,
                    out int upper_left_y_min,
                    out int lower_right_x_min,
                    out int lower_right_y_min,
                    out int upper_left_x_max,
                    out int upper_left_y_max,
                    out int lower_right_x_max,
                    out int lower_right_y_max);

                if (retVal != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_roi_range)
                        + " error: (Error Code " + retVal + ")");
                }

                // The maximum origin is taken as the largest lower-right x minus the smallest
                // lower-right x.
                return new Range<uint>((uint)upper_left_x_min, (uint)(lower_right_x_max - lower_right_x_min));
            }
        }

        public override unsafe Range<uint> ROIOriginYRange
        {
            get
            {
                // As for ROIOriginXRange, all eight bounds are fetched and only the y bounds are
                // used.
                int retVal = FenmeNexDLLImports.tl_camera_get_roi_range(
                    this.lockableSharedData.SDK2Camera,
                    out int upper_left_x_min,
                    out int upper_left_y_min,
                    out int lower_right_x_min,
                    out int lower_right_y_min,
                    out int upper_left_x_max,
                    out int upper_left_y_max,
                    out int lower_right_x_max,
                    out int lower_right_y_max);

                if (retVal != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_roi_range)
                        + " error: (Error Code " + retVal + ")");
                }

                // The maximum origin is taken as the largest lower-right y minus the smallest
                // lower-right y, the same as for x.
                return new Range<uint>((uint)upper_left_y_min, (uint)(lower_right_y_max - lower_right_y_min));
            }
        }

        public override unsafe uint SensorHeight_pixels
        {
            get
            {
                // Arm snapshots ImageWidth_pixels and ImageHeight_pixels, not these sensor sizes,
                // when sizing frames.
                int ret = FenmeNexDLLImports.tl_camera_get_sensor_height(
                    this.lockableSharedData.SDK2Camera,
                    out int sensorSizeH_pixels);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_sensor_height)
                        + " error: (Error Code " + ret + ")");
                }

                return (uint)sensorSizeH_pixels;
            }
        }

        public override unsafe float SensorPixelHeight_um
        {
            get
            {
                // The driver value is cast to float on return.
                int ret = FenmeNexDLLImports.tl_camera_get_pixel_height(
                    this.lockableSharedData.SDK2Camera,
                    out var pixelHeight_um);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_pixel_height)
                        + " error: (Error Code " + ret + ")");
                }

                return (float)pixelHeight_um;
            }
        }

        public override unsafe uint SensorPixelSize_bytes
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // A locked read; the int byte count is cast to uint.
                    int ret = FenmeNexDLLImports.tl_camera_get_sensor_pixel_size_bytes(
                        this.lockableSharedData.SDK2Camera,
                        out int pixel_size_bytes);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_sensor_pixel_size_bytes) + " error: (Error Code " + ret
                            + ")");
                    }

                    return (uint)pixel_size_bytes;
                }
            }
        }

        public override unsafe float SensorPixelWidth_um
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_sensor_pixel_width(
                    this.lockableSharedData.SDK2Camera,
                    out var pixelWidth_um);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_sensor_pixel_width)
                        + " error: (Error Code " + ret + ")");
                }

                return (float)pixelWidth_um;
            }
        }

        public override unsafe uint SensorReadoutTime_ns
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // A locked read of an int in nanoseconds, cast to uint on return.
                    int ret = FenmeNexDLLImports.tl_camera_get_sensor_readout_time(
                        this.lockableSharedData.SDK2Camera,
                        out int sensorReadoutTime_ns);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_sensor_readout_time) + " error: (Error Code " + ret
                            + ")");
                    }

                    return (uint)sensorReadoutTime_ns;
                }
            }
        }

        public override unsafe uint SensorWidth_pixels
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_sensor_width(
                    this.lockableSharedData.SDK2Camera,
                    out int sensorSizeW_pixels);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_sensor_width)
                        + " error: (Error Code " + ret + ")");
                }

                return (uint)sensorSizeW_pixels;
            }
        }

        public override unsafe string SerialNumber
        {
            get
            {
                const int Length = 1024;
                var serialNumber = new StringBuilder(Length);
                // The 1024 capacity is passed as the buffer length, as in Model and Name.
                var ret = FenmeNexDLLImports.tl_camera_get_serial_number(
                    this.lockableSharedData.SDK2Camera,
                    serialNumber,
                    Length);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_serial_number) + " error: (Error Code " + ret + ")");
                }

                return serialNumber.ToString();
            }
        }

        public override Taps Taps
        {
            // Taps, TapsIndex, TapsIndexRange and TapsValue all throw. The first two name
            // GetIsTapsSupported as the test, and the last two name themselves.
            get => throw CreateNotSupportedException(nameof(this.GetIsTapsSupported));

            set => throw CreateNotSupportedException(nameof(this.GetIsTapsSupported));
        }

        public override int TapsIndex
        {
            get => throw CreateNotSupportedException(nameof(this.GetIsTapsSupported));

            set => throw CreateNotSupportedException(nameof(this.GetIsTapsSupported));
        }

        public override Range<int> TapsIndexRange => throw CreateNotSupportedException(nameof(this.TapsIndexRange));

        public override int TapsValue
        {
            get => throw CreateNotSupportedException(nameof(this.TapsValue));

            set => throw CreateNotSupportedException(nameof(this.TapsValue));
        }

        public override unsafe TriggerPolarity TriggerPolarity
        {
            get
            {
                // The enum is read and written directly. The setter raises no property-changed
                // notification.
                int ret = FenmeNexDLLImports.tl_camera_get_trigger_polarity(
                    this.lockableSharedData.SDK2Camera,
                    out var triggerPolarity);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_trigger_polarity)
                        + " error: (Error Code " + ret + ")");
                }

                return triggerPolarity;
            }

            set
            {
                var ret = FenmeNexDLLImports.tl_camera_set_trigger_polarity(
                    this.lockableSharedData.SDK2Camera,
                    value);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_trigger_polarity)
                        + " error: (Error Code " + ret + ")");
                }
            }
        }

        #endregion

        #region Properties

        private unsafe uint BinX
        {
            get
            {
                // Private, with no setter. Binning is written only through the ROIAndBin setter,
                // and this getter is read only by the ROIAndBin getter.
                int ret = FenmeNexDLLImports.tl_camera_get_binx(this.lockableSharedData.SDK2Camera, out int returnValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_binx) + " error: (Error Code " + ret
                        + ")");
                }

                return (uint)returnValue;
            }
        }

        private unsafe uint BinY
        {
            get
            {
                int ret = FenmeNexDLLImports.tl_camera_get_biny(this.lockableSharedData.SDK2Camera, out int returnValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_biny) + " error: (Error Code " + ret
                        + ")");
                }

                return (uint)returnValue;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The callback is replaced under the lock. Passing null turns text responses off, because
        /// InvokeTextCallback uses a null-conditional call.
        /// </summary>
        public override void _SetReservedCommandCallBack(Action<string, int> reservedCommandCallback)
        {
            // Taking the lock orders this swap against InternalCommand, which holds the same lock
            // while it gathers responses.
            lock (this.lockableSharedData)
            {
                this.managedTextCallBack = reservedCommandCallback;
            }
        }

        /// <summary>
        /// Arm records the operation mode, image size and bit depth under the lock before arming.
        /// The SDK-thread callback and IssueSoftwareTrigger read these snapshots instead of
        /// querying the driver per frame.
        /// </summary>
        public override unsafe void Arm()
        {
            // Frames still queued from an earlier acquisition are discarded, so the first frame
            // delivered after arming belongs to this run.
            this.FreeAllButGivenNumberOfFrames(0); // This could take a moment, and all of that allocated memory will need to be freed.

            // get copies of the camera's settings for the callback thread and IssueSoftwareTrigger

            lock (this.lockableSharedData)
            {
                // Each of these four reads is a separate driver call made under the lock; BitDepth
                // takes the same lock again re-entrantly.
                this.armedOperationMode = this.OperationMode;
                this.imageWidthOrNull = this.ImageWidth_pixels;
                this.imageHeightOrNull = this.ImageHeight_pixels;
                // BitDepth is uint, so this cast reverses the cast made in its getter.
                this.bitDepthOrNull = (int)this.BitDepth;

                // The delegate is kept in a field so it stays reachable for the garbage collector
                // while native code holds it as a function pointer. Without it the callback could
                // be collected while the camera is armed.
                this.frameAvailableCallback = this.NotificationCallBack_invokedOnSDKThread;

                // Context is null, so the callback's context argument carries nothing.
                int ret = FenmeNexDLLImports.tl_camera_set_frame_available_callback(
                    this.lockableSharedData.SDK2Camera,
                    this.frameAvailableCallback,
                    null);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_frame_available_callback)
                        + " error: (Error Code " + ret + ")");
                }

                // The number of frames the native driver buffers for this acquisition is passed as
                // the second argument.
                ret = FenmeNexDLLImports.tl_camera_arm(this.lockableSharedData.SDK2Camera, 2);
                // If arming fails, the snapshots and the callback registered above stay in place,
                // and base.Arm is skipped.
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_arm) + " error: (Error Code " + ret + ")");
                }

                // The base class is marked as armed only after the native arm succeeds, so a
                // failure leaves the base state disarmed.
                base.Arm();
            }
        }

        /// <summary>
        /// Disarm is also called from the constructor so that every newly opened camera starts from
        /// a known stopped state.
        /// </summary>
        public override unsafe void Disarm()
        {
            // The message is written before the driver call, so it appears even if disarming then
            // throws.
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex: Camera stopped.");
            }

            // Disarm takes no lock, unlike Arm, so its driver calls and the clearing of the
            // snapshots are not ordered against the frame callback's locked section.
            int ret = FenmeNexDLLImports.tl_camera_disarm(this.lockableSharedData.SDK2Camera);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_disarm) + " error: (Error Code " + ret + ")");
            }

            // The native callback is detached after disarming, so the driver holds no pointer to
            // the delegate once capture stops.
            ret = FenmeNexDLLImports.tl_camera_set_frame_available_callback(
                this.lockableSharedData.SDK2Camera,
                null,
                null);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_frame_available_callback)
                    + " error: (Error Code " + ret + ")");
            }

            // Clearing the snapshots makes any callback still in flight return without queueing a
            // frame.
            this.imageWidthOrNull = null;
            this.imageHeightOrNull = null;
            this.bitDepthOrNull = null;

            // Reached only if both driver calls succeeded. A throw above leaves the snapshots set
            // and base.Disarm not called.
            base.Disarm();
        }

        public override double GetBandwidth_bytesPerSecond()
        {
            // Throws without calling the driver; the message names this method.
            throw CreateNotSupportedException(nameof(this.GetBandwidth_bytesPerSecond));
        }

        /// <summary>
        /// Returns a freshly allocated 3x3 matrix of 9 floats as filled in by the driver.
        /// </summary>
        public override unsafe float[] GetCameraColorCorrectionMatrix()
        {
            var buffer = new float[3 * 3];
            lock (this.lockableSharedData)
            {
                var ret = FenmeNexDLLImports.tl_camera_get_color_correction_matrix(this.lockableSharedData.SDK2Camera, buffer);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_color_correction_matrix) + " error: (Error Code " + ret
                        + ")");
                }
            }

            // Returned after the lock is released. The array is allocated per call, so each caller
            // gets its own copy.
            return buffer;
        }

        /// <summary>
        /// Returns a new 9-element buffer holding the driver's default white-balance matrix.
        /// </summary>
        public override unsafe float[] GetDefaultWhiteBalanceMatrix()
        {
            var buffer = new float[3 * 3];
            lock (this.lockableSharedData)
            {
                // Same pattern as the colour-correction matrix: a new nine-element array filled by
                // the driver under the lock.
                var ret = FenmeNexDLLImports.tl_camera_get_default_white_balance_matrix(this.lockableSharedData.SDK2Camera, buffer);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_get_default_white_balance_matrix) + " error: (Error Code " + ret
                        + ")");
                }

                return buffer;
            }
        }

        /// <summary>
        /// ReadoutSpeed20MHz and ReadoutSpeed40MHz are always reported as unsupported without
        /// asking the driver. Only FPS30 and FPS50 are queried, and any other value throws.
        /// </summary>
        public override unsafe bool GetIsDataRateSupported(DataRate dataRate)
        {
            switch (dataRate)
            {
                case DataRate.ReadoutSpeed20MHz:
                    return false;
                case DataRate.ReadoutSpeed40MHz:
                    return false;
                case DataRate.FPS30:
                case DataRate.FPS50:
                    // FPS30 and FPS50 share this query. The dataRate argument is passed on, so the
                    // driver sees which of the two was asked about.
                    int ret = FenmeNexDLLImports.tl_camera_get_is_data_rate_supported(
                        this.lockableSharedData.SDK2Camera,
                        dataRate,
                        out var isSupported);
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": "
                            + nameof(FenmeNexDLLImports.tl_camera_get_is_data_rate_supported) + " error: (Error Code " + ret
                            + ")");
                    }

                    return isSupported;
                default:
                    // Any other value, such as an integer cast to DataRate that names no member,
                    // throws instead of returning false.
                    throw new ArgumentOutOfRangeException(nameof(dataRate), dataRate, "Unexpected data rate enumeration value.");
            }
        }

        /// <summary>
        /// Support is fixed here rather than queried. Software, hardware and bulb triggering are
        /// accepted, Reserved1 and Reserved2 are not, and any unlisted value throws
        /// ArgumentException.
        /// </summary>
        public override bool GetIsOperationModeSupported(OperationMode operationMode)
        {
            switch (operationMode)
            {
                case OperationMode.SoftwareTriggered:
                    return true;
                case OperationMode.HardwareTriggered:
                    return true;
                case OperationMode.Bulb:
                    return true;
                case OperationMode.Reserved1:
                    return false;
                case OperationMode.Reserved2:
                    return false;
                default:
                    // Throws ArgumentException here, not the ArgumentOutOfRangeException used by
                    // GetIsDataRateSupported. For example, (OperationMode)42 gives 'FenmeNex2:
                    // GetIsOperationModeSupported: Operation mode 42 not expected.'
                    throw new ArgumentException(
                        string.Format(
                            "{0}: {1}: Operation mode {2} not expected.",
                            nameof(FenmeNex2),
                            nameof(this.GetIsOperationModeSupported),
                            operationMode));
            }
        }

        public override unsafe bool GetIsTapsSupported(Taps tap)
        {
            // In this import the out value comes before the tap argument. IsTapBalanceSupported
            // calls this method with Taps.DualTap.
            int ret = FenmeNexDLLImports.tl_camera_get_is_taps_supported(
                this.lockableSharedData.SDK2Camera,
                out var isSupported,
                tap);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_is_taps_supported) + " error: (Error Code " + ret
                    + ")");
            }

            return isSupported;
        }

        public override unsafe double GetMeasuredFrameRate()
        {
            lock (this.lockableSharedData)
            {
                // A locked read that returns the driver's double unchanged.
                var ret = FenmeNexDLLImports.tl_camera_get_measured_frame_rate(
                    this.lockableSharedData.SDK2Camera,
                    out double returnValue);
                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_measured_frame_rate)
                        + " error: (Error Code " + ret + ")");
                }

                return returnValue;
            }
        }

        public override unsafe void GetROIRange(
            out uint upper_left_x_min,
            out uint upper_left_x_max,
            out uint upper_left_y_min,
            out uint upper_left_y_max,
            out uint lower_right_x_min,
            out uint lower_right_x_max,
            out uint lower_right_y_min,
            out uint lower_right_y_max)
        {
            // The driver's out parameters are received in the order named here. They are then
            // assigned to the differently ordered out parameters of this method by name.
            int ret = FenmeNexDLLImports.tl_camera_get_roi_range(
                this.lockableSharedData.SDK2Camera,
                out int ulXMin,
                out int ulYMin,
                out int lrXMin,
                out int lrYMin,
                out int ulXMax,
                out int ulYMax,
                out int lrXMax,
                out int lrYMax);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_get_roi_range) + " error: (Error Code " + ret
                    + ")");
            }

            // Each int bound is reinterpreted as uint without a sign check.
            upper_left_x_min = (uint)ulXMin;
            upper_left_y_min = (uint)ulYMin;
            lower_right_x_min = (uint)lrXMin;
            lower_right_y_min = (uint)lrYMin;

            upper_left_x_max = (uint)ulXMax;
            upper_left_y_max = (uint)ulYMax;
            lower_right_x_max = (uint)lrXMax;
            lower_right_y_max = (uint)lrYMax;
        }

        /// <summary>
        /// Splits the text on Environment.NewLine and sends each non-blank line to the device as a
        /// separate command. It then passes all the responses together to the registered text
        /// callback.
        /// </summary>
        public override unsafe void InternalCommand(string commands)
        {
            // The full, unsplit text is logged, including any blank lines.
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex2: Setting text command '" + commands + "'.");
            }

            // Gathers every response across the loop. It is read only after the loop has finished
            // without a throw.
            var compositeResponse = new StringBuilder(4096);
            lock (this.lockableSharedData)
            {
                // Each line is sent under the lock, so no other camera access can interleave with
                // a multi-line command sequence.
                foreach (var command in commands.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    // Split keeps empty entries, so blank or whitespace-only lines reach this
                    // test. They are skipped without sending anything or adding a response line.
                    // Text separated only by '\n', where Environment.NewLine is '\r\n', stays one
                    // command.
                    if (string.IsNullOrWhiteSpace(command))
                    {
                        continue;
                    }

                    var response = new StringBuilder(4096);
                    // The 4096 length passed matches the builder's capacity. A fresh builder per
                    // command keeps each response separate.
                    int ret = FenmeNexDLLImports._internal_command(
                        this.lockableSharedData.SDK2Camera,
                        command,
                        response,
                        4096);
                    // A failing command throws out of the loop. Commands sent before it stay
                    // applied, and the text callback receives none of their responses.
                    if (ret != 0)
                    {
                        throw new InvalidOperationException(
                            nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports._internal_command) + " error: (Error Code "
                            + ret + ")");
                    }

                    // A 100 ms pause follows each command before the next is sent. A sequence of 5
                    // commands therefore holds the lock for at least half a second.
                    Thread.Sleep(100);
                    // Each response is followed by CRLF, so the callback receives one line per
                    // command in the order the commands were sent.
                    compositeResponse.Append(response + "\r\n");
                }
            }

            // The callback is posted to the dispatcher rather than invoked inline, so it runs on
            // the dispatcher's thread after the lock has been released.
            this.Dispatcher.BeginInvoke(
                new Action(() => { this.InvokeTextCallback(compositeResponse.ToString(), 0); }));
        }

        public override unsafe void IssueSoftwareTrigger()
        {
            // Logged on every call, before the mode check, so it also appears when no trigger is
            // sent.
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex: Camera started.");
            }

            lock (this.lockableSharedData)
            {
                int ret = 0;
                // A trigger is sent only when the camera was armed in software-triggered mode. In
                // other modes the call does nothing and reports success, because ret stays 0.
                if (this.armedOperationMode == OperationMode.SoftwareTriggered)
                {
                    // Sent under the lock, which orders it against Arm's snapshot and the frame
                    // callback's queueing.
                    ret = FenmeNexDLLImports.tl_camera_issue_software_trigger(this.lockableSharedData.SDK2Camera);
                }

                if (ret != 0)
                {
                    throw new InvalidOperationException(
                        nameof(FenmeNex2) + ": "
                        + nameof(FenmeNexDLLImports.tl_camera_issue_software_trigger) + " error: (Error Code " + ret + ")");
                }
            }
        }

        public override unsafe void SetIsEEPEnabled(bool isEnabled)
        {
            // Sends 1 or 0 and raises no property-changed notification. EEPStatus is the matching
            // read.
            var ret = FenmeNexDLLImports.tl_camera_set_is_eep_enabled(
                this.lockableSharedData.SDK2Camera,
                isEnabled ? 1 : 0);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports.tl_camera_set_is_eep_enabled) + " error: (Error Code "
                    + ret + ")");
            }
        }

        /// <summary>
        /// The width and height are passed straight to the driver's image-size override without
        /// checks here.
        /// </summary>
        public unsafe void SetMidgradeImageSize(int width, int height)
        {
            // Not an override, so only callers holding a FenmeNex2 reference can reach it. The two
            // values go to the driver as given.
            var ret = FenmeNexDLLImports._set_image_size_overrides(this.lockableSharedData.SDK2Camera, width, height);
            if (ret != 0)
            {
                throw new InvalidOperationException(
                    nameof(FenmeNex2) + ": " + nameof(FenmeNexDLLImports._set_image_size_overrides) + " error: (Error Code " + ret
                     + ")");
            }
        }

        /// <summary>
        /// Parameters are always read live from the driver, and this operation always throws
        /// NotSupportedException.
        /// </summary>
        public override void UpdateParameters() { throw CreateNotSupportedException(nameof(this.UpdateParameters)); }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the message for an unsupported feature. When a name is given, it is appended as
        /// the member a caller can use to test for support.
        /// </summary>
        [NotNull]
        private static NotSupportedException CreateNotSupportedException([NotNull] string isSupportedStringOrNull)
        {
            // A null or empty argument leaves only this first sentence in the message.
            var message = "This operation is not supported for this camera.";
            if (!string.IsNullOrEmpty(isSupportedStringOrNull))
            {
                // For nameof(this.IsCoolingSupported), the result ends with: Use
                // 'IsCoolingSupported' to test whether it is supported.
                message += " Use '" + isSupportedStringOrNull + "' to test whether it is supported.";
            }

            return new NotSupportedException(message);
        }

        /// <summary>
        /// Skips the callback once the camera is disposed, because a posted invocation can run
        /// after Dispose.
        /// </summary>
        private void InvokeTextCallback([NotNull] string text, int context)
        {
            // IsDisposed is checked when the posted work runs on the dispatcher thread, not when
            // InternalCommand posted it.
            if (this.IsDisposed)
            {
                return;
            }

            // Read without the lock, so the callback used is whichever one is registered when this
            // runs, which can differ from the one set when the command was sent.
            this.managedTextCallBack?.Invoke(text, context);
        }

        /// <summary>
        /// Runs on a native driver thread for every delivered frame. The dimensions and bit depth
        /// are those captured in Arm, so a frame arriving after Disarm has cleared them is dropped
        /// rather than sized from stale or live settings.
        /// </summary>
        private unsafe void NotificationCallBack_invokedOnSDKThread(
            void* sender,
            ushort* imageBuffer,
            uint frame_count,
            byte* metadata,
            int metadata_size_in_bytes,
            void* context)
        {
            // Each field is read once into a local so that a concurrent Disarm cannot clear one of
            // them between the null check and its use.
            int? imageWidthOrNullCopy = this.imageWidthOrNull;
            int? imageHeightOrNullCopy = this.imageHeightOrNull;
            int? bitDepthOrNullCopy = this.bitDepthOrNull;

            // All three values must be present. If any one has been cleared, the frame is dropped
            // before any pixel is copied.
            if (!imageWidthOrNullCopy.HasValue || !imageHeightOrNullCopy.HasValue || !bitDepthOrNullCopy.HasValue)
            {
                return;
            }

            // The pixel count comes from the armed width times height, for example 1920 x 1080 =
            // 2073600 values. The native buffer is read for exactly that many 16-bit pixels, so it
            // must match the size in effect when Arm ran.
            int pixelCountToCopy = imageWidthOrNullCopy.Value * imageHeightOrNullCopy.Value;
            // The array is requested from the base class's reusableImageData with the exact pixel
            // count. The loop below fills indices 0 to pixelCountToCopy - 1.
            var arrayCopy = this.reusableImageData.GetArray(pixelCountToCopy);

            // The native buffer is copied out before the lock is taken, so the driver's memory is
            // not referenced after the callback returns.
            for (int pixelIndex = 0; pixelIndex < pixelCountToCopy; ++pixelIndex)
            {
                arrayCopy[pixelIndex] = imageBuffer[pixelIndex];
            }

            // Exceptions must be silenced since callback thread is a native thread.
            string exceptionMessageOrNull = null;
            // Both strings start null and only the catch sets them.
            string exceptionStackTraceOrNull = null;
            try
            {
                // An exception thrown out of this callback would escape onto a native thread.
                // Everything past this point is caught and turned into a diagnostics message
                // instead.
                lock (this.lockableSharedData)
                {
                    // Disposal may have completed while the copy ran. The check is made under the
                    // same lock Dispose holds, so no frame is queued into a disposed camera.
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    // Every frame is labelled ImageDataFormat.MonoChrome here, with the bit depth
                    // taken from the Arm snapshot rather than from a live BitDepth read.
                    var imageData = new ImageDataUShort1D(
                        arrayCopy,
                        imageWidthOrNullCopy.Value,
                        imageHeightOrNullCopy.Value,
                        bitDepthOrNullCopy.Value,
                        ImageDataFormat.MonoChrome);

                    // This keeps the queue at no more than MaximumNumberOfFramesToQueue after the
                    // add. With a maximum of 1, every queued frame is freed so the new frame
                    // replaces it; with a maximum of 3 and 3 queued, the oldest excess is freed
                    // down to 2 first.
                    if (this.NumberOfQueuedFrames > this.MaximumNumberOfFramesToQueue - 1)
                    {
                        this.FreeAllButGivenNumberOfFrames(
                            this.MaximumNumberOfFramesToQueue - 1); // Free one frame to prepare for the new one.
                    }

                    // The driver's frame_count is stored with the frame, and the remaining three
                    // constructor arguments are null.
                    var newFrame = new Frame(imageData, frame_count, null, null, null);

                    this.imageFramesCollection.TryAdd(newFrame);
                    // The frame count is posted as a work item so that consumers waiting on the
                    // queue are signalled about the new frame.
                    this.workQueueFrameIndication.TryAdd(frame_count, int.MaxValue);
                }
            }
            catch (Exception e)
            {
                // Message holds the short text, and ToString holds the full text including the
                // stack trace. Both go to the diagnostics event.
                exceptionMessageOrNull = e.Message;
                exceptionStackTraceOrNull = e.ToString();
            }
            finally
            {
                // The message is raised in finally, outside the catch, so the early return for a
                // disposed camera reports nothing.
                if (exceptionMessageOrNull != null || exceptionStackTraceOrNull != null)
                {
                    // Raised on the driver's thread after the lock is released, so handlers run
                    // outside the camera lock and off the dispatcher.
                    this.RaiseOnDiagnosticsMessage(this, exceptionMessageOrNull, exceptionStackTraceOrNull);
                }
            }
        }

        /// <summary>
        /// The finalizer closes the native camera if Dispose was not called.
        /// </summary>
        ~FenmeNex2()
        {
            unsafe
            {
                // The close result is discarded here, and the finalizer takes no lock before
                // closing.
                if (this.lockableSharedData != null)
                {
                    FenmeNexDLLImports.tl_camera_close_camera(this.lockableSharedData.SDK2Camera);
                }
            }
        }

        #endregion
    }
}
