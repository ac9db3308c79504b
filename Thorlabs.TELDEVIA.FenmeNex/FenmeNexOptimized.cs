/*
 * Wraps a camera object so that most setting changes return at once and reach the camera later,
 * through a background task. Each setter stores the new value both as a cached value and as a
 * pending request inside one shared object, which is also the lock; the worker loop keeps taking
 * that lock, applies and clears every pending request, then yields. A getter for a setting returns
 * the cached value, fetching from the camera only when the cache is empty, and first waits for all
 * pending requests whenever its own property has one queued. Read-only values such as ranges,
 * sensor sizes and identity strings are cached on first read, while Arm, Disarm and software
 * triggers wait until nothing is pending and then call the camera directly. The camera's two
 * events are re-raised with this wrapper as sender, and Dispose lets the queue drain before
 * stopping the worker, which then disposes the camera.
 */
namespace Thorlabs.TELDEVIA.FenmeNex
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using JetBrains.Annotations;
    using Thorlabs.TELDEVIA.Core;
    using Thorlabs.TELDEVIA.ColorInterfaces;
    using Thorlabs.TELDEVIA.CoreInterfaces;
    using Thorlabs.TELDEVIA.ImageDataInterfaces;
    using Thorlabs.TELDEVIA.PolarizationInterfaces;
    using Thorlabs.TELDEVIA.FenmeNexInterfaces;

    /// <summary>
    /// Property getters, setters and pass-through methods touch the camera only while holding the
    /// lock on lockableSharedData, and the worker holds that same lock for a whole pass. Callers
    /// therefore block while a pass runs, but never for the camera calls that a setter queues.
    /// </summary>
    public class FenmeNexOptimized : IFenmeNexInternal
    {
        /// <summary>
        /// Serves as both the lock object and the store for the camera, the caches and the pending
        /// requests. After construction its fields are written only under this lock. Getters do
        /// read their own pending request without it, but only to decide whether to wait.
        /// </summary>
        readonly LockableSharedData lockableSharedData = new LockableSharedData();
        /// <summary>
        /// The worker that applies queued requests. It stays null only if the constructor threw
        /// before creating it, which Dispose allows for with its null check.
        /// </summary>
        readonly Task task;
        /// <summary>
        /// Set by Dispose and read by the worker at the top of each pass without the lock; volatile
        /// makes the write visible to that unlocked read. Once it is set, the worker finishes any
        /// pass in progress and leaves the loop.
        /// </summary>
        volatile bool isExitRequested;

        /// <summary>
        /// Goes straight to the camera under the lock, with no request and no wait. A write
        /// therefore reaches the camera ahead of any queued change the worker has not yet picked
        /// up.
        /// </summary>
        public uint numberExposureAttempts { get { lock (lockableSharedData) { return ((IFenmeNexInternal)lockableSharedData.UnderlyingFenmeNex).numberExposureAttempts; } } set { lock (lockableSharedData) { ((IFenmeNexInternal)lockableSharedData.UnderlyingFenmeNex).numberExposureAttempts = value; } } }

        /// <summary>
        /// Takes ownership of the given camera. The worker disposes it when its loop ends, and
        /// Dispose disposes it when the worker has ended by an exception.
        /// </summary>
        internal FenmeNexOptimized(  IFenmeNex underlyingFenmeNex_transferringOwnership )
        {
            lockableSharedData.UnderlyingFenmeNex = underlyingFenmeNex_transferringOwnership;
            try
            {
                // The worker owns the camera from here on. Each pass holds the lock while it
                // applies every pending request, so no setter or reader can see the camera
                // half-updated within a pass. When the loop ends, the worker disposes the camera
                // itself; when a camera call ends it by an exception, Dispose does.
                task = new Task(fenmeNexAsObject => {
                    // The camera arrives as the task's state argument, so the loop uses this local
                    // reference instead of reading it from the shared object on each pass.
                    var fenmeNex = ( IFenmeNex )fenmeNexAsObject;
                    // One iteration is one pass: take the lock, apply whatever is pending, release
                    // it, yield. There is no sleep, so the worker keeps polling until Dispose sets
                    // isExitRequested.
                    while (!isExitRequested)
                    {
                        // A value set while a pass is running waits for the lock and is applied on
                        // the next pass, never halfway through the current one.
                        lock ( lockableSharedData )
                        {
                            // Within a pass the order is fixed: a pending disarm first, then each
                            // setting, then a pending arm last. When both flags are pending in one
                            // pass, every setting queued with them reaches the camera between the
                            // disarm and the arm.
                            if ( lockableSharedData.IsDisarmRequested )
                            {
                                // Each request is cleared before its camera call. If that call
                                // throws, the request is already gone, the exception leaves the
                                // lambda (the lock statement releases the lock), and the task
                                // ends; later requests in the pass stay queued, and WaitUntilIdle
                                // stops waiting because the task has completed.
                                lockableSharedData.IsDisarmRequested = false;
                                fenmeNex.Disarm();
                            }
                            if ( lockableSharedData.RequestedOperationModeOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedOperationModeOrNull.Value;
                                lockableSharedData.RequestedOperationModeOrNull = null;
                                fenmeNex.OperationMode = requestedValue;
                            }
                            if ( lockableSharedData.RequestedExposureTime_usOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedExposureTime_usOrNull.Value;
                                lockableSharedData.RequestedExposureTime_usOrNull = null;
                                fenmeNex.ExposureTime_us = requestedValue;
                            }
                            if ( lockableSharedData.RequestedGainOrNull.HasValue )
                            {
                                // Only the latest value is ever sent. Example: Gain = 5 and then
                                // Gain = 7 before the worker's next pass leave RequestedGainOrNull
                                // at 7, so the camera receives a single set, to 7, and never sees
                                // 5.
                                var requestedValue = lockableSharedData.RequestedGainOrNull.Value;
                                lockableSharedData.RequestedGainOrNull = null;
                                fenmeNex.Gain = requestedValue;
                            }
                            // A requested zero is a real request here, because pending is decided
                            // by HasValue and not by the value itself.
                            if ( lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull.Value;
                                lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull = null;
                                fenmeNex.FramesPerTrigger_zeroForUnlimited = requestedValue;
                            }
                            if ( lockableSharedData.RequestedBlackLevelOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedBlackLevelOrNull.Value;
                                lockableSharedData.RequestedBlackLevelOrNull = null;
                                fenmeNex.BlackLevel = requestedValue;
                            }
                            if ( lockableSharedData.RequestedDataRateOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedDataRateOrNull.Value;
                                lockableSharedData.RequestedDataRateOrNull = null;
                                fenmeNex.DataRate = requestedValue;
                                // A BitDepth read that raced with the set may have cached the old
                                // rate's depth, so it is read again from the camera.
                                lockableSharedData.CachedBitDepthOrNull = null;
                            }
                            if ( lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull.Value;
                                lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull = null;
                                fenmeNex.HotPixelCorrectionThreshold = requestedValue;
                            }
                            if ( lockableSharedData.RequestedIsCoolingEnabledOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsCoolingEnabledOrNull.Value;
                                lockableSharedData.RequestedIsCoolingEnabledOrNull = null;
                                fenmeNex.IsCoolingEnabled = requestedValue;
                            }
                            if ( lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull.Value;
                                lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull = null;
                                fenmeNex.IsHotPixelCorrectionEnabled = requestedValue;
                            }
                            if ( lockableSharedData.RequestedIsLEDOnOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsLEDOnOrNull.Value;
                                lockableSharedData.RequestedIsLEDOnOrNull = null;
                                fenmeNex.IsLEDOn = requestedValue;
                            }
                            if ( lockableSharedData.RequestedIsNIRBoostEnabledOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsNIRBoostEnabledOrNull.Value;
                                lockableSharedData.RequestedIsNIRBoostEnabledOrNull = null;
                                fenmeNex.IsNIRBoostEnabled = requestedValue;
                            }
                            if ( lockableSharedData.RequestedIsTapBalanceEnabledOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsTapBalanceEnabledOrNull.Value;
                                lockableSharedData.RequestedIsTapBalanceEnabledOrNull = null;
                                fenmeNex.IsTapBalanceEnabled = requestedValue;
                            }
                            // Set through the internal interface, like the three reserved
                            // parameters below. If the camera does not implement
                            // IFenmeNexInternal, the cast throws InvalidCastException, which ends
                            // the worker as described above.
                            if ( lockableSharedData.RequestedIsHardwareTriggerActiveOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedIsHardwareTriggerActiveOrNull.Value;
                                lockableSharedData.RequestedIsHardwareTriggerActiveOrNull = null;
                                ((IFenmeNexInternal)fenmeNex).IsHardwareTriggerActive = requestedValue;
                            }
                            // This setting has no cache, so its getter waits for this request to
                            // be applied and then reads the camera.
                            if ( lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull.Value;
                                lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull = null;
                                fenmeNex.MaximumNumberOfFramesToQueue = requestedValue;
                            }
                            // For the name, null means no request. Setting Name to null therefore
                            // sends nothing to the camera; it only drops a name still waiting in
                            // the queue.
                            if ( lockableSharedData.RequestedNameOrNull != null )
                            {
                                var requestedValue = lockableSharedData.RequestedNameOrNull;
                                lockableSharedData.RequestedNameOrNull = null;
                                fenmeNex.Name = requestedValue;
                            }
                            if ( lockableSharedData.RequestedROIAndBinOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedROIAndBinOrNull.Value;
                                lockableSharedData.RequestedROIAndBinOrNull = null;
                                fenmeNex.ROIAndBin = requestedValue;
                            }
                            if ( lockableSharedData.RequestedTapsOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedTapsOrNull.Value;
                                lockableSharedData.RequestedTapsOrNull = null;
                                fenmeNex.Taps = requestedValue;
                            }
                            if ( lockableSharedData.RequestedTriggerPolarityOrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedTriggerPolarityOrNull.Value;
                                lockableSharedData.RequestedTriggerPolarityOrNull = null;
                                fenmeNex.TriggerPolarity = requestedValue;
                            }
                            if ( lockableSharedData.RequestedReservedParameter1OrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedReservedParameter1OrNull.Value;
                                lockableSharedData.RequestedReservedParameter1OrNull = null;
                                ((IFenmeNexInternal)fenmeNex)._ReservedParameter1 = requestedValue;
                            }
                            if ( lockableSharedData.RequestedReservedParameter2OrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedReservedParameter2OrNull.Value;
                                lockableSharedData.RequestedReservedParameter2OrNull = null;
                                ((IFenmeNexInternal)fenmeNex)._ReservedParameter2 = requestedValue;
                            }
                            if ( lockableSharedData.RequestedReservedParameter3OrNull.HasValue )
                            {
                                var requestedValue = lockableSharedData.RequestedReservedParameter3OrNull.Value;
                                lockableSharedData.RequestedReservedParameter3OrNull = null;
                                ((IFenmeNexInternal)fenmeNex)._ReservedParameter3 = requestedValue;
                            }
                            if ( lockableSharedData.IsArmRequested )
                            {
                                lockableSharedData.IsArmRequested = false;
                                fenmeNex.Arm();
                            }
                        }

                        // Yields outside the lock, so callers blocked in a setter or getter can
                        // take the lock between passes.
                        Thread.Yield();
                    }
                    // Reached only when the loop exits because isExitRequested was set. The camera
                    // is then disposed on the worker's thread, after its last pass.
                    fenmeNex.Dispose();
                }, underlyingFenmeNex_transferringOwnership);
                // The camera's diagnostics are re-raised with this wrapper as sender, so
                // subscribers never see the inner camera. The handler reads the event field each
                // time a message is raised, so subscriptions added later still receive messages.
                underlyingFenmeNex_transferringOwnership.OnDiagnosticsMessage += (IFenmeNex sender, DiagnosticsMessageEventArgs args) => OnDiagnosticsMessage?.Invoke(this, args);
                // Frame notifications are forwarded the same way. They are raised by the camera
                // directly, not through the worker or the lock.
                underlyingFenmeNex_transferringOwnership.OnImageFrameAvailable += (IFenmeNex sender, EventArgs args) => OnImageFrameAvailable?.Invoke(this, args);
                // The worker starts only after both forwarding handlers are attached.
                task.Start();
            }
            catch (Exception exception)
            {
                // Any exception during setup, including one from subscribing or from starting the
                // task, is passed to Cleaner.CleanConstructor together with this partly built
                // object.
                Cleaner.CleanConstructor(
                    this,
                    exception
                );
            }
        }

        /// <summary>
        /// Shuts down in order: the worker first applies every queued request, then the loop is
        /// asked to end, then the task is awaited. Each step that may throw goes through the
        /// cleaner created by the using block.
        /// </summary>
        public void Dispose()
        {
            using (var cleaner = new Cleaner())
            {
                // Without this wait the loop could end with requests still pending, because it
                // tests isExitRequested before each pass; those settings would never reach the
                // camera. If the worker has already ended, the wait returns at once.
                WaitUntilIdle();
                if (task != null)
                {
                    // Set only after the queue has drained, so the worker's next check at the top
                    // of its loop ends the loop and disposes the camera.
                    isExitRequested = true;
                    // Blocks until the worker has left its loop and, on a normal exit, disposed
                    // the camera. On a task that ended by an exception, Task.Wait throws an
                    // AggregateException, so the call is wrapped in cleaner.Clean.
                    cleaner.Clean(() => task.Wait());
                    // A worker that ended by an exception never reached its own dispose of the
                    // camera.
                    if (task.IsFaulted)
                    {
                        // Runs without the lock, since the worker has already ended.
                        cleaner.Clean(() => lockableSharedData.UnderlyingFenmeNex.Dispose());
                    }
                }
            }
        }

        // IFenmeNexInternal
        public uint _ReservedParameter1
        {
            // Always waits for every pending request, not just its own, and reads the camera on
            // each call. These parameters have no cache, so a read right after a set returns the
            // camera's value once that set has been applied.
            get { WaitUntilIdle(); lock ( lockableSharedData ) { return ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._ReservedParameter1; } }
            // Only queues the value. The worker sends it to the camera through the internal
            // interface on its next pass. The next two parameters follow the same pattern.
            set { lock ( lockableSharedData ) { lockableSharedData.RequestedReservedParameter1OrNull = value; } }
        }
        public uint _ReservedParameter2
        {
            get { WaitUntilIdle(); lock ( lockableSharedData ) { return ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._ReservedParameter2; } }
            set { lock ( lockableSharedData ) { lockableSharedData.RequestedReservedParameter2OrNull = value; } }
        }
        public uint _ReservedParameter3
        {
            get { WaitUntilIdle(); lock ( lockableSharedData ) { return ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._ReservedParameter3; } }
            set { lock ( lockableSharedData ) { lockableSharedData.RequestedReservedParameter3OrNull = value; } }
        }
        /// <summary>
        /// These two parameters are read from the camera on every call under the lock, without
        /// waiting, so they can be read while settings are still queued.
        /// </summary>
        public float _ReservedParameter5 { get { lock ( lockableSharedData ) { return ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._ReservedParameter5; } } }
        public float _ReservedParameter6 { get { lock ( lockableSharedData ) { return ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._ReservedParameter6; } } }

        /// <summary>
        /// Waits until no request is pending and then returns the camera itself. Anything done with
        /// it afterwards goes around both the lock and the request queue.
        /// </summary>
        public IFenmeNex _UnderlyingFenmeNex { get { WaitUntilIdle(); return lockableSharedData.UnderlyingFenmeNex; } }


        // IFenmeNex
        public Range<uint> BinXRange { get { if ( lockableSharedData.RequestedROIAndBinOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( lockableSharedData.CachedBinXRangeOrNull == null ) lockableSharedData.CachedBinXRangeOrNull = lockableSharedData.UnderlyingFenmeNex.BinXRange; return lockableSharedData.CachedBinXRangeOrNull; } } }
        /// <summary>
        /// Both bin ranges wait while a ROI and bin change is queued, then serve the cache, which
        /// the camera fills on first read. Example: with ROIAndBin just set and not yet applied,
        /// this read blocks until the worker applies it; with nothing queued, it returns the cached
        /// range at once.
        /// </summary>
        public Range<uint> BinYRange { get { if ( lockableSharedData.RequestedROIAndBinOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( lockableSharedData.CachedBinYRangeOrNull == null ) lockableSharedData.CachedBinYRangeOrNull = lockableSharedData.UnderlyingFenmeNex.BinYRange; return lockableSharedData.CachedBinYRangeOrNull; } } }
        /// <summary>
        /// The cache is cleared when a data rate is set and again when the worker applies it, so
        /// the first read after a rate change asks the camera. Example: DataRate is set and then
        /// BitDepth is read. The pending rate makes the read wait, the worker applies the rate and
        /// clears the cache, and the read then fetches the new depth.
        /// </summary>
        public uint BitDepth { get { if ( lockableSharedData.RequestedDataRateOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedBitDepthOrNull.HasValue ) lockableSharedData.CachedBitDepthOrNull = lockableSharedData.UnderlyingFenmeNex.BitDepth; return lockableSharedData.CachedBitDepthOrNull.Value; } } }
        public uint BlackLevel
        {
            // The pattern for queued settings: the getter waits only when this property has a
            // request pending, and then it waits for all requests, since WaitUntilIdle checks
            // every one. The set already wrote the cache, so the getter returns the value that was
            // set, not a value read back from the camera.
            get { if ( lockableSharedData.RequestedBlackLevelOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedBlackLevelOrNull.HasValue ) lockableSharedData.CachedBlackLevelOrNull = lockableSharedData.UnderlyingFenmeNex.BlackLevel; return lockableSharedData.CachedBlackLevelOrNull.Value; } }
            // The cache and the request are written together under one lock, so a getter that sees
            // the request also sees the new cached value. The setter returns without calling the
            // camera.
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedBlackLevelOrNull = value; lockableSharedData.RequestedBlackLevelOrNull = value; } }
        }
        /// <summary>
        /// Read-only values such as this range are fetched once under the lock and then served from
        /// the cache. Queued settings neither make them wait nor clear them.
        /// </summary>
        public Range<uint> BlackLevelRange { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedBlackLevelRangeOrNull == null ) lockableSharedData.CachedBlackLevelRangeOrNull = lockableSharedData.UnderlyingFenmeNex.BlackLevelRange; return lockableSharedData.CachedBlackLevelRangeOrNull; } } }
        public ColorCorrectionMatrixOutputColorSpace CameraColorCorrectionMatrixOutputColorSpace { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedCameraColorCorrectionMatrixOutputColorSpaceOrNull.HasValue ) lockableSharedData.CachedCameraColorCorrectionMatrixOutputColorSpaceOrNull = lockableSharedData.UnderlyingFenmeNex.CameraColorCorrectionMatrixOutputColorSpace; return lockableSharedData.CachedCameraColorCorrectionMatrixOutputColorSpaceOrNull.Value; } } }
        public CameraSensorType CameraSensorType { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedCameraSensorTypeOrNull.HasValue ) lockableSharedData.CachedCameraSensorTypeOrNull = lockableSharedData.UnderlyingFenmeNex.CameraSensorType; return lockableSharedData.CachedCameraSensorTypeOrNull.Value; } } }
        public CameraUSBPortType CameraUSBPortType { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedCameraUSBPortTypeOrNull.HasValue ) lockableSharedData.CachedCameraUSBPortTypeOrNull = lockableSharedData.UnderlyingFenmeNex.CameraUSBPortType; return lockableSharedData.CachedCameraUSBPortTypeOrNull.Value; } } }
        public ColorFilterArrayPhase ColorFilterArrayPhase { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedColorFilterArrayPhaseOrNull.HasValue ) lockableSharedData.CachedColorFilterArrayPhaseOrNull = lockableSharedData.UnderlyingFenmeNex.ColorFilterArrayPhase; return lockableSharedData.CachedColorFilterArrayPhaseOrNull.Value; } } }
        public PolarPhase PolarPhase { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedPolarPhaseOrNull.HasValue ) lockableSharedData.CachedPolarPhaseOrNull = lockableSharedData.UnderlyingFenmeNex.PolarPhase; return lockableSharedData.CachedPolarPhaseOrNull.Value; } } }
        public CommunicationInterface CommunicationInterface { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedCommunicationInterfaceOrNull.HasValue ) lockableSharedData.CachedCommunicationInterfaceOrNull = lockableSharedData.UnderlyingFenmeNex.CommunicationInterface; return lockableSharedData.CachedCommunicationInterfaceOrNull.Value; } } }
        public DataRate DataRate
        {
            get { if ( lockableSharedData.RequestedDataRateOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedDataRateOrNull.HasValue ) lockableSharedData.CachedDataRateOrNull = lockableSharedData.UnderlyingFenmeNex.DataRate; return lockableSharedData.CachedDataRateOrNull.Value; } }
            // It also clears the cached bit depth. A BitDepth read after this set then waits for
            // the new rate and asks the camera, instead of returning the depth that belonged to
            // the old rate.
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedDataRateOrNull = value; lockableSharedData.CachedBitDepthOrNull = null; lockableSharedData.RequestedDataRateOrNull = value; } }
        }
        /// <summary>
        /// Always waits for every pending request and then reads the camera. The status is never
        /// cached, so each call asks the camera.
        /// </summary>
        public EEPStatus EEPStatus { get { WaitUntilIdle(); lock ( lockableSharedData ) { return lockableSharedData.UnderlyingFenmeNex.EEPStatus; } } }
        public uint ExposureTime_us
        {
            get { if ( lockableSharedData.RequestedExposureTime_usOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedExposureTime_usOrNull.HasValue ) lockableSharedData.CachedExposureTime_usOrNull = lockableSharedData.UnderlyingFenmeNex.ExposureTime_us; return lockableSharedData.CachedExposureTime_usOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedExposureTime_usOrNull = value; lockableSharedData.RequestedExposureTime_usOrNull = value; } }
        }
        public Range<uint> ExposureTimeRange_us { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedExposureTimeRange_usOrNull == null ) lockableSharedData.CachedExposureTimeRange_usOrNull = lockableSharedData.UnderlyingFenmeNex.ExposureTimeRange_us; return lockableSharedData.CachedExposureTimeRange_usOrNull; } } }
        /// <summary>
        /// Both feature values are read through the internal interface once and then served from
        /// the cache.
        /// </summary>
        public uint FeatureList { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedFeatureListOrNull.HasValue ) lockableSharedData.CachedFeatureListOrNull = ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex).FeatureList; return lockableSharedData.CachedFeatureListOrNull.Value; } } }
        public uint FeatureValidFlags { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedFeatureValidFlagsOrNull.HasValue ) lockableSharedData.CachedFeatureValidFlagsOrNull = ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex).FeatureValidFlags; return lockableSharedData.CachedFeatureValidFlagsOrNull.Value; } } }
        /// <summary>
        /// For strings, null in the cache means not yet fetched. If the camera returns null,
        /// nothing is kept, and the next read asks the camera again; the same holds for Model and
        /// SerialNumber.
        /// </summary>
        public string FirmwareVersion { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedFirmwareVersionOrNull == null ) lockableSharedData.CachedFirmwareVersionOrNull = lockableSharedData.UnderlyingFenmeNex.FirmwareVersion; return lockableSharedData.CachedFirmwareVersionOrNull; } } }
        public uint FramesPerTrigger_zeroForUnlimited
        {
            get { if ( lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedFramesPerTrigger_zeroForUnlimitedOrNull.HasValue ) lockableSharedData.CachedFramesPerTrigger_zeroForUnlimitedOrNull = lockableSharedData.UnderlyingFenmeNex.FramesPerTrigger_zeroForUnlimited; return lockableSharedData.CachedFramesPerTrigger_zeroForUnlimitedOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedFramesPerTrigger_zeroForUnlimitedOrNull = value; lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull = value; } }
        }
        public Range<uint> FramesPerTriggerRange { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedFramesPerTriggerRangeOrNull == null ) lockableSharedData.CachedFramesPerTriggerRangeOrNull = lockableSharedData.UnderlyingFenmeNex.FramesPerTriggerRange; return lockableSharedData.CachedFramesPerTriggerRangeOrNull; } } }
        /// <summary>
        /// Never cached. The value is read after every change queued before the call has been
        /// applied, because the wait covers all pending requests.
        /// </summary>
        public float FrameTime_us { get { WaitUntilIdle(); lock ( lockableSharedData ) { return lockableSharedData.UnderlyingFenmeNex.FrameTime_us; } } }
        public uint Gain
        {
            get { if (lockableSharedData.RequestedGainOrNull.HasValue) WaitUntilIdle(); lock ( lockableSharedData ) { if (!lockableSharedData.CachedGainOrNull.HasValue) lockableSharedData.CachedGainOrNull = lockableSharedData.UnderlyingFenmeNex.Gain; return lockableSharedData.CachedGainOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedGainOrNull = value; lockableSharedData.RequestedGainOrNull = value; } }
        }
        public Range<uint> GainRange { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedGainRangeOrNull == null ) lockableSharedData.CachedGainRangeOrNull = lockableSharedData.UnderlyingFenmeNex.GainRange; return lockableSharedData.CachedGainRangeOrNull; } } }
        public uint HotPixelCorrectionThreshold
        {
            get { if ( lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedHotPixelCorrectionThresholdOrNull.HasValue ) lockableSharedData.CachedHotPixelCorrectionThresholdOrNull = lockableSharedData.UnderlyingFenmeNex.HotPixelCorrectionThreshold; return lockableSharedData.CachedHotPixelCorrectionThresholdOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedHotPixelCorrectionThresholdOrNull = value; lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull = value; } }
        }
        public Range<uint> HotPixelCorrectionThresholdRange { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedHotPixelCorrectionThresholdRangeOrNull == null ) lockableSharedData.CachedHotPixelCorrectionThresholdRangeOrNull = lockableSharedData.UnderlyingFenmeNex.HotPixelCorrectionThresholdRange; return lockableSharedData.CachedHotPixelCorrectionThresholdRangeOrNull; } } }
        /// <summary>
        /// Both image dimensions wait for all queued requests, including a ROI and bin change, and
        /// then read the camera, so the size is taken after those changes have reached it.
        /// </summary>
        public Int32 ImageHeight_pixels { get { WaitUntilIdle(); lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.ImageHeight_pixels; } } }
        public Int32 ImageWidth_pixels { get { WaitUntilIdle(); lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.ImageWidth_pixels; } } }
        /// <summary>
        /// Waits only when an arm request is queued, not for a pending disarm. The value always
        /// comes from the camera, never from a cache.
        /// </summary>
        public Boolean IsArmed { get { if ( lockableSharedData.IsArmRequested ) WaitUntilIdle(); lock ( lockableSharedData ) { return lockableSharedData.UnderlyingFenmeNex.IsArmed; } } }
        public Boolean IsCoolingEnabled
        {
            get { if ( lockableSharedData.RequestedIsCoolingEnabledOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsCoolingEnabledOrNull.HasValue ) lockableSharedData.CachedIsCoolingEnabledOrNull = lockableSharedData.UnderlyingFenmeNex.IsCoolingEnabled; return lockableSharedData.CachedIsCoolingEnabledOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsCoolingEnabledOrNull = value; lockableSharedData.RequestedIsCoolingEnabledOrNull = value; } }
        }
        public Boolean IsCoolingSupported { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsCoolingSupportedOrNull.HasValue ) lockableSharedData.CachedIsCoolingSupportedOrNull = lockableSharedData.UnderlyingFenmeNex.IsCoolingSupported; return lockableSharedData.CachedIsCoolingSupportedOrNull.Value; } } }
        public Boolean IsEEPSupported { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsEEPSupportedOrNull.HasValue ) lockableSharedData.CachedIsEEPSupportedOrNull = lockableSharedData.UnderlyingFenmeNex.IsEEPSupported; return lockableSharedData.CachedIsEEPSupportedOrNull.Value; } } }
        public Boolean IsHardwareTriggerActive
        {
            get { if ( lockableSharedData.RequestedIsHardwareTriggerActiveOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsHardwareTriggerActiveOrNull.HasValue ) lockableSharedData.CachedIsHardwareTriggerActiveOrNull = ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex).IsHardwareTriggerActive; return lockableSharedData.CachedIsHardwareTriggerActiveOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsHardwareTriggerActiveOrNull = value; lockableSharedData.RequestedIsHardwareTriggerActiveOrNull = value; } }
        }
        public Boolean IsHotPixelCorrectionEnabled
        {
            get { if ( lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsHotPixelCorrectionEnabledOrNull.HasValue ) lockableSharedData.CachedIsHotPixelCorrectionEnabledOrNull = lockableSharedData.UnderlyingFenmeNex.IsHotPixelCorrectionEnabled; return lockableSharedData.CachedIsHotPixelCorrectionEnabledOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsHotPixelCorrectionEnabledOrNull = value; lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull = value; } }
        }
        public Boolean IsLEDOn
        {
            get { if ( lockableSharedData.RequestedIsLEDOnOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsLEDOnOrNull.HasValue ) lockableSharedData.CachedIsLEDOnOrNull = lockableSharedData.UnderlyingFenmeNex.IsLEDOn; return lockableSharedData.CachedIsLEDOnOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsLEDOnOrNull = value; lockableSharedData.RequestedIsLEDOnOrNull = value; } }
        }
        public Boolean IsLEDSupported { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsLEDSupportedOrNull.HasValue ) lockableSharedData.CachedIsLEDSupportedOrNull = lockableSharedData.UnderlyingFenmeNex.IsLEDSupported; return lockableSharedData.CachedIsLEDSupportedOrNull.Value; } } }
        public Boolean IsNIRBoostEnabled
        {
            get { if ( lockableSharedData.RequestedIsNIRBoostEnabledOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsNIRBoostEnabledOrNull.HasValue ) lockableSharedData.CachedIsNIRBoostEnabledOrNull = lockableSharedData.UnderlyingFenmeNex.IsNIRBoostEnabled; return lockableSharedData.CachedIsNIRBoostEnabledOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsNIRBoostEnabledOrNull = value; lockableSharedData.RequestedIsNIRBoostEnabledOrNull = value; } }
        }
        public Boolean IsNIRBoostSupported { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsNIRBoostSupportedOrNull.HasValue ) lockableSharedData.CachedIsNIRBoostSupportedOrNull = lockableSharedData.UnderlyingFenmeNex.IsNIRBoostSupported; return lockableSharedData.CachedIsNIRBoostSupportedOrNull.Value; } } }
        public Boolean IsTapBalanceEnabled
        {
            get { if ( lockableSharedData.RequestedIsTapBalanceEnabledOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedIsTapBalanceEnabledOrNull.HasValue ) lockableSharedData.CachedIsTapBalanceEnabledOrNull = lockableSharedData.UnderlyingFenmeNex.IsTapBalanceEnabled; return lockableSharedData.CachedIsTapBalanceEnabledOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedIsTapBalanceEnabledOrNull = value; lockableSharedData.RequestedIsTapBalanceEnabledOrNull = value; } }
        }
        public Int32 MaximumNumberOfFramesToQueue
        {
            // After any pending request for this setting has been applied, the value is read from
            // the camera on every call, since this setting has no cache.
            get { if ( lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { return lockableSharedData.UnderlyingFenmeNex.MaximumNumberOfFramesToQueue; } }
            // Only the request is stored. Until the worker applies it, the camera keeps its old
            // limit.
            set  { lock ( lockableSharedData ) { lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull = value; } }
        }
        public String Model { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedModelOrNull == null ) lockableSharedData.CachedModelOrNull = lockableSharedData.UnderlyingFenmeNex.Model; return lockableSharedData.CachedModelOrNull; } } }
        public String Name
        {
            // A camera that reports a null name is asked again on every read, because a null cache
            // means not yet fetched.
            get { if ( lockableSharedData.RequestedNameOrNull != null ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( lockableSharedData.CachedNameOrNull == null ) lockableSharedData.CachedNameOrNull = lockableSharedData.UnderlyingFenmeNex.Name; return lockableSharedData.CachedNameOrNull; } }
            // Example: Name = "A" and then Name = null before the next pass. Both fields become
            // null, "A" is never sent, and the next read fetches the camera's current name.
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedNameOrNull = value; lockableSharedData.RequestedNameOrNull = value; } }
        }
        /// <summary>
        /// Read under the lock without waiting, so it can be polled while settings are queued.
        /// </summary>
        public Int32 NumberOfQueuedFrames { get { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.NumberOfQueuedFrames; } } }
        public OperationMode OperationMode
        {
            get { if ( lockableSharedData.RequestedOperationModeOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedOperationModeOrNull.HasValue ) lockableSharedData.CachedOperationModeOrNull = lockableSharedData.UnderlyingFenmeNex.OperationMode; return lockableSharedData.CachedOperationModeOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedOperationModeOrNull = value; lockableSharedData.RequestedOperationModeOrNull = value; } }
        }
        public ROIAndBin ROIAndBin
        {
            get { if ( lockableSharedData.RequestedROIAndBinOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedROIAndBinOrNull.HasValue ) lockableSharedData.CachedROIAndBinOrNull = lockableSharedData.UnderlyingFenmeNex.ROIAndBin; return lockableSharedData.CachedROIAndBinOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedROIAndBinOrNull = value; lockableSharedData.RequestedROIAndBinOrNull = value; } }
        }
        public uint SensorHeight_pixels { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorHeight_pixelsOrNull.HasValue ) lockableSharedData.CachedSensorHeight_pixelsOrNull = lockableSharedData.UnderlyingFenmeNex.SensorHeight_pixels; return lockableSharedData.CachedSensorHeight_pixelsOrNull.Value; } } }
        public float SensorPixelHeight_um { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorPixelHeight_umOrNull.HasValue ) lockableSharedData.CachedSensorPixelHeight_umOrNull = lockableSharedData.UnderlyingFenmeNex.SensorPixelHeight_um; return lockableSharedData.CachedSensorPixelHeight_umOrNull.Value; } } }
        public uint SensorPixelSize_bytes { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorPixelSize_bytesOrNull.HasValue ) lockableSharedData.CachedSensorPixelSize_bytesOrNull = lockableSharedData.UnderlyingFenmeNex.SensorPixelSize_bytes; return lockableSharedData.CachedSensorPixelSize_bytesOrNull.Value; } } }
        public float SensorPixelWidth_um { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorPixelWidth_umOrNull.HasValue ) lockableSharedData.CachedSensorPixelWidth_umOrNull = lockableSharedData.UnderlyingFenmeNex.SensorPixelWidth_um; return lockableSharedData.CachedSensorPixelWidth_umOrNull.Value; } } }
        /// <summary>
        /// Unlike the other sensor values, it waits for all pending requests before reading. Once
        /// cached, though, it is returned as it stands even after later setting changes.
        /// </summary>
        public uint SensorReadoutTime_ns { get { WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorReadoutTime_nsOrNull.HasValue ) lockableSharedData.CachedSensorReadoutTime_nsOrNull = lockableSharedData.UnderlyingFenmeNex.SensorReadoutTime_ns; return lockableSharedData.CachedSensorReadoutTime_nsOrNull.Value; } } }
        public uint SensorWidth_pixels { get { lock ( lockableSharedData ) { if ( !lockableSharedData.CachedSensorWidth_pixelsOrNull.HasValue ) lockableSharedData.CachedSensorWidth_pixelsOrNull = lockableSharedData.UnderlyingFenmeNex.SensorWidth_pixels; return lockableSharedData.CachedSensorWidth_pixelsOrNull.Value; } } }
        public String SerialNumber { get { lock ( lockableSharedData ) { if ( lockableSharedData.CachedSerialNumberOrNull == null ) lockableSharedData.CachedSerialNumberOrNull = lockableSharedData.UnderlyingFenmeNex.SerialNumber; return lockableSharedData.CachedSerialNumberOrNull; } } }
        public Taps Taps
        {
            get { if ( lockableSharedData.RequestedTapsOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedTapsOrNull.HasValue ) lockableSharedData.CachedTapsOrNull = lockableSharedData.UnderlyingFenmeNex.Taps; return lockableSharedData.CachedTapsOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedTapsOrNull = value; lockableSharedData.RequestedTapsOrNull = value; } }
        }
        public TriggerPolarity TriggerPolarity
        {
            get { if ( lockableSharedData.RequestedTriggerPolarityOrNull.HasValue ) WaitUntilIdle(); lock ( lockableSharedData ) { if ( !lockableSharedData.CachedTriggerPolarityOrNull.HasValue ) lockableSharedData.CachedTriggerPolarityOrNull = lockableSharedData.UnderlyingFenmeNex.TriggerPolarity; return lockableSharedData.CachedTriggerPolarityOrNull.Value; } }
            set  { lock ( lockableSharedData ) { lockableSharedData.CachedTriggerPolarityOrNull = value; lockableSharedData.RequestedTriggerPolarityOrNull = value; } }
        }
        /// <summary>
        /// Calls the camera directly once every queued setting has been applied, so the camera arms
        /// with all values set before this call. A setting that another thread queues between the
        /// wait and the lock is not covered; the worker applies it later.
        /// </summary>
        public void Arm() { WaitUntilIdle(); lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.Arm(); } }
        /// <summary>
        /// Disarm uses the same wait-then-call pattern as Arm.
        /// </summary>
        public void Disarm() { WaitUntilIdle(); lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.Disarm(); } }
        /// <summary>
        /// This method and the frame, gain and frame-rate methods below pass straight to the camera
        /// under the lock without waiting. Queued settings do not delay them, but they still block
        /// while a worker pass is running.
        /// </summary>
        public void FreeAllButGivenNumberOfFrames(Int32 numberOfFramesToLeaveInTheQueue) { lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.FreeAllButGivenNumberOfFrames(numberOfFramesToLeaveInTheQueue); } }
        /// <summary>
        /// The first array returned by the camera is kept, and every later call returns that same
        /// array reference. The white balance matrix below works the same way.
        /// </summary>
        public Single[] GetCameraColorCorrectionMatrix() { lock ( lockableSharedData ) { if ( lockableSharedData.CachedCameraColorCorrectionMatrixOrNull == null ) lockableSharedData.CachedCameraColorCorrectionMatrixOrNull = lockableSharedData.UnderlyingFenmeNex.GetCameraColorCorrectionMatrix(); return lockableSharedData.CachedCameraColorCorrectionMatrixOrNull; } }
        public Single[] GetDefaultWhiteBalanceMatrix() { lock ( lockableSharedData ) { if ( lockableSharedData.CachedDefaultWhiteBalanceMatrixOrNull == null ) lockableSharedData.CachedDefaultWhiteBalanceMatrixOrNull = lockableSharedData.UnderlyingFenmeNex.GetDefaultWhiteBalanceMatrix(); return lockableSharedData.CachedDefaultWhiteBalanceMatrixOrNull; } }
        /// <summary>
        /// Support queries go to the camera on every call; their answers are not cached.
        /// </summary>
        public Boolean GetIsDataRateSupported(DataRate dataRate) { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.GetIsDataRateSupported(dataRate); } }
        public Boolean GetIsOperationModeSupported(OperationMode operationMode) { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.GetIsOperationModeSupported(operationMode); } }
        public Boolean GetIsTapsSupported(Taps taps) { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.GetIsTapsSupported(taps); } }
        /// <summary>
        /// Frame rate control is read and written on the camera directly, not queued. A write takes
        /// effect before any queued setting the worker has not yet picked up.
        /// </summary>
        public Boolean IsFrameRateControlEnabled { get { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.IsFrameRateControlEnabled; } } set { lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.IsFrameRateControlEnabled = value; } } }
        public Double FrameRateControlValue_fps { get { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.FrameRateControlValue_fps; } } set { lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.FrameRateControlValue_fps = value; } } }
        public Range<Double> FrameRateControlValueRange_fps { get { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.FrameRateControlValueRange_fps; } } }
        public Double ConvertGainToDecibels(Int32 index) { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.ConvertGainToDecibels(index); } }
        public Double GetMeasuredFrameRate() { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.GetMeasuredFrameRate(); } }
        public Frame GetPendingFrameOrNull() { lock (lockableSharedData) { return lockableSharedData.UnderlyingFenmeNex.GetPendingFrameOrNull(); } }
        public void GetROIRange(out uint upper_left_x_min, out uint upper_left_x_max, out uint upper_left_y_min, out uint upper_left_y_max, out uint lower_right_x_min, out uint lower_right_x_max, out uint lower_right_y_min, out uint lower_right_y_max) { lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.GetROIRange(out upper_left_x_min, out upper_left_x_max, out upper_left_y_min, out upper_left_y_max, out lower_right_x_min, out lower_right_x_max, out lower_right_y_min, out lower_right_y_max); } }
        /// <summary>
        /// Waits like Arm, so the trigger reaches a camera that already holds every setting queued
        /// before the call.
        /// </summary>
        public void IssueSoftwareTrigger() { WaitUntilIdle(); lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.IssueSoftwareTrigger(); } }
        /// <summary>
        /// Raised only by the forwarding handlers attached in the constructor, always with this
        /// wrapper as sender.
        /// </summary>
        public event OnDiagnosticsMessageDelegate OnDiagnosticsMessage;
        public event OnImageFrameAvailableDelegate OnImageFrameAvailable;
        public void SetIsEEPEnabled(Boolean isEnabled) { lock (lockableSharedData) { lockableSharedData.UnderlyingFenmeNex.SetIsEEPEnabled(isEnabled); } }

        // IFenmeNexInternal
        public void _SetReservedCommandCallBack(System.Action<string, int> reservedCommandCallback) { lock ( lockableSharedData ) { ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex)._SetReservedCommandCallBack(reservedCommandCallback); } }
        /// <summary>
        /// Internal commands and image release pass through under the lock without waiting for
        /// queued settings.
        /// </summary>
        public void InternalCommand(string commands) { lock (lockableSharedData) { ((IFenmeNexInternal)lockableSharedData.UnderlyingFenmeNex).InternalCommand( commands ); } }
        public void ReleaseImageData(IImageData imageData) { lock (lockableSharedData) { ( ( IFenmeNexInternal )lockableSharedData.UnderlyingFenmeNex).ReleaseImageData(imageData); } }

        /// <summary>
        /// This spins until no request of any kind is pending, or the worker has ended. It must
        /// never be called while holding the lock, or the worker could never clear the requests
        /// and this would loop forever. Every caller in this class calls it before taking the lock.
        /// </summary>
        void WaitUntilIdle()
        {
            // Each check takes and then releases the lock, so the worker can run a pass between
            // two checks.
            var keepWaiting = true;
            while ( keepWaiting )
            {
                lock ( lockableSharedData )
                {
                    // Lists exactly the requests the worker applies. Any request the worker gains
                    // must be added here too, or callers would stop waiting before it reaches the
                    // camera.
                    keepWaiting =   lockableSharedData.IsArmRequested ||
                        lockableSharedData.IsDisarmRequested ||
                        lockableSharedData.RequestedExposureTime_usOrNull.HasValue ||
                        lockableSharedData.RequestedGainOrNull.HasValue ||
                        lockableSharedData.RequestedOperationModeOrNull.HasValue ||
                        lockableSharedData.RequestedFramesPerTrigger_zeroForUnlimitedOrNull.HasValue ||
                        lockableSharedData.RequestedBlackLevelOrNull.HasValue ||
                        lockableSharedData.RequestedDataRateOrNull.HasValue ||
                        lockableSharedData.RequestedHotPixelCorrectionThresholdOrNull.HasValue ||
                        lockableSharedData.RequestedIsCoolingEnabledOrNull.HasValue ||
                        lockableSharedData.RequestedIsHotPixelCorrectionEnabledOrNull.HasValue ||
                        lockableSharedData.RequestedIsLEDOnOrNull.HasValue ||
                        lockableSharedData.RequestedIsNIRBoostEnabledOrNull.HasValue ||
                        lockableSharedData.RequestedIsTapBalanceEnabledOrNull.HasValue ||
                        lockableSharedData.RequestedMaximumNumberOfFramesToQueueOrNull.HasValue ||
                        ( lockableSharedData.RequestedNameOrNull != null )  ||
                        lockableSharedData.RequestedROIAndBinOrNull.HasValue ||
                        lockableSharedData.RequestedTapsOrNull.HasValue ||
                        lockableSharedData.RequestedTriggerPolarityOrNull.HasValue ||
                        lockableSharedData.RequestedIsHardwareTriggerActiveOrNull.HasValue ||
                        lockableSharedData.RequestedReservedParameter1OrNull.HasValue ||
                        lockableSharedData.RequestedReservedParameter2OrNull.HasValue ||
                        lockableSharedData.RequestedReservedParameter3OrNull.HasValue
                    ;
                }
                // A worker that ended by an exception clears no more requests.
                keepWaiting = keepWaiting && !task.IsCompleted;
                // Gives up the time slice between checks. The loop never sleeps, so a waiting
                // caller keeps its thread busy until the worker catches up.
                Thread.Yield();
            }
        }

        /// <summary>
        /// A holder of public fields with no logic of its own. Cached fields use null to mean not
        /// yet known. Requested fields use null, or false for the two arm flags, to mean nothing is
        /// pending.
        /// </summary>
        class LockableSharedData
        {
            /// <summary>
            /// Caches of reference types such as these ranges are tested against null, and caches
            /// of value types use nullable wrappers; either way null means not yet read.
            /// </summary>
            public Range<uint> CachedBinXRangeOrNull;
            public Range<uint> CachedBinYRangeOrNull;
            public uint? CachedBitDepthOrNull;
            public uint? CachedBlackLevelOrNull;
            public Range<uint> CachedBlackLevelRangeOrNull;
            public ColorCorrectionMatrixOutputColorSpace? CachedCameraColorCorrectionMatrixOutputColorSpaceOrNull;
            public CameraSensorType? CachedCameraSensorTypeOrNull;
            public CameraUSBPortType? CachedCameraUSBPortTypeOrNull;
            public ColorFilterArrayPhase? CachedColorFilterArrayPhaseOrNull;
            public CommunicationInterface? CachedCommunicationInterfaceOrNull;
            public DataRate? CachedDataRateOrNull;
            public uint? CachedExposureTime_usOrNull;
            public Range<uint> CachedExposureTimeRange_usOrNull;
            public uint? CachedFeatureListOrNull;
            public uint? CachedFeatureValidFlagsOrNull;
            public string CachedFirmwareVersionOrNull;
            public uint? CachedFramesPerTrigger_zeroForUnlimitedOrNull;
            public Range<uint> CachedFramesPerTriggerRangeOrNull;
            public uint? CachedGainOrNull;
            public Range<uint> CachedGainRangeOrNull;
            public uint? CachedHotPixelCorrectionThresholdOrNull;
            public Range<uint> CachedHotPixelCorrectionThresholdRangeOrNull;
            public bool? CachedIsCoolingEnabledOrNull;
            public bool? CachedIsCoolingSupportedOrNull;
            public bool? CachedIsEEPSupportedOrNull;
            public bool? CachedIsHardwareTriggerActiveOrNull;
            public bool? CachedIsHotPixelCorrectionEnabledOrNull;
            public bool? CachedIsLEDOnOrNull;
            public bool? CachedIsLEDSupportedOrNull;
            public bool? CachedIsNIRBoostEnabledOrNull;
            public bool? CachedIsNIRBoostSupportedOrNull;
            public bool? CachedIsTapBalanceEnabledOrNull;
            public string CachedModelOrNull;
            public string CachedNameOrNull;
            public OperationMode? CachedOperationModeOrNull;
            public ROIAndBin? CachedROIAndBinOrNull;
            public uint? CachedSensorHeight_pixelsOrNull;
            public float? CachedSensorPixelHeight_umOrNull;
            public uint? CachedSensorPixelSize_bytesOrNull;
            public float? CachedSensorPixelWidth_umOrNull;
            public uint? CachedSensorReadoutTime_nsOrNull;
            public uint? CachedSensorWidth_pixelsOrNull;
            public string CachedSerialNumberOrNull;
            public Taps? CachedTapsOrNull;
            public TriggerPolarity? CachedTriggerPolarityOrNull;
            public float[] CachedCameraColorCorrectionMatrixOrNull;
            public float[] CachedDefaultWhiteBalanceMatrixOrNull;
            public PolarPhase? CachedPolarPhaseOrNull;
            /// <summary>
            /// Arm and disarm requests are flags rather than nullable values. The worker clears
            /// each one before acting on it.
            /// </summary>
            public bool IsArmRequested;
            public bool IsDisarmRequested;
            /// <summary>
            /// Each Requested field holds at most one pending value, so a later set overwrites one
            /// that has not yet been applied.
            /// </summary>
            public uint? RequestedBlackLevelOrNull;
            public DataRate? RequestedDataRateOrNull;
            public uint? RequestedExposureTime_usOrNull;
            public uint? RequestedFramesPerTrigger_zeroForUnlimitedOrNull;
            public uint? RequestedGainOrNull;
            public uint? RequestedHotPixelCorrectionThresholdOrNull;
            public bool? RequestedIsCoolingEnabledOrNull;
            public bool? RequestedIsHardwareTriggerActiveOrNull;
            public bool? RequestedIsHotPixelCorrectionEnabledOrNull;
            public bool? RequestedIsLEDOnOrNull;
            public bool? RequestedIsNIRBoostEnabledOrNull;
            public bool? RequestedIsTapBalanceEnabledOrNull;
            public int? RequestedMaximumNumberOfFramesToQueueOrNull;
            /// <summary>
            /// Annotated as possibly null, because null here means no name change is queued.
            /// </summary>
            [CanBeNull]
            public string RequestedNameOrNull;
            public OperationMode? RequestedOperationModeOrNull;
            public uint? RequestedReservedParameter1OrNull;
            public uint? RequestedReservedParameter2OrNull;
            public uint? RequestedReservedParameter3OrNull;
            public ROIAndBin? RequestedROIAndBinOrNull;
            public Taps? RequestedTapsOrNull;
            public TriggerPolarity? RequestedTriggerPolarityOrNull;
            /// <summary>
            /// Set once by the constructor. The worker uses its own local copy of the same
            /// reference, taken from the task state.
            /// </summary>
            public IFenmeNex UnderlyingFenmeNex;
        }
    }
}
