/*
 * Connects a streaming add-in to Twitch. It loads, validates, refreshes and saves OAuth tokens in
 * profile data, and it fetches channel, user, stream key, stream, category, label and ingest data
 * over HTTP. GetRtmp is the main path: it picks an ingest URL, gets the stream key through
 * GetChannel and GetStreamKey, and may ask the ingest service for an enhanced-broadcasting client
 * configuration that rewrites the channel's encoder settings. The methods share tokenResult,
 * token, _isAuthorized, authedUsername, authedUserId, channelResult and the Bearer header in
 * customHeader. Many failed requests set tokenResult to null, so the next LoadToken reloads the
 * token from the profile.
 */
namespace BriviRa.Quamelix.AddIn
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net;
  using System.IO;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Web;
  
  using System.Globalization;
  using System.Windows.Forms;
  using System.ComponentModel;
  using System.Threading;
  using System.Runtime.InteropServices;

  using BriviRa.Quamelix.AddinFramework;
  using BriviRa.Quamelix.AddinFramework.Classes;

  using QuameLix.ControlLibrary.Extensions;
  using QuameLix.Localization;
  using QuameLix.Localization.Localize;
  using Twitch;
  using QuameLix.ControlLibrary;
  using BriviRa.StreamingSdk;
  using QuameLix.CommonUtils.GPU;
  using Microsoft.Win32;
  using QuameLix.CommonUtils;
  using System.Runtime;
  using Utils = BriviRa.Quamelix.AddinFramework.Utils;
  using StreamMonitor = BriviRa.StreamingSdk.StreamMonitor;

  /// <summary>
  /// The parent props object passed to the constructor decides which helpers are available. A
  /// frmTwitchProps parent supplies channel defaults and audio tables, an AutoSetup parent supplies
  /// only a service id, and an ITwitchChannelProps parent supplies message boxes. Members that use
  /// jtvform or twitchChannelProps depend on the parent being of the matching type.
  /// </summary>
  public class OAuthTwitch : OAuth, IDisposable
  {
    public const string HomeUrl = "http://www.twitch.tv/";
    public const string ApiUrl = "https://api.twitch.tv/";
    public const string IdUrl = "https://id.twitch.tv/";
    internal const string _ApiDomain = "api.twitch.tv";
    internal const string _HomeDomain = "www.twitch.tv";
    internal BriviRa.Quamelix.AddinFramework.ChannelProps _parent;

    #region fields

    /// <summary>
    /// The client secret is sent only in the body of the direct token exchange; the proxy fallback
    /// in RequestToken2 builds its form fields without it.
    /// </summary>
    String client_secret = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.TwitchClientSecret;
    /// <summary>
    /// These copyOf fields hold the snapshot that CloneAuthValues takes and
    /// RestoreAuthValuesFromClone writes back. They are not read anywhere else.
    /// </summary>
    private OAuthTwitchToken copyOfTokenResult;
    private bool copyOfIsAuthorized;
    private string copyOfToken;
    private string copyOfAuthedUsername;

    /// <summary>
    /// Holds the current access token. processTokenResult and AfterRequestToken2 copy it into the
    /// Bearer header, and resetTokenVars and a failed processTokenResult set it to null.
    /// </summary>
    String token = "";
    /// <summary>
    /// Relative to request_url and filled with the login by GetUser, so "bob" gives
    /// "users?login=bob".
    /// </summary>
    String url_user = "users?login={0}";

    /// <summary>
    /// The configured scope list is comma separated and becomes plus separated here, so "a,b" turns
    /// into "a+b". RequestCode2 puts this form into the authorize URL, and CheckIfTokenValid splits
    /// it on '+' to get the scopes a token must hold.
    /// </summary>
    String scopes = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.TwitchOutputScope.Replace(',', '+');

    /// <summary>
    /// Every API request in this class sends this dictionary as its headers. It starts with only
    /// the Client-ID entry; an Authorization entry is added or replaced once a token is known. The
    /// static client_id is initialized before any instance field, so the entry is set at
    /// construction.
    /// </summary>
    Dictionary<String, String> customHeader = new Dictionary<String, String>() { { Header_Client_ID, client_id } };

    /// <summary>
    /// GetRtmp sets this flag from the stream args and leaves it set after it returns.
    /// GetRtmpTargets reads it so that a bandwidth test lists every ingest unpruned, while normal
    /// use lists only the top-priority ones.
    /// </summary>
    bool _isBwTestingFlagForRtmpTargets = false;
    /// <summary>
    /// Expression-bodied, so the config lookup runs again on every access rather than once.
    /// </summary>
    public static string DefaultRtmpUrl => StaticClass.CheckConfig("TWITCHRTMPURL", "twitchrtmpurl", "rtmp://live.twitch.tv/app");
    /// <summary>
    /// Compared with the protocol field of the client-configuration ingest endpoints to choose
    /// between a plain and a secure URL.
    /// </summary>
    internal const string INGEST_PROTOCOL_RTMP = "RTMP";
    internal const string INGEST_PROTOCOL_RTMPS = "RTMPS";

    /// <summary>
    /// SetDefaultX264Preset does nothing while this is null.
    /// </summary>
    internal Channel ChannelDefaults;
    /// <summary>
    /// Together with token and authedUsername, this flag feeds isUserAuthorized. Any change to
    /// Username or Password clears it.
    /// </summary>
    private bool _isAuthorized;
    private frmTwitchProps jtvform;
    private AutoSetup autosetup;
    /// <summary>
    /// GetRtmp sets this at entry and clears it on its normal exits. While it is true, GetRtmp(out,
    /// out) leaves the channel's StreamChannel and Link unchanged, and GetRtmp adds the
    /// bandwidth-test query and throws instead of returning false on errors.
    /// </summary>
    private bool _isBwTesting;

    /// <summary>
    /// A token that holds all of these scopes passes CheckIfTokenValid even when it lacks the
    /// current scopes.
    /// </summary>
    private const string scopes_legacy = "user_read,channel_read,channel_editor,channel_commercial,chat_login";
    private const string Header_Client_ID = "Client-ID";
    private const string Header_Authorization = "Authorization";
    private const string Header_Authorization_Prefix = "Bearer ";

    /// <summary>
    /// Set only by GetStreamKey from the first key returned and never cleared in this class, so
    /// later calls reuse it without a request.
    /// </summary>
    private OAuthTwitchStreamKey streamKey;

    /// <summary>
    /// These keys name the per-profile values that GetPrestreamParamsObject reads when a channel
    /// has no stored stream info. Tags and labels are kept as comma-separated strings.
    /// </summary>
    internal const string PROFILE_DATA_TITLE = "title";
    internal const string PROFILE_DATA_GAME_ID = "game_id";
    internal const string PROFILE_DATA_TAGS = "tags";
    internal const string PROFILE_DATA_LANGUAGE = "broadcaster_language";
    internal const string PROFILE_DATA_CONTENT_CLASSIFICATION_LABELS = "content_classification_labels";
    internal const string PROFILE_DATA_IS_BRANDED_CONTENT = "is_branded_content";
    internal const string PROFILE_DATA_ALWAYS_USE_THIS_INFO = "alwaysUseThisInfo";

    /// <summary>
    /// unpruned_ingests holds the full server list. ingests is either the same list or a pruned
    /// copy of it; see GetIngests.
    /// </summary>
    private List<OAuthTwitchIngest> ingests;
    private List<OAuthTwitchIngest> unpruned_ingests;
    /// <summary>
    /// authedUsername and authedUserId are the identity the current token belongs to.
    /// CheckIfTokenValid and GetChannel set them, and resetTokenVars clears them.
    /// </summary>
    private string authedUsername;
    private string authedUserId;
    /// <summary>
    /// LoadToken treats null as "no token loaded" and reloads from the profile. This is why failed
    /// API calls set it to null.
    /// </summary>
    internal OAuthTwitchToken tokenResult;
    /// <summary>
    /// Caches the last channel GetChannel returned. A new lookup happens only when it is null or
    /// its login differs from the requested username.
    /// </summary>
    private OAuthTwitchChannel channelResult;
    private OAuthTwitchUser userInfo;

    /// <summary>
    /// Standard Win32 message and flag that showPrestreamDialog sends to reactivate the main form
    /// after a modal popup owned by it closes.
    /// </summary>
    private const uint WM_ACTIVATE = 0x0006;
    private const int WA_ACTIVE = 1;
    #endregion




    #region props

    public override string ApiDomain => _ApiDomain;

    public override string HomeDomain => _HomeDomain;

    public Channel Channel { get; set; }

    #endregion

    #region ctors

    /// <summary>
    /// The parent is cast once to each form type it may be; the unused casts stay null. The
    /// certificate handlers are added here and removed in Dispose.
    /// </summary>
    public OAuthTwitch(BriviRa.Quamelix.AddinFramework.ChannelProps parent)
    {
      _parent = parent;
      jtvform = parent as frmTwitchProps;
      if (jtvform == null)
        autosetup = parent as AutoSetup;

      twitchChannelProps = parent as ITwitchChannelProps;
      props = parent;
      // A value the base class uses as its request timeout.
      RequestTimeout = 10000;
      VerifyCertErrorHandler2 += new VerifyCertErrorDelegate(VerifyCertError);
      ShowCertErrorHandler2 += new Action<string, string, string>(ShowCertError);
    }
    /// <summary>
    /// The finalizer only drops the parent references; the certificate handlers are removed only
    /// through Dispose.
    /// </summary>
    ~OAuthTwitch()
    {
      _parent = null;
      autosetup = null;
    }

    /// <summary>
    /// The handlers can be removed with newly created delegates because delegates with the same
    /// target and method compare equal, so the instances added in the constructor are the ones
    /// removed.
    /// </summary>
    public void Dispose()
    {
      ShowCertErrorHandler2 -= new Action<string, string, string>(ShowCertError);
      VerifyCertErrorHandler2 -= new VerifyCertErrorDelegate(VerifyCertError);
      _parent = null;
      autosetup = null;
    }

    /// <summary>
    /// An empty handler. It is subscribed so that certificate errors raise no message from this
    /// class.
    /// </summary>
    void ShowCertError(string message, string title, string icon)
    {
    }

    bool VerifyCertError(string url, HttpWebRequest request, out bool usesFailoverAuth)
    {
      // usesFailoverAuth is true only when the URL is exactly id_request_url plus url_token, which
      // is the token endpoint. Any other URL, including one with a query string, gives false.
      bool isAuthUrl = url.Equals(id_request_url + url_token);
      usesFailoverAuth = isAuthUrl;
      return false; //never accept a certificate that failed validation
    }

    #endregion

    #region overrides

    /// <summary>
    /// A change clears the authorization flag and the authed identity. The comparison uses the
    /// untrimmed value, so setting " bob" when the name is "bob" still resets them before the value
    /// is trimmed back to "bob". Password behaves the same way.
    /// </summary>
    public String Username { get { return username; } set { if (username != value) { _isAuthorized = false; authedUserId = authedUsername = null; } username = value == null ? null : value.Trim(); } }
    public String Password { get { return password; } set { if (password != value) { _isAuthorized = false; authedUserId = authedUsername = null; } password = value == null ? null : value.Trim(); } }

    /// <summary>
    /// Re-evaluated on each read against the current Username, so it turns false as soon as
    /// Username stops matching authedUsername.
    /// </summary>
    internal bool IsAuthorized { get { return isUserAuthorized(Username); } }

    /// <summary>
    /// Returns false instead of throwing when the lookup fails for any reason.
    /// </summary>
    public override bool CheckRtmp()
    {
      try
      {
        string outrtmp, outstream;
        return GetRtmp(out outrtmp, out outstream);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// to prevent race conditions in GetRtmp in cases where streamargs is the dummy sender
    /// during encoder restarts please note that this method is only called when streamargs is
    /// the dummy sender. oauthsocialdialoglauncher already clone auth values like what we do here
    /// </summary>
    internal void CloneAuthValues()
    {
      // The scope list is copied into a new list, so later edits to tokenResult.scope do not reach
      // the snapshot.
      copyOfTokenResult = tokenResult == null ? null : new OAuthTwitchToken()
      {
        access_token = tokenResult.access_token,
        error = tokenResult.error,
        expires_in = tokenResult.expires_in,
        message = tokenResult.message,
        refresh_token = tokenResult.refresh_token,
        scope = tokenResult.scope == null ? null : new List<string>(tokenResult.scope),
        status = tokenResult.status
      };
      copyOfIsAuthorized = _isAuthorized;
      copyOfToken = token;
      copyOfAuthedUsername = authedUsername;
    }

    /// <summary>
    /// to prevent race conditions in GetRtmp in cases where streamargs is the dummy sender
    /// during encoder restarts.
    /// </summary>
    internal void RestoreAuthValuesFromClone()
    {
      tokenResult = copyOfTokenResult;
      _isAuthorized = copyOfIsAuthorized;
      token = copyOfToken;
      authedUsername = copyOfAuthedUsername;
    }

    /// <summary>
    /// The base entry point: no enhanced-broadcasting or multi-canvas preference is forced, and the
    /// stream is treated as going live.
    /// </summary>
    public override bool GetRtmp(StartStreamArgs streamArgs)
    {
      return GetRtmp(streamArgs, false, false, true);
    }
    /// <summary>
    /// Only a frmTwitchProps parent provides channel defaults; any other parent gives null.
    /// </summary>
    public Channel ChannelDefaultsInt
    {
      get
      {
        if (_parent is frmTwitchProps f)
          return f.ChannelDefaultsInt;
        return null;
      }
    }
    /// <summary>
    /// Builds the RTMP URL and stream name for a stream attempt and writes them to both streamArgs
    /// and its channel. currEbNoPref and currMulticanvasNoPref force the enhanced-broadcasting and
    /// multi-canvas capability probes to run. On failure the method sets streamArgs.Exception or
    /// clears the channel password and returns false; during a bandwidth test it throws the
    /// exception instead.
    /// </summary>
    public bool GetRtmp(StartStreamArgs streamArgs, bool currEbNoPref, bool currMulticanvasNoPref, bool isGoingToStream = true)
    {
      // Both flags take the bandwidth-test value of the stream args. Only _isBwTesting is reset on
      // the way out.
      _isBwTesting = _isBwTestingFlagForRtmpTargets = streamArgs.xsplitbwtest;
      // The default URL is set first so that every later branch starts from a valid URL even when
      // ingest lookup fails.
      streamArgs.RtmpUrl = DefaultRtmpUrl;
      var channel = streamArgs.Channel;

      // Everything below runs only when the base class accepts the arguments; otherwise the method
      // drops straight to the end, clears the channel password and returns false.
      if (base.GetRtmp(streamArgs))
      {
        bool hasIngestSelection = false;
        bool useRtmpsUrl = channel.GetRtmpConfig("use_rtmps_url") == "1";
        try
        {
          // Saved ingest choices are read only when the pre-stream dialog is not suppressed;
          // otherwise hasIngestSelection stays false and the default URL is used.
          if (!streamArgs.SuppressPrestreamDialog)
          {
            // The service id comes from the frmTwitchProps parent, else from the AutoSetup parent,
            // else from the generic parent.
            string ingestFormat = IngestProfileId(jtvform != null ? jtvform.ServiceId : autosetup != null ? autosetup.ServiceId : _parent.ServiceId, channel.Username);
            string ingestServer = LoadIngestServer(_parent.Host, ingestFormat);
            if (!string.IsNullOrEmpty(ingestServer))
            {
              // A saved value of "default" or the localized auto-ingest name counts as a selection
              // and keeps the default URL without an ingest lookup.
              hasIngestSelection = Regex.IsMatch(ingestServer, "default|" + _parent.GetLocalizedText("AutoIngestName", Twitch.Properties.Resources.AutoIngestName), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
              if (!hasIngestSelection)
              {
                try
                {
                  // Reads the unpruned list, from cache when possible, and asks for exceptions
                  // rather than dialogs; the empty catch below turns any failure into "no
                  // selection".
                  List<OAuthTwitchIngest> ingestlist = GetIngests(false, false, false, true);
                  if (ingestlist != null)
                  {
                    foreach (var item in ingestlist)
                    {
                      // A saved name matches either the ingest name alone or the form "name (id)",
                      // ignoring case. For example, "Frankfurt (42)" matches an ingest named
                      // Frankfurt with id 42.
                      if (ingestServer.Equals(item.name, StringComparison.OrdinalIgnoreCase) || ingestServer.Equals($"{item.name} ({item._id})", StringComparison.OrdinalIgnoreCase))
                      {
                        hasIngestSelection = true;

                        // When the channel has no preferred URL, the match only counts as a
                        // selection and the preferred URL stays empty. That empty value later lets
                        // the enhanced-broadcasting endpoint supply the URL.
                        if (String.IsNullOrEmpty(channel.PreferredRtmpUrl))
                          break;

                        var url0 = useRtmpsUrl ? item.url_template_secure : item.url_template;
                        channel.PreferredRtmpUrl = url0.Substring(0, url0.IndexOf("{stream_key}"));
                        break;
                      }
                    }
                  }
                }
                catch
                { }
              }
            }
          }

          // Without a recognised selection, both the stream URL and the channel's preferred URL
          // fall back to the default.
          if (!hasIngestSelection)
            streamArgs.RtmpUrl = channel.PreferredRtmpUrl = DefaultRtmpUrl;
        }
        catch
        {
          streamArgs.RtmpUrl = DefaultRtmpUrl;
        }

        // The channel keeps the chosen URL even when the stream-key check below fails.
        channel.RtmpUrl = streamArgs.RtmpUrl;

        // The stream key, held in StreamName, is required. Without it the method stops with a
        // localized message, and the password is cleared.
        if (string.IsNullOrEmpty(streamArgs.StreamName))
        {
          streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText("msgStreamKeyOrPasswordEmpty"));
          _isBwTesting = false;
          channel.Password = null;
          return false;
        }

        streamArgs.StreamName = channel.StreamName = streamArgs.StreamName;
        // The share link uses the channel's stored username, not the display name returned by the
        // API.
        streamArgs.ShareLink = channel.Link = HomeUrl + channel.Username;

        SetDefaultX264Preset(channel);


        #region EB Checks

        string composition_gpu_luid = null;
        // The capability probe for enhanced broadcasting runs when the caller forces it or when no
        // maximum bitrate has been stored yet.
        bool checkEB = currEbNoPref || string.IsNullOrEmpty(channel.GetRtmpConfig("enhbroadcast_maxbitrate")); // need to check EB limits
        // Because && binds tighter than ||, a forced multi-canvas preference alone triggers the
        // probe. Otherwise all three conditions must hold: no stored multi-canvas setting, more
        // than one view output, and output id "0".
        bool checkMulticanvas = currMulticanvasNoPref || string.IsNullOrEmpty(channel.GetRtmpConfig("enhbroadcast_multicanvas")) && ViewOutputsCount > 1 && "0".Equals(channel.OutputId);
        if (checkEB || checkMulticanvas)
        {
          bool currCanDoEB, currCanDoMulticanvas;
          // CheckIfCanDo probes on a clone of the channel, so only the flags set just below change
          // this channel.
          CheckIfCanDo(channel, checkEB, checkMulticanvas, out currCanDoEB, out currCanDoMulticanvas);

          if (checkEB && currCanDoEB)
            channel.SetRtmpConfig("enhbroadcast", "1");

          if (checkMulticanvas && currCanDoMulticanvas)
          {
            channel.SetRtmpConfig("enhbroadcast", "1");
            channel.SetRtmpConfig("enhbroadcast_multicanvas", "1");
          }
        }

        // Either a stored setting or a successful probe above turns on the enhanced-broadcasting
        // path.
        bool isEB = channel.GetRtmpConfig("enhbroadcast") == "1";

        if (isEB)
        {
          // Clears the GPU bookkeeping that GetClientConfiguration writes, so the failover logic
          // below only sees values from this attempt.
          channel.SetRtmpConfig("multitrackGpuCapabilityTest", null);
          channel.SetRtmpConfig("multitrackGpuCount", null);
          channel.SetRtmpConfig("multitrackGpuIndexUsed", null);
          channel.SetRtmpConfig("multitrackGpuIndexSet", null);
          channel.SetRtmpConfig("multitrackGpuOtherLuid", null);
          channel.SetRtmpConfig("multitrackGpuFailover", null);

          ChannelException gccEx;
          var clientConfig = GetClientConfiguration(channel, out gccEx);
          if (gccEx != null) //if failure in multitrack GPU, retry with channel GPU index selection
          {
            // Failover: GetClientConfiguration stored the GPU count and the index it used. Each
            // other index is then set through multitrackGpuIndexSet and probed again. The probe
            // with an index set does not change the channel's encoders. It stops at the first
            // probe that succeeds and records another GPU in multitrackGpuOtherLuid. The first
            // configuration and its error are still the ones used below.
            channel.SetRtmpConfig("multitrackGpuFailover", "1");

            int gpuCount, indexUsed;
            var gpuCountStr = channel.GetRtmpConfig("multitrackGpuCount");
            if (!string.IsNullOrEmpty(gpuCountStr) && int.TryParse(gpuCountStr, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out gpuCount) && gpuCount > 0)
            {
              var indexUsedStr = channel.GetRtmpConfig("multitrackGpuIndexUsed");
              if (!string.IsNullOrEmpty(indexUsedStr) && int.TryParse(indexUsedStr, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out indexUsed))
              {
                // For example, with a count of 3 and index 1 used, indices 0 and 2 are tried in
                // that order.
                for (int i = 0; i < gpuCount; i++)
                {
                  if (i != indexUsed)
                  {
                    channel.SetRtmpConfig("multitrackGpuIndexSet", i.ToString());

                    ChannelException gccEx2;
                    GetClientConfiguration(channel, out gccEx2);
                    if (gccEx2 == null && !string.IsNullOrEmpty(channel.GetRtmpConfig("multitrackGpuOtherLuid")))
                    {
                      break;
                    }
                  }
                }
              }
            }
          }
          // The count and the index keys are cleared after the probes. multitrackGpuFailover and
          // multitrackGpuOtherLuid stay on the channel for later readers.
          channel.SetRtmpConfig("multitrackGpuCount", null);
          channel.SetRtmpConfig("multitrackGpuIndexUsed", null);
          channel.SetRtmpConfig("multitrackGpuIndexSet", null);

          if (clientConfig != null)
          {
            // read meta
            var meta = clientConfig.meta;
            if (meta != null)
              composition_gpu_luid = meta.config_id.ToString("D");

            // An empty preferred URL means no specific ingest was chosen, so the endpoint returned
            // by the service supplies the URL.
            var limitBitrate = string.IsNullOrEmpty(channel.PreferredRtmpUrl);

            OAuthTwitchIngestEndpoint ingestEndpoint = null;
            var twiIngestEndpoints = clientConfig.ingest_endpoints;
            // The protocol is matched only when there is more than one endpoint. With exactly one
            // endpoint, or with no protocol match, the first endpoint is used below.
            if (twiIngestEndpoints.Count > 1)
              ingestEndpoint = twiIngestEndpoints.Find(e => e.protocol == (useRtmpsUrl ? INGEST_PROTOCOL_RTMPS : INGEST_PROTOCOL_RTMP));
            if (ingestEndpoint == null && twiIngestEndpoints.Count > 0)
            {
              ingestEndpoint = twiIngestEndpoints[0];

              // A warning appears only when the endpoint supplies the URL, a secure URL was asked
              // for, and the fallback endpoint is not RTMPS.
              if (limitBitrate && useRtmpsUrl && ingestEndpoint.protocol != INGEST_PROTOCOL_RTMPS)
                _parent.Host.ShowGrowlNotification(_parent.GetLocalizedText("msgNoRtmpsUrlAvailable"), channel.DisplayName, "warning");
            }

            if (ingestEndpoint != null)
            {
              // The endpoint template loses its "/{stream_key}" suffix. The result becomes the
              // stream URL, the channel URL, the auto-ingest name and URL, and the preferred URL
              // at once.
              if (limitBitrate)
                streamArgs.RtmpUrl = channel.RtmpUrl = streamArgs.AutoIngestName = streamArgs.AutoIngestUrl = channel.PreferredRtmpUrl = ingestEndpoint.url_template.Replace("/{stream_key}", "");
              // The authentication value from the endpoint replaces the stream key in both places,
              // even when the URL was not replaced.
              streamArgs.StreamName = channel.StreamName = ingestEndpoint.authentication;
            }
          }

          // The configuration error is passed back to the caller with the deauthorize and
          // edit-channel flags turned off. A warning from the service also ends the method below
          // with false.
          if (gccEx != null)
          {
            gccEx.Deauthorize = false;
            gccEx.EditChannel = false;
            streamArgs.Exception = gccEx;
          }
        }
        else if(!hasIngestSelection)
        {
          // Without enhanced broadcasting and without an ingest selection, the preferred URL is
          // cleared.
          channel.PreferredRtmpUrl = "";
        }

        #endregion

        // Set to "1" for enhanced broadcasting and to empty otherwise.
        channel.SetRtmpConfig("SkipCheckStreamVsStageResolutionFps", isEB ? "1" : "");

        // The bandwidth-test flag comes first as "?bandwidthtest=true". The config id follows with
        // "&" after it, or with "?" when it is the only parameter. For example, key "K" in a test
        // without a config id becomes "K?bandwidthtest=true".
        streamArgs.StreamName = channel.StreamName = String.Concat(
          streamArgs.StreamName,
          _isBwTesting ? "?bandwidthtest=true" : "",
          string.IsNullOrEmpty(composition_gpu_luid) ? "" : String.Concat(_isBwTesting ? @"&" : "?", @"obsConfigId=", composition_gpu_luid)
          );

        // Any exception stored above ends the method. A bandwidth test throws it, and a normal
        // stream returns false, leaving the exception in streamArgs.
        if (streamArgs.Exception != null)
        {
          if (_isBwTesting)
          {
            _isBwTesting = false;
            throw streamArgs.Exception;
          }
          return false;
        }

        // Audio defaults, delay settings and the stream-info patch apply only to real streams, not
        // bandwidth tests.
        if (!_isBwTesting)
        {
          SetAacDefaults(streamArgs);
          int rtmpDelayMs = 0;
          // An unparsable delay counts as 0. Above 10000 the connect and disconnect delays are
          // copied from the defaults form; otherwise both are cleared. For example, "15000" copies
          // them and "5000" clears them.
          int.TryParse(channel.GetRtmpConfig("rtmp_delay"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out rtmpDelayMs);
          if (rtmpDelayMs > 10000)
          {
            var defaults = ChannelDefaultsInt;
            if (defaults != null)
            {
              channel.SetRtmpConfig("rtmp_delayconn", defaults.GetRtmpConfig("rtmp_delayconn"));
              channel.SetRtmpConfig("rtmp_delaydisconn", defaults.GetRtmpConfig("rtmp_delaydisconn"));
            }
          }
          else
          {
            channel.SetRtmpConfig("rtmp_delayconn", null);
            channel.SetRtmpConfig("rtmp_delaydisconn", null);
          }

          // The stored stream info is pushed to the channel only when its "always use" flag is
          // set.
          if (isGoingToStream)
          //Enable Set channel info on stream ui dialog if "always use this stream info" checkbox is checked.
          {
            PrestreamParams prestreamParamsObj = GetPrestreamParamsObject();
            if (prestreamParamsObj.alwaysUseThisInfo == true)
            {
              // The labels excluded by excludeCCLs are stripped before patching. Errors are shown
              // rather than thrown, since throwError is false.
              PatchChannel(channelResult.broadcaster_id, prestreamParamsObj.title, prestreamParamsObj.game_id, prestreamParamsObj.tags,
              prestreamParamsObj.broadcaster_language, prestreamParamsObj.content_classification_labels.Except(excludeCCLs), prestreamParamsObj.is_branded_content, false);
            }
          }
        }

        _isBwTesting = false;
        return true;
      }

      _isBwTesting = false;
      channel.Password = null;
      return false;
    }

    /// <summary>
    /// Shows the stream-info popup on the main form's thread, filled from the stored or live stream
    /// info. Each out value stays null unless the user presses OK; alwaysUseThisInfo returns the
    /// stored flag on cancel and the popup's value on OK. mode is passed through to the popup
    /// unchanged.
    /// </summary>
    internal DialogResult showPrestreamDialog(out string newTitle, out string newCategoryId, out IEnumerable<string> newTags, out string newLanguage, out IList<string> newCCLs, out bool? isRerun, out bool? isBrandedContent, out bool alwaysUseThisInfo, string mode = "prestream")
    {
      var rtnResult = DialogResult.None;
      // A wait cursor is shown until the popup has closed and its values have been copied.
      using (new WaitCursorBackground())
      {
        var prestreamParamsObj = GetPrestreamParamsObject();

        string
          oldTitle = prestreamParamsObj.title,
          oldCategoryId = prestreamParamsObj.game_id,
          oldLanguage = prestreamParamsObj.broadcaster_language;
        IEnumerable<string> oldTags = prestreamParamsObj.tags;
        var oldCCLs = new List<string>();
        // Stored labels may carry ":0" to mark them as disabled. Entries starting with MatureGame
        // are skipped, and only labels the channel currently has are kept. For example, stored
        // ["A:0", "B", "C"] with channel labels [A, B] gives ["A:0", "B"].
        foreach (var item in prestreamParamsObj.content_classification_labels)
        {
          if (item.StartsWith("MatureGame"))
            continue;

          var ccl = item.Split(new char[] { ':' }, 2);
          var cclkey = ccl[0];
          if (channelResult.content_classification_labels.Contains(cclkey))
            oldCCLs.Add((ccl.Length > 1 && ccl[1] == "0") ? item : cclkey);
        }
        // The rerun checkbox starts checked when the stored tags contain "Rerun", ignoring case.
        bool oldIsRerun = (oldTags != null) && oldTags.Contains("Rerun", StringComparer.InvariantCultureIgnoreCase);
        bool oldIsBrandedContent = prestreamParamsObj.is_branded_content;
        newTitle = null;
        newCategoryId = null;
        newTags = null;
        newLanguage = null;
        newCCLs = null;
        isRerun = null;
        isBrandedContent = null;

        bool alwaysUseThisStreamInfo = prestreamParamsObj.alwaysUseThisInfo;

        // The main form is restored from minimized so that it can own the popup.
        var iw = (Form)_parent.Host.CallFunction2("getmainform");
        if (iw.WindowState == FormWindowState.Minimized)
          iw.WindowState = FormWindowState.Normal;

        StreamPopup popup = null;
        try
        {
          // The popup is built on the form's UI thread, and the category lookup runs inside that
          // call.
          iw.InvokeIfRequired(() =>
          {
            KeyValuePair<string, string> category = new KeyValuePair<string, string>();
            if (!string.IsNullOrEmpty(oldCategoryId))
            {
              // The category id is turned into an id and name pair through the games endpoint; on
              // failure the pair stays empty.
              var games = GetGamesByIds(oldCategoryId);
              if (games != null)
                category = games.ElementAtOrDefault(0);
            }

            KeyValuePair<string, string> language;
            // Without a stored language, the current culture's two-letter code and English name
            // are used.
            if (string.IsNullOrEmpty(oldLanguage))
            {
              language = new KeyValuePair<string, string>(
                CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
                CultureInfo.CurrentCulture.EnglishName);
            }
            else
            {
              // The stored code is looked up among the neutral cultures; an unknown code falls
              // back to the current culture. The native name is shown.
              var cultureInfo = AllCultures.FirstOrDefault(e => e.TwoLetterISOLanguageName.Equals(oldLanguage));
              if (cultureInfo == null)
              {
                cultureInfo = CultureInfo.CurrentCulture;
              }
              language = new KeyValuePair<string, string>(
                cultureInfo.TwoLetterISOLanguageName,
                cultureInfo.NativeName);
            }
            var self = _parent;
            popup = new StreamPopup(self)
            {
              StreamTitle = oldTitle,
              StreamCategory = category,
              StreamTags = oldTags,
              StreamLanguage = language,
              StreamContentClassificationLabels = oldCCLs,
              StreamRerun = oldIsRerun,
              StreamIsBrandedContent = oldIsBrandedContent,
              Mode = mode,
              AlwaysUseThisStreamInfo = alwaysUseThisStreamInfo
            };

            // The popup stays above a topmost main form.
            if (QuameLix.ControlLibrary.Win32.IsWindowTopMost(iw.Handle))
              popup.TopMost = true;

            popup.Init();
          });

          //wait for popup first load to end.
          while (popup.firstLoadEnd)
          {
            // Pumps messages while the popup reports its first load as running. The loop ends
            // early when DoEvents returns true or the parent window is visible.
            if (QuameLix.ControlLibrary.Utils.DoEvents() || _parent.Visible)
              break;
          }

          iw.InvokeIfRequired(() =>
          {
            // A visible parent window owns the dialog. Otherwise the main form does, and it is
            // re-enabled first so that it can act as owner.
            if (_parent.Visible)
            {
              rtnResult = popup.ShowDialog(_parent);
            }
            else
            {
              if (!iw.Enabled)
                iw.Enabled = true;
              rtnResult = popup.ShowDialog(iw);
              // Reactivates the main form after the dialog closes. The active flag goes in the low
              // word and zero in the high word.
              if (iw != null)
                WinApi.SendMessage(iw.Handle, WM_ACTIVATE, (IntPtr)QuameLix.ControlLibrary.Utils.MakeDWord(WA_ACTIVE, 0), iw.Handle);
            }
          });

          if (rtnResult == DialogResult.OK)
          {
            // Results are copied only on OK; any other dialog result leaves the out values null.
            newTitle = popup.StreamTitle;
            newCategoryId = popup.StreamCategory.Key;
            newLanguage = popup.StreamLanguage.Key;
            var tags = new List<string>(popup.StreamTags);
            // Tags equal to a culture's native name are removed, ignoring case.
            tags.RemoveAll(l => AllCultures.Any(c => c.NativeName.Equals(l, StringComparison.InvariantCultureIgnoreCase)));
            newTags = tags;
            newCCLs = popup.StreamContentClassificationLabels;

            // Every channel label the user left unchecked is added with ":0" so that PatchChannel
            // disables it. For example, channel labels [A, B] with only A picked give [A, "B:0"].
            foreach (var item in channelResult.content_classification_labels.Except(excludeCCLs))
            {
              var ccl = item.Split(new char[] { ':' }, 2)[0];
              if (!newCCLs.Contains(ccl))
                newCCLs.Add($"{ccl}:0");
            }

            isRerun = popup.StreamRerun;
            // Choosing rerun adds a lowercase "rerun" tag unless one is already present in any
            // case.
            if (popup.StreamRerun)
            {
              if (!newTags.Any(e => e.Equals("rerun", StringComparison.InvariantCultureIgnoreCase)))
                newTags = newTags.Append("rerun");
            }

            isBrandedContent = popup.StreamIsBrandedContent;
            alwaysUseThisStreamInfo = popup.AlwaysUseThisStreamInfo;
          }
        }
        finally
        {
          // The popup is disposed even when an exception occurs.
          popup?.Dispose();
        }
        alwaysUseThisInfo = alwaysUseThisStreamInfo;
      }
      return rtnResult;
    }

    /// <summary>
    /// Profile data is read under ProfileId2, not under ProfileId, which the token data uses.
    /// </summary>
    T getProfileData<T>(String name)
    {
      return _parent.GetProfileData<T>(_parent.ProfileId2, name);
    }

    void setProfileData(String name, Object value)
    {
      _parent.SetProfileData(_parent.ProfileId2, name, value);
    }

    /// <summary>The profile key the saved ingest choice is stored under: "{serviceId}-ingest-{username}".</summary>
    internal static string IngestProfileId(Guid serviceId, string username) => string.Format("{0}-{1}-{2}", serviceId, "ingest", username);

    /// <summary>
    /// The ingest name goes into the first property set stored under the profile key, and a set is
    /// created when none exists yet.
    /// </summary>
    internal void SaveIngestServer(IAddinHost host, string profileId, string ingestServerName)
    {
      var list = ServicePropertiesList.Deserialize(host.LoadShareServiceData(profileId));
      if (list.Count == 0)
        list.Add(new ServiceProperties());
      list[0].SetStringProperty("Ingest Location", ingestServerName);

      host.StoreShareServiceData(profileId, list.Serialize());
    }

    /// <summary>
    /// Returns an empty string when nothing is stored for the key.
    /// </summary>
    internal string LoadIngestServer(IAddinHost host, string profileId)
    {
      var list = ServicePropertiesList.Deserialize(host.LoadShareServiceData(profileId));
      var ingestServer = "";
      if (list.Count > 0)
        ingestServer = list[0].GetStringProperty("Ingest Location");
      return ingestServer;
    }

    /// <summary>
    /// Replaces audio and encoding settings that are missing or unsupported with the values of the
    /// defaults form. The audio format must be listed for the codec, and the bitrate must be
    /// allowed for the format.
    /// </summary>
    void SetAacDefaults(StartStreamArgs streamArgs)
    {
      var prev = ChannelDefaultsInt;

      var channel = streamArgs.Channel;

      // A codec that does not contain "aac", ignoring case, is replaced by the default codec.
      if (string.IsNullOrEmpty(channel.ACodec) || !Regex.IsMatch(channel.ACodec, "aac", RegexOptions.IgnoreCase))
        channel.ACodec = prev.ACodec;
      if (string.IsNullOrEmpty(channel.CBR))
        channel.CBR = prev.CBR;
      if (string.IsNullOrEmpty(channel.KeyInt))
        channel.KeyInt = prev.KeyInt;

      // Audio format keys start with "format|", and the key must also contain the codec. For
      // example, format "17" with codec X needs a key such as "17|…X…".
      if (!jtvform.AudioFormatsExInt.Any(kvp => kvp.Key.StartsWith(channel.AudioFormat + "|") && kvp.Key.Contains(channel.ACodec)))
        channel.AudioFormat = prev.AudioFormat;
      int audioFormatInt, audioBitrateInt;
      int.TryParse(channel.AudioFormat, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out audioFormatInt);
      int.TryParse(channel.ABitRate, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out audioBitrateInt);
      // Unparsable values become 0, which is then checked like any other value against the allowed
      // bitrates for the format.
      if (!jtvform.AudioBitrates.ContainsKey(audioFormatInt) || !jtvform.AudioBitrates[audioFormatInt].Contains(audioBitrateInt))
        channel.ABitRate = prev.ABitRate;

      // Format "17" gives "44100/2"; any other format gives "44100/1".
      channel.AudioFormat2 = $@"44100/{(channel.AudioFormat == "17" ? 2 : 1)}";
    }

    /// <summary>
    /// An empty preset, or a preset matching the default names, is cleared to the x264 preset list
    /// of "veryfast", but only when the channel has no preset list yet.
    /// </summary>
    void SetDefaultX264Preset(Channel channel)
    {
      if (ChannelDefaults != null)
      {
        if (string.IsNullOrEmpty(channel.Preset) || Regex.IsMatch(channel.Preset, @"QuameLix Default|veryfast", RegexOptions.IgnoreCase))
        {
          if (channel.X264Presets == null || channel.X264Presets.Length == 0)
          {
            channel.Preset = string.Empty;
            channel.X264Presets = new string[] { "veryfast" };
          }
        }
      }
    }

    /// <summary>
    /// Fills streamName from the live stream key. With no authorization, no stored key and no
    /// username, the base class decides. A WebException caused by a socket error is rethrown
    /// unchanged, and other web errors become user-facing messages.
    /// </summary>
    public override bool GetRtmp(out string rtmpUrl, out string streamName)
    {
      if (_parent == null || _parent.Channel == null)
        streamName = null;
      else
        streamName = _parent.Channel.StreamName;
      if (!IsAuthorized && string.IsNullOrEmpty(streamName) && string.IsNullOrEmpty(username))
      {
        return base.GetRtmp(out rtmpUrl, out streamName);
      }

      rtmpUrl = DefaultRtmpUrl;

      try
      {
        bool tokenValidityWasChecked;
        OAuthTwitchChannel uresult = channelResult = GetChannel(username, out tokenValidityWasChecked, false, true); //to ensure that token is updated, first call the twitch api that returns the username
        if (_parent != null && uresult != null)
        {
          // The broadcaster id is stored as "authchannelid" under the token profile; GetStreamKey,
          // GetStream and ShowAds read it from there.
          _parent.SetProfileData(ProfileId, "authchannelid", uresult.broadcaster_id);

          Channel aossChannel = _parent.Channel;
          // Token validation is skipped when the channel lookup already validated the token.
          if (aossChannel != null && GetStreamKey(false, true, !tokenValidityWasChecked))
          {
            aossChannel.StreamName = streamName = streamKey.stream_key;
            aossChannel.Username = username;

            // Bandwidth tests leave the channel's display name and link as they were.
            if (!_isBwTesting)
            {
              aossChannel.StreamChannel = uresult.broadcaster_name;
              aossChannel.Link = HomeUrl + uresult.broadcaster_login;
            }
          }
        }
      }
      catch (WebException ex)
      {
        // Socket failures keep their original exception type so that callers can tell network
        // errors from API errors.
        if (ex.InnerException is System.Net.Sockets.SocketException)
          throw;

        using (var response = ex.Response)
          if (response != null)
            using (var stream = response.GetResponseStream())
            {
              string outputStr;
              using (StreamReader reader = new StreamReader(stream))
                outputStr = reader.ReadToEnd();
              // The error body is checked for "rate limit exceeded" with single whitespace between
              // the words, which selects the rate-limit message.
              if (!string.IsNullOrEmpty(outputStr) && Regex.IsMatch(outputStr, @"rate\slimit\sexceeded"))
                throw new ShowMessageException(_parent == null ? "API request limit exceeded. Please try again later." : _parent.GetLocalizedText("msgApiLimitExceeded"), ex);
            }
        throw new ShowMessageException(_parent == null ? "Password or stream key is not valid or server may be down. Please try to re-enter your credentials." : _parent.GetLocalizedText("msgIncorrectCredentialsOrServerDown"), ex);
      }

      return !string.IsNullOrEmpty(streamName);
    }

    /// <summary>
    /// Adds the signed-in or named channel to the base list, keyed by login and pointing to its
    /// Twitch page.
    /// </summary>
    public override Dictionary<string, string> GetChannels()
    {
      var channels = base.GetChannels();

      if (IsAuthorized || !string.IsNullOrEmpty(Username))
      {
        OAuthTwitchChannel uresult = null;
        // When no auth token is used, a named channel is listed even if the lookup fails, using
        // the username for both login and name. This lookup does not update channelResult.
        if (!isUsingAuthToken && !string.IsNullOrEmpty(Username))
        {
          uresult = GetChannel(Username, true, false);
          if (uresult == null)
            uresult = new OAuthTwitchChannel()
            {
              broadcaster_login = Username,
              broadcaster_name = Username,
            };
        }
        else
        {
          // In this branch the username is passed only when an auth token is used; otherwise the
          // lookup runs with no username.
          uresult = channelResult = GetChannel(isUsingAuthToken ? Username : null, true, false);
        }

        if (uresult != null)
          channels.Add(uresult.broadcaster_login, HomeUrl + uresult.broadcaster_login);
      }
      return channels;
    }

    /// <summary>
    /// The secure-URL choice comes from the channel config. Pruning is skipped while the last
    /// GetRtmp call was a bandwidth test.
    /// </summary>
    public override Dictionary<string, string> GetRtmpTargets()
    {
      var useRtmpsUrl = _parent.Channel.GetRtmpConfig("use_rtmps_url") == "1";
      return GetRtmpTargets(!_isBwTestingFlagForRtmpTargets, true, false, useRtmpsUrl);
    }

    /// <summary>
    /// Returns name-to-URL pairs for the ingest choices. The localized auto-ingest entry is added
    /// first with an empty URL. sorted orders only the ingest entries, and API errors are swallowed
    /// unless throwApiException is set.
    /// </summary>
    public Dictionary<string, string> GetRtmpTargets(bool prune, bool showApiErrorDialog = true, bool throwApiException = false, bool useRtmpsUrl = false, bool sorted = false)
    {
      Dictionary<string, string> rtmpTargets = new Dictionary<string, string>
      {
        { _parent.GetLocalizedText("AutoIngestName", Twitch.Properties.Resources.AutoIngestName), "" }
      };
      IDictionary<string, string> ingestRtmpTargets;
      if (sorted)
        ingestRtmpTargets = new SortedDictionary<string, string>();
      else
        ingestRtmpTargets = new Dictionary<string, string>();

      try
      {
        var ingests = GetIngests(false, prune, showApiErrorDialog, throwApiException);
        if (ingests != null)
        {
          foreach (var ingest in ingests)
          {
            var name = ingest.name;
            // When several ingests share a name, only the first is kept.
            if (!ingestRtmpTargets.ContainsKey(name))
            {
              var url0 = useRtmpsUrl ? ingest.url_template_secure : ingest.url_template;
              ingestRtmpTargets.Add(name, url0.Substring(0, url0.IndexOf("{stream_key}")));
            }
          }
        }
      }
      catch
      {
        if (throwApiException)
          throw;
      }

      foreach (var item in ingestRtmpTargets)
        rtmpTargets.Add(item.Key, item.Value);
      return rtmpTargets;
    }

    /// <summary>
    /// The service id and the username are joined with no separator, so service id S and "bob" give
    /// "Sbob". It is null without a parent or a username.
    /// </summary>
    public String ProfileId
    {
      get
      {
        return _parent == null || string.IsNullOrEmpty(username) ? null : _parent.ServiceId + username;
      }
    }

    #endregion

    #region methods

    /// <summary>
    /// Same as the other overload, with the validation result discarded.
    /// </summary>
    internal void LoadToken(bool dontLoadProfileToken = false, bool showApiErrorDialog = false, bool throwApiException = false)
    {
      bool tokenValidityWasChecked;
      LoadToken(out tokenValidityWasChecked, dontLoadProfileToken, showApiErrorDialog, throwApiException);
    }

    /// <summary>
    /// Reads the saved token JSON and identity for ProfileId. It validates the token once per
    /// instance and refreshes it after a 401 when a refresh token exists. It does nothing when no
    /// parent exists or a token is already loaded.
    /// </summary>
    internal void LoadToken(out bool tokenValidityWasChecked, bool dontLoadProfileToken = false, bool showApiErrorDialog = false, bool throwApiException = false)
    {
      tokenValidityWasChecked = false;
      if (_parent == null)
        return;

      // A loaded token is kept. Failed requests set tokenResult to null, which makes the next call
      // reload from the profile.
      if (tokenResult != null)
        return;

      token = null;
      _isAuthorized = false;
      authedUsername = null;
      //if social-uid, found in loaded aoss from XBC, is different, this will also cause authorized to be false
      authedUserId = _parent.Channel == null ? null : _parent.Channel.GetRtmpConfig("social-uid");
      // The profile is read only when an auth token is used and the caller does not ask to skip
      // it.
      string tokenresult = dontLoadProfileToken || !isUsingAuthToken ? null : _parent.GetProfileData<string>(ProfileId, "token");

      if (!string.IsNullOrEmpty(tokenresult))
      {
        // A corrupt token string is logged and leaves tokenResult null.
        try { tokenResult = Utils.FromJson<OAuthTwitchToken>(tokenresult); } catch (Exception ex) { Utils.LogException(ex); }
        authedUsername = _parent.GetProfileData<string>(ProfileId, "authuser");
      }

      // The validation and refresh below run only on the first call for this instance; firstCheck
      // is cleared before them.
      if (firstCheck)
      {
        firstCheck = false;

        if (!dontLoadProfileToken && isUsingAuthToken)
          if (tokenResult != null)
          {
            var tkResultCopy = tokenResult;
            OAuthTwitchTokenValidationResult tvResult = null;
            // A refresh happens only when validation failed, returned status "401", and a refresh
            // token was saved. tkResultCopy keeps the refresh token because a failed validation
            // can clear tokenResult.
            if (!AfterRequestToken2(tokenresult, false, false, showApiErrorDialog, out tvResult, out tokenValidityWasChecked) && tvResult != null && "401".Equals(tvResult.status) && !string.IsNullOrEmpty(tkResultCopy.refresh_token))
            {
              RequestToken2(tkResultCopy.refresh_token, "refresh", true, showApiErrorDialog);
              tokenValidityWasChecked = true;
            }
          }
      }

      // Runs after the refresh as well, so a refreshed token is applied to the header and the
      // identity.
      processTokenResult();
    }

    /// <summary>
    /// Copies the loaded token into token, the authorization flag and the header. When the token is
    /// empty, all identity fields are cleared. When the stored username differs from the token's
    /// user, ignoring case, the username is switched to the token's user.
    /// </summary>
    private void processTokenResult()
    {
      if (tokenResult == null)
        return;

      _isAuthorized = !string.IsNullOrEmpty(token = tokenResult.access_token);
      // Evaluated against authedUsername itself, so it depends only on the flag set above and the
      // token not being empty.
      _isAuthorized = isUserAuthorized(authedUsername);
      if (!_isAuthorized)
      {
        token = authedUserId = authedUsername = null;
        tokenResult = null;
      }
      else if (string.IsNullOrEmpty(username) || !username.Equals(authedUsername, StringComparison.InvariantCultureIgnoreCase))
      {
        username = authedUsername;
      }

      // With an empty token this still writes "Bearer " followed by nothing.
      if (customHeader.ContainsKey("Authorization"))
      {
        customHeader["Authorization"] = "Bearer " + token;
      }
      else
      {
        customHeader.Add("Authorization", "Bearer " + token);
      }

      if (tokenResult != null)
      {
        // A new SocialInfo is built only when a token survived; GetTokenDetails returns it.
        siTokenDetails = new SocialInfo();
        siTokenDetails.expires_in = tokenResult.expires_in;
        siTokenDetails.token = tokenResult.access_token;
      }
    }

    /// <summary>
    /// Saves the token JSON, authed username and channel social-uid under ProfileId, then asks the
    /// parent to reload the properties. A null tokenResult is saved as the JSON of null, which is
    /// how GetChannel clears a stored token.
    /// </summary>
    public void SaveToken()
    {
      if (_parent == null)
        return;

      var token = Utils.ToJson(tokenResult);
      if (_parent.Channel != null)
        _parent.Channel.SetRtmpConfig("social-uid", authedUserId);
      _parent.SetProfileData(ProfileId, "token", token);
      _parent.SetProfileData(ProfileId, "authuser", authedUsername);
      _parent.ReloadProperties(ProfileId);
    }

    /// <summary>
    /// Re-enables the host's main menu when a stream stops.
    /// </summary>
    public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
    {
      base.OnBeforeStreamStop(streamArgs);
      if (_parent != null)
        _parent.Host.CallFunction2("enable-mainmenu");
    }

    /// <summary>
    /// Searches categories by text, with results cached per exact search string for this instance.
    /// A null search, an invalid token or a failed request returns null; a failure also clears the
    /// token and shows an error.
    /// </summary>
    internal IDictionary<String, String> GetCategories(String search)
    {
      if (search == null)
        return null;

      Dictionary<String, String> game_list = null;
      // Cached null entries also count as hits, so a search whose response had no data is not
      // repeated.
      if (getCategoriesCache.Count > 0 && getCategoriesCache.TryGetValue(search, out game_list))
        return game_list;

      // Validation runs only when the result is not cached.
      if (!CheckIfTokenValid(Username))
        return null;

      Exception ex;
      String response = Utils.GenerateHttpWebRequestResponse(String.Format("{0}{1}", request_url, String.Format(url_categorysearch, HttpUtility.UrlEncode(search))), "", "GET", null, null, customHeader, out ex, UseIPv4Only);

      if (!string.IsNullOrEmpty(response))
      {
        try
        {
          Games games = Utils.FromJson<Games>(response);
          if (games.data != null)
            game_list = games.data.ToDictionary(g => g.id, g => g.name);
          getCategoriesCache[search] = game_list;
        }
        catch (Exception e)
        {
          Utils.LogException(e, "Error in parsing game list");
        }
      }

      if (ex != null)
      {
        // Clearing tokenResult makes the next LoadToken reload the token from the profile.
        tokenResult = null;
        Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure searching for games.", Environment.NewLine, ex.Message), "An error is preventing you from searching for games.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
        if (_parent != null && _parent.Host != null)
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure searching for games.", ex.Message, null));
      }

      return game_list;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="ids">an array of strings. max number of ids is 100.</param>
    /// <returns></returns>
    internal IDictionary<String, String> GetGamesByIds(params String[] ids)
    {
      // An empty id list or an invalid token returns null before any request.
      if (ids.Length < 1 || !CheckIfTokenValid(Username))
        return null;

      Dictionary<String, String> game_list = null;

      Exception ex;
      const string idFormat = "&id={0}";
      // The ids become repeated query parameters, so "1", "2" and "3" give "games?id=1&id=2&id=3".
      var sb = new StringBuilder($"?id={ids.First()}");
      if (ids != null && ids.Length > 1)
      {
        foreach (var id in ids.Skip(1))
          sb.AppendFormat(idFormat, id);
      }
      String response = Utils.GenerateHttpWebRequestResponse($"{request_url}{url_games}{sb.ToString()}", "", "GET", null, null, customHeader, out ex, UseIPv4Only);

      if (!string.IsNullOrEmpty(response))
      {
        try
        {
          Games games = Utils.FromJson<Games>(response);
          if (games.data != null)
            game_list = games.data.ToDictionary(g => g.id, g => g.name);
        }
        catch (Exception e)
        {
          Utils.LogException(e, "Error in parsing game list");
        }
      }

      if (ex != null)
      {
        tokenResult = null;
        Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting searching for games.", Environment.NewLine, ex.Message), "An error is preventing you from searching for games.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
        if (_parent != null && _parent.Host != null)
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting searching for games.", ex.Message, null));
      }

      return game_list;
    }

    #endregion

    #region client methods

    /// <summary>
    /// Exposes the static callback URL that is also used in the authorize and token requests.
    /// </summary>
    internal string RedirectURI
    {
      get { return redirect_url; }
    }
    /// <summary>
    /// Writing Token changes only the field; the Bearer header keeps its old value until
    /// processTokenResult or AfterRequestToken2 runs.
    /// </summary>
    internal String Token
    {
      get { return token; }
      set { token = value; }
    }

    /// <summary>
    /// For example, client id X gives "client_id=X".
    /// </summary>
    String client_id_param { get { return string.Format("client_id={0}", client_id); } }

    /// <summary>
    /// Loads the token, reading the profile only when an auth token is used. It adopts a non-empty
    /// username and validates the token unless loading already did. channelResult is cleared so
    /// that the next GetChannel call fetches fresh data.
    /// </summary>
    void GetToken(string username, out bool tokenValidityWasChecked, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      LoadToken(out tokenValidityWasChecked, !isUsingAuthToken, showApiErrorDialog, throwApiException);

      if (!String.IsNullOrEmpty(username))
        this.username = username;
      if (!string.IsNullOrEmpty(token) && !tokenValidityWasChecked)
      {
        try
        {
          CheckIfTokenValid(this.username, showApiErrorDialog, throwApiException);
        }
        finally
        {
          // The flag is set even when validation throws, so callers never validate twice.
          tokenValidityWasChecked = true;
        }
      }
      channelResult = null;
    }

    /// <summary>
    /// True when the flag is set, a token exists, and the authed name is empty or equal to username
    /// ignoring case. For example, authed "Bob" and username "bob" give true, and an empty authed
    /// name accepts any username.
    /// </summary>
    internal bool isUserAuthorized(string username)
    {
      return _isAuthorized && !string.IsNullOrEmpty(token) && (string.IsNullOrEmpty(authedUsername) || authedUsername.Equals(username, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Gets the channel and then its stream key, and stores the key and username on the parent's
    /// channel. It returns false when the channel, the parent channel or the key is missing. Errors
    /// are logged or thrown, not shown in dialogs.
    /// </summary>
    internal bool GetStreamKey()
    {
      bool success = false;

      bool tokenValidityWasChecked;
      OAuthTwitchChannel uresult = channelResult = GetChannel(username, out tokenValidityWasChecked, false, false);
      if (_parent != null && uresult != null)
      {
        _parent.SetProfileData(ProfileId, "authchannelid", uresult.broadcaster_id);

        Channel aossChannel = _parent.Channel;
        if (aossChannel != null)
        {
          // The token is validated again only if the channel lookup did not already validate it.
          if (success = GetStreamKey(false, false, !tokenValidityWasChecked))
          {
            aossChannel.StreamName = streamKey.stream_key;
            aossChannel.Username = username;
          }
        }
      }

      return success;
    }

    /// <summary>
    /// Fetches the broadcaster's stream key once and caches it in streamKey. It returns false when
    /// no broadcaster id is stored in the profile, and true at once when a key is cached. Errors
    /// are shown, thrown or logged depending on the two flags.
    /// </summary>
    bool GetStreamKey(bool showApiErrorDialog = true, bool throwApiException = false, bool checkIfTokenIsValid = true)
    {
      var authchannelid = _parent.GetProfileData<String>(ProfileId, "authchannelid");
      if (string.IsNullOrEmpty(authchannelid))
      {
        return false;
      }

      if (streamKey != null)
        return true;

      bool isValid;
      if (checkIfTokenIsValid)
        isValid = CheckIfTokenValid(Username, showApiErrorDialog, throwApiException);
      else
        isValid = true;

      if (isValid)
      {
        Exception ex;
        String response = Utils.GenerateHttpWebRequestResponse(String.Format("{0}{1}", request_url, String.Format(url_streamkey, HttpUtility.UrlEncode(authchannelid))), "", "GET", null, null, customHeader, out ex, UseIPv4Only);
        // A failed request clears the token. The error is shown when showApiErrorDialog is set;
        // otherwise it is thrown when throwApiException is set, and logged in all other cases.
        // Only the thrown path passes true to getWebExceptionMessage, which resets the token
        // fields on a 401.
        if (ex != null)
        {
          tokenResult = null;
          if (_parent != null && _parent.Host != null)
            _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting stream key object.", ex.Message, null));
          String msg = null;
          if (showApiErrorDialog)
          {
            msg = getWebExceptionMessage(ex, false, "Failure getting stream key object.");
            if (String.IsNullOrEmpty(msg))
              Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting stream key object.", Environment.NewLine, ex.Message));
            else
              ShowMesage(msg);
          }
          else
          {
            if (throwApiException)
            {
              msg = getWebExceptionMessage(ex, true, "Failure getting stream key object.");
              throw new ShowMessageException(msg, ex);
            }

            msg = getWebExceptionMessage(ex, false, "Failure getting stream key object.");
            Utils.LogException(ex, msg);
          }
        }
        else if (!string.IsNullOrEmpty(response))
        {
          OAuthTwitchStreamKeys streamkeys = null;
          try
          {
            streamkeys = Utils.FromJson<OAuthTwitchStreamKeys>(response);
          }
          catch (Exception ex1)
          {
            Utils.ShowException(ex1, String.Format("{0}{1}{2}", "Failure deserializing stream key result.", Environment.NewLine, ex1.Message), "An error is preventing you from getting the stream key.");
          }

          if (streamkeys != null)
          {
            var countStreamKeys = streamkeys.data;
            if (countStreamKeys != null && countStreamKeys.Count > 0)
            {
              // Only the first key returned is used.
              streamKey = countStreamKeys[0];
            }
            else
              Utils.ShowException(null, String.Format("{0}{1}{2}", "Failure deserializing stream key result.", Environment.NewLine, streamkeys.message), "An error is preventing you from getting the stream key.");
          }
        }
      }

      return streamKey != null;
    }

    /// <summary>
    /// Builds a user message from the optional prefix, followed by two newlines, and a localized
    /// text chosen by the web error status. Timeouts, name-resolution failures and protocol errors
    /// mentioning 500 or 429 give the API-error text; a 401 gives the not-authorized text and can
    /// clear the token fields. Other errors add nothing after the prefix.
    /// </summary>
    string getWebExceptionMessage(Exception e, bool resetTokenVarsOn401 = false, string apiErrorPrefix = null)
    {
      var sb = new StringBuilder();
      if (!string.IsNullOrEmpty(apiErrorPrefix))
        sb.Append(apiErrorPrefix + Environment.NewLine + Environment.NewLine);

      var webex = e as WebException;
      if (webex != null)
      {
        if (webex.Status == WebExceptionStatus.Timeout || webex.Status == WebExceptionStatus.NameResolutionFailure)
          sb.AppendFormat(props.GetLocalizedText("msgApiError"), e.Message);
        else if (webex.Status == WebExceptionStatus.ProtocolError)
        {
          if (webex.Message.Contains("500") || webex.Message.Contains("429"))
            sb.AppendFormat(props.GetLocalizedText("msgApiError"), e.Message);
          else if (webex.Message.Contains("401"))
          {
            sb.AppendFormat(props.GetLocalizedText("msgNotAuthorized"), e.Message);
            if (resetTokenVarsOn401)
              resetTokenVars();
          }
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Clears the token and the authed identity. Username and the stored profile data are left as
    /// they are.
    /// </summary>
    void resetTokenVars()
    {
      token = null;
      tokenResult = null;
      _isAuthorized = false;
      authedUserId = null;
      authedUsername = null;
    }

    /// <summary>
    /// Needs an ITwitchChannelProps parent. Without one it shows nothing and returns None, so
    /// Yes/No prompts act as No. A null title uses the parent's caption.
    /// </summary>
    DialogResult ShowMesage(string message, string title = null,
      MessageBoxButtons mbb = MessageBoxButtons.OK,
      MessageBoxIcon mbi = MessageBoxIcon.Exclamation,
      MessageBoxDefaultButton mbdb = MessageBoxDefaultButton.Button1,
      System.Windows.Forms.IWin32Window owner = null)
    {
      if (twitchChannelProps != null)
        return twitchChannelProps.ShowMessageBox(message, title == null ? twitchChannelProps.Caption : title, mbb, mbi, mbdb, owner);
      return DialogResult.None;
    }

    /// <summary>
    /// Parses the JSON into PrestreamParams and stores it on the channel in re-serialized form.
    /// Invalid JSON is logged and returns false.
    /// </summary>
    public override bool SetPrestreamParams(String pparams)
    {
      PrestreamParams pp = null;
      try
      {
        pp = Utils.FromJson<PrestreamParams>(pparams);
      }
      catch (Exception ex)
      {
        Utils.LogException(ex, "Error deserializing JSON string input.");
        return false;
      }
      SetPrestreamParams(pp);
      return true;
    }

    internal void SetPrestreamParams(PrestreamParams pparams)
    {
      Channel.StreamInfo = Utils.ToJson(pparams);
    }

    /// <summary>
    /// Builds the stored stream info from separate values; broadcaster fields stay unset.
    /// </summary>
    internal void SetPrestreamParams(string title, string game_id, IEnumerable<string> tags, string broadcaster_language, IList<string> content_classification_labels, bool is_branded_content, bool alwaysUseThisInfo)
    {
      Channel.StreamInfo = Utils.ToJson(new PrestreamParams()
      {
        title = title,
        game_id = game_id,
        tags = tags,
        broadcaster_language = broadcaster_language,
        content_classification_labels = content_classification_labels,
        is_branded_content = is_branded_content,
        alwaysUseThisInfo = alwaysUseThisInfo
      });
    }

    /// <summary>
    /// Sends title, category, tags, language, branded flag and labels to the channels endpoint with
    /// PATCH. For two known "Bad Request" messages it asks the user and can retry without the
    /// failing part. It returns false when not authorized, or when a request error remains that was
    /// not one of those handled cases.
    /// </summary>
    bool PatchChannel(string broadcasterId, string title, string gameId, IEnumerable<string> tags, string language, IEnumerable<string> ccls, bool isBrandedContent, bool throwError = false)
    {
      if (!isUserAuthorized(Username))
      {
        return false;
      }

      var c = new OAuthTwitchChannelPatch
      {
        title = title,
        game_id = gameId,
        tags = tags,
        broadcaster_language = language,
        is_branded_content = isBrandedContent
      };

      // Labels have the form "id" or "id:value", and only "0" disables a label. "A:0" sends A
      // disabled, while "B" and "B:1" send B enabled. MatureGame entries are dropped, and an empty
      // result sends no label list.
      if (ccls.Count() > 0)
      {
        var clist = new List<ContentClassificationLabelPatch>();
        foreach (var item in ccls)
        {
          string[] ccl = item.Split(new char[] { ':' });
          if (ccl.Length == 0 || ccl[0].Equals("MatureGame"))
            continue;
          var x = new ContentClassificationLabelPatch()
          {
            id = ccl[0],
            is_enabled = ccl.Length < 2 || ccl[1] != "0"
          };
          clist.Add(x);
        }
        if (clist.Count > 0)
          c.content_classification_labels = clist;
      }

      Exception ex = null;
      OAuthTwitchChannel result = null;

      //client patch
      bool usesFailoverAuth = UseIPv4Only || BriviRa.Quamelix.AddinFramework.Classes.StaticClass.UseIpV4Only;
      bool retry, notCheckOnly;
      // Each pass resends the patch body. retry is set only after the user agrees to drop the
      // language or the labels.
      do
      {
        retry = false;
        notCheckOnly = true;
        WebHeaderCollection headers = null;
        WebResponse webResponse = null;
        string response = WebRequestUtils.GenerateHttpWebRequestResponse(String.Format("{0}{1}?broadcaster_id={2}", request_url, url_channel, broadcasterId), Utils.ToJson<OAuthTwitchChannelPatch>(c), "PATCH", null, null, "application/json", customHeader, true, usesFailoverAuth, ref headers, ref webResponse, ref ex);
        if (!string.IsNullOrEmpty(response))
        {
          try
          {
            result = Utils.FromJson<OAuthTwitchChannel>(response);
            // A "Bad Request" reply throws a ChannelException when throwError is set, and the
            // catch below rethrows it. Otherwise the message decides whether to prompt.
            if (result.error == "Bad Request")
            {
              if (throwError)
                throw new ChannelException(result.message);

              switch (result.message)
              {
                case "The specified locale is invalid":
                  if (DialogResult.Yes == ShowMesage(string.Format(_parent.GetLocalizedText("PatchChannel_InvalidLocale_RevertToEnglish"), result.message), null, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, _parent.Host.CallFunction2("getmainform") as Form))
                  {
                    // The retry sends "en" in place of the language the service rejected.
                    c.broadcaster_language = "en";
                    retry = true;
                  }
                  // Clearing notCheckOnly stops the general error dialog after the loop, because
                  // the user has already been told about this case.
                  notCheckOnly = false;
                  break;
                case "ContentClassificationLabels label provided is not editable by the caller":
                  if (DialogResult.Yes == ShowMesage(string.Format(_parent.GetLocalizedText("PatchChannel_CCLNotEditable_Skip"), result.message), null, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, _parent.Host.CallFunction2("getmainform") as Form))
                  {
                    c.content_classification_labels = null;
                    retry = true;
                  }
                  notCheckOnly = false;
                  break;
                default:
                  break;
              }
            }
          }
          catch (Exception ex2)
          {
            if (throwError)
              throw;
            var error = String.Format("{0}{1}{2}", "Failed deserializing patch-channel response.", Environment.NewLine, ex2.Message);
            if (ex == null)
            {
              Utils.ShowException(ex2, error, "Failed deserializing patch-channel response.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex2)), true);
              if (_parent != null && _parent.Host != null)
                _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failed deserializing patch-channel response.", ex2.Message, null));
            }
            else
              Utils.LogException(ex2, error);
          }
        }
      }
      while (retry);

      // The general failure dialog appears only for request errors that the prompts above did not
      // handle; the result's message is added when there is one.
      if (ex != null && notCheckOnly)
      {
        Utils.ShowException(ex, String.Format("{0}{1}{2}{3}", "Failed updating channel.", Environment.NewLine, ex.Message,
          result == null || string.IsNullOrEmpty(result.message) ? null : Environment.NewLine + result.message),
          "Failed updating channel.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
        if (_parent != null && _parent.Host != null)
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failed updating channel.", ex.Message, null));

        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the stored stream info as it is. When none is stored, it builds one from the profile
    /// and the live channel.
    /// </summary>
    public override string GetPrestreamParams()
    {
      if (string.IsNullOrEmpty(Channel.StreamInfo))
        return Utils.ToJson(GetPrestreamParamsObject());

      return Channel.StreamInfo;
    }

    /// <summary>
    /// Merges stored stream info, per-profile values and the live channel into one object. When
    /// channel data is not available, it returns an object whose error field holds the failure
    /// text.
    /// </summary>
    internal PrestreamParams GetPrestreamParamsObject()
    {
      PrestreamParams pp = null;
      string title = null;

      if (string.IsNullOrEmpty(Channel.StreamInfo))
      {
        title = getProfileData<String>(PROFILE_DATA_TITLE);
      }
      else
      {
        pp = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);
        title = pp.title;
      }

      //get channel info
      OAuthTwitchChannel result = channelResult;
      Exception ex = null;
      if (result == null)
      {
        try
        {
          // Errors are captured, not shown; a thrown exception also ends up in ex for the error
          // text below.
          result = GetChannel(Username, out ex, false, true);
        }
        catch (Exception e)
        {
          ex = e;
        }
      }

      if (result != null)
      {
        // An empty title means nothing usable is saved, so every stream field is taken from the
        // live channel and the existing values are overwritten.
        bool _alwaysUseThisInfo = string.IsNullOrEmpty(title);
        bool noStreamInfo = pp == null;

        if (pp == null)
          pp = new PrestreamParams();
        pp.broadcaster_id = result.broadcaster_id;
        pp.broadcaster_login = result.broadcaster_login;
        pp.broadcaster_name = result.broadcaster_name;
        pp.status = result.status;
        if (_alwaysUseThisInfo)
        {
          pp.broadcaster_language = result.broadcaster_language;
          pp.content_classification_labels = result.content_classification_labels;
          pp.game_id = result.game_id;
          pp.game_name = result.game_name;
          pp.is_branded_content = result.is_branded_content;
          pp.tags = result.tags;
          pp.title = result.title;
        }
        else if (noStreamInfo)
        {
          // With a saved title and no stored stream info, the fields come from the per-profile
          // values.
          pp.title = title;
          pp.broadcaster_language = getProfileData<string>(PROFILE_DATA_LANGUAGE);
          pp.game_id = getProfileData<string>(PROFILE_DATA_GAME_ID);
          pp.is_branded_content = getProfileData<bool>(PROFILE_DATA_IS_BRANDED_CONTENT);
          string tags = getProfileData<string>(PROFILE_DATA_TAGS);
          // Tags are stored comma separated, so "a,b" gives ["a", "b"] and an empty value gives
          // null.
          pp.tags = string.IsNullOrEmpty(tags) ? null : tags.Split(new[] { ',' });
          tags = getProfileData<string>(PROFILE_DATA_CONTENT_CLASSIFICATION_LABELS);
          pp.content_classification_labels = string.IsNullOrEmpty(tags) ? null : tags.Split(new[] { ',' });
          // Read as object so that a missing value gives null and becomes false instead of failing
          // the cast.
          var alwaysuse = getProfileData<object>(PROFILE_DATA_ALWAYS_USE_THIS_INFO);
          pp.alwaysUseThisInfo = alwaysuse != null && (bool)alwaysuse;
        }

        return pp;
      }
      // Reached only when no channel is available; the error text comes from the lookup's
      // exception.
      return new PrestreamParams() { error = ex == null ? "Unexpected error: channel is null but exception is also null." : ex.Message };
    }

    /// <summary>
    /// The channel fields plus two client-side fields: the "always use" flag and a list of required
    /// fields that defaults to "title".
    /// </summary>
    [Serializable]
    internal class PrestreamParams : OAuthTwitchChannel
    {
      public bool alwaysUseThisInfo = false;
      public string requiredFields = "title";
    }

    #region API methods

    /// <summary>
    /// These expression-bodied URLs read their config again on every access. The ingest list uses
    /// the second base, and client configuration uses the first.
    /// </summary>
    static string url_ingest_base => StaticClass.CheckConfig("TWITCHINGESTURL", "twitchingesturl", "https://ingest.twitch.tv/");
    static string url_ingest_base2 => StaticClass.CheckConfig("TWITCHINGESTURL2", "twitchingesturl2", "https://ingest.contribute.live-video.net/");
    internal static string url_ingest => url_ingest_base2 + "api/v2/ingests";
    internal static string url_ingest_apiv3_get_client_config => url_ingest_base + "api/v3/GetClientConfiguration";
    internal const string url_content_classification_labels = "content_classification_labels";

    /// <summary>
    /// The overloads differ only in which out values the caller receives; all of them run the last
    /// overload.
    /// </summary>
    internal OAuthTwitchChannel GetChannel(string username, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      bool tokenValidityWasChecked;
      return GetChannel(username, out tokenValidityWasChecked, showApiErrorDialog, throwApiException);
    }

    internal OAuthTwitchChannel GetChannel(string username, out bool tokenValidityWasChecked, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      Exception ex;
      return GetChannel(username, out ex, out tokenValidityWasChecked, showApiErrorDialog, throwApiException);
    }

    internal OAuthTwitchChannel GetChannel(string username, out Exception ex, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      bool tokenValidityWasChecked;
      return GetChannel(username, out ex, out tokenValidityWasChecked, showApiErrorDialog, throwApiException);
    }

    /// <summary>
    /// Returns the channel owned by the token, fetched by authedUserId and cached in channelResult.
    /// On success the username and identity are switched to the channel's login and the password is
    /// cleared. A channel whose login differs from the requested username is rejected. Errors are
    /// shown, thrown or logged depending on the flags.
    /// </summary>
    internal OAuthTwitchChannel GetChannel(string username, out Exception ex, out bool tokenValidityWasChecked, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      ex = null;
      tokenValidityWasChecked = false;
      // The cache check compares logins with case, so "Bob" after a cached "bob" fetches again.
      if (channelResult == null || username != channelResult.broadcaster_login)
      {
        if (DoAuthenticatedRequest(username, out tokenValidityWasChecked, showApiErrorDialog, throwApiException))
        {
          // The request is keyed by the token's user id, not by the username; the username is
          // checked against the result below.
          string response = Utils.GenerateHttpWebRequestResponse(String.Format("{0}{1}?broadcaster_id={2}", request_url, url_channel, authedUserId), "", "GET", null, null, customHeader, out ex, UseIPv4Only);
          if (ex != null)
          {
            tokenResult = null;
            // A thrown error also resets the token fields on a 401.
            var msg = getWebExceptionMessage(ex, throwApiException, "Failure getting channel.");
            if (showApiErrorDialog)
            {
              if (String.IsNullOrEmpty(msg))
                Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting channel.", Environment.NewLine, ex.Message), "An error is preventing you from authenticating.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
              else
                ShowMesage(msg);
            }
            else
            {
              if (throwApiException)
                throw new ShowMessageException(msg, ex);

              Utils.LogException(ex, msg);
            }

            if (_parent != null && _parent.Host != null)
              _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting channel.", ex.Message, null));
          }

          OAuthTwitchChannels results = null;
          try
          {
            results = string.IsNullOrEmpty(response) ? null : Utils.FromJson<OAuthTwitchChannels>(response);
          }
          catch (Exception ex1)
          {
            ex = ex1;
          }

          // The cache is cleared before parsing, so any failure below leaves it null.
          channelResult = null;

          if (results != null)
          {
            var countResults = results.data;
            if (countResults != null && countResults.Count > 0)
            {
              channelResult = countResults[0];
              if (channelResult != null)
              {
                if (!string.IsNullOrEmpty(channelResult.broadcaster_login))
                {
                  // An empty username accepts whatever channel the token belongs to.
                  if (string.IsNullOrEmpty(username) || string.Equals(channelResult.broadcaster_login, username, StringComparison.InvariantCultureIgnoreCase))
                  {

                    // Username comes first because its setter clears the authorization flag and
                    // the authed identity when the value changes, and setting Password to empty
                    // can clear them again. The three lines after it restore them.
                    Username = channelResult.broadcaster_login;
                    Password = "";
                    authedUsername = channelResult.broadcaster_login;
                    authedUserId = channelResult.broadcaster_id;
                    _isAuthorized = true;
                  }
                  else
                    channelResult = null; //auth token username does not match login username.
                }
                else
                  channelResult = null; //auth token username does not match login username.
              }
            }
            else
            {
              _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1} | status:{2}", results.error, results.message, results.status));
              // A 401 in the body clears the token in memory and saves the cleared state to the
              // profile before the message is shown.
              if (results.status == "401")
              {
                tokenResult = null;
                authedUserId = authedUsername = "";
                SaveToken();
              }
              ShowMesage(results.message);
            }
          }
        }
        else if (tokenResult != null)
        {
          // The request did not run because authorization failed. A message left on the token
          // result is shown, and a 401 also clears and saves the token.
          if (!string.IsNullOrEmpty(tokenResult.message))
          {
            if (tokenResult.status == "401")
            {
              tokenResult = null;
              authedUserId = authedUsername = "";
              SaveToken();
            }
            ShowMesage(tokenResult.message);
          }
        }
      }

      return channelResult;
    }

    /// <summary>
    /// Returns true if authentication is successful
    /// </summary>
    internal bool DoAuthenticatedRequest(string username, out bool tokenValidityWasChecked, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      // Authorizes for the given username by loading and validating a token when needed, or by
      // validating the current token. A failed validation clears the cached channel.
      tokenValidityWasChecked = false;
      if (!isUserAuthorized(username))
      {
        GetToken(username, out tokenValidityWasChecked, showApiErrorDialog, throwApiException);

        // With no username, the token's own user is checked.
        if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(authedUsername))
        {
          username = authedUsername;
        }
        return isUserAuthorized(username);
      }
      else if (CheckIfTokenValid(username, showApiErrorDialog, throwApiException))
      {
        tokenValidityWasChecked = true;
        return true;
      }
      channelResult = null;

      return false;
    }

    /// <summary>
    /// For example, scopes "a+b" give
    /// "…oauth2/authorize?response_type=code&amp;client_id=X&amp;scope=a+b&amp;redirect_uri=&lt;encoded&gt;".
    /// </summary>
    internal string RequestCode2()
    {
      return String.Format("{0}{1}?response_type=code&{2}&scope={3}&redirect_uri={4}", id_request_url, url_authorize, client_id_param, scopes, HttpUtility.UrlEncode(redirect_url));
    }

    internal bool RequestToken2(string code)
    {
      return RequestToken2(code, null, true, true);
    }

    /// <summary>
    /// Exchanges an authorization code, or a refresh token when type is "refresh", for a token.
    /// When the direct request fails, it retries through the service API proxy. The token is then
    /// validated and saved if saveIfValid is set, and the cached channel is always cleared.
    /// </summary>
    internal bool RequestToken2(string code, string type, bool saveIfValid, bool showApiErrorDialog)
    {
      bool success = false;
      //post the code to twitch OAuthTwitchToken page to generate token
      Exception ex = null;
      string response = exchangeOAuthCodeToToken(code, type, out ex);
      if (ex != null)
      {
        // The proxy receives an explicit null Accept header followed by all the custom headers.
        var sHeader = new Dictionary<string, string>();
        sHeader.Add("Accept", null);
        foreach (var item in customHeader.Keys)
        {
          sHeader.Add(item, customHeader[item]);
        }
        // The proxy gets the same form fields as the direct exchange, except for the client
        // secret, split into a dictionary on '&' and '='.
        string jsonData = CreateJSONServiceAPIProxyParams($"{id_request_url}{url_token}", sHeader, "POST", Utils.ToDictionary(
          ("refresh".Equals(type) ? $"{client_id_param}&grant_type=refresh_token&refresh_token={code}" : $"{client_id_param}&grant_type=authorization_code&code={code}&redirect_uri={redirect_url}"), '&', '='));
        string uri = OAuthBase.GenerateServiceAPIUri("twitch", jsonData);
        WebHeaderCollection headerCollection = null;
        WebResponse httpResponse = null;
        ex = null;
        response = Utils.GenerateHttpWebRequestResponse(uri, jsonData, "POST", null, "application/json", null, null, ref headerCollection, ref httpResponse, ref ex, false);

        if (ex != null)
        {
          Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting auth token.", Environment.NewLine, ex.Message), "An error is preventing you from authenticating.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
          if (_parent != null && _parent.Host != null)
            _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting auth token.", ex.Message, null));
        }
      }

      if (!string.IsNullOrEmpty(response))
      {
        // A reply that does not parse leaves no token, so the method returns false.
        try { tokenResult = Utils.FromJson<OAuthTwitchToken>(response); }
        catch { tokenResult = null; }
      }
      if (tokenResult != null)
      {
        success = AfterRequestToken2(response, saveIfValid, false, showApiErrorDialog);
      }

      channelResult = null;
      return success;
    }

    /// <summary>
    /// Posts a form to the token endpoint. A refresh sends grant_type=refresh_token; anything else
    /// sends the code together with the encoded redirect URL.
    /// </summary>
    private string exchangeOAuthCodeToToken(string code, string type, out Exception ex)
    {
      var response = Utils.GenerateHttpWebRequestResponse(
        String.Format("{0}{1}", id_request_url, url_token),
        "refresh".Equals(type) ?
        $"{client_id_param}&client_secret={client_secret}&grant_type=refresh_token&refresh_token={code}" :
        $"{client_id_param}&client_secret={client_secret}&grant_type=authorization_code&code={code}&redirect_uri={HttpUtility.UrlEncode(redirect_url)}",
        "POST", null, null, customHeader, out ex, UseIPv4Only);
      return response;
    }

    /// <summary>
    /// Exchanges a code and, once the token is validated and saved, returns a JSON object with the
    /// token and the authed user as both username and storage id. Any failure returns null.
    /// </summary>
    public override String ExchangeOAuthCodeToToken(String code)
    {
      Exception ex = null;
      string response = exchangeOAuthCodeToToken(code, null, out ex);
      if (!string.IsNullOrEmpty(response))
      {
        try { tokenResult = Utils.FromJson<OAuthTwitchToken>(response); }
        catch { tokenResult = null; }
      }
      if (tokenResult != null && AfterRequestToken2(response, true, true, false))
      {
        return Utils.ToJson(new XbcConfigTokenObject()
        {
          token = token,
          username = authedUsername,
          storageId = authedUsername
        });
      }

      return null;
    }

    /// <summary>
    /// Loads the token saved for the given id and returns it as JSON. It returns null when the
    /// channel already holds a stream key or the id is not authorized. Setting Username resets
    /// authorization whenever the id differs.
    /// </summary>
    public override String GetTokenDetails3(String id)
    {
      if (_parent != null && _parent.Channel != null)
      {
        if (!string.IsNullOrEmpty(_parent.Channel.StreamName))
          return null;
      }

      Username = id;
      LoadToken(false, false, false);
      if (IsAuthorized)
      {
        return Utils.ToJson(new XbcConfigTokenObject()
        {
          token = token,
          username = authedUsername,
          storageId = id
        });
      }
      return null;
    }

    /// <summary>
    /// The result string is passed through unchanged; the token itself is read from tokenResult.
    /// </summary>
    internal bool AfterRequestToken2(string result, bool saveIfValid, bool ensureSave, bool showApiErrorDialog, bool checkTokenValidity = true)
    {
      OAuthTwitchTokenValidationResult tvResult = null;
      bool tokenValidityWasChecked;
      return AfterRequestToken2(result, saveIfValid, ensureSave, showApiErrorDialog, out tvResult, out tokenValidityWasChecked, false, checkTokenValidity);
    }

    /// <summary>
    /// Applies tokenResult: the flag follows whether an access token exists. When
    /// checkTokenValidity is set, the token is validated, and a valid token is saved under the user
    /// it belongs to if saveIfValid is set. Without validation, saving happens whenever the token
    /// exists.
    /// </summary>
    internal bool AfterRequestToken2(String result, bool saveIfValid, bool ensureSave, bool showApiErrorDialog, out OAuthTwitchTokenValidationResult tvResult, out bool tokenValidityWasChecked, bool throwApiException = false, bool checkTokenValidity = true)
    {
      tvResult = null;
      _isAuthorized = !string.IsNullOrEmpty(token = tokenResult.access_token);
      tokenValidityWasChecked = false;
      if (_isAuthorized)
      {
        bool tokenTested;
        if (checkTokenValidity)
        {
          // The header must carry the new token before validation, because CheckIfTokenValid sends
          // customHeader.
          if (customHeader.ContainsKey("Authorization"))
          {
            customHeader["Authorization"] = "Bearer " + token;
          }
          else
          {
            customHeader.Add("Authorization", "Bearer " + token);
          }
          // Passing no username accepts whatever user the token belongs to and sets the authed
          // identity from it.
          try { tokenTested = CheckIfTokenValid(null, out tvResult, showApiErrorDialog, throwApiException); }
          finally { tokenValidityWasChecked = true; }
        }
        else
        {
          tokenTested = true;
        }

        if (tokenTested && saveIfValid)
        {
          // With ensureSave, a missing username is filled from the authed user before the setter
          // runs.
          if (ensureSave && username == null)
            username = authedUsername;
          // The Username setter clears authedUserId, so the ID is saved and restored around it.
          // SaveToken runs last, so the token is kept under the signed-in user's profile.
          var savedUserId = authedUserId;
          Username = authedUsername;
          Password = "";
          _isAuthorized = true;
          authedUsername = Username;
          authedUserId = savedUserId;
          SaveToken();
        }
      }
      return _isAuthorized;
    }

    /// <summary>
    /// Same check, with the validation result discarded.
    /// </summary>
    bool CheckIfTokenValid(string username, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      OAuthTwitchTokenValidationResult tvResult;
      return CheckIfTokenValid(username, out tvResult, showApiErrorDialog, throwApiException);
    }

    /// <summary>
    /// Calls the validate endpoint with the current header. The token is accepted when the login
    /// matches and the scopes cover all current scopes or all legacy scopes; the authed identity is
    /// then set. Every other outcome, including a request error, clears the token fields. Errors
    /// are shown, thrown or logged as elsewhere.
    /// </summary>
    bool CheckIfTokenValid(string username, out OAuthTwitchTokenValidationResult tvResultObj, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      Exception ex = null;
      tvResultObj = null;
      string response = Utils.GenerateHttpWebRequestResponse(String.Format("{0}{1}", id_request_url, url_validate), "", "GET", null, null, customHeader, out ex, UseIPv4Only);
      OAuthTwitchTokenValidationResult tvResult = null;
      if (!string.IsNullOrEmpty(response))
        try { tvResultObj = tvResult = Utils.FromJson<OAuthTwitchTokenValidationResult>(response); }
        catch { }

      if (ex != null)
      {
        var msg = getWebExceptionMessage(ex, throwApiException, "Failure validating auth token.");
        if (showApiErrorDialog)
        {
          if (String.IsNullOrEmpty(msg))
            Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure validating auth token.", Environment.NewLine, ex.Message), "An error is preventing you from authenticating.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
          else
            ShowMesage(msg);
        }
        else
        {
          if (throwApiException)
            throw new ShowMessageException(msg, ex);

          Utils.LogException(ex, msg);
        }

        if (_parent != null && _parent.Host != null)
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure validating auth token.", ex.Message, null));
      }
      else
      {
        // For example, scopes "a+b" require both a and b.
        var needScopes = scopes.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
        if (tvResult != null && tvResult != null)
        {
          // Here the login must equal the username exactly, including case, unlike
          // isUserAuthorized.
          if (string.IsNullOrEmpty(username) || tvResult.login == username)
          {
            if (tvResult.scopes != null)
            {
              //legacy instance supports QuameLix Broadcaster 2.x deployment that are online
              var isLegacy = Array.TrueForAll(scopes_legacy.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), item => tvResult.scopes.Contains(item));
              // Both checks need every listed scope, so a token with a and b but not c fails
              // "a+b+c".
              var uptodate = Array.TrueForAll(needScopes, item => tvResult.scopes.Contains(item));
              if (uptodate || isLegacy)
              {
                authedUserId = tvResult.user_id;
                authedUsername = tvResult.login;
                _isAuthorized = true;
                return true;
              }
            }
          }
        }
      }
      // Reached on request errors, parse failures, a login mismatch or missing scopes.
      resetTokenVars();

      return false;
    }

    /// <summary>
    /// Returns the ingest list, fetching it when forced or when nothing is cached, with an optional
    /// pruned copy. A fetch error clears the token and is shown, thrown or logged. A failed fetch
    /// keeps any older cached list.
    /// </summary>
    internal List<OAuthTwitchIngest> GetIngests(bool getFromServer, bool prune, bool showApiErrorDialog = true, bool throwApiException = false)
    {
      // An empty cached list also triggers a fetch.
      if (getFromServer || unpruned_ingests == null || unpruned_ingests.Count == 0)
      {
        Exception ex;
        string response = Utils.GenerateHttpWebRequestResponse(url_ingest, "", "GET", null, null, customHeader, out ex, UseIPv4Only);
        Utils.WriteToDebugView($"ingest call {url_ingest} results: {response}", "devdebug");

        if (!string.IsNullOrEmpty(response))
        {
          try
          {
            OAuthTwitchIngests ingest_response = Utils.FromJson<OAuthTwitchIngests>(response);
            ingests = unpruned_ingests = ingest_response.ingests;
          }
          catch (Exception e)
          {
            Utils.LogException(e, "Error in getting ingest list");
          }
        }

        if (ex != null)
        {
          tokenResult = null;
          var msg = getWebExceptionMessage(ex, false, "Failure getting ingest servers.");
          if (showApiErrorDialog)
          {
            bool isErrEmpty = String.IsNullOrEmpty(msg);
            Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting ingest servers.", Environment.NewLine, ex.Message), "An error is preventing you from authenticating.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), isErrEmpty);
          }
          else
          {
            if (throwApiException)
              throw new ShowMessageException(msg, ex);

            Utils.LogException(ex, msg);
          }

          if (_parent != null && _parent.Host != null)
            _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting ingest servers.", ex.Message, null));
        }
      }

      // The pruned list is a copy of the full one, so the full list survives the Clear in
      // PruneIngestList and an unpruned call gets it.
      if(prune)
      {
        ingests = new List<OAuthTwitchIngest>(unpruned_ingests);
        PruneIngestList(ingests);
      }

      return prune ? ingests : unpruned_ingests;
    }

    /// <summary>
    /// Keeps the entries with the lowest priority values, up to IngestTopPriorityLimit, in
    /// ascending order. For example, priorities 3, 1, 4, 2, 6 and 5 with a limit of 5 keep 1
    /// through 5 and drop 6.
    /// </summary>
    private void PruneIngestList(List<OAuthTwitchIngest> list)
    {
      var newList = list.OrderBy(i => i.priority).Take(IngestTopPriorityLimit).ToList();
      list.Clear();
      list.AddRange(newList);
    }

    /// <summary>
    /// The config value is read once per process and cached in a static field; the fallback value
    /// is 5.
    /// </summary>
    internal static int MinIngestNumberTwitch
    {
      get
      {
        if (!minIngestNumberTwitch.HasValue)
          minIngestNumberTwitch = StaticClass.CheckConfig("MININGESTNUMBERTWITCH", "miningestnumbertwitch", 5);
        return minIngestNumberTwitch.Value;
      }
    }

    /// <summary>
    /// Returns 0 when no stream comes back, such as when the channel is offline or the lookup
    /// fails.
    /// </summary>
    internal int GetViewerCount()
    {
      int num = 0;
      OAuthTwitchStream stream = GetStream();
      if (stream != null)
        num = stream.viewer_count;
      return num;
    }

    /// <summary>
    /// Looks up the live stream of the stored broadcaster id. It runs only with a broadcaster id, a
    /// token and a valid token. Errors are logged, not shown, and the first stream or null is
    /// returned.
    /// </summary>
    OAuthTwitchStream GetStream()
    {
      OAuthTwitchStream stream = null;
      var authchannelid = _parent.GetProfileData<String>(ProfileId, "authchannelid");
      if (!string.IsNullOrEmpty(authchannelid) && !string.IsNullOrEmpty(token) && CheckIfTokenValid(Username, false, false))
      {
        Exception ex;
        String response = Utils.GenerateHttpWebRequestResponse(String.Format("{0}{1}", request_url, String.Format(url_stream, HttpUtility.UrlEncode(authchannelid))), "", "GET", null, null, customHeader, out ex, UseIPv4Only);
        Utils.WriteToDebugView($"Twitch GetStream result: {response}");

        if (ex != null)
        {
          tokenResult = null;
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting stream object.", ex.Message, null));
        }
        else if (!string.IsNullOrEmpty(response))
        {
          OAuthTwitchStreams streams = null;
          try
          {
            streams = Utils.FromJson<OAuthTwitchStreams>(response);
          }
          catch (Exception ex1)
          {
            _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure deserializing stream result.", ex1.Message, null));
          }

          if (streams != null)
          {
            var countStreams = streams.data;
            if (countStreams != null)
            {
              // An empty data list means no live stream and gives null without logging.
              stream = countStreams.Count > 0 ? countStreams[0] : null;
            }
            else
            {
              _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure stream result data is empty.", null, null));
            }
          }
        }
      }
      return stream;
    }

    /// <summary>
    /// Request Twitch agent to display ads (please see https://github.com/twitchdev/commercial-overlays-sample/blob/master/extension/twitch-v5.html#L356-L436).
    /// </summary>
    /// <param name="length">Can be 30, 60, 90, 120, 150, or 180 seconds.</param>
    public override bool ShowAds(Channel channel, ushort length)
    {
      return ShowAds(channel, length, null);
    }

    /// <summary>
    /// Starts an ad break through the commercial endpoint and reports progress through the
    /// monitor's ads status property. It fails early for unlicensed hosts, invalid tokens, a
    /// missing broadcaster id, a missing user or a non-partner account. An empty reply counts as
    /// success.
    /// </summary>
    public override bool ShowAds(Channel channel, ushort length, IStreamStat streamStat)
    {
      var streamMonitor = streamStat == null ? null : streamStat as StreamMonitor;

      if (_parent != null && _parent.Host != null)
      {
        // The license check runs first, before any network request.
        if (!_parent.Host.HasLicense())
        {
          Utils.WriteToDebugView($"Twitch ShowCommercial result: {"not a licensed user"}");
          if (streamMonitor != null)
            streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: not a licensed user");
          return false;
        }
      }

      if (CheckIfTokenValid(Username))
      {
        var authchannelid = _parent.GetProfileData<String>(ProfileId, "authchannelid");
        if (!String.IsNullOrEmpty(authchannelid))
        {
          var muser = GetUser(Username);
          if (muser == null)
          {
            if (streamMonitor != null)
              streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: stream is not yet live");
            return false;
          }
          // Only broadcaster_type "partner" may start ads here.
          if (muser.broadcaster_type != "partner")
          {
            Utils.WriteToDebugView($"Twitch ShowCommercial result: {"not a partner"}");
            if (streamMonitor != null)
              streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: not a partner");
            return false;
          }

          Exception ex = null;
          // Lengths under 30 are raised to 30, so 15 sends 30 and 60 sends 60.
          String response = Utils.GenerateHttpWebRequestResponse(
            $"{request_url}{url_channel_commercial}",
            $"broadcaster_id={authchannelid}&length={(length >= 30 ? length : 30)}",
            "POST", null, null, customHeader, out ex, UseIPv4Only);
          Utils.WriteToDebugView($"Twitch ShowCommercial result: {response}");

          OAuthTwitchError twitcherror = null;
          // On a request error the response body is read as an error object. A status "400" with a
          // message ends quietly with that message in the monitor; other errors are shown and the
          // reply is parsed below.
          if (ex != null)
          {
            tokenResult = null;
            try { twitcherror = Utils.FromJson<OAuthTwitchError>(response); }
            catch (Exception ex1)
            {
              Utils.ShowException(ex1, String.Format("{0}{1}{2}", "Failure deserializing error result.", Environment.NewLine, ex1.Message), "An error is preventing you from starting ad break.");
              return false;
            }
            if (twitcherror != null && twitcherror.status == "400" && !string.IsNullOrEmpty(twitcherror.message))
            {
              if (streamMonitor != null)
                streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: " + twitcherror.message);
              return false;
            }

            Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure triggering ad.", Environment.NewLine, ex.Message), "An error is preventing you from starting ad break.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
            if (_parent != null && _parent.Host != null)
              _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure triggering ad.", ex.Message, null));
          }

          //response will either be an empty string or the json of the error object 
          //if the response is invalid, the status code throws
          if (string.IsNullOrEmpty(response))
            return true;
        
          OAuthTwitchAd twitchad = null;
          try { twitchad = Utils.FromJson<OAuthTwitchAd>(response); }
          catch (Exception ex1)
          {
            Utils.ShowException(ex1, String.Format("{0}{1}{2}", "Failure deserializing ad result.", Environment.NewLine, ex1.Message), "An error is preventing you from starting ad break.");
          }

          // A positive length in the reply means the ad started, and the reply message becomes the
          // status.
          if (twitchad != null && twitchad.Length > 0)
          {
            if (streamMonitor != null)
              streamMonitor.SetProperty<string>("PropAdsStatus", twitchad.Message);
            return true;
          }
          else if (streamMonitor != null && twitcherror != null && !string.IsNullOrEmpty(twitcherror.message))
          {
            _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1} | status:{2}", twitcherror.error, twitcherror.message, twitcherror.status));
            streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: " + twitcherror.message);
          }
        }
        return false;
      }
      Utils.WriteToDebugView($"Twitch ShowCommercial result: {"failed to authenticate"}");
      if (streamMonitor != null)
        streamMonitor.SetProperty<string>("PropAdsStatus", "Ad failed: failed to authenticate");
      return false;
    }

    /// <summary>
    /// The trigger name is ignored, and every trigger runs a 30-second break.
    /// </summary>
    public override bool ShowAds(Channel channel, string triggerName, out ushort length)
    {
      length = 30;
      return ShowAds(channel, length);
    }

    /// <summary>
    /// Looks up a user by login after validating the token for that login. The first result is
    /// returned and cached in userInfo. An empty reply, an empty data list or a parse error gives
    /// null.
    /// </summary>
    internal OAuthTwitchUser GetUser(string username)
    {
      if (string.IsNullOrEmpty(username) || !CheckIfTokenValid(username))
        return null;

      Exception ex;
      String response = Utils.GenerateHttpWebRequestResponse(request_url + string.Format(url_user, username), "", "GET", null, null, customHeader, out ex, UseIPv4Only);
      Utils.WriteToDebugView($"GetUser result: {response}");

      if (ex != null)
      {
        Utils.ShowException(ex, String.Format("{0}{1}{2}", "Failure getting user info.", Environment.NewLine, ex.Message), "An error is preventing you from authenticating.", String.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);

        if (_parent != null && _parent.Host != null)
          _parent.Host.CallFunction2("log2", "twitchError", String.Format("error:{0} | message:{1}: status:{2}", "Failure getting user info.", ex.Message, null));
      }

      if (string.IsNullOrEmpty(response))
      {
        return null;
      }

      OAuthTwitchUsers users;
      try
      {
        users = Utils.FromJson<OAuthTwitchUsers>(response);
        // users.data[0] throws on an empty list, and the catch turns that into null.
        return this.userInfo = users.data[0];
      }
      catch
      {
        return null;
      }
    }

    #endregion

    /// <summary>
    /// The oauth2 paths are relative to id_request_url, and the others to request_url.
    /// </summary>
    const String url_authorize = "oauth2/authorize";
    internal const String url_validate = "oauth2/validate";
    internal const String url_token = "oauth2/token";

    internal const string url_channel_noauth = "channels/{0}";
    /// <summary>
    /// Evaluates to "channels/commercial".
    /// </summary>
    const string url_channel_commercial = url_channel + "/commercial";

    internal const string url_channel = "channels";
    const string url_stream = "streams?user_id={0}";
    const string url_streamkey = "streams/key?broadcaster_id={0}";

    const string url_games = "games";
    const string url_categorysearch = "search/categories?query={0}";

    #endregion

    /// <summary>
    /// Read once when the class is first used; customHeader and the authorize and token requests
    /// rely on them.
    /// </summary>
    private static String client_id = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.TwitchClientId;
    private static String redirect_url = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.PluginAuthCallbackUrl;

    /// <summary>
    /// Both base URLs read their config again on every access.
    /// </summary>
    internal static String request_url => StaticClass.CheckConfig("TWITCHAPIURL", "twitchapiurl", "https://api.twitch.tv/helix/");
    internal static String id_request_url => StaticClass.CheckConfig("TWITCHIDURL", "twitchidurl", "https://id.twitch.tv/");

    //cache variables
    private readonly string _configXmlFile = Path.ChangeExtension(System.Reflection.Assembly.GetExecutingAssembly().Location, ".config.xml");
    /// <summary>
    /// Null until set through isUsingAuthToken; while null, the channel config decides.
    /// </summary>
    internal bool? _isUsingAuthToken = null;
    internal string authTokenRequiredUsername = null;

    internal const String UseAuthToken = @"UseAuthToken";
    /// <summary>
    /// Without an explicit value, a missing or empty "UseAuthToken" config, or "1", means true, and
    /// anything else means false. Setting it also writes "1" or "0" to the channel config.
    /// </summary>
    internal bool isUsingAuthToken
    {
      get
      {
        if (_isUsingAuthToken.HasValue)
          return _isUsingAuthToken.Value;
        string v = _parent.Channel == null ? null : _parent.Channel.GetRtmpConfig(UseAuthToken);
        return string.IsNullOrEmpty(v) || v == "1";
      }
      set
      {
        _isUsingAuthToken = value;
        if (_parent.Channel != null)
          _parent.Channel.SetRtmpConfig(UseAuthToken, _isUsingAuthToken.Value ? "1" : "0");
      }
    }

    /// <summary>
    /// Read once per process and cached in the nullable static field below.
    /// </summary>
    internal static bool UseIPv4Only
    { get { if (!useIPv4Only.HasValue) useIPv4Only = StaticClass.CheckConfig("TWUSEIPV4ONLY", "twuseipv4only", false); return useIPv4Only.Value; } }
    private static bool? useIPv4Only = new bool?();
    /// <summary>
    /// Labels listed here are removed before patching, and unchecked labels are not marked ":0" for
    /// them.
    /// </summary>
    IEnumerable<string> excludeCCLs = new string[] { "MatureGame" };
    SocialInfo siTokenDetails = null;
    /// <summary>
    /// Makes LoadToken validate the token only on its first call for this instance.
    /// </summary>
    bool firstCheck = true;
    /// <summary>
    /// Keyed by exact search text, ignoring nothing. No code in this class removes entries.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> getCategoriesCache = new Dictionary<string, Dictionary<string, string>>();

    private ITwitchChannelProps twitchChannelProps = null;
    private BriviRa.Quamelix.AddinFramework.ChannelProps props = null;

    #region Utility methods

    /// <summary>
    /// Builds a token from an access token obtained elsewhere, without a refresh token, then
    /// validates and saves it with error dialogs enabled.
    /// </summary>
    internal bool SetTokenResult(OAuthSocialWindowUserObj socialInfo)
    {

      tokenResult = new OAuthTwitchToken()
      {
        access_token = socialInfo.access_token
      };

      return AfterRequestToken2(tokenResult.access_token, true, false, true);
    }

    /// <summary>
    /// Returns the token details that processTokenResult built. It returns null when the channel
    /// already holds a stream key, and the details are null when no token loaded.
    /// </summary>
    public override SocialInfo GetTokenDetails()
    {
      if (_parent != null && _parent.Channel != null)
      {
        if (!string.IsNullOrEmpty(_parent.Channel.StreamName))
          return null;
      }

      LoadToken();
      return siTokenDetails;
    }

    /// <summary>
    /// Returns null when the value is missing or the key cannot be read. A stored number converts
    /// to false for 0 and true otherwise.
    /// </summary>
    Nullable<bool> readRegistryForNullableBool(RegistryKey regKey, string subKey, string subValue)
    {
      Nullable<bool> ret = null;
      RegistryUtil2.ReadRegistry(regKey, subKey, (regkeyx) =>
      {
        var obj = regkeyx.GetValue(subValue);
        if (obj != null)
          ret = (bool)Convert.ChangeType(obj, typeof(bool));
        return true;
      });
      return ret;
    }

    /// <summary>
    /// Gives the host's view-output count only when it exceeds 1, and -1 otherwise. For example,
    /// "1" gives -1 and "2" gives 2.
    /// </summary>
    private int ViewOutputsCount
    {
      get
      {
        int count;
        if (int.TryParse((string)_parent.Host.CallFunction2("getproperty", "broadcaster:viewoutputscount"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out count) && count > 1)
          return count;
        return -1;
      }
    }

    /// <summary>
    /// Sends hardware, OS, canvas and preference details to the ingest service's client
    /// configuration endpoint. For a normal call, the first returned encoder rewrites the channel's
    /// own encoder and audio settings, and later encoders become channel.Videos. When
    /// multitrackGpuIndexSet is set, the call only probes another GPU and records it in
    /// multitrackGpuOtherLuid. Errors and warnings come back in chex; the parsed reply is returned
    /// even when chex is set.
    /// </summary>
    internal OAuthTwitchGetClientConfigurationResponseBody GetClientConfiguration(Channel channel, out ChannelException chex)
    {
      chex = null;

      // wh and fps -------------------------------------------------------------------

      var host = _parent.Host;

      string[] resolution = ((string)host.CallFunction2("getresolution")).Split(new[] { ',' });
      int width, height;
      // The host's resolution comes as "width,height", so "1920,1080" gives width 1920 and height
      // 1080. Parse failures leave 0.
      int.TryParse(resolution[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out width);
      int.TryParse(resolution[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out height);

      float framerate;
      float.TryParse((string)host.CallFunction2("getframerate"), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out framerate);
      // A whole rate becomes n/1, and a fractional rate is sent in hundredths. For example, 30
      // gives 30/1 and 30.5 gives 3050/100; an unparsable rate gives 0/1.
      int framerateNumerator = (int)framerate, framerateDenominator = 1;
      if (framerate > framerateNumerator)
      {
        framerateDenominator = 100;
        framerateNumerator = (int)(framerate * framerateDenominator);
      }

      // memory ----------------------------------------------------------------------

      string[] memstats = ((string)host.CallFunction2("getmemstats")).Split(new[] { ',' });
      UInt64 memFree, memTotal;
      // Memory stats come as "free,total", and parse failures leave 0.
      UInt64.TryParse(memstats[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out memFree);
      UInt64.TryParse(memstats[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out memTotal);

      // cpu -------------------------------------------------------------------------

      var cpuinfo = (Tuple<string, int, int, decimal>)host.CallFunction2("getcpuinfo");

      // gpu -------------------------------------------------------------------------

      var gpulist = (List<GraphicsAdapterEnumItem>)host.CallFunction2("getgpulist");

      // gaming features -------------------------------------------------------------

      var regKeyCU = Registry.CurrentUser;

      // A missing value leaves each feature null instead of false.
      var GamingFeatures = new OAuthTwitchFeaturesDescription()
      {
        game_dvr_allowed = readRegistryForNullableBool(regKeyCU, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR"),
        game_dvr_enabled = readRegistryForNullableBool(regKeyCU, @"System\GameConfigStore", "GameDVR_Enabled"),
        game_mode_enabled = readRegistryForNullableBool(regKeyCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"),
      };            
      RegistryUtil2.ReadRegistry(regKeyCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", (regkeyx) =>
      {
        var obj = regkeyx.GetValue("AppCaptureEnabled");
        if (obj != null)
          GamingFeatures.game_bar_enabled = (bool)Convert.ChangeType(obj, typeof(bool));

        obj = regkeyx.GetValue("HistoricalCaptureEnabled");
        if (obj != null)
          GamingFeatures.game_dvr_bg_recording = (bool)Convert.ChangeType(obj, typeof(bool));

        return true;
      });

      var gpuItems = gpulist.Where(v => !string.IsNullOrEmpty(v.DevicePath));
      var gpuItem = gpuItems.FirstOrDefault();
      // Hardware scheduling is reported from the first GPU that has a device path.
      GamingFeatures.hags_enabled = gpuItem != null && gpuItem.HwSchEnabled != 0;

      // multitrack GPU --------------------------------------------------------------

      ulong mixerAdapter;
      // The mixer's adapter LUID; 0 when missing or unparsable, which disables the match below.
      ulong.TryParse(host.GetProperty("broadcaster:mixeradapter"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out mixerAdapter);
      int? composition_gpu_index = null;
      bool notCheckOnly = true;
      ulong otherGpuLuid = 0;
      ushort otherGpuVid = 0;

      // Select is deferred, so this lambda runs only when gpuDescrLst is enumerated at Count() and
      // at serialization, after notCheckOnly and composition_gpu_index have been set below. In
      // probe mode it records the LUID and vendor of the GPU at the set index; otherwise it finds
      // the index of the mixer's adapter.
      var gpuDescrLst = gpuItems.Select((v, i) =>
      {
        if (!composition_gpu_index.HasValue && mixerAdapter > 0 && v.AdapterLuid == mixerAdapter)
          composition_gpu_index = i;

        if (!notCheckOnly && composition_gpu_index.HasValue && composition_gpu_index.Value == i)
        {
          otherGpuLuid = v.AdapterLuid;
          otherGpuVid = v.VendorId;
        }

        // The 64-bit LUID is written as two 8-digit hex halves. For example, 0x0000000100002A3F
        // gives "luid_0x00000001_0x00002a3f".
        return new OAuthTwitchGpuDescription
        {
          model = v.Description,
          driver_version = v.DriverVersion,
          dedicated_video_memory = v.DedicatedVideoMemory,
          shared_system_memory = v.SharedSystemMemory,
          device_id = v.DeviceId,
          vendor_id = v.VendorId,
          luid = $"luid_0x{v.AdapterLuid >> 32:x8}_0x{v.AdapterLuid & 0xFFFFFFFF:x8}"
        };
      });

      int currGpuIndexSet = -1;
      var currGpuIndexSetStr = channel.GetRtmpConfig("multitrackGpuIndexSet");
      // An index in multitrackGpuIndexSet turns this call into a probe: that index becomes the
      // composition GPU, and the channel's encoders are not changed.
      bool notIncludeAdapterId = string.IsNullOrEmpty(currGpuIndexSetStr) || !int.TryParse(currGpuIndexSetStr, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out currGpuIndexSet);
      notCheckOnly = notIncludeAdapterId;
      if (notIncludeAdapterId) currGpuIndexSet = -1; else composition_gpu_index = currGpuIndexSet;

      // client info -----------------------------------------------------------------

      var osVersion = VersionUtil.OSVersion2;
      
      // The fixed service, schema and platform values are sent with each request; authentication
      // carries the channel's stream key.
      var reqBody = new OAuthTwitchGetClientConfigurationRequestBody()
      {
        service = "IVS",
        schema_version = "2025-01-25",
        stream_attempt_start_time = DateTime.UtcNow.ToString("O"),
        authentication = channel.StreamName,
        capabilities = new OAuthTwitchCapabilitiesDescription
        {
          cpu = new OAuthTwitchCpuDescription
          {
            name = cpuinfo.Item1,
            logical_cores = cpuinfo.Item2,
            physical_cores = cpuinfo.Item3,
          },

          gpu = gpuDescrLst,

          memory = new OAuthTwitchMemoryDescription
          {
            free = memFree,
            total = memTotal
          },

          system = new OAuthTwitchSystemDescription
          {
            version = $"{osVersion.Major}.{osVersion.Minor}",
            name = "Windows",
            build = osVersion.Build,
            revision = $"{osVersion.Revision}",
            release = Utils.ReadRegistry<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", osVersion.Build > 19041 ? "DisplayVersion" : "ReleaseId", ""),
            bits = 64,
            arm = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64
          },
         
          gaming_features = GamingFeatures,         

        },

        preferences = new OAuthTwitchPreferencesDescription
        {
          canvases = new List<OAuthGCCCanvasDesc>
          {
            new OAuthGCCCanvasDesc
            {
              canvas_height = height,
              canvas_width = width,
              height = height,
              width = width,
              framerate = new OAuthTwitchFramerate
              {
                numerator = framerateNumerator,
                denominator = framerateDenominator
              }
            }
          }
        },

        client = new OAuthTwitchClientDescription
        {
          name = ClientNameOverride?? Utils.CoreAssemblyTitle,
          version = ClientVersionOverride ?? Utils.CoreAssemblyFileVersion,
          supported_codecs = new[] { "h264", "h265" }
        }
      };

      // with modification to enhanced broadcasting UI, the following code may accomplish nothing ---------------

      if (channel.DontUseDefaultMixerResolution)
      {
        // A channel with a custom resolution replaces the mixer size in the first canvas.
        reqBody.preferences.canvases[0].width = channel.VideoWidth;
        reqBody.preferences.canvases[0].height = channel.VideoHeight;
      }

      // Reads the frame-time setting from the parent's channel, while the value itself comes from
      // the channel passed in.
      if (_parent.Channel.DontUseDefaultMixerFPS)
      {
        int xiframeIntvlTime;
        int.TryParse(channel.Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out xiframeIntvlTime);

        if (xiframeIntvlTime > 0)
        {
          // Frame rate is 10,000,000 divided by the frame time, rounded to two places. For
          // example, "400000" gives 25/1, "320000" gives 31.25 and so 3125/100, and 0 or an
          // unparsable value keeps the mixer rate.
          framerate = (float)Math.Round((decimal)10000000 / xiframeIntvlTime, 2);
          framerateNumerator = (int)framerate;
          framerateDenominator = 1;
          if (framerate > framerateNumerator)
          {
            framerateDenominator = 100;
            framerateNumerator = (int)(framerate * framerateDenominator);
          }

          reqBody.preferences.canvases[0].framerate.numerator = framerateNumerator;
          reqBody.preferences.canvases[0].framerate.denominator = framerateDenominator;
        }
      }
      
      // multicanvas -------------------------------------------------------------

      var currMulticanvas = channel.GetRtmpConfig("enhbroadcast_multicanvas");
      // A second canvas is requested only when multi-canvas is configured and not "0".
      if (!string.IsNullOrEmpty(currMulticanvas) && !"0".Equals(currMulticanvas))
      {
        bool multigpu_capability_test = false;
        // When there are more than one view output, the capability-test flag is never read, so it
        // stays false and the real second output is used.
        if (ViewOutputsCount > 1 || (multigpu_capability_test = "1".Equals(channel.GetRtmpConfig("multitrackGpuCapabilityTest"))))
        {
          if (multigpu_capability_test)
          {
            // The capability test asks for a second canvas with width and height swapped, so
            // 1920x1080 adds a 1080x1920 canvas.
            reqBody.preferences.canvases.Add(new OAuthGCCCanvasDesc
            {
              canvas_height = reqBody.preferences.canvases[0].canvas_width,
              canvas_width = reqBody.preferences.canvases[0].canvas_height,
              height = reqBody.preferences.canvases[0].width,
              width = reqBody.preferences.canvases[0].height,
              framerate = new OAuthTwitchFramerate
              {
                numerator = framerateNumerator,
                denominator = framerateDenominator
              }
            });
          }
          // else: AOSS to add second video source after client config request using API
          else
          {
            // The second output's resolution comes as "width,height"; a missing or unparsable
            // value adds no canvas.
            var sRes = (string)host.CallFunction2("getproperty", "broadcaster:resolution:1");
            if (!string.IsNullOrEmpty(sRes))
            {
              var res = sRes.Split(new[] { ',' });
              int outw, outh;
              if (int.TryParse(res[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out outw) &&
                  int.TryParse(res[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out outh))
              {
                reqBody.preferences.canvases.Add(new OAuthGCCCanvasDesc
                {
                  canvas_height = outh,
                  canvas_width = outw,
                  height = outh,
                  width = outw,
                  framerate = new OAuthTwitchFramerate
                  {
                    numerator = framerateNumerator,
                    denominator = framerateDenominator
                  }
                });
              }
            }
          }
        }
      }

      int aacMaxBitrate;
      // A maximum bitrate is sent only when the auto setting is exactly "0" and the stored value
      // is positive.
      bool useMaxAutoBitrate = channel.GetRtmpConfig("enhbroadcast_maxbitrate_auto") == "0";
      int.TryParse(channel.GetRtmpConfig("enhbroadcast_maxbitrate"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out aacMaxBitrate);
      if (useMaxAutoBitrate && aacMaxBitrate > 0)
      {
        reqBody.preferences.maximum_aggregate_bitrate = aacMaxBitrate;
      }

      int resencSessionsMax;
      bool useResenAutoSettings = channel.GetRtmpConfig("enhbroadcast_resencsessions_auto") != "0";

      // The encoder-session limit for the codec; 0 or less means no limit is known.
      int maxencode = GetMaxEncode(channel.VCodec);
      if (useResenAutoSettings)
      {
        if (maxencode > 0)
        {
          reqBody.preferences.maximum_video_tracks = maxencode;
        }
      }
      else
      {
        int.TryParse(channel.GetRtmpConfig("enhbroadcast_resencsessions"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out resencSessionsMax);
        // Uses the smaller of the codec limit and the manual value, and a manual 0 means the codec
        // limit. For example, limit 3 and manual 5 give 3, limit 3 and manual 2 give 2, and limit
        // 0 and manual 2 give 2.
        if (maxencode > 0 && (maxencode < resencSessionsMax || resencSessionsMax == 0))
          reqBody.preferences.maximum_video_tracks = maxencode;
        else if (resencSessionsMax > 0)
          reqBody.preferences.maximum_video_tracks = resencSessionsMax;
      }

      // Counting enumerates the deferred GPU query, which runs the lambda above and sets the probe
      // LUID.
      int gpuListCount = gpuDescrLst != null ? gpuDescrLst.Count() : 0;
      if (gpuListCount > 0)
      {
        reqBody.preferences.composition_gpu_index = composition_gpu_index;
      }
      // The count and the used index are stored on the channel for GetRtmp's failover loop.
      channel.SetRtmpConfig("multitrackGpuCount", gpuListCount.ToString());
      if (composition_gpu_index.HasValue)
      {
        channel.SetRtmpConfig("multitrackGpuIndexUsed", composition_gpu_index.ToString());
      }

      // The CPU speed is read into the request body; a missing value leaves it 0.
      int.TryParse(
          Utils.ReadRegistry<string>(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", @"~MHz", null),
          NumberStyles.Integer,
          NumberFormatInfo.InvariantInfo,
          out reqBody.capabilities.cpu.speed);

      // The VOD audio-track flag is sent only when extra audio tracks are configured, and it is
      // true when the host reports a device for them.
      if (!string.IsNullOrEmpty(channel.AddAudioTracks))
      {
        reqBody.preferences.vod_track_audio = !string.IsNullOrEmpty(host.GetProperty($"broadcaster:audiodev:{channel.AddAudioTracks}"));
      }

      // -------------------------------------------------------------------------

      var requestRawData = Utils.ToJson(reqBody);

      // The lookbehind replaces only the value after "authentication", so {"authentication":"abc"}
      // is logged as {"authentication":"--redacted--"}.
      Utils.WriteToDebugView($@"{url_ingest_apiv3_get_client_config} request: {Regex.Replace(requestRawData, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")}");

      Exception gccEx = null;
      var response = Utils.GenerateHttpWebRequestResponse(url_ingest_apiv3_get_client_config, requestRawData, "POST", null, null, "application/json", customHeader, ref gccEx);

      var errorMessageFormat = _parent.GetLocalizedText("msgEBAPIError");
      OAuthTwitchGetClientConfigurationResponseBody clientConfig = null;

      // The reply is parsed only when it is non-empty and the request succeeded; a request error
      // is reported in the else-if branch below.
      if (!string.IsNullOrEmpty(response) && gccEx == null)
      {
        Utils.WriteToDebugView($@"{url_ingest_apiv3_get_client_config} response: {Regex.Replace(response, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")}");

        try
        {
          //get config response -------------------------------------------------------
          clientConfig = Utils.FromJson<OAuthTwitchGetClientConfigurationResponseBody>(response);

          var clientVideoList = clientConfig.encoder_configurations;

          var clientStatus = clientConfig.status;

          // A missing or empty status, or "warning", lets the encoders be applied; any other
          // status is an error.
          if (clientStatus == null || string.IsNullOrEmpty(clientStatus.result) || clientStatus.result == "warning")
          {
            if (clientVideoList != null && clientVideoList.Count > 0)
            {
              var videoLst = new List<Channel.Video>();

              var codecV = channel.VCodec;

              // Encoder 0 configures the channel itself, and every later encoder becomes an extra
              // video entry.
              for (var i = 0; i < clientVideoList.Count; i++)
              {
                var clientVideo = clientVideoList[i];

                int? bitrate = clientVideo.settings.bitrate;
                int? videoWidth = clientVideo.width;
                int? videoHeight = clientVideo.height;
                var clientVideoFramerate = clientVideo.framerate;
                int? fpsnumclientvideo = null;
                int? fpsdenomclientvideo = null;
                if (clientVideoFramerate != null)
                {
                  fpsnumclientvideo = clientVideoFramerate.numerator;
                  fpsdenomclientvideo = clientVideoFramerate.denominator;
                }

                // An entry needs a positive bitrate, width, height and frame rate numerator and
                // denominator. An invalid first entry fails the whole request, and invalid later
                // entries are skipped.
                if (bitrate > 0 && videoWidth > 0 && videoHeight > 0 && clientVideoFramerate != null && fpsnumclientvideo > 0 && fpsdenomclientvideo > 0)
                {
                  // A codec type that is named but not recognised stops the loop with an error.
                  if (Channel.ProcessEBVideoCodecName(clientVideo.type) == null && !string.IsNullOrEmpty(clientVideo.type))
                  {
                    chex = new ShowMessageException(string.Format(_parent.GetLocalizedText("msgUnsupportedEBEncoder"), _parent.GetServiceName())) { ExceptionType = ExceptionTypes.Error };
                    break;
                  }

                  // In probe mode, the first valid entry that finds the other GPU records
                  // "luid|vendor" and is skipped, so no channel setting changes.
                  if (!notCheckOnly && otherGpuLuid > 0 && otherGpuVid > 0)
                  {
                    channel.SetRtmpConfig("multitrackGpuOtherLuid", string.Format("{0}|{1}", otherGpuLuid, otherGpuVid));
                    continue;
                  }

                  // For example, 60000/1001 gives 59.94, and a frame time of 10,000,000 / 59.94
                  // rounds to 166834.
                  decimal framerateClientVideo = Math.Round((decimal)fpsnumclientvideo.GetValueOrDefault() / fpsdenomclientvideo.GetValueOrDefault(), 2);
                  int iframeIntvlTime = (int)Math.Round((decimal)10000000 / framerateClientVideo, 0);
                  int bitrateClientVideo = bitrate.GetValueOrDefault();
                  // A bitrate of 6000 gives "6000k", which is used both as the maximum bitrate and
                  // as the buffer size.
                  string memoryBufferClientVideo = bitrateClientVideo.ToString("0k", NumberFormatInfo.InvariantInfo);
                  int widthClientVideo = videoWidth.GetValueOrDefault();
                  int heightClientVideo = videoHeight.GetValueOrDefault();

                  if (i == 0)
                  {
                    // first video source /offset/ 
                    channel.AdaptiveBR = false;
                    // Only "CBR" changes the channel's rate-control setting; other values keep it.
                    if (clientVideo.settings.rate_control == @"CBR")
                    {
                      channel.CBR = "2";
                    }
                    channel.VCodec = Channel.ProcessEBVideoCodecName(clientVideo.type) ?? codecV;
                    var codecVThisProfileEncodedValue = Channel.GetVCodecProfileValueFromName(channel.VCodec, clientVideo.settings.profile);
                    var codecVSpecificPresetPairs = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(codecVThisProfileEncodedValue))
                    {
                      codecVSpecificPresetPairs[Channel.GetVCodecProfileKeyName(channel.VCodec)] = codecVThisProfileEncodedValue;
                    }

                    var codecVThisPresetEncodedValue = Channel.GetVCodecPresetValueFromName(channel.VCodec, clientVideo.settings.preset);
                    if (!string.IsNullOrEmpty(codecVThisPresetEncodedValue))
                    {
                      var presetKeyName = Channel.GetVCodecPresetKeyName(channel.VCodec);
                      if (!string.IsNullOrEmpty(presetKeyName))
                      {
                        codecVSpecificPresetPairs[presetKeyName] = codecVThisPresetEncodedValue;
                      }
                    }

                    // Adaptive quantization turns on both the spatial and the temporal flags and
                    // adds a strength of 8.
                    channel.TemporalAQ = channel.SpatialAQ = clientVideo.settings.adaptive_quantization;
                    if (clientVideo.settings.adaptive_quantization)
                    {
                      codecVSpecificPresetPairs["ex:aqStrength"] = "8";
                    }

                    var codecVThisTuneEncodedValue = clientVideo.settings.tune;
                    if (!string.IsNullOrEmpty(codecVThisTuneEncodedValue))
                    {
                      codecVSpecificPresetPairs[@"ex:tuningInfo"] = Channel.GetNVTuningInfo(codecVThisTuneEncodedValue);
                    }

                    var codecCommands = channel.CodecCommands;
                    // Keeps an existing "&ex:ADAPTERID:…" part of the codec commands, or an empty
                    // string when there is none. For example, "a:1&ex:ADAPTERID:2" keeps
                    // "&ex:ADAPTERID:2" after the new pairs.
                    string adapterIdStrAdd = new Regex("(&ex:ADAPTERID:[^&]+)", RegexOptions.IgnoreCase).Match(codecCommands).Groups[1].Value;
                    channel.CodecCommands = $@"{QuameLix.ControlLibrary.Extensions.Dictionary.ToString(codecVSpecificPresetPairs, "&", ":")}{adapterIdStrAdd ?? ""}";
                    channel.BFrames = clientVideo.settings.bf;
                    channel.BufferTime = null;
                    channel.Framerate = framerateClientVideo.ToString(@"0.##", NumberFormatInfo.InvariantInfo);
                    channel.Frametime = iframeIntvlTime.ToString(@"0", NumberFormatInfo.InvariantInfo);
                    channel.LookAhead = clientVideo.settings.lookahead;
                    channel.KeyInt = clientVideo.settings.keyint_sec.ToString(NumberFormatInfo.InvariantInfo);
                    channel.MaxBitrate = channel.BufferSize = memoryBufferClientVideo;
                    channel.NVENCPresets = new[] { clientVideo.settings.preset };
                    channel.Preset = clientVideo.settings.preset;
                    channel.TwoPass = true;

                    // A size that matches the mixer resets the channel to the mixer resolution,
                    // and any other size becomes a custom resolution.
                    if (widthClientVideo != width || heightClientVideo != height)
                    {
                      channel.VideoWidth = widthClientVideo;
                      channel.VideoHeight = heightClientVideo;
                      channel.DontUseDefaultMixerResolution = true;
                    }
                    else
                    {
                      channel.VideoHeight = 0;
                      channel.VideoWidth = 0;
                      channel.DontUseDefaultMixerResolution = false;
                    }

                    bool hasAudio = false;
                    // The first live audio configuration sets the channel's codec, bitrate and
                    // format.
                    if (clientConfig.audio_configurations != null && clientConfig.audio_configurations.live != null && clientConfig.audio_configurations.live.Count > 0)
                    {
                      hasAudio = true;
                      var codecA = channel.ACodec;

                      string aacBitrateClientVideo, audioFormatClientVideo;
                      parseAudioConfig(clientConfig.audio_configurations.live[0], ref codecA, out aacBitrateClientVideo, out audioFormatClientVideo);

                      channel.ACodec = codecA;
                      channel.ABitRate = aacBitrateClientVideo;
                      channel.AudioFormat = channel.AudioFormat2 = audioFormatClientVideo;
                    }

                    if (clientConfig.audio_configurations != null && clientConfig.audio_configurations.vod != null && clientConfig.audio_configurations.vod.Count > 0)
                    {
                      var codecA = channel.ACodec;

                      string aacBitrateClientVideo, audioFormatClientVideo;
                      parseAudioConfig(clientConfig.audio_configurations.vod[0], ref codecA, out aacBitrateClientVideo, out audioFormatClientVideo);

                      // A separate VOD audio track is added only when live audio exists and the
                      // first VOD configuration differs from it in codec, bitrate or format.
                      // Otherwise any existing audio list is left alone.
                      if (hasAudio && (codecA != channel.ACodec || aacBitrateClientVideo != channel.ABitRate || audioFormatClientVideo != channel.AudioFormat))
                      {
                        channel.Audios = new List<Channel.Audio>();
                        channel.Audios.Add(new Channel.Audio
                        {
                          IsVodTrack = true,
                          Codec = codecA,
                          BitRate = aacBitrateClientVideo,
                          Format = audioFormatClientVideo,
                          Format2 = audioFormatClientVideo
                        });
                      }
                    }

                    continue;
                  }
                  else
                  {
                    // second (or more) video source

                    var codecVThis = Channel.ProcessEBVideoCodecName(clientVideo.type) ?? codecV;
                    var codecVThisProfileEncodedValue = Channel.GetVCodecProfileValueFromName(codecVThis, clientVideo.settings.profile);
                    var codecVSpecificPresetPairs = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(codecVThisProfileEncodedValue))
                    {
                      codecVSpecificPresetPairs[Channel.GetVCodecProfileKeyName(codecVThis)] = codecVThisProfileEncodedValue;
                    }

                    var codecVThisPresetEncodedValue = Channel.GetVCodecPresetValueFromName(codecVThis, clientVideo.settings.preset);
                    if (!string.IsNullOrEmpty(codecVThisPresetEncodedValue))
                    {
                      var presetKeyName = Channel.GetVCodecPresetKeyName(codecVThis);
                      if (!string.IsNullOrEmpty(presetKeyName))
                      {
                        codecVSpecificPresetPairs[presetKeyName] = codecVThisPresetEncodedValue;
                      }
                    }

                    var codecVThisTuneEncodedValue = clientVideo.settings.tune;
                    if (!string.IsNullOrEmpty(codecVThisTuneEncodedValue))
                    {
                      codecVSpecificPresetPairs[@"ex:tuningInfo"] = Channel.GetNVTuningInfo(codecVThisTuneEncodedValue);
                    }

                    if (clientVideo.settings.adaptive_quantization)
                    {
                      codecVSpecificPresetPairs[@"ex:aqStrength"] = "8";
                    }
                    else
                    {
                      codecVSpecificPresetPairs.Remove("ex:aqStrength");
                    }

                    // Later encoders keep the channel's aspect, buffer and frame-time mode
                    // settings, and each records its canvas index.
                    videoLst.Add(new Channel.Video()
                    {
                      AdaptiveBR = channel.AdaptiveBR,
                      AspectMode = channel.AspectMode,
                      BFrames = clientVideo.settings.bf,
                      BufferTime = channel.BufferTime,
                      CBR = clientVideo.settings.rate_control == @"CBR" ? "2" : channel.CBR,
                      CodecCommands = QuameLix.ControlLibrary.Extensions.Dictionary.ToString(codecVSpecificPresetPairs, "&", ":"),
                      Framerate = framerateClientVideo.ToString(@"0.##", NumberFormatInfo.InvariantInfo),
                      Frametime = iframeIntvlTime.ToString(@"0", NumberFormatInfo.InvariantInfo),
                      FrametimeMode = channel.FrametimeMode,
                      LookAhead = clientVideo.settings.lookahead,
                      KeyInt = clientVideo.settings.keyint_sec.ToString(NumberFormatInfo.InvariantInfo),
                      MaxBitrate = memoryBufferClientVideo,
                      BufferSize = memoryBufferClientVideo,
                      NVENCPresets = new[] { clientVideo.settings.preset },
                      Preset = clientVideo.settings.preset,
                      SpatialAQ = clientVideo.settings.adaptive_quantization,
                      TemporalAQ = clientVideo.settings.adaptive_quantization,
                      TwoPass = true,
                      VCodec = codecVThis,
                      VideoHeight = heightClientVideo,
                      VideoWidth = widthClientVideo,
                      CanvasIndex = clientVideo.canvas_index
                    });

                    continue;
                  }
                }

                // Reached only for an invalid entry; only the first one fails the request.
                if (i == 0)
                {
                  chex = new ShowMessageException(string.Format(_parent.GetLocalizedText("msgMissingEBConfig"), _parent.GetServiceName())) { ExceptionType = ExceptionTypes.Error };
                  break;
                }
              }
              // Only a non-probe call replaces the channel's extra videos, even with an empty
              // list.
              if(notCheckOnly)
                channel.Videos = videoLst;

              // A warning status keeps the applied settings and returns a warning exception with
              // the service's message or a localized one.
              if (clientStatus != null && clientStatus.result == "warning")
              {
                var errorMsg = string.IsNullOrEmpty(clientStatus.html_en_us) ? _parent.GetLocalizedText("msgEBConfigMayHaveIssues") : clientStatus.html_en_us;
                host.CallFunction2("log2", "twitchError", $"error-message: {errorMsg}; type:{clientStatus.result}");
                chex = new ShowMessageException(errorMsg) { ExceptionType = ExceptionTypes.Warning };
              }
            }
            else
            {
              // No encoders came back: an error with the service's message or the localized API
              // error.
              var errorMsg = clientStatus != null ? string.IsNullOrEmpty(clientStatus.html_en_us) ? errorMessageFormat : clientStatus.html_en_us : errorMessageFormat;
              host.CallFunction2("log2", "twitchError", $"error-message: {errorMsg}; type: {Regex.Replace(response, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")}");
              chex = new ShowMessageException(errorMsg) { ExceptionType = ExceptionTypes.Error };
            }
          }
          else
          {
            var errorMsg = clientStatus != null ? string.IsNullOrEmpty(clientStatus.html_en_us) ? errorMessageFormat : clientStatus.html_en_us : errorMessageFormat;
            host.CallFunction2("log2", "twitchError", $"error-message: {errorMsg}; type: {Regex.Replace(response, @"(?<=\""authentication\""\s*?:\s*?\"")([^\""]+)", "--redacted--")}");
            chex = new ShowMessageException(errorMsg) { ExceptionType = ExceptionTypes.Error };
          }
        }
        catch (Exception ex1)
        {
          // Any exception while parsing or applying the reply becomes a ChannelException; settings
          // already applied stay.
          Utils.LogException(ex1, errorMessageFormat);
          chex = new ChannelException(errorMessageFormat, ex1);
        }
      }
      else if (gccEx != null)
      {
        // A request failure is logged and converted to a message through getWebExceptionMessage.
        host.CallFunction2("log2", "twitchError", $"error:{errorMessageFormat} | message:{gccEx.Message}: status:{null}");

        Utils.LogException(gccEx, errorMessageFormat);
        var errorMsg = getWebExceptionMessage(gccEx, false, errorMessageFormat);
        chex = new ShowMessageException(errorMsg, gccEx);
      }

      return clientConfig;
    }

    /// <summary>
    /// When the channel's codec name does not contain the service's codec name, the codec is
    /// switched to whichever of "libw7aac" or "libopus" contains it; otherwise it is kept. For
    /// example, "aac" moves a "libopus" channel to "libw7aac".
    /// </summary>
    private void parseAudioConfig(OAuthTwitchAudioEncoderConfiguration audNode, ref string codec, out string bitrate, out string format)
    {
      var codecA = audNode.codec;

      if (codec.IndexOf(codecA) < 0)
      {
        if ("libw7aac".IndexOf(codecA) >= 0)
          codec = "libw7aac";
        else if ("libopus".IndexOf(codecA) >= 0)
          codec = "libopus";
      }

      // The service's bitrate gets three zeros appended, so 160 gives "160000".
      bitrate = $"{(audNode.settings.bitrate.ToString())}{"000"}";
      // Two channels give format "17", and any other count gives "18".
      format = (audNode.channels == 2 ? 17 : 18).ToString();
    }

    #endregion

    #region prestreambutton

    #region privates
    /// <summary>
    /// The neutral cultures are read once per instance on first use.
    /// </summary>
    internal IEnumerable<CultureInfo> AllCultures => allCultures == null ? allCultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures) : allCultures;

    /// <summary>
    /// Fetches the content classification labels in the UI locale once per instance and drops
    /// MatureGame, ignoring case. It returns null while the token is invalid or the fetch fails; a
    /// failure also clears the token.
    /// </summary>
    internal IEnumerable<ContentClassificationLabel> CCLs
    {
      get
      {
        if (ccls == null)
        {
          if (!CheckIfTokenValid(Username))
            return null;

          Exception ex;
          String response = Utils.GenerateHttpWebRequestResponse($"{request_url}{url_content_classification_labels}?locale={Localizer.CultureJS}", "", "GET", null, null, customHeader, out ex, UseIPv4Only);

          if (!string.IsNullOrEmpty(response))
          {
            try
            {
              var ccltags = Utils.FromJson<ContentClassificationLabels>(response);
              if ((ccltags != null) && (ccltags.data != null))
              {
                ccls = ccltags.data;
                var mcgtag = ccls.FirstOrDefault(e => e.id.Equals("MatureGame", StringComparison.InvariantCultureIgnoreCase));
                if (mcgtag != null)
                  ccls = ccls.Except(new[] { mcgtag });
              }
            }
            catch (Exception e)
            {
              Utils.LogException(e, "Error in parsing game list");
            }
          }

          if (ex != null)
          {
            tokenResult = null;
            Utils.ShowException(ex, string.Format("{0}{1}{2}", "Failure getting content classification labels.", Environment.NewLine, ex.Message), "An error is preventing you from getting content classification labels.", string.Format("Please read this blog post to get help: {0}", Utils.GetBlogUrlForException(ex)), true);
            if (_parent != null && _parent.Host != null)
              _parent.Host.CallFunction2("log2", "twitchError", string.Format("error:{0} | message:{1}: status:{2}", "Failure getting content classification labels.", ex.Message, null));
          }
        }

        return ccls;
      }
    }

    private bool isCultureNativeName(string l) => AllCultures.Any(c => c.NativeName.Equals(l, StringComparison.InvariantCultureIgnoreCase));
    #endregion

    #endregion

    public bool ShowEnhancedBroadcastUI
    {
      get
      {
        // Either the add-in config value "1" or the global setting turns the enhanced-broadcasting
        // UI on.
        return base.GetConfig("config", "enhancedBroadcastingUI", "0") == "1" || StaticClass.CheckConfig("TWITCHENHANCEDBROADCASTINGUI", "twitchenhancedbroadcastingui", false);
      }
    }

    /// <summary>
    /// Read once per process; the fallback value is 5. PruneIngestList uses it.
    /// </summary>
    internal static int IngestTopPriorityLimit
    {
      get
      {
        if (!ingestTopPriorityLimit.HasValue)
          ingestTopPriorityLimit = StaticClass.CheckConfig("TWITCHTINGESTTOPPRIORITYLIMIT", "twitchtingesttopprioritylimit", 5);
        return ingestTopPriorityLimit.Value;
      }
    }
    private static int? ingestTopPriorityLimit = null;

    /// <summary>
    /// Read once per process; the fallback value is 100.
    /// </summary>
    public int AutoIngestSkipTime
    {
      get
      {
        if (!autoIngestSkipTime.HasValue)
          autoIngestSkipTime = StaticClass.CheckConfig("TWITCHAUTOINGESTSKIPTIME", "twitchautoingestskiptime", 100);
        return autoIngestSkipTime.Value;
      }
    }
    private static int? autoIngestSkipTime = null;

    /// <summary>
    /// A cancelled request gets its callback at once without a location search.
    /// </summary>
    public override void GetBestLocationAsync(Action<StartStreamArgs> asyncCallback, StartStreamArgs args)
    {
      if (args.Cancel)
      {
        if (asyncCallback != null)
          asyncCallback(args);
        return;
      }

      base.GetBestLocationAsync(asyncCallback, args);
    }

    /// <summary>
    /// Reads the override once per process as "name|version", split at the first '|'; for example,
    /// "App|3.0" gives name "App" and version "3.0". An empty value is cached as empty, so later
    /// calls do not read the config again.
    /// </summary>
    private static void getClientNameVersionOverride()
    {
      if (clientNameVersionOverride == null)
      {
        clientNameVersionOverride = StaticClass.CheckConfig("CLIENTNAMEVERSIONOVERRIDE", "clientnameversionoverride", "");
        if (!string.IsNullOrEmpty(clientNameVersionOverride))
        {
          var s = clientNameVersionOverride.Split(new[] { '|' }, 2);
          clientNameOverride = s[0];
          clientVersionOverride = s[1];
        }
      }
    }

    /// <summary>
    /// Null when no override is set, so the request falls back to the assembly title.
    /// </summary>
    internal static string ClientNameOverride
    {
      get
      {
        if (clientNameOverride == null)
        {
          getClientNameVersionOverride();
        }
        if (!string.IsNullOrEmpty(clientNameOverride))
          return clientNameOverride;
        return null;
      }
    }

    private static string clientNameVersionOverride = null;
    /// <summary>
    /// Null when no override is set, so the request falls back to the assembly file version.
    /// </summary>
    internal static string ClientVersionOverride
    {
      get
      {
        if (clientVersionOverride == null)
        {
          getClientNameVersionOverride();
        }
        if (!string.IsNullOrEmpty(clientVersionOverride))
          return clientVersionOverride;
        return null;
      }
    }


    private static string clientVersionOverride = null;
    private static string clientNameOverride = null;

    /// <summary>
    /// Probes on a clone of the channel with auto limits cleared, the capability test turned on,
    /// and all GPU bookkeeping cleared, so the real channel is not changed. The multi-canvas probe
    /// runs only when enhanced broadcasting was not probed or passed. The outcome is written to the
    /// debug view.
    /// </summary>
    internal void CheckIfCanDo(Channel c, bool checkEB, bool checkMulticanvas, out bool canDoEB, out bool canDoMulticanvas)
    {
      canDoEB = canDoMulticanvas = false;

      Channel cc = c.Clone();
      cc.SetRtmpConfig("enhbroadcast_maxbitrate_auto", null);
      cc.SetRtmpConfig("enhbroadcast_resencsessions_auto", null);
      cc.SetRtmpConfig("multitrackGpuCapabilityTest", "1");
      cc.SetRtmpConfig("multitrackGpuCount", null);
      cc.SetRtmpConfig("multitrackGpuIndexUsed", null);
      cc.SetRtmpConfig("multitrackGpuIndexSet", null);
      cc.SetRtmpConfig("multitrackGpuOtherLuid", null);
      cc.SetRtmpConfig("multitrackGpuFailover", null);

      if (checkEB)
      {
        cc.SetRtmpConfig("enhbroadcast_multicanvas", "0");
        canDoEB = checkIfCanDo(cc);
      }
      if (checkMulticanvas && (!checkEB || canDoEB))
      {
        cc.SetRtmpConfig("enhbroadcast_multicanvas", "1");
        canDoMulticanvas = checkIfCanDo(cc);
      }

      var sb = new StringBuilder();
      sb.AppendLine("Check Enhanced Broadcasting capabilities");
      sb.AppendLine($"   check EB: {checkEB}");
      sb.AppendLine($"   can do EB: {canDoEB}");
      sb.AppendLine($"   check Multicanvas: {checkMulticanvas}");
      sb.AppendLine($"   can do Multicanvas: {canDoMulticanvas}");
      Utils.WriteToDebugView(sb.ToString());
    }

    /// <summary>
    /// Succeeds only when a reply came back without error, its status is not "warning" or "error",
    /// and it holds at least one encoder configuration.
    /// </summary>
    private bool checkIfCanDo(Channel c)
    {
      ChannelException _ex;
      OAuthTwitchGetClientConfigurationResponseBody clientConfig = GetClientConfiguration(c, out _ex);
      if (clientConfig != null && _ex == null &&
        (clientConfig.status == null || string.IsNullOrEmpty(clientConfig.status.result) || (clientConfig.status.result != "warning" && clientConfig.status.result != "error"))
        && clientConfig.encoder_configurations != null)
      {
        return clientConfig.encoder_configurations.Count > 0;
      }
      return false;
    }

    /// <summary>
    /// Read once per process and cached; the fallback value is true.
    /// </summary>
    private static bool skipPrestreamDialog => !_skipPrestreamDialog.HasValue ? (_skipPrestreamDialog = StaticClass.CheckConfig("SKIPTWITCHPRESTREAMDIALOG", "skiptwitchprestreamdialog", true)).Value : _skipPrestreamDialog.Value;
    private static bool? _skipPrestreamDialog = null;


    private IEnumerable<CultureInfo> allCultures = null;
    private IEnumerable<ContentClassificationLabel> ccls = null;

    private static int? minIngestNumberTwitch = null;
  }
}
