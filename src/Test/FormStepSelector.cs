using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Bravibex.Properties;

namespace Bravibex.Test
{
	/// <summary>
	/// Lists the steps with their selection checked; OK writes the checks back to the steps,
	/// Cancel leaves them as they were.
	/// </summary>
	public class FormStepSelector : Form
	{
		private readonly List<TestStep> _steps;

		public FormStepSelector(List<TestStep> steps)
		{
			InitializeComponent();
			_steps = steps;
			foreach (TestStep step in steps)
			{
				// Item i stands for _steps[i], and ButtonOk_Click relies on that. Items must
				// therefore never be sorted, inserted or removed.
				checkedListSteps.Items.Add(step.Name, step.Selected);
			}
		}

		private void ButtonOk_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < _steps.Count; i++)
			{
				_steps[i].Selected = checkedListSteps.GetItemChecked(i);
			}
		}

		private CheckedListBox checkedListSteps;
		private Button buttonOk;
		private Button buttonCancel;

		private void InitializeComponent()
		{
			this.checkedListSteps = new System.Windows.Forms.CheckedListBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// checkedListSteps
			// 
			this.checkedListSteps.CheckOnClick = true;
			this.checkedListSteps.Location = new System.Drawing.Point(12, 12);
			this.checkedListSteps.Name = "checkedListSteps";
			this.checkedListSteps.Size = new System.Drawing.Size(360, 304);
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(216, 326);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 25);
			this.buttonOk.Text = BasicResource.Str_Ok;
			this.buttonOk.Click += new System.EventHandler(this.ButtonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(297, 326);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 25);
			this.buttonCancel.Text = BasicResource.Str_Cancel;
			// 
			// FormStepSelector
			// 
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(384, 361);
			this.Controls.Add(this.checkedListSteps);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormStepSelector";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = BasicResource.Str_Step;
			this.ResumeLayout(false);
		}
	}
}
