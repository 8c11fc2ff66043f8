/*
 * Playlist entry with public name and file fields, serialized as name and file elements;
 * XmlSerializer needs the empty constructor.
 */
using System.Xml.Serialization;

namespace VelroVel.WRC.WRCServer.Data
{
	public class PlaylistCollectionEntry
	{
		[XmlElement("name")]
		public string name;

		[XmlElement("file")]
		public string file;

		public PlaylistCollectionEntry() { }

		public PlaylistCollectionEntry(string name, string file)
		{
			this.name = name;
			this.file = file;
		}
	}
}
