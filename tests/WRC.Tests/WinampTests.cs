/*
 * Drives player commands through Manager.Execute against the winamp executable in the app
 * directory and checks each reply's status or payload. Before every test, the constructor points
 * that process at a temp state file and deletes the file, so one test's settings don't carry into
 * the next. Int and BitConverter.ToInt32 use the same byte order, so integers sent and read back
 * match.
 */
using System;
using System.Diagnostics;
using System.IO;
using VelroVel.WRC.Lib;
using VelroVel.WRC.WRCServer.Communication;
using Xunit;

namespace VelroVel.WRC.Tests
{
	/// <summary>
	/// Player commands through Manager, with the stand-in Winamp started first, as a user starts
	/// Winamp, on the tests' own state file.
	/// </summary>
	public class WinampTests
	{
		public static readonly string StateFile = Path.Combine(Path.GetTempPath(), "wrc-tests-winamp.state");

		public WinampTests()
		{
			// The variable is set in this process before Process.Start, and with UseShellExecute
			// false the child inherits it.
			Environment.SetEnvironmentVariable("WINAMP_STUB_STATE", StateFile);
			File.Delete(StateFile);
			// The constructor blocks until the launch exits, so commands only run once startup has
			// finished.
			using (Process winamp = Process.Start(new ProcessStartInfo(Path.Combine(Utils.AppDirectory, "winamp")) { UseShellExecute = false }))
				winamp.WaitForExit();
		}

		static Command Run(Command command)
		{
			// Every call passes null for the remaining three arguments, so replies come only from
			// the returned Command.
			return Manager.Execute(command, null, null, null);
		}

		static Command Run(string name, params byte[] data)
		{
			return Run(new Command(name, data));
		}

		/// <summary>
		/// Encodes an int in the machine's byte order as the payload of raw commands that take a
		/// position.
		/// </summary>
		static byte[] Int(int value)
		{
			return BitConverter.GetBytes(value);
		}

		[Fact]
		public void SettingsReadBack()
		{
			Assert.True(Run(Command.Ping()).IsOk());
			Assert.True(Run(Command.SetVolume(100)).IsOk());
			Assert.Equal(100, Run(Command.GetVolume()).GetByteData());
			// Volume steps by 10: 100 up gives 110, then down gives 100 again.
			Assert.Equal(110, Run(Command.VolumeUp()).GetByteData());
			Assert.Equal(100, Run(Command.CommandVolumeDown).GetByteData());

			Assert.True(Run(Command.SetPanning(200)).IsOk());
			Assert.Equal(200, Run(Command.GetPanning()).GetByteData());
			Assert.True(Run(Command.SetPanning(100)).IsOk());
			Assert.Equal(100, Run(Command.GetPanning()).GetByteData());

			Assert.True(Run(Command.SetRepeat(true)).IsOk());
			Assert.True(Run(Command.GetRepeat()).GetBoolData());
			Assert.True(Run(Command.SetShuffle(true)).IsOk());
			Assert.True(Run(Command.GetShuffle()).GetBoolData());

			Assert.True(Run(Command.CommandSetPlaylistPos, Int(4)).IsOk());
			Assert.Equal(4, BitConverter.ToInt32(Run(Command.CommandGetPlaylistPos).Data, 0));
			Assert.True(Run(Command.NextTrack()).IsOk());
			Assert.True(Run(Command.NextTrack()).IsOk());
			Assert.True(Run(Command.PreviousTrack()).IsOk());
			// Position 4, two nexts and one previous gives 5, and the title read next is "Track
			// 6".
			Assert.Equal(5, BitConverter.ToInt32(Run(Command.CommandGetPlaylistPos).Data, 0));
			Assert.Equal("Track 6", Run(Command.CommandGetCurrentTrackTitle).GetStringData());
		}

		[Fact]
		public void EqualizerOneBandAndAll()
		{
			Assert.True(Run(Command.SetEqData(3, 50)).IsOk());
			Assert.True(Run(Command.SetEqData(11, 1)).IsOk());
			Assert.Equal(50, Run(Command.GetEqData(3)).GetByteData());

			// Band 255 returns every value at once. Indexes 3 and 11 hold the values set above,
			// and 13 is the first index rejected.
			byte[] all = Run(Command.GetEqData(255)).Data;
			Assert.Equal(13, all.Length);
			Assert.Equal(new byte[] { 31, 31, 31, 50, 31, 31, 31, 31, 31, 31, 31, 1, 0 }, all);

			Assert.Equal("Invalid parameter", Run(Command.GetEqData(13)).GetStringData());
			Assert.True(Run(Command.ToggleEq(true)).IsOk());
			Assert.True(Run(Command.TogglePlaylist(true)).IsOk());
		}

		[Fact]
		public void PlaybackAndTrackInfo()
		{
			Assert.Equal(0, Run(Command.CommandGetPlaying).GetByteData());
			// Stopped, the seek answers -1, which does not fit the one-byte reply.
			Assert.Equal("Command manager failed", Run(Command.CommandGetSetPosition, Int(1000)).GetStringData());
			Assert.True(Run(Command.Play()).IsOk());
			Assert.Equal(1, Run(Command.CommandGetPlaying).GetByteData());
			Assert.True(Run(Command.Pause()).IsOk());
			// The state reads 0 when stopped, 1 when playing and 3 after one Pause.
			Assert.Equal(3, Run(Command.CommandGetPlaying).GetByteData());
			Assert.True(Run(Command.Pause()).IsOk());

			// A seek to 30000 answers 0 and one to 999999 answers 1, yet the position reported
			// next is still 30000.
			Assert.Equal(0, Run(Command.CommandGetSetPosition, Int(30000)).GetByteData());
			Assert.Equal(1, Run(Command.CommandGetSetPosition, Int(999999)).GetByteData());
			byte[] info = Run(Command.CommandGetCurrentTrackInfo).Data;
			Assert.Equal(30000, BitConverter.ToInt32(info, 0));
			Assert.Equal(240, BitConverter.ToInt32(info, 4));

			byte[] details = Run(Command.CommandGetCurrentTrackDetails).Data;
			Assert.Equal(new int[] { 44100, 128, 2 }, new int[] { BitConverter.ToInt32(details, 0), BitConverter.ToInt32(details, 4), BitConverter.ToInt32(details, 8) });
			Assert.Equal("Track 1", Run(Command.CommandGetCurrentTrackTitle).GetStringData());

			Assert.True(Run(Command.Stop()).IsOk());
			Assert.Equal(0, Run(Command.CommandGetPlaying).GetByteData());
		}

		[Fact]
		public void ClosedWinampFailsCommands()
		{
			Assert.True(Run(Command.CloseWinamp()).IsOk());
			// Closing removes the state file, and every later command then fails with the same
			// message.
			Assert.False(File.Exists(StateFile));
			Assert.Equal("Failed executing command", Run(Command.GetVolume()).GetStringData());
			Assert.Equal("Failed executing command", Run(Command.Play()).GetStringData());
			Assert.Equal("Failed executing command", Run(Command.CommandGetCurrentTrackTitle).GetStringData());
		}
	}
}
