/*
 * Drives capture end to end. Frames are checked both through destination callbacks and as surface
 * bytes, input adjustments are read back, and bad arguments are shown to throw. Surface placement
 * and scaling are checked pixel by pixel, a duplicated surface is fed after its original is
 * collected, and a container passes frames to each of its members. The capture tests open a
 * device, connect it, start capture, wait on Frames and close the device before asserting.
 */
using System;
using System.Threading;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	public class CaptureTests
	{
		[Fact]
		public void FramesArriveThroughTheCallbackAndAsSurfaceData()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			device.SetDeviceInput(Device.inputCompNTSCCCIR, 0, 0);
			MemoryDestination destination = new MemoryDestination(720, 480, colorspace.colorspaceRGB32);
			PipeConnection connection = new PipeConnection(device, 0, destination);
			Frames frames = new Frames(destination);
			byte[] data = new byte[720 * 480 * 4];
			// Before any frame arrives the surface holds no data, so zero bytes are returned.
			Assert.Equal(0, destination.GetSurfaceData(ref data));

			device.Capture(true);
			Frames.WaitUntil(() => frames.Count >= 3);
			device.Close();

			DestinationCallbackInfo first = frames.Received[0];
			Assert.Equal(720u, first.dwWidth);
			Assert.Equal(480u, first.dwHeight);
			// An RGB32 frame of 720 × 480 fills 1,382,400 bytes, which is the whole buffer.
			Assert.Equal((uint)data.Length, first.dwSize);
			Assert.InRange(first.dtCapture, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
			Assert.Equal(data.Length, destination.GetSurfaceData(ref data));
			// The first colour bar is white, the last black.
			Assert.Equal(new byte[] { 255, 255, 255 }, new[] { data[0], data[1], data[2] });
			// 719 × 4 = 2,876 is the first byte of the last pixel in row 0; each check reads three
			// of the four bytes of a pixel.
			Assert.Equal(new byte[] { 0, 0, 0 }, new[] { data[719 * 4], data[719 * 4 + 1], data[719 * 4 + 2] });
			// Keeps the connection reachable until the checks are done.
			GC.KeepAlive(connection);
		}

		[Fact]
		public void AnAdjustmentReadsBackWhatWasSet()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			device.SetInputAdjustment(Device.adjustBrightness, 3, 41);
			device.SetInputAdjustment(Device.adjustBrightness, 4, -7);
			// GetInputAdjustment takes the GUID by ref, so the static field is copied into a local
			// first.
			Guid brightness = Device.adjustBrightness;
			int value;
			// Channels 3 and 4 keep separate values, so the second set does not overwrite the
			// first.
			device.GetInputAdjustment(ref brightness, 3, out value);
			Assert.Equal(41, value);
			device.GetInputAdjustment(ref brightness, 4, out value);
			Assert.Equal(-7, value);
			device.Close();
		}

		[Fact]
		public void BadInputsAndAdjustmentsThrow()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			Guid unknown = Guid.NewGuid();
			int value;
			// Channel 16 is out of range and throws IndexOutOfRangeException rather than
			// DeviceException.
			Assert.Throws<IndexOutOfRangeException>(() => device.SetDeviceInput(Device.inputCompNTSCCCIR, 16, 0));
			Assert.Throws<DeviceException>(() => device.SetDeviceInput(unknown, 0, 0));
			Assert.Throws<DeviceException>(() => device.SetInputAdjustment(unknown, 0, 1));
			Assert.Throws<DeviceException>(() => device.GetInputAdjustment(ref unknown, 0, out value));
			device.Close();
			// Once the device is closed, further calls are refused.
			Assert.Throws<DeviceException>(() => device.Capture(true));
		}

		[Fact]
		public void SurfaceParamsScaleAndPlaceTheFrame()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// RGB24 uses three bytes per pixel, so a row is 300 bytes and the surface 3,000.
			MemoryDestination destination = new MemoryDestination(100, 10, colorspace.colorspaceRGB24);
			// A zero width is refused.
			Assert.Throws<DestinationException>(() => destination.SetSurfaceParams(0, 0, 0, 10));
			// The 720-wide frame is scaled to 40 pixels and placed at x = 50.
			destination.SetSurfaceParams(50, 0, 40, 10);
			PipeConnection connection = new PipeConnection(device, destination);
			Frames frames = new Frames(destination);
			device.Capture(true);
			Frames.WaitUntil(() => frames.Count >= 1);
			device.Close();

			byte[] data = new byte[100 * 10 * 3];
			destination.GetSurfaceData(ref data);
			Func<int, byte[]> pixel = x => new[] { data[x * 3], data[x * 3 + 1], data[x * 3 + 2] };
			// Pixels 50 to 89 hold the scaled frame. Pixels 49 and 95 lie outside it and stay
			// black, while 55 and 84 fall on later bars.
			Assert.Equal(new byte[] { 0, 0, 0 }, pixel(49));
			Assert.Equal(new byte[] { 255, 255, 255 }, pixel(50));
			Assert.Equal(new byte[] { 0, 255, 255 }, pixel(55));
			Assert.Equal(new byte[] { 255, 0, 0 }, pixel(84));
			Assert.Equal(new byte[] { 0, 0, 0 }, pixel(95));

			byte[] small = new byte[100];
			// A 100-byte buffer cannot hold the 3,000-byte surface.
			Assert.Throws<DestinationException>(() => destination.GetSurfaceData(ref small));
			GC.KeepAlive(connection);
		}

		[Fact]
		public void ADuplicateOutlivesItsOriginal()
		{
			DestinationSurface duplicate = null;
			WeakReference original = null;
			// Creating the destination inside a thread that has finished leaves no reference to it
			// on this method's stack, so the forced collection can reclaim it while the duplicate
			// survives.
			Thread thread = new Thread(() =>
			{
				VGADestination vga = new VGADestination(0, 0, 64, 48);
				duplicate = vga.Duplicate();
				original = new WeakReference(vga);
			});
			thread.Start();
			thread.Join();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.False(original.IsAlive);

			Device device = new Device(Device.deviceNexeon, 0);
			PipeConnection connection = new PipeConnection(device, duplicate);
			Frames frames = new Frames(duplicate);
			device.Capture(true);
			Frames.WaitUntil(() => frames.Count >= 1);
			device.Close();
			byte[] data = new byte[64 * 48 * 4];
			// 64 × 48 × 4 = 12,288 bytes, from the size given to the original.
			Assert.Equal(data.Length, duplicate.GetSurfaceData(ref data));
			Assert.Equal(64u, frames.Received[0].dwWidth);
			GC.KeepAlive(connection);
		}

		[Fact]
		public void AContainerFeedsEachOfItsDestinations()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// The input is set on channel 2, the same channel the connection below takes frames
			// from.
			device.SetDeviceInput(Device.inputCompPALSqPixel, 2, 0);
			MemoryDestination yuv = new MemoryDestination(768, 576, colorspace.colorspacePlanarYUV);
			// Using -1 for both sizes lets the frame size follow the input.
			MemoryDestination mono = new MemoryDestination(-1, -1, colorspace.colorspaceMono8);
			DestinationContainer container = new DestinationContainer();
			container.SetDestinationObjects(new DestinationSurface[] { yuv, mono });
			PipeConnection connection = new PipeConnection(device, 2, container);
			Frames yuvFrames = new Frames(yuv);
			Frames monoFrames = new Frames(mono);
			device.Capture(true);
			Frames.WaitUntil(() => yuvFrames.Count >= 1 && monoFrames.Count >= 1);
			device.Close();

			// Sized for the larger surface: 768 × 576 × 2 = 884,736 bytes, more than the 663,552
			// bytes of planar YUV.
			byte[] data = new byte[768 * 576 * 2];
			// Planar YUV is a full luma plane plus half as much again for chroma: 442,368 +
			// 221,184 = 663,552 bytes.
			Assert.Equal(768 * 576 * 3 / 2, yuv.GetSurfaceData(ref data));
			// White bar: studio-range luma 235, chroma at 128.
			Assert.Equal(235, data[0]);
			// 768 × 576 = 442,368 is the offset of the first byte after the luma plane.
			Assert.Equal(128, data[768 * 576]);
			// The mono read reuses the buffer and overwrites its start; 8-bit mono puts white at
			// 255 rather than 235.
			Assert.Equal(768 * 576, mono.GetSurfaceData(ref data));
			Assert.Equal(255, data[0]);
			GC.KeepAlive(connection);
		}
	}
}
