using System;
using System.Linq;
using System.Windows.Forms;

namespace TorteVo
{
    public class SelectCardForm : Form
    {
        private Label label1;
        private Label label2;
        private ComboBox cbReaders;
        private TextBox txtPin;
        private Label lblStatus;
        private Button btnVerify;
        private Button btnCancel;
        private TableLayoutPanel tableLayoutPanelMain;

        private readonly SelectCardModel model;
        private bool loading;
        private bool verifying;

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
            this.label1 = new Label();
            this.label2 = new Label();
            this.cbReaders = new ComboBox();
            this.txtPin = new TextBox();
            this.lblStatus = new Label();
            this.btnVerify = new Button();
            this.btnCancel = new Button();
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(4, 8);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(140, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "Устройство чтения";
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(84, 40);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "PIN код";
            // 
            // cbReaders
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.cbReaders, 2);
            this.cbReaders.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cbReaders.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbReaders.Location = new System.Drawing.Point(152, 4);
            this.cbReaders.Margin = new System.Windows.Forms.Padding(4);
            this.cbReaders.Name = "cbReaders";
            this.cbReaders.Size = new System.Drawing.Size(300, 24);
            this.cbReaders.TabIndex = 1;
            this.cbReaders.SelectedIndexChanged += new EventHandler(this.cbReaders_SelectedIndexChanged);
            // 
            // txtPin
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.txtPin, 2);
            this.txtPin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPin.Location = new System.Drawing.Point(152, 36);
            this.txtPin.Margin = new System.Windows.Forms.Padding(4);
            this.txtPin.MaxLength = 8;
            this.txtPin.Name = "txtPin";
            this.txtPin.Size = new System.Drawing.Size(300, 22);
            this.txtPin.TabIndex = 3;
            this.txtPin.UseSystemPasswordChar = true;
            this.txtPin.TextChanged += new EventHandler(this.txtPin_TextChanged);
            // 
            // lblStatus
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.lblStatus, 3);
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Location = new System.Drawing.Point(4, 62);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(4);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(448, 37);
            this.lblStatus.TabIndex = 4;
            // 
            // btnVerify
            // 
            this.btnVerify.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btnVerify.Location = new System.Drawing.Point(244, 103);
            this.btnVerify.Margin = new System.Windows.Forms.Padding(4);
            this.btnVerify.Name = "btnVerify";
            this.btnVerify.Size = new System.Drawing.Size(100, 28);
            this.btnVerify.TabIndex = 5;
            this.btnVerify.Text = "Проверить";
            this.btnVerify.UseVisualStyleBackColor = true;
            this.btnVerify.Click += new EventHandler(this.btnVerify_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(352, 103);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanelMain
            // 
            this.tableLayoutPanelMain.ColumnCount = 3;
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanelMain.Controls.Add(this.cbReaders, 1, 0);
            this.tableLayoutPanelMain.Controls.Add(this.label2, 0, 1);
            this.tableLayoutPanelMain.Controls.Add(this.txtPin, 1, 1);
            this.tableLayoutPanelMain.Controls.Add(this.lblStatus, 0, 2);
            this.tableLayoutPanelMain.Controls.Add(this.btnVerify, 1, 3);
            this.tableLayoutPanelMain.Controls.Add(this.btnCancel, 2, 3);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(5, 5);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 4;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(456, 135);
            this.tableLayoutPanelMain.TabIndex = 0;
            // 
            // SelectCardForm
            // 
            this.AcceptButton = this.btnVerify;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(466, 145);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectCardForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Выбор карты";
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        // The Components object that is appended when you expand "Designer generated code"
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The model starts watching the readers at once; Close stops it when the form closes.
        /// </summary>
        public SelectCardForm(TachoCardReader reader)
        {
            InitializeComponent();
            this.model = new SelectCardModel(reader);
            this.model.Changed += Model_Changed;
            LoadFromModel();
        }

        private void Model_Changed()
        {
            this.FastBeginInvoke(() => LoadFromModel());
        }

        private void LoadFromModel()
        {
            // Setting the controls raises their change events, which must not reach the model.
            loading = true;
            var readers = model.Readers;
            if (!cbReaders.Items.Cast<string>().SequenceEqual(readers))
            {
                cbReaders.Items.Clear();
                cbReaders.Items.AddRange(readers);
            }

            cbReaders.SelectedIndex = model.SelectedReaderIndex;
            if (txtPin.Text != (model.Pin ?? String.Empty))
                txtPin.Text = model.Pin;
            loading = false;

            lblStatus.Text = model.Status;
            cbReaders.Enabled = !verifying;
            txtPin.Enabled = !verifying && model.ReadyToGetPin;
            btnVerify.Enabled = !verifying && model.ReadyToVerify;
            btnCancel.Enabled = !verifying;
        }

        private void cbReaders_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loading) return;

            model.SelectedReaderIndex = cbReaders.SelectedIndex;
            LoadFromModel();
        }

        private void txtPin_TextChanged(object sender, EventArgs e)
        {
            if (loading) return;

            model.Pin = txtPin.Text;
            LoadFromModel();
        }

        private void btnVerify_Click(object sender, EventArgs e)
        {
            verifying = true;
            LoadFromModel();
            model.BeginVerify(VerifyProgressChanged, VerifyCompleted);
        }

        private void VerifyProgressChanged(string message)
        {
            this.FastBeginInvoke(() => lblStatus.Text = message);
        }

        /// <summary>
        /// On success the reader stays connected for the read; on failure the model shows the
        /// error and the user can try again.
        /// </summary>
        private void VerifyCompleted(bool succeeded)
        {
            this.FastBeginInvoke(() =>
            {
                verifying = false;
                if (succeeded)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                    LoadFromModel();
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            model.Close();
            base.OnFormClosed(e);
        }
    }
}
