/*
 * Exposes the base browser control's JS callback and zoom calls inside the assembly, and resizes
 * the browser after each dialog resize.
 */
using QuameLix.ControlLibrary;
using System.Windows.Forms;

namespace FacebookLive {
    internal class CefWizard : CefControl {
        /// <summary>
        /// Passes straight to the base method so other types in the assembly can call it.
        /// </summary>
        internal void ProcessJSCallback(string callback, string result, bool writeToDebugView = false) {
            base.ProcessJSCallback(callback, result, writeToDebugView);
        }

        public override void SetZoomLevel(CefCOMLib.ICefBrowser cef) {
            base.SetZoomLevel(cef);
        }

        protected override void OnDialogResize(DialogResizeEventArgs e) {
            base.OnDialogResize(e);
            base.CefResize();
        }
    }
}
