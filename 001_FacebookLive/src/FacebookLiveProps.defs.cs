namespace FacebookLive
{
    public partial class FacebookLiveProps
    {
        /// <summary>The easy-setup page over the form.</summary>
        private CefWizard cefWizard;
    }
}
