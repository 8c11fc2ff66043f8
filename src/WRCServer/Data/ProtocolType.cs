namespace VelroVel.WRC.WRCServer.Data
{
	/// <summary>
	/// Which server the program starts.
	/// </summary>
	public enum ProtocolType
	{
		Internet,
		Bluetooth
	}
}
