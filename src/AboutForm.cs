using TorteVo.Client;
using System;
using System.Windows.Forms;

namespace TorteVo
{
    public class AboutForm : Form
    {
        private PictureBox pictureBoxLogo;
        private Label lblProgram;
        private Label lblCompany;
        private LinkLabel linkCompanyUrl;
        private Button btnOk;
        private TableLayoutPanel tableLayoutPanelMain;

        private readonly AboutModel model;

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBoxLogo = new PictureBox();
            this.lblProgram = new Label();
            this.lblCompany = new Label();
            this.linkCompanyUrl = new LinkLabel();
            this.btnOk = new Button();
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            this.tableLayoutPanelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBoxLogo
            // 
            this.pictureBoxLogo.Image = global::TorteVo.Properties.Resources.zendaren;
            this.pictureBoxLogo.Location = new System.Drawing.Point(4, 4);
            this.pictureBoxLogo.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.tableLayoutPanelMain.SetRowSpan(this.pictureBoxLogo, 3);
            this.pictureBoxLogo.Size = new System.Drawing.Size(96, 96);
            this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLogo.TabIndex = 0;
            this.pictureBoxLogo.TabStop = false;
            // 
            // lblProgram
            // 
            this.lblProgram.AutoSize = true;
            this.lblProgram.Location = new System.Drawing.Point(108, 8);
            this.lblProgram.Margin = new System.Windows.Forms.Padding(4, 8, 4, 0);
            this.lblProgram.Name = "lblProgram";
            this.lblProgram.Size = new System.Drawing.Size(0, 17);
            this.lblProgram.TabIndex = 1;
            // 
            // lblCompany
            // 
            this.lblCompany.AutoSize = true;
            this.lblCompany.Location = new System.Drawing.Point(108, 33);
            this.lblCompany.Margin = new System.Windows.Forms.Padding(4, 8, 4, 0);
            this.lblCompany.Name = "lblCompany";
            this.lblCompany.Size = new System.Drawing.Size(0, 17);
            this.lblCompany.TabIndex = 2;
            // 
            // linkCompanyUrl
            // 
            this.linkCompanyUrl.AutoSize = true;
            this.linkCompanyUrl.Location = new System.Drawing.Point(108, 58);
            this.linkCompanyUrl.Margin = new System.Windows.Forms.Padding(4, 8, 4, 0);
            this.linkCompanyUrl.Name = "linkCompanyUrl";
            this.linkCompanyUrl.Size = new System.Drawing.Size(0, 17);
            this.linkCompanyUrl.TabIndex = 3;
            this.linkCompanyUrl.TabStop = true;
            this.linkCompanyUrl.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkCompanyUrl_LinkClicked);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.tableLayoutPanelMain.SetColumnSpan(this.btnOk, 2);
            this.btnOk.Location = new System.Drawing.Point(352, 108);
            this.btnOk.Margin = new System.Windows.Forms.Padding(4);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(100, 28);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanelMain
            // 
            this.tableLayoutPanelMain.ColumnCount = 2;
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.Controls.Add(this.pictureBoxLogo, 0, 0);
            this.tableLayoutPanelMain.Controls.Add(this.lblProgram, 1, 0);
            this.tableLayoutPanelMain.Controls.Add(this.lblCompany, 1, 1);
            this.tableLayoutPanelMain.Controls.Add(this.linkCompanyUrl, 1, 2);
            this.tableLayoutPanelMain.Controls.Add(this.btnOk, 0, 3);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(5, 5);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 4;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(456, 140);
            this.tableLayoutPanelMain.TabIndex = 0;
            // 
            // AboutForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnOk;
            this.ClientSize = new System.Drawing.Size(466, 150);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "О программе";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        // The Components object that is appended when you expand "Designer generated code"
        private System.ComponentModel.IContainer components = null;

        public AboutForm()
        {
            InitializeComponent();
            this.model = new AboutModel();
            lblProgram.Text = model.Program;
            lblCompany.Text = model.Company;
            linkCompanyUrl.Text = model.CompanyUrl;
        }

        private void linkCompanyUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            model.BrowseCompanyUrl();
        }
    }
}
