/*
 * Signs in through the system browser, with each step in a set order. DoAuthProc starts a local
 * listener, puts its port into the sign-in URL's state, opens the URL and then blocks on a modal
 * window. When the listener receives a result, preExternalAuthHandler stops it, passes the content
 * to Auth.ProcessAuthResult and closes the window, which lets DoAuthProc continue. The two methods
 * share the result through the authComplete field.
 */
using System;
using System.Text;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Classes;

namespace Kick
{
    /// <summary>
    /// Runs sign-in in the system browser and shows a modal waiting window until the local port
    /// listener receives the authorization result, which goes to Auth.ProcessAuthResult.
    /// </summary>
    class ExternalAuth : IDisposable
    {
        const string serviceName = "kick";

        Form owner;
        CefForm cefExternalAuth;
        Auth oauthInst;
        bool authComplete;
        ExternalAuthHandler externalAuthHandler;

        ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (externalAuthHandler == null)
                {
                    externalAuthHandler = new ExternalAuthHandler();
                    // The callback is attached only when the handler is first built, and later
                    // listener starts reuse that handler.
                    externalAuthHandler.OnAuthPostHandler = preExternalAuthHandler;
                }

                return externalAuthHandler;
            }
        }

        private void preExternalAuthHandler(string param, string content)
        {
            ExternalAuthHandler.StopPortListener();

            // The window that started sign-in comes back to the front.
            owner?.Activate();

            // Kept in the field because DoAuthProc reads it only after the modal window has
            // closed.
            authComplete = oauthInst.ProcessAuthResult(content);

            if (cefExternalAuth != null)
            {
                // Setting DialogResult closes the modal window, so ShowDialog in DoAuthProc
                // returns.
                cefExternalAuth.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Returns false only when no listener port could be started; authComplete tells whether a
        /// result was received and exchanged for a token.
        /// </summary>
        public bool DoAuthProc(Auth oauthInst, Props authWindowForm, IAddinHost host, string authUrl, out bool authComplete)
        {
            authComplete = false;
            this.oauthInst = oauthInst;

            owner = authWindowForm;

            // Stops any listener left from an earlier attempt before a new one is started.
            ExternalAuthHandler.StopPortListener(false);
            string port = ExternalAuthHandler.StartPortListener(serviceName, null, StaticClass.UseExternalBrowserForAuth2);
            if (String.IsNullOrEmpty(port))
            {
                return false;
            }

            // The state is base64 of a small JSON object carrying the port; port 5000 gives
            // {"cbport":5000} before encoding.
            authUrl = QuameLix.CommonUtils.Utils.AddQueryStrings(authUrl, true, true, String.Format("state={0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{{\"cbport\":{0}}}", port)))));

            BriviRa.Quamelix.AddinFramework.Utils.OpenLinkInBrowser(authUrl);

            cefExternalAuth = new CefForm();
            cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
            cefExternalAuth.Text = authWindowForm.Text;
            cefExternalAuth.SetInitSize(null, null, 694, 464, null, null);
            cefExternalAuth.StartPosition = FormStartPosition.CenterParent;
            cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", serviceName);
            cefExternalAuth.ShowDialog(authWindowForm);

            // Copies what the callback stored while the window was open.
            authComplete = this.authComplete;
            cefExternalAuth.Dispose();
            cefExternalAuth = null;

            // Also stops the listener when the window closed before any result arrived.
            ExternalAuthHandler.StopPortListener();
            return true;
        }

        public void Dispose()
        {
            if (externalAuthHandler != null)
            {
                externalAuthHandler.Close();
            }
        }
    }
}
