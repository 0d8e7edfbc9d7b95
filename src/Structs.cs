using System;

namespace jalnetor
{
    /// <summary>
    /// Video standards NTSC and PAL (which includes support for SD and HD resolutions)
    /// </summary>
    public enum VideoStandard
    {
        /// <summary>
        /// NTSC (3.58 signal)
        /// </summary>
        standardNTSC = 0,
        /// <summary>
        /// PAL
        /// </summary>
        standardPAL,
        /// <summary>
        /// High Definition
        /// </summary>
        standardHD,
        /// <summary>
        /// VGA resolution timing
        /// </summary>
        standardVGA,
        /// <summary>
        /// Secam Format
        /// </summary>
        standardSECAM,
        /// <summary>
        /// High Definition Serial Digital Interface, NTSC or PAL
        /// </summary>
        standardHDSDI
    };
    /// <summary>
    /// Types of video connections
    /// </summary>
    public enum VideoType
    {
        /// <summary>
        /// Composite signal
        /// </summary>
        videoComposite = 0,
	    /// <summary>
        /// S-Video signal
        /// </summary>
	    videoSvideo,
	    /// <summary>
        /// RGB connection on a DB-15, specific to video board.  Same as yuv for output
        /// </summary>
	    videoRGB,	
	    /// <summary>
        /// YPbPr connection on a DB-15, specific to video board.  Same as rgb for output
        /// </summary>
	    videoYPbPr,
	    /// <summary>
        /// RS-170 input or output signal
        /// </summary>
	    videoRS170,	
	    /// <summary>
        /// Reserved for future use
        /// </summary>
	    videoReserved	
    };

    /// <summary>
    /// An informational structure describing a particular input or output trigger state.
    /// </summary>
    public struct TriggerInfo
    {
        /// <summary>
        /// The 0 based index of the triggers whose state is described.
        /// </summary>
        public Int32 Index;
        /// <summary>
        /// The current state of the given trigger.
        /// </summary>
        public triggerState State;
    };

    /// <summary>
    /// Information about the current state of a device, as returned by the SDK.
    /// </summary>
    public struct DeviceInfo
    {
        /// <summary>
        /// ASCII human readable description of the device.
        /// </summary>
        public string DeviceDesc;
        /// <summary>
        /// The device guid (32 char hex string) for the device to be opened.
        /// </summary>
        public Guid DeviceGuid;
        /// <summary>
        /// Number of devices in the system.
        /// </summary>
        public UInt32 Count;  //number of devices
        /// <summary>
        /// Device capabilities flags
        /// </summary>
        public UInt32 BoardCaps; 
        /// <summary>
        /// Device specific serial number
        /// </summary>
        public UInt32 SerialNumber;
        /// <summary>
        /// Device variant.
        /// </summary>
        public UInt32 DeviceVariant;
    }


    /// <summary>
    /// The possible colorspaces for a video buffer
    /// </summary>
    public enum colorspace
    {
        /// <summary>
        ///32 bit rgb pixels
        /// </summary>
        colorspaceRGB32 = 32,
        /// <summary>
        /// 24 bit rgb pixels
        /// </summary>
        colorspaceRGB24 = 24,
        /// <summary>
        /// 16 bit rgb pixels
        /// </summary>
        colorspaceRGB16 = 16,
        /// <summary>
        /// 15 bit rgb pixels
        /// </summary>
        colorspaceRGB15 = 15,
        /// <summary>
        /// 16 bit yuy2 pixels
        /// </summary>
        colorspaceYUY2 = 272,
        /// <summary>
        /// Planar YUYV 12 pixels
        /// </summary>
        colorspacePlanarYUV = 273,
        /// <summary>
        /// 8 bit monochrome pixels
        /// </summary>
        colorspaceMono8 = 520,
        /// <summary>
        /// raw bayer pattern buffer, 8 bit greyscale pixels
        /// </summary>
        colorspaceRaw = 520 + 512
    }

    /// <summary>
    /// The calls made by the SDK on input and output callback functions
    /// </summary>
    public delegate void dpCallback(System.Object objCallback);

    /// <summary>
    /// Information passed with a destination callback about the captured image.
    /// </summary>
    public struct DestinationCallbackInfo
    {
        /// <summary>
        /// Time of the callback notification and resulting event in an input source.
        /// </summary>
        public System.DateTime dtCapture;
        /// <summary>
        /// Size of the captured image, in bytes.
        /// </summary>
        public UInt32 dwSize;
        /// <summary>
        /// Width of the input image.
        /// </summary>
        public UInt32 dwWidth;
        /// <summary>
        /// Height of the input image.
        /// </summary>
        public UInt32 dwHeight;
    }


    /// <summary>
    /// Describes the current input state of a given I/O.
    /// </summary>
    public enum triggerState
    {
        /// <summary>
        /// Channel is an input and is in the input state.
        /// </summary>
        triggerStateInput = 2,
        /// <summary>
        /// Channel is an output and is in the logical high state, with value +Vcc.
        /// </summary>
        triggerStateHigh = 1,
        /// <summary>
        /// Channel is an output and is in the logical low state, with value 0 volts.
        /// </summary>
        triggerStateLow = 0,
    }

    /// <summary>
    /// Available trigger capabilities
    /// </summary>
    public enum triggerCaps
    {
        /// <summary>
        /// Device has optically isolated trigger inputs, which can 
        /// be controlled under software, and function as destination
        /// based triggers.
        /// </summary>
        triggerCapsInput = 1,
        /// <summary>
        /// Device has optically isolated trigger outputs, which can 
        /// be controlled under software, and function as destination
        /// based triggers.
        /// </summary>
        triggerCapsOutput = 2,
        /// <summary>
        /// Device has electrically isolated Form C magnetic relays, which
        /// can be controlled under software, and function as destination
        /// based triggers.
        /// </summary>
        triggerCapsRelay = 4,
        /// <summary>
        /// Not implemented.
        /// </summary>
        triggerCapsHiRes = 8,
        /// <summary>
        /// Device has DC voltage outputs available
        /// </summary>
        triggerCaps12Volt = 16,
    }

    /// <summary>
    /// The possible ways to start a trigger
    /// </summary>
    public enum triggerStart
    {
        /// <summary>
        /// Maintain a constant state even over program exit.
        /// </summary>
        triggerStartNow = 0,
        /// <summary>
        /// Turn configured signal on and off in time with the video programming.
        /// </summary>
        triggerStartVSync = 0x01,
        //trigger inputs start on the rising edge zero TTL ->> high TTL
        
        /// <summary>
        /// Start this channel on state change of input 0
        /// </summary>
        triggerStartInput0 = 0x100,
        /// <summary>
        /// Start this channel on state change of input 1
        /// </summary>
        triggerStartInput1 = 0x101,
        /// <summary>
        /// Start this channel on state change of input 2
        /// </summary>
        triggerStartInput2 = 0x102,
        /// <summary>
        /// Start this channel on state change of input 3
        /// </summary>
        triggerStartInput3 = 0x103,
        /// <summary>
        /// Start this channel on state change of input 4
        /// </summary>
        triggerStartInput4 = 0x104,
        /// <summary>
        /// Start this channel on state change of input 5
        /// </summary>
        triggerStartInput5 = 0x105,
        /// <summary>
        /// Start this channel on state change of input 6
        /// </summary>
        triggerStartInput6 = 0x106,
        /// <summary>
        /// Start this channel on state change of input 7
        /// </summary>
        triggerStartInput7 = 0x107,
        /// <summary>
        /// Start this channel on state change of input 8
        /// </summary>
        triggerStartInput8 = 0x108,
        /// <summary>
        /// Start this channel on state change of input 9
        /// </summary>
        triggerStartInput9 = 0x109,
        /// <summary>
        /// Start this channel on falling edge of input 10
        /// </summary>
        triggerStartInput10 = 0x1010,
        /// <summary>
        /// Start this channel on falling edge of input 11
        /// </summary>
        triggerStartInput11 = 0x1011,
        /// <summary>
        /// Start this channel on falling edge of input 12
        /// </summary>
        triggerStartInput12 = 0x1012,
        /// <summary>
        /// Start this channel on falling edge of input 13
        /// </summary>
        triggerStartInput13 = 0x1013,
        /// <summary>
        /// Start this channel on falling edge of input 14
        /// </summary>
        triggerStartInput14 = 0x1014,
        /// <summary>
        /// Start this channel on falling edge of input 15
        /// </summary>
        triggerStartInput15 = 0x1015,
        /// <summary>
        /// Start this channel on falling edge of input 16
        /// </summary>
        triggerStartInput16 = 0x1016,
        /// <summary>
        /// Start this channel on falling edge of input 17
        /// </summary>
        triggerStartInput17 = 0x1017,
        /// <summary>
        /// Start this channel on falling edge of input 18
        /// </summary>
        triggerStartInput18 = 0x1018,
        /// <summary>
        /// Start this channel on falling edge of input 19
        /// </summary>
        triggerStartInput19 = 0x1019,
        /// <summary>
        /// Start this channel on falling edge of input 20
        /// </summary>
        triggerStartInput20 = 0x1020,
        /// <summary>
        /// Start this channel on falling edge of input 21
        /// </summary>
        triggerStartInput21 = 0x1021,
        /// <summary>
        /// Start this channel on falling edge of input 22
        /// </summary>
        triggerStartInput22 = 0x1022,
        /// <summary>
        /// Start this channel on falling edge of input 23
        /// </summary>
        triggerStartInput23 = 0x1023,
        /// <summary>
        /// Start this channel on falling edge of input 24
        /// </summary>
        triggerStartInput24 = 0x1024,
        /// <summary>
        /// Start this channel on falling edge of input 25
        /// </summary>
        triggerStartInput25 = 0x1025,
        /// <summary>
        /// Start this channel on falling edge of input 26
        /// </summary>
        triggerStartInput26 = 0x1026,
        /// <summary>
        /// Start this channel on falling edge of input 27
        /// </summary>
        triggerStartInput27 = 0x1027,
        /// <summary>
        /// Start this channel on falling edge of input 28
        /// </summary>
        triggerStartInput28 = 0x1028,
        /// <summary>
        /// Start this channel on falling edge of input 29
        /// </summary>
        triggerStartInput29 = 0x1029,
        /// <summary>
        /// Start this channel on falling edge of input 30
        /// </summary>
        triggerStartInput30 = 0x1030,
        /// <summary>
        /// Start this channel on falling edge of input 31
        /// </summary>
        triggerStartInput31 = 0x1031,
    }
}
