//Example: classic|ble search, or classic|ble ADDRESS TEXT...
using System;
using System.Linq;
using System.Threading;
using MelmeNia.BluetoothWindows;
using MelmeNia.RunningModel;

// Fewer than two arguments, or a mode other than classic or ble, prints the usage and exits with
// code 2; for example, "ble" alone or "usb search" ends here.
if (args.Length < 2 || (args[0] != "classic" && args[0] != "ble"))
{
	Console.Error.WriteLine("usage: classic|ble search | classic|ble ADDRESS TEXT...");
	return 2;
}
if (args[0] == "classic")
{
	var provider = new BluetoothCommunicationProvider();
	// The generic base type declares no Dispose, so each branch passes its concrete provider's
	// Dispose as a delegate, and the device factory builds the device type that matches that
	// provider.
	return Run(provider, provider.Dispose, () => new BluetoothDevice(provider) { Address = args[1] }, d => d.Address);
}
else
{
	var provider = new BluetoothLECommunicationProvider();
	return Run(provider, provider.Dispose, () => new BluetoothLEDevice(provider) { Address = args[1] }, d => d.Address);
}

int Run<T>(TextCommunicationProvider<T> provider, Action dispose, Func<T> newDevice, Func<T, string> address) where T : GenericDevice
{
	try
	{
		//print the address of each robot that answers
		if (args[1] == "search")
		{
			foreach (var found in provider.SearchDevices())
				Console.WriteLine(address(found));
			return 0;
		}
		//connect, send each text, print what comes back for a few seconds
		provider.Received += (text, device) => Console.WriteLine(address(device) + ": " + text.TrimEnd('\n'));
		// Init registers the device with the provider given to its constructor.
		var device = newDevice();
		device.Init();
		foreach (var text in args.Skip(2))
			provider.Send(text, device);
		// Answers arrive through the Received event, so the program waits three seconds before the
		// finally block disposes the provider.
		Thread.Sleep(3000);
		return 0;
	}
	catch (FormatException e)
	{
		Console.Error.WriteLine(e.Message);
		return 1;
	}
	finally
	{
		dispose();
	}
}
