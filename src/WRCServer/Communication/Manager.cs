/*
 * Turns each incoming Command into a reply Command for the Winamp player. Execute picks a handler
 * by command name. Each handler checks the payload length, sends a Winamp IPC message or command,
 * and packs any result into the reply's data bytes; multi-byte integers are written by
 * BitConverter in the machine's byte order. Handlers report failure by throwing, and Execute turns
 * each caught exception into an error response, so the caller gets a reply Command either way.
 * Playlist replies hold the entry count at the top level and one nested response per entry.
 */
using System;
using System.Windows.Forms;

using VelroVel.WRC.Lib;
using VelroVel.WRC.Lib.Winamp;
using VelroVel.WRC.WRCServer.Data;

using Microsoft.Win32;
using System.IO;

namespace VelroVel.WRC.WRCServer.Communication
{
	public class Manager
	{
		/// <summary>
		/// Private so the class cannot be instantiated; every member is static.
		/// </summary>
		private Manager() { }

		/// <summary>
		/// Callers pass the current playlist, the playlist collection and a change callback. Only
		/// the playlist and server commands use them; the other handlers talk to Winamp directly.
		/// An unknown name gets an error response rather than an exception.
		/// </summary>
		public static Command Execute(Command command, WinampPlaylist playlist, PlaylistCollection playlists, ChangePlaylistEventHandler onChangePlaylist)
		{
			Command resp;

			try
			{
				switch (command.Name)
				{
					// Ping answers OK without contacting Winamp.
					case Command.CommandPing: resp = Command.ResponseOk(); break;
					case Command.CommandSetVolume: resp = SetVolumeCommand(command); break;
					case Command.CommandGetVolume: resp = GetVolumeCommand(command); break;
					case Command.CommandSetPan: resp = SetPanCommand(command); break;
					case Command.CommandGetPan: resp = GetPanCommand(command); break;
					case Command.CommandSetEqData: resp = SetEqDataCommand(command); break;
					case Command.CommandGetEqData: resp = GetEqDataCommand(command); break;
					case Command.CommandSetRepeat: resp = SetRepeatCommand(command); break;
					case Command.CommandGetRepeat: resp = GetRepeatCommand(command); break;
					case Command.CommandSetShuffle: resp = SetShuffleCommand(command); break;
					case Command.CommandGetShuffle: resp = GetShuffleCommand(command); break;
					case Command.CommandGetPreviousTrack: resp = GetPreviousTrackCommand(command); break;
					case Command.CommandGetNextTrack: resp = GetNextTrackCommand(command); break;
					case Command.CommandGetPlay: resp = GetPlayCommand(command); break;
					case Command.CommandGetPause: resp = GetPauseCommand(command); break;
					case Command.CommandGetStop: resp = GetStopCommand(command); break;
					case Command.CommandSetEqShow: resp = SetEqShowCommand(command); break;
					case Command.CommandSetPlaylistShow: resp = SetPlaylistShowCommand(command); break;
					case Command.CommandGetQuit: resp = GetQuitCommand(command); break;
					case Command.CommandVolumeUp: resp = VolumeUpCommand(command); break;
					case Command.CommandVolumeDown: resp = VolumeDownCommand(command); break;
					case Command.CommandGetCurrentPlaylist: resp = GetCurrentPlaylistCommand(command, playlist); break;
					case Command.CommandSetPlaylistPos: resp = SetPlaylistPosCommand(command); break;
					case Command.CommandGetPlaylistPos: resp = GetPlaylistPosCommand(command); break;
					case Command.CommandGetPlaying: resp = GetPlayingCommand(command); break;
					case Command.CommandGetSetPosition: resp = GetSetPositionCommand(command); break;
					case Command.CommandGetCurrentTrackInfo: resp = GetCurrentTrackInfoCommand(command); break;
					case Command.CommandGetCurrentTrackTitle: resp = GetCurrentTrackTitleCommand(command); break;
					case Command.CommandGetCurrentTrackDetails: resp = GetCurrentTrackDetailsCommand(command); break;


					case Command.CommandGetCurrentPlaylistInfo: resp = GetCurrentPlaylisInfoCommand(command, playlist); break;
					case Command.CommandGetPlaylists: resp = GetPlaylistsCommand(command, playlists); break;
					case Command.CommandChangePlaylist: resp = ChangePlaylistCommand(command, onChangePlaylist); break;

					default: resp = Command.ResponseError("Unknown command"); break;
				}
			}
			catch (CommandException ce)
			{
				// The client receives the CommandException's own message, while the logged copy is
				// prefixed with the command name so the failing request can be told apart.
				Log.WriteLine(new Exception(command.Name + " " + ce.Message));
				resp = Command.ResponseError(ce.Message);
			}
			catch (Exception e)
			{
				// Any other exception hides its message from the client behind a generic error.
				// This includes an OverflowException from Convert.ToByte and the plain Exception
				// thrown by the band reader below.
				Log.WriteLine(e);
				resp = Command.ResponseError("Command manager failed");
			}

			return resp;
		}

		#region Command Checkers

		/// <summary>
		/// The payload must be exactly length bytes. Shorter and longer payloads are both rejected,
		/// and the exception text reaches the client.
		/// </summary>
		private static void CheckDataLength(Command command, int length)
		{
			if (command.Data.Length != length)
				throw new CommandException("Wrong paramter length");
		}

		#endregion

		#region System Commands

		private static Command SetVolumeCommand(Command command)
		{
			CheckDataLength(command, 1);

			// The byte is widened to an int and passed as the IPC argument, so the value sent lies
			// in 0..255.
			if (Winamp.SendIpc(IpcConstants.IPC_SETVOLUME, command.Data[0]))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetVolumeCommand(Command command)
		{
			int pos = 0;

			// Sends the set-volume IPC code with the argument -666 and reads the reply through
			// pos. Convert.ToByte throws OverflowException if the reply lies outside 0..255.
			if (Winamp.SendIpc(IpcConstants.IPC_SETVOLUME, -666, ref pos))
				return Command.ResponseOk(Command.MakeData(Convert.ToByte(pos)));
			else
				throw new CommandException("Failed executing command");
		}

		private static Command SetPanCommand(Command command)
		{
			CheckDataLength(command, 1);

			// Convert the byte supplied (range 0-255 according to PROTOCOL.TXT), to an int, (min-127 to +127 according to IPC_SETPANNING)
			int pos = command.Data[0] - 128;
			// Byte 0 gives -128 and is clamped to -127; byte 200 gives 72.
			if (pos < -127) pos = -127;
			if (pos > 127) pos = 127;

			if (Winamp.SendIpc(IpcConstants.IPC_SETPANNING, pos))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetPanCommand(Command command)
		{
			int pos = 0;

			// Uses the same -666 read-back pattern as GetVolumeCommand, this time with the panning
			// IPC code.
			if (Winamp.SendIpc(IpcConstants.IPC_SETPANNING, -666, ref pos))
			{
				// Convert int, (min-127 to +127 according to IPC_SETPANNING), to a byte (range 0-255 according to PROTOCOL.TXT)
				// The inverse of SetPan: -127 -> 1, -1 -> 127, 0 -> 128, 127 -> 255.
				pos = pos + 128;
				// If the reply lies outside -128..127, pos falls outside 0..255 and Convert.ToByte
				// throws.
				byte data = Convert.ToByte(pos);
				return Command.ResponseOk(Command.MakeData(data));
			}
			else
				throw new CommandException("Failed executing command");
		}

		private static Command SetEqDataCommand(Command command)
		{
			CheckDataLength(command, 2);

			// Data[0] is sent with IPC code 127, then Data[1] with code 128. The && skips the
			// second message when the first fails, and either failure gives the same error.
			if (Winamp.SendIpc(127, command.Data[0]) &&
				Winamp.SendIpc(128, command.Data[1]))
			{
				return Command.ResponseOk();
			}
			else
				throw new CommandException("Failed executing command");
		}

		/// <summary>
		/// Reads the value for one band index by sending IPC code 127 with the index as argument. A
		/// failure throws a plain Exception, not a CommandException, so Execute answers with its
		/// generic error text.
		/// </summary>
		private static byte GetEqDataCommand(byte band)
		{
			int pos = 0;

			if (!Winamp.SendIpc(127, band, ref pos))
				throw new Exception("Failed executing command");

			return Convert.ToByte(pos);
		}

		private static Command GetEqDataCommand(Command command)
		{
			CheckDataLength(command, 1);

			byte band = command.Data[0];

			// 255 asks for every band: the 13 values for indices 0..12 come back in index order,
			// and one failed read aborts the whole reply. Indices 13..254 are rejected as invalid.
			if (band == 255)
			{
				byte[] ret = new byte[13];
				
				ret[0] = GetEqDataCommand(0);
				ret[1] = GetEqDataCommand(1);
				ret[2] = GetEqDataCommand(2);
				ret[3] = GetEqDataCommand(3);
				ret[4] = GetEqDataCommand(4);
				ret[5] = GetEqDataCommand(5);
				ret[6] = GetEqDataCommand(6);
				ret[7] = GetEqDataCommand(7);
				ret[8] = GetEqDataCommand(8);
				ret[9] = GetEqDataCommand(9);
				ret[10] = GetEqDataCommand(10);
				ret[11] = GetEqDataCommand(11);
				ret[12] = GetEqDataCommand(12);

				return Command.ResponseOk(ret);
			}
			else if (band <= 12)
			{
				byte posByte = GetEqDataCommand(band);
				return Command.ResponseOk(Command.MakeData(posByte));
			}
			else
				throw new CommandException("Invalid parameter");
		}

		private static Command SetRepeatCommand(Command command)
		{
			CheckDataLength(command, 1);

			// The byte goes to Winamp unchanged; its range is not checked.
			if (Winamp.SendIpc(IpcConstants.IPC_SET_REPEAT, command.Data[0]))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetRepeatCommand(Command command)
		{
			int getRepeat = 0;

			// Any reply other than exactly 1, for example 2, is reported as no repeat.
			if (Winamp.SendIpc(IpcConstants.IPC_GET_REPEAT, 0, ref getRepeat))
			{
				// Convert returned data to either 1=repeat or 0= no repeat
				bool repeat = (getRepeat == 1);
				return Command.ResponseOk(Command.MakeData(repeat));
			}
			else
				throw new CommandException("Failed executing command");
		}

		private static Command SetShuffleCommand(Command command)
		{
			CheckDataLength(command, 1);

			if (Winamp.SendIpc(IpcConstants.IPC_SET_SHUFFLE, command.Data[0]))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetShuffleCommand(Command command)
		{
			int getShuffle = 0;

			// As with repeat, only a reply of exactly 1 counts as on.
			if (Winamp.SendIpc(IpcConstants.IPC_GET_SHUFFLE, 0, ref getShuffle))
			{
				// Convert returned data to either 1=shuffle or 0= no shuffle
				bool shuffle = (getShuffle == 1);
				return Command.ResponseOk(Command.MakeData(shuffle));
			}
			else
				throw new CommandException("Failed executing command");
		}

		/// <summary>
		/// The track and transport commands take no payload, and its length is not checked.
		/// </summary>
		private static Command GetPreviousTrackCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_PREVIOUS_TRACK))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetNextTrackCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_NEXT_TRACK))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetPlayCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_PLAY))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetPauseCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_PAUSE))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetStopCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_STOP))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command SetEqShowCommand(Command command)
		{
			CheckDataLength(command, 1);

			// Only 1 sends the show command; 0 or any other value answers OK without contacting
			// Winamp. The throw below is reached only when the send fails.
			if (command.Data[0] == 1)
			{
				if (Winamp.SendCommand(Winamp.WINAMP_EQ_SHOW))
					return Command.ResponseOk();
			}
			else
				return Command.ResponseOk();

			throw new CommandException("Failed executing command");
		}

		private static Command SetPlaylistShowCommand(Command command)
		{
			CheckDataLength(command, 1);

			// Same rule as SetEqShowCommand: only the value 1 does anything.
			if (command.Data[0] == 1)
			{
				if (Winamp.SendCommand(Winamp.WINAMP_PLAYLIST_SHOW))
					return Command.ResponseOk();
			}
			else
				return Command.ResponseOk();

			throw new CommandException("Failed executing command");
		}

		private static Command GetQuitCommand(Command command)
		{
			if (Winamp.SendCommand(Winamp.WINAMP_QUIT))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command VolumeUpCommand(Command command)
		{
			// After the step, the reply comes from running GetVolumeCommand on a freshly built
			// GetVolume command, so the client receives the volume as read back at that moment.
			if (Winamp.SendCommand(Winamp.WINAMP_VOLUMEUP))
				return GetVolumeCommand(Command.GetVolume());
			else
				throw new CommandException("Failed executing command");
		}

		private static Command VolumeDownCommand(Command command)
		{
			// Mirrors VolumeUpCommand, stepping the other way.
			if (Winamp.SendCommand(Winamp.WINAMP_VOLUMEDOWN))
				return GetVolumeCommand(Command.GetVolume());
			else
				throw new CommandException("Failed executing command");
		}

		#endregion

		#region Playlist Commands

		private static Command GetCurrentPlaylistCommand(Command command, WinampPlaylist playlist)
		{
			// An empty playlist yields an error response, not an OK reply with count 0.
			if (playlist.Playlist.Count == 0)
				return Command.ResponseError("Empty playlist");

			// The top-level data is the 4-byte entry count; each title then goes into its own
			// nested response, in playlist order.
			Command response = Command.ResponseOk(BitConverter.GetBytes(playlist.Playlist.Count));
			response.NestedCommands = new Command[playlist.Playlist.Count];


			for (int i = 0; i < playlist.Playlist.Count; i++)
			{
				WinampPlaylistEntry e = playlist.Playlist[i];

				// Each entry is a 4-byte character count followed by the title as ASCII. ASCII
				// encoding writes one byte per char, replacing non-ASCII chars with '?', so the
				// count always matches the byte length. For example, "Abc" gives 7 bytes: 3,0,0,0
				// on a little-endian machine, then the three letters.
				byte[] titleBuffer = new byte[4 + e.Title.Length];
				BitConverter.GetBytes(e.Title.Length).CopyTo(titleBuffer, 0);
				System.Text.Encoding.ASCII.GetBytes(e.Title).CopyTo(titleBuffer, 4);

				response.NestedCommands[i] = Command.ResponseOk(titleBuffer);
			}

			return response;
		}

		private static Command SetPlaylistPosCommand(Command command)
		{
			CheckDataLength(command, 4);

			// The payload is a 4-byte integer in the machine's byte order, passed to Winamp
			// unchanged.
			int pos = BitConverter.ToInt32(command.Data, 0);

			if (Winamp.SendIpc(IpcConstants.IPC_SETPLAYLISTPOS, pos))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetPlaylistPosCommand(Command command)
		{
			int pos = 0;

			// Replies with the position as 4 bytes, unlike the one-byte getters above.
			if (Winamp.SendIpc(IpcConstants.IPC_GETLISTPOS, 0, ref pos))
				return Command.ResponseOk(BitConverter.GetBytes(pos));
			else
				throw new CommandException("Failed executing command");
		}

		#endregion

		#region Info Commands

		private static Command GetPlayingCommand(Command command)
		{
			int pos = 0;

			// Convert.ToByte throws OverflowException for a reply outside 0..255.
			if (Winamp.SendIpc(IpcConstants.IPC_ISPLAYING, 0, ref pos))
				return Command.ResponseOk(Command.MakeData(Convert.ToByte(pos)));
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetSetPositionCommand(Command command)
		{
			CheckDataLength(command, 4);

			int pos = 0;
			// The 4-byte payload is passed as the IPC argument. The IPC reply is returned as a
			// single byte, and Convert.ToByte throws if it falls outside 0..255.
			int toSeekMs = BitConverter.ToInt32(command.Data, 0);

			if (Winamp.SendIpc(IpcConstants.IPC_JUMPTOTIME, toSeekMs, ref pos))
				return Command.ResponseOk(Command.MakeData(Convert.ToByte(pos)));
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetCurrentTrackInfoCommand(Command command)
		{
			int currPosition = 0;
			int totalLength = 0;

			// Makes two IPC_GETOUTPUTTIME reads, with arguments 0 and 1. The reply packs their
			// results as two 4-byte ints, the first at offset 0 and the second at offset 4.
			if (Winamp.SendIpc(IpcConstants.IPC_GETOUTPUTTIME, 0, ref currPosition) &&
				Winamp.SendIpc(IpcConstants.IPC_GETOUTPUTTIME, 1, ref totalLength))
			{
				byte[] response = new byte[8];

				BitConverter.GetBytes(currPosition).CopyTo(response, 0);
				BitConverter.GetBytes(totalLength).CopyTo(response, 4);

				return Command.ResponseOk(response);
			}
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetCurrentTrackTitleCommand(Command command)
		{
			string ret = Winamp.GetCurrentTrackTitle();

			// An empty title counts as a failure.
			if (ret != string.Empty)
				return Command.ResponseOk(Command.MakeData(ret));
			else
				throw new CommandException("Failed executing command");
		}

		private static Command GetCurrentTrackDetailsCommand(Command command)
		{
			byte[] response = new byte[12];
			int currData = 0;

			// Three IPC_GET_INFO reads, with arguments 0, 1 and 2, fill offsets 0, 4 and 8 in that
			// order, reusing currData. Any failed read stops the chain and throws, so partial data
			// is never sent.
			if (Winamp.SendIpc(IpcConstants.IPC_GET_INFO, 0, ref currData))
			{
				BitConverter.GetBytes(currData).CopyTo(response, 0);

				if (Winamp.SendIpc(IpcConstants.IPC_GET_INFO, 1, ref currData))
				{
					BitConverter.GetBytes(currData).CopyTo(response, 4);

					if (Winamp.SendIpc(IpcConstants.IPC_GET_INFO, 2, ref currData))
					{
						BitConverter.GetBytes(currData).CopyTo(response, 8);

						return Command.ResponseOk(response);
					}
				}
			}

			throw new CommandException("Failed executing command");
		}

		#endregion

		#region "Server Commands"

		private static Command GetCurrentPlaylisInfoCommand(Command command, WinampPlaylist playlist)
		{
			// The layout is a 4-byte name length, the name as ASCII, then the 8-byte long from
			// FileInfo.Length. A 5-character name gives 4 + 5 + 8 = 17 bytes.
			byte[] data = new byte[4 + playlist.Name.Length + 8];

			// Name length
			int pos = 0;
			BitConverter.GetBytes(playlist.Name.Length).CopyTo(data, pos);
			pos += 4;

			// Name
			System.Text.Encoding.ASCII.GetBytes(playlist.Name).CopyTo(data, pos);
			pos += playlist.Name.Length;

			// Length
			FileInfo fi = new FileInfo(playlist.Name);
			// The playlist name is used as the file path. FileInfo.Length throws
			// FileNotFoundException when no file exists there, and Execute reports that as the
			// generic failure.
			BitConverter.GetBytes(fi.Length).CopyTo(data, pos);

			return Command.ResponseOk(data);
		}

		private static Command GetPlaylistsCommand(Command command, PlaylistCollection playlists)
		{
			// Changed is checked before Count, so an unchanged collection reports "Playlists not
			// changed" even when it is empty.
			if (playlists.Changed == false)
				return Command.ResponseError("Playlists not changed");

			if (playlists.Count <= 0)
				return Command.ResponseError("Empty playlists");

			Command response = Command.ResponseOk(BitConverter.GetBytes(playlists.Count));
			response.NestedCommands = new Command[playlists.Count];


			for (int i = 0; i < playlists.Count; i++)
			{
				PlaylistCollectionEntry e = playlists[i];

				// Playlist names
				response.NestedCommands[i] = Command.ResponseOk(Command.MakeData(e.name));
			}

			// The flag is cleared only after a successful reply. A repeated request therefore gets
			// the not-changed error until something sets Changed again, while an empty but changed
			// collection keeps its flag set.
			playlists.Changed = false;

			return response;
		}

		private static Command ChangePlaylistCommand(Command command, ChangePlaylistEventHandler onChangePlaylist)
		{
			CheckDataLength(command, 4);

			// The 4-byte index is handed to the callback, and a false result becomes the failure
			// reply.
			int changeTo = BitConverter.ToInt32(command.Data, 0);

			if(onChangePlaylist(changeTo))
				return Command.ResponseOk();
			else
				throw new CommandException("Failed executing command");
		}

		#endregion
	}
}
