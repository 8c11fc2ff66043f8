namespace VelroVel.WRC.Lib.Winamp
{
	/// <summary>
	/// One entry of a playlist file.
	/// </summary>
	public class WinampPlaylistEntry
	{
		private string _title;

		public WinampPlaylistEntry(string title)
		{
			_title = title;
		}

		public string Title
		{
			get { return _title; }
		}
	}
}
