/*
 * Holds the server's configuration (port, Winamp executable path, protocol and last playlist file)
 * and stores it as settings.xml in the application directory through XmlSerializer. Load and Save
 * follow the same pattern as PlaylistCollection's: failures are logged, Load then returns null and
 * Save returns false.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using VelroVel.WRC.Lib;
using VelroVel.WRC.Lib.Winamp;

namespace VelroVel.WRC.WRCServer.Data
{
	[XmlRoot("settings")]
	public class Settings
	{
		private const string SettingsFile = "settings.xml";

		/// <summary>
		/// The port is kept as a string, so no numeric check happens here.
		/// </summary>
		private string _port;
		private string _winampFullName;
		private ProtocolType _protocol;
        private string _lastPlaylistFile;

		/// <summary>
		/// XmlSerializer runs this constructor before reading, so any element missing from the file
		/// keeps its value from here, for example port "9876".
		/// </summary>
		public Settings() 
		{
			_winampFullName = Winamp.DefaultExecutableFullName;
            _lastPlaylistFile = "";
			_protocol = ProtocolType.Internet;
			_port = "9876";
		}

		/// <summary>
		/// Builds a new instance on each read. The assignments repeat the constructor's values, so
		/// the result matches new Settings().
		/// </summary>
		public static Settings Defaults
		{
			get 
			{
				Settings s = new Settings();
				s._protocol = ProtocolType.Internet;
				s._winampFullName = Winamp.DefaultExecutableFullName;
                s._lastPlaylistFile = "";
				return s;
			}
		}

		[XmlElement("winampFullName")]
		public string WinampFullName
		{
			get {	return _winampFullName;	 }
			set {	_winampFullName = value; }
		}

		[XmlElement("port")]
		public string Port
		{
			get {	return _port;	}
			set {	_port = value;	}
		}

		[XmlElement("protocol")]
		public ProtocolType Protocol
		{
			get {	return _protocol;	}
			set	{	_protocol = value;	}
		}

        [XmlElement("lastPlaylistFile")]
        public string LastPlaylistFile
        {
            get { return _lastPlaylistFile; }
            set { _lastPlaylistFile = value; }
        }

		public bool Save()
		{
			StreamWriter sw = null;

			try
			{				
				sw = File.CreateText(Path.Combine(Utils.AppDirectory, SettingsFile));

				XmlSerializer ser = new XmlSerializer(this.GetType());
				ser.Serialize(sw, this);
				sw.Flush();
			}
			catch(Exception e)
			{
				Log.WriteLine(e);
				return false;
			}
			finally
			{
				if (sw != null)
					sw.Close();
			}

			return true;
		}

		public static Settings Load()
		{
			StreamReader sr = null;

			try
			{
				sr = File.OpenText(Path.Combine(Utils.AppDirectory, SettingsFile));

				XmlSerializer ser = new XmlSerializer(typeof (Settings));
				return (Settings) ser.Deserialize(sr);
			}
			catch(Exception e)
			{
				Log.WriteLine(e);
				return null;
			}
			finally
			{
				if (sr != null)
					sr.Close();
			}
		}
	}
}
