namespace MelmeNia.RunningModel
{
	//what a device registers itself with
	public interface ICommunicationProvider
	{
		/// <summary>
		/// Takes the base device type; each implementation casts to its own.
		/// </summary>
		void RegisterDevice(GenericDevice device);
	}
}
