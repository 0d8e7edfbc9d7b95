/*
 * Builds source configurations from a standard input, checks how their properties are set and
 * read, and feeds a configuration GUID to a device as its input. It also checks that the board's
 * internal object comes back wrapped in a ComImport class. Each configuration is kept reachable
 * until the device is done with its GUID.
 */
using System;
using System.Runtime.InteropServices;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	/// <summary>
	/// The caller's class for the board's internal object.
	/// </summary>
	[ComImport, Guid("00000000-0000-0000-C000-000000000046")]
	class InternalObject
	{
	}

	public class ConfigurationTests
	{
		/// <summary>
		/// The well-known IID of COM's IUnknown, the same GUID given to InternalObject.
		/// </summary>
		static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

		[Fact]
		public void CaptureRunsThroughACustomConfiguration()
		{
			SourceConfiguration configuration = new SourceConfiguration(Device.inputCompPALCCIR);
			// ModifyConfiguraiton returns the value it replaced, which is 0 for a fresh
			// configuration.
			Assert.Equal(0, configuration.ModifyConfiguraiton(SourceConfiguration.ConfigurationProperties.Flags, SourceConfiguration.Flag_SetYUVInput));
			Assert.Equal(SourceConfiguration.Flag_SetYUVInput, configuration.QueryConfiguration(SourceConfiguration.ConfigurationProperties.Flags));
			// The new GUID is then passed to SetDeviceInput in the same way as a built-in input.
			Guid custom = configuration.CreateConfigurationGuid();

			Device device = new Device(Device.deviceNexeon, 0);
			device.SetDeviceInput(custom, 0, 0);
			MemoryDestination destination = new MemoryDestination(-1, -1, colorspace.colorspaceRGB24);
			PipeConnection connection = new PipeConnection(device, destination);
			Frames frames = new Frames(destination);
			device.Capture(true);
			Frames.WaitUntil(() => frames.Count >= 1);
			device.Close();
			// With -1 sizes the frame follows the PAL-based input, which gives 720 by 576.
			Assert.Equal(720u, frames.Received[0].dwWidth);
			Assert.Equal(576u, frames.Received[0].dwHeight);
			GC.KeepAlive(connection);
			// Keeps the configuration reachable while the device may still use its GUID.
			GC.KeepAlive(configuration);
		}

		[Fact]
		public void ConfigurationRulesHold()
		{
			SourceConfiguration configuration = new SourceConfiguration(Device.inputCompNTSCCCIR);
			configuration.ModifyConfiguraiton(SourceConfiguration.ConfigurationProperties.Flags, 3);
			// Setting 5 returns the 3 that was set before.
			Assert.Equal(3, configuration.ModifyConfiguraiton(SourceConfiguration.ConfigurationProperties.Flags, 5));
			// Property value 1 is refused both when modifying and when querying.
			var other = (SourceConfiguration.ConfigurationProperties)1;
			Assert.Throws<SourceConfigurationException>(() => configuration.ModifyConfiguraiton(other, 1));
			Assert.Throws<SourceConfigurationException>(() => configuration.QueryConfiguration(other));

			Guid first = configuration.CreateConfigurationGuid();
			Guid second = configuration.CreateConfigurationGuid();
			// Each call makes a new GUID.
			Assert.NotEqual(first, second);
			Device device = new Device(Device.deviceNexeon, 0);
			device.SetDeviceInput(second, 1, 0);
			// Once a newer GUID exists, the older one is no longer accepted.
			Assert.Throws<DeviceException>(() => device.SetDeviceInput(first, 1, 0));
			device.Close();
			GC.KeepAlive(configuration);
		}

		[Fact]
		public void TheBoardsInternalObjectIsWrappedInTheCallersClass()
		{
			Device device = new Device(Device.deviceNexeon, 0);
			// The IUnknown IID yields an object of the caller's ComImport class; an unknown IID
			// throws.
			Assert.IsType<InternalObject>(device.GetInternalObject(IID_IUnknown, typeof(InternalObject)));
			Assert.Throws<DeviceException>(() => device.GetInternalObject(Guid.NewGuid(), typeof(InternalObject)));
			device.Close();
		}
	}
}
