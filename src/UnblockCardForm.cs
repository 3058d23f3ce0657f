/*
 * A dialog that unblocks a card: the user picks a reader, enters the PUK and a new PIN twice, and
 * UnblockCardModel does the work. Data flows one way: each control event writes into the model,
 * and LoadFromModel then rereads everything from it. The model's Changed event and the unblock
 * callbacks queue their work through FastBeginInvoke. The flags loading, unblocking and unblocked,
 * plus the saved progress message, decide what is shown and what is enabled. Closing the form
 * closes the model.
 */
using TorteVo.Client;
using TorteVo.PSSC;
using System;
using System.Linq;
using System.Windows.Forms;

namespace TorteVo
{
    public class UnblockCardForm : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private ComboBox cbReaders;
        private TextBox txtPuk;
        private TextBox txtFirstPin;
        private TextBox txtSecondPin;
        private Label lblStatus;
        private Button btnUnblock;
        private Button btnClose;
        private TableLayoutPanel tableLayoutPanelMain;

        /// <summary>
        /// Holds the reader list, the codes, the status text and the readiness flags; the controls
        /// only mirror it.
        /// </summary>
        private readonly UnblockCardModel model;
        /// <summary>
        /// True only while LoadFromModel writes to the controls, so the change handlers skip those
        /// writes.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set from the Unblock click until the completion callback runs; while set, every control,
        /// Close included, is disabled.
        /// </summary>
        private bool unblocking;
        /// <summary>
        /// Keeps the outcome of the last unblock; once true, only Close stays enabled.
        /// </summary>
        private bool unblocked;
        /// <summary>
        /// The last progress text. It is shown instead of model.Status until a user edit sets it
        /// back to null.
        /// </summary>
        private string message;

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
            this.label3 = new Label();
            this.label4 = new Label();
            this.cbReaders = new ComboBox();
            this.txtPuk = new TextBox();
            this.txtFirstPin = new TextBox();
            this.txtSecondPin = new TextBox();
            this.lblStatus = new Label();
            this.btnUnblock = new Button();
            this.btnClose = new Button();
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
            this.label2.Location = new System.Drawing.Point(82, 40);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "PUK код";
            // 
            // label3
            // 
            this.label3.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(32, 70);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(112, 17);
            this.label3.TabIndex = 4;
            this.label3.Text = "Новый PIN код";
            // 
            // label4
            // 
            this.label4.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 100);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(132, 17);
            this.label4.TabIndex = 6;
            this.label4.Text = "Повторите PIN код";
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
            // txtPuk
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.txtPuk, 2);
            this.txtPuk.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPuk.Location = new System.Drawing.Point(152, 36);
            this.txtPuk.Margin = new System.Windows.Forms.Padding(4);
            this.txtPuk.MaxLength = 8;
            this.txtPuk.Name = "txtPuk";
            this.txtPuk.Size = new System.Drawing.Size(300, 22);
            this.txtPuk.TabIndex = 3;
            this.txtPuk.TextChanged += new EventHandler(this.txtCode_TextChanged);
            // 
            // txtFirstPin
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.txtFirstPin, 2);
            this.txtFirstPin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtFirstPin.Location = new System.Drawing.Point(152, 66);
            this.txtFirstPin.Margin = new System.Windows.Forms.Padding(4);
            this.txtFirstPin.MaxLength = 8;
            this.txtFirstPin.Name = "txtFirstPin";
            this.txtFirstPin.Size = new System.Drawing.Size(300, 22);
            this.txtFirstPin.TabIndex = 5;
            this.txtFirstPin.UseSystemPasswordChar = true;
            this.txtFirstPin.TextChanged += new EventHandler(this.txtCode_TextChanged);
            // 
            // txtSecondPin
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.txtSecondPin, 2);
            this.txtSecondPin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtSecondPin.Location = new System.Drawing.Point(152, 96);
            this.txtSecondPin.Margin = new System.Windows.Forms.Padding(4);
            this.txtSecondPin.MaxLength = 8;
            this.txtSecondPin.Name = "txtSecondPin";
            this.txtSecondPin.Size = new System.Drawing.Size(300, 22);
            this.txtSecondPin.TabIndex = 7;
            this.txtSecondPin.UseSystemPasswordChar = true;
            this.txtSecondPin.TextChanged += new EventHandler(this.txtCode_TextChanged);
            // 
            // lblStatus
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.lblStatus, 3);
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Location = new System.Drawing.Point(4, 126);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(4);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(448, 37);
            this.lblStatus.TabIndex = 8;
            // 
            // btnUnblock
            // 
            this.btnUnblock.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btnUnblock.AutoSize = true;
            this.btnUnblock.Location = new System.Drawing.Point(214, 171);
            this.btnUnblock.Margin = new System.Windows.Forms.Padding(4);
            this.btnUnblock.Name = "btnUnblock";
            this.btnUnblock.Size = new System.Drawing.Size(130, 28);
            this.btnUnblock.TabIndex = 9;
            this.btnUnblock.Text = "Разблокировать";
            this.btnUnblock.UseVisualStyleBackColor = true;
            this.btnUnblock.Click += new EventHandler(this.btnUnblock_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(352, 171);
            this.btnClose.Margin = new System.Windows.Forms.Padding(4);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 28);
            this.btnClose.TabIndex = 10;
            this.btnClose.Text = "Закрыть";
            this.btnClose.UseVisualStyleBackColor = true;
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
            this.tableLayoutPanelMain.Controls.Add(this.txtPuk, 1, 1);
            this.tableLayoutPanelMain.Controls.Add(this.label3, 0, 2);
            this.tableLayoutPanelMain.Controls.Add(this.txtFirstPin, 1, 2);
            this.tableLayoutPanelMain.Controls.Add(this.label4, 0, 3);
            this.tableLayoutPanelMain.Controls.Add(this.txtSecondPin, 1, 3);
            this.tableLayoutPanelMain.Controls.Add(this.lblStatus, 0, 4);
            this.tableLayoutPanelMain.Controls.Add(this.btnUnblock, 1, 5);
            this.tableLayoutPanelMain.Controls.Add(this.btnClose, 2, 5);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(5, 5);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 6;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(456, 203);
            this.tableLayoutPanelMain.TabIndex = 0;
            // 
            // UnblockCardForm
            // 
            this.AcceptButton = this.btnUnblock;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(466, 213);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UnblockCardForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Разблокировать карту";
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
        public UnblockCardForm(SCardContext context)
        {
            InitializeComponent();
            this.model = new UnblockCardModel(context);
            this.model.Changed += Model_Changed;
            // Fills the controls once before the form is shown; later refreshes come from Changed
            // or from the handlers.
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
            // The list is rebuilt only when its entries differ, so an unchanged list is not
            // cleared and refilled on every refresh.
            if (!cbReaders.Items.Cast<string>().SequenceEqual(readers))
            {
                cbReaders.Items.Clear();
                cbReaders.Items.AddRange(readers);
            }

            cbReaders.SelectedIndex = model.SelectedReaderIndex;
            // A TextBox's Text is never null, so a null model value is compared as empty. Only a
            // differing value is written back, so a box the user is typing in is not reassigned
            // its own text.
            if (txtPuk.Text != (model.Pun ?? String.Empty))
                txtPuk.Text = model.Pun;
            if (txtFirstPin.Text != (model.FirstPin ?? String.Empty))
                txtFirstPin.Text = model.FirstPin;
            if (txtSecondPin.Text != (model.SecondPin ?? String.Empty))
                txtSecondPin.Text = model.SecondPin;
            loading = false;

            // The last progress message stays until the user changes something.
            lblStatus.Text = message ?? model.Status;
            // For example, while unblocking, editable is false and Close is off too; after a
            // success, editable stays false and only Close is enabled.
            var editable = !unblocking && !unblocked;
            cbReaders.Enabled = editable;
            txtPuk.Enabled = editable && model.ReadyToGetPun;
            txtFirstPin.Enabled = editable && model.ReadyToGetPin;
            txtSecondPin.Enabled = editable && model.ReadyToGetPin;
            btnUnblock.Enabled = editable && model.ReadyToUnblock;
            btnClose.Enabled = !unblocking;
        }

        private void cbReaders_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loading) return;

            message = null;
            // The model works out its own status and readiness for the new reader; LoadFromModel
            // then shows them.
            model.SelectedReaderIndex = cbReaders.SelectedIndex;
            LoadFromModel();
        }

        private void txtCode_TextChanged(object sender, EventArgs e)
        {
            if (loading) return;

            message = null;
            // All three boxes share this handler, so all three values are copied whichever one
            // changed.
            model.Pun = txtPuk.Text;
            model.FirstPin = txtFirstPin.Text;
            model.SecondPin = txtSecondPin.Text;
            LoadFromModel();
        }

        private void btnUnblock_Click(object sender, EventArgs e)
        {
            // The controls are disabled before BeginUnblock starts, so neither a second click nor
            // Enter (the AcceptButton) can start another unblock.
            unblocking = true;
            LoadFromModel();
            model.BeginUnblock(UnblockProgressChanged, UnblockCompleted);
        }

        private void UnblockProgressChanged(string text)
        {
            this.FastBeginInvoke(() =>
            {
                // Saving the text keeps it in place when a later LoadFromModel call follows a
                // reader change.
                message = text;
                lblStatus.Text = text;
            });
        }

        /// <summary>
        /// After success the model no longer watches the readers, and only Close is left; after a
        /// failure the user can try again.
        /// </summary>
        private void UnblockCompleted(bool succeeded)
        {
            this.FastBeginInvoke(() =>
            {
                unblocking = false;
                unblocked = succeeded;
                LoadFromModel();
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Ends the model's watching of the readers when the form goes away.
            model.Close();
            base.OnFormClosed(e);
        }
    }
}
