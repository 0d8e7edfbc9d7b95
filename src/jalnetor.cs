/*
 * Wraps a native capture-device library behind managed classes that own native handles and free
 * them in finalizers. Device opens a board and configures its inputs, adjustments, serial port and
 * triggers. Its per-source handles feed PipeConnection, which links a source (a device input or a
 * PipeStage output) to a destination: one DestinationSurface, a DestinationContainer of several
 * surfaces, or a PipeStage input. Native callbacks for triggers and destinations are turned into
 * managed info structs and passed to a dpCallback. Every native failure, whether a negative result
 * or a zero handle, surfaces as DeviceException, DestinationException or PipeException.
 */
using System;
using System.Runtime.InteropServices;

namespace jalnetor
{
	/// <summary>
	/// Holds one opened device handle for its whole life. Every other member passes m_hDevice to
	/// the native library, so nothing works after Close.
	/// </summary>
	public class Device
	{
		private IntPtr m_hDevice;
		/// <summary>
		/// Per-source input handles, indexed by source number. There are 16 slots, so a source
		/// outside 0..15 throws IndexOutOfRangeException from SetDeviceInput or GetSourceHandle.
		/// </summary>
		private IntPtr[]	m_hSourceHandle;
		private dpCallback m_triggerCallback;
		/// <summary>
		/// Keeps the delegate given to native code reachable, so the garbage collector cannot
		/// reclaim it while the library may still call through it.
		/// </summary>
		private jalneTorDLL.dpCallbackProc m_dpTriggerCallbackDelegate;
		private int m_nDeviceIndex;
		/// <summary>
		/// Kept so GetDeviceInfo can find this device's entry in the enumeration and report its
		/// GUID.
		/// </summary>
		private Guid m_guidDevice;

		public Device(Guid guidDevice, int deviceNumber)
		{
			// Any exception in this block, including the one thrown for a zero handle, becomes a
			// new DeviceException. The caller never sees the original cause.
			try
			{
				m_hDevice = jalneTorDLL.dpOpenDevice(ref guidDevice, deviceNumber);
				if(m_hDevice == IntPtr.Zero)
				{
					throw new DeviceException();
				}
				m_hSourceHandle = new IntPtr[16];
				m_guidDevice = guidDevice;
				m_nDeviceIndex = deviceNumber;
			}
			catch
			{
				throw new DeviceException();
			}
		}

		/// <summary>
		/// Runs only if Close has not already zeroed the handle, so the device is closed at most
		/// once through this class.
		/// </summary>
		~Device()
		{
			if(m_hDevice != IntPtr.Zero)
			{
				jalneTorDLL.dpCloseDevice(m_hDevice);
			}
		}


		public void Capture(bool capture)
		{
			int result = jalneTorDLL.dpCapture(m_hDevice, capture);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public void GetDeviceInfo(out DeviceInfo deviceInfo)
		{
			try
			{
				jalneTorDLL.DPHARDWAREINFOBASE hwInfo = new jalneTorDLL.DPHARDWAREINFOBASE();
				// The native call reads dwSize from the marshalled block, and the same value sets
				// how many bytes are allocated. The buffer is freed on both the failure path and
				// the success path.
				hwInfo.dwSize = 960;
				IntPtr pMem = Marshal.AllocCoTaskMem((int)hwInfo.dwSize);
				Marshal.StructureToPtr(hwInfo, pMem, false);
				int result = jalneTorDLL.dpGetHardwareInfo(m_hDevice, pMem);
				if(result < 0)
				{
					Marshal.FreeCoTaskMem(pMem);
					throw new DeviceException();
				}

				hwInfo = (jalneTorDLL.DPHARDWAREINFOBASE)Marshal.PtrToStructure(pMem, typeof(jalneTorDLL.DPHARDWAREINFOBASE));
				Marshal.FreeCoTaskMem(pMem);

				deviceInfo = new DeviceInfo();

				// Enumerates all devices only to copy Count from the first entry whose GUID
				// matches. If none matches, Count keeps its default.
				DeviceEnum deviceEnum = new DeviceEnum();
				foreach(DeviceInfo info in deviceEnum)
				{
					if(info.DeviceGuid == m_guidDevice)
					{
						deviceInfo.Count = info.Count;
						break;
					}
				}

				deviceInfo.BoardCaps = 0;
				deviceInfo.DeviceDesc = hwInfo.szwDeviceName;
				deviceInfo.DeviceGuid = m_guidDevice;
				deviceInfo.SerialNumber = hwInfo.dwSerial;
				deviceInfo.DeviceVariant = hwInfo.dwDeviceVariant;
			}
			catch
			{
				throw new DeviceException();
			}
		}

		public void GetInputAdjustment(ref Guid guidAdjustment, int source, out int adjustment)
		{
			adjustment = 0;
			int result = jalneTorDLL.dpGetInputAdjustment(m_hDevice, source, ref guidAdjustment, ref adjustment);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public void SetDeviceInput(Guid guidInput, int source, int input)
		{
			// Stores the returned handle even when it is zero. A failed call therefore leaves the
			// slot empty, and a later GetSourceHandle will select the default input again.
			m_hSourceHandle[source] = jalneTorDLL.dpSetDeviceInput(m_hDevice, ref guidInput, source, input);
			if(m_hSourceHandle[source] == IntPtr.Zero)
			{
				throw new DeviceException();
			}
		}

		public void SetInputAdjustment(Guid guidAdjustment, int source, int adjustment)
		{
			int result = jalneTorDLL.dpSetInputAdjustment(m_hDevice, source, ref guidAdjustment, adjustment);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public void RecvSerial(out byte[] data, int timeoutMS)
		{
			// The 128-byte buffer is the most one call can receive. localSize goes in as the
			// capacity and comes back as the count the library reports, and only that many bytes
			// are copied into the new array.
			byte[] localData = new byte[128];
			int localSize = localData.Length;
			int result = jalneTorDLL.dpRecvSerial(m_hDevice, localData, ref localSize, timeoutMS);
			if(result < 0)
			{
				throw new DeviceException();
			}

			data = new byte[localSize];
			Array.Copy(localData, data, localSize);
		}

		public int SendSerial(byte[] data, int timeoutMS)
		{
			// localSize is updated by the native call, so the return value is the count the
			// library reports as sent, which may be less than data.Length.
			int localSize = data.Length;
			int result = jalneTorDLL.dpSendSerial(m_hDevice, data, ref localSize, timeoutMS);
			if(result < 0)
			{
				throw new DeviceException();
			}

			return localSize;
		}

		public void SetupSerial(int baud, int bits, int parity, int stopBits)
		{
			int result = jalneTorDLL.dpSetupSerial(m_hDevice, baud, bits, parity, stopBits);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public int GetTriggerCount()
		{
			// Returns the native result unchanged, with no negative check like the other calls
			// have.
			return jalneTorDLL.dpGetTriggerCount(m_hDevice);
		}

		public triggerCaps GetTriggerCaps(int index)
		{
			uint caps = 0;
			int result = jalneTorDLL.dpGetTriggerCaps(m_hDevice, index, ref caps);
			if(result < 0)
			{
				throw new DeviceException();
			}
			return (triggerCaps)caps;
		}

		public triggerState GetTriggerState(int index)
		{
			uint state = 0;
			int result = jalneTorDLL.dpGetTriggerState(m_hDevice, index, ref state);
			if(result < 0)
			{
				throw new DeviceException();
			}
			return (triggerState)state;
		}

		public void SetTriggerState(int index, triggerState state)
		{
			int result = jalneTorDLL.dpSetTriggerState(m_hDevice, index, (uint)state);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public void SetTriggerState(int index, triggerState state, int transition1US, int transition2US, int grabUS, triggerStart startCondition)
		{
			int result = jalneTorDLL.dpSetTriggerStateEx(m_hDevice, index, (uint)state, transition1US, transition2US, grabUS, (uint)startCondition);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		/// <summary>
		/// Native code passes a DPTRIGGERCALLBACKINFO through the reserved pointer. Its
		/// pTriggerInfo points to dwCount consecutive DPTRIGGERINFO records. If no managed callback
		/// is set, nothing is read and 0 is still returned.
		/// </summary>
		private int TriggerCallback(IntPtr user, IntPtr reserved)
		{
			if(m_triggerCallback != null)
			{
				jalneTorDLL.DPTRIGGERCALLBACKINFO triggerData = (jalneTorDLL.DPTRIGGERCALLBACKINFO) Marshal.PtrToStructure(reserved, typeof(jalneTorDLL.DPTRIGGERCALLBACKINFO));
				
				var nativeTriggerInfo = new jalneTorDLL.DPTRIGGERINFO[triggerData.dwCount];
				for(int i=0; i<triggerData.dwCount; i++)
				{
					// Steps through the native array by the marshalled record size. If a record
					// marshals to S bytes, entry 2 is read at pTriggerInfo + 2*S.
					long p = triggerData.pTriggerInfo.ToInt64() + Marshal.SizeOf(typeof(jalneTorDLL.DPTRIGGERINFO)) * i;
					nativeTriggerInfo[i] = (jalneTorDLL.DPTRIGGERINFO) Marshal.PtrToStructure(new IntPtr(p), typeof(jalneTorDLL.DPTRIGGERINFO));
				}

				TriggerInfo[] trigInfo = new TriggerInfo[triggerData.dwCount];
				for(int i = 0; i < triggerData.dwCount; ++i)
				{
					trigInfo[i].Index = (int) nativeTriggerInfo[i].dwIndex;
					trigInfo[i].State = (triggerState) nativeTriggerInfo[i].dwState;
				}

				m_triggerCallback(trigInfo);
			}
			return 0;
		}

		public void SetTriggerCallback(dpCallback triggerCallback)
		{
			m_triggerCallback = triggerCallback;

			// The wrapper delegate is stored in a field before registration, for the lifetime
			// reason given at its field. Calling this again replaces both the managed callback and
			// the registered delegate.
			m_dpTriggerCallbackDelegate = new jalneTorDLL.dpCallbackProc(this.TriggerCallback);

			int result = jalneTorDLL.dpSetTriggerCallback(m_hDevice, m_dpTriggerCallbackDelegate, IntPtr.Zero);
			if(result < 0)
			{
				throw new DeviceException();
			}
		}

		public void Close()
		{
			// Zeroing the handle keeps the finalizer from closing it a second time. Later calls on
			// this Device pass a zero handle.
			jalneTorDLL.dpCloseDevice(m_hDevice);
			m_hDevice = IntPtr.Zero;
		}

		public PipeStage CreatePipeStage(PipeInfo pipeInfo)
		{
			// The stage is created against this device's handle, and its native creation happens
			// in the PipeStage constructor.
			return new PipeStage(m_hDevice, pipeInfo);
		}

		//
		// utility methods
		//
		public uint GetSerialNumber()
		{
			DeviceInfo di;
			// Each call re-queries the hardware and re-enumerates devices through GetDeviceInfo.
			GetDeviceInfo(out di);
			return di.SerialNumber;
		}
		public VideoOutput OpenVideoOutput(VideoStandard Standard, VideoType Type, bool SquarePixel)
		{
			return new VideoOutput(this, Standard, Type, SquarePixel);
		}

		public object GetInternalObject(Guid guid, Type t)
		{
			IntPtr pUnknown;
			object internalObject;
			try
			{
				// The interface pointer comes back with a reference held for us.
				// GetTypedObjectForIUnknown makes a runtime callable wrapper that holds its own
				// reference, so the raw one is released at once.
				jalneTorDLL.dpGetInterfaceFromHandle(m_hDevice, ref guid, out pUnknown);
				internalObject = Marshal.GetTypedObjectForIUnknown(pUnknown, t);
				Marshal.Release(pUnknown);
			}
			catch
			{
				throw new DeviceException();
			}
			return internalObject;
		}

		internal IntPtr GetHandle()
		{
			return m_hDevice;
		}

		internal IntPtr GetSourceHandle(int nSource)
		{
			// Lazily selects inputCompNTSCCCIR with input 0 for a source that has not been set up.
			// Connecting a source that was never configured therefore changes the device's input
			// selection as a side effect.
			if(m_hSourceHandle[nSource] == IntPtr.Zero)
			{
				SetDeviceInput(inputCompNTSCCCIR, nSource, 0);
			}
			return m_hSourceHandle[nSource];
		}
	
		public static readonly Guid adjustHue			= new Guid(0x498c5aef,0x706a,0x44a2,0xb1,0xb9,0x92,0x3a,0x8e,0x38,0xe5,0x17);
		public static readonly Guid adjustSaturation	= new Guid(0x15590746,0xb241,0x4d2a,0xb5,0x8e,0xbf,0xb5,0xd3,0x48,0x87,0x84);
		public static readonly Guid adjustContrast		= new Guid(0x4a5d8cad,0x50ba,0x4de6,0xbb,0xaf,0x6d,0xeb,0x28,0xc2,0x70,0x5f);
		public static readonly Guid adjustBrightness	= new Guid(0xefe6bd67,0xe4b8,0x443f,0xba,0x6e,0x52,0x6c,0xcf,0x44,0xea,0xcf);
		public static readonly Guid adjustSharpness		= new Guid(0xd08914d1,0x2267,0x4d7a,0x92,0x42,0xcf,0x8b,0xd6,0x9b,0xa0,0xee);
		public static readonly Guid adustXOffset		= new Guid(0x934abbea,0x9228,0x4cba,0x95,0xde,0xfe,0x29,0x90,0xb1,0x75,0x06);
		public static readonly Guid adustYOffset		= new Guid(0x411dbbce,0xa90c,0x4442,0x96,0xf3,0xbc,0x0a,0x12,0x96,0xa9,0x1f);
		public static readonly Guid adustRedGain		= new Guid(0xbb11a506,0x45b9,0x4f68,0xbc,0x14,0x8a,0x2d,0x73,0x83,0xf9,0xce);
		public static readonly Guid adustGreenGain		= new Guid(0x37688266,0xf967,0x432f,0x87,0xaa,0x1d,0x92,0x1b,0x8d,0xbb,0x99);
		public static readonly Guid adustBlueGain		= new Guid(0xf2724c21,0x9633,0x4fc8,0xbf,0xa2,0x39,0x1c,0x9a,0x2d,0x3c,0x5e);
		public static readonly Guid adustYContrast		= new Guid(0x2af85e4e,0x0be6,0x4a51,0xb6,0x8c,0x6c,0x67,0x22,0xb9,0x06,0x54);
		public static readonly Guid adustYBrightness	= new Guid(0x5e82c01a,0x8723,0x4d79,0x82,0x10,0x56,0x24,0xfa,0x59,0xeb,0xe3);
		public static readonly Guid adustPbSaturation	= new Guid(0xcdbf46f8,0xba7e,0x44a3,0xa5,0x48,0xa4,0xa9,0x58,0xd0,0x83,0xfb);
		public static readonly Guid adustPrSaturation	= new Guid(0x84f709d7,0xd246,0x47b5,0xa0,0x7e,0xeb,0xe1,0x00,0x3b,0x25,0xd8);

		/// <summary>
		/// inputCompNTSCCCIR is the input that GetSourceHandle selects when a source has no handle
		/// yet.
		/// </summary>
		public static readonly Guid inputCompNTSCCCIR		= new Guid(0x1571d839,0x1b03,0x4318,0x95,0xbf,0x06,0x89,0x65,0x1c,0x08,0x7c);
		public static readonly Guid inputCompNTSCSqPixel	= new Guid(0x9c4e38e8,0xff64,0x4066,0x82,0xd0,0x88,0x70,0x9c,0x0c,0x68,0x53);
		public static readonly Guid inputSVideoNTSCCCIR		= new Guid(0x5770a53c,0xff7e,0x4d58,0xbb,0x53,0xe7,0xca,0x6d,0xad,0x26,0x2d);
		public static readonly Guid inputSVideoNTSCSqPixel	= new Guid(0xab467567,0x92cb,0x470a,0x81,0x97,0x20,0x8b,0xf0,0x9e,0xaa,0xec);
		public static readonly Guid inputRGBNTSCCCIR		= new Guid(0x5a8ee0e9,0x2667,0x4dc2,0xae,0xdc,0x63,0x68,0x2b,0xb1,0x2b,0x91);
		public static readonly Guid inputRGBNTSCSqPixel		= new Guid(0xc390c9a9,0x9a3a,0x4651,0xa7,0xeb,0xc7,0xc8,0xff,0x64,0xfb,0xe4);
		public static readonly Guid inputYPbPrNTSCCCIR		= new Guid(0x515f102b,0x113b,0x4443,0x8e,0xa9,0xa8,0x84,0xd5,0xee,0x5a,0x7b);
		public static readonly Guid inputYPbPrNTSCSqPixel	= new Guid(0x1d088d39,0x5eed,0x4295,0x96,0x20,0xf8,0xff,0xdc,0x75,0x34,0x75);
		public static readonly Guid inputCompPALCCIR		= new Guid(0x17a7a32c,0x7ae,0x4182,0x87,0x32,0x47,0x6d,0x64,0x49,0x0a,0xcd);
		public static readonly Guid inputCompPALSqPixel		= new Guid(0x7c89f367,0x79a8,0x4ead,0xb9,0xe5,0x5a,0xa9,0x60,0x8c,0x6b,0x8e);
		public static readonly Guid inputSVideoPALCCIR		= new Guid(0x829627ab,0xd4b7,0x49e2,0xa3,0x9d,0xaa,0xcd,0xed,0x33,0x48,0xac);
		public static readonly Guid inputSVideoPALSqPixel	= new Guid(0x817130f2,0xe5dc,0x479e,0x8a,0xdd,0xc1,0x56,0xd1,0xe9,0x55,0x44);
		public static readonly Guid inputRGBPALCCIR			= new Guid(0x110a2fe6,0x33d4,0x4b84,0x97,0x9e,0xa9,0xf2,0x13,0x9b,0x3c,0x25);
		public static readonly Guid inputRGBPALSqPixel		= new Guid(0xaba5fb75,0xaa3a,0x44d7,0xa0,0xaa,0xd4,0x84,0x6d,0x15,0x91,0xb7);
		public static readonly Guid inputYPbPrPALCCIR		= new Guid(0x788b9729,0x0161,0x49cd,0xba,0xca,0xf6,0x40,0x4d,0x09,0x3f,0x77);
		public static readonly Guid inputYPbPrPALSqPixel	= new Guid(0xf7f35e81,0x6ed1,0x4cb5,0x90,0xd6,0x3d,0xb2,0xca,0xaf,0x7e,0xa6);
		public static readonly Guid inputRegDefault			= new Guid(0x250bdc44,0xd210,0x4654,0x83,0x34,0x4e,0x1a,0xa9,0x6f,0xf8,0x75);
		public static readonly Guid inputAnalogHD			= new Guid(0x846397ab,0x0649,0x4601,0x89,0xbe,0xd0,0x08,0x14,0x87,0x8d,0x76);
		public static readonly Guid inputDigitalHD			= new Guid(0xc177c941,0x79ce,0x4714,0x84,0x2f,0x88,0x25,0x24,0xff,0xb4,0xc8);
		public static readonly Guid inputAnalogVGA			= new Guid(0x24e401d6,0x951d,0x41b2,0xa5,0xae,0xd3,0xa1,0x45,0x93,0xff,0x69);
		public static readonly Guid inputHDSDI				= new Guid(0xe56f3a21,0xa1ac,0x4884,0xb7,0x44,0xad,0x69,0xe6,0x66,0x7e,0xbe);

		public static readonly Guid deviceAnyDevice			= new Guid(0x5333ad5f,0x384c,0x4b79,0x84,0x20,0xdc,0x34,0x15,0x05,0xf9,0xaf);
		public static readonly Guid deviceNexeon			= new Guid(0xcf68af62,0x9eed,0x4d3d,0x99,0x61,0x4a,0x72,0x64,0xed,0xa3,0x4a);
		public static readonly Guid deviceAexeon			= new Guid(0x7ccabc91,0x3064,0x4c33,0xa9,0xe5,0xcc,0x6a,0x99,0x2f,0xcb,0xf8);
		public static readonly Guid deviceQuattro			= new Guid(0xec2aeef1,0xf414,0x405d,0x99,0xb6,0xe6,0x1a,0x82,0x77,0x27,0x19);
		public static readonly Guid deviceNexeonHD			= new Guid(0xa977f63e,0x6384,0x4d6c,0x82,0x16,0x3a,0xc0,0xc3,0x5e,0x5d,0x32);
		
		public static readonly uint deviceVariantBase			= 0;
		public static readonly uint deviceVariantNexeonHD_Base	= 1;
		public static readonly uint deviceVariantNexeonHD_EDID	= 2;
		public static readonly uint deviceVariantNexeonHD_SDI	= 3;
		public static readonly uint deviceVariantAexeonLT		= 3;
	}

	/// <summary>
	/// Base for all destinations. Subclasses fill m_hDest in their constructors, and this class's
	/// finalizer deletes whatever handle is left there.
	/// </summary>
	public class DestinationSurface
	{
		protected IntPtr m_hDest;
		private dpCallback m_callback;
		private jalneTorDLL.dpCallbackProc m_dpCallbackDelegate;

		/// <summary>
		/// The protected constructor leaves m_hDest zero. Only subclasses and Duplicate create
		/// instances, and each of them assigns a handle.
		/// </summary>
		protected DestinationSurface()
		{}

		~DestinationSurface()
		{
			jalneTorDLL.dpDeleteDest(m_hDest);
		}

		public void SetSurfaceParams(uint x, uint y, uint width, uint height)
		{
			int result = jalneTorDLL.dpSetDestParams(m_hDest, (int)x, (int)y, (int)width, (int)height);
			if(result < 0)
			{
				throw new DestinationException();
			}
		}
		
		/// <summary>
		/// The info struct is built on every native call, even when no managed callback is set. The
		/// return value is always 0.
		/// </summary>
		private int DestCallback(IntPtr user, IntPtr reserved)
		{
			jalneTorDLL.DPDESTCALLBACKINFO info = (jalneTorDLL.DPDESTCALLBACKINFO)Marshal.PtrToStructure(reserved, typeof(jalneTorDLL.DPDESTCALLBACKINFO));
			
			DestinationCallbackInfo callbackInfo = new DestinationCallbackInfo();
			// ftCapture is a FILETIME: 100 ns units since 1601-01-01 UTC.
			callbackInfo.dtCapture		= DateTime.FromFileTimeUtc((long)info.ftCapture);
			callbackInfo.dwSize			= info.dwSize;
			callbackInfo.dwWidth		= info.dwWidth;
			callbackInfo.dwHeight		= info.dwHeight;

			if(m_callback != null)
			{
				m_callback(callbackInfo);
			}

			return 0;
		}

		public void SetCallback(dpCallback videoCallback)
		{
			m_callback = videoCallback;
			// The wrapper delegate is kept in a field so it stays reachable while native code
			// holds it. A later call replaces both delegates.
			m_dpCallbackDelegate = new jalneTorDLL.dpCallbackProc(this.DestCallback);
			int result = jalneTorDLL.dpSetDestCallback(m_hDest, m_dpCallbackDelegate, IntPtr.Zero);
			if(result < 0)
			{
				throw new DestinationException();
			}
		}
		
		public int GetSurfaceData(ref byte[] data)
		{
			// The capacity goes to native code as a 4-byte buffer in the machine's byte order, and
			// the library writes the actual size back into it. For example, a 4096-byte array
			// whose frame fills 3000 bytes returns 3000.
			byte[] size = BitConverter.GetBytes(data.Length);
			int result = jalneTorDLL.dpGetSurfaceData(m_hDest, data, size);
			if(result < 0)
			{
				throw new DestinationException();
			}
			return BitConverter.ToInt32(size, 0);
		}
		
		public DestinationSurface Duplicate()
		{
			// The copy gets its own native handle and its own finalizer, so the original and the
			// duplicate are deleted on their own.
			DestinationSurface dest = new DestinationSurface();
			dest.m_hDest = jalneTorDLL.dpDuplicateDest(this.m_hDest);
			if(dest.m_hDest == IntPtr.Zero)
			{
				throw new DestinationException();
			}
			return dest;
		}

		internal IntPtr GetHandle()
		{
			return m_hDest;
		}
	}



	/// <summary>
	/// Owns one native connection from a source handle to a destination handle. The constructors
	/// differ only in where the two handles come from.
	/// </summary>
	public class PipeConnection
	{
		private IntPtr m_hConnection;

		public PipeConnection(Device device, int source, DestinationSurface surface)
		{
			// GetSourceHandle may select the default input for this source before the connection
			// is made.
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(device.GetSourceHandle(source), surface.GetHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public PipeConnection(Device device, DestinationSurface surface)
		{
			// The overloads without a source number always use source 0.
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(device.GetSourceHandle(0), surface.GetHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public PipeConnection(Device device, DestinationContainer container)
		{
			// The container's handle is zero until SetDestinationObjects has succeeded, and that
			// zero is what gets passed here.
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(device.GetSourceHandle(0), container.GetHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public PipeConnection(Device device, int source, DestinationContainer container)
		{
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(device.GetSourceHandle(source), container.GetHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public PipeConnection(Device device, int source, PipeStage pipeStage)
		{
			// Here the pipe stage is the receiving end, reached through its destination handle,
			// which is looked up from native code on each call.
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(device.GetSourceHandle(source), pipeStage.GetDestHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public PipeConnection(PipeStage pipeStage, DestinationSurface surface)
		{
			// Here the pipe stage is the sending end, reached through its source handle.
			m_hConnection = jalneTorDLL.dpCreateSurfaceConnection(pipeStage.GetSourceHandle(), surface.GetHandle());
			if(m_hConnection == IntPtr.Zero)
			{
				throw new PipeException();
			}
		}

		public void Disconnect()
		{
			jalneTorDLL.dpDeleteSurfaceConnection(m_hConnection);
			m_hConnection = IntPtr.Zero;
		}

		/// <summary>
		/// The finalizer disconnects, so a connection left unreferenced is torn down when it is
		/// collected.
		/// </summary>
		~PipeConnection()
		{
			Disconnect();
		}
	}
	
	public class MemoryDestination : DestinationSurface
	{
		private IntPtr m_hMemory;
		public MemoryDestination(int width, int height, colorspace colorSpace)
		{
			// Rounds the low 8 bits of colorSpace up to whole bytes, as (n+7)/8. For example, a
			// low byte of 24 gives 3 bytes, so 640×480 requests 921600 bytes.
			int pixelsize = (((int)colorSpace&0xff)+7)/8;
			uint requestedSize = (uint)(width*height*pixelsize);
			// A width or height of -1 discards the product computed above and requests a fixed
			// 16777216 bytes instead.
			if(width == -1 || height == -1)
			{
				requestedSize = 16777216;
			}
			m_hMemory = jalneTorDLL.dpAllocateDeviceMemory(IntPtr.Zero, requestedSize);
			if(m_hMemory == IntPtr.Zero)
			{
				throw new DestinationException();
			}

			// The destination is built on the memory block just allocated. If this fails, the
			// block is only freed later, by the finalizer.
			m_hDest = jalneTorDLL.dpCreateDestFromDeviceMemory(m_hMemory, width, height, (uint)colorSpace);
			if(m_hDest == IntPtr.Zero)
			{
				throw new DestinationException();
			}
		}

		~MemoryDestination()
		{
			// The destination goes before the memory it is built on; the base finalizer then
			// gets a zero handle.
			jalneTorDLL.dpDeleteDest(m_hDest);
			m_hDest = IntPtr.Zero;
			if(m_hMemory != IntPtr.Zero)
			{
				jalneTorDLL.dpFreeDeviceMemory(m_hMemory);
			}
		}
	}

	public class OverlayDestination : DestinationSurface
	{
		/// <summary>
		/// Construction always throws DestinationException, so no instance can be created.
		/// UpdatePosition also always throws.
		/// </summary>
		public OverlayDestination(int width, int height, colorspace colorSpace, System.Drawing.Color colorKey)
		{
			throw new DestinationException();
		}

		public void UpdatePosition(System.Drawing.Rectangle destRect, System.Drawing.Rectangle srcRect, bool show)
		{
			throw new DestinationException();
		}
	}

	public class VGADestination : DestinationSurface
	{
		public VGADestination(int x, int y, int width, int height)
		{
			Guid guidDisplay = Guid.Empty;
			// Creates the destination from a rectangle given by x, y, width and height.
			m_hDest = jalneTorDLL.dpCreateDestFromVGA(ref guidDisplay, x, y, width, height);
			if(m_hDest == IntPtr.Zero)
			{
				throw new DestinationException();
			}
		}

	}

	/// <summary>
	/// Groups several surfaces under one handle, so a single PipeConnection can feed all of them.
	/// </summary>
	public class DestinationContainer
	{
		private IntPtr m_hDest;
		public DestinationContainer()
		{
			m_hDest = IntPtr.Zero;
		}

		public void SetDestinationObjects(DestinationSurface[] destinations)
		{
			// Handles are collected in array order. The container does not keep the surface
			// objects, so only the handles are held from here on.
			IntPtr[] handles = new IntPtr[destinations.Length];
			for(int i = 0; i < destinations.Length; i++)
			{
				handles[i] = destinations[i].GetHandle();
			}
			// Each call makes a new container handle and replaces the field; any earlier one is
			// not deleted here.
			m_hDest = jalneTorDLL.dpCreateSurfaceContainer(handles, handles.Length);
			if(m_hDest == IntPtr.Zero)
			{
				throw new DestinationException();
			}
		}

		internal IntPtr GetHandle()
		{
			return m_hDest;
		}
	}

	public class PipeStage
	{
		protected IntPtr m_hPipe;

		internal PipeStage(IntPtr hDevice, PipeInfo pipeInfo)
		{
			// Chooses the parameter block from the GUID and then casts to the matching subclass. A
			// PipeInfo whose GUID names a type it does not belong to throws InvalidCastException.
			// Any other GUID throws PipeException.
			if(pipeInfo.m_pipeGuid == PipeInfo.guidJPEG)
			{
				m_hPipe = jalneTorDLL.dpCreatePipeStage(hDevice, ref pipeInfo.m_pipeGuid, ref ((JPEGPipeInfo)pipeInfo).m_params);
				if(m_hPipe == IntPtr.Zero)
				{
					throw new PipeException();
				}
			}
			else
			if(pipeInfo.m_pipeGuid == PipeInfo.guidThrottle)
			{
				m_hPipe = jalneTorDLL.dpCreatePipeStage(hDevice, ref pipeInfo.m_pipeGuid, ref ((ThrottlePipeInfo)pipeInfo).m_Params);
				if(m_hPipe == IntPtr.Zero)
				{
					throw new PipeException();
				}
			}
			else
			{
				throw new PipeException();
			}
		}

		~PipeStage()
		{
			jalneTorDLL.dpDeletePipeStage(m_hPipe);
		}

		public void SetPipeParams(PipeInfo pipeInfo)
		{
			if(pipeInfo.m_pipeGuid == PipeInfo.guidJPEG)
			{
				// Uses the same GUID dispatch as the constructor, so only JPEG and throttle
				// parameters can be changed after creation.
				int result = jalneTorDLL.dpSetPipeParams(m_hPipe, ref ((JPEGPipeInfo)pipeInfo).m_params);
				if(result < 0)
				{
					throw new PipeException();
				}
			}
			else
			if(pipeInfo.m_pipeGuid == PipeInfo.guidThrottle)
			{
				int result = jalneTorDLL.dpSetPipeParams(m_hPipe, ref ((ThrottlePipeInfo)pipeInfo).m_Params);
				if(result < 0)
				{
					throw new PipeException();
				}
			}
			else
			{
				throw new PipeException();
			}
		}

		internal IntPtr GetSourceHandle()
		{
			return jalneTorDLL.dpGetPipeSource(m_hPipe);
		}

		internal IntPtr GetDestHandle()
		{
			return jalneTorDLL.dpGetPipeDest(m_hPipe);
		}
	}

	public class DeviceEnum : System.Collections.IEnumerable
	{
		public DeviceEnum()
		{}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new DeviceEnumerator(this);
		}

		/// <summary>
		/// Wraps a native cursor. m_enum starts at zero, and each MoveNext passes it by reference
		/// so the library advances it and fills m_info.
		/// </summary>
		private class DeviceEnumerator : System.Collections.IEnumerator
		{
			private IntPtr m_enum;
			private jalneTorDLL.DEVICEINFO m_info;

			public DeviceEnumerator(DeviceEnum devEnum)
			{
				m_enum = IntPtr.Zero;
			}

			public bool MoveNext()
			{
				int result = jalneTorDLL.dpEnumDevices(ref m_enum, ref m_info);
				// A result of 0 means another device was returned. Any other value ends the loop.
				if(result == 0)
				{
					return true;
				}

				return false;
			}

			public void Reset()
			{
				// Resetting the cursor to zero makes the next MoveNext start again from the first
				// device.
				m_enum = IntPtr.Zero;
			}

			public Object Current
			{
				get
				{
					// Builds a fresh DeviceInfo on every read from the last m_info that MoveNext
					// filled. Reading it before the first MoveNext gives the default-initialised
					// record.
					DeviceInfo info = new DeviceInfo();
					
					info.Count			= m_info.dwDeviceCount;
					info.DeviceGuid		= m_info.guidDevice;
					info.DeviceDesc		= m_info.szDeviceDesc;
					return info;
				}
			}
		}
	}
}
