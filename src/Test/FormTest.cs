/*
 * Runs one interactive test in a window. It shows company-specific images, passes the operator's
 * button clicks to the Test object, and updates buttons, labels, the traffic light and an image
 * animation when the Test raises events. Handlers that are called off the UI thread re-run
 * themselves on the UI thread through the delegates at the end of the class. When the Test reports
 * the end of the run, Finish builds the protocol lines and shows them in a dialog. From there the
 * protocol is saved and this form closes, or the operator picks steps for another run. Handlers
 * are attached on Load before Test.Init and detached on closing after Test.Stop.
 */
using Bravibex.Classes;
using Bravibex.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Bravibex.Test
{
	public partial class FormTest : Form 
	{
		#region Private properties

		/// <summary>
		/// Supplied by the caller and kept for the form's lifetime; every handler reads from this
		/// instance or forwards to it.
		/// </summary>
		private readonly Test _test;

		#endregion

		#region Constructor

		public FormTest(Test test)
		{
			InitializeComponent();
			_test = test;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Lädt programmspezifische Ressourcen wie Bilder und Texte
		/// </summary>
		private void InitializeConstants()
		{
			Text = ResourceCollection.GetHeadline();
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

			BackgroundImage = ResourceCollection.GetBackgroundImage(_test.Company);
			// Initialize runs before the Red image is read on the next line, so the light starts
			// red with images set up for _test.Company.
			ResourceCollection.TrafficLight.Initialize(_test.Company);
			trafficLight.Image = ResourceCollection.TrafficLight.Red;
			pictureTextService.BackgroundImage = ResourceCollection.GetServiceProgram(_test.Company);
			pictureTextService.Visible = true;
			companyLogo.BackgroundImage = ResourceCollection.GetCompanyLogo(_test.Company);
			companyLogo.Visible = true;

			// Labels stay empty until the Test sends text through Test_LabelEvent.
			labelStep.Text = "";
			labelInfo.Text = "";
			labelResponse.Text = "";
			labelStepList.Text = "";
		}

		/// <summary>
		/// Ereignisse anmelden
		/// </summary>
		private void InitializeTest()
		{
			_test.ButtonChangePropertyEvent += Test_ButtonEvent;
			_test.LabelChangePropertyEvent += Test_LabelEvent;
			_test.TrafficLightEvent += Test_TrafficLightEvent;
			_test.PicturePathEvent += Test_PicturePathEvent;
			_test.FinishEvent += Test_FinishEvent;
		}

		/// <summary>
		/// Test für alle Stationen abgeschlossen
		/// Metode zeigt ein Form zum Protokolldruck
		/// </summary>
		private bool Finish()
		{
			// allSteps counts only OK and failed steps, never skipped ones. The OK and fail totals
			// are therefore measured against the steps actually run.
			uint allSteps = 0;
			int stepsOK = 0;
			int stepsFail = 0;
			int stepsSkip = 0;
			int index = 0;
			string protocolData;
			List<string> singleStepLogs = new List<string>();
			List<TestStep> failedSteps = new List<TestStep>();

			// Formular zum Protokolldruck öffnen
			FormProtocol formProtocol = new FormProtocol(_test.ProtocolHeadline, _test.ProtocolTemplatePath);
			// An owned form stays in front of this form and is minimized and closed together with
			// it.
			AddOwnedForm(formProtocol);

			// Protocol order is the head, then one line per step, then three summary lines.
			singleStepLogs.Add(_test.ProtocolHead);
			foreach (TestStep testStep in _test.Steps)
			{
				// The ",3" right-aligns the one-based step number in three characters, so the
				// first step shows as two spaces followed by 1.
				protocolData = $"{BasicResource.Str_Step,3} {index + 1,3} {testStep.Name}: {testStep.Result}";
				if (testStep.State == TestState.OK)
				{
					// OK
					stepsOK++;
					allSteps++;
				}
				else if (testStep.State == TestState.Skip)
				{
					// Übersprungen
					stepsSkip++;
					// Skipped steps show the skip text in place of their result.
					protocolData = $"{BasicResource.Str_Step,3} {index + 1,3} {testStep.Name}: {BasicResource.Str_Skip}";
				}
				else
				{
					// Fehler
					stepsFail++;
					allSteps++;
					failedSteps.Add(testStep);
				}
				
				singleStepLogs.Add(protocolData);
				index++;
			}

			// Zusammenfassung
			protocolData = $"{BasicResource.Str_Ok}: {stepsOK,3} of {allSteps,3}";
			singleStepLogs.Add(protocolData);
			protocolData = $"{BasicResource.Str_Fail}: {stepsFail,3} of {allSteps,3}";
			singleStepLogs.Add(protocolData);
			protocolData = $"{BasicResource.Str_Skip}: {stepsSkip,3} of {_test.Steps.Count,3}";
			singleStepLogs.Add(protocolData);

			formProtocol.SetProtocol(singleStepLogs);

			// Ampel in Formular einstellen
			if (stepsOK == allSteps)
			{
				formProtocol.trafficLight.Image = ResourceCollection.TrafficLight.Green;
			}
			if (stepsSkip > 0)
			{
				formProtocol.trafficLight.Image = ResourceCollection.TrafficLight.RedYellow;
			}
			if (stepsFail > 0)
			{
				formProtocol.trafficLight.Image = ResourceCollection.TrafficLight.Red;
			}
			// Formular anzeigen
			var formResult = formProtocol.ShowDialog();
			// Save needs only the protocol lines and the template, not the closed form.
			formProtocol.Dispose();
			// OK is the only result that saves the protocol and returns true; Test_FinishEvent
			// then closes this form.
			if (formResult == DialogResult.OK)
			{
				// Es wird eine Testfahrt durchgeführt => ein Protokoll-Dokument muss generiert werden
				formProtocol.Save(_test.ProtokolSavePath);
				return true;
			}
			// On Retry, failed and skipped steps are preselected for a new run and passed steps
			// are deselected. Any other dialog result falls through to false.
			if (formResult == DialogResult.Retry)
			{
				// Nochmal testen
				foreach (TestStep testStep in _test.Steps)
				{
					// Only OK counts as passed here, so skipped steps are selected again together
					// with failed ones.
					if(testStep.State == TestState.OK)
					{
						// nur die fehlerhafte Stationen ist relevanten
						testStep.Selected = false;
					}
					else
					{
						testStep.Selected = true;
					}
				}
				// Formular zur Stationwahl öffnen
				FormStepSelector formStepSelector = new FormStepSelector(_test.Steps);
				// Test.Init runs only if the operator confirms the selection; cancelling leaves
				// the Test as it was.
				if (formStepSelector.ShowDialog(this) == DialogResult.OK)
				{
					_test.Init();
				}
				formStepSelector.Dispose();
			}
			// The form stays open for a retry or a cancelled protocol dialog.
			return false;
		}

		#endregion

		#region Form events

		/// <summary>
		/// Festlegung der Framegrösse und Lage der Steuerelemente vor der Initialisierung des Steuerelements
		/// </summary>
		private void FormTest_Load(object sender, EventArgs e)
		{
			// Fixed pixel sizes and positions replace the values from the resources. With
			// AutoScaleMode set to None, these sizes are not scaled for screen DPI.
			Size = new Size(1315, 782);
			buttonBack.Width = 180;
			buttonBack.Height = 28;
			buttonBack.Location = new Point(432, 673);
			buttonStart.Width = 180;
			buttonStart.Height = 28;
			buttonStart.Location = new Point(629, 673);
			buttonForward.Width = 180;
			buttonForward.Height = 28;
			buttonForward.Location = new Point(826, 673);
			pictureTextService.Width = 248;
			pictureTextService.Height = 138;
			pictureTextService.Location = new Point(38, 35);
			companyLogo.Width = 251;
			companyLogo.Height = 101;
			companyLogo.Location = new Point(1025, 48);
			trafficLight.Width = 72;
			trafficLight.Height = 200;
			trafficLight.Location = new Point(1110, 208);
			animImage.Width = 731;
			animImage.Height = 479;
			animImage.Location = new Point(290, 36);
			buttonFail.Width = 87;
			buttonFail.Height = 28;
			buttonFail.Location = new Point(919, 637);
			buttonOk.Width = 87;
			buttonOk.Height = 28;
			buttonOk.Location = new Point(826, 637);
			labelStep.Location = new Point(53, 470);
			labelInfo.Location = new Point(53, 521);
			labelResponse.Location = new Point(53, 563);
			FormBorderStyle = FormBorderStyle.Sizable;

			try
			{
				InitializeConstants();
				DoubleBuffered = true;
				// Handlers are attached before Test.Init, so any event Init raises already reaches
				// the controls.
				InitializeTest();
				buttonStart.Show();
				_test.Init();
			}
			catch (Exception ex)
			{
				// Fehler anzeigen und Anwendung beenden
				MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Any exception during setup, including missing company resources, shows its
				// message and ends the whole application.
				Application.Exit();
			}
		}

		/// <summary>
		/// Beenden der Anwendung 
		/// Programm führt bereits ein Eventabmeldung aus, wenn Programm wohl noch läuft
		/// </summary>
		private void FormTest_Closing(object sender, EventArgs e)
		{
			// Stop runs while the handlers are still attached, so events raised during stopping
			// still reach this form. The handlers are detached afterwards.
			_test.Stop();
			_test.ButtonChangePropertyEvent -= Test_ButtonEvent;
			_test.LabelChangePropertyEvent -= Test_LabelEvent;
			_test.TrafficLightEvent -= Test_TrafficLightEvent;
			_test.PicturePathEvent -= Test_PicturePathEvent;
			_test.FinishEvent -= Test_FinishEvent;
			animImage.StopAnim();
			animImage.ClearImageList();
		}

		/// <summary>
		/// In der aktuellen Station vorwärts blätern
		/// </summary>
		private void ButtonForward_Click(object sender, EventArgs e)
		{
			// The click handlers only report which button was pressed; the Test decides what each
			// press means in the current step.
			_test.ButtonClick(TestButton.Forward);
		}

		/// <summary>
		/// In der aktuellen Station zurückblättern
		/// </summary>
		private void ButtonBack_Click(object sender, EventArgs e)
		{
			_test.ButtonClick(TestButton.Back);
		}

		/// <summary>
		/// Die Station mit überprüfung abschließen
		/// </summary>
		private void ButtonOk_Click(object sender, EventArgs e)
		{
			_test.ButtonClick(TestButton.OK);
		}

		/// <summary>
		///  Testvorgang als "NOK" abschließen
		/// </summary>
		private void ButtonFail_Click(object sender, EventArgs e)
		{
			_test.ButtonClick(TestButton.Fail);
		}

		/// <summary>
		///  Testvorgang starten oder abbrechen
		/// </summary>
		private void ButtonStart_Click(object sender, EventArgs e)
		{
			_test.ButtonClick(TestButton.StartStop);
		}

		/// <summary>
		///  Nur einzelne Stationen vom Test durchführen
		/// </summary>
		private void StepSelectorToolStripMenuItem_Click(object sender, EventArgs e)
		{
			FormStepSelector formStepSelector = new FormStepSelector(_test.Steps);
			if(formStepSelector.ShowDialog() == DialogResult.OK)
			{
				_test.Init();
			}
			formStepSelector.Dispose();
		}

		#endregion

		#region Events from Test

		private void Test_ButtonEvent(TestButton button, ControlProperty property, object obj)
		{
			// A button value that matches no case falls back to buttonStart.
			Button btn = buttonStart;
			switch (button)
			{
				case TestButton.StartStop: btn = buttonStart; break;
				case TestButton.Forward: btn = buttonForward; break;
				case TestButton.Back: btn = buttonBack; break;
				case TestButton.OK: btn = buttonOk; break;
				case TestButton.Fail: btn = buttonFail; break;
			}

			// Test events may arrive on another thread. The call is re-entered on the UI thread
			// with the same arguments, without waiting: Stop holds the UI thread until the step's
			// continuation, which raises these button changes, has ended.
			if (btn.InvokeRequired)
			{
				ButtonDelegate d = Test_ButtonEvent;
				btn.BeginInvoke(d, new object[] { button, property, obj });
			}
			else
			{
				// obj must be a string for Text and a bool for the other two properties, or the
				// cast throws InvalidCastException. A property value that matches no case changes
				// nothing.
				switch (property)
				{
					case ControlProperty.Text: btn.Text = (string)obj; return;
					case ControlProperty.EnabelDisable: btn.Enabled = (bool)obj; return;
					case ControlProperty.ShowHide: btn.Visible = (bool)obj; return;
				}
			}
		}

		private void Test_FinishEvent()
		{
			// Finish blocks on its dialogs. The form closes only when the protocol was confirmed
			// and saved.
			if(Finish())
			{
				Close();
			}
		}

		private void Test_PicturePathEvent(string picturePath)
		{
			// Eine Animation von Bildern ablaufen lassen
			if (animImage.InvokeRequired)
			{
				PicturePathDelegate d = Test_PicturePathEvent;
				// Unlike the button handler, this waits until the UI thread has finished loading
				// the images.
				animImage.Invoke(d, new object[] { picturePath });
			}
			else
			{
				animImage.StopAnim();
				animImage.ClearImageList();
				// If the folder is missing, the old images are still cleared and the animation
				// starts with an empty list. Files are added in the order Directory.GetFiles
				// returns them, which is not guaranteed to be sorted.
				if (Directory.Exists(picturePath))
				{
					foreach (string file in Directory.GetFiles(picturePath))
					{
						animImage.AddImage(file);
					}
				}
				animImage.StartAnim();
			}
		}

		private void Test_TrafficLightEvent(TestTrafficLight lightColor)
		{
			if (trafficLight.InvokeRequired)
			{
				TrafficLightDelegate d = Test_TrafficLightEvent;
				trafficLight.Invoke(d, new object[] { lightColor });
			}
			else
			{
				// A colour that matches no case leaves the current image unchanged.
				switch (lightColor)
				{
					case TestTrafficLight.Red:
						trafficLight.Image = ResourceCollection.TrafficLight.Red;
						break;
					
					case TestTrafficLight.RedYellow:
						trafficLight.Image = ResourceCollection.TrafficLight.RedYellow;
						break;
					
					case TestTrafficLight.Green:
						trafficLight.Image = ResourceCollection.TrafficLight.Green;
						break;
				}
			}
		}

		/// <summary>
		/// Anzeige im Parameter-Label ändern
		/// </summary>
		private void Test_LabelEvent(TestLabel label, ControlProperty property, object obj)
		{
			// labelStep is the fallback when the label value matches no case; the property
			// handling works the same as for buttons.
			Label lbl = labelStep;
			switch (label)
			{
				case TestLabel.Name: lbl = labelStep; break;
				case TestLabel.Info: lbl = labelInfo; break;
				case TestLabel.Response: lbl = labelResponse; break;
				case TestLabel.StepList: lbl = labelStepList; break;
			}

			if (lbl.InvokeRequired)
			{
				LabelDelegate d = Test_LabelEvent;
				lbl.Invoke(d, new object[] { label, property, obj });
			}
			else
			{
				switch (property)
				{
					case ControlProperty.Text: lbl.Text = (string)obj; return;
					case ControlProperty.EnabelDisable: lbl.Enabled = (bool)obj; return;
					case ControlProperty.ShowHide: lbl.Visible = (bool)obj; return;
				}
			}
		} 

		#endregion

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			// components can be null when no designer component was created that needs disposing.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private IContainer components;
		private Button buttonBack;
		private Button buttonForward;
		private PictureBox trafficLight;
		private Label labelStep;
		private Label labelInfo;
		private Bravibex.Controls.AnimImage animImage;
		private Button buttonOk;
		private Button buttonFail;
		private Button buttonStart;
		private Label labelResponse;
		private PictureBox companyLogo;
		private PictureBox pictureTextService;
		private MenuStrip menuStripSteps;
		private ToolStripMenuItem stepSelectorToolStripMenuItem;
		private Panel redLine;
		private Label labelStepList;

		/// <summary>
		/// ApplyResources loads the layout and texts from the form's resources, but FormTest_Load
		/// later overrides many of these sizes and positions.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(FormTest));
			this.buttonBack = new System.Windows.Forms.Button();
			this.buttonForward = new System.Windows.Forms.Button();
			this.trafficLight = new System.Windows.Forms.PictureBox();
			this.labelStep = new System.Windows.Forms.Label();
			this.labelInfo = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonFail = new System.Windows.Forms.Button();
			this.buttonStart = new System.Windows.Forms.Button();
			this.labelResponse = new System.Windows.Forms.Label();
			this.companyLogo = new System.Windows.Forms.PictureBox();
			this.pictureTextService = new System.Windows.Forms.PictureBox();
			this.menuStripSteps = new System.Windows.Forms.MenuStrip();
			this.stepSelectorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.redLine = new System.Windows.Forms.Panel();
			this.animImage = new Bravibex.Controls.AnimImage();
			this.labelStepList = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.trafficLight)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.companyLogo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureTextService)).BeginInit();
			this.menuStripSteps.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonBack
			// 
			resources.ApplyResources(this.buttonBack, "buttonBack");
			this.buttonBack.Name = "buttonBack";
			this.buttonBack.UseVisualStyleBackColor = true;
			this.buttonBack.Click += new System.EventHandler(this.ButtonBack_Click);
			// 
			// buttonForward
			// 
			resources.ApplyResources(this.buttonForward, "buttonForward");
			this.buttonForward.Name = "buttonForward";
			this.buttonForward.UseVisualStyleBackColor = true;
			this.buttonForward.Click += new System.EventHandler(this.ButtonForward_Click);
			// 
			// trafficLight
			// 
			resources.ApplyResources(this.trafficLight, "trafficLight");
			this.trafficLight.Name = "trafficLight";
			this.trafficLight.TabStop = false;
			// 
			// labelStep
			// 
			resources.ApplyResources(this.labelStep, "labelStep");
			this.labelStep.BackColor = System.Drawing.Color.Transparent;
			this.labelStep.Name = "labelStep";
			// 
			// labelInfo
			// 
			resources.ApplyResources(this.labelInfo, "labelInfo");
			this.labelInfo.BackColor = System.Drawing.Color.Transparent;
			this.labelInfo.Name = "labelInfo";
			// 
			// buttonOk
			// 
			resources.ApplyResources(this.buttonOk, "buttonOk");
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseVisualStyleBackColor = true;
			this.buttonOk.Click += new System.EventHandler(this.ButtonOk_Click);
			// 
			// buttonFail
			// 
			resources.ApplyResources(this.buttonFail, "buttonFail");
			this.buttonFail.Name = "buttonFail";
			this.buttonFail.UseVisualStyleBackColor = true;
			this.buttonFail.Click += new System.EventHandler(this.ButtonFail_Click);
			// 
			// buttonStart
			// 
			resources.ApplyResources(this.buttonStart, "buttonStart");
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.UseVisualStyleBackColor = true;
			this.buttonStart.Click += new System.EventHandler(this.ButtonStart_Click);
			// 
			// labelResponse
			// 
			resources.ApplyResources(this.labelResponse, "labelResponse");
			this.labelResponse.BackColor = System.Drawing.Color.Transparent;
			this.labelResponse.Name = "labelResponse";
			// 
			// companyLogo
			// 
			resources.ApplyResources(this.companyLogo, "companyLogo");
			this.companyLogo.BackColor = System.Drawing.Color.Transparent;
			this.companyLogo.Name = "companyLogo";
			this.companyLogo.TabStop = false;
			// 
			// pictureTextService
			// 
			this.pictureTextService.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.pictureTextService, "pictureTextService");
			this.pictureTextService.Name = "pictureTextService";
			this.pictureTextService.TabStop = false;
			// 
			// menuStripSteps
			// 
			this.menuStripSteps.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.menuStripSteps.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.stepSelectorToolStripMenuItem});
			resources.ApplyResources(this.menuStripSteps, "menuStripSteps");
			this.menuStripSteps.Name = "menuStripSteps";
			// 
			// stepSelectorToolStripMenuItem
			// 
			resources.ApplyResources(this.stepSelectorToolStripMenuItem, "stepSelectorToolStripMenuItem");
			this.stepSelectorToolStripMenuItem.Name = "stepSelectorToolStripMenuItem";
			this.stepSelectorToolStripMenuItem.Click += new System.EventHandler(this.StepSelectorToolStripMenuItem_Click);
			// 
			// redLine
			// 
			resources.ApplyResources(this.redLine, "redLine");
			this.redLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(29)))), ((int)(((byte)(19)))));
			this.redLine.Name = "redLine";
			// 
			// animImage
			// 
			resources.ApplyResources(this.animImage, "animImage");
			this.animImage.BackColor = System.Drawing.Color.Transparent;
			this.animImage.Name = "animImage";
			this.animImage.StartIndex = -1;
			this.animImage.StopIndex = -1;
			// 
			// labelStepList
			// 
			resources.ApplyResources(this.labelStepList, "labelStepList");
			this.labelStepList.BackColor = System.Drawing.Color.Transparent;
			this.labelStepList.Name = "labelStepList";
			// 
			// FormTest
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.labelStepList);
			this.Controls.Add(this.redLine);
			this.Controls.Add(this.menuStripSteps);
			this.Controls.Add(this.pictureTextService);
			this.Controls.Add(this.companyLogo);
			this.Controls.Add(this.trafficLight);
			this.Controls.Add(this.labelResponse);
			this.Controls.Add(this.buttonStart);
			this.Controls.Add(this.buttonFail);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.labelStep);
			this.Controls.Add(this.buttonForward);
			this.Controls.Add(this.buttonBack);
			this.Controls.Add(this.animImage);
			this.MainMenuStrip = this.menuStripSteps;
			this.Name = "FormTest";
			this.TransparencyKey = System.Drawing.Color.Fuchsia;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormTest_Closing);
			this.Load += new System.EventHandler(this.FormTest_Load);
			((System.ComponentModel.ISupportInitialize)(this.trafficLight)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.companyLogo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureTextService)).EndInit();
			this.menuStripSteps.ResumeLayout(false);
			this.menuStripSteps.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Each delegate matches its handler's signature, so Invoke or BeginInvoke can call the
		/// handler again on the UI thread with the same arguments.
		/// </summary>
		private delegate void ButtonDelegate(TestButton button, ControlProperty property, object obj);
		private delegate void PicturePathDelegate(string picturePath);
		private delegate void TrafficLightDelegate(TestTrafficLight trafficLight);
		private delegate void LabelDelegate(TestLabel label, ControlProperty property, object obj);

		#endregion

	}
}
