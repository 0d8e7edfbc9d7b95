using System;
using System.Runtime.InteropServices;
using System.Drawing;


namespace jalnetor
{
    /// <summary>
    /// P/Invoke declarations for jalnetor.dll. Every entry uses StdCall, so a mismatched calling
    /// convention or parameter width would corrupt the stack. Native long and DWORD are 32-bit on
    /// Windows, which is why they map to int and uint here and not to the 64-bit C# long.
    /// </summary>
    class jalneTorDLL
    {

        // HANDLE dpAllocateDeviceMemory (HANDLE hDevice, DWORD dwSize)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpAllocateDeviceMemory (IntPtr hDevice, uint dwSize);
        // int dpCapture (HANDLE hDevice, bool bCapture)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpCapture (IntPtr hDevice, [MarshalAs(UnmanagedType.Bool)] Boolean bCapture);
        // int dpCloseDevice (HANDLE hDevice)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpCloseDevice (IntPtr hDevice);
        // HANDLE dpCreateDestFromDeviceMemory (HANDLE hMem, long lWidth, long lHeight, DWORD dwColorspace)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateDestFromDeviceMemory (IntPtr hMem, int lWidth, int lHeight, uint dwColorspace);
        // HANDLE dpCreateDestFromVGA (GUID *lpguidDisplay, long x, long y, long lWidth, long lHeight)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateDestFromVGA (ref Guid lpguidDisplay, int x, int y, int lWidth, int lHeight);
        // HANDLE dpCreatePipeStage (HANDLE hDevice, GUID *guidPipe, DPPIPEPARAMS *pPipeParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreatePipeStage (IntPtr hDevice, [In] ref Guid pguidPipe, [In] ref DPPIPEPARAMS_JPEG pPipeParams);
        // HANDLE dpCreatePipeStage (HANDLE hDevice, GUID *pguidPipe, DPPIPEPARAMS_THROTTLE *PipeParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreatePipeStage (IntPtr hDevice, [In] ref Guid pguidPipe, [In] ref DPPIPEPARAMS_THROTTLE PipeParams);
        // int dpCreateSourceConfiguration (DPVIDEOCONFIG *pVideoConfig, GUID *pguidConfig)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpCreateSourceConfiguration (ref DPVIDEOCONFIG pVideoConfig, ref Guid pguidConfig);
        // int dpCreateSourceConfigurationEx (DPANALOGVIDEOCONFIG *pVideoConfig, GUID *pguidConfig)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpCreateSourceConfigurationEx (ref DPANALOGVIDEOCONFIG pVideoConfig, ref Guid pguidConfig);
        // HANDLE dpCreateSurfaceConnection (HANDLE hSource, HANDLE hDest) 
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateSurfaceConnection (IntPtr hSource, IntPtr hDest);
        // HANDLE dpCreateSurfaceContainer (HANDLE *pDestSurfaces, long lCount)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateSurfaceContainer (IntPtr[] pDestSurfaces, int lCount);
        // BOOL dpDeleteDest (HANDLE hDest)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpDeleteDest (IntPtr hDest);
        // BOOL dpDeletePipeStage (HANDLE hPipe)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpDeletePipeStage (IntPtr hPipe);
        // int dpDeleteSourceConfiguration (GUID *pguidConfig)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpDeleteSourceConfiguration (ref Guid pguidConfig);
        // BOOL dpDeleteSurfaceConnection (HANDLE hConnection)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpDeleteSurfaceConnection (IntPtr hConnection);
        // HANDLE dpDuplicateDest (HANDLE hDest)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpDuplicateDest (IntPtr hDest);
        // int dpEnumDevices (HANDLE *pDeviceEnum, DEVICEINFO *pInfo)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpEnumDevices (ref IntPtr pDeviceEnum, ref DEVICEINFO pInfo);
        // BOOL dpFreeDeviceMemory (HANDLE hMemory)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpFreeDeviceMemory (IntPtr hMemory);
        // int dpGetInputAdjustment (HANDLE hDevice, long lIndex, GUID *guidAdjustment, long *plValue)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetInputAdjustment (IntPtr hDevice, int lIndex, ref Guid guidAdjustment, ref int plValue);
        // int dpGetHardwareInfo (HANDLE hDevice, DPHARDWAREINFO *pInfo)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetHardwareInfo (IntPtr hDevice, ref DPHARDWAREINFO pInfo);
        // int dpGetHardwareInfo (HANDLE hDevice, DPHARDWAREINFO *pInfo)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetHardwareInfo (IntPtr hDevice, IntPtr pInfo);
        // HANDLE dpGetPipeDest (HANDLE hPipe)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpGetPipeDest (IntPtr hPipe);
        // HANDLE dpGetPipeSource (HANDLE hPipe)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpGetPipeSource (IntPtr hPipe);
        // int dpGetSourceConfiguration (GUID *pguidConfig, DPVIDEOCONFIG *pVideoConfig)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetSourceConfiguration (ref Guid pguidConfig, ref DPVIDEOCONFIG pVideoConfig);
        // int dpGetSurfaceData (HANDLE hDest, BYTE *lpBuffer, DWORD *pdwSize)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetSurfaceData (IntPtr hDest, byte[] lpBuffer, byte[] pdwSize);
        // int dpGetTriggerCaps (HANDLE hDevice, long lIndex, DWORD *pdwCaps)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetTriggerCaps (IntPtr hDevice, int lIndex, ref uint pdwCaps);
        // int dpGetTriggerCount (HANDLE hDevice)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetTriggerCount (IntPtr hDevice);
        // int dpGetTriggerState (HANDLE hDevice, long lIndex, DWORD *pdwState)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetTriggerState (IntPtr hDevice, int lIndex, ref uint pdwState);
        // int dpGetVideoStatus (HANDLE hDevice, DWORD *pdwStatus)
        [DllImport("jalnetor.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int dpGetVideoStatus(IntPtr hDevice, ref uint pdwStatus);
        // HANDLE dpOpenDevice (GUID *guidDevice, long lDeviceIndex)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpOpenDevice (ref Guid guidDevice, int lDeviceIndex);
        // int dpRecvSerial (HANDLE hDevice, BYTE *pData, long *plBytes, long lTimeoutMS)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpRecvSerial (IntPtr hDevice, byte[] pData, ref int plBytes, int lTimeoutMS);
        // int dpSendSerial (HANDLE hDevice, BYTE *pData, long *plBytes, long lTimeoutMS)
        [DllImport("jalnetor.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int dpSendSerial(IntPtr hDevice, byte[] pData, ref int plBytes, int lTimeoutMS);
        // int dpSetDestCallback (HANDLE hDest, dpCallbackProc callback, void *lpUser)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetDestCallback (IntPtr hDest, dpCallbackProc callback, IntPtr lpUser);
        // int dpSetDestParams (HANDLE hDest, long x, long y, long lWidth, long lHeight)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetDestParams (IntPtr hDest, int x, int y, int lWidth, int lHeight);
        // HANDLE dpSetDeviceInput (HANDLE hDevice, GUID *guidInput, long lSourceNumber, long lInputIndex)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpSetDeviceInput (IntPtr hDevice, [In] ref Guid guidInput, int lSourceNumber, int lInputIndex);
        // int dpSetInputAdjustment (HANDLE hDevice, long sourceNumber, GUID *guidAdjustment, long lValue)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetInputAdjustment (IntPtr hDevice, int sourceNumber, ref Guid guidAdjustment, int lValue);
        // int dpSetPipeParams (HANDLE hPipe, DPPIPEPARAMS *pPipeParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetPipeParams (IntPtr hPipe, ref DPPIPEPARAMS_JPEG pPipeParams);
        // int dpSetPipeParams (HANDLE hPipe, DPPIPEPARAMS_THROTTLE *pPipeParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetPipeParams (IntPtr hPipe, ref DPPIPEPARAMS_THROTTLE pPipeParams);
        // int dpSetPipeParams (HANDLE hPipe, DPSRCPARAMS_INPUTSOURCE	*pPipeParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetPipeParams (IntPtr hPipe, ref DPSRCPARAMS_INPUTSOURCE pPipeParams);
        // int dpSetTriggerCallback (HANDLE hDevice, dpCallbackProc callback, void *lpUser)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetTriggerCallback (IntPtr hDevice, dpCallbackProc callback, IntPtr lpUser);
        // int dpSetTriggerState (HANDLE hDevice, long lIndex, DWORD dwState)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetTriggerState (IntPtr hDevice, int lIndex, uint dwState);
        // int dpSetTriggerStateEx (HANDLE hDevice, long lIndex, DWORD dwInitState, long lTransition1US, long lTransition2US, long lGrabUS, DWORD dwTriggerStart)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetTriggerStateEx (IntPtr hDevice, int lIndex, uint dwInitState, int lTransition1US, int lTransition2US, int lGrabUS, uint dwTriggerStart);
        // int dpSetupSerial (HANDLE hDevice, long lBaud, long lDataBits, long lParity, long lStopBits)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpSetupSerial (IntPtr hDevice, int lBaud, int lDataBits, int lParity, int lStopBits);
        // int dpGetInterfaceFromHandle (HANDLE hHandle, const IID* const piid, void** const ppv)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpGetInterfaceFromHandle (IntPtr hHandle, [In] ref Guid iid, out IntPtr ppv);

        // HANDLE dpCreateDeviceSource (HANDLE Device, LPGUID Source, const DPSRCPARAMS_INPUTSOURCE* const SourceParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateDeviceSource (IntPtr Device, [In] ref Guid Source, [In] ref DPSRCPARAMS_INPUTSOURCE SourceParams);

        // BOOL dpDeleteDeviceSource (HANDLE hSrc)
        [DllImport("jalnetor.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int dpDeleteDeviceSource(IntPtr hSrc);

        // DPTDLL int dpColorspaceConvert (DWORD dwColorspaceIn, void* pInput, long lWidth, long lHeight, DWORD dwColorspaceOut, void* pOutput)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int dpColorspaceConvert (uint dwColorspaceIn, IntPtr pInput, int lWidth, int lHeight, uint dwColorspaceOut, IntPtr pOutput);
        // DPTDLL HANDLE dpLockDeviceMemory (HANDLE hMemory)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpLockDeviceMemory (IntPtr hMemory);
        // DPTDLL HANDLE dpUnlockDeviceMemory (HANDLE hMemory)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpUnlockDeviceMemory (IntPtr hMemory);
        // HANDLE dpCreateDeviceDest (HANDLE hDevice, GUID *pguidDest, DPDESTPARAMS_VIDOUT *pDestParams)
        [DllImport("jalnetor.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern IntPtr dpCreateDeviceDest (IntPtr hDevice, [In] ref Guid pguidDest, [In] ref DPDESTPARAMS_VIDOUT pDestParams);


        // Callback Proc delegate
        public delegate int dpCallbackProc (IntPtr user, IntPtr reserved);


        /// <summary>
        /// Native device enumeration record. The Unicode CharSet makes szDeviceDesc marshal as 128
        /// UTF-16 characters inline, so the native layout must use wide characters for this size to
        /// match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVICEINFO
        {
            /// <summary>
            /// Identifies the device type, which dpOpenDevice takes by reference.
            /// </summary>
            public Guid guidDevice;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szDeviceDesc;
            /// <summary>
            /// The number of devices of this type. Valid lDeviceIndex values for dpOpenDevice are
            /// presumably 0 up to this count minus one.
            /// </summary>
            public uint dwDeviceCount;
            /// <summary>
            /// The padding must stay exactly 15 entries. A null or short array does not fill the
            /// reserved area and shifts nothing after it, but the total size has to match what the
            /// native side writes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        /// <summary>
        /// Extended analog source configuration passed to dpCreateSourceConfigurationEx. dwSize
        /// should hold Marshal.SizeOf of this struct so the native side can tell which version of
        /// the layout it received.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPANALOGVIDEOCONFIG
        {
            public uint dwSize;
            /// <summary>
            /// Private, so callers cannot set it. It stays an all-zero Guid unless the native side
            /// fills it in.
            /// </summary>
            private Guid guidConfigType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U4)]
            public uint[] dwBaseReserved;
            public uint dwTotalWidth;
            public uint dwTotalHeight;
            public uint dwActiveWidth;
            public uint dwActiveHeight;
            public uint dwHorzOffset;
            public uint dwVertOffset;
            public uint dwPixelClock;
            public uint dwVideoType;
            public uint dwFlags;
            /// <summary>
            /// Trailing padding of 23 DWORDs. Changing the count changes the struct size that the
            /// native side checks.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        /// <summary>
        /// The layout of the data a destination callback delivers. Field order and widths must
        /// match the native record exactly, because it is read from unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPDESTCALLBACKINFO
        {
            /// <summary>
            /// Stored as a raw 64-bit value. DateTime.FromFileTimeUtc converts it.
            /// </summary>
            public ulong ftCapture; // Time of capture in 64-bit Windows FILETIME
            public uint dwSize;
            private IntPtr hDest;  // Don't use. Use Callback hDest instead.
            public uint dwWidth;
            public uint dwHeight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        /// <summary>
        /// Parameters for dpCreateDeviceDest with video output. Size must be set to Marshal.SizeOf
        /// of this struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPDESTPARAMS_VIDOUT
        {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] BaseReserved;
            /// <summary>
            /// Fixed 64-byte single-byte text buffers, passed as raw bytes with no string
            /// conversion. Each array must be exactly 64 long for the layout to hold, and any text
            /// shorter than that needs a terminating zero byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64, ArraySubType = UnmanagedType.I1)]
            public Byte[] lpszString1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64, ArraySubType = UnmanagedType.I1)]
            public Byte[] lpszString2;
            /// <summary>
            /// Screen positions of the overlay strings and of the date and time text, 16 bits each.
            /// </summary>
            public ushort wString1X;
            public ushort wString1Y;
            public ushort wString2X;
            public ushort wString2Y;
            public ushort wDateX;
            public ushort wDateY;
            public ushort wTimeX;
            public ushort wTimeY;
            public uint dwFlags;
            public uint dwVideoType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.U4)]
            public uint[] Reserved;
        }

        /// <summary>
        /// The full hardware information block. It ends with 16 version records, so it is much
        /// larger than DPHARDWAREINFOBASE. dwSize tells the native side which of the two layouts
        /// the caller passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPHARDWAREINFO
        {
            public uint dwSize;
            public uint dwSerial;
            public uint dwRev;
            public uint dwECOLevel;
            /// <summary>
            /// 64 UTF-16 characters inline, because the struct uses CharSet.Unicode.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szwDeviceName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
            /// <summary>
            /// Exactly 16 nested records, each marshalled with its own fixed reserved array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public DPHARDWAREVERINFO[] verInfo;
        }

        /// <summary>
        /// A shorter variant of the hardware info that has dwDeviceVariant in place of the first
        /// reserved DWORD. It can be passed through the IntPtr overload of dpGetHardwareInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPHARDWAREINFOBASE
        {
            public uint dwSize;
            public uint dwSerial;
            public uint dwRev;
            public uint dwECOLevel;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szwDeviceName;
            public uint dwDeviceVariant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }


        /// <summary>
        /// A version entry for one hardware component, keyed by Guid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPHARDWAREVERINFO
        {
            public Guid guidHardware;
            public uint dwVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        #region Pipe stage params structures

        /// <summary>
        /// This struct has no StructLayout attribute, so it relies on the default sequential layout
        /// for structs. dwSize must hold its marshalled size, which JPEGPipeInfo sets.
        /// </summary>
        public struct DPPIPEPARAMS_JPEG
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] dwBaseReserved;	// Reserved for base class.
            /// <summary>
            /// Values outside 1 to 100 are not checked on the managed side.
            /// </summary>
            public uint dwQFactor;			// 1->100: JPEG Scale factor.
            public uint dwMaxCompressedSize; // Max size of the compressed image.
            public ushort wHorzScale;		// Not currently used.
            public ushort wVertScale;		// Not currently used.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;		// Reserved
        }

        /// <summary>
        /// Frame-rate limit expressed as a fraction. For example, Numerator 15 and Denominator 2
        /// give 7.5 frames per second. A zero Denominator gives no meaningful rate.
        /// </summary>
        public struct DPPIPEPARAMS_THROTTLE
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] dwBaseReserved;	// Reserved to base structure.
	        /// <summary>
	        /// The two 16-bit fields share one DWORD slot in the native layout.
	        /// </summary>
	        public ushort Numerator;		// Numerator of frame rate value
	        public ushort Denominator;		// Denominator of frame rate value
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;		// Reserved
        }

        /// <summary>
        /// The common header shared by the source parameter structures: the size followed by 7
        /// reserved DWORDs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPSRCPARAMS
        {
            public uint Size;
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] BaseReserved;	// Reserved to base structure.
        }

        /// <summary>
        /// Describes a memory-backed input source for dpCreateDeviceSource. SourceMemory must point
        /// to a buffer of at least Width × Height pixels in the given Colorspace, and it must stay
        /// valid while the source is in use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPSRCPARAMS_INPUTSOURCE 
        {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] BaseReserved;	// Reserved to base structure.
            public uint Width;  // Source image width
	        public uint Height;  // Source image height
	        public uint Colorspace;  // Colorspace of the source image buffer
            /// <summary>
            /// IntPtr is pointer-sized, so this struct's size differs between 32-bit and 64-bit
            /// processes. Size must therefore be computed at runtime, not hard-coded.
            /// </summary>
            public IntPtr SourceMemory; // Source memory buffer
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U4)]
            public uint[] Reserved;
        }

        #endregion


        #region Trigger Callback structs

        /// <summary>
        /// Trigger callback payload. pTriggerInfo points to dwCount consecutive DPTRIGGERINFO
        /// records in unmanaged memory, and those records must be read with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPTRIGGERCALLBACKINFO
        {
            public uint dwCount;
            public IntPtr pTriggerInfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        /// <summary>
        /// The state of one trigger line, identified by dwIndex.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPTRIGGERINFO
        {
            public uint dwIndex;
            public uint dwState;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        /// <summary>
        /// Source configuration passed to dpCreateSourceConfiguration and dpGetSourceConfiguration.
        /// It has no size field, so its layout, including the 18 reserved DWORDs, must match the
        /// native one exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DPVIDEOCONFIG
        {
            public uint dwConfigType;
            public uint dwXOffset;
            public uint dwYOffset;
            public uint dwWidth;
            public uint dwHeight;
            public uint dwCameraLinkMode;
            public uint dwPixelClock;
            public uint dwBayerMode;
            /// <summary>
            /// Pairs of 16-bit fields each pack into one DWORD. Reordering them would shift every
            /// field that follows.
            /// </summary>
            public ushort wCameraControlDirection;
            public ushort wCameraControlDefault;
            public ushort wIgnoreValidFlags;
            public ushort wStandard;
            public uint dwVideoType;
            public ushort wSquarePixel;
            public ushort wSyncOnGreen;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18, ArraySubType = UnmanagedType.U4)]
            public uint[] dwReserved;
        }

        #endregion

    }

}
