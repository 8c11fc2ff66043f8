using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VelroVel.WRC.WRCServer.Communication
{
	/// <summary>
	/// Server funcitonality
	/// </summary>
	public class Server : IDisposable
	{
		#region Fields
		/// <summary>
		/// Indicate that server thread is working
		/// </summary>
		protected bool listen;
		/// <summary>
		/// Server working thread
		/// </summary>
		protected Thread thSrv;
		#endregion
		#region Ctors & Dtors
		/// <summary>
		/// Default ctor
		/// </summary>
		protected Server()
		{
			listen = false;
			thSrv = null;
		}
		/// <summary>
		/// Dtor
		/// </summary>
		~Server()
		{
			Dispose();
		}
		#endregion
		#region IDisposable Members
		public virtual void Dispose()
		{
			Stop();
		}
		#endregion
		/// <summary>
		/// Reflection if server thread is working
		/// </summary>
		public bool Listening
		{
			get { return listen; }
		}
		/// <summary>
		/// Method to start server thread
		/// </summary>
		public bool Start()
		{
			if (!listen) { // if not begin listening - start server thread function
				try {
					// listen is set before the thread starts so that ListenerProc's loop sees true
					// on its first check. It is cleared again if the thread cannot be started.
					// Start returns false when the server is already running.
					listen = true;
					thSrv = new Thread(ListenerProc);
					thSrv.Start();
				} catch (Exception ex) {
					listen = false;
					Lib.Log.WriteLine(ex);
					return false;
				}
			} else return false;
			return true;
		}
		/// <summary>
		/// Method to stop server thread
		/// </summary>
		public bool Stop()
		{
			if (listen) { // if listening - stop server thread function
				listen = false;
				// Blocks until ListenerProc sees listen as false. This can take up to one read
				// timeout or one poll sleep. Stop returns true whether or not anything was
				// running.
				thSrv.Join();
			}
			return true;
		}

		/// <summary>
		/// Server thread function. Must be implemented in derived classes.
		/// </summary>
		protected virtual void ListenerProc()
		{
		}
		/// <summary>
		/// Read Command object sutible to protocol from NetworkStream
		/// </summary>
		protected Command ReadCommand(NetworkStream ns, ref int sess)
		{
			// The header is three Int32 values in host byte order (BitConverter): session at
			// offset 0, name length at 4, data length at 8. For example, "PING" with no data takes
			// 12 + 4 = 16 bytes on the wire.
			const int headerLen = 4 + 4 + 4;
			byte[] buffer = ReadBytes(ns, headerLen);
			int maxLen = headerLen;
			int count = buffer.Length;
			// ReadBytes returns fewer bytes only when the stream ends. A truncated header is
			// therefore reported as a package error instead of being parsed.
			if (count != maxLen) throw new PackageException("Error reading header");
			int session = BitConverter.ToInt32(buffer, 0);
			// A sess of -1 means no session is bound yet. The first command's session is adopted,
			// and every later command on this connection must carry the same value.
			if (sess != -1 && sess != session) throw new PackageException("Wrong session");
			sess = session;
			int nameLength = BitConverter.ToInt32(buffer, 4);
			int dataLength = BitConverter.ToInt32(buffer, 8);
			if (nameLength < 0 || dataLength < 0) throw new PackageException("Wrong length");
			byte[] nameBytes = ReadBytes(ns, nameLength);
			// Command names are ASCII, one byte per character.
			string commandName = Encoding.ASCII.GetString(nameBytes, 0, nameBytes.Length);
			byte[] data = ReadBytes(ns, dataLength);
			return new Command(commandName, data);
		}
		/// <summary>
		/// Read up to length bytes from NetworkStream, growing the buffer as data arrives
		/// </summary>
		private static byte[] ReadBytes(NetworkStream ns, int length)
		{
			// Reads in 4096-byte pieces until length bytes have arrived or Read returns 0. A
			// length of zero returns an empty array without touching the stream. A read timeout
			// reaches the caller as an IOException.
			using (MemoryStream ms = new MemoryStream()) {
				byte[] chunk = new byte[4096];
				while (ms.Length < length) {
					int read = ns.Read(chunk, 0, (int)Math.Min(chunk.Length, length - ms.Length));
					if (read <= 0) break;
					ms.Write(chunk, 0, read);
				}
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Pack command to protocol Command object to Network Stream
		/// </summary>
		protected void WriteCommand(NetworkStream ns, int session, Command cmd)
		{
			byte[] header = new byte[4 + 4 + 4];
			BitConverter.GetBytes(session).CopyTo(header, 0);
			// The name length is written as a character count. This equals the byte count only
			// because ASCII encoding emits one byte per character; non-ASCII characters become
			// '?'.
			BitConverter.GetBytes(cmd.Name.Length).CopyTo(header, 4);
			BitConverter.GetBytes(cmd.Data.Length).CopyTo(header, 8);
			ns.Write(header, 0, header.Length);
			ns.Write(Encoding.ASCII.GetBytes(cmd.Name), 0, cmd.Name.Length);
			// With empty data only the header and name are sent, and the reader then reads zero
			// data bytes.
			if (cmd.Data.Length > 0)
				ns.Write(cmd.Data, 0, cmd.Data.Length);
			ns.Flush();
		}
	}
	/// <summary>
	/// Server functionality over Bluetooth
	/// </summary>
	public class BluetoothServer : Server, IServerEvents
	{
		#region Constants
		/// <summary>
		/// Longest wait time
		/// </summary>
		const int loghestWaitMs = 500;
		/// <summary>
		/// Max repeating commands in a row with wrong session
		/// </summary>
		const int maxNotSessionCommands = 5;
		/// <summary>
		/// BluetoothListener service class GUID
		/// </summary>
		static readonly Guid _serviceClass = Guid.NewGuid();
		#endregion
		#region IServerEvents Members
		/// <summary>
		/// All server events are raised on the server thread, not on the thread that called Start.
		/// </summary>
		event EventHandler _serverStopped;
		public event EventHandler ServerStopped
		{
			add { _serverStopped += value; }
			remove { _serverStopped -= value; }
		}

		event EventHandler _clientConnected;
		public event EventHandler ClientConnected
		{
			add { _clientConnected += value; }
			remove { _clientConnected -= value; }
		}
		event EventHandler _clientDisconnected;

		public event EventHandler ClientDisconnected
		{
			add { _clientDisconnected += value; }
			remove { _clientDisconnected -= value; }
		}

		/// <summary>
		/// The handler's return value is sent as the reply, followed by its NestedCommands. With no
		/// handler attached, commands get no reply at all.
		/// </summary>
		public event CommandReceivedEventHandler CommandReceived;
		#endregion
		#region InTheHand Members
		/// <summary>
		/// Listener object
		/// </summary>
		InTheHand.Net.Sockets.BluetoothListener blListener;
		/// <summary>
		/// Connected client object
		/// </summary>
		InTheHand.Net.Sockets.BluetoothClient blClient;
		#endregion

		/// <summary>
		/// Default ctor
		/// </summary>
		public BluetoothServer()
		{
			blListener = null;
			blClient = null;
		}

		public InTheHand.Net.BluetoothEndPoint LoalEndPoint
		{
			// Valid only after the server thread has created the listener; before that blListener
			// is null.
			get { return blListener.LocalEndPoint; }
		}

		/// <summary>
		/// Server thread function
		/// </summary>
		protected override void ListenerProc()
		{
			// The listener advertises _serviceClass, which Guid.NewGuid creates once per process,
			// so the service class is different on every run.
			try {
				try {
					// create BluetoothLister
					blListener = new InTheHand.Net.Sockets.BluetoothListener(_serviceClass);

					// start it
					blListener.Start();

					while (listen) {
						// Pending is polled instead of blocking in Accept, so listen is rechecked
						// at least every loghestWaitMs. Only one client is served at a time;
						// others wait in the listener queue until it disconnects.
						if (blListener.Pending()) {
							blClient = null;
							try {
								blClient = blListener.AcceptBluetoothClient();
								NetworkStream ns = blClient.GetStream();
								ns.ReadTimeout = loghestWaitMs;
								// The greeting goes out with session -1 before any command is
								// read. The session is then bound by the client's first command.
								WriteCommand(ns, -1, Command.ResponseOk());

								if (_clientConnected != null)
									_clientConnected(this, EventArgs.Empty);

								int notSessionCount = 0;
								int session = -1;
								// loop until listening
								while (listen) {
									// read command

									try {
										// A read timeout throws IOException, handled below. If the
										// client is still connected the loop continues, which
										// rechecks listen; otherwise the client is dropped.
										Command cmd = ReadCommand(ns, ref session);
										// The counter tracks consecutive bad packets only, so any
										// good packet resets it.
										notSessionCount = 0; // reset counter

										// DISCONNECT leaves the loop without a reply. The finally
										// block then closes the client and raises
										// ClientDisconnected.
										if (cmd.Name == "DISCONNECT")
											break;

										if (CommandReceived != null) {
											Command resp = null;
											try {
												// command executed here
												resp = CommandReceived(cmd);
											} catch {
												// A handler that throws still produces a reply, so
												// the client is not left waiting on this command.
												resp = Command.ResponseError("Error proceeding command");
											} finally {
												WriteCommand(ns, session, resp);
												// Nested commands follow the main reply as separate
												// packets with the same session.
												if (resp.NestedCommands != null) {
													for (int i = 0; i < resp.NestedCommands.Length; i++)
														WriteCommand(ns, session, resp.NestedCommands[i]);
												}
											}
										}
									} catch (System.IO.IOException) {
										// we get timeout here; a broken connection closes the client
										if (!blClient.Connected) throw;
									} catch (PackageException ex) {
										// Package errors are answered with session -1. After more
										// than maxNotSessionCommands in a row (the sixth), the
										// exception reaches the outer catch, which drops the
										// client.
										WriteCommand(ns, -1, Command.ResponseError(ex.Message));
										// if command packet corupted,
										// NetworkStream position is no longer accurate
										notSessionCount++;
										if (notSessionCount > maxNotSessionCommands) {
											notSessionCount = 0;
											throw ex;
										} else
											Lib.Log.WriteLine(ex);
									}
								}
							} catch (Exception ex) {
								Lib.Log.WriteLine(ex);
							} finally {
								// client function closed
								if (blClient != null) 
									blClient.Close();
								// Raised however the client session ended, including on errors.
								if (_clientDisconnected != null)
									_clientDisconnected(this, EventArgs.Empty);
							}
						} else
							Thread.Sleep(loghestWaitMs);
					} // while listening
				} catch (Exception ex) {
					Lib.Log.WriteLine(ex);
				}
			} finally {
				// close server
				listen = false;
				// it's over
				try {
					// listen is cleared first so Listening reports false even when the thread
					// ended on an error. The nested finally raises ServerStopped even if stopping
					// the listener throws.
					if (blListener != null)
						blListener.Stop();
				} finally {
					if (_serverStopped != null)
						_serverStopped(this, EventArgs.Empty);
				}
			} // try
		}
	}

	/// <summary>
	/// Command class
	/// </summary>
	public class Command
	{
		#region Fields
		private string name;
		private byte[] data;
		private Command[] nested;
		#endregion
		#region Ctors
		public Command()
		{
			name = string.Empty;
			data = null;
		}
		public Command(string name, byte[] data)
		{
			this.name = name;
			this.data = data;
			nested = null;
		}
		#endregion
		#region Properties
		/// <summary>
		/// Command's name
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		/// <summary>
		/// Command's data
		/// </summary>
		public byte[] Data
		{
			get { return data; }
			set { data = value; }
		}
		/// <summary>
		/// Nested commands, not being processed, just passed to client
		/// Used to pass eq and playlist data
		/// </summary>
		public Command[] NestedCommands
		{
			get { return nested; }
			set { nested = value; }
		}
		/// <summary>
		/// Return byte data
		/// <remarks>Call most useful when returning volume, panning, eq data</remarks>
		/// </summary>
		public byte GetByteData()
		{
			// Throws if data is empty, so the sender must supply at least one byte.
			return data[0];
		}
		/// <summary>
		/// Return string data
		/// <remarks>Call most useful when errors returning</remarks>
		/// </summary>
		public string GetStringData()
		{
			return Encoding.ASCII.GetString(data, 0, data.Length);
		}
		/// <summary>
		/// Return bool data
		/// <remarks>Call most useful when returning shuffle and repeat states</remarks>
		/// </summary>
		public bool GetBoolData()
		{
			// Only 1 reads as true; any other byte reads as false. MakeData(bool) writes 1 or 0.
			return data[0] == 1;
		}
		/// <summary>
		/// Return true if it's response
		/// </summary>
		public bool IsOk()
		{
			// The match is exact and case-sensitive.
			return name == "RESPONSE_OK";
		}
		/// <summary>
		/// Return true if it's error
		/// </summary>
		public bool IsError()
		{
			return name == "RESPONSE_ERROR";
		}
		#endregion
		#region Command Names
		/// <summary>
		/// Names of the commands that Manager executes, as the factory below sends them
		/// </summary>
		public const string CommandPing = "PING";
		public const string CommandSetVolume = "SET_VOLUME";
		public const string CommandGetVolume = "GET_VOLUME";
		public const string CommandSetPan = "SET_PANNING";
		public const string CommandGetPan = "GET_PANNING";
		public const string CommandSetEqData = "SET_EQ_DATA";
		public const string CommandGetEqData = "GET_EQ_DATA";
		public const string CommandSetRepeat = "SET_REPEAT";
		public const string CommandGetRepeat = "GET_REPEAT";
		public const string CommandSetShuffle = "SET_SHUFFLE";
		public const string CommandGetShuffle = "GET_SHUFFLE";
		public const string CommandGetPreviousTrack = "PREVIOUS_TRACK";
		public const string CommandGetNextTrack = "NEXT_TRACK";
		public const string CommandGetPlay = "PLAY";
		public const string CommandGetPause = "PAUSE";
		public const string CommandGetStop = "STOP";
		public const string CommandSetEqShow = "TOGGLE_EQ";
		public const string CommandSetPlaylistShow = "TOGGLE_PLAYLIST";
		public const string CommandGetQuit = "CLOSE_WINAMP";
		public const string CommandVolumeUp = "VOLUME_UP";
		public const string CommandVolumeDown = "VOLUME_DOWN";
		public const string CommandGetCurrentPlaylist = "GET_CURRENT_PLAYLIST";
		public const string CommandSetPlaylistPos = "SET_PLAYLIST_POS";
		public const string CommandGetPlaylistPos = "GET_PLAYLIST_POS";
		public const string CommandGetPlaying = "GET_PLAYING";
		public const string CommandGetSetPosition = "SET_POSITION";
		public const string CommandGetCurrentTrackInfo = "GET_CURRENT_TRACK_INFO";
		public const string CommandGetCurrentTrackTitle = "GET_CURRENT_TRACK_TITLE";
		public const string CommandGetCurrentTrackDetails = "GET_CURRENT_TRACK_DETAILS";
		public const string CommandGetCurrentPlaylistInfo = "GET_CURRENT_PLAYLIST_INFO";
		public const string CommandGetPlaylists = "GET_PLAYLISTS";
		public const string CommandChangePlaylist = "CHANGE_PLAYLIST";
		#endregion
		#region Static Fields And Properties
		/// <summary>
		/// One shared zero-length array backs every command built with EmptyData.
		/// </summary>
		private static byte[] emptyArray = new byte[0];
		public static byte[] EmptyData { get {return emptyArray;} }
		#endregion
		#region Static Methods
		public static byte[] MakeData(byte value)
		{
			byte[] data = new byte[1];
			data[0] = value;
			return data;
		}
		public static byte[] MakeData(bool value)
		{
			byte[] data = new byte[1];
			data[0] = (value) ? (byte)1 : (byte)0;
			return data;
		}
		public static byte[] MakeData(string value)
		{
			// Non-ASCII characters become '?'.
			return Encoding.ASCII.GetBytes(value);
		}
		public static Command ResponseOk()
		{
			return new Command("RESPONSE_OK", EmptyData);
		}
		public static Command ResponseOk(byte[] data)
		{
			return new Command("RESPONSE_OK", data);
		}
		public static Command ResponseError(string message)
		{
			return new Command("RESPONSE_ERROR", MakeData(message));
		}
		#endregion
		#region Command's Factory
		/// <summary>
		/// Ping (don't required)
		/// </summary>
		public static Command Ping()
		{
			return new Command("PING", EmptyData);
		}
		public static Command SetVolume(byte volume)
		{
			return new Command("SET_VOLUME", MakeData(volume));
		}
		public static Command GetVolume()
		{
			return new Command("GET_VOLUME", EmptyData);
		}
		public static Command SetPanning(byte volume)
		{
			return new Command("SET_PANNING", MakeData(volume));
		}
		public static Command GetPanning()
		{
			return new Command("GET_PANNING", EmptyData);
		}
		public static Command SetEqData(byte pos, byte value)
		{
			// pos is byte 0 and value is byte 1.
			byte[] data = { pos, value };
			return new Command("SET_EQ_DATA", data);
		}
		public static Command GetEqData(byte pos)
		{
			return new Command("GET_EQ_DATA", MakeData(pos));
		}
		public static Command SetRepeat(bool value)
		{
			return new Command("SET_REPEAT", MakeData(value));
		}
		public static Command GetRepeat()
		{
			return new Command("GET_REPEAT", EmptyData);
		}
		public static Command SetShuffle(bool value)
		{
			return new Command("SET_SHUFFLE", MakeData(value));
		}
		public static Command GetShuffle()
		{
			return new Command("GET_SHUFFLE", EmptyData);
		}
		public static Command PreviousTrack()
		{
			return new Command("PREVIOUS_TRACK", EmptyData);
		}
		public static Command NextTrack()
		{
			return new Command("NEXT_TRACK", EmptyData);
		}
		public static Command Play()
		{
			return new Command("PLAY", EmptyData);
		}
		public static Command Pause()
		{
			return new Command("PAUSE", EmptyData);
		}
		public static Command Stop()
		{
			return new Command("STOP", EmptyData);
		}
		public static Command ToggleEq(bool visible)
		{
			return new Command("TOGGLE_EQ", MakeData(visible));
		}
		public static Command TogglePlaylist(bool visible)
		{
			return new Command("TOGGLE_PLAYLIST", MakeData(visible));
		}
		public static Command CloseWinamp()
		{
			return new Command("CLOSE_WINAMP", EmptyData);
		}
		public static Command VolumeUp()
		{
			return new Command("VOLUME_UP", EmptyData);
		}
		#endregion
	}
	/// <summary>
	/// Command exception
	/// </summary>
	public class CommandException : Exception
	{
		public CommandException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Server functionality over internet
	/// </summary>
	public class InternetServer : Server, IServerEvents
	{
		#region Constants
		const int readKeepAwakeData = 1 * 1000; // 1 seconds
		/// <summary>
		/// Longets wait time
		/// </summary>
		const int loghestWaitMs = 500;
		/// <summary>
		/// Max repeating commands in a row with wrong session
		/// </summary>
		const int maxNotSessionCommands = 5;
		#endregion
		#region IServerEvents Members
		event EventHandler _serverStopped;
		public event EventHandler ServerStopped
		{
			add { _serverStopped += value; }
			remove { _serverStopped -= value; }
		}

		event EventHandler _clientConnected;
		public event EventHandler ClientConnected
		{
			add { _clientConnected += value; }
			remove { _clientConnected -= value; }
		}
		event EventHandler _clientDisconnected;

		public event EventHandler ClientDisconnected
		{
			add { _clientDisconnected += value; }
			remove { _clientDisconnected -= value; }
		}

		public event CommandReceivedEventHandler CommandReceived;
		#endregion
		#region Lib Members
		/// <summary>
		/// Server listen address
		/// </summary>
		IPAddress addr;
		/// <summary>
		/// Server listen port
		/// </summary>
		int port;
		/// <summary>
		/// Connected client object
		/// </summary>
		TcpClient tcpClient;
		/// <summary>
		/// Listener object
		/// </summary>
		TcpListener tcpListener;
		#endregion

		/// <summary>
		/// Default ctor
		/// </summary>
		/// <param name="ipAddress">IP addres, that server listen</param>
		/// <param name="port">port number, that server listen</param>
		public InternetServer(IPAddress ipAddress, int port)
		{
			addr = ipAddress;
			this.port = port;

			tcpListener = null;
			tcpClient = null;
		}

		/// <summary>
		/// Server thread function
		/// </summary>
		protected override void ListenerProc()
		{
			try {
				try {
					// create TCP listener
					tcpListener = new TcpListener(addr, port);
					// start TCP listener
					tcpListener.Start();

					while (listen) {
						// 'async' waiting connection
						if (tcpListener.Pending()) {
							tcpClient = null;
							try {
								tcpClient = tcpListener.AcceptTcpClient();
								// The 1 s receive timeout makes an idle read fail periodically, so
								// listen is rechecked while a client is connected.
								tcpClient.ReceiveTimeout = readKeepAwakeData;
								NetworkStream ns = tcpClient.GetStream();
								// The handshake, session binding and error handling match
								// BluetoothServer.
								WriteCommand(ns, -1, Command.ResponseOk());
								if (_clientConnected != null)
									_clientConnected(this, EventArgs.Empty);

								int notSessionCount = 0;
								int session = -1;
								// loop until listening will stop or client close connection
								while (listen) {
									try {
										// As in BluetoothServer, a timeout continues the loop
										// while connected; a disconnect or repeated package errors
										// drop the client.
										Command cmd = ReadCommand(ns, ref session);
										notSessionCount = 0; // reset counter

										if (cmd.Name == "DISCONNECT")
											break;

										if (CommandReceived != null) {
											Command resp = null;
											try {
												// command executed here
												resp = CommandReceived(cmd);
											} catch {
												resp = Command.ResponseError("Error proceeding command");
											} finally {
												WriteCommand(ns, session, resp);
												if (resp.NestedCommands != null) {
													for (int i = 0; i < resp.NestedCommands.Length; i++)
														WriteCommand(ns, session, resp.NestedCommands[i]);
												}
											}
										}
									} catch (System.IO.IOException) {
										// we get timeout here; a broken connection closes the client
										if (!tcpClient.Connected) throw;
									} catch (PackageException ex) {
										WriteCommand(ns, -1, Command.ResponseError(ex.Message));
										// if command packet corupted, NetworkStream position is no longer accurate
										notSessionCount++;
										if (notSessionCount > maxNotSessionCommands) {
											notSessionCount = 0;
											throw ex;
										} else
											Lib.Log.WriteLine(ex);
									}
								}
							} catch (Exception ex) {
								Lib.Log.WriteLine(ex);
							} finally {
								// client function closed
								if (tcpClient != null)
									tcpClient.Close();
								if (_clientDisconnected != null)
									_clientDisconnected(this, EventArgs.Empty);
							}
						} else
							Thread.Sleep(loghestWaitMs); // delay when no connection present
					}
				} catch (Exception ex) {
					// Errors from creating or starting the listener end the server thread; they
					// are logged here, and the finally block still raises ServerStopped.
					Lib.Log.WriteLine(ex);
				}
			} finally {
				// close server
				listen = false;
				try {
					if (tcpListener != null)
						tcpListener.Stop();
				} finally {
					if (_serverStopped != null)
						_serverStopped(this, EventArgs.Empty);
				}
			} // try
		}
	}
}
