/*
 * Records every callback payload that a destination receives and lets tests poll until enough have
 * come in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using jalnetor;

namespace jalnetor.Tests
{
	/// <summary>
	/// Collects what a destination's callback receives.
	/// </summary>
	class Frames
	{
		public readonly List<DestinationCallbackInfo> Received = new List<DestinationCallbackInfo>();

		public Frames(DestinationSurface surface)
		{
			// Additions and Count both lock Received, so the callback and the test thread never
			// touch the list at the same time.
			surface.SetCallback(info => { lock(Received) Received.Add((DestinationCallbackInfo)info); });
		}

		public int Count
		{
			get { lock(Received) return Received.Count; }
		}

		public static void WaitUntil(Func<bool> condition)
		{
			// Gives up after five seconds without throwing; the caller's later asserts then report
			// the failure.
			DateTime deadline = DateTime.UtcNow.AddSeconds(5);
			while(!condition() && DateTime.UtcNow < deadline)
			{
				Thread.Sleep(10);
			}
		}
	}
}
