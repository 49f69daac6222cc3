/*
 * Prepares a streaming channel for an ingest service and authenticates it before a broadcast
 * starts. GetRtmp(StartStreamArgs) is the entry point. It resolves the server URL from the
 * preferred selection, which is either an automatic RTMPS/RTMP key or a named ingest server, and
 * checks that a stream key exists. It then applies preset, audio and delay defaults. In multitrack
 * mode it first calls GetClientConfiguration, which posts machine capabilities and preferences as
 * JSON and rewrites the channel's encoder, audio and extra video tracks from the reply. GetIngests
 * keeps the ingest server list in a cache that GetRtmp and GetRtmpTargets both read. Errors are
 * usually stored on the stream arguments rather than thrown.
 */
using BriviRa.Quamelix.AddinFramework;
using BriviRa.StreamingSdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using QuameLix.CommonUtils;
using QuameLix.CommonUtils.GPU;
using QuameLix.ControlLibrary.Extensions;
using System.Text;
using System.Globalization;
using QuameLix.ControlLibrary;
using System.Runtime.InteropServices;
using Utils = BriviRa.Quamelix.AddinFramework.Utils;

namespace JalroFen
{
    /// <summary>
    /// Streaming authentication for one channel, built on StreamAuth; the base class supplies the
    /// RTMP lookups, web requests, configuration access and username that the overrides here
    /// extend.
    /// </summary>
    public class Auth : StreamAuth, IDisposable
    {
        /// <summary>
        /// The ChannelProps passed to the constructor, cast to Props, so it is null when the parent
        /// is another ChannelProps type; Dispose and the finalizer also set it to null. GetRtmp,
        /// SetAacDefaults and GetClientConfiguration dereference it directly, so they need a live
        /// Props parent.
        /// </summary>
        internal Props _parent;
        /// <summary>
        /// Path of the cached XML configuration: the running assembly's path with its extension
        /// replaced, so a library at C:\addins\JalroFen.dll maps to C:\addins\JalroFen.config.xml.
        /// </summary>
        private readonly string _configXmlFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".config.xml");
        /// <summary>
        /// Placeholder values stored in Channel.PreferredRtmpUrl instead of a real URL; they mean
        /// the server is picked automatically over plain RTMP or over RTMPS, and GetRtmpTargets
        /// maps the two "Auto" labels to them.
        /// </summary>
        internal const string AutoRtmpKey = "auto-rtmp";
        internal const string AutoRtmpsKey = "auto-rtmps";
        /// <summary>
        /// Becomes true only after LoadIngestLocation has downloaded the location list and saved it
        /// into the config file; from then on that method reads the file instead of the network.
        /// </summary>
        private bool locationsLoaded = false;
        /// <summary>
        /// Optional defaults source; when set, SetChannelDefaults uses it in preference to the
        /// parent's ChannelDefaultsInt.
        /// </summary>
        internal Channel ChannelDefaults;
        private ChannelProps channelProps;
        /// <summary>
        /// Bandwidth-test flag copied from the stream arguments at the start of GetRtmp and reset
        /// to false on every exit path. While it is true, a pending error is thrown instead of
        /// returned, and the audio and delay defaults are skipped.
        /// </summary>
        private bool _isBwTesting;
        private volatile DialogResult _popupResult;
        private StartStreamArgs _streamArgs;

        /// <summary>
        /// Cached ingest server list filled by GetIngests; a null or empty list makes the next
        /// GetIngests call fetch again even when not forced.
        /// </summary>
        private List<Ingest> ingests;
        /// <summary>
        /// Ingest-list endpoint resolved through StaticClass.CheckConfig from the two configuration
        /// names, with the literal as the fallback; being an expression-bodied property, it is
        /// resolved again on every access.
        /// </summary>
        private static string find_ingest_api_url => BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig("JALROFENINGESTURL", "jalrofeningesturl", "https://ingest.contribute.live-video.net/api/v2/ingests");
        /// <summary>
        /// Client-configuration endpoint used by GetClientConfiguration, resolved the same way as
        /// the ingest URL on every access.
        /// </summary>
        private static string get_client_config_api_url => BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig("JALROFENCLIENTCONFIGURL", "jalrofenclientconfigurl", "https://ingest.contribute.live-video.net/api/v3/GetClientConfiguration");



        /// <summary>
        /// Keeps the parent twice: as Props in _parent for host and defaults access, and as
        /// ChannelProps in channelProps for localized error text in getWebExceptionMessage.
        /// </summary>
        public Auth(ChannelProps parent)
        {
            _parent = parent as Props;
            channelProps = parent;
            // Ten seconds for requests made through the base class.
            RequestTimeout = 10000; // ms
        }

        /// <summary>
        /// call to release object
        /// </summary>
        ~Auth()
        {
            // The finalizer only drops the parent reference; no other resources are held by this
            // class.
            _parent = null;
        }

        /// <summary>
        /// call to release object
        /// </summary>
        public void Dispose()
        {
            // Only the parent reference is released, so any later call that reaches _parent
            // without a null check throws a NullReferenceException.
            _parent = null;
        }

        /// <summary>
        /// Checks if Rtmp information can be retrieved
        /// </summary>
        public override bool CheckRtmp()
        {
            // Runs the out-parameter GetRtmp and discards both values, so the check succeeds when
            // a stream name already exists or the base lookup succeeds; any exception becomes
            // false.
            try
            {
                return GetRtmp(out _, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retrieves the RTMP Url and Stream Name
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // Copied first so that every return path below can reset it, including the early
            // returns for a missing stream key and for errors.
            _isBwTesting = streamArgs.xsplitbwtest;

            // Saved before the base call so the URL can be restored when it is empty afterwards;
            // it also becomes the fallback automatic ingest URL further down.
            var savedRtmpUrl = streamArgs.RtmpUrl;
            var ch = streamArgs.Channel;
            if (base.GetRtmp(streamArgs))
            {
                if (string.IsNullOrEmpty(streamArgs.RtmpUrl))
                {
                    streamArgs.RtmpUrl = savedRtmpUrl;
                }

                // Multitrack mode is on only when the config value is exactly "1"; null or any
                // other value means a single track.
                bool isMultitrackVideo = ch.GetRtmpConfig("multitrack_video") == "1";

                // An empty ServiceType counts as RTMP, so only an explicit non-"rtmp" type skips
                // the ingest-server resolution below.
                bool isRtmp = string.IsNullOrEmpty(ch.ServiceType) || "rtmp".Equals(ch.ServiceType);
                // With no preferred URL the form's default, Auto (RTMPS), is used.
                var purl = isRtmp ? (string.IsNullOrEmpty(ch.PreferredRtmpUrl) ? AutoRtmpsKey : ch.PreferredRtmpUrl) : null;
                // Traced: purl auto-rtmps gives useRtmps and useRtmp both true; auto-rtmp gives
                // useRtmps false and useRtmp true; a concrete URL gives both false; a non-RTMP
                // service gives both false.
                bool useRtmps = isRtmp ? purl == AutoRtmpsKey : false;
                bool useRtmp = isRtmp ? useRtmps || purl == AutoRtmpKey : false;

                string servName;
                bool foundServer = false;

                if (isRtmp)
                {
                    // In single-track automatic mode the name is built as the localized Auto label
                    // plus "(RTMPS)" or "(RTMP)". Multitrack mode or a concrete URL asks the
                    // parent for the saved server name instead.
                    servName = useRtmp && !isMultitrackVideo ? $"{_parent.GetLocalizedText("lblAuto")} ({(useRtmps ? "RTMPS" : "RTMP")})" : _parent.getServerName(ch);
                    if (!string.IsNullOrEmpty(servName))
                    {
                        // Automatic selection is recognised only by the localized Auto prefix,
                        // compared without regard to case.
                        foundServer = servName.StartsWith(_parent.GetLocalizedText("lblAuto"), StringComparison.OrdinalIgnoreCase);
                        if (foundServer)
                        {
                            // For automatic selection the saved URL is kept as both the automatic
                            // ingest URL and the RTMP URL when the base call left them empty.
                            streamArgs.AutoIngestName = servName;
                            if (string.IsNullOrEmpty(streamArgs.AutoIngestUrl))
                            {
                                streamArgs.AutoIngestUrl = savedRtmpUrl;
                            }

                            if (string.IsNullOrEmpty(streamArgs.RtmpUrl))
                            {
                                streamArgs.RtmpUrl = savedRtmpUrl;
                            }
                        }
                        else
                        {
                            // Reads the cached list and fetches only when the cache is empty. With
                            // no dialog and throwApiException set, a failed fetch throws a
                            // ShowMessageException out of GetRtmp instead of returning null.
                            var ingests = GetIngests(getFromServer: false, prune: false, showApiErrorDialog: false, throwApiException: true);
                            if (ingests != null)
                            {
                                foreach (var ingest in ingests)
                                {
                                    // Server names come from GetRtmpTargets as "<ingest name>
                                    // (RTMPS)" or "<ingest name> (RTMP)", so a prefix match on the
                                    // ingest name identifies the server.
                                    if (servName.StartsWith(ingest.name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        foundServer = true;
                                        // With no preferred URL, a matching name is enough to
                                        // accept the server, and the URL is left as the base call
                                        // set it.
                                        if (string.IsNullOrEmpty(ch.PreferredRtmpUrl))
                                        {
                                            break;
                                        }
                                        // The protocol suffix chosen in the server list decides
                                        // between the secure and the plain template.
                                        var url = servName.EndsWith("(RTMPS)") ? ingest.url_template_secure : ingest.url_template;

                                        // The URL is the template cut just before the
                                        // "{stream_key}" placeholder, so a template ending in
                                        // "/{stream_key}" keeps its trailing slash. The result
                                        // goes to the channel, its preferred URL and the stream
                                        // arguments.
                                        ch.RtmpUrl = ch.PreferredRtmpUrl = streamArgs.RtmpUrl =
                                            url.Substring(0, url.IndexOf("{stream_key}"));
                                        break;
                                    }
                                }
                            }

                        }
                    }
                    
                    // No automatic label and no matching ingest: both URLs are cleared so that a
                    // stale server is not used.
                    if (!foundServer)
                    {
                        streamArgs.RtmpUrl = ch.PreferredRtmpUrl = null;
                    }
                }

                //must be placed after restoring preffered rtmp url
                ch.RtmpUrl = streamArgs.RtmpUrl;

                //check to see if stream has something to stream
                if (string.IsNullOrEmpty(streamArgs.StreamName))
                {
                    // A missing stream key stops the start with a user-facing message. The
                    // password is cleared, and false is returned without throwing, even during a
                    // bandwidth test.
                    streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText("msgStreamKeyMustBeSpecified"));
                    _isBwTesting = false;

                    ch.Password = null;

                    return false;
                }

                // Copies the stream key onto the channel so the client-configuration request below
                // can send it as the authentication value.
                ch.StreamName = streamArgs.StreamName = streamArgs.StreamName;

                // Applies the preset and useFtl defaults before any multitrack request, so encoder
                // settings returned by the service override them.
                SetChannelDefaults(ch);

                string streamN = null;
                if (isMultitrackVideo)
                {
                    // May rewrite the channel's encoder, audio and extra video settings. chex
                    // receives any error or warning, and the returned body is null when the
                    // request failed or produced no usable reply.
                    var mvChoice = GetClientConfiguration(ch, out var chex, out _);

                    //iterate json and gather endpoints
                    if (mvChoice != null)
                    {
                        var confMetadata = mvChoice.meta;
                        if (confMetadata != null)
                        {
                            // The configuration id later becomes the clientConfigId query value
                            // attached to the stream key.
                            streamN =  confMetadata.config_id.ToString("D");
                        }
                        var ies = mvChoice.ingest_endpoints;
                        // Inside multitrack mode the second half of the test is false, so
                        // endpoints are applied only when the configuration call reported neither
                        // an error nor a warning.
                        if (chex == null || (!isMultitrackVideo && ies.Count >= 1))
                        {
                            // The endpoint is picked by its protocol string. With a concrete
                            // preferred URL useRtmps is false, so the RTMP endpoint is looked up.
                            var rtmpendpoint = isRtmp ? ies.Find(e => e.protocol == (useRtmps ? "RTMPS" : "RTMP")) : null;
                            if (isRtmp && rtmpendpoint == null)
                            {
                                // No endpoint matches the protocol, so the stream cannot start.
                                chex = new ShowMessageException(_parent.GetLocalizedText("msgMultitrackVideoApiError"));
                            }
                            else if (isRtmp)
                            {
                                if (useRtmp)
                                {
                                    // Only automatic mode takes the endpoint URL. Unlike the
                                    // ingest templates above, "/{stream_key}" is removed together
                                    // with its slash.
                                    streamArgs.AutoIngestUrl = rtmpendpoint.url_template.Replace("/{stream_key}", "");
                                }
                                // The stream key becomes the endpoint's authentication value plus
                                // an optional query, so authentication "abc" with configuration id
                                // "42" gives "abc?clientConfigId=42"; without an id the
                                // authentication value is used alone.
                                ch.StreamName = streamArgs.StreamName = string.Format("{0}{1}", rtmpendpoint.authentication,
                                    string.IsNullOrEmpty(streamN) ? "" : string.Format("?clientConfigId={0}", streamN));

                                // The preferred URL is taken from AutoIngestUrl; when that is
                                // empty, the current RTMP URL is left unchanged.
                                ch.PreferredRtmpUrl = streamArgs.AutoIngestUrl;
                                if (!string.IsNullOrEmpty(ch.PreferredRtmpUrl))
                                {
                                    ch.RtmpUrl = streamArgs.RtmpUrl = ch.PreferredRtmpUrl;
                                }
                            }
                        }
                    }

                    // Deauthorize is turned off so that a configuration error or warning is
                    // reported without signing the user out; the stream arguments carry it to the
                    // checks below.
                    if (chex != null)
                    {
                        chex.Deauthorize = false;
                        streamArgs.Exception = chex;
                    }
                }

                if(!isRtmp)
                {
                    // Non-RTMP services stream to the channel's ServerUrl with no stream name.
                    ch.PreferredRtmpUrl = streamArgs.RtmpUrl = ch.ServerUrl;
                    ch.StreamName = streamArgs.StreamName = null;
                }

                //if capabilities found an exception, return
                if (streamArgs.Exception != null)
                {
                    // During a bandwidth test the error propagates as an exception; otherwise the
                    // caller sees false with the error left on the stream arguments.
                    if (_isBwTesting)
                    {
                        _isBwTesting = false;
                        throw streamArgs.Exception;
                    }
                    return false;
                }

                if (!_isBwTesting)
                {
                    // Audio and delay defaults are applied only for real broadcasts, not bandwidth
                    // tests.
                    SetAacDefaults(streamArgs);

                    if (isRtmp)
                    {
                        var atvalue = 0;
                        // An unparsable or missing rtmp_delay leaves atvalue at 0, which falls
                        // into the branch that clears both delay settings.
                        Int32.TryParse(ch.GetRtmpConfig("rtmp_delay"), NumberStyles.Integer
                                        , NumberFormatInfo.InvariantInfo, out atvalue);
                        // Only a delay above 10000 copies the connect and disconnect delay values
                        // from the parent's defaults; 10000 or less removes them from the channel.
                        var useDelayOptions = atvalue > 10000;

                        if (useDelayOptions)
                        {
                            var props = _parent;
                            if (props != null)
                            {
                                ch.SetRtmpConfig("rtmp_delayconn", props.ChannelDefaultsInt.GetRtmpConfig("rtmp_delayconn"));
                                ch.SetRtmpConfig("rtmp_delaydisconn",
                                                  props.ChannelDefaultsInt.GetRtmpConfig("rtmp_delaydisconn"));
                            }
                        }
                        else
                        {
                            ch.SetRtmpConfig("rtmp_delayconn", null);
                            ch.SetRtmpConfig("rtmp_delaydisconn", null);
                        }
                    }
                }
                
                _isBwTesting = false;

                return true;
            }
            else
            {
                // The base authentication failed, so the stored password is cleared and false is
                // returned without setting an exception here.
                _isBwTesting = false;

                ch.Password = null;
                return false;
            }
        }


        /// <summary>
        /// Keeps the ingest server name in the first ServiceProperties entry of the host's shared
        /// data for this profile; an empty list gets a new entry first, and any further entries are
        /// written back unchanged.
        /// </summary>
        internal void SaveIngestServer(IAddinHost host, string profileId, string ingestServerName)
        {
            var props = ServicePropertiesList.Deserialize(host.LoadShareServiceData(profileId));
            if(props.Count == 0 )
            {
                props.Add(new ServiceProperties());
            }
            props[0].SetStringProperty("Ingest Location", ingestServerName);
            host.StoreShareServiceData(profileId, props.Serialize());
        }
        /// <summary>
        /// Reads the value SaveIngestServer stores and returns an empty string when the profile has
        /// no stored entries.
        /// </summary>
        internal string LoadIngestServer(IAddinHost host, string profileId)
        {
            var props = ServicePropertiesList.Deserialize(host.LoadShareServiceData(profileId));
            var ingestServerName = "";
            if (props.Count > 0){
                ingestServerName = props[0].GetStringProperty("Ingest Location");
            }
            return ingestServerName;
        }

        /// <summary>
        /// Replaces each audio or encoder field of the channel that is empty or not valid with the
        /// parent's ChannelDefaultsInt value, so a stream always starts with an AAC codec and a
        /// format and bitrate pair listed in the parent's tables.
        /// </summary>
        private void SetAacDefaults(StartStreamArgs streamArgs)
        {
            var props = _parent.ChannelDefaultsInt;
            var ch = streamArgs.Channel;
            // Any codec whose name does not contain "aac" in any case is replaced, so a codec
            // chosen for another service does not carry over.
            if (string.IsNullOrEmpty(ch.ACodec) || !Regex.IsMatch(ch.ACodec, "aac", RegexOptions.IgnoreCase))
            {
                ch.ACodec = props.ACodec;
            }
            if (string.IsNullOrEmpty(ch.CBR))
            {
                ch.CBR = props.CBR;
            }
            if (string.IsNullOrEmpty(ch.KeyInt))
            {
                ch.KeyInt = props.KeyInt;
            }
            // The format is kept only when some AudioFormatsExInt key starts with "<AudioFormat>|"
            // and contains the codec name; for format "17" with codec "libw7aac" a key starting
            // "17|" and containing "libw7aac" is needed.
            if (!_parent.AudioFormatsExInt.Any(kvp => kvp.Key.StartsWith(ch.AudioFormat + "|") && kvp.Key.Contains(ch.ACodec)))
            {
                ch.AudioFormat = props.AudioFormat;
            }

            Int32.TryParse(ch.AudioFormat, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var af);
            Int32.TryParse(ch.ABitRate, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var br);
            // Values that fail to parse become 0, so an empty bitrate or format fails the table
            // lookup and the default bitrate is used.
            if (!_parent.AudioBitratesContainsKey(af) || !_parent.AudioBitratesContains(af, br))
            {
                ch.ABitRate = props.ABitRate;
            }
            var v2 = Regex.Match(ch.AudioFormat2, "\\d+/([12])").Groups[1].Value;

            // AudioFormat2 always becomes "44100/2" when the format is "17" and "44100/1"
            // otherwise; parseAudioConfig uses the same mapping, turning two channels into "17".
            ch.AudioFormat2 = "44100/"+((ch.AudioFormat == "17")
                                ? "2"
                                : "1");

        }
        /// <summary>
        /// Applies preset and useFtl defaults from ChannelDefaults, or from the parent's
        /// ChannelDefaultsInt when that is null.
        /// </summary>
        private void SetChannelDefaults(Channel channel)
        {
            var src = ChannelDefaults != null ? ChannelDefaults : _parent?.ChannelDefaultsInt;

            if (src != null)
            {
                // The preset is reset only when it is empty or matches one of the two names in the
                // pattern, and only when no x264 preset list exists yet; a user-chosen preset is
                // left alone.
                if (string.IsNullOrEmpty(channel.Preset) ||
                    Regex.IsMatch(channel.Preset, "XSplit Default|veryfast", RegexOptions.IgnoreCase))
                {
                    if (channel.X264Presets == null || channel.X264Presets.Length == 0)
                    {
                        channel.Preset = string.Empty;
                        channel.X264Presets = new[] { "veryfast" };
                    }
                }
            }

            // useFtl is copied from the defaults source on every call, whatever the preset branch
            // did.
            channel.SetRtmpConfig("useFtl", src.GetRtmpConfig("useFtl"));
        }

        /// <summary>
        /// Retrieves the RTMP Url and Stream Name. If streamName is already set then return the RTMP Url and Stream Name, don't do authentication.
        /// </summary>
        /// <param name="rtmpUrl">The RTMP Url</param>
        /// <param name="streamName">The Stream Name</param>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            // A stream name already on the parent's channel short-circuits authentication: no URL
            // is returned and the base lookup is skipped.
            streamName = _parent?.Channel == null ? null : _parent.Channel.StreamName;
            if (string.IsNullOrEmpty(streamName))
            {
                return base.GetRtmp(out rtmpUrl, out streamName);
            }
            else
            {
                rtmpUrl = null;
                // This branch is reached only with a non-empty name, so it returns true.
                return !string.IsNullOrEmpty(streamName);
            }
        }

        /// <summary>
        /// Retrieves the available RTMP urls
        /// </summary>
        public override Dictionary<string, string> GetRtmpTargets()
        {
            // Maps the preferred URL to a protocol choice: auto-rtmps gives true, auto-rtmp gives
            // false, and anything else gives null, which lists both protocols for each server.
            var channel = _parent.Channel;
            return GetRtmpTargets(false, useRtmpsUrl: channel.PreferredRtmpUrl == AutoRtmpsKey ? true : channel.PreferredRtmpUrl == AutoRtmpKey ? false : default(bool?));
        }
        /// <summary>
        /// Builds the display-label to URL map for the server picker. The two Auto entries come
        /// first and map to the placeholder keys; each ingest server follows with its URL cut
        /// before "{stream_key}".
        /// </summary>
        public Dictionary<string, string> GetRtmpTargets(bool prune, bool showApiErrorDialog = true, 
                                    bool throwApiException = false, bool? useRtmpsUrl = default(bool?), bool sorted = false, bool listRtmpsFirst = true)
        {
               var rtmpTargets = new Dictionary<string, string>
               {
                {string.Format("{0} (RTMPS {1})", _parent.GetLocalizedText("lblAuto"), _parent.GetLocalizedText("lblRecommended")), AutoRtmpsKey},
                {string.Format("{0} (RTMP)", _parent.GetLocalizedText("lblAuto"), _parent.GetLocalizedText("lblRecommended")), AutoRtmpKey}
               };

                IDictionary<string, string> ingestRtmpTargets;
                IDictionary<string, string> ingestRtmpTargets2 = null;

                // Sorting orders the ingest entries by label; the two Auto entries are added
                // earlier, so they stay ahead of them.
                if (sorted)
                {
                    ingestRtmpTargets = new SortedDictionary<string, string>();
                }
                else
                {
                    ingestRtmpTargets = new Dictionary<string, string>();
                }
                // The second map exists only when both protocols are listed and RTMPS should come
                // first; it holds the RTMP entries so they are appended after every RTMPS entry.
                if (listRtmpsFirst == true && useRtmpsUrl == default(bool?))
                {
                    if (sorted)
                    {
                        ingestRtmpTargets2 = new SortedDictionary<string, string>();
                    }
                    else
                    {
                        ingestRtmpTargets2 = new Dictionary<string, string>();
                    }
                }

                try
                {

                    var ingests = GetIngests(false, prune, showApiErrorDialog, throwApiException);
                    if (ingests != null)
                    {
                        // With no protocol choice the first pass lists the RTMPS URL.
                        var useRtmps = useRtmpsUrl ?? true;
                        foreach (var ingest in ingests)
                        {
                            var key = string.Format("{0} ({1})", ingest.name, useRtmps ? "RTMPS" : "RTMP");
                            var url = useRtmps ? ingest.url_template_secure : ingest.url_template;
                            ingestRtmpTargets[key] = url.Substring(0, url.IndexOf("{stream_key}"));

                            // With no choice each server gets a second entry, so an ingest named
                            // "X" yields "X (RTMPS)" and "X (RTMP)"; the RTMP one goes to the
                            // second map when it exists.
                            if (useRtmpsUrl == default(bool?))
                            {
                                key = string.Format("{0} ({1})", ingest.name, "RTMP");
                                url = ingest.url_template;
                                if (ingestRtmpTargets2 == null)
                                {
                                    ingestRtmpTargets[key] = url.Substring(0, url.IndexOf("{stream_key}"));
                                }
                                else
                                {
                                    ingestRtmpTargets2[key] = url.Substring(0, url.IndexOf("{stream_key}"));
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Fetch or parse errors are swallowed unless throwApiException is set; the
                    // caller then still gets the Auto entries and any servers added before the
                    // failure.
                    if (throwApiException) throw;
                }

                foreach (var kvp in ingestRtmpTargets)
                {
                    // Add throws if an ingest label equals one of the Auto labels already present.
                    rtmpTargets.Add(kvp.Key, kvp.Value);
                }
                if (ingestRtmpTargets2 != null && ingestRtmpTargets2.Count > 0)
                {
                    foreach (var kvp in ingestRtmpTargets2)
                    {
                        // The indexer is used here, so a later entry with the same label replaces
                        // the earlier one instead of throwing.
                        rtmpTargets[kvp.Key] = kvp.Value;
                    }
                }

                return rtmpTargets;
        }

        /// <summary>
        /// Returns the location XML. The first successful call downloads it from the url attribute
        /// of config/locations and merges it into the saved config file. After that the file is
        /// read. A failed download also falls back to the file, and any failure leaves an empty
        /// document.
        /// </summary>
        internal XmlDocument LoadIngestLocation()

        {
            var doc = new XmlDocument();
            if (locationsLoaded)
            {
                try
                {
                    doc.Load(_configXmlFile);
                }
                catch
                {
                    // ignored
                }
            }
            else
            {

                var url = GetConfig("config/locations", "url", "");
                try
                {
                    var xmlResp = WebRequest(Method.GET, url);
                    if (!string.IsNullOrEmpty(xmlResp))
                    {
                        doc.LoadXml(xmlResp);

                        //save to config.xml
                        try
                        {
                            var xmlConfig = GetXmlConfig();
                            // Only the inner XML of the locations node is replaced; the rest of
                            // the saved config is kept, and the url attribute is updated only when
                            // the reply names one.
                            xmlConfig.SelectSingleNode("config/locations").InnerXml = doc.SelectSingleNode("config/locations").InnerXml;

                            url = Utils.GetXmlValueDef(doc.SelectSingleNode("config/locations"), "url", "");
                            if (!string.IsNullOrEmpty(url))
                            {
                                Utils.SetAttribute(xmlConfig, xmlConfig.SelectSingleNode("config/locations"), "url", url);
                            }
                            xmlConfig.Save(_configXmlFile);
                            // Set only after the save succeeds, so a failed save makes the next
                            // call download again.
                            locationsLoaded = true;
                        }

                        catch
                        {
                            // ignored
                        }
                    }
                }
                catch
                {
                    // A failed request falls back to the last saved copy; an empty reply, in
                    // contrast, returns the empty document without reading the file.
                    try
                    {
                        doc.Load(_configXmlFile);

                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// ServiceId and username joined with no separator, or null without a parent or a username;
        /// this is the profile key used for per-user data such as the saved ingest location.
        /// </summary>
        public string ProfileId
        {
            get
            {
                return _parent != null && !string.IsNullOrEmpty(username) ? _parent.ServiceId + username : null;
            }
        }

        /// <summary>
        /// After the base handling, asks the host to enable the main menu again.
        /// </summary>
        public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
        {
            base.OnBeforeStreamStop(streamArgs);
            _parent?.Host.CallFunction2("enable-mainmenu");
        }

        /// <summary>
        /// Shows a single-button exclamation message box through the parent; does nothing without a
        /// parent.
        /// </summary>
        private void ShowMesage(string message)
        {
            _parent?.ShowMessageBox(message, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
       

        /// <summary>
        /// Returns the cached ingest list, fetching it when getFromServer is set or the cache is
        /// null or empty. A failed parse is logged and leaves the old cache. A web error is shown,
        /// thrown or logged according to the flags and also reported to the host log. The result
        /// can be null.
        /// </summary>
        internal List<Ingest> GetIngests(bool getFromServer, bool prune, bool showApiErrorDialog = true, bool throwApiException = false)
        {
            var apiErrorPrefix = "";
            // Always empty here, so every message below starts directly with its own text.
            if (getFromServer || ingests == null || ingests.Count == 0)
            {
                Exception wex = null;

                // The request helper returns the body text and hands any exception back through
                // wex, so both a body and an error can be present.
                var resp = Utils.GenerateHttpWebRequestResponse(find_ingest_api_url, "", "GET", null, null, null, ref wex);
                if (!string.IsNullOrEmpty(resp))
                {
                    try
                    {
                        FindIngestResponseBody findIngestResponse = Utils.FromJson<FindIngestResponseBody>(resp);
                        // The cache is replaced only after a successful parse, so an unreadable
                        // reply keeps the previous list.
                        ingests = findIngestResponse.ingests;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex, "Error in getting ingest list", "", "");
                    }
                }
                if (wex != null)
                {
                    var debugMessage = getWebExceptionMessage(wex, apiErrorPrefix + "Failure getting ingest servers.");
                    // The dialog takes priority: with showApiErrorDialog set, nothing is thrown
                    // even when throwApiException is also set.
                    if (showApiErrorDialog)
                    {
                        var msgIsEmpty = string.IsNullOrEmpty(debugMessage);
                        Utils.ShowException(wex,
                                            apiErrorPrefix+"Failure getting ingest servers." + Environment.NewLine + wex.Message,
                                            "An error is preventing you from authenticating.",
                                            $"Please read this blog post to get help: {Utils.GetBlogUrlForException(wex)}",
                                            msgIsEmpty
                                        );
                    }
                    else
                    {
                        if (throwApiException)
                        {
                            // Throwing here skips the host log call below, so only the caller sees
                            // this failure.
                            throw new ShowMessageException(debugMessage, wex);
                        }
                        else
                        {
                            Utils.LogException(wex, debugMessage);
                        }
                    }
                    if (_parent != null && _parent.Host != null)
                    {
                        // The status part of the log line is always empty, because interpolating
                        // null yields an empty string.
                        _parent.Host.CallFunction2("log2", "ivsError", $"error:{apiErrorPrefix+"Failure getting ingest servers."} | message:{wex.Message}: status:{null}");
                    }
                }
            }
            
            return ingests;

        }

        /// <summary>
        /// Builds a user message: the prefix followed by a blank line, then the localized API error
        /// text formatted with the exception message. That text is added only for timeouts, name
        /// resolution failures, and protocol errors whose message contains 500, 429 or 401. A 404
        /// protocol error with a prefix therefore gives just the prefix and two newlines.
        /// </summary>
        private string getWebExceptionMessage(Exception e, string apiErrorPrefix = null)
        {
            var errorDesc = new StringBuilder();

            if (!string.IsNullOrEmpty(apiErrorPrefix))
            {
                errorDesc.Append(apiErrorPrefix + Environment.NewLine + Environment.NewLine);
            }
            if (e is WebException we)
            {
                if (we.Status == WebExceptionStatus.Timeout || we.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    errorDesc.AppendFormat(channelProps.GetLocalizedText("msgApiError"), e.Message);
                }
                else if (we.Status == WebExceptionStatus.ProtocolError)
                {
                    if (we.Message.Contains("500") || we.Message.Contains("429") || we.Message.Contains("401"))
                    {
                        errorDesc.AppendFormat(channelProps.GetLocalizedText("msgApiError"), e.Message);
                    }
                }
            }
            return errorDesc.ToString();
        }

        /// <summary>
        /// Retrieves the available channels
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            var rtmpTargets = new Dictionary<string, string>
            {
                {
                    "0","0"
                }
            };

            return rtmpTargets;
        }
        #region registry interactions
        /// <summary>
        /// Reads one registry value through RegistryUtil2 and converts it to bool; the result stays
        /// null when the callback does not find the value. Convert.ChangeType turns a DWORD 0 into
        /// false and a non-zero number into true.
        /// </summary>
        private bool? readRegistryForNullableBool(RegistryKey regKey, string subKey, string subValue)
        {
            bool? val = null;

            RegistryUtil2.ReadRegistry(regKey, subKey, rk =>
            {
                var setVal = rk.GetValue(subValue);
                if (setVal != null)
                {
                    val = (bool?)Convert.ChangeType(setVal, typeof(bool));
                }
                return true;
            });

            return val;
        }
        #endregion registry interactions

        /// <summary>
        /// Sends the machine's CPU, GPU, memory, OS and gaming settings together with the stream
        /// preferences to the client-configuration service. In multitrack mode it applies the
        /// returned encoder and audio settings to the channel and its extra video tracks. Problems
        /// come back in chex and the parsed body is returned. isMultitrackVideo becomes false only
        /// when a failure status arrives with no encoder configurations.
        /// </summary>
        internal GetClientConfigurationResponseBody GetClientConfiguration(Channel channel, out ChannelException chex, out bool isMultitrackVideo)
        {
            chex = null;
            isMultitrackVideo = true;
            var host = _parent.Host;

            // The host returns "width,height"; an unparsable part leaves that dimension at 0.
            var resolution = ((string)host.CallFunction2("getresolution")).Split(',');
            Int32.TryParse(resolution[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var sourceWidth);
            Int32.TryParse(resolution[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var sourceHeight);

            Single.TryParse(((string)host.CallFunction2("getframerate")), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo,
                            out var fr);

            // The frame rate is sent as a fraction: a whole rate becomes n/1, and any fractional
            // part switches to hundredths, so 12.5 gives 1250/100.
            int frnum = (int)fr;
            int frdenom = 1;
            if (fr > frnum)
            {
                frdenom = 100;
                frnum = (int)(fr * frdenom);
            }

            // The host returns "free,total"; unparsable parts become 0.
            string[] mem = ((string)host.CallFunction2("getmemstats")).Split(',');
            UInt64.TryParse(mem[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var freeMem);
            UInt64.TryParse(mem[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var totalMem);

            var cpuinfo = ((Tuple<string, int, int, decimal>)host.CallFunction2("getcpuinfo"));

            var gpuList = (List<GraphicsAdapterEnumItem>)host.CallFunction2("getgpulist");

            RegistryKey localKey = Registry.CurrentUser;

            // Game DVR permission from the current user's policy key; it stays null when the
            // policy is unset.
            var gamingFeatures = new GamingFeaturesDescription
            {
                game_dvr_allowed = readRegistryForNullableBool(localKey, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR"),
            };

            // Only adapters with a device path are reported, and hardware scheduling is taken from
            // the first of them.
            var adapters = gpuList.Where(v => !string.IsNullOrEmpty(v.DevicePath));
            var adapter = adapters.FirstOrDefault();
            gamingFeatures.hags_enabled = adapter != null && adapter.HwSchEnabled != 0;


            // LUID of the mixer's adapter; it is used below when no codec-specific adapter is
            // found, and 0 means none.
            UInt64.TryParse(host.GetProperty("broadcaster:mixeradapter"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var mixerAdapter);
            UInt64.TryParse(((string)host.CallFunction2("getluidfromcodec", channel.VCodec, channel.CodecCommands)), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var codecSpecificLuid);
            int? composition_gpu_index = null;

            int index = 0;
            // The adapter matching the codec's LUID wins over the mixer's adapter. Select is lazy,
            // so this lambda runs on each enumeration: Count() below first sets
            // composition_gpu_index before it is copied. A later enumeration, such as
            // serialization, keeps raising index but no longer changes the copied value.
            var gpus = adapters.Select(v =>
            {
                if (codecSpecificLuid > 0)
                {
                    if (v.AdapterLuid == codecSpecificLuid)
                    {
                        composition_gpu_index = index;
                    }
                }
                else if (mixerAdapter > 0)
                {
                    if (v.AdapterLuid == mixerAdapter)
                    {
                        composition_gpu_index = index;
                    }
                }
                index++;
                return new GpuDescription()
                {
                    model = v.Description,
                    driver_version = v.DriverVersion,
                    dedicated_video_memory = v.DedicatedVideoMemory,
                    shared_system_memory = v.SharedSystemMemory,
                    device_id = v.DeviceId,
                    vendor_id = v.VendorId,
                    luid = string.Format("luid_0x{0:x8}_0x{1:x8}", v.AdapterLuid >> 32, v.AdapterLuid & 0xffffffff)
                };
            });

            var os = VersionUtil.OSVersion2;
            // The stream key is sent as the authentication value, and the start time uses the
            // round-trip "O" format in UTC. The release name is read from DisplayVersion on builds
            // above 19041 and from ReleaseId on older ones.
            GetClientConfigurationRequestBody getClientConfigurationRequest = new GetClientConfigurationRequestBody
            {
                service = "IVS",
                schema_version = "2024-06-04",
                stream_attempt_start_time = DateTime.UtcNow.ToString("O"),
                authentication = channel.StreamName,

                capabilities = new CapabilitiesDescription
                {
                    cpu = new CpuDescription
                    {
                        name = cpuinfo.Item1,
                        logical_cores = cpuinfo.Item2,
                        physical_cores = cpuinfo.Item3
                    },
                    gpu = gpus,
                    memory = new MemoryDescription
                    {
                        free = freeMem,
                        total = totalMem
                    },
                    system = new SystemDescription
                    {
                        version = string.Format("{0}.{1}", os.Major, os.Minor),
                        name = "Windows",
                        build = os.Build,
                        revision = os.Revision,
                        release = Utils.ReadRegistry<string>(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", os.Build > 19041 ? "DisplayVersion" : "ReleaseId", ""),
                        bits = 64,
                        arm = RuntimeInformation.OSArchitecture == Architecture.Arm64,
                    },
                    gaming_features = gamingFeatures
                },
                preferences = new PreferencesDescription
                {
                    canvas_height = sourceHeight,
                    canvas_width = sourceWidth,
                    height = sourceHeight,
                    width = sourceWidth,
                    framerate = new Framerate
                    {
                        numerator = frnum,
                        denominator = frdenom
                    }
                },
                client = new ClientDescription
                {
                    name = Utils.CoreAssemblyTitle,
                    version = Utils.CoreAssemblyFileVersion,
                },
            };

            var preferences = getClientConfigurationRequest.preferences;
            var client = getClientConfigurationRequest.client;
            List<string> supportedCodecs = new List<string>();
            // H.264 is advertised when the codec name matches the pattern or the host reports the
            // named hardware encoder; otherwise supported_codecs is left unset.
            if (Regex.IsMatch(channel.VCodec, "libh264nvext") || host.IsHwEncoderAvailable("NVENC H.264"))
            {
                supportedCodecs.Add("h264");
            }
            if (supportedCodecs.Count > 0)
            {
                client.supported_codecs = supportedCodecs.ToArray();
            }

            // An explicit resolution changes only the requested output size; the canvas stays at
            // the mixer's resolution.
            if (channel.DontUseDefaultMixerResolution)
            {
                preferences.width = channel.VideoWidth;
                preferences.height = channel.VideoHeight;
            }
            // The frame time is in 100-nanosecond units, so 10,000,000 divided by it gives the
            // rate: 333333 gives 30.00, sent as 30/1. A frame time of 0 or less keeps the mixer
            // rate.
            if (_parent.Channel.DontUseDefaultMixerFPS)
            {
                Int32.TryParse(channel.Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var frtime);
                if (frtime > 0)
                {
                    fr = (float)Math.Round(Convert.ToDecimal(10000000) / frtime, 2);
                    frnum = (int)fr;
                    frdenom = 1;
                    if (fr > frnum)
                    {
                        frdenom = 100;
                        frnum = (int)(fr * frdenom);
                    }
                    preferences.framerate.numerator = frnum;
                    preferences.framerate.denominator = frdenom;
                }
            }

            var mvMaxBitrate = channel.GetRtmpConfig("multitrack_video_maxbitrate_auto");
            // A maximum bandwidth is sent only when automatic bitrate is exactly "0" and the
            // manual value parses to a positive number.
            if (mvMaxBitrate == "0" && Int32.TryParse(channel.GetRtmpConfig("multitrack_video_maxbitrate"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var mvmb) && mvmb > 0)
            {
                preferences.maximum_streaming_bandwidth = mvmb;
            }

            //max video tracks
            var multitrack_video_resencsessions_auto = channel.GetRtmpConfig("multitrack_video_resencsessions_auto") != "0";
            // A positive GetMaxEncode result caps the number of video tracks. In manual mode the
            // smaller of that cap and the setting is used, and a setting of 0 means the cap. With
            // cap 3, a setting of 5 gives 3 and a setting of 2 gives 2; with no cap, a setting of
            // 4 gives 4.
            var nvencMaxEncodeSessions = GetMaxEncode(channel.VCodec);
            if (multitrack_video_resencsessions_auto)
            {
                if (nvencMaxEncodeSessions > 0)
                {
                    preferences.maximum_video_tracks = nvencMaxEncodeSessions;
                }
            }
            else
            {
                Int32.TryParse(channel.GetRtmpConfig("multitrack_video_resencsessions"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var videoTrackSettingVal);

                if (nvencMaxEncodeSessions > 0 && (nvencMaxEncodeSessions < videoTrackSettingVal || videoTrackSettingVal == 0))
                {
                    preferences.maximum_video_tracks = nvencMaxEncodeSessions;
                }
                else if (videoTrackSettingVal > 0)
                {
                    preferences.maximum_video_tracks = videoTrackSettingVal;
                }
            }

            // Count() enumerates the lazy GPU list, which sets the composition index just before
            // it is copied; the index is sent only when at least one GPU exists.
            if (gpus != null && gpus.Count() > 0)
            {
                preferences.composition_gpu_index = composition_gpu_index;
            }

            // The clock speed of processor 0 in MHz is sent only when the registry value parses.
            if (Int32.TryParse(Utils.ReadRegistry<string>(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var cpuspeed))
            {
                getClientConfigurationRequest.capabilities.cpu.speed = cpuspeed;
            }

            if (!string.IsNullOrEmpty(channel.AddAudioTracks))
            {
                // The VOD audio track is requested when the host has a property for the extra
                // audio device.
                preferences.vod_track_audio = !string.IsNullOrEmpty(host.GetProperty(string.Format("broadcaster:audiodev:{0}", channel.AddAudioTracks)));
            }

            var surl = Utils.ToJson(getClientConfigurationRequest);
            // Logs the request with the authentication value replaced by "--redacted--" using a
            // look-behind regex, so the stream key stays out of the debug view.
            Utils.WriteToDebugView(String.Format("{0} request: {1}", get_client_config_api_url, Regex.Replace(surl, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")));

            Exception wex = null;
            // wex receives any request exception, so the branches below check both the reply text
            // and wex.
            var resp = Utils.GenerateHttpWebRequestResponse(get_client_config_api_url, surl, "POST", ref wex);

            string errorDesc = null;
            // The localized failure text is looked up once, on first use, and then reused from
            // errorDesc.
            Func<string> getErrorDesc = () => errorDesc ?? (errorDesc = _parent.GetLocalizedText("msgMultitrackVideoApiError"));

            GetClientConfigurationResponseBody clientConfigurationResponse = null;
            if (!string.IsNullOrEmpty(resp) && wex == null)
            {
                Utils.WriteToDebugView(String.Format("{0} response: {1}", get_client_config_api_url, Regex.Replace(resp, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")));

                try
                {
                    clientConfigurationResponse = Utils.FromJson<GetClientConfigurationResponseBody>(resp);
                    var encoder_configurations = clientConfigurationResponse.encoder_configurations;

                    var conf_result = clientConfigurationResponse.status;

                    // Settings are applied only when there is no status or a "warning" status and
                    // at least one encoder configuration; an error status or an empty list falls
                    // through to the failure branches.
                    if ((conf_result == null || conf_result.result == "warning")
                        && encoder_configurations != null && encoder_configurations.Count > 0)
                    {
                        // Even a valid reply changes nothing unless the channel itself is in
                        // multitrack mode.
                        if (channel.GetRtmpConfig("multitrack_video") == "1")
                        {

                            var vids = new List<Channel.Video>();
                            var exOptions = new Dictionary<string, string>();
                            // The first configuration configures the channel itself; each later
                            // one becomes an extra entry in channel.Videos.
                            for (int i = 0; i < encoder_configurations.Count; i++)
                            {
                                var conf = encoder_configurations[i];


                                var vidBitrate = conf.settings.bitrate;
                                var vidWidth = conf.width;
                                var vidHeight = conf.height;
                                var framerate = conf.framerate;
                                var fNumerator = framerate.numerator;
                                var fDenominator = framerate.denominator;

                                var settings = conf.settings;
                                var bframes = settings.bf;
                                // A configuration is used only when bitrate, size and both
                                // frame-rate parts are positive. An invalid first one aborts with
                                // an error, and invalid later ones are skipped.
                                if (vidBitrate > 0 && vidWidth > 0 && vidHeight > 0 && fNumerator > 0 && fDenominator > 0)
                                {
                                    // The rate is rounded to two decimals and turned into a frame
                                    // time in 100-nanosecond units, so 30/1 gives 30 and a frame
                                    // time of 333333.
                                    var framerate2 = Math.Round(Convert.ToDecimal(fNumerator) / fDenominator, 2);
                                    var ecFrameTime = (int)Math.Round(Convert.ToDecimal(10000000) / framerate2, 0);

                                    // The "0k" format writes the bitrate followed by a literal k,
                                    // so 6000 becomes "6000k"; this one value sets both the
                                    // maximum bitrate and the buffer size.
                                    var ch_vcs = vidBitrate.ToString("0k", NumberFormatInfo.InvariantInfo);
                                    var ch_w = vidWidth;
                                    var ch_h = vidHeight;
                                    if (i == 0)
                                    {
                                        // The main track switches off adaptive bitrate and uses
                                        // CBR mode "2" when the service asks for CBR; otherwise
                                        // the existing CBR value stays.
                                        channel.AdaptiveBR = false;
                                        if (conf.settings.rate_control == "CBR")
                                        {
                                            channel.CBR = "2";
                                        }

                                        // exOptions lives across all iterations, so values set
                                        // here, including the tuning info, carry over into the
                                        // extra tracks' codec commands unless a later iteration
                                        // overwrites or removes them.
                                        exOptions["ex:profile"] = Channel.GetNVProfileFromName(conf.settings.profile);
                                        channel.SpatialAQ =
                                            channel.TemporalAQ = conf.settings.psycho_aq;
                                        if (conf.settings.psycho_aq)
                                        {
                                            exOptions["ex:aqStrength"] = "8";
                                        }

                                        var tunestr = settings.tune;
                                        if (!string.IsNullOrEmpty(tunestr))
                                        {
                                            exOptions["ex:tuningInfo"] = Channel.GetNVTuningInfo(tunestr);
                                        }

                                        var codecCommands = channel.CodecCommands;
                                        // Of the old codec commands only the adapter-id option is
                                        // kept, appended after the new options; everything else is
                                        // replaced.
                                        var luid = new Regex("(&ex:ADAPTERID:[^&]+)", RegexOptions.IgnoreCase).Match(codecCommands);
                                        channel.CodecCommands = string.Format("{0}{1}", exOptions.ToString("&", ":"), luid.Groups[1].Value ?? "");

                                        if (bframes != null)
                                        {
                                            channel.BFrames = bframes.Value;
                                        }
                                        channel.BufferTime = null;

                                        channel.Framerate = framerate2.ToString("0.##", NumberFormatInfo.InvariantInfo);
                                        channel.Frametime =
                                            ecFrameTime.ToString("0", NumberFormatInfo.InvariantInfo);
                                        channel.LookAhead = settings.lookahead;
                                        channel.KeyInt = settings.keyint_sec.ToString(NumberFormatInfo.InvariantInfo);
                                        channel.MaxBitrate = channel.BufferSize = ch_vcs;
                                        channel.NVENCPresets = new[] { settings.preset2 };
                                        channel.Preset = settings.preset2;
                                        channel.TwoPass = true;
                                        // A size different from the source is set explicitly; the
                                        // same size is stored as 0 by 0 and marked as following
                                        // the mixer resolution.
                                        if (ch_w != sourceWidth || ch_h != sourceHeight)
                                        {
                                            channel.VideoWidth = ch_w;
                                            channel.VideoHeight = ch_h;
                                            channel.DontUseDefaultMixerResolution = true;
                                        }
                                        else
                                        {
                                            channel.VideoHeight = 0;
                                            channel.VideoWidth = 0;
                                            channel.DontUseDefaultMixerResolution = false;
                                        }


                                        var audios = clientConfigurationResponse.audio_configurations;

                                        var foundLive = false;                                 
                                        // The assignment inside the condition records whether a
                                        // live audio configuration existed; the live list is read
                                        // without a null check.
                                        if (foundLive = audios.live.Count > 0)
                                        {
                                            var codec = channel.ACodec;
                                            parseAudioConfig(audios.live[0],ref codec, out var bitrate, out var format);
                                            channel.ACodec = codec;
                                            channel.ABitRate = bitrate;
                                            channel.AudioFormat = channel.AudioFormat2 = format;
                                        }

                                        var vodAudios = audios.vod;
                                        if(vodAudios != null && vodAudios.Count > 0)
                                        {
                                            var vCodec = channel.ACodec;
                                            parseAudioConfig(vodAudios[0], ref vCodec, out var vBitrate, out var vFormat);

                                            // A separate VOD audio track is added only when a live
                                            // configuration was applied and the VOD one differs in
                                            // codec, bitrate or format; this replaces any existing
                                            // Audios list.
                                            if (foundLive && (vCodec != channel.ACodec || vBitrate != channel.ABitRate || vFormat != channel.AudioFormat))
                                            {
                                                channel.Audios = new List<Channel.Audio>();
                                                channel.Audios.Add(new Channel.Audio()
                                                {
                                                    IsVodTrack = true,
                                                    Codec = vCodec,
                                                    BitRate = vBitrate,
                                                    Format = vFormat,
                                                    Format2 = vFormat,
                                                });
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Extra tracks get their own profile and turn the AQ
                                        // strength on or off per configuration, while the tuning
                                        // info from the first configuration stays in exOptions.
                                        exOptions["ex:profile"] = Channel.GetNVProfileFromName(conf.settings.profile);
                                        if (conf.settings.psycho_aq)
                                        {
                                            exOptions["ex:aqStrength"] = "8";
                                        }
                                        else
                                        {
                                            exOptions.Remove("ex:aqStrength");
                                        }

                                        vids.Add(new Channel.Video()
                                        {
                                            AdaptiveBR = channel.AdaptiveBR,
                                            AspectMode = channel.AspectMode,
                                            BufferTime = channel.BufferTime,
                                            CBR =
                                                    conf.settings.rate_control == "CBR" ? "2" : channel.CBR,
                                            CodecCommands = exOptions.ToString("&", ":"),
                                            Framerate = framerate2.ToString("0.##",
                                                NumberFormatInfo.InvariantInfo),
                                            Frametime = ecFrameTime.ToString("0",
                                                NumberFormatInfo.InvariantInfo),
                                            FrametimeMode =
                                                channel.FrametimeMode,
                                            LookAhead = conf.settings.lookahead,
                                            KeyInt =
                                               settings.keyint_sec.ToString(NumberFormatInfo.InvariantInfo),
                                            MaxBitrate = ch_vcs,
                                            BufferSize = ch_vcs,
                                            NVENCPresets = new[] { conf.settings.preset2 },
                                            Preset = conf.settings.preset2,
                                            SpatialAQ = conf.settings.psycho_aq,
                                            TemporalAQ = conf.settings.psycho_aq,
                                            TwoPass = true,
                                            VCodec = channel.VCodec,
                                            VideoHeight = ch_h,
                                            VideoWidth = ch_w
                                        });
                                        // B-frames are set on the track just added, and only when
                                        // the configuration specifies them.
                                        var vid = vids[vids.Count - 1];
                                        if (bframes != null)
                                        {
                                            vid.BFrames = bframes.Value;
                                        }
                                    }
                                }
                                else
                                {


                                    // An invalid first configuration is a hard error and stops the
                                    // loop, so channel.Videos below receives an empty list.
                                    if (i == 0)
                                    {
                                        var ex = new ShowMessageException(string.Format(_parent.GetLocalizedText("msgMissingMultitrackVideoConfig"),
                                            Props.MenuName));
                                        ex.ExceptionType = ExceptionTypes.BadError;
                                        chex = ex;

                                        break;
                                    }
                                }
                            }

                            // Assigned on every valid reply, so extra tracks from an earlier
                            // configuration are always replaced.
                            channel.Videos = vids;

                            if (conf_result != null)
                            {
                                var conf_resultType = conf_result.result;
                                // A warning keeps the applied settings but returns a Warning
                                // exception with the service's HTML text, or a localized text when
                                // that is empty; the message is also logged to the host.
                                if (conf_resultType == "warning")
                                {
                                    var conf_description = conf_result.html_en_us;
                                    var descr = string.IsNullOrEmpty(conf_description)
                                        ? _parent.GetLocalizedText("msgMultitrackVideoConfigMayHaveIssues")
                                        : conf_description;


                                    host.CallFunction2("log2", "ivsError", $"error-message: {descr}; type:{conf_resultType}");

                                    var ex = new ShowMessageException(descr);
                                    ex.ExceptionType = ExceptionTypes.Warning;
                                    chex = ex;
                                }
                            }
                        }
                    }
                    else if (conf_result != null)
                    {
                        var conf_resultType = conf_result.result;
                        var conf_description = conf_result.html_en_us;

                        var descr = string.IsNullOrEmpty(conf_description)
                            ? getErrorDesc()
                            : conf_description;
                        // With no encoder configurations the result no longer counts as
                        // multitrack, so the EditChannel reset at the end is skipped for this
                        // error.
                        if(encoder_configurations == null || encoder_configurations.Count < 1)
                        {
                            isMultitrackVideo = false;
                        }

  
                        host.CallFunction2("log2", "ivsError", $"error-message: {descr}; type: {resp}");

                        var ex = new ShowMessageException(descr);
                        ex.ExceptionType = ExceptionTypes.BadError;
                        chex = ex;
                    }
                    else
                    {
                        // No status and no usable configurations: reported as a hard error with
                        // the generic localized text and the raw reply logged.
                        var descr = getErrorDesc();

                        host.CallFunction2("log2", "ivsError", $"error-message: {descr}; type: {resp}");

                        var ex = new ShowMessageException(descr);
                        ex.ExceptionType = ExceptionTypes.BadError;
                        chex = ex;
                    }
                }
                catch (Exception e)
                {
                    // Any exception while parsing or applying the reply becomes a ChannelException
                    // with the generic text; settings applied before the exception stay on the
                    // channel.
                    Utils.LogException(e, getErrorDesc(), "", "");
                    chex = new ChannelException(getErrorDesc(), e);
                }
            }
            else
            {
                // An empty reply without an exception leaves chex null, and the method returns
                // null with nothing to report.
                if (wex != null)
                {
                    host.CallFunction2("log2", "ivsError", $"error:{getErrorDesc()} | message:{wex.Message}: status:{null}");
                    Utils.LogException(wex, getErrorDesc(), "", "");
                    var debugMessage = getWebExceptionMessage(wex, getErrorDesc());
                    chex = new ShowMessageException(debugMessage, wex);
                }
            }

            // Errors are marked as not requiring a channel edit, except when isMultitrackVideo was
            // cleared above.
            if (chex != null && isMultitrackVideo)
            {
                chex.EditChannel = false;
            }
           
            return clientConfigurationResponse;
        }

        /// <summary>
        /// Turns one service audio configuration into channel values. The codec is kept when its
        /// name contains the service's codec name, and otherwise becomes whichever of the two
        /// library names contains it. The bitrate is given in thousands, and two channels map to
        /// format "17", any other count to "18".
        /// </summary>
        private void parseAudioConfig(AudioTrackConfiguration audNode, ref string codec, out string bitrate, out string format)
        {
            var setting_codec = audNode.codec;
            // With codec "libw7aac" and service codec "opus", the first test fails and the second
            // matches, giving "libopus". A service codec found in neither name leaves the codec
            // unchanged.
            if (codec.IndexOf(setting_codec) < 0)
            {
                if ("libw7aac".IndexOf(setting_codec) >= 0)
                {
                    codec = "libw7aac";
                }
                else if ("libopus".IndexOf(setting_codec) >= 0)
                {
                    codec = "libopus";
                }
            }

            var settings = audNode.settings;
            // Appending "000" scales the value by a thousand, so 160 becomes "160000".
            bitrate = ""+settings.bitrate + "000";
            format = (""+audNode.channels) == "2" ? "17" : "18";
        }

        /// <summary>
        /// A cancelled request skips the base location search and returns the arguments to the
        /// callback at once, if there is one.
        /// </summary>
        public override void GetBestLocationAsync(Action<StartStreamArgs> asyncCallback, StartStreamArgs args)
        {
            if (args.Cancel)
            {
                if (asyncCallback != null) asyncCallback(args);
                return;
            }
            base.GetBestLocationAsync(asyncCallback, args);
        }
    }
}
