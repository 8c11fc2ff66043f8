using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VelroVel.WRC.Lib
{
	/// <summary>
	/// Helpers shared by the data classes and the forms.
	/// </summary>
	public class Utils
	{
		private Utils() { }

		/// <summary>
		/// The folder of WRC.exe, where settings.xml and playlists.xml live.
		/// </summary>
		public static string AppDirectory
		{
			get { return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath); }
		}

		/// <summary>
		/// Shows the string resource named key in an error box.
		/// </summary>
		public static void ErrorMessage(string key)
		{
			MessageBox.Show(MainResources.Strings[key], "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
