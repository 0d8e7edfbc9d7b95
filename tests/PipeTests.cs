/*
 * Exercises pipe stages created on a device, with frames running device → stage → memory
 * destination through two connections. The tests check JPEG output size and decoding, a parameter
 * change made during capture, throttling measured against an unthrottled branch, dropping of
 * oversized JPEGs, and refusal of a zero denominator.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	public class PipeTests
	{
		[Fact]
		public void FramesAreCompressedToJPEG()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			PipeStage stage = device.CreatePipeStage(new JPEGPipeInfo(90, 1, 1, 0));
			PipeConnection toStage = new PipeConnection(device, 0, stage);
			// With -1 sizes the destination takes whatever the stage produces, here JPEG bytes.
			MemoryDestination destination = new MemoryDestination(-1, -1, colorspace.colorspaceRGB32);
			PipeConnection fromStage = new PipeConnection(stage, destination);
			Frames frames = new Frames(destination);
			device.Capture(true);
			Frames.WaitUntil(() => frames.Count >= 1);

			// 1 << 20 = 1,048,576 bytes, enough for one compressed frame.
			byte[] data = new byte[1 << 20];
			int size = destination.GetSurfaceData(ref data);
			Assert.Equal(frames.Received[0].dwSize, (uint)size);
			// The surface bytes form a complete JPEG that decodes to the full 720 × 480 frame.
			using(Bitmap picture = new Bitmap(new MemoryStream(data, 0, size)))
			{
				Assert.Equal(new Size(720, 480), picture.Size);
				Assert.Equal(720u, frames.Received[0].dwWidth);
			}

			// Lowering the first argument from 90 to 5 during capture must shrink the frames that
			// follow.
			stage.SetPipeParams(new JPEGPipeInfo(5, 1, 1, 0));
			// Clears under the callback's own lock, so the wait below counts only frames received
			// after this point.
			lock(frames.Received) frames.Received.Clear();
			Frames.WaitUntil(() => frames.Count >= 1);
			device.Close();
			Assert.True(frames.Received[0].dwSize < size);
			GC.KeepAlive(toStage);
			GC.KeepAlive(fromStage);
		}

		[Fact]
		public void ThrottleLimitsTheFrameRate()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			MemoryDestination all = new MemoryDestination(72, 48, colorspace.colorspaceRGB32);
			MemoryDestination throttled = new MemoryDestination(72, 48, colorspace.colorspaceRGB32);
			PipeStage stage = device.CreatePipeStage(new ThrottlePipeInfo(15, 2));
			// Both branches take channel 0, so the unthrottled count sets the rate to compare
			// against.
			PipeConnection direct = new PipeConnection(device, 0, all);
			PipeConnection toStage = new PipeConnection(device, 0, stage);
			PipeConnection fromStage = new PipeConnection(stage, throttled);
			Frames allFrames = new Frames(all);
			Frames throttledFrames = new Frames(throttled);
			device.Capture(true);
			Frames.WaitUntil(() => allFrames.Count >= 24);
			device.Close();

			// 7.5 of 30 frames a second: one frame in four.
			Assert.InRange(throttledFrames.Count, allFrames.Count / 4 - 1, allFrames.Count / 4 + 1);
			Assert.True(throttledFrames.Count >= 5);
			GC.KeepAlive(direct);
			GC.KeepAlive(toStage);
			GC.KeepAlive(fromStage);
		}

		[Fact]
		public void AJPEGOverItsMaximumSizeIsDropped()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// With the last argument at 100, every compressed frame is dropped, while the direct
			// branch shows that capture is running.
			PipeStage stage = device.CreatePipeStage(new JPEGPipeInfo(90, 1, 1, 100));
			PipeConnection toStage = new PipeConnection(device, 0, stage);
			MemoryDestination compressed = new MemoryDestination(-1, -1, colorspace.colorspaceRGB32);
			PipeConnection fromStage = new PipeConnection(stage, compressed);
			MemoryDestination direct = new MemoryDestination(72, 48, colorspace.colorspaceRGB32);
			PipeConnection directConnection = new PipeConnection(device, 0, direct);
			Frames compressedFrames = new Frames(compressed);
			Frames directFrames = new Frames(direct);
			device.Capture(true);
			Frames.WaitUntil(() => directFrames.Count >= 5);
			device.Close();
			Assert.Equal(0, compressedFrames.Count);
			GC.KeepAlive(toStage);
			GC.KeepAlive(fromStage);
			GC.KeepAlive(directConnection);
		}

		[Fact]
		public void ADenominatorOfZeroIsRefused()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// A denominator of 0 is refused both at creation and when the parameters are changed.
			Assert.Throws<PipeException>(() => device.CreatePipeStage(new ThrottlePipeInfo(15, 0)));
			PipeStage stage = device.CreatePipeStage(new ThrottlePipeInfo(15, 1));
			Assert.Throws<PipeException>(() => stage.SetPipeParams(new ThrottlePipeInfo(1, 0)));
			device.Close();
		}
	}
}
