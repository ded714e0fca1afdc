/*
 * Sends and receives newline-terminated text lines over Bluetooth serial-port connections.
 * Outgoing text goes into a queue that one sending loop, started by the constructor, drains in
 * order. A message with a target device is written to that device's stream. A message with no
 * target triggers device discovery: it is written to every discovered device that is already
 * registered, and each other device offering the serial-port service is connected as a temporary
 * device. Every connection gets its own receiving loop that raises TextReceived per line.
 * SearchDevices creates the temporary token source and closes the temporary devices afterwards,
 * and Dispose cancels the loops and closes the registered devices' streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelmeNia.RunningModel;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Microsoft.VisualStudio.Threading;

namespace MelmeNia.BluetoothWindows
{
	public class BluetoothCommunicationProvider : TextCommunicationProvider<BluetoothDevice>
	{
		/// <summary>
		/// Pairs of text and target device; a null target means the text goes to every discovered
		/// device.
		/// </summary>
		private AsyncQueue<Tuple<string, BluetoothDevice>> outgoingQueue = new AsyncQueue<Tuple<string, BluetoothDevice>>();
		private CancellationTokenSource cancellationTokenSource = null;
		/// <summary>
		/// Replaced on each SearchDevices call; receiving loops of temporary devices are bound to
		/// it.
		/// </summary>
		private CancellationTokenSource tmpCancellationTokenSource=null;
		private List<Task> tasks = new List<Task>();
		private List<Task> tmpTasks = new List<Task>();
		/// <summary>
		/// Connections opened while handling untargeted messages; SearchDevices closes and clears
		/// them.
		/// </summary>
		private List<BluetoothDevice> tmpDevices = new List<BluetoothDevice>();

		//received text
		protected override event Action<string, BluetoothDevice> TextReceived;
		
		//constructor
		public BluetoothCommunicationProvider()
		{
            cancellationTokenSource = new CancellationTokenSource();
            // WithCancellation gives a task that ends as cancelled when the token fires, so
            // Dispose can wait on it even though the loop itself never returns.
            tasks.Add(SendingLoop().WithCancellation(cancellationTokenSource.Token));
        }

		//send raw text
		protected override void SendText(string text, BluetoothDevice target)
		{
			// Returns at once; the sending loop writes queued texts in the order they were
			// enqueued.
			outgoingQueue.Enqueue(new Tuple<string, BluetoothDevice>(text, target));
		}

		//register client
		public override void RegisterDevice(BluetoothDevice device)
		{
            //register it in device list
            base.RegisterDevice(device);
            // Connect blocks and throws if the device cannot be reached, which sends control to
            // the catch below.
            try
            {
                //create client
                device.BluetoothClient = new BluetoothClient();
                device.BluetoothClient.Connect(device.BluetoothAddress, BluetoothService.SerialPort);
                var stream = device.BluetoothClient.GetStream();
                device.StreamReader = new StreamReader(stream);
                // AutoFlush pushes each line out immediately, and "\n" ends every message with a
                // single line feed.
                device.StreamWriter = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };

                //start receving loop
                tasks.Add(ReceivingLoop(device).WithCancellation(cancellationTokenSource.Token));
            }
            //not connected: unregister, so that a retry registers it once
            catch { devices.Remove(device); }
		}

		//send raw text for all clients
		private async Task SendingLoop()
		{
            try
            {
                // Only an exception ends this loop; the outer catch then stops all sending.
                while (true)
                {
                    //get new element to send
                    var tuple = await outgoingQueue.DequeueAsync();
                    //if found, send it
                    if (tuple != null)
                    {
                        //nobody wants it?
                        if (tuple.Item2 == null)
                        {
                            //make client
                            BluetoothClient client = new BluetoothClient();
                            //devices
                            BluetoothDeviceInfo[] devices = client.DiscoverDevices().ToArray();
                            System.Console.WriteLine("BTCount " + devices.Length);
                            //foreach all devices
                            foreach(var deviceInfo in devices)
                            {
								//does device exist?
								var device = this.devices.SingleOrDefault(d => d.BluetoothAddress.ToString() == deviceInfo.DeviceAddress.ToString());
								//yes, just write the data
								if (device!=null)
								{
									// A failed write is ignored so the other discovered devices
									// still receive the text.
									try { device.StreamWriter.WriteLine(tuple.Item1); } catch { }
									// Registered devices are written to only; no new connection is
									// made for them.
									continue;
								}

								//if is serial port
								if (deviceInfo.InstalledServices.Contains(BluetoothService.SerialPort))
                                {
                                    // A device that fails to connect is skipped and is not added
                                    // to the temporary devices.
                                    try
                                    {
	                                    //create device
	                                    device=new BluetoothDevice(this) { BluetoothAddress = deviceInfo.DeviceAddress, Address = deviceInfo.DeviceAddress.ToString() };
                                        //create client
                                        device.BluetoothClient = new BluetoothClient();
                                        device.BluetoothClient.Connect(deviceInfo.DeviceAddress, BluetoothService.SerialPort);
                                        var stream = device.BluetoothClient.GetStream();
                                        device.StreamReader = new StreamReader(stream);
                                        device.StreamWriter = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };

                                        //add it to temporary devices
                                        tmpDevices.Add(device);
                                        //start new receiving loop for this client
                                        tmpTasks.Add(ReceivingLoop(device).WithCancellation(tmpCancellationTokenSource.Token));
                                        //send data
                                        await device.StreamWriter.WriteLineAsync(tuple.Item1);
                                    }
                                    catch { }
                                }
                            }
                        }
                        else
                            try { await tuple.Item2.StreamWriter.WriteLineAsync(tuple.Item1); } catch { }
                    }
                }
            }
            catch { }
		}

		//receiving loop
		private async Task ReceivingLoop(BluetoothDevice device)
		{
            try
            {
                while (true)
                {
                    // Returns null at end of stream, which ends the loop; read errors end it
                    // through the catch.
                    var line = await device.StreamReader.ReadLineAsync();
                    //end of stream
                    if (line == null)
                        break;
                    // Each complete line is passed on without its line ending, together with the
                    // device it came from.
                    TextReceived?.Invoke(line, device);
                }
            }
            catch { }
		}
		
        //dispose the object
        public void Dispose()
        {
	        // Cancelling makes every task in the list complete as cancelled, so the waits below
	        // return.
	        cancellationTokenSource.Cancel();
	        foreach(var task in tasks)
            {
	            try
	            {
		            // Waits for the task without running continuations on this thread; the
		            // cancellation exception is swallowed.
		            task.WaitWithoutInlining();
	            }
	            catch { }
            }
	        // Closing the streams also ends the underlying read operations of the receiving loops.
	        foreach (var device in devices)
	        {
		        device.StreamReader?.Dispose();
		        device.StreamWriter?.Dispose();
	        }
        }

		//search for devices
        public override List<BluetoothDevice> SearchDevices()
		{
			//for local token source
			tmpCancellationTokenSource = new CancellationTokenSource();
			//search
			var found=base.SearchDevices(30000);
			//cancel searching by local token
			tmpCancellationTokenSource.Cancel();
			//close all temporary devices
			foreach (var device in tmpDevices)
			{
				// The receiving loops of these devices were already cancelled just above.
				device.StreamReader.Dispose();
				device.StreamWriter.Dispose();
			}
			//remove all temporary devices
			tmpDevices.Clear();
			return found;
		}
	}
}
