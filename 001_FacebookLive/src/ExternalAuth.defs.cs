namespace FacebookLive
{
    internal partial class ExternalAuth
    {
        /// <summary>The waiting window shown while the browser signs in.</summary>
        private QuameLix.ControlLibrary.CefForm cefExternalAuth;
    }
}
