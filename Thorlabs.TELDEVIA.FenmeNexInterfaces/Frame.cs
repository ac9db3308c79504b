/*
 * Immutable record of one captured image: the image data, its frame number, and the exposure,
 * gain, black level and relative timestamp captured with it. Each of these per-frame settings is
 * null when not reported. All values are fixed in the constructor.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public class Frame
    {
        public Thorlabs.TELDEVIA.ImageDataInterfaces.IImageData ImageData { get; }
        public uint FrameNumber { get; }
        public uint? ExposureTime_us_orNull { get; }
        public uint? GainOrNull { get; }
        public uint? BlackLevelOrNull { get; }
        public ulong? TimeStampRelative_ns_OrNull { get; }

        /// <summary>
        /// The timestamp parameter defaults to null, so callers without one can omit it.
        /// </summary>
        public Frame(
            Thorlabs.TELDEVIA.ImageDataInterfaces.IImageData imageData,
            uint frameNumber,
            uint? exposureTime_us_orNull,
            uint? gainOrNull,
            uint? blackLevelOrNull,
            ulong? timeStampRelative_ns_OrNull = default)
        { 
            ImageData = imageData;
            FrameNumber = frameNumber;
            ExposureTime_us_orNull = exposureTime_us_orNull;
            GainOrNull = gainOrNull;
            BlackLevelOrNull = blackLevelOrNull;
            TimeStampRelative_ns_OrNull = timeStampRelative_ns_OrNull;
        }
    }
}
