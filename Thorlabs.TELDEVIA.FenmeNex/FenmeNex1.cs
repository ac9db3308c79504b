/*
 * Wraps one already opened camera handle from the SDK's .NET layer and exposes its settings,
 * acquisition control and image delivery through the FenmeNexBase contract. Most properties read
 * or write one numbered SDK parameter through the typed _GetParameter_* and _SetParameter_*
 * helpers, which turn a false return into an InvalidOperationException. Some setters then call
 * UpdateParameters, or wait about two frame times, so the camera applies the change. All SDK
 * access is serialized by locking the single LockableSharedData instance, which also holds the
 * cached bit depth and the frame-queue settings. Arm registers a notification callback that pulls
 * each ready image on an SDK thread, copies it into an ImageDataUShort1D, trims the queue and
 * hands the frame to the base-class queues; Disarm stops acquisition and unregisters that
 * callback, and Dispose or the finalizer closes the handle.
 */
namespace Thorlabs.TELDEVIA.FenmeNex
{
    using System;
    using System.Linq;
    using System.Threading;
    using Thorlabs.TELDEVIA.Core;
    using Thorlabs.TELDEVIA.ColorInterfaces;
    using Thorlabs.TELDEVIA.CoreInterfaces;
    using Thorlabs.TELDEVIA.ImageData;
    using Thorlabs.TELDEVIA.ImageDataInterfaces;
    using thorlabs_teldevia_camera_sdk1_cli;

    /// <summary>
    /// Class representing a Thorlabs CCD "C" camera. (C=Continuous Readout)
    /// </summary>
    public sealed class FenmeNex1 : FenmeNexBase
    {
        #region Private Fields

        /// <summary>
        /// Holds the delegate built from NotificationCallBack_invokedOnSDKThread for the object's
        /// whole life. Arm passes this same instance to the SDK rather than a new delegate each
        /// time, so the delegate the native side calls stays reachable for as long as the camera
        /// object is.
        /// </summary>
        private readonly ManagedNotificationCallBackDelegate managedNotificationCallBackDelegate_preventsGarbageCollectionOfDelegate;

        /// <summary>
        /// The one lock object for this camera: every SDK call and every read or write of the
        /// fields below happens inside a lock on it. C# lock (Monitor) is reentrant, so property
        /// code that already holds it can call the helpers, which lock it again on the same thread,
        /// without blocking itself.
        /// </summary>
        private readonly LockableSharedData lockableSharedData = new LockableSharedData();

        # endregion

        #region Internal Events

        /// <summary>
        /// Raised from CameraControlCallback__invokedOnSDKThread, so handlers run on the SDK's
        /// thread. Because it starts with an empty lambda, the event is never null and is invoked
        /// without a null check.
        /// </summary>
        internal event OnCameraDisconnectDelegate OnCameraDisconnect = (sender, eventArgs) => { };

        #endregion // Internal Events

        #region Private Types

        /// <summary>
        /// Groups the state shared by caller threads and the SDK notification thread. The defaults
        /// keep the two queue settings paired: a queue of one frame goes with using only the latest
        /// pending image, the same pairing that the MaximumNumberOfFramesToQueue setter keeps.
        /// </summary>
        private class LockableSharedData
        {
            /// <summary>
            /// The number of bits per pixel of the color image data.
            /// </summary>
            public Nullable<uint> BitDepthOrNull = null;

            /// <summary>
            /// Cast to FenmeNexSDKInternal when the interface type and port address strings are
            /// queried.
            /// </summary>
            public FenmeNexInterfaces.IFenmeNexSDK FenmeNexSDK;

            /// <summary>
            /// The .NET wrapper of the camera-SDK DLL.
            /// </summary>
            public TeldeviaCameraDotNet TeldeviaCameraDotNet;

            /// <summary>
            /// True if Use Only Latest Pending Image mode was requested.
            /// </summary>
            public bool IsUseOnlyLatestPendingImageRequested = true;

            /// <summary>
            /// The maximum number of frames to queue.
            /// </summary>
            public int MaximumNumberOfFramesToQueue = 1;
        }

        #endregion  // Private Types

        #region Internal Delegates

        /// <summary>
        /// Called by Dispose with this camera so that its creator can drop its reference; the
        /// constructor requires a non-null one.
        /// </summary>
        internal delegate void FenmeNex1NotifyWhenDisposed(FenmeNex1 camera);

        #endregion // Internal Delegates

        #region Public Delegates

        /// <summary>
        /// Delegate used to handle the disconnection event.
        /// </summary>
        /// <param name="sender">The object that invoked the event.</param>
        /// <param name="eventArgs">The args of the event.</param>
        public delegate void OnCameraDisconnectDelegate(FenmeNexInterfaces.IFenmeNex sender, System.EventArgs eventArgs);

        #endregion // Public Delegates

        #region Internal Constructors

        /// <summary>
        /// Takes an already opened SDK handle and does not open the camera itself. The steps run in
        /// order on that handle: stop any acquisition and clear the notification callback via
        /// Disarm, turn SDK color operation off, set frame averaging to one frame, route camera
        /// control events to CameraControlCallback__invokedOnSDKThread, and cache the serial
        /// number. Any failure is wrapped with the serial number and the inner message and passed
        /// to Cleaner.CleanConstructor.
        /// </summary>
        internal FenmeNex1(string serialNumber, FenmeNex1NotifyWhenDisposed notifyWhenDisposed, TeldeviaCameraDotNet fenmeNexDotNet, bool isVerboseDiagnosticsMessagingEnabled, FenmeNexInterfaces.IFenmeNexSDK fenmeNexSDK)
            : base(isVerboseDiagnosticsMessagingEnabled)
        {
            try
            {
                // The argument checks sit inside the try, so a bad argument also reaches the catch
                // below and is reported through the same wrapped message.
                Verify.IsNotNullOrWhitespace(serialNumber, "serialNumber");
                Verify.IsNotNull(notifyWhenDisposed, "notifyWhenDisposed");
                Verify.IsNotNull(fenmeNexDotNet, "fenmeNexDotNet");
                Verify.IsNotNull(fenmeNexSDK, "fenmeNexSDK");

                // Save the notifyWhenDisposed.
                this.NotifyWhenDisposed = notifyWhenDisposed;

                // Save the 'initialized' camera.
                this.lockableSharedData.TeldeviaCameraDotNet = fenmeNexDotNet;

                // Kept so that CameraUSBPortType can cast it to FenmeNexSDKInternal and query
                // interface and port strings by serial number.
                this.lockableSharedData.FenmeNexSDK = fenmeNexSDK;

                // Allocate the .NET delegate for the notification call-back.
                this.managedNotificationCallBackDelegate_preventsGarbageCollectionOfDelegate = NotificationCallBack_invokedOnSDKThread;

                // Disarm reads IsHardwareTriggerActive from the camera to choose between
                // StopTriggerAcquisition and Stop, so the handle must already be stored above. Its
                // base.Disarm call runs even if stopping fails.
                this.Disarm();

                lock (this.lockableSharedData)
                {
                    // Sets the SDK color operation flag to false before any image is acquired.
                    this.lockableSharedData.TeldeviaCameraDotNet.SetIsColorOperationEnabled(false);
                }

                // Sets SDK-side averaging to a single frame. SetNumberOfFramesToAverage throws if
                // the SDK rejects it, and that aborts construction through the catch.
                this.SetNumberOfFramesToAverage(1);

                lock (this.lockableSharedData)
                {
                    // The lambda converts the SDK's control ID to int before dispatch, and only
                    // the disconnect ID raises OnCameraDisconnect. Dispose sets this callback back
                    // to null before it closes the handle.
                    this.lockableSharedData.TeldeviaCameraDotNet.SetManagedCameraControlCallBack((controlID, context) => this.CameraControlCallback__invokedOnSDKThread((int)controlID, context));
                }

                // The value is read from the camera through SerialNumber, not copied from the
                // serialNumber argument; Dispose resets it to null.
                this.CachedSerialNumber = this.SerialNumber; // Cache the serial number. This also caches it for future GetCameraSerialNumStr() calls.

                if (isVerboseDiagnosticsMessagingEnabled)
                {
                    this.ReportMessage("FenmeNex2: Opened camera with serial number '" + serialNumber + "' with firmware version: " + this.FirmwareVersion);
                }
            }
            catch (Exception e)
            {
                Cleaner.CleanConstructor(this, new InvalidOperationException("Error opening the camera with serial number " + serialNumber + ". Please check the camera connection and the location of the camera-SDK DLLs.\n\n" + e.Message));
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Runs entirely under the shared lock, so it waits for an in-progress notification
        /// callback or property call to finish. Each step goes to the Cleaner as its own call, in
        /// this order: notify the owner, dispose the base class, stop acquisition if armed, clear
        /// the control callback, close the handle. The SDK steps are skipped when the handle is
        /// already null, so a second Dispose only repeats the owner notification and the base
        /// disposal.
        /// </summary>
        public override void Dispose()
        {
            lock (this.lockableSharedData)
            {
                using (Cleaner cleaner = new Cleaner(null))
                {
                    cleaner.Clean(() => this.NotifyWhenDisposed(this)); // Tells FenmeNexSDK to drop the (typically last) reference to this object. Typically immediately invokes this.Dispose(), followed by the finalizer.
                                                                        // Don't allow more acquire-loop threads to be started.
                    cleaner.Clean(() => base.Dispose());

                    if (this.lockableSharedData.TeldeviaCameraDotNet != null) // Camera handle open.
                    {
                        if (this.IsArmed)
                        {
                            cleaner.Clean(this.Disarm); // Stop continuous acquisition.
                        }

                        cleaner.Clean(() => this.lockableSharedData.TeldeviaCameraDotNet.SetManagedCameraControlCallBack(null)); // Clears call-back.
                        cleaner.Clean(() => this.lockableSharedData.TeldeviaCameraDotNet.Close()); // Releases the camera.
                    }

                    // Relinquish resources.
                    this.CachedSerialNumber = null;
                    // Clearing the handle makes the finalizer skip its Close call. Any later
                    // property or method that dereferences the handle then throws
                    // NullReferenceException.
                    this.lockableSharedData.TeldeviaCameraDotNet = null;
                }
            }
        }

        /// <summary>
        /// Closes the SDK handle only if Dispose never got as far as clearing it. Both fields are
        /// copied to locals and null-checked, and no lock is taken.
        /// </summary>
        ~FenmeNex1()
        {
            LockableSharedData localLockableSharedData = this.lockableSharedData;
            if (localLockableSharedData == null)
            {
                return;
            }

            TeldeviaCameraDotNet localTeldeviaCameraDotNet = localLockableSharedData.TeldeviaCameraDotNet;
            if (localTeldeviaCameraDotNet == null)
            {
                return;
            }

            localTeldeviaCameraDotNet.Close();
        }

        #endregion // Public Methods

        #region Public Properties

        /// <summary>
        /// Like the other range properties, asks the SDK for the parameter's minimum and maximum in
        /// one _GetParamInfo call and wraps them in a Range. Nothing is cached, so each read is a
        /// camera query.
        /// </summary>
        public override Range<uint> BinXRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_XBIN, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        public override Range<uint> BinYRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_YBIN, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        /// <summary>
        /// Returns the cached bit depth when there is one; otherwise it asks the SDK once and
        /// stores the answer. The notification callback overwrites the cache with each delivered
        /// image's BitsPerPixel, so once acquisition runs this reports the depth of the last image
        /// received.
        /// </summary>
        public override uint BitDepth
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    if (this.lockableSharedData.BitDepthOrNull != null)
                    {
                        return (uint)this.lockableSharedData.BitDepthOrNull;
                    }

                    uint bitDepth = this.lockableSharedData.TeldeviaCameraDotNet.GetBitsPerPixel();
                    this.lockableSharedData.BitDepthOrNull = bitDepth;
                    return (uint)this.lockableSharedData.BitDepthOrNull;
                }
            }
        }

        /// <summary>
        /// Gets or sets the camera's Black Level.
        /// </summary>
        public override uint BlackLevel
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OPTICAL_BLACK_LEVEL);
            }
            set
            {
                // The write and the wait share one lock so that no other SDK call slips in
                // between; the change notification is raised only after the lock is released.
                // FrameTime_us is read after the new value has been written and is used only if
                // SleepIfNeeded decides to wait.
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OPTICAL_BLACK_LEVEL, value);
                    this.SleepIfNeeded(this.FrameTime_us); // Required by the FenmeNex API. The camera seems to make the change during TELDEVIA_IMAGE_NOTIFICATION + FrameTime_us.
                }

                this.RaisePropertyChanged(() => this.BlackLevel);
            }
        }

        public override Range<uint> BlackLevelRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OPTICAL_BLACK_LEVEL, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        internal string CachedSerialNumber
        {
            get;
            private set;
        }

        public override FenmeNexInterfaces.CameraSensorType CameraSensorType
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // IsColorCamera chooses between these two values only, so a color sensor is
                    // always reported as Bayer.
                    return this.lockableSharedData.TeldeviaCameraDotNet.IsColorCamera() ? FenmeNexInterfaces.CameraSensorType.Bayer : FenmeNexInterfaces.CameraSensorType.Monochrome;
                }
            }
        }

        public override unsafe ColorFilterArrayPhase ColorFilterArrayPhase
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    int colorFilterArrayPhase;
                    // Reads through the SDK's managed-ID overload directly rather than through
                    // _GetParameter_int, with the same error behaviour. The pointer refers to a
                    // stack local, so no fixed statement is needed.
                    if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_int(TELDEVIA_PARAM_ID_MANAGED.TELDEVIA_PARAM_ID_COLOR_FILTER_ARRAY_PHASE, &colorFilterArrayPhase))
                    {
                        throw new InvalidOperationException(string.Format("FenmeNex: Error getting 'integer' parameter '{0}'.", TELDEVIA_PARAM_ID_MANAGED.TELDEVIA_PARAM_ID_COLOR_FILTER_ARRAY_PHASE));
                    }

                    // Maps the raw phase code: 1 is red, 2 green-left-red, 3 blue and 4
                    // green-right-blue. Zero, negative and all other codes throw
                    // NotSupportedException.
                    switch (colorFilterArrayPhase)
                    {
                        case 1: return ColorInterfaces.ColorFilterArrayPhase.BayerRedPhase;
                        case 2: return ColorInterfaces.ColorFilterArrayPhase.BayerGreenLeftRedPhase;
                        case 4: return ColorInterfaces.ColorFilterArrayPhase.BayerGreenRightBluePhase;
                        case 3: return ColorInterfaces.ColorFilterArrayPhase.BayerBluePhase;
                        default: throw new NotSupportedException("Color Filter Phase not supported.");
                    }
                }
            }
        }

        /// <summary>
        /// Polarization, frame-rate control and gain in decibels are not available on this class;
        /// each of these members throws NotSupportedException, for reads as well as writes.
        /// </summary>
        public override PolarizationInterfaces.PolarPhase PolarPhase
        {
            get
            {
                throw new NotSupportedException("Polar phase not supported.");
            }
        }

        public override bool IsFrameRateControlEnabled
        {
            get => throw new NotSupportedException("Frame rate control not supported.");
            set => throw new NotSupportedException("Frame rate control not supported.");
        }

        public override double FrameRateControlValue_fps
        {
            get => throw new NotSupportedException("Frame rate control not supported.");
            set => throw new NotSupportedException("Frame rate control not supported.");
        }

        public override Range<double> FrameRateControlValueRange_fps => throw new NotSupportedException("Frame rate control not supported.");

        public override double ConvertGainToDecibels(int index) => throw new NotSupportedException("Gain in decibels not supported.");

        public override bool IsXyz
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // A null string is turned into an exception; otherwise only the exact,
                    // case-sensitive text XYZ gives true.
                    string outputColorSpace = this.lockableSharedData.TeldeviaCameraDotNet.GetOutputColorSpace();
                    if (outputColorSpace == null)
                    {
                        throw new InvalidOperationException("FenmeNex: Error getting 'OutputColorSpace'");
                    }

                    return outputColorSpace == "XYZ";
                }
            }
        }

        /// <summary>
        /// Gets the reserved 6.
        /// </summary>
        public override float _ReservedParameter6
        {
            get
            {
                float ret = 1.10f * this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_6); // A correction factor of 1.10 has been added.
                // With verbose diagnostics on, the log line also reads OpMode and DataRate, which
                // adds two camera queries to this getter.
                if (this.IsVerboseDiagnosticsMessagingEnabled)
                {
                    this.ReportMessage(string.Format("Read {0}={1} while in {2} {3} while {4}={5}.", "_ReservedParameter6", ret, "OpMode", this.OpMode, "DataRate", this.DataRate));
                }

                return ret;
            }
        }

        public override int ImageWidth_pixels
        {
            get
            {
                // Both image-size properties throw NotImplementedException. Delivered frames take
                // their width and height from each SDK image instead, and ROIAndBin reports the
                // configured region.
                throw new NotImplementedException("This should be never used.");
            }
        }

        public override int ImageHeight_pixels
        {
            get
            {
                throw new NotImplementedException("This should be never used.");
            }
        }

        /// <summary>
        /// Gets the reserved 5.
        /// </summary>
        public override float _ReservedParameter5
        {
            get
            {
                float ret = 1.10f * this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_5); // A correction factor of 1.10 has been added.
                // Same scaling and verbose logging as _ReservedParameter6, applied to reserved
                // parameter 5.
                if (this.IsVerboseDiagnosticsMessagingEnabled)
                {
                    this.ReportMessage(string.Format("Read {0}={1} while in {2} {3} while {4}={5}.", "_ReservedParameter5", ret, "OpMode", this.OpMode, "DataRate", this.DataRate));
                }

                return ret;
            }
        }

        /// <summary>
        /// Gets the number of dropped frames.
        /// </summary>
        public uint NumberOfDroppedFrames
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_DROPPED_FRAMES);
                }
            }
        }

        /// <summary>
        /// Gets the EEP Status.
        /// </summary>
        public override FenmeNexInterfaces.EEPStatus EEPStatus
        {
            get
            {
                // Always throws. IsEEPSupported is fixed at false, and SetIsEEPEnabled throws as
                // well.
                throw new InvalidOperationException("The connected camera does not support EEPStatus. Please check IsEEPSupported.");
            }
        }

        /// <summary>
        /// Gets or sets the exposure time.
        /// </summary>
        public override uint ExposureTime_us
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_EXPOSURE_TIME_US);
            }

            set
            {
                // The whole retry loop holds the lock, so other callers wait until the value is
                // confirmed or every try has failed. FrameTime_us is read once, before the first
                // write, and reused for each wait.
                lock (this.lockableSharedData)
                {
                    float frameTime_us = this.FrameTime_us;
                    string exceptionText = string.Empty;
                    // numberExposureAttempts comes from the base class. If it is 0 the loop never
                    // runs, and an InvalidOperationException with an empty message is thrown.
                    uint maxNumberOfTries = this.numberExposureAttempts;
                    for (int n = 0; n < maxNumberOfTries; n++)
                    {
                        this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_EXPOSURE_TIME_US, value);
                        this.SleepIfNeeded(frameTime_us); // Required by the FenmeNex API. OR ELSE the exposure time is not set, the request is dropped and the rest of the system hangs waiting for the next exposure time to complete.

                        // Reads the value back and accepts it within 100 µs either side. The cast
                        // to long keeps the difference from wrapping as unsigned: asking for 1000
                        // and reading 1080 gives 80 and succeeds, reading 900 gives -100, absolute
                        // value 100, and also succeeds, while reading 1150 fails this try.
                        if (Math.Abs((long)this.ExposureTime_us - value) <= 100)
                        {
                            this.RaisePropertyChanged(() => this.ExposureTime_us);
                            return;
                        }

                        // Each failed try is logged at once and also appended, one line per try,
                        // to the text of the exception thrown after the last try.
                        string message = string.Format("{0}: Setting {1} failed on try #{2}. Trying up to {3} times.", "FenmeNex", "ExposureTime_us", (n + 1), maxNumberOfTries);
                        exceptionText += message + Environment.NewLine;
                        this.ReportMessage(message);
                    }

                    throw new InvalidOperationException(exceptionText.Trim());
                }
            }
        }

        public override Range<uint> ExposureTimeRange_us
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_EXPOSURE_TIME, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        /// <summary>
        /// Gets the feature list.
        /// </summary>
        public override uint FeatureList
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FEATURE_LIST);
            }

            // Writes straight to the camera with no wait and no UpdateParameters call, unlike
            // settings such as DataRate or ROIAndBin.
            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FEATURE_LIST, value);
                this.RaisePropertyChanged(() => this.FeatureList);
            }
        }

        /// <summary>
        /// Gets the feature valid flags.
        /// </summary>
        public override uint FeatureValidFlags
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FEATURE_VALID);
            }

            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FEATURE_VALID, value);
                this.RaisePropertyChanged(() => this.FeatureValidFlags);
            }
        }

        public double FramesPerSecond
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // Returns the frame-rate parameter as the SDK reports it, widened from float
                    // to double; GetMeasuredFrameRate reads a different SDK value.
                    return this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FRAME_RATE);
                }
            }
        }

        public override float FrameTime_us
        {
            get
            {
                // For example, a reported frame time of 0.05 s becomes 50000 µs, which
                // SleepIfNeeded turns into a 110 ms wait.
                return 1000 * 1000 * this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FRAME_TIME); // *1000*1000 to make it us.
            }
        }

        /// <summary>
        /// Arm and IssueSoftwareTrigger branch on whether this is 1, and SleepIfNeeded on whether
        /// it is 0.
        /// </summary>
        public override uint FramesPerTrigger_zeroForUnlimited
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FRAME_COUNT);
            }

            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FRAME_COUNT, value);
                this.RaisePropertyChanged(() => this.FramesPerTrigger_zeroForUnlimited);
            }
        }

        /// <summary>
        /// Gets the number of frames per trigger range.
        /// An upper bound of 4294967280 has been added due to Matlab Interface. This makes it also the same as in TSC.
        /// </summary>
        public override Range<uint> FramesPerTriggerRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FRAME_COUNT, out minVal, out maxVal);

                // Check whether max uint is used in the FenmeNex as flag for unlimited.
                if (maxVal == uint.MaxValue)
                {
                    // Set the same amount of frames per trigger as in TSC under this circumstance.
                    maxVal = 4294967280;
                }

                return new Range<uint>(minVal, maxVal);
            }
        }

        /// <summary>
        /// Gets or sets the Gain.
        /// </summary>
        public override uint Gain
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_GAIN);
            }

            set
            {
                // Same write-then-wait pattern as BlackLevel; SleepIfNeeded decides whether the
                // wait happens.
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_GAIN, value);
                    this.SleepIfNeeded(this.FrameTime_us); // Required by the FenmeNex API. The camera seems to make the change during TELDEVIA_IMAGE_NOTIFICATION + FrameTime_us.
                }

                this.RaisePropertyChanged(() => this.Gain);
            }
        }

        public override Range<uint> GainRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_GAIN, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        /// <summary>
        /// Only stored in this object: neither accessor talks to the camera, and the range below is
        /// fixed at 0 to 0.
        /// </summary>
        public override uint HotPixelCorrectionThreshold
        {
            get;
            set;
        }

        public override Range<uint> HotPixelCorrectionThresholdRange
        {
            get
            {
                // Hot pixels correction setting is only supported by mono cams.
                return new Range<uint>(0, 0);
            }
        }

        /// <summary>
        /// Gets the sensor height.
        /// </summary>
        public override uint SensorHeight_pixels
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_VSIZE);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsCooling.
        /// </summary>
        public override bool IsCoolingEnabled
        {
            get
            {
                // Any raw value other than 1 reads as disabled.
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_COOLING_MODE) == 1 ? true : false;
            }

            set
            {
                // Switching cooling off is always allowed. Switching it on first checks
                // IsCoolingSupported, which is one more camera query.
                Verify.IsTrue(!value || this.IsCoolingSupported, "The connected camera does not support active cooling. Check IsCoolingSupported.");
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_COOLING_MODE, value ? 1 : 0u);
                }

                this.RaisePropertyChanged(() => this.IsCoolingEnabled);
            }
        }

        /// <summary>
        /// Gets a value indicating whether supports cooling.
        /// </summary>
        public override bool IsCoolingSupported
        {
            get
            {
                uint hasCooling;
                uint minValue;
                // Support is taken from the maximum that the SDK reports for the cooling-mode
                // parameter: a maximum of 0 means unsupported, anything else supported. The
                // minimum is discarded.
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_COOLING_MODE, out minValue, out hasCooling);
                return hasCooling == 0 ? false : true;
            }
        }

        public override bool IsEEPSupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether HardwareTrigger is active.
        /// </summary>
        public override bool IsHardwareTriggerActive
        {
            get
            {
                // Read by Disarm and by the OperationMode getter; any raw value other than 1 reads
                // as inactive.
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_TRIGGER_ACTIVE) == 1 ? true : false;
            }

            set
            {
                // No UpdateParameters call or wait follows. The OperationMode setter writes this
                // right after OpMode, and that write has already run UpdateParameters.
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_TRIGGER_ACTIVE, value ? 1 : 0u);
                this.RaisePropertyChanged(() => this.IsHardwareTriggerActive);
            }
        }

        public override bool IsHotPixelCorrectionEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether SmartNIR Boost Mode is enabled.
        /// </summary>
        public override bool IsNIRBoostEnabled
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_IS_NIR_BOOST_ENABLED) == 1 ? true : false;
            }

            set
            {
                Verify.IsTrue(!value || this.IsNIRBoostSupported, "The connected camera does not support NIR boost. Check IsNIRBoostSupported.");
                // Only enabling is checked against IsNIRBoostSupported. Unlike most setters here,
                // the change notification is raised while the lock is still held, so handlers that
                // call back into the camera do so inside it.
                lock (this.lockableSharedData)
                {
                    lock (this.lockableSharedData)
                    {
                        this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_IS_NIR_BOOST_ENABLED, value ? 1 : 0u);
                        this.SleepIfNeeded(this.FrameTime_us); // Required by the FenmeNex API. The camera seems to change the NIR setting within FrameTime_us + TELDEVIA_IMAGE_NOTIFICATION.
                    }

                    this.RaisePropertyChanged(() => this.IsNIRBoostEnabled);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether TapBalance is enabled.
        /// </summary>
        public override bool IsTapBalanceEnabled
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAP_BALANCE_ENABLE) == 1 ? true : false;
            }

            set
            {
                // Enabling requires dual-tap support through GetIsTapsSupported. The write has no
                // wait and no UpdateParameters call.
                Verify.IsTrue(!value || this.IsTapBalanceSupported, "The connected camera does not support tap balance. Check IsTapBalanceSupported.");
                lock (this.lockableSharedData)
                {
                    lock (this.lockableSharedData)
                    {
                        this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAP_BALANCE_ENABLE, value ? 1 : 0u);
                    }

                    this.RaisePropertyChanged(() => this.IsTapBalanceEnabled);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether supports tap balance.
        /// </summary>
        public override bool IsTapBalanceSupported
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // Tap balance counts as supported exactly when dual tap does, that is, when
                    // the taps-index range reaches at least 1.
                    return this.GetIsTapsSupported(FenmeNexInterfaces.Taps.DualTap);
                }
            }
        }

        public override FenmeNexInterfaces.TriggerPolarity TriggerPolarity
        {
            get
            {
                // The raw camera value is cast to the enum with no range check, so an unknown code
                // comes back as an unnamed enum value.
                return (FenmeNexInterfaces.TriggerPolarity)this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_TRIG_POLARITY);
            }

            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_TRIG_POLARITY, (uint)value);
                this.RaisePropertyChanged(() => this.TriggerPolarity);
            }
        }

        public override bool IsLEDOn
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_USB_ENABLE_LED) == 1u ? true : false;
            }
            set
            {
                // Only enabling checks IsLEDSupported, which depends on CommunicationInterface;
                // turning the LED off is never rejected here.
                Verify.IsTrue(!value || this.IsLEDSupported, "The connected camera does not have an LED. Check IsLEDSupported.");
                lock (this.lockableSharedData)
                {
                    lock (this.lockableSharedData)
                    {
                        this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_USB_ENABLE_LED, value ? 1 : 0u);
                    }

                    this.RaisePropertyChanged(() => this.IsLEDOn);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether an LED is supported.
        /// The feature is supported by USB camera only. Check with CommunicationInterface.
        /// The value USB2 will be turned in to 2 by the SDK in case of a TL2_540 series camera.
        /// </summary>
        public override bool IsLEDSupported
        {
            get
            {
                // Only an exact USB interface value counts. Every other interface reports no LED,
                // and switching the LED on then fails its check.
                return this.CommunicationInterface == FenmeNexInterfaces.CommunicationInterface.USB;
            }
        }

        public override bool IsUsingOnlyLatestPendingImage
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // The notification callback reads this for each image to choose between the
                    // last pending image and the next pending one.
                    return this.lockableSharedData.IsUseOnlyLatestPendingImageRequested;
                }
            }

            set
            {
                lock (this.lockableSharedData)
                {
                    // Writing the current value returns early, so no change notification is
                    // raised.
                    if (this.lockableSharedData.IsUseOnlyLatestPendingImageRequested == value)
                    {
                        return;
                    }

                    this.lockableSharedData.IsUseOnlyLatestPendingImageRequested = value;

                    this.RaisePropertyChanged(() => this.IsUsingOnlyLatestPendingImage);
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

            set
            {
                // Zero and negative values are rejected before the lock is taken, and nothing
                // changes in that case.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "FenmeNex: The maximum number of queued frames must be one or more.");
                }

                lock (this.lockableSharedData)
                {
                    // An unchanged value returns before the buffer count is touched, so there is
                    // no SDK write and no UpdateParameters call.
                    if (this.lockableSharedData.MaximumNumberOfFramesToQueue == value)
                    {
                        return;
                    }

                    this.lockableSharedData.MaximumNumberOfFramesToQueue = value;

                    // Keeps the two queue settings tied: a queue of one means only the newest
                    // image is fetched, and any larger queue makes the callback fetch pending
                    // images in turn. The assignment goes through the property, which raises its
                    // own change notification while this lock is held.
                    this.IsUsingOnlyLatestPendingImage = value == 1;

                    // The SDK buffer count then follows: 8 for a one-frame queue, 16 otherwise.
                    // For example, setting 5 turns latest-only off and writes 16 buffers, and that
                    // setter also runs UpdateParameters.
                    this.NumberOfImageBuffers_sdkLevel = (value == 1) ? 8 : 16; // IP989-09: Number of image buffers.
                }

                this.RaisePropertyChanged(() => this.MaximumNumberOfFramesToQueue);
            }
        }

        /// <summary>
        /// Gets the model number.
        /// </summary>
        public override string Model
        {
            get
            {
                return this._GetParameter_string((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_MODEL);
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public override string Name
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // Name reads and writes go straight to the SDK's name calls; the setter raises
                    // no change notification.
                    return this.lockableSharedData.TeldeviaCameraDotNet.GetCameraName();
                }
            }

            set
            {
                lock (this.lockableSharedData)
                {
                    this.lockableSharedData.TeldeviaCameraDotNet.SetCameraName(value);
                }
            }
        }



        /// <summary>
        /// Set once by the constructor and called by Dispose. It has no setter, so the callback
        /// cannot be replaced.
        /// </summary>
        internal FenmeNex1NotifyWhenDisposed NotifyWhenDisposed
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether SmartNIR Boost Mode is supported.
        /// </summary>
        public override bool IsNIRBoostSupported
        {
            get
            {
                uint isSupported;
                uint minValue;
                // Same rule as IsCoolingSupported: a non-zero maximum for the NIR boost parameter
                // means supported.
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_IS_NIR_BOOST_ENABLED, out minValue, out isSupported);
                return isSupported == 0 ? false : true;
            }
        }

        /// <summary>
        /// Gets or sets the Number of Image Buffers. This is the number of Frames to be held by the SDK.
        /// </summary>
        public override int NumberOfImageBuffers_sdkLevel
        {
            get
            {
                return this._GetParameter_int((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_NUM_IMAGE_BUFFERS);
            }

            // The new buffer count takes effect through UpdateParameters, which is called under
            // the same lock right after the write.
            set
            {
                lock (this.lockableSharedData)
                {
                    this._SetParameter_int((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_NUM_IMAGE_BUFFERS, value);
                    this.UpdateParameters();
                }

                this.RaisePropertyChanged(() => this.NumberOfImageBuffers_sdkLevel);
            }
        }

        private TELDEVIA_OP_MODE OpMode
        {
            get
            {
                // The raw camera code is cast straight to TELDEVIA_OP_MODE. Any value not handled
                // in OperationMode makes that getter throw.
                return (TELDEVIA_OP_MODE)this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OP_MODE);
            }
            // Writing the mode runs UpdateParameters at once, before the OperationMode setter
            // changes the hardware-trigger flag.
            set
            {
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OP_MODE, (uint)value);
                    this.UpdateParameters();
                }

                this.RaisePropertyChanged(() => this.OpMode);
            }
        }

        public override FenmeNexInterfaces.DataRate DataRate
        {
            get
            {
                // A raw cast with no check, as with TriggerPolarity. GetIsDataRateSupported
                // answers from a fixed table, not from this value.
                return (FenmeNexInterfaces.DataRate)this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_READOUT_SPEED_INDEX);
            }
            set
            {
                lock (this.lockableSharedData)
                {
                    // Like ROI, taps and buffer count, the readout speed index is followed by
                    // UpdateParameters under the same lock.
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_READOUT_SPEED_INDEX, (uint)value);

                    this.UpdateParameters(); // Make the change go into play.
                }

                this.RaisePropertyChanged(() => this.DataRate);
            }
        }


        /// <summary>
        /// Gets or sets the reserved 1.
        /// </summary>
        public override uint _ReservedParameter1
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_1);
            }

            set
            {
                // Reserved parameters 1 to 3 are plain uint writes with no wait and no
                // UpdateParameters call.
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_1, value);
                this.RaisePropertyChanged(() => this._ReservedParameter1);
            }
        }

        /// <summary>
        /// Gets or sets the reserved 2.
        /// </summary>
        public override uint _ReservedParameter2
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_2);
            }

            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_2, value);
                this.RaisePropertyChanged(() => this._ReservedParameter2);
            }
        }

        /// <summary>
        /// Gets or sets the reserved 3.
        /// </summary>
        public override uint _ReservedParameter3
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_3);
            }

            set
            {
                this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_RESERVED_3, value);
                this.RaisePropertyChanged(() => this._ReservedParameter3);
            }
        }

        public override FenmeNexInterfaces.ROIAndBin ROIAndBin
        {
            get
            {
                // The SDK returns six values in a fixed order: origin X, origin Y, width, height,
                // bin X, bin Y. The setter builds its array in the same order.
                uint[] roiValues = this.GetParameter_uintArray(TELDEVIA_PARAM_ID_MANAGED.TELDEVIA_PARAM_ID_ROI_AND_BIN);

                FenmeNexInterfaces.ROIAndBin ret;
                ret.ROIOriginX_pixels = roiValues[0];
                ret.ROIOriginY_pixels = roiValues[1];
                ret.ROIWidth_pixels = roiValues[2];
                ret.ROIHeight_pixels = roiValues[3];
                ret.BinX = roiValues[4];
                ret.BinY = roiValues[5];
                return ret;
            }

            set
            {
                lock (this.lockableSharedData)
                {
                    // The values are passed as given, with no check against ROIOriginXRange, the
                    // bin ranges or the sensor size. The SDK call decides, and a false return
                    // becomes an exception before UpdateParameters runs.
                    uint[] roiValues = new uint[6];
                    roiValues[0] = value.ROIOriginX_pixels;
                    roiValues[1] = value.ROIOriginY_pixels;
                    roiValues[2] = value.ROIWidth_pixels;
                    roiValues[3] = value.ROIHeight_pixels;
                    roiValues[4] = value.BinX;
                    roiValues[5] = value.BinY;

                    this._SetParameter_uintArray((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_ROI_BIN, roiValues);
                    this.UpdateParameters(); // Make the change go into play.
                }

                this.RaisePropertyChanged(() => this.ROIAndBin);
            }
        }

        public override Range<uint> ROIOriginXRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_XORIGIN, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        public override Range<uint> ROIOriginYRange
        {
            get
            {
                uint minVal;
                uint maxVal;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_YORIGIN, out minVal, out maxVal);
                return new Range<uint>(minVal, maxVal);
            }
        }

        public override float SensorPixelWidth_um
        {
            get
            {
                // Width and height both read the single PIXEL_SIZE parameter, so they always
                // return the same number.
                return this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_PIXEL_SIZE);
            }
        }

        public override float SensorPixelHeight_um
        {
            get
            {
                return this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_PIXEL_SIZE);
            }
        }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                // Each read is a camera query; CachedSerialNumber holds the copy taken in the
                // constructor.
                return this._GetParameter_string((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HW_SER_NUM);
            }
        }

        /// <summary>
        /// Gets or sets the taps.
        /// </summary>
        public override FenmeNexInterfaces.Taps Taps
        {
            get
            {
                int tapsIndex = this.TapsIndex;
                // Index 0, 1 and 2 map to single, dual and quad tap; any other index throws.
                switch (tapsIndex)
                {
                    case 0: return FenmeNexInterfaces.Taps.SingleTap;
                    case 1: return FenmeNexInterfaces.Taps.DualTap;
                    case 2: return FenmeNexInterfaces.Taps.QuadTap;
                    default: throw new ArgumentException(string.Format("Unexpected taps value of '{0}'.", tapsIndex));
                }
            }
            set
            {
                // Goes through TapsIndex, so the write is followed by UpdateParameters. Two change
                // notifications are raised, TapsIndex first and then Taps.
                switch (value)
                {
                    case FenmeNexInterfaces.Taps.SingleTap:
                        this.TapsIndex = 0;
                        break;
                    case FenmeNexInterfaces.Taps.DualTap:
                        this.TapsIndex = 1;
                        break;
                    case FenmeNexInterfaces.Taps.QuadTap:
                        this.TapsIndex = 2;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("value", value, string.Format("Unexpected taps value of '{0}'.", value));
                }

                this.RaisePropertyChanged(() => this.Taps);
            }
        }


        /// <summary>
        /// Gets or sets the taps index.
        /// </summary>
        public override int TapsIndex
        {
            get
            {
                return (int)this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAPS_INDEX); // On gen-11 camera set to value of 1.
            }
            set
            {
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAPS_INDEX, (uint)value);
                    this.UpdateParameters(); // Make the change go into play.
                }

                this.RaisePropertyChanged(() => this.TapsIndex);
            }
        }

        // Matlab driver uses this instead of CameraType().
        public override bool GetIsTapsSupported(FenmeNexInterfaces.Taps taps)
        {
            // Support is derived from the maximum of TapsIndexRange only. For example, a range of
            // 0 to 1 gives single and dual true and quad false; a maximum of 3 would give dual
            // true but quad false, since quad needs exactly 2.
            Range<int> range = this.TapsIndexRange;
            switch (taps)
            {
                case FenmeNexInterfaces.Taps.SingleTap:
                    return true;
                case FenmeNexInterfaces.Taps.DualTap:
                    return range.Maximum >= 1;
                case FenmeNexInterfaces.Taps.QuadTap:
                    return range.Maximum == 2;
                default:
                    throw new ArgumentOutOfRangeException("taps", taps, string.Format("Unexpected taps value of '{0}'.", taps));
            }
        }

        // C# only
        public override Range<int> TapsIndexRange
        {
            get
            {
                uint min;
                uint max;
                this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAPS_INDEX, out min, out max); // Should be 0 or 1 on gen-11 camera.
                // The unsigned minimum and maximum are cast to int unchecked.
                return new Range<int>((int)min, (int)max);
            }
        }

        /// <summary>
        /// Number of taps is read out.
        /// </summary>
        public override int TapsValue
        {
            get
            {
                return (int)this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAPS_VALUE); // On gen-11 camera set to value of 2.
            }
            // Writes a different parameter than TapsIndex and likewise applies it with
            // UpdateParameters.
            set
            {
                lock (this.lockableSharedData)
                {
                    this._SetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_TAPS_VALUE, (uint)value);
                    this.UpdateParameters(); // Make the change go into play.
                }

                this.RaisePropertyChanged(() => this.TapsValue);
            }
        }

        /// <summary>
        /// Gets or sets the operation mode of the camera.
        /// </summary>
        public override FenmeNexInterfaces.OperationMode OperationMode
        {
            get
            {
                // OpMode selects the mode. The hardware-trigger flag matters only in NORMAL mode,
                // where it separates hardware from software triggering.
                TELDEVIA_OP_MODE opMode = this.OpMode;
                bool isHardwareTriggerActive = this.IsHardwareTriggerActive;

                switch (opMode)
                {
                    case TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_NORMAL: return this.IsHardwareTriggerActive ? FenmeNexInterfaces.OperationMode.HardwareTriggered : FenmeNexInterfaces.OperationMode.SoftwareTriggered;
                    case TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_PDX: return FenmeNexInterfaces.OperationMode.Bulb;
                    case TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_TOE: return FenmeNexInterfaces.OperationMode.Reserved1;
                    case TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_RESERVED_1: return FenmeNexInterfaces.OperationMode.Reserved2;
                    default: throw new ArgumentException(string.Format("Unexpected opMode={0} with isHardwareTriggerActive={1}.", opMode, isHardwareTriggerActive));
                }
            }
            set
            {
                // Changing mode while armed is refused. Otherwise Disarm would choose its stop
                // call from the new trigger flag rather than the one in force when Arm started
                // acquisition.
                if (this.IsArmed)
                {
                    throw new InvalidOperationException("OperationMode cannot be set when the camera is armed.");
                }

                if (this.IsVerboseDiagnosticsMessagingEnabled)
                {
                    this.ReportMessage(string.Format("{0}: OperationMode set to {1}.", "FenmeNex", value));
                }

                switch (value)
                {
                    // Each case writes OpMode first, which runs UpdateParameters, and then the
                    // trigger flag. Every mode except SoftwareTriggered turns the hardware trigger
                    // on.
                    case FenmeNexInterfaces.OperationMode.SoftwareTriggered:
                        this.OpMode = TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_NORMAL;
                        this.IsHardwareTriggerActive = false;
                        break;
                    case FenmeNexInterfaces.OperationMode.HardwareTriggered:
                        this.OpMode = TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_NORMAL;
                        this.IsHardwareTriggerActive = true;
                        break;
                    case FenmeNexInterfaces.OperationMode.Bulb:
                        this.OpMode = TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_PDX;
                        this.IsHardwareTriggerActive = true;
                        break;
                    case FenmeNexInterfaces.OperationMode.Reserved2:
                        this.OpMode = TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_RESERVED_1;
                        this.IsHardwareTriggerActive = true;
                        break;
                    case FenmeNexInterfaces.OperationMode.Reserved1:
                        this.OpMode = TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_TOE;
                        this.IsHardwareTriggerActive = true;
                        break;
                    default:
                        throw new ArgumentException(string.Format("Unexpected operation mode '{0}'.", value));
                }

                this.RaisePropertyChanged(() => this.OperationMode);
            }
        }

        public override bool GetIsDataRateSupported(FenmeNexInterfaces.DataRate dataRate)
        {
            // A fixed table. Only ReadoutSpeed20MHz and ReadoutSpeed40MHz are reported as
            // supported, whatever the camera reports.
            switch (dataRate)
            {
                case FenmeNexInterfaces.DataRate.ReadoutSpeed20MHz:
                    return true;
                case FenmeNexInterfaces.DataRate.ReadoutSpeed40MHz:
                    return true;
                case FenmeNexInterfaces.DataRate.FPS30:
                    return false;
                case FenmeNexInterfaces.DataRate.FPS50:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException("dataRate", dataRate, "Unexpected data rate enumeration value.");
            }
        }

        public override bool GetIsOperationModeSupported(FenmeNexInterfaces.OperationMode operationMode)
        {
            // All five named modes are reported as supported. An unnamed enum value throws
            // InvalidOperationException rather than returning false.
            switch (operationMode)
            {
                case FenmeNexInterfaces.OperationMode.HardwareTriggered:
                    return true;
                case FenmeNexInterfaces.OperationMode.SoftwareTriggered:
                    return true;
                case FenmeNexInterfaces.OperationMode.Bulb:
                    return true;
                case FenmeNexInterfaces.OperationMode.Reserved2:
                    return true;
                case FenmeNexInterfaces.OperationMode.Reserved1:
                    return true;
                default:
                    throw new InvalidOperationException("Unexpected camera Operation Mode.");
            }
        }

        /// <summary>
        /// Gets the sensor width.
        /// </summary>
        public override uint SensorWidth_pixels // Does not account for "OnChip" binning (which Thorlabs finds not to be useful).
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_HSIZE);
            }
        }


        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Starts image acquisition.
        /// </summary>
        public override void Arm()
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex: Arm() called.");
            }

            // Passes 0 to the same method that the callback uses with MaximumNumberOfFramesToQueue
            // - 1 to trim the queue. It does so before the notification callback is registered.
            this.FreeAllButGivenNumberOfFrames(0);

            lock (this.lockableSharedData)
            {
                // Checks that the stored delegate is set; that stored instance, not a new
                // delegate, is what the SDK receives.
                Verify.IsNotNull(this.managedNotificationCallBackDelegate_preventsGarbageCollectionOfDelegate, "managedNotificationCallBackDelegate_preventsGarbageCollectionOfDelegate");
                this.lockableSharedData.TeldeviaCameraDotNet.SetManagedNotificationCallBack(this.managedNotificationCallBackDelegate_preventsGarbageCollectionOfDelegate);

                // Hardware-triggered, bulb and reserved modes, and software mode with one frame
                // per trigger, start triggered acquisition here. Software mode with any other
                // frame count, including 0, starts nothing now; IssueSoftwareTrigger calls Start
                // for that case.
                if (this.OperationMode != FenmeNexInterfaces.OperationMode.SoftwareTriggered
                    || this.FramesPerTrigger_zeroForUnlimited == 1)
                {
                    this.lockableSharedData.TeldeviaCameraDotNet.StartTriggerAcquisition();
                }

                // base.Arm runs last and is not reached if any SDK call above throws.
                base.Arm();
            }
        }

        /// <summary>
        /// Frees all pending images.
        /// </summary>
        public void FreeAllPendingImages()
        {
            lock (this.lockableSharedData)
            {
                this.lockableSharedData.TeldeviaCameraDotNet.FreeAllPendingImages();
            }
        }

        public override float[] GetCameraColorCorrectionMatrix()
        {
            double[] colorCorrectionMatrixToMakeTRGBXYZ;
            lock (this.lockableSharedData)
            {
                colorCorrectionMatrixToMakeTRGBXYZ = this.lockableSharedData.TeldeviaCameraDotNet.GetColorCameraCorrectionMatrix();
            }

            // The matrix is copied out under the lock and narrowed from double to float
            // afterwards; its length is whatever the SDK returns.
            return colorCorrectionMatrixToMakeTRGBXYZ.Select(f => (float)f).ToArray();
        }

        /// <summary>
        /// Gets bandwidth in bytes/sec. To calculate MB/s divide this by (1024*1024). To calculate Mb/s multiply by 8 and divide by (1024*1024).
        /// </summary>
        /// <returns>Bandwidth in bytes/sec.</returns>
        public override double GetBandwidth_bytesPerSecond()
        {
            lock (this.lockableSharedData)
            {
                return this.lockableSharedData.TeldeviaCameraDotNet.GetBandwidth(); // This is the USB bandwidth in bytes/sec.
            }
        }

        public double GetBandwidthAvg()
        {
            lock (this.lockableSharedData)
            {
                return this.lockableSharedData.TeldeviaCameraDotNet.GetBandwidthAvg();
            }
        }

        public override FenmeNexInterfaces.CommunicationInterface CommunicationInterface
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // The SDK's communication-type code is cast to the enum unchecked;
                    // IsLEDSupported compares the result with USB.
                    return (FenmeNexInterfaces.CommunicationInterface)this.lockableSharedData.TeldeviaCameraDotNet.GetCameraCommunicationType();
                }
            }
        }

        public override FenmeNexInterfaces.CameraUSBPortType CameraUSBPortType
        {
            get
            {
                lock (this.lockableSharedData)
                {
                    // TL2 540 Series camera is still classified as an GIG-E camera by the firmware due to removed GIG-E support.
                    // The class uses the strings for Interface Type and Port Address.
                    // In case the camera is classified as GIG-E but uses the correct string as USB, than change it to INVALID.
                    // This information will be later ignored anyway, since USB and GIG-E are no supposed to be at the same time.

                    string interfaceType = ((FenmeNexSDKInternal)this.lockableSharedData.FenmeNexSDK).GetCameraInterfaceTypeStr(this.SerialNumber); // USB, String
                    string portAddress = ((FenmeNexSDKInternal)this.lockableSharedData.FenmeNexSDK).GetCameraAddressStr(this.SerialNumber, (int)TELDEVIA_ADDRESS_SELECT.TELDEVIA_ADDRESS_SELECT_USB_PORT_TYPE); // 3.0, String

                    // Both checks are substring matches on strings from FenmeNexSDKInternal: the
                    // interface text must contain USB, and the port text 3.0 or 2.0. Any other
                    // combination returns Unknown. The cast throws InvalidCastException if a
                    // different IFenmeNexSDK implementation was passed to the constructor.
                    if (interfaceType.Contains("USB") && portAddress.Contains("3.0"))
                    {
                        return FenmeNexInterfaces.CameraUSBPortType.USB3_0;
                    }
                    else if (interfaceType.Contains("USB") && portAddress.Contains("2.0"))
                    {
                        return FenmeNexInterfaces.CameraUSBPortType.USB2_0;
                    }
                    else
                    {
                        return FenmeNexInterfaces.CameraUSBPortType.Unknown;
                    }
                }
            }
        }

        public override float[] GetDefaultWhiteBalanceMatrix()
        {
            lock (this.lockableSharedData)
            {
                // Unlike GetCameraColorCorrectionMatrix, the conversion to float here happens
                // inside the lock.
                double[] colWhiteBalMatrix = this.lockableSharedData.TeldeviaCameraDotNet.GetDefaultWhiteBalanceMatrix();

                // Convert the white balance matrix to float.
                return colWhiteBalMatrix.Select(f => (float)f).ToArray();
            }
        }

        /// <summary>
        /// Gets the measured frame rate.
        /// </summary>
        /// <returns>
        /// The measured frame rate is the measured number of times ArmCamera transitions from IsArmed==true to IsArmed==false per second.
        /// As such, the returned value does not include too many conditions (such as no-hit exposures during data-flow/TOE mode).
        /// </returns>
        public override double GetMeasuredFrameRate()
        {
            lock (this.lockableSharedData)
            {
                return this.lockableSharedData.TeldeviaCameraDotNet.GetFrameRate(); // This returns the *measured* frame rate.
            }
        }

        /// <summary>
        /// Gets the measured frame rate.
        /// </summary>
        /// <returns>
        /// The measured frame rate is the measured number of times ArmCamera transitions from IsArmed==true to IsArmed==false per second.
        /// As such, the returned value does not include too many conditions (such as no-hit exposures during data-flow/TOE mode).
        /// </returns>
        public double GetFrameRateAvg()
        {
            lock (this.lockableSharedData)
            {
                return this.lockableSharedData.TeldeviaCameraDotNet.GetFrameRateAvg();
            }
        }

        /// <summary>
        /// Like the other typed getters below, takes the shared lock, passes the address of a stack
        /// local to the SDK, and turns a false return into an InvalidOperationException naming the
        /// parameter ID. No retry is made.
        /// </summary>
        public unsafe float _GetParameter_float(int parameterID)
        {
            lock (this.lockableSharedData)
            {
                float parameterValue;

                // If image poll buffers is invalid camera may crash when the next line is called, but in general results in the TELDEVIA 189 error.
                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_float((TELDEVIA_PARAM_ID_MANAGED)parameterID, &parameterValue))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting 'floating-point' parameter '{1}'.", "FenmeNex", parameterID));
                }

                return parameterValue;
            }
        }

        public unsafe int _GetParameter_int(int parameterID)
        {
            lock (this.lockableSharedData)
            {
                int parameterValue;
                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_int((TELDEVIA_PARAM_ID_MANAGED)parameterID, &parameterValue))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting 'integer' parameter '{1}'.", "FenmeNex", parameterID));
                }

                return parameterValue;
            }
        }

        public string _GetParameter_string(int parameterID)
        {
            lock (this.lockableSharedData)
            {
                string parameterValue;
                // The string comes back through an out parameter rather than a pointer, so this
                // method needs no unsafe context.
                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_string((TELDEVIA_PARAM_ID_MANAGED)parameterID, out parameterValue))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting 'string' parameter '{1}'.", "FenmeNex", parameterID));
                }

                return parameterValue;
            }
        }

        public unsafe uint _GetParameter_uint(int parameterID)
        {
            lock (this.lockableSharedData)
            {
                uint parameterValue;
                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_uint((TELDEVIA_PARAM_ID_MANAGED)parameterID, &parameterValue))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting 'unsigned-integer' parameter '{1}'.", "FenmeNex", parameterID));
                }

                return parameterValue;
            }
        }

        public uint[] GetParameter_uintArray(TELDEVIA_PARAM_ID_MANAGED parameterID)
        {
            lock (this.lockableSharedData)
            {
                // The buffer is always six elements, sized for the six ROI-and-bin values that
                // ROIAndBin reads, and the SDK fills it through the ref argument.
                uint[] paramValBuf = new uint[6];
                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParameter_uint(parameterID, ref paramValBuf))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting 'unsigned-integer-array' parameter '{1}'.", "FenmeNex", parameterID));
                }

                return paramValBuf;
            }
        }

        public uint[] _GetParameter_uintArray(int parameterID)
        {
            // The integer-ID form of the array getter; it only casts and forwards.
            return this.GetParameter_uintArray((TELDEVIA_PARAM_ID_MANAGED)parameterID);
        }

        public unsafe void _GetParamInfo(int parameterID, out uint minVal, out uint maxVal)
        {
            lock (this.lockableSharedData)
            {
                // Temporaries are needed because the address of an out parameter cannot be taken
                // without fixed. The outs are assigned only after the SDK call succeeds, and a
                // failure throws before either is set.
                uint tempMinVal;
                uint tempMaxVal;

                if (!this.lockableSharedData.TeldeviaCameraDotNet.GetParamInfo((TELDEVIA_PARAM_ID_MANAGED)parameterID, &tempMinVal, &tempMaxVal))
                {
                    throw new InvalidOperationException(string.Format("{0}: Error getting min/max values for parameter '{1}'.", "FenmeNex", parameterID));
                }

                minVal = tempMinVal;
                maxVal = tempMaxVal;
            }
        }

        public bool _GetPrivateParameter_ulong(TELDEVIA_PRIVATE_PARAM_ID parameterID, ref ulong[] privateParameterData)
        {
            lock (this.lockableSharedData)
            {
                // Returns the SDK's success flag to the caller instead of throwing, unlike the
                // typed getters.
                return this.lockableSharedData.TeldeviaCameraDotNet.GetPrivateParameter_ulong(parameterID, ref privateParameterData);
            }
        }

        private void CameraControlCallback__invokedOnSDKThread(int eventID, int context)
        {
            // Every other control event ID is ignored.
            if (eventID == (int)TELDEVIA_CAMERA_CONTROL_EVENT_ID.TELDEVIA_CAMERA_CONTROL_DISCONNECT)
            {
                this.OnCameraDisconnect(this, new EventArgs());
            }
        }

        public override void SetIsEEPEnabled(bool isEEPEnabled)
        {
            throw new InvalidOperationException("EEP mode is not supported for this camera. Use IsEEPSupported to test whether it is supported.");
        }

        public override void _SetReservedCommandCallBack(Action<string, int> reservedCommandCallback)
        {
            lock (this.lockableSharedData)
            {
                // Null removes the SDK text callback; otherwise the Action is wrapped in a lambda
                // of the SDK's delegate type.
                this.lockableSharedData.TeldeviaCameraDotNet.SetManagedTextCallBack(reservedCommandCallback == null ? (ManagedTextCallBackDelegate)null : (text, context) => reservedCommandCallback(text, context));
            }
        }

        public void SetNumberOfFramesToAverage(int numberOfFramesToAverage)
        {
            lock (this.lockableSharedData)
            {
                // The constructor calls this with 1; a false return becomes an exception.
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetImageAvgNumFrames(numberOfFramesToAverage))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting frames to average.");
                }
            }
        }

        /// <summary>
        /// Sets a floating-point parameter.
        /// </summary>
        /// <param name="parameterID">The parameter ID.</param>
        /// <param name="val">The value</param>
        public void _SetParameter_float(int parameterID, float val)
        {
            // The setters log before taking the lock, so the message appears even when the write
            // then fails or has to wait for the lock.
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage(string.Format("{0}: FenmeNex: Setting 'floating-point' parameter {1} to {2}.", "FenmeNex", parameterID, val));
            }

            lock (this.lockableSharedData)
            {
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_float((TELDEVIA_PARAM_ID_MANAGED)parameterID, val))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'floating-point' parameter '" + parameterID + "' to '" + val + "'. Communication may be lost.");
                }
            }
        }

        /// <summary>
        /// Sets an integer parameter.
        /// </summary>
        /// <param name="parameterID">The parameter ID.</param>
        /// <param name="val">The value</param>
        public void _SetParameter_int(int parameterID, int val)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage(string.Format("{0}: Setting 'integer' parameter {1} to {2}.", "FenmeNex", parameterID, val));
            }

            lock (this.lockableSharedData)
            {
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_int((TELDEVIA_PARAM_ID_MANAGED)parameterID, val))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'integer' parameter '" + parameterID + "' to '" + val + "'. Communication may be lost.");
                }
            }
        }

        /// <summary>
        /// Sets a 'noType' parameter.
        /// </summary>
        /// <param name="parameterID">The parameter ID.</param>
        public void _SetParameter_noType(int parameterID)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage(string.Format("{0}: Setting 'noType' parameter {1}.", "FenmeNex", parameterID));
            }

            lock (this.lockableSharedData)
            {
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_noType((TELDEVIA_PARAM_ID_MANAGED)parameterID))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'noType' parameter '" + parameterID + "'. Communication may be lost.");
                }
            }
        }

        /// <summary>
        /// Sets a 'string' parameter.
        /// </summary>
        /// <param name="parameterID">The parameter ID.</param>
        /// <param name="val">The value</param>
        public void _SetParameter_string(int parameterID, string val)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage(string.Format("{0}: Setting 'string' parameter {1} to {2}.", "FenmeNex", parameterID, val));
            }

            lock (this.lockableSharedData)
            {
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_string((TELDEVIA_PARAM_ID_MANAGED)parameterID, val))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'string' parameter '" + parameterID + "' to '" + val + "'. Communication may be lost.");
                }
            }
        }

        /// <summary>
        /// Sets an unsigned-integer parameter.
        /// </summary>
        /// <param name="parameterID">The parameter ID.</param>
        /// <param name="val">The value</param>
        public void _SetParameter_uint(int parameterID, uint val)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage(string.Format("{0}: Setting 'unsigned-integer' parameter {1} to {2}.", "FenmeNex", parameterID, val));
            }

            lock (this.lockableSharedData)
            {
                // This is the write path most properties use. The value is passed through
                // unchanged, with no check against GainRange or the other ranges.
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_uint((TELDEVIA_PARAM_ID_MANAGED)parameterID, val))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'unsigned-integer' parameter '" + parameterID + "' to '" + val + "'. Communication may be lost.");
                }
            }
        }

        public void _SetParameter_uintArray(int parameterID, uint[] val)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                // The log text joins the values with spaces; for example, a six-element ROI array
                // could read 0 0 640 480 1 1.
                string valStr = string.Empty;
                foreach (UInt32 value in val)
                {
                    valStr += value + " ";
                }

                this.ReportMessage(string.Format("{0}: Setting 'unsigned-integer-array' parameter {1} to {2}.", "FenmeNex", parameterID, valStr.Trim()));
            }

            lock (this.lockableSharedData)
            {
                if (!this.lockableSharedData.TeldeviaCameraDotNet.SetParameter_uint((TELDEVIA_PARAM_ID_MANAGED)parameterID, val))
                {
                    throw new InvalidOperationException("FenmeNex: Error setting 'unsigned-integer-array' parameter '" + parameterID + "'. Communication may be lost.");
                }
            }
        }

        public override void InternalCommand(string commands)
        {
            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex: Sending reserved command '" + commands + "'.");
            }

            lock (this.lockableSharedData)
            {
                // Splits on Environment.NewLine and sends each non-blank line as its own text
                // command, in order; for example, two commands separated by a blank line send two
                // commands, and the empty piece is skipped. Sending stops at the first failure,
                // and earlier lines have already been sent by then.
                foreach (string command in commands.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    if (!string.IsNullOrWhiteSpace(command))
                    {
                        if (!this.lockableSharedData.TeldeviaCameraDotNet.SetTextCommand(command))
                        {
                            throw new InvalidOperationException("FenmeNex: Error setting text command.");
                        }
                    }
                }
            }
        }

        public void SetupScratchpadColorProcessor()
        {
            lock (this.lockableSharedData)
            {
                this.lockableSharedData.TeldeviaCameraDotNet.SetupScratchpadColorPipeline();
            }
        }

        /// <summary>
        /// Sends a software trigger.
        /// </summary>
        public override void IssueSoftwareTrigger()
        {
            // Throws when the camera is not armed.
            if (!this.IsArmed)
            {
                throw new InvalidOperationException("Please call Arm() before calling Start().");
            }

            if (this.IsVerboseDiagnosticsMessagingEnabled)
            {
                this.ReportMessage("FenmeNex: IssueSoftwareTrigger() called.");
            }

            lock (this.lockableSharedData)
            {
                // Only software-triggered mode does anything. With one frame per trigger, each
                // call issues one SWTrigger; with any other count it calls Start, which begins
                // repeated exposures that run until Disarm calls Stop. In all other modes the call
                // returns without action.
                if (this.OperationMode == FenmeNexInterfaces.OperationMode.SoftwareTriggered)
                {
                    if (this.FramesPerTrigger_zeroForUnlimited == 1)
                    {
                        if (!this.lockableSharedData.TeldeviaCameraDotNet.SWTrigger())
                        {
                            throw new InvalidOperationException("FenmeNex: Error issuing software trigger. Communication may be lost.");
                        }
                    }
                    else
                    {
                        if (!this.lockableSharedData.TeldeviaCameraDotNet.Start()) // Repetitive exposure software triggering (consumes CPU).
                        {
                            throw new InvalidOperationException("FenmeNex: Error starting continuous acquisition. Communication may be lost.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops image acquisition.
        /// </summary>
        public override void Disarm()
        {
            try
            {
                if (this.IsVerboseDiagnosticsMessagingEnabled)
                {
                    this.ReportMessage("FenmeNex: Disarm() called.");
                }

                lock (this.lockableSharedData)
                {
                    // The stop call is chosen from the current hardware-trigger flag:
                    // StopTriggerAcquisition(false) when it is active, Stop otherwise.
                    if (this.IsHardwareTriggerActive)
                    {
                        if (!this.lockableSharedData.TeldeviaCameraDotNet.StopTriggerAcquisition(false))
                        {
                            throw new InvalidOperationException("FenmeNex: Error stopping triggered acquisition. Communication may be lost.");
                        }
                    }
                    else if (!this.lockableSharedData.TeldeviaCameraDotNet.Stop())
                    {
                        throw new InvalidOperationException("FenmeNex: Error stopping acquisition. Communication may be lost.");
                    }

                    // Clearing the notification callback after stopping means that no further
                    // images reach NotificationCallBack_invokedOnSDKThread until Arm registers it
                    // again.
                    this.lockableSharedData.TeldeviaCameraDotNet.SetManagedNotificationCallBack(null);
                }
            }
            finally
            {
                // Runs even when stopping throws, so the base class is disarmed either way and the
                // exception still propagates.
                base.Disarm();
            }
        }

        public override void UpdateParameters()
        {
            // Sends the parameter-update command up to three times. Each failure is reported with
            // its exception text and followed by a 100 ms sleep, including after the last try, so
            // three failures cost about 300 ms before the final exception.
            const int maximumTries = 3;
            for (int tryCounter = 0; tryCounter < maximumTries; tryCounter++)
            {
                try
                {
                    this._SetParameter_noType((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_UPDATE_PARAMETERS);
                    return;
                }
                catch (Exception e)
                {
                    this.ReportMessage(string.Format("{0}: UpdateParameters failed on try #{1}. Trying up to {2} times.", "FenmeNex", (tryCounter + 1), maximumTries), e.ToString());
                }

                Thread.Sleep(100); // Give time for the driver to recover from what may be a bad state.
            }

            throw new InvalidOperationException(string.Format("{0}: Failed {1} times to do a {2}.{3}.", "FenmeNex", maximumTries, "FenmeNex1", "UpdateParameters"));
        }

        /// <summary>
        /// Runs on an SDK thread for each notification. All work happens under the shared lock, and
        /// every exception is caught here and turned into a diagnostics message, so nothing is
        /// thrown back into the SDK. An image fetched from the SDK is returned with FreeImage in
        /// the inner finally, whether or not it became a frame.
        /// </summary>
        private void NotificationCallBack_invokedOnSDKThread(TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED notification, int context)
        {
            // Guidelines for FenmeNex1.NotificationCallBack_invokedOnSDKThread:
            // (1) Permitted amount of time until this method exits: less than the value returned by camera.SetTimeout(). E.g. for TELDEVIA_IMAGE_NOTIFICATION.TELDEVIA_IMAGE_NOTIFICATION_TIMEOUT.

            string exceptionMessage = null;
            string exceptionToString = null;

            TeldeviaImageDotNet localImage = null;

            try
            {
                lock (this.lockableSharedData)
                {
                    try
                    {
                        // Don't try to send software triggers if disposed.
                        if (this.IsDisposed)
                        {
                            // After disposal the callback returns at once without fetching an
                            // image.
                            return;
                        }

                        // Check for acquisition error.
                        if (notification == TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED.TELDEVIA_IMAGE_NOTIFICATION_ACQUISITION_ERROR)
                        {
                            // An acquisition error is thrown as an exception so that it takes the
                            // common reporting path below, where it can be suppressed.
                            throw new NotificationCallbackException("FenmeNex1: Received TELDEVIA_IMAGE_NOTIFICATION_ACQUISITION_ERROR from the camera SDK.");
                        }
                        else if (notification != TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED.TELDEVIA_IMAGE_NOTIFICATION_IMAGE_READY)
                        {
                            // Any notification other than image-ready or acquisition error
                            // triggers a debugger break and is then ignored.
                            Debugging.Break();
                            return;
                        }

                        // With latest-only requested, the newest pending image is fetched;
                        // otherwise the next pending one is, so a larger queue receives images in
                        // turn.
                        localImage = this.IsUsingOnlyLatestPendingImage ?
                            this.lockableSharedData.TeldeviaCameraDotNet.GetLastPendingImage((TELDEVIA_COLOR_PROCESSING)0) :
                            this.lockableSharedData.TeldeviaCameraDotNet.GetPendingImage((TELDEVIA_COLOR_PROCESSING)0);

                        if (localImage == null)
                        {
                            throw new NotificationCallbackException("FenmeNex1: No pending image available.");
                        }

                        // A null or invalid image ends this notification with a reported message;
                        // an invalid image is still freed in the finally below.
                        if (!localImage.IsValidImage())
                        {
                            throw new NotificationCallbackException("FenmeNex1: Invalid image as reported by the TELDEVIAImageDotNet dll.");
                        }

                        uint frameNumber = localImage.FrameNumber();

                        // Note: the synchronization requirements for BitsPerPixel are mandated by a bug in the SDK.
                        this.lockableSharedData.BitDepthOrNull = localImage.BitsPerPixel();

                        // Get the 16-bit image array.
                        ushort[] frameData = this.reusableImageData.GetArray((int)(localImage.Width() * localImage.Height() * localImage.Channels()));
                        // The buffer comes from reusableImageData, sized width × height ×
                        // channels; a 1920 × 1080 three-channel image needs 6,220,800 ushort
                        // values, filled as packed BGR for color and as single values for mono.
                        localImage.Get_Data_1D_PackedBGRIfColor(frameData);

                        // Make the ImageData object.
                        ImageDataFormat imageDataFormat = localImage.Channels() == 1 ? ImageDataFormat.MonoChrome : ImageDataFormat.Bgr24;
                        // One channel gives MonoChrome and any other channel count gives Bgr24.
                        // The bit depth is the value just cached from this image.
                        ImageDataUShort1D imageData = new ImageDataUShort1D(
                            imageData_monoOrBGR: frameData,
                            width_pixels: (int)localImage.Width(),
                            height_pixels: (int)localImage.Height(),
                            bitDepth: (int)this.lockableSharedData.BitDepthOrNull,
                            imageDataFormat: imageDataFormat);

                        // Free space if there are already more than MaxFramesToQueue-1 (remember, this new frame will soon be queued, for a net sum of MaxFramesToQueue).
                        if (this.NumberOfQueuedFrames > (this.MaximumNumberOfFramesToQueue - 1))
                        {
                            // With a maximum of 1, any queued frame is freed so only the new one
                            // remains. With a maximum of 4 and four frames already queued, the
                            // queue is trimmed to 3.
                            this.FreeAllButGivenNumberOfFrames(this.MaximumNumberOfFramesToQueue - 1);
                        }

                        // Exposure, gain and black level are not attached to the frame; all three
                        // are passed as null.
                        FenmeNexInterfaces.Frame frame = new FenmeNexInterfaces.Frame(
                            imageData: imageData,
                            frameNumber: frameNumber,
                            exposureTime_us_orNull: null,
                            gainOrNull: null,
                            blackLevelOrNull: null);

                        // The frame is added to the collection before its number is posted to the
                        // work queue.
                        this.imageFramesCollection.TryAdd(frame);
                        // int.MaxValue is TryAdd's timeout in milliseconds.
                        this.workQueueFrameIndication.TryAdd(frameNumber, int.MaxValue); // Indicate that the frame is ready to be processed.
                    }
                    finally
                    {
                        if (localImage != null)
                        {
                            // Runs on every path once an image has been fetched, so each fetched
                            // SDK image is freed once, here.
                            this.lockableSharedData.TeldeviaCameraDotNet.FreeImage(localImage);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exceptionMessage = e.Message;
                exceptionToString = e.ToString();
            }
            finally
            {
                if (exceptionMessage != null || exceptionToString != null)
                {
                    // With verbose diagnostics off, acquisition-error messages are dropped. Every
                    // other failure, and every failure in verbose mode, goes to
                    // RaiseOnDiagnosticsMessage with the message and the full exception text.
                    if (exceptionMessage != null && !this.IsVerboseDiagnosticsMessagingEnabled && exceptionMessage.Contains("TELDEVIA_IMAGE_NOTIFICATION_ACQUISITION_ERROR"))
                    {
                        // Suppressed message is 'suppressible exception' if not verbose diagnostics messaging.
                    }
                    else
                    {
                        this.RaiseOnDiagnosticsMessage(this, exceptionMessage, exceptionToString);
                    }
                }
            }
        }

        /// <summary>
        /// Sleeps if needed.
        /// </summary>
        /// <param name="frameTime_us">The frame time in microseconds.</param>
        private void SleepIfNeeded(double frameTime_us)
        {
            // Waits only while armed in software-triggered mode with 0 frames per trigger, that
            // is, during repeated exposure; in every other state it returns at once.
            if (this.IsArmed && this.OperationMode == FenmeNexInterfaces.OperationMode.SoftwareTriggered && this.FramesPerTrigger_zeroForUnlimited == 0)
            {
                // This amount of sleep is required by the FenmeNex API.
                Thread.Sleep((int)((2 * frameTime_us) / 1000 + 10)); // "+10" due to Windows being somewhat late. E.g. 100ms and expose=50ms. There is a chance you will get 2 frames per single software trigger.
            }
        }

        /// <summary>
        /// Gets the maximum supported taps index.
        /// </summary>
        /// <returns>The maximum supported taps index.</returns>
        public int GetMaximumSupportedTapsIndex()
        {
            Array tapsValues = Enum.GetValues(typeof(FenmeNexInterfaces.Taps));
            // Walks the enum values from last to first, in the order Enum.GetValues returns them,
            // and returns that position rather than the camera's tap index. Taps.SingleTap is always
            // supported, so the loop returns whenever that value is in the enum.
            for (int n = tapsValues.Length - 1; n >= 0; n--)
            {
                FenmeNexInterfaces.Taps taps = (FenmeNexInterfaces.Taps)tapsValues.GetValue(n);
                if (this.GetIsTapsSupported(taps))
                {
                    return n;
                }
            }

            throw new InvalidOperationException("Unexpected unsupported taps feature.");
        }

        #endregion // Public Methods

        public override FenmeNexInterfaces.ColorCorrectionMatrixOutputColorSpace CameraColorCorrectionMatrixOutputColorSpace
        {
            get
            {
                // A fixed value; the camera is not queried.
                return FenmeNexInterfaces.ColorCorrectionMatrixOutputColorSpace.CCIR_709;
            }
        }

        public override string FirmwareVersion
        {
            get
            {
                return this._GetParameter_string((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_FW_VER); // read-only
            }
        }

        public override uint SensorPixelSize_bytes
        {
            get
            {
                return this._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_BYTES_PER_PIXEL);
            }
        }

        public override uint SensorReadoutTime_ns
        {
            get
            {
                // Converts seconds to nanoseconds before the cast; for example, 0.5 s becomes
                // 500,000,000 ns.
                return (uint)(this._GetParameter_float((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_READOUT_TIME) * 1000000000);
            }
        }

        public override void GetROIRange(out uint upper_left_x_min, out uint upper_left_x_max, out uint upper_left_y_min, out uint upper_left_y_max, out uint lower_right_x_min, out uint lower_right_x_max, out uint lower_right_y_min, out uint lower_right_y_max)
        {
            uint xOriginMin, xOriginMax;
            // Collects the origin and size ranges in four SDK queries, then derives the corner
            // ranges from them.
            this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_XORIGIN, out xOriginMin, out xOriginMax);

            uint yOriginMin, yOriginMax;
            this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_YORIGIN, out yOriginMin, out yOriginMax);

            uint xPixelsMin, xPixelsMax;
            this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_XPIXELS, out xPixelsMin, out xPixelsMax);

            uint yPixelsMin, yPixelsMax;
            this._GetParamInfo((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_YPIXELS, out yPixelsMin, out yPixelsMax);

            upper_left_x_min = xOriginMin;
            // The upper-left X maximum leaves room for the smallest width: an origin maximum of
            // 1919 and a smallest width of 32 give 1886.
            upper_left_x_max = xOriginMax - xPixelsMin - 1;

            upper_left_y_min = yOriginMin;
            if (yPixelsMax > this.SensorHeight_pixels)
            {
                upper_left_y_max = xOriginMin + this.SensorHeight_pixels - 1 - yPixelsMin;
            }
            else
            {
                upper_left_y_max = xOriginMin + yPixelsMax - 1 - yPixelsMin;
            }

            // Lower-right X runs from the smallest origin plus the smallest width to the smallest
            // origin plus the largest width minus one: an origin minimum of 0 and widths of 32 to
            // 1920 give 32 to 1919.
            lower_right_x_min = xOriginMin + xPixelsMin;
            lower_right_x_max = xOriginMin + xPixelsMax - 1;

            lower_right_y_min = yOriginMin + yPixelsMin;
            // When the SDK's largest height exceeds SensorHeight_pixels, the lower-right Y maximum
            // is clamped to the last sensor row instead.
            if (yPixelsMax > this.SensorHeight_pixels)
            {
                lower_right_y_max = this.SensorHeight_pixels - 1;
            }
            else
            {
                lower_right_y_max = yOriginMin + yPixelsMax - 1;
            }
        }

        /// <summary>
        /// Loads tap balance data from a file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public void TapBalanceLoadDataFromFile(string filename)
        {
            lock (this.lockableSharedData)
            {
                // A false return from the SDK becomes an exception naming the file; this method
                // does not check separately whether the file exists.
                bool success = this.lockableSharedData.TeldeviaCameraDotNet.TapBalanceLoadDataFromFile(filename);
                if (!success)
                {
                    throw new InvalidOperationException("FenmeNex: TapBalanceLoadDataFromFile error loading tap-balance data from file '" + filename + "'.");
                }
            }
        }

        /// <summary>
        /// Writes tap balance data to the camera.
        /// </summary>
        public void TapBalanceWriteDataToCamera()
        {
            lock (this.lockableSharedData)
            {
                // A false return from the SDK becomes an exception.
                bool success = this.lockableSharedData.TeldeviaCameraDotNet.TapBalanceWriteDataToCamera();
                if (!success)
                {
                    throw new InvalidOperationException("FenmeNex: TapBalanceWriteDataToCamera error writing tap-balance data to camera.");
                }
            }
        }
    }
}
