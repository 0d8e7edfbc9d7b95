using System;
using System.Runtime.InteropServices;

namespace jalnetor
{
    // ---------------------------------------------------------------------------
    // Class: ThrottlePipeInfo
    // Purpose: Container for the device pipe's throttle information
    // ---------------------------------------------------------------------------
    public class ThrottlePipeInfo : PipeInfo
    {
        /// <summary>
        /// Handed by reference to dpCreatePipeStage or dpSetPipeParams. The reserved arrays are
        /// left null, and marshalling them to the fixed native size is left to the interop layer.
        /// </summary>
        internal jalneTorDLL.DPPIPEPARAMS_THROTTLE m_Params;
        public ThrottlePipeInfo(ushort Numerator, ushort Denominator)
        {
          // The native side uses dwSize to check the structure version, so it must match the
          // marshalled size rather than the managed size.
          m_Params.dwSize = (uint)Marshal.SizeOf(typeof(jalneTorDLL.DPPIPEPARAMS_THROTTLE));
          m_Params.Numerator   = Numerator;
          m_Params.Denominator = Denominator;
          // Selects the throttle overload of the stage. The Guid and the params type must agree.
          m_pipeGuid           = guidThrottle;
        }	
    }

    // ---------------------------------------------------------------------------
    // Class: JPEGPipeInfo
    // Purpose: Container for the device pipe's JPEG information
    // ---------------------------------------------------------------------------
    public class JPEGPipeInfo : PipeInfo
    {
        /// <summary>
        /// Passed by reference to the JPEG overloads of dpCreatePipeStage and dpSetPipeParams.
        /// </summary>
        internal jalneTorDLL.DPPIPEPARAMS_JPEG m_params;
        public JPEGPipeInfo(Int16 QFactor, Int16 horzScale, Int16 vertScale, Int32 maxSize)
        {
            m_params.dwSize = (uint)Marshal.SizeOf(typeof(jalneTorDLL.DPPIPEPARAMS_JPEG));
            // The signed inputs are cast without any check. A negative value becomes a very large
            // unsigned number, for example -1 becomes 4294967295.
            m_params.dwQFactor = (UInt32)QFactor;
            m_params.dwMaxCompressedSize = (UInt32)maxSize;
            m_params.wHorzScale = (ushort)horzScale;
            m_params.wVertScale = (ushort)vertScale; 

            // Set the base class m_pipeGuid.
            m_pipeGuid = PipeInfo.guidJPEG;
        }
    }

    // ---------------------------------------------------------------------------
    // Class: PipeInfo
    // Purpose: For use with pipe stages in the device chain
    // ---------------------------------------------------------------------------
    public class PipeInfo
    {
#pragma warning disable
        // guid for JPEG pipe stage
        internal static readonly Guid guidJPEG = 
            new Guid(0xB87E91AE, 0x4698, 0x49F7, 0x9C, 0xF0, 0xFF, 0xA7, 0x1C, 0x88, 0x77, 0x70);

        /// <summary>
        /// Identifies which stage type the native call should create. Each subclass sets it to
        /// match its own params struct.
        /// </summary>
        internal Guid m_pipeGuid;

        // guid for Throttle pipe
        internal static readonly Guid guidThrottle =
            new Guid(0x51527795, 0x5127, 0x4B71, 0xA9, 0x94, 0x4C, 0x2F, 0x01, 0xC2, 0x2A, 0xEF);

        /// <summary>
        /// Protected so that only the typed subclasses, which fill in both the Guid and the
        /// parameters, can be created.
        /// </summary>
        protected PipeInfo() { }

#pragma warning restore
    };

    // ---------------------------------------------------------------------------
    // Class: DeviceException
    // Raised when errors occur in the device class
    // ---------------------------------------------------------------------------
    public class DeviceException : Exception
    {
        /// <summary>
        /// Stays -1 unless the code that throws the exception sets it.
        /// </summary>
        public int ErrorCode;
        public DeviceException() { ErrorCode = -1; }
    };     

    // ---------------------------------------------------------------------------
    // Class: DestinationException
    // Raised when errors occur in the destination class
    // ---------------------------------------------------------------------------
    public class DestinationException : Exception
    {
        public int ErrorCode;
        public DestinationException() { ErrorCode = -1; }
    }; 

    // ---------------------------------------------------------------------------
    // Class: PipeException
    // Raised when errors occur in the Pipe class
    // ---------------------------------------------------------------------------
    public class PipeException : Exception
    {
        public int ErrorCode;
        public PipeException() { ErrorCode = -1; }
    }; 
}
