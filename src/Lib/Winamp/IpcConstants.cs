namespace VelroVel.WRC.Lib.Winamp
{
	/// <summary>
	/// IPC ids that Winamp takes as lParam of a WM_USER message.
	/// </summary>
	public class IpcConstants
	{
		private IpcConstants() { }

		public const int IPC_ISPLAYING = 104;
		public const int IPC_GETOUTPUTTIME = 105;
		public const int IPC_JUMPTOTIME = 106;
		public const int IPC_SETPLAYLISTPOS = 121;
		public const int IPC_SETVOLUME = 122;
		public const int IPC_SETPANNING = 123;
		public const int IPC_GETLISTPOS = 125;
		public const int IPC_GET_INFO = 126;
		public const int IPC_GET_SHUFFLE = 250;
		public const int IPC_GET_REPEAT = 251;
		public const int IPC_SET_SHUFFLE = 252;
		public const int IPC_SET_REPEAT = 253;
	}
}
