//Stand-in for the Windows Runtime Bluetooth LE API, which exists only on Windows:
//the members the LE provider calls, over the ble robots of Robots.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using Stubs;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
	public interface IBuffer
	{
		uint Length { get; }
	}

	internal class ByteBuffer : IBuffer
	{
		public byte[] Bytes { get; init; }
		public uint Length => (uint)Bytes.Length;
	}

	public class DataReader
	{
		private byte[] bytes;
		private int position;

		public static DataReader FromBuffer(IBuffer buffer)
		{
			// The buffer is cast to ByteBuffer, so only buffers made by AsBuffer work here, while
			// the WinRT DataReader.FromBuffer accepts any IBuffer.
			return new DataReader { bytes = ((ByteBuffer)buffer).Bytes };
		}

		public void ReadBytes(byte[] value)
		{
			Array.Copy(bytes, position, value, 0, value.Length);
			position += value.Length;
		}
	}
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
	public static class WindowsRuntimeBufferExtensions
	{
		public static IBuffer AsBuffer(this byte[] source)
		{
			return new ByteBuffer { Bytes = source };
		}
	}
}

namespace Windows.Devices.Bluetooth
{
	public enum BluetoothAddressType { Public, Random, Unspecified }

	public class BluetoothLEDevice : IDisposable
	{
		//the LE serial module: service FFE0 with characteristic FFE1
		private readonly GattDeviceService service;
		internal bool Disposed { get; private set; }

		private BluetoothLEDevice()
		{
			service = new GattDeviceService(Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB"), new GattCharacteristic(this));
		}

		//null where no ble robot is at that address
		public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
		{
			return Task.FromResult(Robots.Has(bluetoothAddress, "ble") ? new BluetoothLEDevice() : null);
		}

		public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType bluetoothAddressType)
		{
			return FromBluetoothAddressAsync(bluetoothAddress);
		}

		public Task<GattDeviceServicesResult> GetGattServicesAsync()
		{
			return Task.FromResult(new GattDeviceServicesResult { Services = new[] { service } });
		}

		public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
		{
			return Task.FromResult(new GattDeviceServicesResult { Services = new[] { service }.Where(s => s.Uuid == serviceUuid).ToList() });
		}

		public void Dispose()
		{
			Disposed = true;
		}
	}
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
	/// <summary>
	/// The WinRT enum also has an Indicate member, which this one lacks.
	/// </summary>
	public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

	public class GattDeviceServicesResult
	{
		public IReadOnlyList<GattDeviceService> Services { get; init; }
	}

	public class GattCharacteristicsResult
	{
		public IReadOnlyList<GattCharacteristic> Characteristics { get; init; }
	}

	public class GattDeviceService
	{
		private readonly GattCharacteristic characteristic;
		public Guid Uuid { get; }

		internal GattDeviceService(Guid uuid, GattCharacteristic characteristic)
		{
			Uuid = uuid;
			this.characteristic = characteristic;
		}

		public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
		{
			return Task.FromResult(new GattCharacteristicsResult { Characteristics = new[] { characteristic } });
		}

		public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
		{
			return Task.FromResult(new GattCharacteristicsResult { Characteristics = new[] { characteristic }.Where(c => c.Uuid == characteristicUuid).ToList() });
		}
	}

	public class GattValueChangedEventArgs
	{
		public IBuffer CharacteristicValue { get; init; }
	}

	//FFE1: the robot's serial line; it answers each line written with the same line
	public class GattCharacteristic
	{
		private readonly Windows.Devices.Bluetooth.BluetoothLEDevice device;
		private readonly List<byte> written = new List<byte>();
		private bool notify;

		public Guid Uuid { get; } = Guid.Parse("0000FFE1-0000-1000-8000-00805F9B34FB");

		public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

		internal GattCharacteristic(Windows.Devices.Bluetooth.BluetoothLEDevice device)
		{
			this.device = device;
		}

		/// <summary>
		/// This method returns a plain Task, as WriteValueAsync does, where in WinRT both give an
		/// asynchronous operation that reports a GattCommunicationStatus.
		/// </summary>
		public Task WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
		{
			ObjectDisposedException.ThrowIf(device.Disposed, device);
			notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
			return Task.CompletedTask;
		}

		public Task WriteValueAsync(IBuffer value)
		{
			ObjectDisposedException.ThrowIf(device.Disposed, device);
			written.AddRange(((ByteBuffer)value).Bytes);
			int end;
			while ((end = written.IndexOf((byte)'\n')) >= 0)
			{
				var line = written.GetRange(0, end + 1);
				written.RemoveRange(0, end + 1);
				//notifications of at most 20 bytes
				for (int i = 0; notify && i < line.Count; i += 20)
					ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = line.Skip(i).Take(20).ToArray().AsBuffer() });
			}
			return Task.CompletedTask;
		}
	}
}

namespace Windows.Devices.Bluetooth.Advertisement
{
	public class BluetoothLEAdvertisementBytePattern
	{
		public byte DataType { get; }
		public short Offset { get; }
		public IBuffer Data { get; }

		public BluetoothLEAdvertisementBytePattern(byte dataType, short offset, IBuffer data)
		{
			DataType = dataType;
			Offset = offset;
			Data = data;
		}
	}

	public class BluetoothLEAdvertisementFilter
	{
		public IList<BluetoothLEAdvertisementBytePattern> BytePatterns { get; } = new List<BluetoothLEAdvertisementBytePattern>();
	}

	public class BluetoothLEAdvertisementReceivedEventArgs
	{
		public ulong BluetoothAddress { get; init; }
		public BluetoothAddressType BluetoothAddressType { get; init; }
	}

	public class BluetoothLEAdvertisementWatcher
	{
		private readonly BluetoothLEAdvertisementFilter filter;
		private bool started;

		public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

		public BluetoothLEAdvertisementWatcher(BluetoothLEAdvertisementFilter advertisementFilter)
		{
			filter = advertisementFilter;
		}

		//ble robots advertise their 16-bit service list (data type 3): E0 FF,
		//again every second until the watcher stops
		public void Start()
		{
			started = true;
			var serviceList = new byte[] { 0xE0, 0xFF };
			// Every pattern must have data type 3 and must match the fixed list E0 FF at its
			// offset, so any pattern of another type rejects every robot; WinRT instead matches
			// each pattern against the advertisement section of its own type.
			foreach (var robot in Robots.InRange().Where(r => r.Value == "ble"))
				if (filter.BytePatterns.All(p => p.DataType == 3 && serviceList.Skip(p.Offset).Take((int)p.Data.Length).SequenceEqual(((ByteBuffer)p.Data).Bytes)))
					Task.Run(async () =>
					{
						while (started)
						{
							Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = robot.Key, BluetoothAddressType = BluetoothAddressType.Public });
							await Task.Delay(1000);
						}
					});
		}

		/// <summary>
		/// Stop only clears the flag that the advertising loops check, while WinRT's Stop also
		/// raises a Stopped event.
		/// </summary>
		public void Stop()
		{
			started = false;
		}
	}
}
