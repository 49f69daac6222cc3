namespace Twitch
{
  partial class ExternalAuth
  {
    /// <summary>The waiting window shown while the sign-in runs in the browser.</summary>
    QuameLix.ControlLibrary.CefForm cefExternalAuth;
  }
}
