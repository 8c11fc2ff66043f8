/*
 * Tests the data side without a network: the log entry, settings and playlists saved beside the
 * assembly, and the answers Manager builds from a playlist file or the saved collection. These
 * tests delete and rewrite settings.xml and playlists.xml in the assembly folder, the same files
 * FormTests uses.
 */
using System;
using System.IO;
using VelroVel.WRC.Lib;
using VelroVel.WRC.Lib.Winamp;
using VelroVel.WRC.WRCServer.Communication;
using VelroVel.WRC.WRCServer.Data;
using Xunit;

namespace VelroVel.WRC.Tests
{
	public class DataTests
	{
		[Fact]
		public void LogWritesEntryBesideAssembly()
		{
			// The log entry goes to WRC.txt in the application folder; deleting that file first
			// means the checks see only this entry.
			string file = Path.Combine(Utils.AppDirectory, "WRC.txt");
			File.Delete(file);
			// Throwing and catching gives the exception a stack trace, and the entry must name the
			// throwing method in angle brackets.
			try { throw new InvalidOperationException("log me"); }
			catch (Exception e) { Log.WriteLine(e); }

			string text = File.ReadAllText(file);
			Assert.Contains("log me", text);
			Assert.Contains("<VelroVel.WRC.Tests.DataTests.LogWritesEntryBesideAssembly()>", text);
		}

		[Fact]
		public void SettingsAndPlaylistsSaveLoadAndMissing()
		{
			File.Delete(Path.Combine(Utils.AppDirectory, "settings.xml"));
			File.Delete(Path.Combine(Utils.AppDirectory, "playlists.xml"));
			// With both files gone, each Load returns null rather than defaults.
			Assert.Null(Settings.Load());
			Assert.Null(PlaylistCollection.Load());

			Settings settings = Settings.Defaults;
			settings.Protocol = ProtocolType.Bluetooth;
			settings.Port = "1234";
			settings.LastPlaylistFile = "/music/a.m3u";
			Assert.True(settings.Save());
			Settings loaded = Settings.Load();
			Assert.Equal(ProtocolType.Bluetooth, loaded.Protocol);
			Assert.Equal("1234", loaded.Port);
			Assert.Equal("/music/a.m3u", loaded.LastPlaylistFile);
			// WinampFullName was never set, so it must come back as the default install path from
			// Defaults.
			Assert.Equal(Winamp.DefaultExecutableFullName, loaded.WinampFullName);

			PlaylistCollection playlists = new PlaylistCollection();
			playlists.Add("Rock", "/music/rock.m3u");
			playlists.Add("Jazz", "/music/jazz.m3u");
			Assert.True(playlists.Save());
			PlaylistCollection again = PlaylistCollection.Load();
			Assert.Equal(2, again.Count);
			// Index 1 holds the second playlist added, so a load keeps the order of adding.
			Assert.Equal("Jazz", again[1].name);
			Assert.Equal("/music/jazz.m3u", again[1].file);
		}

		[Fact]
		public void CurrentPlaylistTitlesAndInfo()
		{
			string file = Path.Combine(Path.GetTempPath(), "wrc-test.m3u");
			// Two entries: the first is titled by its #EXTINF line, the second by its Windows
			// path, where splitting at the last backslash and dropping ".mp3" gives "Other Tune".
			File.WriteAllText(file, "#EXTM3U\n#EXTINF:200,Artist - Song\n/music/song.mp3\n\nC:\\Music\\Other Tune.mp3\n");
			WinampPlaylist playlist = new WinampPlaylist(file);

			Command resp = Manager.Execute(new Command(Command.CommandGetCurrentPlaylist, Command.EmptyData), playlist, null, null);
			Assert.True(resp.IsOk());
			// The answer's data is the entry count, 2, and each title follows as a nested command.
			Assert.Equal(2, BitConverter.ToInt32(resp.Data, 0));
			// Nested data is a 4-byte length and then the title in ASCII: 13 is the length of
			// "Artist - Song", and 10 that of "Other Tune".
			Assert.Equal("\u000d\0\0\0Artist - Song", new Command("", resp.NestedCommands[0].Data).GetStringData());
			Assert.Equal("\u000a\0\0\0Other Tune", new Command("", resp.NestedCommands[1].Data).GetStringData());

			resp = Manager.Execute(new Command(Command.CommandGetCurrentPlaylistInfo, Command.EmptyData), playlist, null, null);
			// Info data is a 4-byte path length, the path in ASCII, then the file size as an
			// 8-byte integer at offset 4 + path length.
			Assert.Equal(file.Length, BitConverter.ToInt32(resp.Data, 0));
			Assert.Equal(file, System.Text.Encoding.ASCII.GetString(resp.Data, 4, file.Length));
			Assert.Equal(new FileInfo(file).Length, BitConverter.ToInt64(resp.Data, 4 + file.Length));

			// A missing file gives an empty playlist, which is refused.
			resp = Manager.Execute(new Command(Command.CommandGetCurrentPlaylist, Command.EmptyData), new WinampPlaylist(file + ".missing"), null, null);
			Assert.Equal("Empty playlist", resp.GetStringData());
		}

		[Fact]
		public void PlaylistsSentOnceThenNotChanged()
		{
			PlaylistCollection playlists = new PlaylistCollection();
			playlists.Add("Rock", "/music/rock.m3u");
			// Set by hand here, as the main window does when a client connects.
			playlists.Changed = true;
			Command get = new Command(Command.CommandGetPlaylists, Command.EmptyData);

			Command resp = Manager.Execute(get, null, playlists, null);
			Assert.True(resp.IsOk());
			Assert.Equal(1, BitConverter.ToInt32(resp.Data, 0));
			Assert.Equal("Rock", resp.NestedCommands[0].GetStringData());

			// After one successful send, the same request is refused until the list changes again.
			resp = Manager.Execute(get, null, playlists, null);
			Assert.True(resp.IsError());
			Assert.Equal("Playlists not changed", resp.GetStringData());
		}

		[Fact]
		public void ManagerAnswersBadCommandsWithErrors()
		{
			Assert.Equal("Unknown command", Manager.Execute(new Command("NO_SUCH", Command.EmptyData), null, null, null).GetStringData());
			// SET_VOLUME with empty data fails the length check.
			Assert.Equal("Wrong paramter length", Manager.Execute(new Command(Command.CommandSetVolume, Command.EmptyData), null, null, null).GetStringData());
		}
	}
}
