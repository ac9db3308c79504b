// Stand-in for the SDK1 camera driver's managed wrapper, written for this project so its code can
// run here. It simulates the device; it is not the real driver. This is one delivered frame.
using System;

namespace thorlabs_teldevia_camera_sdk1_cli
{
    public class TeldeviaImageDotNet
    {
        private readonly uint frameNumber, width, height, channels, bitsPerPixel;
        private ushort[] data;

        internal TeldeviaImageDotNet(uint frameNumber, uint width, uint height, uint channels, uint bitsPerPixel, ushort[] data)
        {
            this.frameNumber = frameNumber;
            this.width = width;
            this.height = height;
            this.channels = channels;
            this.bitsPerPixel = bitsPerPixel;
            this.data = data;
        }

        public bool IsValidImage() => data != null && data.Length > 0;

        public uint FrameNumber() => frameNumber;

        public uint BitsPerPixel() => bitsPerPixel;

        public uint Width() => width;

        public uint Height() => height;

        public uint Channels() => channels;

        /// <summary>
        /// Copies the pixels, row by row, to the start of the buffer. False if the image was freed
        /// or the buffer is too small.
        /// </summary>
        public bool Get_Data_1D_PackedBGRIfColor(ushort[] buffer)
        {
            ushort[] pixels = data;
            if (pixels == null || buffer == null || buffer.Length < pixels.Length)
                return false;
            Array.Copy(pixels, buffer, pixels.Length);
            return true;
        }

        internal int SizeInBytes(uint bytesPerPixel) => (int)(width * height * channels * bytesPerPixel);

        internal void Free() => data = null;
    }
}
