//Stand-in for 32feet.NET (InTheHand.Net), which the package registry does not serve:
//the members the classic provider calls, over the robots of Robots.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using Stubs;

namespace InTheHand.Net
{
	public class BluetoothAddress
	{
		private readonly ulong address;

		public BluetoothAddress(ulong address)
		{
			this.address = address;
		}

		//12 hex digits, with or without ':'
		public static BluetoothAddress Parse(string text)
		{
			var digits = text.Replace(":", "");
			if (digits.Length != 12 || !ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var address))
				throw new FormatException("Not a Bluetooth address: " + text);
			return new BluetoothAddress(address);
		}

		public ulong ToUInt64()
		{
			return address;
		}

		public override string ToString()
		{
			return address.ToString("X12");
		}
	}
}

namespace InTheHand.Net.Bluetooth
{
	public static class BluetoothService
	{
		public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
	}
}

namespace InTheHand.Net.Sockets
{
	public class BluetoothDeviceInfo
	{
		public BluetoothAddress DeviceAddress { get; init; }
		public Guid[] InstalledServices { get; init; }
	}

	public class BluetoothClient
	{
		private Stream stream;

		/// <summary>
		/// The list comes back at once from BLUETOOTH_DEVICES, whereas 32feet.NET runs a radio
		/// inquiry that takes seconds.
		/// </summary>
		public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
		{
			return Robots.InRange().Select(r => new BluetoothDeviceInfo
			{
				DeviceAddress = new BluetoothAddress(r.Key),
				InstalledServices = r.Value == "spp" ? new[] { BluetoothService.SerialPort } : new Guid[0],
			}).ToList();
		}

		//link to the robot through a local socket; the robot answers at the other end
		public void Connect(BluetoothAddress address, Guid service)
		{
			if (service != BluetoothService.SerialPort || !Robots.Has(address.ToUInt64(), "spp"))
				throw new SocketException((int)SocketError.HostUnreachable);
			// 32feet.NET opens an RFCOMM link to the remote device, but here the returned stream
			// is one end of a local Unix-domain socket pair, and the other end is answered
			// in-process.
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			listener.Bind(new UnixDomainSocketEndPoint(path));
			listener.Listen();
			var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			client.Connect(new UnixDomainSocketEndPoint(path));
			var robot = listener.Accept();
			File.Delete(path);
			Task.Run(() => Robots.Answer(new NetworkStream(robot, true)));
			stream = new NetworkStream(client, true);
		}

		public Stream GetStream()
		{
			return stream;
		}
	}
}
