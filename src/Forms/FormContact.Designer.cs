namespace Bravibex.Forms
{
    partial class FormContact
    {
        private System.Windows.Forms.Label LabelEMail;
        private System.Windows.Forms.Label LabelPhoneHome;
        private System.Windows.Forms.Label LabelPhoneMobile;
        private System.Windows.Forms.Label LabelStreet;
        private System.Windows.Forms.Label LabelCity;
        private System.Windows.Forms.Label LabelPhoneBusiness;
        private System.Windows.Forms.Label LabelState;
        private System.Windows.Forms.Label LabelZIP;
        private System.Windows.Forms.Label LabelCountry;
        private System.Windows.Forms.Label LabelNotes;
        private System.Windows.Forms.RichTextBox RichTextBoxNotes;
        private System.Windows.Forms.Label LabelFirstName;
        private System.Windows.Forms.Label LabelLastName;
        private System.Windows.Forms.Label LabelTitle;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.ComboBox comboBoxCountry;
        private System.Windows.Forms.ComboBox comboBoxZIP;
        private System.Windows.Forms.ComboBox comboBoxState;
        private System.Windows.Forms.ComboBox comboBoxCity;
        private System.Windows.Forms.ComboBox comboBoxStreet;
        private System.Windows.Forms.ComboBox comboBoxPhoneMobile;
        private System.Windows.Forms.ComboBox comboBoxPhoneBusiness;
        private System.Windows.Forms.ComboBox comboBoxPhoneHome;
        private System.Windows.Forms.ComboBox comboBoxEMail;
        private System.Windows.Forms.ComboBox comboBoxLastName;
        private System.Windows.Forms.ComboBox comboBoxFirstName;
        private System.Windows.Forms.ComboBox comboBoxTitle;
        private System.Windows.Forms.ComboBox comboBoxContactID;
        private System.Windows.Forms.Label labelContactID;
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormContact));
            this.LabelEMail = new System.Windows.Forms.Label();
            this.LabelPhoneHome = new System.Windows.Forms.Label();
            this.LabelPhoneMobile = new System.Windows.Forms.Label();
            this.LabelStreet = new System.Windows.Forms.Label();
            this.LabelCity = new System.Windows.Forms.Label();
            this.LabelPhoneBusiness = new System.Windows.Forms.Label();
            this.LabelState = new System.Windows.Forms.Label();
            this.LabelZIP = new System.Windows.Forms.Label();
            this.LabelCountry = new System.Windows.Forms.Label();
            this.LabelNotes = new System.Windows.Forms.Label();
            this.RichTextBoxNotes = new System.Windows.Forms.RichTextBox();
            this.LabelFirstName = new System.Windows.Forms.Label();
            this.LabelLastName = new System.Windows.Forms.Label();
            this.LabelTitle = new System.Windows.Forms.Label();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.comboBoxCountry = new System.Windows.Forms.ComboBox();
            this.comboBoxZIP = new System.Windows.Forms.ComboBox();
            this.comboBoxState = new System.Windows.Forms.ComboBox();
            this.comboBoxCity = new System.Windows.Forms.ComboBox();
            this.comboBoxStreet = new System.Windows.Forms.ComboBox();
            this.comboBoxPhoneMobile = new System.Windows.Forms.ComboBox();
            this.comboBoxPhoneBusiness = new System.Windows.Forms.ComboBox();
            this.comboBoxPhoneHome = new System.Windows.Forms.ComboBox();
            this.comboBoxEMail = new System.Windows.Forms.ComboBox();
            this.comboBoxLastName = new System.Windows.Forms.ComboBox();
            this.comboBoxFirstName = new System.Windows.Forms.ComboBox();
            this.comboBoxTitle = new System.Windows.Forms.ComboBox();
            this.comboBoxContactID = new System.Windows.Forms.ComboBox();
            this.labelContactID = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LabelEMail
            // 
            resources.ApplyResources(this.LabelEMail, "LabelEMail");
            this.LabelEMail.Name = "LabelEMail";
            // 
            // LabelPhoneHome
            // 
            resources.ApplyResources(this.LabelPhoneHome, "LabelPhoneHome");
            this.LabelPhoneHome.Name = "LabelPhoneHome";
            // 
            // LabelPhoneMobile
            // 
            resources.ApplyResources(this.LabelPhoneMobile, "LabelPhoneMobile");
            this.LabelPhoneMobile.Name = "LabelPhoneMobile";
            // 
            // LabelStreet
            // 
            resources.ApplyResources(this.LabelStreet, "LabelStreet");
            this.LabelStreet.Name = "LabelStreet";
            // 
            // LabelCity
            // 
            resources.ApplyResources(this.LabelCity, "LabelCity");
            this.LabelCity.Name = "LabelCity";
            // 
            // LabelPhoneBusiness
            // 
            resources.ApplyResources(this.LabelPhoneBusiness, "LabelPhoneBusiness");
            this.LabelPhoneBusiness.Name = "LabelPhoneBusiness";
            // 
            // LabelState
            // 
            resources.ApplyResources(this.LabelState, "LabelState");
            this.LabelState.Name = "LabelState";
            // 
            // LabelZIP
            // 
            resources.ApplyResources(this.LabelZIP, "LabelZIP");
            this.LabelZIP.Name = "LabelZIP";
            // 
            // LabelCountry
            // 
            resources.ApplyResources(this.LabelCountry, "LabelCountry");
            this.LabelCountry.Name = "LabelCountry";
            // 
            // LabelNotes
            // 
            resources.ApplyResources(this.LabelNotes, "LabelNotes");
            this.LabelNotes.Name = "LabelNotes";
            // 
            // RichTextBoxNotes
            // 
            resources.ApplyResources(this.RichTextBoxNotes, "RichTextBoxNotes");
            this.RichTextBoxNotes.Name = "RichTextBoxNotes";
            // 
            // LabelFirstName
            // 
            resources.ApplyResources(this.LabelFirstName, "LabelFirstName");
            this.LabelFirstName.Name = "LabelFirstName";
            // 
            // LabelLastName
            // 
            resources.ApplyResources(this.LabelLastName, "LabelLastName");
            this.LabelLastName.Name = "LabelLastName";
            // 
            // LabelTitle
            // 
            resources.ApplyResources(this.LabelTitle, "LabelTitle");
            this.LabelTitle.Name = "LabelTitle";
            // 
            // ButtonOK
            // 
            resources.ApplyResources(this.ButtonOK, "ButtonOK");
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.UseVisualStyleBackColor = true;
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ButtonCancel
            // 
            resources.ApplyResources(this.ButtonCancel, "ButtonCancel");
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // comboBoxCountry
            // 
            resources.ApplyResources(this.comboBoxCountry, "comboBoxCountry");
            this.comboBoxCountry.FormattingEnabled = true;
            this.comboBoxCountry.Name = "comboBoxCountry";
            // 
            // comboBoxZIP
            // 
            resources.ApplyResources(this.comboBoxZIP, "comboBoxZIP");
            this.comboBoxZIP.FormattingEnabled = true;
            this.comboBoxZIP.Name = "comboBoxZIP";
            // 
            // comboBoxState
            // 
            resources.ApplyResources(this.comboBoxState, "comboBoxState");
            this.comboBoxState.FormattingEnabled = true;
            this.comboBoxState.Name = "comboBoxState";
            // 
            // comboBoxCity
            // 
            resources.ApplyResources(this.comboBoxCity, "comboBoxCity");
            this.comboBoxCity.FormattingEnabled = true;
            this.comboBoxCity.Name = "comboBoxCity";
            // 
            // comboBoxStreet
            // 
            resources.ApplyResources(this.comboBoxStreet, "comboBoxStreet");
            this.comboBoxStreet.FormattingEnabled = true;
            this.comboBoxStreet.Name = "comboBoxStreet";
            // 
            // comboBoxPhoneMobile
            // 
            resources.ApplyResources(this.comboBoxPhoneMobile, "comboBoxPhoneMobile");
            this.comboBoxPhoneMobile.FormattingEnabled = true;
            this.comboBoxPhoneMobile.Name = "comboBoxPhoneMobile";
            // 
            // comboBoxPhoneBusiness
            // 
            resources.ApplyResources(this.comboBoxPhoneBusiness, "comboBoxPhoneBusiness");
            this.comboBoxPhoneBusiness.FormattingEnabled = true;
            this.comboBoxPhoneBusiness.Name = "comboBoxPhoneBusiness";
            // 
            // comboBoxPhoneHome
            // 
            resources.ApplyResources(this.comboBoxPhoneHome, "comboBoxPhoneHome");
            this.comboBoxPhoneHome.FormattingEnabled = true;
            this.comboBoxPhoneHome.Name = "comboBoxPhoneHome";
            // 
            // comboBoxEMail
            // 
            resources.ApplyResources(this.comboBoxEMail, "comboBoxEMail");
            this.comboBoxEMail.FormattingEnabled = true;
            this.comboBoxEMail.Name = "comboBoxEMail";
            // 
            // comboBoxLastName
            // 
            resources.ApplyResources(this.comboBoxLastName, "comboBoxLastName");
            this.comboBoxLastName.FormattingEnabled = true;
            this.comboBoxLastName.Name = "comboBoxLastName";
            // 
            // comboBoxFirstName
            // 
            resources.ApplyResources(this.comboBoxFirstName, "comboBoxFirstName");
            this.comboBoxFirstName.FormattingEnabled = true;
            this.comboBoxFirstName.Name = "comboBoxFirstName";
            // 
            // comboBoxTitle
            // 
            resources.ApplyResources(this.comboBoxTitle, "comboBoxTitle");
            this.comboBoxTitle.FormattingEnabled = true;
            this.comboBoxTitle.Name = "comboBoxTitle";
            // 
            // comboBoxContactID
            // 
            resources.ApplyResources(this.comboBoxContactID, "comboBoxContactID");
            this.comboBoxContactID.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxContactID.FormattingEnabled = true;
            this.comboBoxContactID.Name = "comboBoxContactID";
            this.comboBoxContactID.Sorted = true;
            this.comboBoxContactID.SelectedIndexChanged += new System.EventHandler(this.ComboBoxContactID_SelectedIndexChanged);
            // 
            // labelContactID
            // 
            resources.ApplyResources(this.labelContactID, "labelContactID");
            this.labelContactID.Name = "labelContactID";
            // 
            // FormContact
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.comboBoxContactID);
            this.Controls.Add(this.labelContactID);
            this.Controls.Add(this.comboBoxTitle);
            this.Controls.Add(this.comboBoxFirstName);
            this.Controls.Add(this.comboBoxLastName);
            this.Controls.Add(this.comboBoxEMail);
            this.Controls.Add(this.comboBoxPhoneHome);
            this.Controls.Add(this.comboBoxPhoneBusiness);
            this.Controls.Add(this.comboBoxPhoneMobile);
            this.Controls.Add(this.comboBoxStreet);
            this.Controls.Add(this.comboBoxCity);
            this.Controls.Add(this.comboBoxState);
            this.Controls.Add(this.comboBoxZIP);
            this.Controls.Add(this.comboBoxCountry);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.RichTextBoxNotes);
            this.Controls.Add(this.LabelNotes);
            this.Controls.Add(this.LabelCountry);
            this.Controls.Add(this.LabelZIP);
            this.Controls.Add(this.LabelState);
            this.Controls.Add(this.LabelPhoneBusiness);
            this.Controls.Add(this.LabelTitle);
            this.Controls.Add(this.LabelCity);
            this.Controls.Add(this.LabelStreet);
            this.Controls.Add(this.LabelPhoneMobile);
            this.Controls.Add(this.LabelPhoneHome);
            this.Controls.Add(this.LabelEMail);
            this.Controls.Add(this.LabelLastName);
            this.Controls.Add(this.LabelFirstName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormContact";
            this.Load += new System.EventHandler(this.FormContact_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
