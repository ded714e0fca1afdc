/*
 * Exercises the classic provider against the robots listed in BLUETOOTH_DEVICES. xUnit builds a
 * fresh instance, and so a fresh provider and queue, for each test, and every received line goes
 * into the queue tagged with its device's Address. Answers come back on other threads, so each
 * test waits with SpinUntil or Sleep before it asserts. The last test also checks the LE provider
 * after Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MelmeNia.BluetoothWindows;
using Xunit;

namespace MelmeNia.BluetoothWindows.Tests
{
	public class ClassicTests
	{
		//the same robots for every test, since tests run side by side
		public const string InRange = "00A1B2C3D4E5=spp 0A0B0C0D0E0F=spp C0FFEE123456=ble 0B0B0C0D0E0F=ble 665544332211=none";

		private readonly BluetoothCommunicationProvider provider = new BluetoothCommunicationProvider();
		private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

		public ClassicTests()
		{
			Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", InRange);
			// The tag is the Address as the test set it, so a device created from
			// "00:A1:B2:C3:D4:E5" reports with its colons.
			provider.Received += (text, device) => received.Enqueue(device.Address + ": " + text);
		}

		private BluetoothDevice Connect(string address)
		{
			var device = new BluetoothDevice(provider) { Address = address };
			device.Init();
			return device;
		}

		[Fact]
		public void SentLinesComeBackFromTheRobot()
		{
			var device = Connect("00A1B2C3D4E5");
			provider.Send("forward 10", device);
			provider.Send("turn left", device);
			// SpinUntil gives up after 5000 ms, and the Assert then reports whatever is missing;
			// classic lines arrive without the trailing '\n' that the LE tests expect.
			SpinWait.SpinUntil(() => received.Count == 2, 5000);
			Assert.Equal(new[] { "00A1B2C3D4E5: forward 10", "00A1B2C3D4E5: turn left" }, received);
			provider.Dispose();
		}

		[Fact]
		public void SearchFindsEachSerialPortRobotOnceAndClosesOnlyTemporaryOnes()
		{
			//an address with ':' is the same robot
			var registered = Connect("00:A1:B2:C3:D4:E5");
			//a robot without the serial port service, tried twice
			Connect("665544332211").Init();
			var found = provider.SearchDevices();
			// Only the two spp entries of InRange are found, while the none and ble robots are
			// left out; the addresses come out as twelve hex digits without colons and are sorted,
			// since search order is not fixed.
			Assert.Equal(new[] { "00A1B2C3D4E5", "0A0B0C0D0E0F" }, found.Select(d => d.BluetoothAddress.ToString()).OrderBy(a => a));
			// One found device equals the device registered earlier, which shows a registered
			// robot is not reported as a second, separate device.
			Assert.Contains(registered, found);
			//the registered device stays open, the temporary one is closed
			provider.Send("stop", registered);
			SpinWait.SpinUntil(() => received.Contains("00:A1:B2:C3:D4:E5: stop"), 5000);
			Assert.Contains("00:A1:B2:C3:D4:E5: stop", received);
			// The other found device was opened only for the search and is closed afterwards, so
			// writing to its StreamWriter throws.
			Assert.Throws<ObjectDisposedException>(() => found.Single(d => d != registered).StreamWriter.WriteLine("stop"));
			provider.Dispose();
		}

		[Fact]
		public void MalformedAddressFailsAndAbsentRobotGivesNoText()
		{
			// Ten hex digits instead of twelve gives a FormatException.
			Assert.Throws<FormatException>(() => Connect("00A1B2C3D4"));
			// A well-formed address with no robot connects without throwing, but the send produces
			// no text.
			var absent = Connect("123456789ABC");
			provider.Send("forward 10", absent);
			// Nothing should arrive, so there is no condition to spin on and a fixed second is the
			// wait.
			Thread.Sleep(1000);
			Assert.Empty(received);
			//the failed send stops no later one
			provider.Send("turn left", Connect("00A1B2C3D4E5"));
			SpinWait.SpinUntil(() => received.Count == 1, 5000);
			Assert.Equal(new[] { "00A1B2C3D4E5: turn left" }, received);
			provider.Dispose();
		}

		//both providers: nothing reaches a robot after Dispose
		[Fact]
		public void DisposeClosesTheDevices()
		{
			var device = Connect("00A1B2C3D4E5");
			provider.Dispose();
			// Sending after Dispose must neither throw nor reach the robot.
			provider.Send("forward 10", device);
			var le = new BluetoothLECommunicationProvider();
			var leDevice = new BluetoothLEDevice(le) { Address = "C0FFEE123456" };
			le.Received += (text, leSender) => received.Enqueue(text);
			leDevice.Init();
			le.Dispose();
			le.Send("forward 10", leDevice);
			// This one wait covers both providers before the check that the queue is still empty.
			Thread.Sleep(1000);
			Assert.Empty(received);
		}
	}
}
