using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace MorrowindPatch
{
	public class PatchForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox tbPath;
		private System.Windows.Forms.Button bBrowse;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bOK;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
    
		public PatchForm(string InitPath)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Fill in path
			this.tbPath.Text = InitPath;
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
			this.tbPath = new TextBox();
			this.bBrowse = new Button();
			this.bCancel = new Button();
			this.bOK = new Button();
			this.folderBrowserDialog = new FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// tbPath
			// 
			this.tbPath.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
			this.tbPath.Location = new Point(12, 12);
			this.tbPath.Name = "tbPath";
			this.tbPath.Size = new Size(188, 20);
			this.tbPath.TabIndex = 0;
			// 
			// bBrowse
			// 
			this.bBrowse.Anchor = AnchorStyles.Right | AnchorStyles.Top;
			this.bBrowse.Location = new Point(206, 12);
			this.bBrowse.Name = "bBrowse";
			this.bBrowse.Size = new Size(75, 20);
			this.bBrowse.TabIndex = 1;
			this.bBrowse.Text = "Browse";
			this.bBrowse.Click += new EventHandler(this.bBrowse_Click);
			// 
			// bCancel
			// 
			this.bCancel.Location = new Point(12, 38);
			this.bCancel.Name = "bCancel";
			this.bCancel.Size = new Size(75, 20);
			this.bCancel.TabIndex = 2;
			this.bCancel.Text = "Cancel";
			this.bCancel.Click += new EventHandler(this.bCancel_Click);
			// 
			// bOK
			// 
			this.bOK.Location = new Point(93, 38);
			this.bOK.Name = "bOK";
			this.bOK.Size = new Size(75, 20);
			this.bOK.TabIndex = 3;
			this.bOK.Text = "OK";
			this.bOK.Click += new EventHandler(this.bOK_Click);
			// 
			// folderBrowserDialog
			// 
			this.folderBrowserDialog.Description = "Select root morrowind folder";
			this.folderBrowserDialog.ShowNewFolderButton = false;
			// 
			// PatchForm
			// 
			this.ClientSize = new Size(293, 70);
			this.Controls.Add(this.bOK);
			this.Controls.Add(this.bCancel);
			this.Controls.Add(this.bBrowse);
			this.Controls.Add(this.tbPath);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "PatchForm";
			this.Text = "Morrowind 1.7 patch";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void bCancel_Click(object sender, System.EventArgs e)
		{
			// Close form
			this.Close();
		}

		private void bBrowse_Click(object sender, System.EventArgs e)
		{
			if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				// if folder is selected, update textbox
				this.tbPath.Text = this.folderBrowserDialog.SelectedPath;
			}
		}

		private void bOK_Click(object sender, System.EventArgs e)
		{
			string path = this.tbPath.Text;

			// check that folder exists
			try 
			{
				// Directory.Exists returns false for an empty or malformed path, so a blank box
				// also ends at this message.
				if (!System.IO.Directory.Exists(path))
				{
					throw new Exception();
				}
			}
			catch 
			{
				MessageBox.Show("Illegal directory selected");
				return;
			}

			// check that morrowind.exe exist in that folder
			if (!File.Exists(path+@"\Morrowind.exe"))
			{
				MessageBox.Show("Morrowind is not installed in that directory", "Error");
				return;
			}

			// An existing backup stops the run, so an earlier backup is never overwritten. It must
			// be removed before patching again.
			if (File.Exists(path+@"\Morrowind.exe.upb"))
			{
				// dont do anything, backup file already exists
				MessageBox.Show("Could not create backup file; file already exists", "Error");
				return;	
			}
			FileVersionInfo mwFileVerInf = FileVersionInfo.GetVersionInfo(path+@"\Morrowind.exe");
			// Only the minor part is compared, so any version whose minor number is 6 passes.
			if (mwFileVerInf.FileMinorPart != 6) // Dont know if FileVersion is best way to do this
			{
				// dont do anything, morrowind isnt version 1.6
				MessageBox.Show("This patch requires morrowind 1.6", "Error");
				return;
			}
			
			// The copy is made before the file is opened for writing, so the backup holds the
			// unpatched bytes.
			try 
			{
				// create backup file
				File.Copy(path+@"\Morrowind.exe", path+@"\Morrowind.exe.upb");
				//for opening morrowind exe for writing extracted data
				BinaryWriter bWriter = new BinaryWriter(File.Open(path+@"\Morrowind.exe",FileMode.Open));

				// apply patch
				foreach (Patch p in Program.patches)
				{
					// Seek from beginning of file
					bWriter.Seek((int)(p.StartPos-8),SeekOrigin.Begin);
					// Patches are written in list order, so a later patch overlapping an earlier
					// one overwrites its bytes.
					for (int i=0; i<p.Code.Length;i++)
					{
						bWriter.Write(p.Code[i]);
					}
				}
				// close file
				bWriter.Close();

			}
			catch
			{
				// If the copy succeeded before the failure, the backup remains and blocks a later
				// run at the backup check.
				MessageBox.Show("Error applying patch", "Error");
				return;
			}

			MessageBox.Show("Patch sucessfully applied", "Done");
			
			// if patch is sucessfully applied, close form
			this.Close();
		}
	}


}
