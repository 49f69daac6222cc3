/*
 * Monitors a live stream for the host's streaming framework. It records viewer counts, shows
 * minute-based warnings before the stream's time limit, and raises a stop flag once that limit is
 * reached. UpdateMonitor receives the viewer count and seconds left, then updates the warnings and
 * the stop flag. CheckStreamStatus passes that flag back to the caller through its out parameter.
 * Start may switch the polling interval to the ad break's failure-reason polling value before
 * running the base loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Classes;

namespace FacebookLive
{
    /// <summary>
    /// Stream monitor that tracks the stream's viewers and enforces the stream time limit
    /// </summary>
    public class FacebookLiveStreamMonitor : BriviRa.StreamingSdk.StreamMonitor
    {

        public BriviRa.StreamingSdk.ChannelPropsForm1 ParentProps;
        /// <summary>
        /// Warning thresholds in minutes, each mapped to true while its notice is still due;
        /// UpdateMonitor flips an entry to false after showing it.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, bool> TimeLimitWarnings;
        /// <summary>
        /// Compared against secondsLeft in UpdateMonitor and divided by 60 for the limit-reached
        /// message.
        /// </summary>
        public int FacebookLiveTimeLimit;

        /// <summary>
        /// This is only used for testing purposes , we are forcing the stream to stop at a certain amount of time not reading the XML.
        /// 
        /// This variables is also not settable by the user. It's only emulating the STREAM LIMIT time.
        /// </summary>
        private int? facebookLiveTimeLimitTest = null;
        /// <summary>
        /// Read once from configuration and cached; an unparseable value becomes 0, and 0 leaves
        /// UpdateMonitor's countdown unshifted.
        /// </summary>
        public int FacebookLiveTimeLimitTest {
            get {
                if (!this.facebookLiveTimeLimitTest.HasValue) {
                    string val = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig("FBLIVETIMELIMITTEST", "fblivetimelimittest", "0");
                    int intVal;
                    this.facebookLiveTimeLimitTest = int.TryParse(val, out intVal) ? intVal : 0;
                }
                return this.facebookLiveTimeLimitTest.Value;
            }
        }

        #region SplitRolloutStreamMonitor
        /// <summary>
        /// Set by UpdateMonitor once the limit is reached and handed out by CheckStreamStatus as
        /// its stopStream value.
        /// </summary>
        protected internal bool StopStream;

        public override void Start()
        {
            var parentProps = this.ParentProps as FacebookLiveProps;

            // Change the base interval when we have ads
            if (parentProps.SupportsAds)
            {
                string msg = null;
                FacebookAdBreakConfig adBreak = null;

                try
                {

                    // Only an enabled ad break whose polling interval differs from the current one
                    // changes the interval; any exception from this lookup leaves the interval as
                    // it was and Start still runs.
                    if (parentProps.oauth.AdBreakExists(out adBreak, out msg))
                    {
                        if (adBreak.is_enabled && this.Interval != adBreak.failure_reason_polling_interval)
                        {
                            this.Interval = adBreak.failure_reason_polling_interval;
                            // Reenable because we need to refresh the ad panel once the ads are played
                            this.Properties.SetDataProperty("SupportsAds", new byte[] { 0x01 });
                        }
                    }
                }
                catch (Exception)
                {
         
                }               
            }
                        
            base.Start();
        }

        /// <summary>
        /// Limits the go-live reminder to the first CheckStreamStatus call of this monitor
        /// instance.
        /// </summary>
        bool showGoLiveReminder = true;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parent">The channel properties dialog that created it</param>
        public FacebookLiveStreamMonitor(BriviRa.StreamingSdk.ChannelPropsForm1 parent)
            : base()
        {
            ParentProps = parent;
            this.TimeLimitWarnings = new Dictionary<int, bool>();

            // The default "10|5|1" yields warnings at 10, 5 and 1 minutes; pieces that are not
            // integers are skipped and repeated numbers are added once.
            string config = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig("FBLIVETIMENOTIFY", "fblivetimenotify", "10|5|1");
            if (!string.IsNullOrEmpty(config))
            {
                var arr = config.Split('|');
                foreach (var val in arr)
                {
                    int tmp;
                    if (int.TryParse(val, out tmp))
                    {
                        if (!this.TimeLimitWarnings.ContainsKey(tmp))
                        {
                            this.TimeLimitWarnings.Add(tmp, true);
                        }
                    }
                }
            }

            this.Properties.SetDataProperty("PropAdsReadCountdownTextFromStatus", new byte[] { 0x01 });
        }

        public override void CheckStreamStatus(out bool stopStream)
        {
            stopStream = StopStream;
            // The flag is cleared before the saved stream key check, so the reminder is never
            // retried even when no notice was shown.
            if (showGoLiveReminder)
            {
                showGoLiveReminder = false;
                var oauth = (this.ParentProps as FacebookLiveProps).oauth;
                if (oauth.HasSavedStreamKeyAuth(oauth.Channel))
                {
                    this.ParentProps.Host.CallFunction2("showgrowlnotice", ParentProps.GetLocalizedText("msgGoLiveReminder"));
                }
            }
        }


        /// <summary>
        /// Viewer count from the previous UpdateMonitor call, used so only increases add to the
        /// total.
        /// </summary>
        int oldViewers = 0;
        public void UpdateMonitor(int viewers, int secondsLeft)
        {                               
            _viewers = viewers;            

            // When value is not set yet. Could be going live or shutting down               
            if (secondsLeft == int.MaxValue)
            {
                // int.MaxValue marks a seconds value not yet known; returning here also skips the
                // max and total viewer updates for this call.
                return;
            }
                       
            // With a test limit set, the countdown is shifted by FacebookLiveTimeLimit minus the
            // test value: a limit of 28800 and a test value of 600 turn 28700 seconds left into
            // 500, so the stop comes after roughly 600 seconds of streaming.
            if ((secondsLeft - (this.FacebookLiveTimeLimitTest > 0 ? this.FacebookLiveTimeLimit - this.FacebookLiveTimeLimitTest : 0)) <= 0)
            {
                this.StopStream = true;
                frmMessageBox.Show(string.Format(this.ParentProps.GetLocalizedText("msgStreamTimeLimitReached"), this.FacebookLiveTimeLimit / 60), string.Empty,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {               
                // Popup a notification
                if (this.TimeLimitWarnings != null && this.TimeLimitWarnings.Count > 0
                    && this.TimeLimitWarnings.ContainsValue(true))
                { 
                    // Picks the largest threshold still pending, so at most one warning fires per
                    // call: with 10|5|1 and 590 seconds left, 10 is chosen, 590 <= 600 shows the
                    // 10-minute notice and marks it done, and 5 waits for a later call.
                    int minveVal = this.TimeLimitWarnings.Where(v => v.Value == true).Select(k => k.Key).Max();
                    if ((secondsLeft - (this.FacebookLiveTimeLimitTest > 0 ? this.FacebookLiveTimeLimit - this.FacebookLiveTimeLimitTest : 0)) <= minveVal * 60)
                    {
                        this.TimeLimitWarnings[minveVal] = false;
                        this.ParentProps.Host.CallFunction2("showgrowlnotice", string.Format(this.ParentProps.GetLocalizedText("msgStreamTimeLimitUpdate"), minveVal), string.Empty, "info");
                    }
                }
            }
            if (_viewers > _maxViewers)
            {
                _maxViewers = _viewers;
            }

            if (this.oldViewers < _viewers)
            {
                // Only rises count toward the total: going from 5 to 8 adds 3, a drop to 4 adds
                // nothing, and a return to 6 adds 2.
                _totalViewers = _totalViewers + (_viewers - this.oldViewers);
            }
            this.oldViewers = _viewers;
        }
        #endregion
    }
}
