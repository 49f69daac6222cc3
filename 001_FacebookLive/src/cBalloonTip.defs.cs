using System.Collections.Generic;

namespace FacebookLive
{
    public partial class cBalloonTip
    {
        private string _serviceDesc;
        private string _curResJson;
        /// <summary>Rows of the bitrate table, as FacebookLiveProps.ResList_Adjusted.</summary>
        private List<List<int>> _resList;
        private bool _is720plusCapable;
        private decimal _curFpsJson;
    }
}
