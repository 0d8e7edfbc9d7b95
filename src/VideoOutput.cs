using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace jalnetor
{
    /// <summary>
    /// A video output channel on an open board device.
    /// </summary>
    public class VideoOutput
    {
        /// <summary>
        /// Appropriate GUID for a "normal" video input source
        /// </summary>
        public static readonly Guid srcInputSource = new Guid(0x75652CCE, 0x50E7, 0x4FDD, 0xB3, 0x0B, 0x6B, 0x56, 0x2C, 0x1F, 0x96, 0xF8);

        /// <summary>
        /// Appropriate GUID for a "normal" video output destination
        /// </summary>
        public static readonly Guid destVideoOutput = new Guid(0xA6B09463, 0x5AE1, 0x44FD, 0x98, 0x05, 0xAC, 0x67, 0xBE, 0xC0, 0x4C, 0xF0);
        /// <summary>
        /// Handles owned by this object, released in reverse order of creation by Close;
        /// IntPtr.Zero means not held.
        /// </summary>
        private IntPtr m_Mem;
        private IntPtr m_Src;
        private IntPtr m_Dest;
        private IntPtr m_Connection;
        private UInt32 m_Width;
        private UInt32 m_Height;


        /// <summary>
        /// Create an SDK video output channel from an already opened device.
        /// </summary>
        /// <param name="Dev">An open board device, should not be closed until VideoOutput object is finished</param>
        /// <param name="Standard">NTSC or PAL video standard</param>
        /// <param name="Type">Composite or component output</param>
        /// <param name="SquarePixel">True if output should use square pixels (640x480 or 768x576) instead of ar601 (720x480 or 720x576)</param>
        internal VideoOutput(Device Dev, VideoStandard Standard, VideoType Type, bool SquarePixel)
        {
            // Only NTSC and PAL have a size here; any other standard throws before anything is
            // allocated.
            switch (Standard)
            {
                case VideoStandard.standardNTSC:
                    // Square pixels give 640 wide for NTSC, otherwise 720; height stays 480 either
                    // way.
                    m_Width = (SquarePixel) ? 640u : 720;
                    m_Height = 480;
                    break;
                case VideoStandard.standardPAL:
                    m_Width = (SquarePixel) ? 768u : 720;
                    m_Height = 576;
                    break;
                default:
                    throw new DeviceException();
            }

            // Two bytes per pixel are reserved, e.g. 720*480*2 = 691200 bytes for NTSC at 720
            // wide.
            m_Mem = jalneTorDLL.dpAllocateDeviceMemory(IntPtr.Zero, m_Width*m_Height*2);
            if (m_Mem == IntPtr.Zero)
                throw new DeviceException();

            jalneTorDLL.DPSRCPARAMS_INPUTSOURCE SrcParams = new jalneTorDLL.DPSRCPARAMS_INPUTSOURCE();
            SrcParams.Size = (uint)Marshal.SizeOf(typeof(jalneTorDLL.DPSRCPARAMS_INPUTSOURCE));
            SrcParams.SourceMemory = m_Mem;
            SrcParams.Colorspace = (uint)colorspace.colorspacePlanarYUV;
            SrcParams.Width = m_Width;
            SrcParams.Height = m_Height;

            Guid SrcGuid = srcInputSource;
            // A failure here or further down throws with the memory and any earlier handles still
            // held; Close or the finalizer frees them.
            m_Src = jalneTorDLL.dpCreateDeviceSource(Dev.GetHandle(), ref SrcGuid, ref SrcParams);
            if (m_Src == IntPtr.Zero)
                throw new DeviceException();

            jalneTorDLL.DPDESTPARAMS_VIDOUT DestParams = new jalneTorDLL.DPDESTPARAMS_VIDOUT();
            DestParams.Size = (uint)Marshal.SizeOf(typeof(jalneTorDLL.DPDESTPARAMS_VIDOUT));
            DestParams.dwVideoType = (uint)Type;

            Guid DestGuid = destVideoOutput;
            m_Dest = jalneTorDLL.dpCreateDeviceDest(Dev.GetHandle(), ref DestGuid, ref DestParams);
            if (m_Dest == IntPtr.Zero)
                throw new DeviceException();

            // The connection ties the source to the destination, so both must exist before it is
            // created.
            m_Connection = jalneTorDLL.dpCreateSurfaceConnection(m_Src, m_Dest);
            if (m_Connection == IntPtr.Zero)
                throw new DeviceException();

        }

        //Closes the current output channel, if one exists
        /// <summary>
        /// Closes the current output channel.
        /// </summary>
        public void Close()
        {
            // The connection is deleted first because it refers to the source and destination
            // below it.
            if (m_Connection != IntPtr.Zero)
                jalneTorDLL.dpDeleteSurfaceConnection(m_Connection);
            // Each handle is cleared after release so a second Close, or the finalizer after an
            // explicit Close, does nothing.
            m_Connection = IntPtr.Zero;

            if (m_Dest != IntPtr.Zero)
                jalneTorDLL.dpDeleteDest(m_Dest);
            m_Dest = IntPtr.Zero;

            if (m_Src != IntPtr.Zero)
                jalneTorDLL.dpDeleteDeviceSource(m_Src);
            m_Src = IntPtr.Zero;

            // Memory goes last because the source was created pointing at it.
            if (m_Mem != IntPtr.Zero)
                jalneTorDLL.dpFreeDeviceMemory(m_Mem);
            m_Mem = IntPtr.Zero;
        }

        /// <summary>
        /// Destroy this object by closing open device channels
        /// </summary>
        ~VideoOutput()
        {
            Close();   
        }

        /// <summary>
        /// Write the image to the current video frame buffer.
        /// </summary>
        /// <param name="Output">A 32 bit per pixel bitmap, of correct size for video standard (640x480 or 720x480 for NTSC, 768x576 or 720x576 for PAL)</param>
        public void SetOutputImage(System.Drawing.Bitmap Output)
        {
            
            // Conversion reads m_Width by m_Height pixels in rows of m_Width, so a bitmap of any
            // other size is refused.
            if (Output.Width != m_Width || Output.Height != m_Height)
                throw new DeviceException();
            // The bitmap is locked as 32 bit ARGB whatever its stored format, matching the RGB32
            // colorspace passed to the conversion.
            System.Drawing.Imaging.BitmapData d = Output.LockBits(new System.Drawing.Rectangle(0,0,Output.Width,Output.Height),System.Drawing.Imaging.ImageLockMode.ReadOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr Mem = jalneTorDLL.dpLockDeviceMemory(m_Mem);
            jalneTorDLL.dpColorspaceConvert((UInt32)colorspace.colorspaceRGB32,d.Scan0,(int)m_Width,(int)m_Height,(UInt32)colorspace.colorspacePlanarYUV,Mem);
            jalneTorDLL.dpUnlockDeviceMemory(m_Mem);
            // The bitmap stays locked until the device copy is done, so Scan0 is valid throughout.
            Output.UnlockBits(d);
            
            jalneTorDLL.DPSRCPARAMS_INPUTSOURCE Params = new jalneTorDLL.DPSRCPARAMS_INPUTSOURCE();
            Params.Size = (uint) Marshal.SizeOf(typeof(jalneTorDLL.DPSRCPARAMS_INPUTSOURCE));
            Params.SourceMemory = m_Mem;
            Params.Colorspace = (uint)colorspace.colorspacePlanarYUV;
            Params.Width = m_Width;
            Params.Height = m_Height;
            // Passing the source parameters again after the buffer is filled is what puts the new
            // picture on the output.
            int ret = jalneTorDLL.dpSetPipeParams(m_Src, ref Params);
            if (ret < 0)
                throw new DeviceException();
        }
    }
}
