/*
 * Shows the encoding settings balloon as a borderless, taskbar-free form around a single
 * cBalloonTip web control, keeping the form's size equal to that control's. The main constructor
 * passes the service description, resolution list and frame-rate values to the control. It then
 * loads the balloon HTML from the assembly's resources and shows the control. Navigation inside
 * the page is re-raised as this form's BeforeNavigation event.
 */
using BriviRa.Quamelix.AddinFramework;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuameLix.ControlLibrary;

namespace FacebookLive {
    /// <summary>
    /// Encoding settings balloon tip form.
    /// </summary>
    public partial class fBalloontip : Form {

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Set only by the parameterized constructor, which reads its ResList_Adjusted for the
        /// control's resolution list; the default constructor leaves it null.
        /// </summary>
        public FacebookLiveProps ParentProps
        {
            get;
            internal set;
        }
        /// <summary>
        /// Default constructor.
        /// </summary>
        public fBalloontip() {
            InitializeComponent();
        }

        public fBalloontip(string serviceDesc, string curResJson, bool is720plusCapable, decimal curFpsJson, FacebookLiveProps parent)
            : this() {
            this.ParentProps = parent;
            // The control calls this delegate on navigation; Dispose clears it again.
            this.cBalloonTip.BeforeNavigation = this.BeforeNavigationHandler;
            this.cBalloonTip.Init(serviceDesc, curResJson, this.ParentProps.ResList_Adjusted, is720plusCapable, curFpsJson);
            Type type = GetType();
            DateTime lastWriteTime = File.GetLastWriteTimeUtc(type.Assembly.Location);
            var cefHtml = CefControl.GetResourceFileContent(type.Assembly, "encoding_settings_balloon.html", true);
            this.cBalloonTip.Url = cefHtml;
            this.cBalloonTip.Show();
        }

        private bool BeforeNavigationHandler(string arg)
        {
            // Raised on every navigation whether or not anyone listens, and true is returned in
            // every case.
            this.BeforeNavigation?.Invoke(this, EventArgs.Empty);
            return true;
        }

        internal event EventHandler BeforeNavigation;


        private void cBalloonTip_Resize(object sender, EventArgs e) {
            var w = this.cBalloonTip.Width;
            var h = this.cBalloonTip.Height;
            // Sizing the client area to the control keeps the borderless window exactly as large
            // as the HTML content.
            this.ClientSize = new System.Drawing.Size(w, h);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Set only when the close goes ahead after the base call, whose handlers may have set
            // Cancel.
            if (!e.Cancel) {
                this.cBalloonTip.IsClosingFromJs = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are detached before base disposal so the control no longer calls back into
            // this form.
            this.cBalloonTip.Resize -= this.cBalloonTip_Resize;
            this.cBalloonTip.BeforeNavigation = null;
            if (disposing)
                if (components != null)
                    components.Dispose();

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.cBalloonTip = new cBalloonTip();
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
    }
}
