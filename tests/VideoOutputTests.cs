/*
 * Checks video output by showing bitmaps and reading back the grayscale PGM written to the path in
 * JALNETOR_VIDEO_OUT. Show points that variable at a temporary file around each SetOutputImage
 * call, then splits the file into its text header and its luma bytes. The tests check the header's
 * frame size and the luma at chosen points.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	public class VideoOutputTests
	{
		/// <summary>
		/// Shows the bitmap and reads back the PGM the stand-in's video output writes.
		/// </summary>
		static byte[] Show(VideoOutput output, Bitmap bitmap, out string header)
		{
			string path = Path.GetTempFileName();
			// SetOutputImage writes to the file named by this variable, so it must be set before
			// the call.
			Environment.SetEnvironmentVariable("JALNETOR_VIDEO_OUT", path);
			try
			{
				output.SetOutputImage(bitmap);
				byte[] pgm = File.ReadAllBytes(path);
				int start = 0;
				// Advances past each byte until three newlines have been passed; for "P5\n720
				// 480\n255\n" start ends at 15.
				for(int lines = 0; lines < 3; start++)
				{
					lines += pgm[start] == '\n' ? 1 : 0;
				}
				header = Encoding.ASCII.GetString(pgm, 0, start);
				byte[] luma = new byte[pgm.Length - start];
				Array.Copy(pgm, start, luma, 0, luma.Length);
				return luma;
			}
			finally
			{
				// Runs even if a call throws, so the variable is always cleared and the file
				// removed.
				Environment.SetEnvironmentVariable("JALNETOR_VIDEO_OUT", null);
				File.Delete(path);
			}
		}

		[Fact]
		public void ABitmapIsShownOnTheVideoOutput()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			VideoOutput output = device.OpenVideoOutput(VideoStandard.standardNTSC, VideoType.videoComposite, false);
			string header;
			byte[] luma;
			using(Bitmap bitmap = new Bitmap(720, 480))
			{
				using(Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.Clear(Color.White);
					graphics.FillRectangle(Brushes.Red, 0, 0, 360, 240);
					graphics.FillRectangle(Brushes.Blue, 360, 240, 360, 240);
				}
				luma = Show(output, bitmap, out header);
			}
			Assert.Equal("P5\n720 480\n255\n", header);
			// One byte per pixel: 720 × 480 = 345,600.
			Assert.Equal(720 * 480, luma.Length);
			// Offsets are row × 720 + column: (100,100) is red, (600,100) white, (600,400) blue
			// and (100,400) white, with white mapping to 235.
			Assert.Equal(82, luma[100 * 720 + 100]);
			Assert.Equal(235, luma[100 * 720 + 600]);
			Assert.Equal(41, luma[400 * 720 + 600]);
			Assert.Equal(235, luma[400 * 720 + 100]);
			using(Bitmap small = new Bitmap(360, 240))
			{
				// A bitmap smaller than the standard's frame is refused.
				Assert.Throws<DeviceException>(() => output.SetOutputImage(small));
			}
			output.Close();
			// A second Close is allowed.
			output.Close();
			device.Close();
		}

		[Fact]
		public void TheStandardChoosesTheOutputSize()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// The HD standard is refused on composite output.
			Assert.Throws<DeviceException>(() => device.OpenVideoOutput(VideoStandard.standardHD, VideoType.videoComposite, false));
			VideoOutput output = device.OpenVideoOutput(VideoStandard.standardPAL, VideoType.videoSvideo, true);
			string header;
			using(Bitmap bitmap = new Bitmap(768, 576))
			{
				Show(output, bitmap, out header);
			}
			// PAL output is 768 by 576, and the bitmap matches that size.
			Assert.Equal("P5\n768 576\n255\n", header);
			output.Close();
			device.Close();
		}
	}
}
