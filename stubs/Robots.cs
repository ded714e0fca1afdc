//Stand-in for the robots in range of the radio, which this machine lacks:
//BLUETOOTH_DEVICES holds "ADDRESS=KIND ...", KIND spp (classic serial port),
//ble (LE serial module, service FFE0) or none (offers neither).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net;

namespace Stubs
{
	internal static class Robots
	{
		//read when the radio is asked, so it can change while running
		public static Dictionary<ulong, string> InRange()
		{
			return (Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") ?? "")
				.Split(' ', StringSplitOptions.RemoveEmptyEntries)
				.Select(r => r.Split('='))
				.ToDictionary(r => BluetoothAddress.Parse(r[0]).ToUInt64(), r => r[1]);
		}

		public static bool Has(ulong address, string kind)
		{
			return InRange().TryGetValue(address, out var found) && found == kind;
		}

		//a classic robot answers each line on its stream with the same line
		public static async Task Answer(Stream stream)
		{
			using var reader = new StreamReader(stream);
			using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
			string line;
			while ((line = await reader.ReadLineAsync()) != null)
				await writer.WriteLineAsync(line);
		}
	}
}
