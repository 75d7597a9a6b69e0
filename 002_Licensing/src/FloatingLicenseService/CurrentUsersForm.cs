/*
 * A window that lists the floating license server's current users, one line each, from
 * FloatingLicenseServer.Instance.GetProcessesWithPorts. The constructor fills the list once and
 * then starts a two-second WinForms timer, which refreshes it on the UI thread. Copy reads the
 * list again and puts those lines on the clipboard. The timer belongs to the components container,
 * so Dispose releases it.
 */
using System;
using System.Text;
using System.Windows.Forms;
using IntelliLock.Licensing;

namespace FloatingLicenseService
{
    public class CurrentUsersForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private ListBox listProcessesWithPort;
        private Button btnCopy;
        private Button btnClose;
        private System.Windows.Forms.Timer refreshTimer;

        public CurrentUsersForm()
        {
            InitializeComponent();
            UpdateList();
            // The timer is created disabled and starts only after the first fill.
            refreshTimer.Enabled = true;
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateList();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            // The list is fetched again here, so the copy can differ from what is on screen.
            var list = FloatingLicenseServer.Instance.GetProcessesWithPorts();
            // An empty list leaves the clipboard unchanged and shows no message.
            if (list.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in list)
                {
                    sb.AppendLine(item);
                }
                Clipboard.SetText(sb.ToString());
                System.Windows.Forms.MessageBox.Show("Copied to Clipboard!");
            }
        }

        private void UpdateList()
        {
            // Rows are updated in place. Extra rows are cut from the end, existing rows are
            // overwritten by index and new ones are appended. With 5 rows shown and 3 current
            // users, rows 3 and 4 are removed and rows 0 to 2 are overwritten.
            var list = FloatingLicenseServer.Instance.GetProcessesWithPorts();

            // Remove items that are no longer in the list
            while (list.Count < listProcessesWithPort.Items.Count)
            {
                listProcessesWithPort.Items.RemoveAt(listProcessesWithPort.Items.Count - 1);
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (i >= listProcessesWithPort.Items.Count)
                {
                    listProcessesWithPort.Items.Add(list[i]);
                }
                else
                {
                    listProcessesWithPort.Items[i] = list[i];
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listProcessesWithPort = new System.Windows.Forms.ListBox();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();

            // listProcessesWithPort
            this.listProcessesWithPort.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listProcessesWithPort.FormattingEnabled = true;
            this.listProcessesWithPort.ItemHeight = 25;
            this.listProcessesWithPort.Location = new System.Drawing.Point(0, 0);
            this.listProcessesWithPort.Name = "listProcessesWithPort";
            this.listProcessesWithPort.Size = new System.Drawing.Size(802, 379);
            this.listProcessesWithPort.TabIndex = 0;

            // btnCopy
            this.btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCopy.Location = new System.Drawing.Point(12, 404);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(112, 34);
            this.btnCopy.TabIndex = 1;
            this.btnCopy.Text = "Copy";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.BtnCopy_Click);

            // btnClose
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.Location = new System.Drawing.Point(676, 404);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(112, 34);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);

            // refreshTimer
            this.refreshTimer.Interval = 2000;
            this.refreshTimer.Tick += new System.EventHandler(this.RefreshTimer_Tick);

            // CurrentUsersForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.listProcessesWithPort);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "PortForm";
            this.Text = "Floating Services Port";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
