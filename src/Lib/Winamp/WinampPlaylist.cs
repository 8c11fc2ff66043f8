using System.Collections.Generic;
using System.IO;

namespace VelroVel.WRC.Lib.Winamp
{
	/// <summary>
	/// The entries of an .m3u playlist file, read when it is created.
	/// </summary>
	public class WinampPlaylist
	{
		private const string ExtInf = "#EXTINF:";

		private string _name;
		private List<WinampPlaylistEntry> _playlist = new List<WinampPlaylistEntry>();

		/// <summary>
		/// Reads the file at name. Each entry's title is the one its #EXTINF: line gives, else its
		/// file name without extension. A missing file gives an empty playlist.
		/// </summary>
		public WinampPlaylist(string name)
		{
			_name = name;

			if (!File.Exists(name))
				return;

			string title = null;
			foreach (string raw in File.ReadAllLines(name))
			{
				string line = raw.Trim();

				if (line.StartsWith(ExtInf))
				{
					// "#EXTINF:seconds,title"
					int comma = line.IndexOf(',');
					title = line.Substring(comma >= 0 ? comma + 1 : ExtInf.Length);
				}
				else if (line.Length > 0 && !line.StartsWith("#"))
				{
					// The file may come from Windows, so both separators end a folder.
					if (title == null)
						title = Path.GetFileNameWithoutExtension(line.Substring(line.LastIndexOfAny(new char[] { '\\', '/' }) + 1));

					_playlist.Add(new WinampPlaylistEntry(title));
					title = null;
				}
			}
		}

		/// <summary>
		/// The playlist file's path.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		public List<WinampPlaylistEntry> Playlist
		{
			get { return _playlist; }
		}
	}
}
