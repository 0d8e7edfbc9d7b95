/*
 * Checks the serial port and trigger lines of the board at index 1. Bytes sent come back on
 * receive, and each receive call returns at most 128 bytes and waits out its timeout when nothing
 * is pending. Output lines read back what was set and report changes through the trigger callback,
 * and a pulse reports its two edges in order. The last test shows the HD board type refusing
 * serial calls and several trigger calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using jalnetor;
using Xunit;

namespace jalnetor.Tests
{
	public class SerialAndTriggerTests
	{
		[Fact]
		public void BytesSentComeBack()
		{
			Device device = new Device(Device.deviceNexeon, 1);
			device.SetupSerial(9600, 8, 0, 1);
			byte[] message = { 1, 2, 3, 250 };
			// SendSerial returns the number of bytes sent.
			Assert.Equal(4, device.SendSerial(message, 100));
			byte[] received;
			device.RecvSerial(out received, 100);
			Assert.Equal(message, received);
			device.Close();
		}

		[Fact]
		public void ReceivingTakesAtMost128BytesAndWaitsWhenEmpty()
		{
			Device device = new Device(Device.deviceNexeon, 1);
			device.SetupSerial(115200, 7, 2, 2);
			byte[] message = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
			device.SendSerial(message, 100);
			byte[] first, second, empty;
			device.RecvSerial(out first, 100);
			device.RecvSerial(out second, 100);
			// The 200 bytes come back as 128 and then 72, and joined they match the message.
			Assert.Equal(128, first.Length);
			Assert.Equal(message, first.Concat(second).ToArray());

			Stopwatch watch = Stopwatch.StartNew();
			// Nothing is pending, so the call returns an empty array only after at least 150 ms of
			// its 200 timeout.
			device.RecvSerial(out empty, 200);
			Assert.Empty(empty);
			Assert.True(watch.ElapsedMilliseconds >= 150);
			device.Close();
		}

		[Fact]
		public void AnOutputSetHighReadsHighAndCallsBack()
		{
			Device device = new Device(Device.deviceNexeon, 1);
			Assert.Equal(4, device.GetTriggerCount());
			Assert.Equal(triggerCaps.triggerCapsInput, device.GetTriggerCaps(0));
			Assert.Equal(triggerCaps.triggerCapsOutput, device.GetTriggerCaps(2));
			Assert.Equal(triggerState.triggerStateInput, device.GetTriggerState(1));
			// The line is driven low before the callback is registered, so the one change seen
			// below is the rise to high.
			device.SetTriggerState(2, triggerState.triggerStateLow);
			var changes = new List<TriggerInfo>();
			device.SetTriggerCallback(info => { lock(changes) changes.AddRange((TriggerInfo[])info); });

			device.SetTriggerState(2, triggerState.triggerStateHigh);
			Assert.Equal(triggerState.triggerStateHigh, device.GetTriggerState(2));
			// The change is already reported when SetTriggerState returns, because nothing waits
			// here.
			TriggerInfo change = Assert.Single(changes);
			Assert.Equal(2, change.Index);
			Assert.Equal(triggerState.triggerStateHigh, change.State);
			device.Close();
		}

		[Fact]
		public void APulseReachesTheCallbackInOrder()
		{
			Device device = new Device(Device.deviceNexeon, 1);
			device.SetTriggerState(3, triggerState.triggerStateLow);
			var states = new List<triggerState>();
			device.SetTriggerCallback(info => { lock(states) states.AddRange(((TriggerInfo[])info).Where(t => t.Index == 3).Select(t => t.State)); });
			device.SetTriggerState(3, triggerState.triggerStateLow, 20000, 60000, 0, triggerStart.triggerStartNow);
			Frames.WaitUntil(() => { lock(states) return states.Count >= 2; });
			// The extra wait checks that no further edge follows the two.
			System.Threading.Thread.Sleep(50);
			Assert.Equal(new[] { triggerState.triggerStateHigh, triggerState.triggerStateLow }, states.ToArray());
			device.Close();
		}

		[Fact]
		public void BadSetupAndInputLinesAreRefused()
		{
			Device device = new Device(Device.deviceNexeonHD, 0);
			byte[] received;
			// This board type refuses serial sends, receives and setup.
			Assert.Throws<DeviceException>(() => device.SendSerial(new byte[1], 10));
			Assert.Throws<DeviceException>(() => device.RecvSerial(out received, 10));
			Assert.Throws<DeviceException>(() => device.SetupSerial(9600, 9, 0, 1));
			Assert.Throws<DeviceException>(() => device.SetTriggerState(0, triggerState.triggerStateHigh));
			Assert.Throws<DeviceException>(() => device.SetTriggerState(1, triggerState.triggerStateHigh, 0, 0, 0, triggerStart.triggerStartNow));
			Assert.Throws<DeviceException>(() => device.GetTriggerState(4));
			device.Close();
		}
	}
}
