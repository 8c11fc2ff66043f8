/*
 * Checks both servers against one byte-level exchange, using a loopback TCP client that frames
 * each command as a 12-byte header of session, name length and data length, followed by the ASCII
 * name and the data. Exchange covers the greeting, nested answers, a header split across writes,
 * an impossible length, DISCONNECT and a stop while a client sits idle, and waits on each event
 * for at most five seconds. The Bluetooth test first sets WRC_BLUETOOTH_PORT so that its listener
 * takes the free port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VelroVel.WRC.WRCServer.Communication;
using Xunit;

namespace VelroVel.WRC.Tests
{
	public class ServerTests
	{
		/// <summary>
		/// A client that speaks the wire protocol: session, name length, data length, name, data.
		/// </summary>
		public class Client : IDisposable
		{
			TcpClient _tcp;
			NetworkStream _ns;

			/// <summary>
			/// Connects as soon as the server listens on the loopback port, and reads the greeting.
			/// </summary>
			public Client(int port)
			{
				// Retries every 100 ms while the server may not be listening yet, and rethrows the
				// socket error on the 51st failure.
				for (int i = 0; _tcp == null; i++)
				{
					try { _tcp = new TcpClient("127.0.0.1", port); }
					catch (SocketException) { if (i == 50) throw; Thread.Sleep(100); }
				}
				// A ten-second timeout makes a missing answer fail the test instead of hanging it.
				_tcp.ReceiveTimeout = 10000;
				_tcp.NoDelay = true;
				_ns = _tcp.GetStream();
				// The server greets each new client with an OK response before any command.
				Assert.True(Receive().IsOk());
			}

			public void SendRaw(byte[] bytes)
			{
				_ns.Write(bytes, 0, bytes.Length);
			}

			public void Send(Command cmd)
			{
				// The header takes 12 bytes, so the name PING with no data makes a packet of 12 +
				// 4 = 16 bytes.
				byte[] packet = new byte[12 + cmd.Name.Length + cmd.Data.Length];
				// 7 fills the session field; this client always sends that value.
				BitConverter.GetBytes(7).CopyTo(packet, 0);
				BitConverter.GetBytes(cmd.Name.Length).CopyTo(packet, 4);
				BitConverter.GetBytes(cmd.Data.Length).CopyTo(packet, 8);
				Encoding.ASCII.GetBytes(cmd.Name).CopyTo(packet, 12);
				cmd.Data.CopyTo(packet, 12 + cmd.Name.Length);
				SendRaw(packet);
			}

			public Command Receive()
			{
				byte[] header = Read(12);
				// The name length sits at offset 4 and the data length at 8; the session field at
				// 0 is not checked.
				string name = Encoding.ASCII.GetString(Read(BitConverter.ToInt32(header, 4)));
				return new Command(name, Read(BitConverter.ToInt32(header, 8)));
			}

			byte[] Read(int length)
			{
				byte[] buffer = new byte[length];
				// Loops because a stream read may return fewer bytes than asked for; 0 means the
				// server closed the connection.
				for (int read = 0; read < length; )
				{
					int n = _ns.Read(buffer, read, length - read);
					if (n <= 0) throw new System.IO.EndOfStreamException();
					read += n;
				}
				return buffer;
			}

			public void Dispose()
			{
				_tcp.Close();
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is released again so the server can
			// take it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Greeting, a command answered through CommandReceived with its nested commands, a
		/// header that comes in two pieces, a broken header answered with RESPONSE_ERROR, then
		/// DISCONNECT, and stop while a client waits idle.
		/// </summary>
		static void Exchange(Server server, int port)
		{
			IServerEvents events = (IServerEvents)server;
			ManualResetEvent connected = new ManualResetEvent(false), disconnected = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
			events.ClientConnected += delegate { connected.Set(); };
			events.ClientDisconnected += delegate { disconnected.Set(); };
			events.ServerStopped += delegate { stopped.Set(); };
			// Answers each command with "got <name>" and one nested OK carrying the command's
			// data, so two messages come back per command.
			events.CommandReceived += delegate(Command cmd)
			{
				Command resp = Command.ResponseOk(Command.MakeData("got " + cmd.Name));
				resp.NestedCommands = new Command[] { Command.ResponseOk(cmd.Data) };
				return resp;
			};
			Assert.True(server.Start());
			try
			{
				using (Client client = new Client(port))
				{
					Assert.True(connected.WaitOne(5000));
					client.Send(Command.SetVolume(42));
					Assert.Equal("got SET_VOLUME", client.Receive().GetStringData());
					Assert.Equal(42, client.Receive().GetByteData());

					// The first 5 bytes are session 7 and the first byte of name length 4; the
					// rest follows 200 ms later, so the server must join a header that arrives in
					// two reads.
					client.SendRaw(new byte[] { 7, 0, 0, 0, 4 });
					Thread.Sleep(200);
					// Completes the name length 4, then data length 0 and the name PING.
					client.SendRaw(new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)'P', (byte)'I', (byte)'N', (byte)'G' });
					Assert.Equal("got PING", client.Receive().GetStringData());
					// Discards the nested answer that carries PING's empty data.
					client.Receive();

					// A name length of bytes 255, 255, 255, 255 reads as -1, which the server
					// refuses with "Wrong length".
					client.SendRaw(new byte[] { 7, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0, 0 });
					Command error = client.Receive();
					Assert.True(error.IsError());
					Assert.Equal("Wrong length", error.GetStringData());

					client.Send(new Command("DISCONNECT", Command.EmptyData));
					Assert.True(disconnected.WaitOne(5000));
				}
				using (Client idle = new Client(port))
				{
					// Stop runs on another thread, so a Stop that blocks on the idle client fails
					// the Join limit instead of hanging the test.
					Thread stop = new Thread(delegate() { server.Stop(); });
					stop.Start();
					Assert.True(stop.Join(5000));
				}
			}
			finally
			{
				// This Stop also runs after the one above, so stopping an already stopped server
				// must not throw.
				server.Stop();
			}
			Assert.True(stopped.WaitOne(5000));
			Assert.False(server.Listening);
		}

		[Fact]
		public void InternetServerSpeaksProtocol()
		{
			int port = FreePort();
			Exchange(new InternetServer(IPAddress.Loopback, port), port);
		}

		[Fact]
		public void BluetoothServerSpeaksProtocol()
		{
			int port = FreePort();
			// The Bluetooth listener reads its loopback port from this variable.
			Environment.SetEnvironmentVariable("WRC_BLUETOOTH_PORT", port.ToString());
			Exchange(new BluetoothServer(), port);
		}
	}
}
