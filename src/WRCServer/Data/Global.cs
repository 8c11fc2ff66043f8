/*
 * Keeps the application's Settings in one static property, null until something assigns it.
 */
using VelroVel.WRC.Lib;

namespace VelroVel.WRC.WRCServer.Data
{
	public class Global
	{
		// Private stuff
		private static Settings _settings = null;
		
		private Global() { }

		public static Settings Settings
		{
			get { return _settings;	}

			set { _settings = value; }
		}
	}
}
