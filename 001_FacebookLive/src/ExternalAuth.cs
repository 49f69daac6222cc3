using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net;

using QuameLix.ControlLibrary.Classes;

using BriviRa.Quamelix.AddinFramework;

namespace FacebookLive
{
    /// <summary>
    /// This class handles the external authentication process
    /// </summary>
    internal partial class ExternalAuth : IDisposable
    {

        /// <summary>
        /// Pointer to the main window handle
        /// </summary>
        private IntPtr mainHandle;

        /// <summary>
        /// OAuth singleton object
        /// </summary>
        private FacebookLiveAuth oauthInst;

        /// <summary>
        /// Callback for web exception handler
        /// </summary>
        private Action<WebException> webExceptionHandler;

        /// <summary>
        /// Handles the port listener process
        /// </summary>
        private ExternalAuthHandler externalAuthHandler;
        /// <summary>
        /// Created on first use, with its post handler wired to preExternalAuthHandler so that
        /// every callback from the port listener reaches this instance.
        /// </summary>
        private ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (this.externalAuthHandler == null)
                {
                    this.externalAuthHandler = new ExternalAuthHandler();
                    this.externalAuthHandler.OnAuthPostHandler = this.preExternalAuthHandler;
                }
                return this.externalAuthHandler;
            }
        }

        /// <summary>
        /// Contains the results of the webAuth
        /// </summary>
        private bool authComplete = false;

        /// <summary>
        /// This function is called by the external auth handler
        /// upon receiving the Fb auth data
        /// </summary>
        /// <param name="param">param</param>
        /// <param name="content">data from fb</param>
        private void preExternalAuthHandler(string param, string content)
        {
            // Once the callback arrives the listener is stopped first, so a second browser request
            // cannot run this handler again.
            this.ExternalAuthHandler.StopPortListener();

            /// Restore and force foreground the window and to bring it to the top
            if (this.mainHandle != IntPtr.Zero)
            {
                // The window handle is passed to the host script calls as an invariant-culture
                // decimal string, for example a handle of 0x1A2B becomes "6699".
                var strHandleToInt32 = this.mainHandle.ToInt64().ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                QuameLix.ControlLibrary.Classes.ScriptPluginDllHelper.Instance.CallXjsDllMethod(
                      "XSplit.Window.SetState",
                      new List<string> { strHandleToInt32 });
                QuameLix.ControlLibrary.Classes.ScriptPluginDllHelper.Instance.CallXjsDllMethod(
                     "XSplit.Window.SetForegroundWindow",
                     new List<string> { strHandleToInt32 });
            }

            // The result is kept in the field so DoAuthProc can read it after the modal dialog
            // returns.
            this.authComplete = this.oauthInst.ProcessAuthResult(content);

            // Setting DialogResult closes the modal waiting dialog, which lets ShowDialog in
            // DoAuthProc return.
            if (this.cefExternalAuth != null)
            {
                // If no error during the auth process, close the CEF Form
                this.cefExternalAuth.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Handles the authentication process of FB
        /// </summary>
        /// <param name="oauthInst">FbLiveAuth Object</param>
        /// <param name="authWindowForm">The windows form that will host the external auth browser</param>
        /// <param name="host">Addin host</param>
        /// <param name="authUrl">Facebook authentication URL</param>
        /// <param name="authComplete">Status of the auth process</param>
        /// <returns>True if oauth process is handled</returns>
        public bool DoAuthProc(FacebookLiveAuth oauthInst, Form authWindowForm, IAddinHost host, string authUrl, out bool authComplete)
        {
            // The out value stays false on every path that does not reach the end of a completed
            // dialog.
            authComplete = false;
            this.oauthInst = oauthInst;

            // So that we can always force the window to restore ;)
            if (this.mainHandle == IntPtr.Zero)
            {
                // The handle is captured only once, so later calls keep restoring the first window
                // that started sign-in.
                this.mainHandle = authWindowForm.Handle;
            }

            // Any listener left from an earlier attempt is stopped before a new port is opened.
            ExternalAuthHandler.StopPortListener(false);

            // An empty port means no listener could start; the method then returns false without
            // opening a browser.
            string port;
            //Listen for the page dookmark load event
            if (!String.IsNullOrEmpty(port = ExternalAuthHandler.StartPortListener("facebook", null, QuameLix.ControlLibrary.Classes.StaticClass.UseExternalBrowserForAuth2)))
            {
                // Pass the port to the auth url 
                authUrl = QuameLix.CommonUtils.Utils.AddQueryStrings(authUrl, true, true, new string[] { string.Format("state={0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{{\"cbport\":{0}}}", port)))) });

                // Open the page dookmark on an external browser                    
                Utils.OpenLinkInBrowser(authUrl);
                this.cefExternalAuth = new QuameLix.ControlLibrary.CefForm();
                cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
                cefExternalAuth.Text = authWindowForm.Text;
                cefExternalAuth.SetInitSize(null, null, 694, 464, null, null);
                cefExternalAuth.StartPosition = FormStartPosition.CenterParent;                
                cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", "Facebook");
                // This blocks until the callback handler closes the dialog or the user closes it;
                // in the second case authComplete keeps its earlier value.
                cefExternalAuth.ShowDialog(authWindowForm);

                authComplete = this.authComplete;

                cefExternalAuth.Dispose();
                this.cefExternalAuth = null;

                // The listener is stopped again so it is not left open when the user closed the
                // dialog without a callback.
                this.ExternalAuthHandler.StopPortListener();
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function will be called to dipose all resources in this class
        /// </summary>
        public void Dispose()
        {
            if (this.externalAuthHandler != null)
            {
                // Only closes a handler that was actually created; the lazy property is not
                // touched, so Dispose never creates one.
                this.externalAuthHandler.Close();
            }
        }

    }
}
