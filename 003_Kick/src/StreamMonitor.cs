namespace Kick
{
    /// <summary>
    /// Monitor of a live Kick stream: each poll reads the viewer count of the signed-in user's
    /// livestream and keeps the current, highest and accumulated viewer figures.
    /// </summary>
    public class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
    {
        private readonly Auth auth;
        private readonly string userName;
        private int oldViewers;

        public StreamMonitor(Auth auth, string userName)
        {
            this.auth = auth;
            this.userName = userName;
            SetFetchChannelMetricsHandler(fetchViewerCount);
        }

        private void fetchViewerCount()
        {
            int viewers = auth.GetViewerCount();
            if (viewers < 0)
                return;

            _viewers = viewers;
            if (_viewers > _maxViewers)
                _maxViewers = _viewers;
            if (_viewers > oldViewers)
                _totalViewers += _viewers - oldViewers;
            oldViewers = _viewers;

            ApiBase.Utility.WriteToDebugView(string.Format("{0} viewers: {1} | max: {2} | total: {3}", userName, _viewers, _maxViewers, _totalViewers));
        }
    }
}
