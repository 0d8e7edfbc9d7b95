/*
 * Opens a capture board and routes its composite input into an in-memory RGB32 surface. The
 * destination callback prints one line per frame while capture runs for about a second, and the
 * surface's latest contents are then written to frame.png. Setup runs in the order device, input,
 * destination, connection; teardown disconnects before closing the device.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using jalnetor;

namespace jalnetor.Example
{
	/// <summary>
	/// Opens the first board, captures for about a second into memory, and saves the last frame as
	/// frame.png.
	/// </summary>
	class Program
	{
		static void Main()
		{
			const int width = 720;
			const int height = 480;

			Device device = new Device(Device.deviceAnyDevice, 0);
			device.SetDeviceInput(Device.inputCompNTSCCCIR, 0, 0);

			MemoryDestination destination = new MemoryDestination(width, height, colorspace.colorspaceRGB32);
			PipeConnection connection = new PipeConnection(device, 0, destination);
			destination.SetCallback(delegate(object info)
			{
				DestinationCallbackInfo frame = (DestinationCallbackInfo)info;
				Console.WriteLine("{0:HH:mm:ss.fff} {1}x{2}, {3} bytes", frame.dtCapture.ToLocalTime(), frame.dwWidth, frame.dwHeight, frame.dwSize);
			});

			device.Capture(true);
			Thread.Sleep(1000);
			device.Capture(false);

			// Four bytes per RGB32 pixel: 720 × 480 × 4 = 1,382,400 bytes, enough for a whole
			// frame.
			byte[] data = new byte[width * height * 4];
			int size = destination.GetSurfaceData(ref data);
			using(Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
			{
				BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
				// A 720-pixel Format32bppRgb row is 2,880 bytes, already a multiple of four, so
				// the rows carry no padding and the surface bytes copy straight in.
				Marshal.Copy(data, 0, bits.Scan0, size);
				bitmap.UnlockBits(bits);
				bitmap.Save("frame.png", ImageFormat.Png);
			}
			Console.WriteLine("Saved {0} bytes of surface data as frame.png", size);

			connection.Disconnect();
			device.Close();
			// Keeps the destination that was given the callback reachable until after the device
			// is closed.
			GC.KeepAlive(destination);
		}
	}
}
