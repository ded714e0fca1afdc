/*
 * Exchanges newline-terminated ASCII text with Bluetooth LE peripherals through a single GATT
 * characteristic. Outgoing text is queued by SendText and drained by one background loop, which
 * writes it in 20-byte chunks either to a known device's characteristic or, when the target is
 * null, to every new matching device found during a 20-second advertisement scan. Incoming
 * notifications are stitched together in each device's InBuffer until a newline arrives, then
 * raised through TextReceived. Devices found by scans collect in tmpDevices until SearchDevices
 * disposes them, and Dispose cancels the loop task and releases the Windows handles of registered
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using MelmeNia.RunningModel;
using InTheHand.Net;
using System.Diagnostics;

namespace MelmeNia.BluetoothWindows
{
    public class BluetoothLECommunicationProvider : TextCommunicationProvider<BluetoothLEDevice>
    {
        /// <summary>
        /// Cancelled by Dispose; its token is attached to the sending loop's task.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Text and target pairs waiting to be written; SendingLoop is the only consumer, so
        /// messages go out one at a time in queue order.
        /// </summary>
        private AsyncQueue<Tuple<string, BluetoothLEDevice>> outgoingQueue = new AsyncQueue<Tuple<string, BluetoothLEDevice>>();

        /// <summary>
        /// Tasks that Dispose waits for; only the sending loop is added.
        /// </summary>
        private List<Task> tasks = new List<Task>();

        private CancellationTokenSource tmpCancellationTokenSource;
        private List<Task> tmpTasks = new List<Task>();
        /// <summary>
        /// Devices connected during a broadcast scan in SendingLoop; SearchDevices disposes their
        /// Windows handles and empties the list.
        /// </summary>
        private List<BluetoothLEDevice> tmpDevices = new List<BluetoothLEDevice>();

        public BluetoothLECommunicationProvider() : base()
        {
            cancellationTokenSource = new CancellationTokenSource();

            // WithCancellation makes the tracked task end as cancelled once the token is
            // cancelled, so Dispose's wait can return even while the loop is still awaiting the
            // queue.
            tasks.Add(SendingLoop().WithCancellation(cancellationTokenSource.Token));
        }

        protected override event Action<string, BluetoothLEDevice> TextReceived;
        protected override void SendText(string text, BluetoothLEDevice target)
        {
            // Only enqueues, so the caller never waits on the radio.
            outgoingQueue.Enqueue(new Tuple<string, BluetoothLEDevice>(text, target));
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await, and any failure while
        /// setting up GATT is swallowed, leaving the device registered with the base but without a
        /// notification subscription.
        /// </summary>
        public async override void RegisterDevice(BluetoothLEDevice device)
        {
            // Notifications can carry a message in fragments. Example: "OK\n" arriving as "O" then
            // "K\n" gives InCount 1 with no newline, then InCount 3 ending in '\n', so "OK\n" is
            // raised and InCount returns to 0.
            void onValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] packet = new byte[args.CharacteristicValue.Length];
                dataReader.ReadBytes(packet);

                // If the packet does not fit after what is already buffered, the partial message
                // is discarded; a packet larger than the whole buffer is dropped as well.
                if (device.InCount + packet.Length > device.InBuffer.Length)
                {
                    device.InCount = 0;

                    if (packet.Length > device.InBuffer.Length)
                        return;
                }

                packet.CopyTo(device.InBuffer, device.InCount);
                device.InCount += packet.Length;

                if(device.InCount > 0 && device.InBuffer[device.InCount - 1] == '\n')
                {
                    // The raised text keeps its trailing newline.
                    string text = Encoding.ASCII.GetString(device.InBuffer, 0, device.InCount);
                    
                    TextReceived?.Invoke(text, device);

                    device.InCount = 0;
                }
            }

            // Registered with the base before any await, so the base knows the device even if
            // connecting fails.
            base.RegisterDevice(device);

            try
            {
                // The handle is stored on the device so Dispose can release it.
                device.BluetoothDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(device.BluetoothAddress);

                var serviceResult = await device.BluetoothDevice.GetGattServicesForUuidAsync(Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB"));
                // Single throws unless exactly one matching service and one matching
                // characteristic exist; the catch below absorbs that.
                var charResult = await serviceResult.Services.Single().GetCharacteristicsForUuidAsync(Guid.Parse("0000FFE1-0000-1000-8000-00805F9B34FB"));

                device.Characteristics = charResult.Characteristics.Single();

                // The handler is attached before notifications are enabled, so none sent right
                // after the descriptor write are lost.
                device.Characteristics.ValueChanged += onValueChanged;

                await device.Characteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs until cancelled or until an exception escapes the outer try.
        /// </summary>
        private async Task SendingLoop()
        {
            try
            {
                while (true)
                {
                    // Waits without blocking until a message is queued.
                    var tuple = await outgoingQueue.DequeueAsync();

                    if (tuple != null)
                    {
                        // A null target means every matching device found by a scan receives the
                        // text.
                        if (tuple.Item2 == null)
                        {
                            // Only advertisements containing this byte pattern in data sections of
                            // type 3, at offset 0, raise Received.
                            var watcher = new BluetoothLEAdvertisementWatcher(new BluetoothLEAdvertisementFilter()
                            {
                                BytePatterns = { new BluetoothLEAdvertisementBytePattern(3, 0, new byte[] { 0xE0, 0xFF }.AsBuffer()) }
                            });
                            //a device advertises again and again: connect to each once
                            var seen = new HashSet<ulong>();

                            // Received may fire again while earlier handlers are still awaiting,
                            // so the set is locked and only the first advertisement per address
                            // continues.
                            watcher.Received += async (sender, args) =>
                            {
                                lock (seen)
                                    if (!seen.Add(args.BluetoothAddress))
                                        return;

                                try
                                {
                                    Debug.WriteLine(new InTheHand.Net.BluetoothAddress(args.BluetoothAddress).ToString());

                                    // The address type from the advertisement is passed along so
                                    // the connection matches how the device advertised.
                                    var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress, args.BluetoothAddressType);

                                    var servicesResult = await device.GetGattServicesAsync();

                                    Debug.WriteLine(servicesResult.Services.Count);

                                    // Single throws if the service is missing or repeated, which
                                    // ends this device's attempt silently.
                                    var service = servicesResult.Services.Single(s => s.Uuid == Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB"));
                                    var charResult = await service.GetCharacteristicsAsync();

                                    var characteristic = charResult.Characteristics.Single();

                                    // Wraps the Windows device in the provider's own device type
                                    // with a formatted address string.
                                    var realDevice = new BluetoothLEDevice(this)
                                    {
                                        Address = new InTheHand.Net.BluetoothAddress(args.BluetoothAddress).ToString(),
                                        BluetoothAddress = args.BluetoothAddress,
                                        BluetoothDevice = device,
                                        Characteristics = characteristic,
                                    };

                                    tmpDevices.Add(realDevice);

                                    // Same reassembly as in RegisterDevice, but into realDevice's
                                    // buffer.
                                    realDevice.Characteristics.ValueChanged += (sender, args) =>
                                    {
                                        DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                                        byte[] packet = new byte[args.CharacteristicValue.Length];
                                        dataReader.ReadBytes(packet);

                                        if (realDevice.InCount + packet.Length > realDevice.InBuffer.Length)
                                        {
                                            realDevice.InCount = 0;

                                            if (packet.Length > realDevice.InBuffer.Length)
                                                return;
                                        }

                                        packet.CopyTo(realDevice.InBuffer, realDevice.InCount);
                                        realDevice.InCount += packet.Length;

                                        if (realDevice.InCount > 0 && realDevice.InBuffer[realDevice.InCount - 1] == '\n')
                                        {
                                            string text = Encoding.ASCII.GetString(realDevice.InBuffer, 0, realDevice.InCount);

                                            TextReceived?.Invoke(text, realDevice);

                                            realDevice.InCount = 0;
                                        }
                                    };

                                    await realDevice.Characteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                                    // The newline is the terminator the receiving side looks for.
                                    var bytes = Encoding.ASCII.GetBytes(tuple.Item1 + "\n");
                                    // Ceiling division: 45 bytes give (45 + 19) / 20 = 3 chunks of
                                    // 20, 20 and 5 bytes.
                                    var count = (bytes.Length + 19) / 20;

                                    for (int i = 0; i < count; i++)
                                    {
                                        var toSend = bytes.Skip(20 * i).Take(20).ToArray();

                                        await characteristic.WriteValueAsync(toSend.AsBuffer());

                                        toSend = null;
                                    }
                                }
                                catch
                                {
                                }
                            };

                            watcher.Start();
                            // The scan lasts 20 seconds, and the loop is held here, so the next
                            // queued message waits until the watcher stops.
                            Thread.Sleep(20000);
                            watcher.Stop();
                        }
                        else
                        {
                            // A directed send uses the characteristic already stored on the target
                            // device.
                            var bytes = Encoding.ASCII.GetBytes(tuple.Item1 + "\n");
                            var count = (bytes.Length + 19) / 20;

                            for(int i = 0; i < count; i++)
                            {
                                var toSend = bytes.Skip(20 * i).Take(20).ToArray();

                                // A failed chunk is ignored and the remaining chunks are still
                                // attempted.
                                try { await tuple.Item2.Characteristics.WriteValueAsync(toSend.AsBuffer()); } catch { }

                                toSend = null;
                            }
                            
                            bytes = null;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            cancellationTokenSource.Cancel();

            foreach (var task in tasks)
                try { task.WaitWithoutInlining(); } catch { };

            foreach (var device in devices)
                device.BluetoothDevice?.Dispose();
        }

        public override List<BluetoothLEDevice> SearchDevices()
        {
            tmpCancellationTokenSource = new CancellationTokenSource();

            var devs = base.SearchDevices(40000);

            tmpCancellationTokenSource.Cancel();

            // Devices found by scans are released here and the list cleared, so the next search
            // starts empty.
            foreach (var device in tmpDevices)
                device.BluetoothDevice.Dispose();

            tmpDevices.Clear();

            return devs;
        }
    }
}
