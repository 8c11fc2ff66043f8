/*
 * Dialog for editing one playlist entry. It shows the entry's name in an editable box and its file
 * in a read-only box, and on Ok writes the new name back into the entry object it was given.
 * Cancel closes through the designer's DialogResult.Cancel and leaves the entry untouched.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using VelroVel.WRC.Lib;
using VelroVel.WRC.WRCServer.Data;

namespace VelroVel.WRC.WRCServer.Forms
{
	public class FormEditPlaylist : System.Windows.Forms.Form
	{
		PlaylistCollectionEntry _entry;

		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.TextBox textBoxName;
		private System.Windows.Forms.Label labelFile;
		private System.Windows.Forms.TextBox textBoxFile;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The entry is edited in place, so the caller's object changes as soon as Ok is accepted.
		/// </summary>
		public FormEditPlaylist(PlaylistCollectionEntry entry)
		{
			InitializeComponent();

			this.Icon = MainResources.Images["wrc.ico"];

			_entry = entry;

			this.textBoxName.Text = entry.name;
			this.textBoxFile.Text = entry.file;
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
			this.labelName = new System.Windows.Forms.Label();
			this.textBoxName = new System.Windows.Forms.TextBox();
			this.labelFile = new System.Windows.Forms.Label();
			this.textBoxFile = new System.Windows.Forms.TextBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelName
			// 
			this.labelName.Location = new System.Drawing.Point(8, 8);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(64, 16);
			this.labelName.TabIndex = 0;
			this.labelName.Text = "Name";
			// 
			// textBoxName
			// 
			this.textBoxName.Location = new System.Drawing.Point(8, 24);
			this.textBoxName.Name = "textBoxName";
			this.textBoxName.Size = new System.Drawing.Size(288, 20);
			this.textBoxName.TabIndex = 1;
			this.textBoxName.Text = "";
			// 
			// labelFile
			// 
			this.labelFile.Location = new System.Drawing.Point(8, 56);
			this.labelFile.Name = "labelFile";
			this.labelFile.Size = new System.Drawing.Size(100, 16);
			this.labelFile.TabIndex = 2;
			this.labelFile.Text = "File";
			// 
			// textBoxFile
			// 
			this.textBoxFile.Location = new System.Drawing.Point(8, 72);
			this.textBoxFile.Name = "textBoxFile";
			this.textBoxFile.ReadOnly = true;
			this.textBoxFile.Size = new System.Drawing.Size(288, 20);
			this.textBoxFile.TabIndex = 3;
			this.textBoxFile.Text = "";
			// 
			// buttonOk
			// 
			this.buttonOk.Location = new System.Drawing.Point(72, 104);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.TabIndex = 4;
			this.buttonOk.Text = "Ok";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(168, 104);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 5;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormEditPlaylist
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(312, 142);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.textBoxFile);
			this.Controls.Add(this.textBoxName);
			this.Controls.Add(this.labelFile);
			this.Controls.Add(this.labelName);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormEditPlaylist";
			this.ShowInTaskbar = false;
			this.Text = "Edit playlist";
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			// Validate form
			if (this.textBoxName.Text == string.Empty)
			{
				// Returning before DialogResult is set keeps the dialog open and leaves the entry
				// unchanged.
				Utils.ErrorMessage("errorEmptyName");
				return;
			}

			// Apply changes
			_entry.name = this.textBoxName.Text;

			// Finish
			this.DialogResult = DialogResult.OK;
		}
	}
}
