/*
 * Window that has the user pick a card, then runs a CardReaderModel pass and mirrors its state and
 * progress. The constructor builds the model and subscribes to its Changed event. OnShown opens
 * SelectCardForm and, unless it is cancelled, starts model.BeginWrite with FileRead and
 * ReadCompleted as callbacks. Each callback and each Changed event goes through FastBeginInvoke
 * before it touches controls. ReadCompleted stores the outcome and the DDD file name, which
 * btnClose and the DDDFile property then hand back to the caller.
 */
using TorteVo.Client;
using TorteVo.PSSC;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TorteVo
{
    public class DriverCardReaderForm : Form
    {
        private ProgressBar pbProgressBar;
        private TextBox txtProgress;
        private Label label4;
        private Label label5;
        private Label label6;
        private TextBox txtCardNumber;
        private TextBox txtCardExpiryDate;
        private TextBox txtCardHolderName;
        private Button btnClose;
        private TableLayoutPanel tableLayoutPanelMain;

        private readonly TachoCardReader reader;
        private readonly CardReaderModel model;
        /// <summary>
        /// Set only in ReadCompleted; while it is false, closing the form reports Cancel.
        /// </summary>
        private bool succeeded;
        /// <summary>
        /// Backing field for DDDFile; it stays null until ReadCompleted copies model.DDDFileName.
        /// </summary>
        private String ddd;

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
            this.pbProgressBar = new ProgressBar();
            this.txtProgress = new TextBox();
            this.label4 = new Label();
            this.label5 = new Label();
            this.label6 = new Label();
            this.txtCardNumber = new TextBox();
            this.txtCardExpiryDate = new TextBox();
            this.txtCardHolderName = new TextBox();
            this.btnClose = new Button();
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbProgressBar
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.pbProgressBar, 4);
            this.pbProgressBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pbProgressBar.Location = new System.Drawing.Point(4, 332);
            this.pbProgressBar.Margin = new System.Windows.Forms.Padding(4);
            this.pbProgressBar.Maximum = 15;
            this.pbProgressBar.Name = "pbProgressBar";
            this.pbProgressBar.Size = new System.Drawing.Size(596, 27);
            this.pbProgressBar.TabIndex = 25;
            // 
            // txtProgress
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.txtProgress, 4);
            this.txtProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtProgress.Location = new System.Drawing.Point(4, 64);
            this.txtProgress.Margin = new System.Windows.Forms.Padding(4);
            this.txtProgress.Multiline = true;
            this.txtProgress.Name = "txtProgress";
            this.txtProgress.ReadOnly = true;
            this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtProgress.Size = new System.Drawing.Size(596, 260);
            this.txtProgress.TabIndex = 27;
            this.txtProgress.WordWrap = false;
            // 
            // label4
            // 
            this.label4.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(35, 6);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(95, 17);
            this.label4.TabIndex = 29;
            this.label4.Text = "Номер карты";
            // 
            // label5
            // 
            this.label5.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(318, 6);
            this.label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(105, 17);
            this.label5.TabIndex = 31;
            this.label5.Text = "Срок действия";
            // 
            // label6
            // 
            this.label6.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(4, 36);
            this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(126, 17);
            this.label6.TabIndex = 33;
            this.label6.Text = "Держатель карты";
            // 
            // txtCardNumber
            // 
            this.txtCardNumber.Enabled = false;
            this.txtCardNumber.Location = new System.Drawing.Point(138, 4);
            this.txtCardNumber.Margin = new System.Windows.Forms.Padding(4);
            this.txtCardNumber.MaxLength = 8;
            this.txtCardNumber.Name = "txtCardNumber";
            this.txtCardNumber.ReadOnly = true;
            this.txtCardNumber.Size = new System.Drawing.Size(172, 22);
            this.txtCardNumber.TabIndex = 18;
            // 
            // txtCardExpiryDate
            // 
            this.txtCardExpiryDate.Enabled = false;
            this.txtCardExpiryDate.Location = new System.Drawing.Point(431, 4);
            this.txtCardExpiryDate.Margin = new System.Windows.Forms.Padding(4);
            this.txtCardExpiryDate.MaxLength = 8;
            this.txtCardExpiryDate.Name = "txtCardExpiryDate";
            this.txtCardExpiryDate.ReadOnly = true;
            this.txtCardExpiryDate.Size = new System.Drawing.Size(169, 22);
            this.txtCardExpiryDate.TabIndex = 18;
            // 
            // txtCardHolderName
            // 
            this.txtCardHolderName.Enabled = false;
            this.tableLayoutPanelMain.SetColumnSpan(this.txtCardHolderName, 3);
            this.txtCardHolderName.Location = new System.Drawing.Point(138, 34);
            this.txtCardHolderName.Margin = new System.Windows.Forms.Padding(4);
            this.txtCardHolderName.MaxLength = 8;
            this.txtCardHolderName.Name = "txtCardHolderName";
            this.txtCardHolderName.ReadOnly = true;
            this.txtCardHolderName.Size = new System.Drawing.Size(462, 22);
            this.txtCardHolderName.TabIndex = 18;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.tableLayoutPanelMain.SetColumnSpan(this.btnClose, 3);
            this.btnClose.Location = new System.Drawing.Point(500, 367);
            this.btnClose.Margin = new System.Windows.Forms.Padding(4);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 28);
            this.btnClose.TabIndex = 35;
            this.btnClose.Text = "Закрыть";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // tableLayoutPanelMain
            // 
            this.tableLayoutPanelMain.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanelMain.ColumnCount = 4;
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.Controls.Add(this.label4, 0, 0);
            this.tableLayoutPanelMain.Controls.Add(this.txtCardNumber, 1, 0);
            this.tableLayoutPanelMain.Controls.Add(this.pbProgressBar, 0, 3);
            this.tableLayoutPanelMain.Controls.Add(this.label6, 0, 1);
            this.tableLayoutPanelMain.Controls.Add(this.label5, 2, 0);
            this.tableLayoutPanelMain.Controls.Add(this.txtCardHolderName, 1, 1);
            this.tableLayoutPanelMain.Controls.Add(this.txtCardExpiryDate, 3, 0);
            this.tableLayoutPanelMain.Controls.Add(this.txtProgress, 0, 2);
            this.tableLayoutPanelMain.Controls.Add(this.statusStrip1, 0, 5);
            this.tableLayoutPanelMain.Controls.Add(this.btnCancel, 0, 4);
            this.tableLayoutPanelMain.Controls.Add(this.btnClose, 1, 4);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(5, 5);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 6;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(604, 421);
            this.tableLayoutPanelMain.TabIndex = 36;
            // 
            // statusStrip1
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.statusStrip1, 4);
            this.statusStrip1.Location = new System.Drawing.Point(0, 399);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(604, 22);
            this.statusStrip1.TabIndex = 36;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnCancel.Location = new System.Drawing.Point(4, 367);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.TabIndex = 37;
            this.btnCancel.Text = "Отменить";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // DriverCardReaderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(614, 431);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DriverCardReaderForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Считать карту";
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.ResumeLayout(false);

        }


        #endregion

        // The Components object that is appended when you expand "Designer generated code"
        private System.ComponentModel.IContainer components = null;
        private Button btnCancel;
        private StatusStrip statusStrip1;

        public DriverCardReaderForm(TachoCardReader reader)
        {
            InitializeComponent();
            this.reader = reader;
            // The model gets the same reader object that OnShown later passes to SelectCardForm.
            this.model = new CardReaderModel(reader, @"Data", new ASN_1_Converter(Encoding.GetEncoding(28595)));
            this.model.Changed += Model_Changed;
            LoadFromModel();
        }

        private void Model_Changed()
        {
            // LoadFromModel writes to controls, so it is queued through FastBeginInvoke rather
            // than called from the event directly.
            this.FastBeginInvoke(() => LoadFromModel());
        }

        private void LoadFromModel()
        {
            Text = model.Title;
            txtCardNumber.Text = model.CardNumber;

            // An unset expiry date (default DateTime) leaves the box unchanged instead of showing
            // the minimum date.
            if (model.CardExpiryDate != default(DateTime))
            {
                txtCardExpiryDate.Text = model.CardExpiryDate.ToShortDateString();
            }

            txtCardHolderName.Text = model.Holder;
            // FileRead adds one per file, so the bar fills once FileCount callbacks have arrived.
            pbProgressBar.Maximum = model.FileCount;
            // Close and Cancel are mutually exclusive: Close becomes usable only after the write
            // completes.
            btnClose.Enabled = model.WriteCompleted;
            btnCancel.Enabled = !model.WriteCompleted;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            SelectCardForm selectCardForm = new SelectCardForm(reader);
            // A dialog is not disposed when it closes, so it is disposed here.
            DialogResult selected = selectCardForm.ShowDialog(this);
            selectCardForm.Dispose();

            // Cancelling card selection closes this form with Cancel before any card access
            // starts.
            if (selected == DialogResult.Cancel)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else
                model.BeginWrite(FileRead, ReadCompleted);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            DialogResult = succeeded ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            model.BeginCancelRead();
        }

        private void FileRead(string message)
        {
            this.FastBeginInvoke(() =>
            {
                AppendMessageToProgress(message);
                pbProgressBar.Value += 1;
            });

        }

        private void AppendMessageToProgress(string message)
        {
            var selStart = txtProgress.TextLength;
            txtProgress.AppendText(String.Format("{0}\r\n", message));
            // Putting the caret at the start of the new line and scrolling to it keeps the newest
            // message in view.
            txtProgress.Select(selStart, 0);
            txtProgress.ScrollToCaret();
        }

        void ReadCompleted(bool succeeded, string[] messages)
        {
            this.FastBeginInvoke(() =>
            {

                foreach (var message in messages)
                {
                    AppendMessageToProgress(message);
                }

                this.succeeded = succeeded;

                // On failure the bar returns to its minimum, so partial progress is not shown as
                // done.
                if (!this.succeeded)
                    pbProgressBar.Value = pbProgressBar.Minimum;

                // The caller reads this after the dialog closes; it is set even when the read
                // failed.
                DDDFile = model.DDDFileName;
            });
        }

        public string DDDFile
        {
            get { return ddd; }
            private set { ddd = value; }
        }
    }
}
