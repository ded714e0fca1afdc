/*
 * Holds one Bluetooth peer: its address as text, which is a parameter, and the client and streams
 * that the provider creates when it connects. Init turns the text into a BluetoothAddress before
 * base initialization.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using MelmeNia.RunningModel;
using MelmeNia.RunningModel.Attributes;
using InTheHand.Net;
using InTheHand.Net.Sockets;

namespace MelmeNia.BluetoothWindows
{
	public class BluetoothDevice : GenericDevice
	{
		//address
		[Parameter(true)]
		[Description("Bluetooth address")]
		public string Address { get; set; }
		
		//stuff for communication
		public BluetoothAddress BluetoothAddress { get; set; }
        public BluetoothClient BluetoothClient { get; set; }
        public StreamReader StreamReader { get; set; }
        public StreamWriter StreamWriter { get; set; }

        public BluetoothDevice(BluetoothCommunicationProvider communicationProvider) : base(communicationProvider)
        {

        }

        //parse the bluetooth address
        public override void Init()
		{
			// Parsed before base.Init so the address object is set once base initialization runs.
			BluetoothAddress = BluetoothAddress.Parse(Address);
			base.Init();
		}
	}
}
