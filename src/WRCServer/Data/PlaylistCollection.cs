/*
 * Keeps an ordered list of named playlist files plus a Changed flag, and reads and writes both as
 * playlists.xml in the application directory through XmlSerializer. Serialization goes through the
 * Items array property, whose setter replaces the internal list. The indexer, Add, Delete and
 * Clear edit the list directly, and none of them touch Changed.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

using VelroVel.WRC.Lib;

namespace VelroVel.WRC.WRCServer.Data
{
	[XmlRoot("playlists")]
	public class PlaylistCollection
	{
		private const string PlaylistsFile = "playlists.xml";

		private ArrayList _items;
		private bool _changed;

		public PlaylistCollection()
		{
			_changed = false;
			_items = new ArrayList();
		}

		public PlaylistCollectionEntry this[int index]
		{
			get { return (PlaylistCollectionEntry) _items[index]; }

			// Assigning at or past Count is silently ignored rather than growing the list; reading
			// such an index throws.
			set 
			{
				if (index < _items.Count) 
					_items[index] = value; 
			}
		}

		[XmlElement("changed")]
		public bool Changed
		{
			get	{	return _changed;	}
			set	{	_changed = value;	}
		}

		public int Count
		{
			get { return _items.Count; }
		}

		[XmlElement("item")]
		public PlaylistCollectionEntry[] Items
		{
			get
			{
				// Returns a new array, so replacing a slot in it leaves the collection alone,
				// though the entry objects themselves are shared.
				PlaylistCollectionEntry[] ret = new PlaylistCollectionEntry[_items.Count];
				_items.CopyTo(ret);
				return ret;
			}

			set
			{
				// A null array leaves the current items as they are instead of clearing them.
				if (value == null)
					return;

				_items.Clear();

				foreach (PlaylistCollectionEntry pce in value)
					_items.Add(pce);
			}
		}

		public int Add (string name, string file)
		{
			return _items.Add(new PlaylistCollectionEntry(name, file));
		}

		public void Delete(int index)
		{
			_items.RemoveAt(index);
		}

		public void Clear()
		{
			_items.Clear();
		}
		
		/// <summary>
		/// Any failure, including a missing file, is logged and gives null, so callers must handle
		/// a null result.
		/// </summary>
		public static PlaylistCollection Load()
		{
			StreamReader sr = null;

			try
			{
				sr = File.OpenText(Path.Combine(Utils.AppDirectory, PlaylistsFile));

				XmlSerializer ser = new XmlSerializer(typeof (PlaylistCollection));
				return (PlaylistCollection)ser.Deserialize(sr);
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

		/// <summary>
		/// Overwrites the file on each call and returns false after logging any failure. The
		/// finally block closes the writer in both cases.
		/// </summary>
		public bool Save()
		{
			StreamWriter sw = null;

			try
			{				
				sw = File.CreateText(Path.Combine(Utils.AppDirectory, PlaylistsFile));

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
	}
}
