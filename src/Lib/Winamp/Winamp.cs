using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VelroVel.WRC.Lib.Winamp
{
	/// <summary>
	/// Drives a running Winamp through window messages sent to its main window.
	/// </summary>
	public class Winamp
	{
		private Winamp() { }

		#region Constants

		/// <summary>
		/// Where Winamp is usually installed.
		/// </summary>
		public const string DefaultExecutableFullName = @"C:\Program Files\Winamp\winamp.exe";

		private const string WindowClass = "Winamp v1.x";
		private const string WindowTitleEnd = " - Winamp";
		private const int WM_COMMAND = 0x111;
		private const int WM_USER = 0x400;

		public const int WINAMP_QUIT = 40001;
		public const int WINAMP_EQ_SHOW = 40036;
		public const int WINAMP_PLAYLIST_SHOW = 40040;
		public const int WINAMP_PREVIOUS_TRACK = 40044;
		public const int WINAMP_PLAY = 40045;
		public const int WINAMP_PAUSE = 40046;
		public const int WINAMP_STOP = 40047;
		public const int WINAMP_NEXT_TRACK = 40048;
		public const int WINAMP_VOLUMEUP = 40058;
		public const int WINAMP_VOLUMEDOWN = 40059;

		#endregion Constants

		#region user32

		[DllImport("user32.dll")]
		private static extern IntPtr FindWindow(string className, string windowName);

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

		#endregion user32

		#region Methods

		/// <summary>
		/// Sends the IPC message ipc with data; false when Winamp is not running.
		/// </summary>
		public static bool SendIpc(int ipc, int data)
		{
			int result = 0;
			return SendIpc(ipc, data, ref result);
		}

		/// <summary>
		/// Sends the IPC message ipc with data and hands back Winamp's answer in result; false when
		/// Winamp is not running.
		/// </summary>
		public static bool SendIpc(int ipc, int data, ref int result)
		{
			IntPtr hWnd = FindWindow(WindowClass, null);
			if (hWnd == IntPtr.Zero)
				return false;

			result = SendMessage(hWnd, WM_USER, new IntPtr(data), new IntPtr(ipc)).ToInt32();
			return true;
		}

		/// <summary>
		/// Sends the menu command id, as a button or menu of Winamp's would; false when Winamp is
		/// not running.
		/// </summary>
		public static bool SendCommand(int id)
		{
			IntPtr hWnd = FindWindow(WindowClass, null);
			if (hWnd == IntPtr.Zero)
				return false;

			SendMessage(hWnd, WM_COMMAND, new IntPtr(id), IntPtr.Zero);
			return true;
		}

		/// <summary>
		/// The song part of Winamp's window text ("12. Artist - Song - Winamp" gives
		/// "Artist - Song"), or an empty string when Winamp is not running.
		/// </summary>
		public static string GetCurrentTrackTitle()
		{
			IntPtr hWnd = FindWindow(WindowClass, null);
			if (hWnd == IntPtr.Zero)
				return string.Empty;

			StringBuilder text = new StringBuilder(512);
			GetWindowText(hWnd, text, text.Capacity);
			string title = text.ToString();

			int number = title.IndexOf(". ");
			if (number > 0 && int.TryParse(title.Substring(0, number), out int unused))
				title = title.Substring(number + 2);
			if (title.EndsWith(WindowTitleEnd))
				title = title.Substring(0, title.Length - WindowTitleEnd.Length);

			return title;
		}

		#endregion Methods
	}
}
