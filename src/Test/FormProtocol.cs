using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Bravibex.Properties;

namespace Bravibex.Test
{
	/// <summary>
	/// Shows the protocol lines of a finished test with its traffic light. OK means save the
	/// protocol, Retry means test again.
	/// </summary>
	public class FormProtocol : Form
	{
		private readonly string _headline;
		private readonly string _templatePath;
		private List<string> _protocol = new List<string>();

		public FormProtocol(string headline, string templatePath)
		{
			InitializeComponent();
			_headline = headline;
			_templatePath = templatePath;
			Text = headline;
			labelHeadline.Text = headline;
		}

		public void SetProtocol(List<string> protocol)
		{
			// The list is kept by reference. Changes the caller makes afterwards reach the saved
			// file but not the list box.
			_protocol = protocol;
			listProtocol.Items.Clear();
			listProtocol.Items.AddRange(protocol.ToArray());
		}

		/// <summary>
		/// Writes the template to path with {Headline}, {Date} and {Protocol} replaced by the
		/// headline, the current date and the protocol lines.
		/// </summary>
		public void Save(string path)
		{
			// Each placeholder is replaced wherever it occurs, using the local clock for the date.
			// Lines are joined with the platform newline, and an empty protocol leaves nothing in
			// place of its placeholder.
			string document = File.ReadAllText(_templatePath)
				.Replace("{Headline}", _headline)
				.Replace("{Date}", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
				.Replace("{Protocol}", string.Join(Environment.NewLine, _protocol));
			File.WriteAllText(path, document);
		}

		private Label labelHeadline;
		private ListBox listProtocol;
		/// <summary>
		/// Public so the caller can set the light image. Its size matches the 72 x 200 TrafficLight
		/// bitmaps.
		/// </summary>
		public PictureBox trafficLight;
		private Button buttonOk;
		private Button buttonRetry;
		private Button buttonCancel;

		private void InitializeComponent()
		{
			this.labelHeadline = new System.Windows.Forms.Label();
			this.listProtocol = new System.Windows.Forms.ListBox();
			this.trafficLight = new System.Windows.Forms.PictureBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonRetry = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.trafficLight)).BeginInit();
			this.SuspendLayout();
			// 
			// labelHeadline
			// 
			this.labelHeadline.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
			this.labelHeadline.Location = new System.Drawing.Point(12, 9);
			this.labelHeadline.Name = "labelHeadline";
			this.labelHeadline.Size = new System.Drawing.Size(560, 25);
			// 
			// listProtocol
			// 
			this.listProtocol.Font = new System.Drawing.Font("Courier New", 9F);
			this.listProtocol.Location = new System.Drawing.Point(12, 40);
			this.listProtocol.Name = "listProtocol";
			this.listProtocol.Size = new System.Drawing.Size(470, 300);
			// 
			// trafficLight
			// 
			this.trafficLight.Location = new System.Drawing.Point(495, 40);
			this.trafficLight.Name = "trafficLight";
			this.trafficLight.Size = new System.Drawing.Size(72, 200);
			this.trafficLight.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(245, 352);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(100, 28);
			this.buttonOk.Text = BasicResource.Str_Ok;
			// 
			// buttonRetry
			// 
			this.buttonRetry.DialogResult = System.Windows.Forms.DialogResult.Retry;
			this.buttonRetry.Location = new System.Drawing.Point(356, 352);
			this.buttonRetry.Name = "buttonRetry";
			this.buttonRetry.Size = new System.Drawing.Size(100, 28);
			this.buttonRetry.Text = BasicResource.Str_Retry;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(467, 352);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(100, 28);
			this.buttonCancel.Text = BasicResource.Str_Cancel;
			// 
			// FormProtocol
			// 
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(584, 392);
			this.Controls.Add(this.labelHeadline);
			this.Controls.Add(this.listProtocol);
			this.Controls.Add(this.trafficLight);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonRetry);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormProtocol";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			((System.ComponentModel.ISupportInitialize)(this.trafficLight)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
