/*
 * Checks device enumeration and opening. DeviceEnum lists each device type with its board count,
 * and an opened board reports its serial number, description and variant. Indexes or GUIDs that
 * match no board throw.
 */
using System;
using System.Collections.Generic;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	public class DeviceTests
	{
		[Fact]
		public void EnumerationListsEachDeviceTypeWithItsCount()
		{
			var counts = new Dictionary<Guid, uint>();
			foreach(DeviceInfo info in new DeviceEnum())
			{
				Assert.Contains("Simulated", info.DeviceDesc);
				// Dictionary.Add throws on a repeated GUID, so each type must appear exactly once.
				counts.Add(info.DeviceGuid, info.Count);
			}
			Assert.Equal(2, counts.Count);
			Assert.Equal(2u, counts[Device.deviceNexeon]);
			Assert.Equal(1u, counts[Device.deviceNexeonHD]);
		}

		[Fact]
		public void OpenedBoardReportsItsInfo()
		{
			Device device = new Device(Device.deviceNexeon, 1);
			DeviceInfo info;
			device.GetDeviceInfo(out info);
			Assert.Equal(1002u, info.SerialNumber);
			Assert.Equal("Simulated capture board A2", info.DeviceDesc);
			Assert.Equal(2u, info.Count);
			Assert.Equal(Device.deviceVariantBase, info.DeviceVariant);
			Assert.Equal(1002u, device.GetSerialNumber());
			device.Close();

			// With the any-device GUID, index 2 is the third board overall, which here is the
			// single HD board after the two of the first type.
			Device other = new Device(Device.deviceAnyDevice, 2);
			other.GetDeviceInfo(out info);
			Assert.Equal(2001u, info.SerialNumber);
			Assert.Equal(Device.deviceVariantNexeonHD_Base, info.DeviceVariant);
			other.Close();
			// Calls made after Close throw.
			Assert.Throws<DeviceException>(() => other.GetSerialNumber());
		}

		[Fact]
		public void OpeningWhatIsNotThereThrows()
		{
			// The first type has only boards 0 and 1, and an input GUID does not name a device
			// type.
			Assert.Throws<DeviceException>(() => new Device(Device.deviceNexeon, 2));
			Assert.Throws<DeviceException>(() => new Device(Device.inputCompNTSCCCIR, 0));
		}
	}
}
