/*
 * Shows a cBalloonTip control in a borderless popup form that stays out of the taskbar and
 * displays encoding-settings information built from the constructor's values. The constructor
 * passes those values to the control's Init, then loads an embedded HTML resource into it and
 * shows it. The form keeps its client area sized to the control, and on closing it sets a flag on
 * the control before the base closing logic runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace YouTubeLive
{
    public class fBalloontip : Form
    {
        private System.ComponentModel.IContainer components = null;

        public frmYouTubeLive ParentProps { get; internal set; }

        public fBalloontip() { InitializeComponent(); }
        /// <summary>
        /// ParentProps is assigned before InitializeComponent, and Init runs before Url is set, so
        /// the control holds its values before the page content is given to it.
        /// </summary>
        public fBalloontip(string serviceDesc, string curResJson, int curAudioRate, bool is720plusCapable, decimal mixerFps, decimal closestFps, frmYouTubeLive parent)
        {
            this.ParentProps = parent;
            InitializeComponent();
            this.cBalloonTip.Init(serviceDesc, curResJson, curAudioRate, is720plusCapable, mixerFps, closestFps);
            var assembly = this.GetType().Assembly;
            var assemblyLastWrite = System.IO.File.GetLastWriteTimeUtc(assembly.Location);
            var content = QuameLix.ControlLibrary.CefControl.GetResourceFileContent(assembly, "encoding_settings_balloon.html", true);
            this.cBalloonTip.Url = content;
            this.cBalloonTip.Show();
        }

        /// <summary>
        /// With no border on the form, matching the client size to the control makes the popup
        /// exactly as large as the control.
        /// </summary>
        private void cBalloonTip_Resize(object sender, EventArgs e)
        {
            int width = this.cBalloonTip.Width;
            int height = this.cBalloonTip.Height;
            this.ClientSize = new Size(width, height);
        }

        /// <summary>
        /// The flag is set only when no earlier handler has cancelled the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!e.Cancel)
            {
                this.cBalloonTip.IsClosingFromJs = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The Resize handler is detached before disposal, so the control no longer refers to this
        /// form's handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.cBalloonTip.Resize -= this.cBalloonTip_Resize;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// TransparencyKey is the system Control colour, so any area painted in that colour shows
        /// through as transparent.
        /// </summary>
        private void InitializeComponent()
        {
            this.cBalloonTip = new YouTubeLive.cBalloonTip();
            this.SuspendLayout();
            // 
            // cBalloonTip
            // 
            this.cBalloonTip.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(61)))), ((int)(((byte)(61)))), ((int)(((byte)(61)))));
            this.cBalloonTip.ExternalFunctions = "js_to_c";
            this.cBalloonTip.Location = new System.Drawing.Point(0, 0);
            this.cBalloonTip.Name = "cBalloonTip";
            this.cBalloonTip.ResourceName = null;
            this.cBalloonTip.Size = new System.Drawing.Size(208, 89);
            this.cBalloonTip.TabIndex = 0;
            this.cBalloonTip.Url = null;
            this.cBalloonTip.Resize += new System.EventHandler(this.cBalloonTip_Resize);
            // 
            // fBalloontip
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(208, 89);
            this.Controls.Add(this.cBalloonTip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "fBalloontip";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "fBalloontip";
            this.TransparencyKey = System.Drawing.SystemColors.Control;
            this.ResumeLayout(false);

        }

        #endregion

        protected internal cBalloonTip cBalloonTip;
    }
}
