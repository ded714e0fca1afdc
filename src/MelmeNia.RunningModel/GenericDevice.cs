namespace MelmeNia.RunningModel
{
	public class GenericDevice
	{
		private readonly ICommunicationProvider communicationProvider;

		public GenericDevice(ICommunicationProvider communicationProvider)
		{
			this.communicationProvider = communicationProvider;
		}

		//hand the device to its provider, which connects it
		public virtual void Init()
		{
			// Goes through the interface cast, which throws if the provider's device type differs.
			communicationProvider.RegisterDevice(this);
		}
	}
}
