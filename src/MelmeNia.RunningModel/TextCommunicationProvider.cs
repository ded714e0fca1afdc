using System;
using System.Collections.Generic;
using System.Threading;

namespace MelmeNia.RunningModel
{
	public abstract class TextCommunicationProvider<T> : ICommunicationProvider where T : GenericDevice
	{
		//line sent to every device in range by a search
		protected const string SearchQuery = "?";

		//registered devices
		protected List<T> devices = new List<T>();

		//received text, for the caller
		public event Action<string, T> Received;

		protected abstract event Action<string, T> TextReceived;

		protected TextCommunicationProvider()
		{
			// Wired in the constructor, so every text from the subclass reaches Received, search
			// answers included.
			TextReceived += (text, device) => Received?.Invoke(text, device);
		}

		//send raw text (target null: every device in range)
		protected abstract void SendText(string text, T target);

		public void Send(string text, T target)
		{
			SendText(text, target);
		}

		public virtual void RegisterDevice(T device)
		{
			devices.Add(device);
		}

		void ICommunicationProvider.RegisterDevice(GenericDevice device)
		{
			// Throws InvalidCastException if the device is not a T.
			RegisterDevice((T)device);
		}

		public abstract List<T> SearchDevices();

		//ask every device in range, return each that answers within timeout ms
		protected List<T> SearchDevices(int timeout)
		{
			var found = new List<T>();
			Action<string, T> onText = (text, device) =>
			{
				// Locked because answers come from receiving-loop threads. A device counts once
				// however often it answers.
				lock (found)
					if (!found.Contains(device))
						found.Add(device);
			};
			TextReceived += onText;
			SendText(SearchQuery, null);
			// Blocks the calling thread for the whole timeout, even when every device has already
			// answered.
			Thread.Sleep(timeout);
			TextReceived -= onText;
			lock (found)
				return new List<T>(found);
		}
	}
}
