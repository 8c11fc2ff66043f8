using System;

namespace VelroVel.WRC.WRCServer.Communication
{
	/// <summary>
	/// Answers a command that a client sent.
	/// </summary>
	public delegate Command CommandReceivedEventHandler(Command cmd);

	/// <summary>
	/// Switches to the saved playlist at index; true when it was done.
	/// </summary>
	public delegate bool ChangePlaylistEventHandler(int index);

	/// <summary>
	/// Events that each server raises from its own thread.
	/// </summary>
	public interface IServerEvents
	{
		event EventHandler ServerStopped;
		event EventHandler ClientConnected;
		event EventHandler ClientDisconnected;
		event CommandReceivedEventHandler CommandReceived;
	}
}
