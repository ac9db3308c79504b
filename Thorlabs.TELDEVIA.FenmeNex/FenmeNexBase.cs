/*
 * Abstract base for camera wrappers that queues captured frames in a blocking collection and
 * signals them through a work queue of frame numbers. Each queued frame number makes the work
 * queue's worker thread raise OnImageFrameAvailable, and handlers take frames with
 * GetPendingFrameOrNull. Frame pixel arrays come from a shared ushort pool and go back to it
 * through ReleaseImageData, which FreeAllButGivenNumberOfFrames also uses when it trims the
 * backlog. Dispose shuts the work queue first and then the frame collection, and sets both fields
 * to null. Derived classes implement every device property and command, and can override Arm and
 * Disarm.
 */
namespace Thorlabs.TELDEVIA.FenmeNex
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

    using Thorlabs.TELDEVIA.Core;
    using Thorlabs.TELDEVIA.CoreInterfaces;
    using Thorlabs.TELDEVIA.ImageDataInterfaces;
    using Thorlabs.TELDEVIA.FenmeNexInterfaces;

    public abstract class FenmeNexBase : DisposableBase, IFenmeNexInternal, IMessageReporter
    {
        // Member variables

        protected readonly ReusableArrays<ushort> reusableImageData = new ReusableArrays<ushort>(100, "FenmeNexBase");
        /// <summary>
        /// Frames waiting for a consumer; it is FIFO because the default BlockingCollection is
        /// backed by a ConcurrentQueue, so TryTake always returns the oldest frame.
        /// </summary>
        protected BlockingCollection<Frame> imageFramesCollection; // This variable is disposed of and then set to null in function Dispose().

        protected class NotificationCallbackException : Exception
        {
            public NotificationCallbackException(string message) : base(message)
            {
            }
        }

        // Member variables

        protected IWorkQueue<uint> workQueueFrameIndication; // This variable is disposed of and then set to null in function Dispose().

        public uint numberExposureAttempts { get; set; } = 3;

        // Events

        public event OnDiagnosticsMessageDelegate OnDiagnosticsMessage = (sender, args) =>
        {
        };

        /// <summary>
        /// Both events start with an empty handler, so they can be invoked without a null check
        /// even when no client has subscribed.
        /// </summary>
        public event OnImageFrameAvailableDelegate OnImageFrameAvailable = (sender, args) =>
        {
        };

        /// <summary>
        /// The work queue is given a limit of Int32.MaxValue and this object, and it runs
        /// WorkQueueFrames_OnDoWorkDelegate_runsOnWorkerThread once for each frame number it
        /// dequeues.
        /// </summary>
        protected FenmeNexBase(bool isVerboseDiagnosticsMessagingEnabled)
        {
            // Create the work queue
            workQueueFrameIndication = new WorkQueue<uint>("Camera frame indicators", Int32.MaxValue, this, WorkQueueFrames_OnDoWorkDelegate_runsOnWorkerThread);

            // Create the BlockingCollection
            imageFramesCollection = new BlockingCollection<Frame>();

            IsVerboseDiagnosticsMessagingEnabled = isVerboseDiagnosticsMessagingEnabled;
        }

        public override void Dispose()
        {
            if (workQueueFrameIndication != null)
            {
                // Adding is closed before the discard, so no frame number can be queued between
                // emptying the queue and disposing it.
                workQueueFrameIndication.MarkCompleteForAdding();
                // A count of 0 drops every pending frame number, so the worker raises no further
                // frame events for stale frames.
                workQueueFrameIndication.DiscardAllButGivenNumberOfWorkItems(0);
                workQueueFrameIndication.Dispose();
                workQueueFrameIndication = null;
            }

            if (imageFramesCollection != null)
            {
                // Completing adding first lets the drain loop end once the existing items are
                // gone, and TryTake without a timeout never blocks.
                imageFramesCollection.CompleteAdding();
                while (imageFramesCollection.Count > 0)
                {
                    Frame dummyFrame;
                    imageFramesCollection.TryTake(out dummyFrame);
                }
                imageFramesCollection.Dispose();
                imageFramesCollection = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Only Arm and Disarm change this value, and each of them raises a property change.
        /// </summary>
        public bool IsArmed { get; private set; }

        public bool IsVerboseDiagnosticsMessagingEnabled { get;  }

        /// <summary>
        /// Counts only frames in the collection, not frame numbers still waiting in the work queue.
        /// </summary>
        public int NumberOfQueuedFrames => imageFramesCollection.Count;

        /// <summary>
        /// Only the two strings reach DiagnosticsMessageEventArgs, and the sender is always this
        /// object, so messageTypeHint has no effect here.
        /// </summary>
        public void ReportMessage(string publicMessage, string expertMessageOrNull, MessageTypeHint messageTypeHint)
        {
            RaiseOnDiagnosticsMessage(this, publicMessage, expertMessageOrNull);
        }

        public void ReportMessage(string publicMessage, string expertMessageOrNull = null) => ReportMessage(publicMessage, expertMessageOrNull, MessageTypeHint.None);

        /// <summary>
        /// Arming an object that is already armed calls Debugging.Break, but execution then
        /// continues: the flag is set again and the change is raised again.
        /// </summary>
        public virtual void Arm()
        {
            if (IsArmed)
            {
                Debugging.Break();
            }
            IsArmed = true;
            RaisePropertyChanged(() => IsArmed);
        }

        /// <summary>
        /// Nothing is checked first, so disarming an object that is already disarmed still raises a
        /// property change.
        /// </summary>
        public virtual void Disarm()
        {
            IsArmed = false;
            RaisePropertyChanged(() => IsArmed);
        }

        /// <summary>
        /// Both queues are trimmed to the same count, and the oldest frames go first. For example,
        /// with 5 frames queued and an argument of 2, the three oldest are taken and their arrays
        /// returned to the pool, leaving the two newest. An argument of 0 clears both queues.
        /// </summary>
        public void FreeAllButGivenNumberOfFrames(int numberOfFramesToLeaveInTheQueue)
        {
            workQueueFrameIndication.DiscardAllButGivenNumberOfWorkItems(numberOfFramesToLeaveInTheQueue);
            while (imageFramesCollection.Count > numberOfFramesToLeaveInTheQueue)
            {
                Frame frame;
                if (!imageFramesCollection.TryTake(out frame))
                {
                    // Another consumer took a frame between the Count check and TryTake, so the
                    // queue is already at or below the target.
                    return;
                }
                ReleaseImageData(frame.ImageData);
            }
        }

        /// <summary>
        /// Returns null after Dispose, when the field is null, or when the collection is empty. If
        /// another thread empties the collection between Count and TryTake, the out value stays
        /// null. A returned frame's ImageData should be passed to ReleaseImageData once used.
        /// </summary>
        public Frame GetPendingFrameOrNull()
        {
            if (imageFramesCollection != null)
            {
                if (imageFramesCollection.Count > 0)
                {
                    Frame frame;
                    imageFramesCollection.TryTake(out frame);
                    return frame;
                }
            }

            return null; // No pending frame available
        }

        public void ReleaseImageData(IImageData imageData)
        {
            Verify.IsFalse(IsDisposed, "Camera object is already disposed.");
            // The cast requires an IImageDataUShort1D, and any other type throws
            // InvalidCastException. Its ImageData_monoOrBGR array goes back to the pool.
            reusableImageData.ReleaseArray(((IImageDataUShort1D)imageData).ImageData_monoOrBGR);
        }

        /// <summary>
        /// A task waits for the work queue to be marked complete and empty, while this thread polls
        /// the frame collection until IsCompleted, which needs CompleteAdding and no items left.
        /// Both use the same timeout. For example, timeout_ms 1000 gives about ten 100 ms polls
        /// before the exception.
        /// </summary>
        public void WaitUntilQueueIsEmpty(int timeout_ms)
        {
            Task task = new Task(() => { workQueueFrameIndication.WaitUntilQueueIsMarkedCompleteAndEmpty(timeout_ms); });
            task.Start();

            DateTime start = DateTime.Now;
            // Uses wall-clock DateTime.Now, so a change to the system clock during the wait
            // changes the measured time.
            while (!imageFramesCollection.IsCompleted && (DateTime.Now - start).TotalMilliseconds< timeout_ms)
            {
                Thread.Sleep(100);
            }

            if (!imageFramesCollection.IsCompleted)
            {
                throw new InvalidOperationException("Camera image frame buffer was not completed.");
            }

            // Reached only when the collection is completed, and then it blocks until the
            // work-queue wait finishes or times out.
            task.Wait();
            task.Dispose();
        }

        /// <summary>
        /// Lets callers choose the sender instead of always passing this object.
        /// </summary>
        protected void RaiseOnDiagnosticsMessage(IFenmeNex sender, string publicErrorMessageOrNull, string privateErrorMessageOrNull)
        {    // Forward the events onto the client code.
            OnDiagnosticsMessage(sender, new DiagnosticsMessageEventArgs(publicErrorMessageOrNull, privateErrorMessageOrNull));
        }

        /// <summary>
        /// The event args carry neither frameNumber nor the frame, so handlers must fetch the frame
        /// separately, for example with GetPendingFrameOrNull. Any exception a handler throws is
        /// reported as a diagnostics message instead of escaping to the worker thread. Once the
        /// object is disposed, events and reports are both suppressed.
        /// </summary>
        private void WorkQueueFrames_OnDoWorkDelegate_runsOnWorkerThread(IWorkQueue<uint> sender, uint frameNumber)
        {
            // Runs on a worker thread.
            try
            {
                if (!IsDisposed)
                {
                    OnImageFrameAvailable(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                if (!IsDisposed)
                {
                    OnDiagnosticsMessage(this, new DiagnosticsMessageEventArgs(e.Message, e.ToString()));
                }
            }
        }

        /// <summary>
        /// Everything from here to the end of the class is abstract, so each concrete camera class
        /// supplies it.
        /// </summary>
        public abstract bool IsXyz { get; }

        public abstract float[] GetCameraColorCorrectionMatrix();
        public abstract float[] GetDefaultWhiteBalanceMatrix();

        // Members inherited from IFenmeNex

        public abstract uint _ReservedParameter1 { get; set; }
        public abstract uint _ReservedParameter2 { get; set; }
        public abstract uint _ReservedParameter3 { get; set; }
        public abstract float _ReservedParameter5 { get; }
        public abstract float _ReservedParameter6 { get; }
        public abstract Range<uint> BinXRange { get; }
        public abstract Range<uint> BinYRange { get; }
        public abstract uint BitDepth { get; }
        public abstract uint BlackLevel { get; set; }
        public abstract Range<uint> BlackLevelRange { get; }
        public abstract ColorCorrectionMatrixOutputColorSpace CameraColorCorrectionMatrixOutputColorSpace { get; }
        public abstract CameraSensorType CameraSensorType { get; }
        public abstract CameraUSBPortType CameraUSBPortType { get; }
        public abstract ColorInterfaces.ColorFilterArrayPhase ColorFilterArrayPhase { get; }
        public abstract PolarizationInterfaces.PolarPhase PolarPhase { get; }
        public abstract CommunicationInterface CommunicationInterface { get; }
        public abstract DataRate DataRate { get; set; }
        public abstract EEPStatus EEPStatus { get; }
        public abstract uint ExposureTime_us { get; set; }
        public abstract Range<uint> ExposureTimeRange_us { get; }
        public abstract uint FeatureList { get; set; }
        public abstract uint FeatureValidFlags { get; set; }
        public abstract string FirmwareVersion { get; }
        public abstract uint FramesPerTrigger_zeroForUnlimited { get; set; }
        public abstract Range<uint> FramesPerTriggerRange { get; }
        public abstract bool IsFrameRateControlEnabled { get; set; }
        public abstract double FrameRateControlValue_fps { get; set; }
        public abstract Range<double> FrameRateControlValueRange_fps { get; }
        public abstract float FrameTime_us { get; }
        public abstract uint Gain { get; set; }
        public abstract Range<uint> GainRange { get; }
        public abstract uint HotPixelCorrectionThreshold { get; set; }
        public abstract Range<uint> HotPixelCorrectionThresholdRange { get; }
        public abstract int ImageHeight_pixels { get; }
        public abstract int ImageWidth_pixels { get; }
        public abstract bool IsCoolingEnabled { get; set; }
        public abstract bool IsCoolingSupported { get; }
        public abstract bool IsEEPSupported { get; }
        public abstract bool IsHardwareTriggerActive { get; set; }
        public abstract bool IsHotPixelCorrectionEnabled { get; set; }
        public abstract bool IsLEDOn { get; set; }
        public abstract bool IsLEDSupported { get; }
        public abstract bool IsNIRBoostEnabled { get; set; }
        public abstract bool IsNIRBoostSupported { get; }
        public abstract bool IsTapBalanceEnabled { get; set; }
        public abstract bool IsTapBalanceSupported { get; }
        public abstract bool IsUsingOnlyLatestPendingImage { get; set; }
        public abstract int MaximumNumberOfFramesToQueue { get; set; }
        public abstract string Model { get; }
        public abstract string Name { get; set; }
        public abstract int NumberOfImageBuffers_sdkLevel { get; set; }
        public abstract OperationMode OperationMode { get; set; }
        public abstract ROIAndBin ROIAndBin { get; set; }
        public abstract Range<uint> ROIOriginXRange { get; }
        public abstract Range<uint> ROIOriginYRange { get; }
        public abstract uint SensorHeight_pixels { get; }
        public abstract float SensorPixelHeight_um { get; }
        public abstract uint SensorPixelSize_bytes { get; }
        public abstract float SensorPixelWidth_um { get; }
        public abstract uint SensorReadoutTime_ns { get; }
        public abstract uint SensorWidth_pixels { get; }
        public abstract string SerialNumber { get; }
        public abstract Taps Taps { get; set; }
        public abstract int TapsIndex { get; set; }
        public abstract Range<int> TapsIndexRange { get; }
        public abstract int TapsValue { get; set; }
        public abstract TriggerPolarity TriggerPolarity { get; set; }
        /// <summary>
        /// The queries and commands below also come from IFenmeNex and are left entirely to derived
        /// classes.
        /// </summary>
        public abstract double ConvertGainToDecibels(int index);
        public abstract bool GetIsDataRateSupported(DataRate dataRate);
        public abstract bool GetIsOperationModeSupported(OperationMode operationMode);
        public abstract bool GetIsTapsSupported(Taps taps);
        public abstract double GetMeasuredFrameRate();
        public abstract void GetROIRange(out uint upper_left_x_min, out uint upper_left_x_max, out uint upper_left_y_min, out uint upper_left_y_max, out uint lower_right_x_min, out uint lower_right_x_max, out uint lower_right_y_min, out uint lower_right_y_max);
        public abstract void IssueSoftwareTrigger();
        public abstract void SetIsEEPEnabled(bool isEnabled);

        // Members inherited from IFenmeNexInternal

        public abstract void _SetReservedCommandCallBack(Action<string, int> reservedCommandCallback);
        /// <summary>
        /// These internal members come from IFenmeNexInternal and are also implemented only by
        /// derived classes.
        /// </summary>
        public abstract void InternalCommand(string commands);
        public abstract double GetBandwidth_bytesPerSecond();
        public abstract void UpdateParameters();
    }
}
