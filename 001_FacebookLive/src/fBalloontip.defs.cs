namespace FacebookLive
{
    public partial class fBalloontip
    {
        /// <summary>
        /// protected internal: reachable from derived forms and from any code in this assembly.
        /// </summary>
        protected internal cBalloonTip cBalloonTip;
    }
}
