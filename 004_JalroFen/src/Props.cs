/*
 * Builds the JalroFen channel properties form on ChannelPropsForm1 and moves a channel's values
 * between the form and the Channel object. The constructor binds the host, the channel and one
 * Auth instance. SetChannelToUi fills the ingest list from Auth's RTMP targets and selects the
 * server saved for the profile. SetChannelFromUi then maps the chosen name back to its URL through
 * the same servers dictionary, so that dictionary must be filled before the channel is saved.
 */
namespace JalroFen
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using BriviRa.Quamelix.AddinFramework;
    using BriviRa.StreamingSdk;
    using QuameLix.ControlLibrary;
    using QuameLix.ControlLibrary.Extensions;

    /// <summary>
    /// The channel's properties form: the stream key, the ingest server (or the automatic choice) and
    /// multitrack video, with the encoder settings.
    /// </summary>
    public class Props : ChannelPropsForm1
    {
        public static string MenuName = "JalroFen";
        public static string ServiceName = "JalroFen";
        public static Bitmap ServiceIcon = Properties.Resources.icon_16x16;

        /// <summary>
        /// Fixed GUID that _serviceId hands to the host for this service.
        /// </summary>
        readonly Guid serviceId = new Guid("0366461F-2E53-4C1E-9D90-ACF11E0BDFD5");
        internal Auth auth;
        /// <summary>
        /// Display name to ingest URL, refilled on each SetChannelToUi.
        /// </summary>
        Dictionary<string, string> servers = new Dictionary<string, string>();
        CheckBox chkMultitrack;

        public override Guid _serviceId => serviceId;

        public Props(ChannelPropsArgs args)
        {
            // Controls, chkMultitrack among them, must exist before any later step reads them.
            InitializeComponent();
            _serviceName = ServiceName;
            ResMgrs.Add(Properties.Resources.ResourceManager);
            isAdding = args.ShowWizardOnLoad;
            Host = args.AddinHost;
            // A null channel, as when adding, starts from the defaults.
            Channel = args.Channel ?? ChannelDefaultsInt;
            devDebug = args.GetIntegerProperty("devDebug") == 1;
            pvDebug = args.GetIntegerProperty("pvDebug") == 1;
            // One Auth object is kept in both the base _oAuth and the local field; Dispose clears
            // both together.
            _oAuth = auth = new Auth(this) { Channel = Channel };
        }

        internal Channel ChannelDefaultsInt => ChannelDefaults2;

        internal Dictionary<string, string> AudioFormatsExInt => AudioFormatsEx;

        internal bool AudioBitratesContainsKey(int iaf) => AudioBitrates.ContainsKey(iaf);

        /// <summary>
        /// The dictionary is indexed directly, so check AudioBitratesContainsKey first or a missing
        /// format throws KeyNotFoundException.
        /// </summary>
        internal bool AudioBitratesContains(int iaf, int iabr) => AudioBitrates[iaf].Contains(iabr);

        /// <summary>The server chosen for the profile (its name in the server list).</summary>
        internal string getServerName(Channel channel) => auth.LoadIngestServer(Host, ProfileId);

        internal DialogResult ShowMessageBox(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            var result = DialogResult.None;
            // The closure writes the dialog result back into result; the dialog is owned by this
            // form only while it is visible.
            this.InvokeIfRequired(() => result = frmMessageBox.Show(Visible ? this : null, text, Text, buttons, icon, defaultButton));
            return result;
        }

        protected override void SetChannelToUi()
        {
            base.SetChannelToUi();
            // Only the exact stored value "1" checks the box.
            chkMultitrack.Checked = Channel.GetRtmpConfig("multitrack_video") == "1";
            auth.LoadIngestLocation();
            servers = auth.GetRtmpTargets(false);
            cboIngest.Items.Clear();
            cboIngest.Items.AddRange(servers.Keys.ToArray());
            // A saved name that is null or no longer listed gives IndexOf -1, and Math.Max turns
            // that into 0, the first server.
            cboIngest.SelectedIndex = Math.Max(0, cboIngest.Items.IndexOf(getServerName(Channel) ?? ""));
        }

        protected override bool ChannelIsValid2(bool isBwTesting)
        {
            if (!base.ChannelIsValid2(isBwTesting))
                return false;
            if (!string.IsNullOrWhiteSpace(txtStreamName.Text))
                return true;
            ShowMessageBox(GetLocalizedText("msgStreamKeyMustBeSpecified"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            return false;
        }

        protected override void SetChannelFromUi()
        {
            base.SetChannelFromUi();
            // Leading and trailing spaces are dropped from the key after the base copy.
            Channel.StreamName = Channel.StreamName.Trim();
            Channel.SetRtmpConfig("multitrack_video", chkMultitrack.Checked ? "1" : "0");
            var server = cboIngest.SelectedItem as string ?? "";
            // An unknown or empty name leaves url null, so PreferredRtmpUrl is set to null.
            servers.TryGetValue(server, out var url);
            Channel.PreferredRtmpUrl = url;
            // The name, not the URL, is saved, and getServerName reads it back on the next load.
            auth.SaveIngestServer(Host, ProfileId, server);
        }

        protected override void Dispose(bool disposing)
        {
            // The null check lets Dispose run more than once without disposing Auth twice.
            if (auth != null)
            {
                auth.Dispose();
                _oAuth = auth = null;
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            SuspendLayout();
            lblLiveUsername.Visible = txtUsername.Visible = lblStreamChannel.Visible = cboStreamChannel.Visible = false;
            grpChannel.Controls.Add(lblStreamName);
            grpChannel.Controls.Add(txtStreamName);
            lblStreamName.Location = new Point(5, 18);
            lblStreamName.AutoSize = true;
            txtStreamName.Location = new Point(71, 15);
            txtStreamName.Width = 340;
            txtStreamName.PasswordChar = '*';
            lblIngest.Location = new Point(5, 43);
            lblIngest.AutoSize = true;
            cboIngest.Location = new Point(71, 40);
            cboIngest.Width = 340;
            lblIngest.Visible = cboIngest.Visible = true;
            chkMultitrack = new CheckBox { Name = "chkMultitrack", Text = "Multitrack video", AutoSize = true };
            flpMultitrack.Controls.Add(chkMultitrack);
            flpMultitrack.Location = new Point(78, 280);
            flpMultitrack.Size = new Size(300, 26);
            flpMultitrack.Visible = true;
            Text = "JalroFen Properties";
            ResumeLayout(false);
        }
    }
}
