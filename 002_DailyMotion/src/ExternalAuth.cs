/*
 * Runs an OAuth login in the system browser and waits for the result on a local port. DoAuthProc
 * starts a port listener, puts the port into the state parameter of the auth URL, opens it in the
 * browser and shows a modal loader form. When the listener receives the post,
 * preExternalAuthHandler stops listening, brings the main window back to the front, hands the
 * content to ProcessAuthResult and cancels the modal form, so DoAuthProc can copy out the result.
 * Dispose closes the handler if one was created.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using QuameLix.CommonUtils;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Classes;

namespace DailyMotion
{
    class ExternalAuth : IDisposable
    {
        IntPtr mainHandle;
        CefForm cefExternalAuth;
        oAuthDailyMotion oauthInst;
        ExternalAuthHandler externalAuthHandler;
        /// <summary>
        /// Created on first use, with the post callback wired once to preExternalAuthHandler.
        /// </summary>
        ExternalAuthHandler ExternalAuthHandler
        {
            get {
                if (externalAuthHandler == null)
                {
                    externalAuthHandler = new ExternalAuthHandler();
                    externalAuthHandler.OnAuthPostHandler = new ExternalAuthHandler.OnAuthPost(preExternalAuthHandler);
                }

                return externalAuthHandler;
            }
        }

        /// <summary>
        /// The cancelled DialogResult closes the modal form, which lets ShowDialog in DoAuthProc
        /// return.
        /// </summary>
        private void preExternalAuthHandler(String param, String content)
        {
            ExternalAuthHandler.StopPortListener();

            if(mainHandle != IntPtr.Zero)
            {
                // The window handle is passed to the script-plugin window calls as an invariant
                // decimal string.
                string mainhndl = ((Int64)mainHandle).ToString(NumberFormatInfo.InvariantInfo);

                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetState", new System.Collections.Generic.List<string>() { mainhndl });
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetForegroundWindow", new System.Collections.Generic.List<string>() { mainhndl });
            }

            authComplete = oauthInst.ProcessAuthResult(content);

            if (cefExternalAuth != null)
            {
                cefExternalAuth.DialogResult = DialogResult.Cancel;
            }
        }

        const string serviceName    = "dailymotion";
        /// <summary>
        /// Set by preExternalAuthHandler and copied to the out parameter once the dialog closes.
        /// </summary>
        bool authComplete;
        public bool DoAuthProc(oAuthDailyMotion oauthInst, Form authWindowForm, IAddinHost host, string authUrl, out bool authComplete)
        {
            authComplete        = false;
            this.oauthInst      = oauthInst;

            // Only the first form's handle is kept; later calls reuse it for restoring the window.
            if (mainHandle == IntPtr.Zero)
            {
                mainHandle = authWindowForm.Handle;
            }

            // Stops any listener left from an earlier attempt before a new one is started.
            ExternalAuthHandler.StopPortListener(false);
            string portStr;

            //start listening
            if (!String.IsNullOrEmpty(portStr = ExternalAuthHandler.StartPortListener(serviceName, null, StaticClass.UseExternalBrowserForAuth2)))
            {
                // The port travels in state as Base64 of a small JSON object; port 5000 gives
                // {"cbport":5000} before encoding.
                authUrl = QuameLix.CommonUtils.Utils.AddQueryStrings(authUrl, true, true, String.Format("state={0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{{\"cbport\":{0}}}", portStr)))));

                BriviRa.Quamelix.AddinFramework.Utils.OpenLinkInBrowser(authUrl);

                // The modal form shows a local loader page while the login happens in the external
                // browser.
                cefExternalAuth                 = new CefForm();
                cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
                cefExternalAuth.Text            = authWindowForm.Text;
                cefExternalAuth.SetInitSize(null, null, 694, 464, null, null);
                cefExternalAuth.StartPosition   = FormStartPosition.CenterParent;
                cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", serviceName);

                cefExternalAuth.ShowDialog(authWindowForm);

                authComplete    = this.authComplete;
                cefExternalAuth.Dispose();
                cefExternalAuth = null;

                // The listener is stopped again here in case the dialog was closed without a
                // callback.
                ExternalAuthHandler.StopPortListener();
                return true;
            }

            // No port was opened, so no browser was launched and authComplete stays false.
            return false;
        }

        public void Dispose()
        {
            if(externalAuthHandler != null)
            {
                externalAuthHandler.Close();
            }
        }

    }
}
