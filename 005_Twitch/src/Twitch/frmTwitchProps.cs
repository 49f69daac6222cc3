/*
 * Builds the Twitch channel properties form and switches it between signed-in (token) mode and
 * pasted-stream-key mode. SetChannelToUi loads the flags under programmaticChange, optionally
 * loads the saved token, then refreshes ingests and the authorized state. The authorize button and
 * the key checkbox change the mode through auth and redraw with RefreshAuthorizedState.
 * SetChannelFromUi writes the key, RTMPS and Enhanced Broadcasting settings and the ingest URL,
 * and saves the server name under a profile id built from the username.
 */
namespace Twitch
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using BriviRa.Quamelix.AddIn;
  using BriviRa.Quamelix.AddinFramework;
  using BriviRa.StreamingSdk;
  using QuameLix.ControlLibrary;
  using QuameLix.ControlLibrary.Extensions;

  /// <summary>
  /// The Twitch channel's properties form: sign-in (or a pasted stream key), the channel, the ingest server,
  /// the stream info and the encoder settings.
  /// </summary>
  public class frmTwitchProps : ChannelPropsForm1, ITwitchChannelProps
  {
    public static string MenuName = "Twitch";
    public static string ServiceName = "Twitch";
    public static Bitmap ServiceIcon = Properties.Resources.twitchtv_16x16;

    /// <summary>
    /// Fixed GUID returned to the host through _serviceId.
    /// </summary>
    readonly Guid serviceId = new Guid("3AE96E6B-53A3-4197-9232-4AE4B41A50E2");
    internal OAuthTwitch auth;
    /// <summary>
    /// Created once by CreateStreamMonitor and reused afterwards.
    /// </summary>
    StreamMonitor monitor;
    Dictionary<string, string> ingestTargets = new Dictionary<string, string>();

    GroupBox grpTwitch;
    Button btnAuthorize, btnSetStreamInfo;
    CheckBox chkUseStreamKey, chkUseRtmps, chkEnhancedBroadcasting;

    public override Guid _serviceId => serviceId;

    /// <summary>Ad breaks (OAuthTwitch.ShowAds).</summary>
    public override bool SupportsAds => true;

    public frmTwitchProps(ChannelPropsArgs args)
    {
      InitializeComponent();
      _serviceName = ServiceName;
      ResMgrs.Add(Properties.Resources.ResourceManager);
      isAdding = args.ShowWizardOnLoad;
      Host = args.AddinHost;
      Channel = args.Channel ?? ChannelDefaultsInt;
      devDebug = args.GetIntegerProperty("devDebug") == 1;
      pvDebug = args.GetIntegerProperty("pvDebug") == 1;
      // auth shares the channel and starts with the channel's saved username.
      _oAuth = auth = new OAuthTwitch(this) { Channel = Channel, Username = Channel.Username };
    }

    internal Channel ChannelDefaultsInt => ChannelDefaults2;

    internal Dictionary<string, string> AudioFormatsExInt => AudioFormatsEx;

    /// <summary>
    /// Hides the base member with new so the add-in's other classes can read the bitrates.
    /// </summary>
    internal new Dictionary<int, List<int>> AudioBitrates => base.AudioBitrates;

    /// <summary>
    /// The profile id includes the username, so a changed username reads and saves a different
    /// ingest server.
    /// </summary>
    string IngestProfileId => OAuthTwitch.IngestProfileId(ServiceId, Channel.Username);

    #region ITwitchChannelProps

    public string Caption => Text;

    public bool CheckPort443Int(bool showPromptIfClosed) => CheckPort443(showPromptIfClosed);

    public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons mbb, MessageBoxIcon mbi, MessageBoxDefaultButton mbdb, IWin32Window owner = null)
    {
      var result = DialogResult.None;
      this.InvokeIfRequired(() => result = frmMessageBox.Show(owner ?? (Visible ? this : null), text, caption, mbb, mbi, mbdb));
      return result;
    }

    #endregion

    protected override void SetChannelToUi()
    {
      base.SetChannelToUi();
      // While programmaticChange is set, the checkbox handlers skip their work; without it,
      // setting chkUseStreamKey here would flip auth.isUsingAuthToken and chkUseRtmps would reload
      // the ingests early.
      programmaticChange = true;
      chkUseStreamKey.Checked = !auth.isUsingAuthToken;
      // In token mode the key box is cleared rather than showing the stored stream name.
      txtPassword.Text = auth.isUsingAuthToken ? "" : Channel.StreamName;
      chkUseRtmps.Checked = Channel.GetRtmpConfig("use_rtmps_url") == "1";
      chkEnhancedBroadcasting.Visible = auth.ShowEnhancedBroadcastUI;
      chkEnhancedBroadcasting.Checked = Channel.GetRtmpConfig("enhbroadcast") == "1";
      programmaticChange = false;
      // A token is loaded only in token mode with a known username.
      if (auth.isUsingAuthToken && !string.IsNullOrEmpty(auth.Username))
        auth.LoadToken();
      // Ingests are loaded after chkUseRtmps is set, because the target list depends on it.
      RefreshIngests();
      RefreshAuthorizedState();
    }

    /// <summary>The ingest servers (the automatic choice first), with the saved one selected.</summary>
    void RefreshIngests()
    {
      ingestTargets = auth.GetRtmpTargets(true, false, false, chkUseRtmps.Checked);
      cboIngest.Items.Clear();
      cboIngest.Items.AddRange(ingestTargets.Keys.ToArray());
      var saved = auth.LoadIngestServer(Host, IngestProfileId);
      // A missing or unknown saved name gives IndexOf -1, clamped to 0, the automatic choice.
      cboIngest.SelectedIndex = Math.Max(0, cboIngest.Items.IndexOf(saved ?? ""));
    }

    void RefreshAuthorizedState()
    {
      var keyMode = chkUseStreamKey.Checked;
      // Signed in needs token mode and a valid authorization; key mode always counts as not signed
      // in.
      var signedIn = !keyMode && auth.IsAuthorized;
      txtUsername.ReadOnly = !keyMode;
      if (!keyMode)
        txtUsername.Text = signedIn ? auth.Username : GetLocalizedText("lblClickAuthorize");
      btnAuthorize.Enabled = !keyMode;
      btnAuthorize.Text = signedIn ? GetLocalizedText("lblDeauthorize") : "Authorize";
      btnSetStreamInfo.Enabled = signedIn;
      lblLivePassword.Visible = txtPassword.Visible = keyMode;
      // Channels are fetched when signed in, or in key mode once a username is typed; otherwise
      // the list is emptied.
      if (signedIn || (keyMode && !string.IsNullOrEmpty(txtUsername.Text)))
        FetchChannels2();
      else
        cboStreamChannel.DataSource = null;
    }

    void btnAuthorize_Click(object sender, EventArgs e)
    {
      // The same button signs out when authorized and signs in otherwise.
      if (auth.IsAuthorized)
      {
        // Sign out: the profile forgets the token.
        auth.tokenResult = null;
        auth.Token = null;
        // Saving after clearing keeps the profile signed out on the next load.
        auth.SaveToken();
      }
      else
      {
        using (var externalAuth = new ExternalAuth())
          externalAuth.DoAuthProc(auth, this, Host, null, out _);
        // Copying the username also changes IngestProfileId for the next save.
        if (auth.IsAuthorized)
          Channel.Username = auth.Username;
      }
      RefreshAuthorizedState();
    }

    void chkUseStreamKey_CheckedChanged(object sender, EventArgs e)
    {
      if (programmaticChange)
        return;
      // Key mode and token mode are opposites, so auth follows the checkbox.
      auth.isUsingAuthToken = !chkUseStreamKey.Checked;
      if (chkUseStreamKey.Checked)
        txtUsername.Text = Channel.Username;
      RefreshAuthorizedState();
    }

    void btnSetStreamInfo_Click(object sender, EventArgs e)
    {
      string title, categoryId, language;
      IEnumerable<string> tags;
      IList<string> ccls;
      bool? isRerun, isBrandedContent;
      bool alwaysUseThisInfo;
      // Changes apply only on OK; a null branded-content answer counts as false, and the rerun
      // answer is not passed on.
      if (auth.showPrestreamDialog(out title, out categoryId, out tags, out language, out ccls, out isRerun, out isBrandedContent, out alwaysUseThisInfo, "editchannel") == DialogResult.OK)
        auth.SetPrestreamParams(title, categoryId, tags, language, ccls, isBrandedContent == true, alwaysUseThisInfo);
    }

    protected override bool ChannelIsValid2(bool isBwTesting)
    {
      if (!base.ChannelIsValid2(isBwTesting))
        return false;
      string message = null;
      // Key mode needs a non-blank key; token mode needs authorization and a selected channel.
      if (chkUseStreamKey.Checked && string.IsNullOrWhiteSpace(txtPassword.Text))
        message = GetLocalizedText("msgStreamKeyOrPasswordEmpty");
      else if (!chkUseStreamKey.Checked && (!auth.IsAuthorized || cboStreamChannel.SelectedItem == null))
        message = string.Format(GetLocalizedText("StreamChannelIsEmpty"), MenuName);
      if (message == null)
        return true;
      ShowMessageBox(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, this);
      return false;
    }

    protected override void SetChannelFromUi()
    {
      base.SetChannelFromUi();
      // In token mode StreamName keeps what the base copy set; the password is cleared in both
      // modes.
      if (chkUseStreamKey.Checked)
        Channel.StreamName = txtPassword.Text.Trim();
      Channel.Password = null;
      Channel.SetRtmpConfig("use_rtmps_url", chkUseRtmps.Checked ? "1" : "0");
      // While the checkbox is hidden, the saved Enhanced Broadcasting values are left as they
      // were.
      if (chkEnhancedBroadcasting.Visible)
      {
        // The user's choice stands: with a maximum bitrate saved the start no longer probes for it.
        Channel.SetRtmpConfig("enhbroadcast", chkEnhancedBroadcasting.Checked ? "1" : "0");
        // The decimal is cast to int, so any fraction is dropped.
        Channel.SetRtmpConfig("enhbroadcast_maxbitrate", ((int)numMaxBitrate.Value).ToString());
      }
      var ingest = cboIngest.SelectedItem as string ?? "";
      ingestTargets.TryGetValue(ingest, out var url);
      // An unknown ingest name stores an empty URL rather than null.
      Channel.PreferredRtmpUrl = url ?? "";
      auth.SaveIngestServer(Host, IngestProfileId, ingest);
    }

    public override IStreamStat CreateStreamMonitor(string channelName)
    {
      if (monitor == null)
      {
        monitor = new StreamMonitor(OAuthTwitch.HomeUrl + channelName, 15000);
        // Each fetch asks auth for the count and hands it to the monitor.
        monitor.SetFetchChannelMetricsHandler(() => monitor.SetViewerCount(auth.GetViewerCount()));
      }
      return monitor;
    }

    protected override void Dispose(bool disposing)
    {
      if (auth != null)
      {
        auth.Dispose();
        _oAuth = auth = null;
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Handlers are attached only after every control exists; the username handler passes typed
    /// text to auth only in key mode.
    /// </summary>
    void InitializeComponent()
    {
      SuspendLayout();
      btnAuthorize = new Button { Name = "btnAuthorize", Text = "Authorize", Location = new Point(337, 13), Size = new Size(80, 23) };
      btnSetStreamInfo = new Button { Name = "btnSetStreamInfo", Text = "Set stream info", Location = new Point(337, 39), Size = new Size(85, 23) };
      grpChannel.Controls.Add(btnAuthorize);
      grpChannel.Controls.Add(btnSetStreamInfo);
      grpTwitch = new GroupBox { Name = "grpTwitch", Text = "Twitch", Location = new Point(78, 280), Size = new Size(519, 64) };
      chkUseStreamKey = new CheckBox { Name = "chkUseStreamKey", Text = "Use a stream key", Location = new Point(6, 16), AutoSize = true };
      lblLivePassword.Location = new Point(150, 18);
      lblLivePassword.AutoSize = true;
      txtPassword.Location = new Point(220, 14);
      txtPassword.Width = 280;
      lblIngest.Location = new Point(6, 42);
      lblIngest.AutoSize = true;
      lblIngest.Visible = cboIngest.Visible = true;
      cboIngest.Location = new Point(60, 38);
      cboIngest.Width = 200;
      chkUseRtmps = new CheckBox { Name = "chkUseRtmps", Text = "RTMPS", Location = new Point(270, 40), AutoSize = true };
      chkEnhancedBroadcasting = new CheckBox { Name = "chkEnhancedBroadcasting", Text = "Enhanced Broadcasting", Location = new Point(350, 40), AutoSize = true };
      grpTwitch.Controls.AddRange(new Control[] { chkUseStreamKey, lblLivePassword, txtPassword, lblIngest, cboIngest, chkUseRtmps, chkEnhancedBroadcasting });
      Controls.Add(grpTwitch);
      btnAuthorize.Click += btnAuthorize_Click;
      btnSetStreamInfo.Click += btnSetStreamInfo_Click;
      chkUseStreamKey.CheckedChanged += chkUseStreamKey_CheckedChanged;
      chkUseRtmps.CheckedChanged += (s, e) => { if (!programmaticChange) RefreshIngests(); };
      txtUsername.TextChanged += (s, e) => { if (chkUseStreamKey.Checked) auth.Username = txtUsername.Text; };
      Text = "Twitch Properties";
      ResumeLayout(false);
    }
  }
}
