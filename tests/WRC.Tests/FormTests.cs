/*
 * Drives the real windows in-process: the main window starts a server, a socket client lists and
 * switches playlists, and the edit dialog renames an entry. The main-window test prepares a
 * playlist file, a saved collection and no settings file, sets the Winamp path to "winamp" in the
 * assembly folder, and waits for the file named by WINAMP_STUB_STATE to appear after a playlist
 * change. It ends by reading back what the form saved.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VelroVel.WRC.Lib;
using VelroVel.WRC.WRCServer.Communication;
using VelroVel.WRC.WRCServer.Data;
using VelroVel.WRC.WRCServer.Forms;
using Xunit;

namespace VelroVel.WRC.Tests
{
	public class FormTests
	{
		/// <summary>
		/// Looks up a button by control name and clicks it, which runs its Click handler on the
		/// test thread.
		/// </summary>
		static void Click(Form form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		[Fact]
		public void MainWindowServesPlaylistsAndChangesPlaylist()
		{
			string m3u = Path.Combine(Path.GetTempPath(), "wrc-form-test.m3u");
			File.WriteAllText(m3u, "#EXTINF:10,First\na.mp3\n#EXTINF:20,Second\nb.mp3\n");
			File.Delete(Path.Combine(Utils.AppDirectory, "settings.xml"));
			PlaylistCollection saved = new PlaylistCollection();
			saved.Add("Mix", m3u);
			saved.Save();
			Environment.SetEnvironmentVariable("WINAMP_STUB_STATE", WinampTests.StateFile);
			File.Delete(WinampTests.StateFile);
			int port = ServerTests.FreePort();

			using (FormMain form = new FormMain())
			{
				form.Show();
				Assert.Equal("Mix", ((ListBox)form.Controls["listBoxPlaylists"]).Items[0]);
				// Shows 9876 because settings.xml was deleted, so the form loaded the default
				// settings.
				Assert.Equal("9876", form.Controls["textBoxPort"].Text);
				form.Controls["textBoxPort"].Text = port.ToString();
				form.Controls["textBoxWinamp"].Text = Path.Combine(Utils.AppDirectory, "winamp");
				Click(form, "buttonStart");
				try
				{
					using (ServerTests.Client client = new ServerTests.Client(port))
					{
						client.Send(new Command(Command.CommandGetPlaylists, Command.EmptyData));
						// GET_PLAYLISTS answers with the count and then one message per name; the
						// connect event marked the list changed, so it is sent.
						Assert.Equal(1, BitConverter.ToInt32(client.Receive().Data, 0));
						Assert.Equal("Mix", client.Receive().GetStringData());

						client.Send(new Command(Command.CommandChangePlaylist, BitConverter.GetBytes(0)));
						Assert.True(client.Receive().IsOk());
						// Winamp is started without waiting for it, so the state file is polled
						// for up to about five seconds (50 × 100 ms).
						for (int i = 0; i < 50 && !File.Exists(WinampTests.StateFile); i++)
							Thread.Sleep(100);
						Assert.True(File.Exists(WinampTests.StateFile));

						client.Send(new Command(Command.CommandGetCurrentPlaylist, Command.EmptyData));
						Assert.Equal(2, BitConverter.ToInt32(client.Receive().Data, 0));
						// Titles come from the #EXTINF lines of the new current playlist; EndsWith
						// allows for the length prefix in the data.
						Assert.EndsWith("First", client.Receive().GetStringData());
						Assert.EndsWith("Second", client.Receive().GetStringData());
						client.Send(new Command("DISCONNECT", Command.EmptyData));
					}
				}
				finally
				{
					// A second click stops the server even when an assertion above failed.
					Click(form, "buttonStart");
				}
				// ChangePlaylist saved the playlist file, and Start saved the port.
				Assert.Equal(m3u, Settings.Load().LastPlaylistFile);
				Assert.Equal(port.ToString(), Settings.Load().Port);
			}
		}

		[Fact]
		public void EditPlaylistRenamesOnOk()
		{
			PlaylistCollectionEntry entry = new PlaylistCollectionEntry("Old", "/music/old.m3u");
			using (FormEditPlaylist form = new FormEditPlaylist(entry))
			{
				form.Show();
				form.Controls["textBoxName"].Text = "New";
				Click(form, "buttonOk");
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}
			// OK wrote the new name into the entry the dialog was given.
			Assert.Equal("New", entry.name);
		}
	}
}
