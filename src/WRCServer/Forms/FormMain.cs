/*
 * Window that edits the server settings and the saved playlists, and runs at most one server,
 * which answers clients through Manager. On load it reads the settings and saved playlists,
 * falling back to defaults or an empty collection, and opens the last playlist file as the current
 * one. The Start button saves the settings, builds an Internet or Bluetooth server, wires its
 * events and starts it; pressed again, it stops that server. Server events arrive on the server's
 * thread, so status text goes through BeginInvoke, and each command reaches Manager with the
 * current playlist, the saved playlists and ChangePlaylist as the callback for switching
 * playlists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

using VelroVel.WRC.Lib;
using VelroVel.WRC.Lib.Winamp;
using VelroVel.WRC.WRCServer.Communication;
using VelroVel.WRC.WRCServer.Data;

namespace VelroVel.WRC.WRCServer.Forms
{
	/// <summary>
	/// Main window: the settings, the saved playlists and the server that hands each command to
	/// Manager.
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// The running server, or null when it is stopped; buttonStart_Click tests it for null to
		/// choose between starting and stopping.
		/// </summary>
		Server _server;
		/// <summary>
		/// Saved playlists shown in listBoxPlaylists; RefreshPlaylists adds them in order, so a
		/// list box index is also a collection index.
		/// </summary>
		PlaylistCollection _playlists;
		/// <summary>
		/// The playlist that Manager reads for current-playlist commands; ChangePlaylist replaces
		/// it while the server's thread may be using it.
		/// </summary>
		WinampPlaylist _currentPlaylist;

		private System.Windows.Forms.Label labelProtocol;
		private System.Windows.Forms.ComboBox comboBoxProtocol;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.TextBox textBoxPort;
		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.Label labelWinamp;
		private System.Windows.Forms.TextBox textBoxWinamp;
		private System.Windows.Forms.Label labelPlaylists;
		private System.Windows.Forms.ListBox listBoxPlaylists;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button buttonEdit;
		private System.Windows.Forms.Button buttonDelete;
		private System.Windows.Forms.Label labelStatus;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormMain()
		{
			InitializeComponent();

			this.Icon = MainResources.Images["wrc.ico"];
			// The enum values themselves are the items, so SelectedItem casts straight back to
			// ProtocolType in buttonStart_Click, and FormMain_Load can select the saved value.
			this.comboBoxProtocol.Items.AddRange(new object[] { ProtocolType.Internet, ProtocolType.Bluetooth });
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelProtocol = new System.Windows.Forms.Label();
			this.comboBoxProtocol = new System.Windows.Forms.ComboBox();
			this.labelPort = new System.Windows.Forms.Label();
			this.textBoxPort = new System.Windows.Forms.TextBox();
			this.buttonStart = new System.Windows.Forms.Button();
			this.labelWinamp = new System.Windows.Forms.Label();
			this.textBoxWinamp = new System.Windows.Forms.TextBox();
			this.labelPlaylists = new System.Windows.Forms.Label();
			this.listBoxPlaylists = new System.Windows.Forms.ListBox();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.buttonEdit = new System.Windows.Forms.Button();
			this.buttonDelete = new System.Windows.Forms.Button();
			this.labelStatus = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// labelProtocol
			// 
			this.labelProtocol.Location = new System.Drawing.Point(8, 8);
			this.labelProtocol.Name = "labelProtocol";
			this.labelProtocol.Size = new System.Drawing.Size(100, 16);
			this.labelProtocol.TabIndex = 0;
			this.labelProtocol.Text = "Protocol";
			// 
			// comboBoxProtocol
			// 
			this.comboBoxProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxProtocol.Location = new System.Drawing.Point(8, 24);
			this.comboBoxProtocol.Name = "comboBoxProtocol";
			this.comboBoxProtocol.Size = new System.Drawing.Size(136, 21);
			this.comboBoxProtocol.TabIndex = 1;
			// 
			// labelPort
			// 
			this.labelPort.Location = new System.Drawing.Point(152, 8);
			this.labelPort.Name = "labelPort";
			this.labelPort.Size = new System.Drawing.Size(64, 16);
			this.labelPort.TabIndex = 2;
			this.labelPort.Text = "Port";
			// 
			// textBoxPort
			// 
			this.textBoxPort.Location = new System.Drawing.Point(152, 24);
			this.textBoxPort.Name = "textBoxPort";
			this.textBoxPort.Size = new System.Drawing.Size(64, 20);
			this.textBoxPort.TabIndex = 3;
			this.textBoxPort.Text = "";
			// 
			// buttonStart
			// 
			this.buttonStart.Location = new System.Drawing.Point(224, 22);
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.TabIndex = 4;
			this.buttonStart.Text = "Start";
			this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
			// 
			// labelWinamp
			// 
			this.labelWinamp.Location = new System.Drawing.Point(8, 56);
			this.labelWinamp.Name = "labelWinamp";
			this.labelWinamp.Size = new System.Drawing.Size(200, 16);
			this.labelWinamp.TabIndex = 5;
			this.labelWinamp.Text = "Winamp executable";
			// 
			// textBoxWinamp
			// 
			this.textBoxWinamp.Location = new System.Drawing.Point(8, 72);
			this.textBoxWinamp.Name = "textBoxWinamp";
			this.textBoxWinamp.Size = new System.Drawing.Size(288, 20);
			this.textBoxWinamp.TabIndex = 6;
			this.textBoxWinamp.Text = "";
			// 
			// labelPlaylists
			// 
			this.labelPlaylists.Location = new System.Drawing.Point(8, 104);
			this.labelPlaylists.Name = "labelPlaylists";
			this.labelPlaylists.Size = new System.Drawing.Size(100, 16);
			this.labelPlaylists.TabIndex = 7;
			this.labelPlaylists.Text = "Playlists";
			// 
			// listBoxPlaylists
			// 
			this.listBoxPlaylists.Location = new System.Drawing.Point(8, 120);
			this.listBoxPlaylists.Name = "listBoxPlaylists";
			this.listBoxPlaylists.Size = new System.Drawing.Size(208, 134);
			this.listBoxPlaylists.TabIndex = 8;
			// 
			// buttonAdd
			// 
			this.buttonAdd.Location = new System.Drawing.Point(224, 120);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.TabIndex = 9;
			this.buttonAdd.Text = "Add";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// buttonEdit
			// 
			this.buttonEdit.Location = new System.Drawing.Point(224, 152);
			this.buttonEdit.Name = "buttonEdit";
			this.buttonEdit.TabIndex = 10;
			this.buttonEdit.Text = "Edit";
			this.buttonEdit.Click += new System.EventHandler(this.buttonEdit_Click);
			// 
			// buttonDelete
			// 
			this.buttonDelete.Location = new System.Drawing.Point(224, 184);
			this.buttonDelete.Name = "buttonDelete";
			this.buttonDelete.TabIndex = 11;
			this.buttonDelete.Text = "Delete";
			this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
			// 
			// labelStatus
			// 
			this.labelStatus.Location = new System.Drawing.Point(8, 264);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(288, 16);
			this.labelStatus.TabIndex = 12;
			this.labelStatus.Text = "Server stopped";
			// 
			// FormMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(312, 288);
			this.Controls.Add(this.labelStatus);
			this.Controls.Add(this.buttonDelete);
			this.Controls.Add(this.buttonEdit);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.listBoxPlaylists);
			this.Controls.Add(this.labelPlaylists);
			this.Controls.Add(this.textBoxWinamp);
			this.Controls.Add(this.labelWinamp);
			this.Controls.Add(this.buttonStart);
			this.Controls.Add(this.textBoxPort);
			this.Controls.Add(this.labelPort);
			this.Controls.Add(this.comboBoxProtocol);
			this.Controls.Add(this.labelProtocol);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "FormMain";
			this.Text = "WRC Server";
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
			this.ResumeLayout(false);

		}
		#endregion

		#region Form Events

		/// <summary>
		/// Loads the settings (defaults when there are none), the saved playlists and the current
		/// playlist.
		/// </summary>
		private void FormMain_Load(object sender, System.EventArgs e)
		{
			// Load gives null when there is no settings file, as DataTests checks after deleting
			// settings.xml, and the defaults are used then.
			Global.Settings = Settings.Load();
			if (Global.Settings == null)
				Global.Settings = Settings.Defaults;

			_playlists = PlaylistCollection.Load();
			if (_playlists == null)
				_playlists = new PlaylistCollection();

			// A path that does not name an existing file gives an empty playlist, because
			// WinampPlaylist returns early when File.Exists is false.
			_currentPlaylist = new WinampPlaylist(Global.Settings.LastPlaylistFile);

			this.comboBoxProtocol.SelectedItem = Global.Settings.Protocol;
			this.textBoxPort.Text = Global.Settings.Port;
			this.textBoxWinamp.Text = Global.Settings.WinampFullName;
			RefreshPlaylists();
		}

		private void FormMain_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Stops a running server when the window closes; when no server was started there is
			// nothing to stop.
			if (_server != null)
				_server.Stop();
		}

		/// <summary>
		/// Saves the settings and starts the server they name; pressed again, stops it.
		/// </summary>
		private void buttonStart_Click(object sender, System.EventArgs e)
		{
			// A running server makes this click a Stop: the server is stopped and dropped, and the
			// settings are not saved again.
			if (_server != null)
			{
				_server.Stop();
				_server = null;
				this.buttonStart.Text = "Start";
				return;
			}

			int port;
			// The port text is only checked to parse as an int; it is stored as text, and the
			// Bluetooth server does not use the parsed value.
			if (!int.TryParse(this.textBoxPort.Text, out port))
			{
				Utils.ErrorMessage("errorWrongPort");
				return;
			}

			// The settings are saved before the server is built, so the chosen values are kept
			// whatever Start later does.
			Global.Settings.Protocol = (ProtocolType) this.comboBoxProtocol.SelectedItem;
			Global.Settings.Port = this.textBoxPort.Text;
			Global.Settings.WinampFullName = this.textBoxWinamp.Text;
			Global.Settings.Save();

			// The Bluetooth server takes no port from this box; the Internet server listens on
			// every local address.
			if (Global.Settings.Protocol == ProtocolType.Bluetooth)
				_server = new BluetoothServer();
			else
				_server = new InternetServer(IPAddress.Any, port);

			// The events come from the server's thread.
			IServerEvents events = (IServerEvents) _server;
			// Handlers are attached before Start, so no connection or command can arrive before
			// they are in place.
			events.CommandReceived += new CommandReceivedEventHandler(server_CommandReceived);
			events.ClientConnected += new EventHandler(server_ClientConnected);
			events.ClientDisconnected += new EventHandler(server_ClientDisconnected);
			events.ServerStopped += new EventHandler(server_ServerStopped);

			_server.Start();
			this.buttonStart.Text = "Stop";
			this.labelStatus.Text = "Server started";
		}

		private void buttonAdd_Click(object sender, System.EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "Playlists (*.m3u)|*.m3u";
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;

				_playlists.Add(Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName);
				PlaylistsChanged();
			}
		}

		private void buttonEdit_Click(object sender, System.EventArgs e)
		{
			if (this.listBoxPlaylists.SelectedIndex < 0)
				return;

			// The dialog edits the selected entry in place, and only an OK result saves the
			// collection and refreshes the list.
			using (FormEditPlaylist form = new FormEditPlaylist(_playlists[this.listBoxPlaylists.SelectedIndex]))
			{
				if (form.ShowDialog(this) == DialogResult.OK)
					PlaylistsChanged();
			}
		}

		private void buttonDelete_Click(object sender, System.EventArgs e)
		{
			if (this.listBoxPlaylists.SelectedIndex < 0)
				return;

			// RefreshPlaylists then rebuilds the list box, so its indexes match the collection's
			// again.
			_playlists.Delete(this.listBoxPlaylists.SelectedIndex);
			PlaylistsChanged();
		}

		#endregion Form Events

		#region Server Events

		private Command server_CommandReceived(Command cmd)
		{
			// Runs on the server's thread; Manager gets the current playlist, the saved playlists
			// and ChangePlaylist to call when a client asks for another playlist.
			return Manager.Execute(cmd, _currentPlaylist, _playlists, new ChangePlaylistEventHandler(ChangePlaylist));
		}

		/// <summary>
		/// Each client that connects is sent the saved playlists once.
		/// </summary>
		private void server_ClientConnected(object sender, System.EventArgs e)
		{
			// Marking the collection changed makes the next GET_PLAYLISTS answer with the list
			// instead of the "Playlists not changed" error.
			_playlists.Changed = true;
			ShowStatus("Client connected");
		}

		private void server_ClientDisconnected(object sender, System.EventArgs e)
		{
			ShowStatus("Client disconnected");
		}

		private void server_ServerStopped(object sender, System.EventArgs e)
		{
			ShowStatus("Server stopped");
		}

		#endregion Server Events

		#region Methods

		/// <summary>
		/// Has Winamp load the saved playlist at index (a playlist named on its command line) and
		/// makes it the current one.
		/// </summary>
		private bool ChangePlaylist(int index)
		{
			string file = _playlists[index].file;

			// The path is quoted so that a path with spaces stays one argument; with
			// UseShellExecute false the configured executable is started directly.
			ProcessStartInfo info = new ProcessStartInfo(Global.Settings.WinampFullName, "\"" + file + "\"");
			info.UseShellExecute = false;
			Process.Start(info);

			// The new current playlist is read from the file, and the file is saved as
			// LastPlaylistFile so the next start opens it again.
			_currentPlaylist = new WinampPlaylist(file);
			Global.Settings.LastPlaylistFile = file;
			Global.Settings.Save();

			// Reports success once Process.Start returns; a start that fails throws instead.
			return true;
		}

		private void PlaylistsChanged()
		{
			// Changed makes clients receive the new list on their next request; the collection is
			// then saved and the list box rebuilt.
			_playlists.Changed = true;
			_playlists.Save();
			RefreshPlaylists();
		}

		private void RefreshPlaylists()
		{
			this.listBoxPlaylists.Items.Clear();
			// Item i shows _playlists[i].name, so SelectedIndex is the collection index used by
			// Edit and Delete.
			for (int i = 0; i < _playlists.Count; i++)
				this.listBoxPlaylists.Items.Add(_playlists[i].name);
		}

		/// <summary>
		/// Shows text in the status line from any thread.
		/// </summary>
		private void ShowStatus(string text)
		{
			// BeginInvoke queues the label change on the UI thread without blocking the server's
			// thread.
			this.BeginInvoke(new MethodInvoker(delegate { this.labelStatus.Text = text; }));
		}

		#endregion Methods
	}
}
