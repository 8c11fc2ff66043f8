/*
 * Entry point that runs the main window on a single-threaded apartment thread until it closes.
 */
using System;
using System.Windows.Forms;

using VelroVel.WRC.WRCServer.Forms;

namespace VelroVel.WRC.WRCServer
{
	/// <summary>
	/// The program's start.
	/// </summary>
	public class Program
	{
		private Program() { }

		[STAThread]
		static void Main()
		{
			Application.Run(new FormMain());
		}
	}
}
