/*
 * Runs the LE provider against the same robots as the classic tests, each test with its own
 * provider and a queue of Address-tagged lines. Unlike classic text, LE text keeps its trailing
 * '\n'.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MelmeNia.BluetoothWindows;
using Xunit;

namespace MelmeNia.BluetoothWindows.Tests
{
	public class LETests
	{
		private readonly BluetoothLECommunicationProvider provider = new BluetoothLECommunicationProvider();
		private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

		public LETests()
		{
			Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", ClassicTests.InRange);
			provider.Received += (text, device) => received.Enqueue(device.Address + ": " + text);
		}

		private BluetoothLEDevice Connect(string address)
		{
			var device = new BluetoothLEDevice(provider) { Address = address };
			device.Init();
			return device;
		}

		[Fact]
		public void TextOver20BytesComesBackJoined()
		{
			var device = Connect("C0FFEE123456");
			// The text is 33 bytes, or 34 with '\n', so it arrives in two notifications of 20 and
			// 14 bytes and must come back as a single line.
			provider.Send("move arm to 120 degrees then grip", device);
			SpinWait.SpinUntil(() => received.Count == 1, 5000);
			Assert.Equal(new[] { "C0FFEE123456: move arm to 120 degrees then grip\n" }, received);
			provider.Dispose();
		}

		[Fact]
		public void SearchFindsEachFFE0RobotAndClosesIt()
		{
			var found = provider.SearchDevices();
			// Only the two ble robots in InRange advertise the FFE0 service.
			Assert.Equal(new[] { "0B0B0C0D0E0F", "C0FFEE123456" }, found.Select(d => d.Address).OrderBy(a => a));
			received.Clear();
			// Devices returned by a search are closed afterwards, so this send yields no text.
			provider.Send("stop", found[0]);
			Thread.Sleep(1000);
			Assert.Empty(received);
		}

		[Fact]
		public void AbsentRobotGivesNoTextAndDisposes()
		{
			// 00A1B2C3D4E5 is a classic spp robot, so no LE device is found at this address.
			var absent = Connect("00A1B2C3D4E5");
			provider.Send("forward 10", absent);
			Thread.Sleep(1000);
			Assert.Empty(received);
			//the failed send stops no later one
			provider.Send("turn left", Connect("C0FFEE123456"));
			SpinWait.SpinUntil(() => received.Count == 1, 5000);
			Assert.Equal(new[] { "C0FFEE123456: turn left\n" }, received);
			provider.Dispose();
		}
	}
}
