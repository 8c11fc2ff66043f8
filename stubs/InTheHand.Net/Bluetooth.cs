// STAND-IN for the Bluetooth library (32feet.NET), which no registry serves, and for the radio,
// a device that this machine lacks. It has only the members that BluetoothServer calls and
// carries the connection over TCP on 127.0.0.1, so that a client on this machine reaches
// BluetoothServer. The port comes from the environment variable WRC_BLUETOOTH_PORT (a free port
// when unset); LocalEndPoint reports it.
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
	/// <summary>
	/// Stand-in: where a listener waits, given by its loopback port.
	/// </summary>
	public class BluetoothEndPoint
	{
		private int _port;

		public BluetoothEndPoint(int port)
		{
			_port = port;
		}

		public int Port
		{
			get { return _port; }
		}
	}
}

namespace InTheHand.Net.Sockets
{
	/// <summary>
	/// Stand-in: waits for clients of a service on a loopback TCP port.
	/// </summary>
	public class BluetoothListener
	{
		private TcpListener _listener;

		public BluetoothListener(Guid service)
		{
			string port = Environment.GetEnvironmentVariable("WRC_BLUETOOTH_PORT");
			_listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 0 : int.Parse(port));
		}

		public BluetoothEndPoint LocalEndPoint
		{
			get { return new BluetoothEndPoint(((IPEndPoint)_listener.LocalEndpoint).Port); }
		}

		public void Start()
		{
			_listener.Start();
		}

		public void Stop()
		{
			_listener.Stop();
		}

		public bool Pending()
		{
			return _listener.Pending();
		}

		public BluetoothClient AcceptBluetoothClient()
		{
			return new BluetoothClient(_listener.AcceptTcpClient());
		}
	}

	/// <summary>
	/// Stand-in: one connected client.
	/// </summary>
	public class BluetoothClient
	{
		private TcpClient _client;

		internal BluetoothClient(TcpClient client)
		{
			_client = client;
		}

		public bool Connected
		{
			get { return _client.Connected; }
		}

		public NetworkStream GetStream()
		{
			return _client.GetStream();
		}

		public void Close()
		{
			_client.Close();
		}
	}
}
