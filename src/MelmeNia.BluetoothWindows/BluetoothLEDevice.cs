/*
 * Represents a Windows Bluetooth LE device as a generic device: its configured address string
 * becomes a 64-bit number at initialization, and it holds slots for the platform device, a GATT
 * characteristic and a fixed receive buffer.
 */
using MelmeNia.RunningModel.Attributes;
using System;
using System.ComponentModel;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using InTheHand.Net;

namespace MelmeNia.BluetoothWindows
{
    public class BluetoothLEDevice : MelmeNia.RunningModel.GenericDevice
    {
        [Parameter(true)]
        [Description("Bluetooth address")]
        public string Address { get; set; }

        public UInt64 BluetoothAddress { get; set; }
        public Windows.Devices.Bluetooth.BluetoothLEDevice BluetoothDevice { get; set; }
        public GattCharacteristic Characteristics { get; set; }
        /// <summary>
        /// Fixed at 1000 bytes and never reallocated.
        /// </summary>
        public Byte[] InBuffer { get; } = new Byte[1000];
        public int InCount { get; set; } = 0;

        public BluetoothLEDevice(BluetoothLECommunicationProvider communicationProvider) : base(communicationProvider)
        {
        }


        public override void Init()
        {
            // Address must hold a parseable Bluetooth address before Init runs; the numeric form
            // is set before the base initialization.
            BluetoothAddress = InTheHand.Net.BluetoothAddress.Parse(Address).ToUInt64();

            base.Init();
        }
    }
}
