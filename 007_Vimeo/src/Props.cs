/*
 * Binds an OAuth helper (Auth) to a base channel-properties form for one streaming service. The
 * constructor creates Auth and stores it in both the base's _oAuth and the typed auth field.
 * SetChannelToUi loads the saved token asynchronously, copies the username into the channel,
 * selects a team from the stored owner id and redraws the authorize/deauthorize link. The
 * validation hooks put a placeholder into the password box so the base does not prompt, then save
 * the owner id and check the account's live capabilities. The bandwidth-test hooks delete the test
 * event once a test ends.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Vimeo.Properties;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.StreamingSdk;
using VimeoDotNet.Models;
using ComboBox = System.Windows.Forms.ComboBox;
using Vimeo.ApiBase;
using Utility = BriviRa.Quamelix.AddinFramework.Utility;
using QuameLix.ControlLibrary;

namespace Vimeo
{
	public class Props : BriviRa.StreamingSdk.ChannelPropsForm1
	{
		public override Guid _serviceId { get { return new Guid("95FB8159-E219-4CC6-89A6-3CF156034FC9"); } }
		internal Auth auth;
		
		public Props()
		{
			InitializeComponent();
			_serviceName = ServiceName;
			// In the designer auth is never created and stays null.
			if (DesignMode)
				return;

			// One Auth instance backs both fields, so the base and this form act on the same token
			// state.
			_oAuth = auth = new Auth(this);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			LinkColors = new LinkColors()
			{
				ActiveLinkColor = Color.SteelBlue,
				LinkColor = Color.SteelBlue,
				DisabledLinkColor = Color.CornflowerBlue,
				VisitedLinkColor = Color.LightSteelBlue
			};
		}

		protected override void LoadResourceManagers()
		{
			base.LoadResourceManagers();

			string assemRootname = Assembly.GetExecutingAssembly().GetName().Name;
			// Appended after the base managers, reading file-based resources named after this
			// assembly from Host.LocalizationPath.
			ResMgrs.Add(ResourceManager.CreateFileBasedResourceManager(assemRootname, Host.LocalizationPath, null));
		}

		protected override bool UseKbitAudioRate { get { return true; } }

		internal DialogResult ShowError(string message)
		{
			return ShowError(this, message, Text);
		}

		/// <summary>
		/// Defaults to an OK button and an exclamation icon. The box is shown through
		/// InvokeIfRequired, so the closure writes the result into dr. The extra text returned in
		/// sresult is discarded.
		/// </summary>
		internal DialogResult ShowError(IWin32Window owner, string message, string title,
				MessageBoxButtons? mbb = null, string otherButtons = null, MessageBoxIcon? mbi = null,
				DialogResult? closeButtonResult = null, string otherParams = null)
		{
			MessageBoxButtons _mbb = (mbb ?? MessageBoxButtons.OK);
			MessageBoxIcon _mbi = (mbi ?? MessageBoxIcon.Exclamation);
			DialogResult dr = DialogResult.None;
			string sresult = null;
			Utility.InvokeIfRequired(this, () =>
			{
				dr = QuameLix.ControlLibrary.frmMessageBox.Show(
					1,
					owner,
					message,
					title,
					otherParams,
					_mbb,
					otherButtons,
					_mbi,
					MessageBoxDefaultButton.Button1,
					true,
					null,
					null,
					out sresult,
					closeButtonResult);
			});

			return dr;
		}

		private void lnkUsername_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// These link names match the anchor names that refreshUIAuthorizedState writes into
			// RawText.
			if (e.Link.Name == "deauthorize")
			{
				txtUsername.Text = null;
				auth.Deauthorize();
				fetchChannels = true;
			}
			else if (e.Link.Name == "authorize")
			{
				// Authorize's boolean result decides whether the channel list is fetched again.
				fetchChannels = auth.Authorize();
				Channel.Username = auth.Username;
			}
			
			refreshUIAuthorizedState();
		}

		private void refreshUIAuthorizedState()
		{
			this.FetchChannels2();

			// The account line and the switch/remove links need both a token and a non-empty
			// username. Otherwise only the authorize link is shown.
			if (auth.HasAccessToken && string.IsNullOrEmpty(auth.Username) == false)
			{
				txtUsername.Text = auth.Username;
				lnkUsername.RawText = string.Format("{0} - <a name='authorize'>{1}</a> | <a name='deauthorize'>{2}</a>", auth.Username, GetLocalizedText("lblSwitchAccount"), GetLocalizedText("lblDeauthorize"));
			}
			else
			{
				// The localized lblAuthorize text is a format string whose {0} receives MenuName.
				lnkUsername.RawText = string.Format("<a name='authorize'>{0}</a>", string.Format(GetLocalizedText("lblAuthorize"), MenuName));
			}
		}

		/// <summary>
		/// The override returns void, so errors from LoadTokenAsync are caught here instead of
		/// being awaited by the caller.
		/// </summary>
		protected override async void SetChannelToUi()
		{
			try
			{
				fetchChannels = await auth.LoadTokenAsync(isAdding);
			}
			catch (Exception ex)
			{
				fetchChannels = false;
				string message = Utility.GetExceptionMessages(ex);
				// The format wraps the message in two line breaks on each side. For example, "x"
				// becomes a blank line, "x", then a blank line.
				ShowError(string.Format(GetLocalizedText("msgAPIError"), string.Format("{1}{1}{0}{1}{1}", message, Environment.NewLine)));
			}

			// The form may have been closed or disposed while the token was loading, so the UI is
			// only touched if it is still live.
			if (!Visible || IsDisposed || auth == null) return;
			Channel.Username = auth.Username;

			base.SetChannelToUi();

			// Reselection runs only when the base did not already show the stored stream channel.
			if (Channel.StreamChannel != cboStreamChannel.Text)
			{
				var items = cboStreamChannel.Items;
				// With one item or none there is nothing to choose, so the current selection is
				// kept.
				if (items != null && items.Count > 1)
				{
					string ownerId = null;
					try
					{
						// If the call throws ApiException, ownerId stays null and the first item
						// is selected below.
						ownerId = auth.LoadOwnerId(Channel, true);
					}
					catch (ApiException ex)
					{
						ShowError(string.Format(GetLocalizedText("msgAPIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
					}

					if (string.IsNullOrEmpty(ownerId))
					{
						cboStreamChannel.SelectedIndex = 0;
					}
					else
					{
						cboStreamChannel.SelectedValue = ownerId;
					}
				}
			}

			refreshUIAuthorizedState();
		}

		protected override bool OnBeforeTestBandwidth3(TestBandwidthDialogOptions options)
		{
			// The bandwidth test takes the channel settings from this form instead of from stored
			// values.
			options.UseChannelPropsFromParentForm = true;
			return base.OnBeforeTestBandwidth3(options);
		}

		protected override bool OnAfterTestBandwidth3(TestBandwidthDialogOptions options)
		{
			try
			{
				// A failed delete is reported, but the base hook still runs.
				auth.DeleteBwTestEvent();
			}
			catch (ApiException ex)
			{
				ShowError(string.Format(GetLocalizedText("msgDeleteEvent_APIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
			}
			return base.OnAfterTestBandwidth3(options);
		}

		protected override bool OnBeforeValidate(bool isBwTesting)
		{
			txtPassword.Text = "0";//This skips the base.OnBeforeValidate prompt.
			return base.OnBeforeValidate(isBwTesting);
		}

		protected override bool OnAfterValidate(bool isBwTesting)
		{
			// Clears the placeholder set in OnBeforeValidate. The two hooks must run as a pair, in
			// that order.
			txtPassword.Text = "";
			bool isValid = base.OnAfterValidate(isBwTesting);
			
			// Without a token, or if base validation failed, the base result is returned
			// unchanged.
			if (isValid && auth.HasAccessToken == true)
			{
				// The selected owner id is saved before the capability check, so it is kept even
				// when the check fails.
				auth.SaveOwnerId(Channel, Convert.ToString(cboStreamChannel.SelectedValue));

				string json;
				bool? hasLiveSubscription, roleCanCreateLive;
				isValid = auth.GetUserCapabilities(out json, out hasLiveSubscription, out roleCanCreateLive);
				// An unknown capability (null) counts as missing.
				bool _hasLiveSubscription = (hasLiveSubscription.HasValue ? hasLiveSubscription.Value : false);
				bool _roleCanCreateLive = (roleCanCreateLive.HasValue ? roleCanCreateLive.Value : false);
				if (!isValid)
				{
					ShowError(string.Format(GetLocalizedText("msgAPIError"), string.Format("{1}{1}{0}{1}{1}", json, Environment.NewLine)));
					return false;
				}


				// During a bandwidth test a missing capability is a hard error. Otherwise the user
				// can choose to go on anyway.
				if (isBwTesting)
				{
					// Checks run from the broadest failure to the narrowest so the message names
					// every missing capability: both missing, then the subscription, then the role alone.
					if (!_hasLiveSubscription && !_roleCanCreateLive)
					{
						ShowError(GetLocalizedText("UserHasNoLiveSubscriptionAndRoleCantCreateLive"));
						return false;
					}
					isValid = _hasLiveSubscription;
					if (!isValid)
					{
						ShowError(GetLocalizedText("UserHasNoLiveSubscription"));
						return false;
					}
					isValid = _roleCanCreateLive;
					if (!isValid)
					{
						ShowError(GetLocalizedText("UserRoleCantCreateLive"));
						return false;
					}
				}
				else
				{
					if (!_hasLiveSubscription && !_roleCanCreateLive)
					{
						// Yes returns true and lets validation pass despite the missing
						// capability. No returns false.
						return ShowError(this, GetLocalizedText("UserHasNoLiveSubscriptionAndRoleCantCreateLive1"), this.Text,
									MessageBoxButtons.YesNo, null, MessageBoxIcon.Exclamation) == DialogResult.Yes;// validation aborted by user
					}
					isValid = _hasLiveSubscription;
					if (!isValid)
					{
						return ShowError(this, GetLocalizedText("UserHasNoLiveSubscription1"), this.Text,
									MessageBoxButtons.YesNo, null, MessageBoxIcon.Exclamation) == DialogResult.Yes;// validation aborted by user
					}
					isValid = _roleCanCreateLive;
					if (!isValid)
					{
						return ShowError(this, GetLocalizedText("UserRoleCantCreateLive1"), this.Text,
									MessageBoxButtons.YesNo, null, MessageBoxIcon.Exclamation) == DialogResult.Yes;// validation aborted by user
					}
				}
			}
			return isValid;
		}

		/// <summary>
		/// Lets other types in this assembly read the protected ChannelDefaults2.
		/// </summary>
		internal BriviRa.Quamelix.AddinFramework.Channel ChannelDefaultsInt => ChannelDefaults2;

		private void btnSetStreamInfo_Click(object sender, EventArgs e)
		{
			// Runs the same three steps as form validation and stops at the first failure, keeping
			// the placeholder before/after pairing.
			if (!OnBeforeValidate(false) || !ChannelIsValid2(false) || !OnAfterValidate(false))
				return;

			string title, description, videoPrivacy, videoViewPrivacy;
			bool reuse, chat, share_embed;
			// All out values are discarded. The dialog opens in "editchannel" mode for its own
			// edits.
			auth.showPrestreamDialog(Channel, out title, out description, out videoPrivacy, out videoViewPrivacy, out reuse, out chat, out share_embed, "editchannel");
		}

		protected override void Dispose(bool disposing)
		{
			// The image is released and the reference cleared before the base disposes the
			// PictureBox.
			if (pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image = null;
			}
			_oAuth = null;
			auth = null;

			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lnkUsername = new QuameLix.ControlLibrary.LinkLabelEx();
			this.btnSetStreamInfo = new System.Windows.Forms.Button();
			this.grpChannelCustom.SuspendLayout();
			this.grpChannel.SuspendLayout();
			this.grpVideoEncoding.SuspendLayout();
			this.grpAudioEncoding.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.pnlBwTest.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).BeginInit();
			this.pnlNConfigure.SuspendLayout();
			this.pnlNExtra.SuspendLayout();
			this.pnlNBuffer.SuspendLayout();
			this.pnlNResolution.SuspendLayout();
			this.pnlNPreset.SuspendLayout();
			this.pnlNMaxKeyint.SuspendLayout();
			this.pnlNQuality.SuspendLayout();
			this.pnlStrictCBR.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).BeginInit();
			this.flpStreamDelay.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).BeginInit();
			this.pnlNFPS.SuspendLayout();
			this.grpNetworkConnection.SuspendLayout();
			this.flpMultitrack.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).BeginInit();
			this.SuspendLayout();
			// 
			// grpChannelCustom
			// 
			this.grpChannelCustom.Location = new System.Drawing.Point(71, 12);
			// 
			// lblIngest
			// 
			this.lblIngest.Enabled = false;
			this.lblIngest.Location = new System.Drawing.Point(7, -58);
			// 
			// cboIngest
			// 
			this.cboIngest.Enabled = false;
			this.cboIngest.Location = new System.Drawing.Point(95, -57);
			this.cboIngest.Size = new System.Drawing.Size(350, 21);
			this.cboIngest.TabStop = false;
			// 
			// grpChannel
			// 
			this.grpChannel.Controls.Add(this.btnSetStreamInfo);
			this.grpChannel.Controls.Add(this.lnkUsername);
			this.grpChannel.Location = new System.Drawing.Point(92, 15);
			this.grpChannel.Size = new System.Drawing.Size(519, 75);
			this.grpChannel.Controls.SetChildIndex(this.txtPassword, 0);
			this.grpChannel.Controls.SetChildIndex(this.lblIngest, 0);
			this.grpChannel.Controls.SetChildIndex(this.cboIngest, 0);
			this.grpChannel.Controls.SetChildIndex(this.txtUsername, 0);
			this.grpChannel.Controls.SetChildIndex(this.lblLiveUsername, 0);
			this.grpChannel.Controls.SetChildIndex(this.lblStreamChannel, 0);
			this.grpChannel.Controls.SetChildIndex(this.lblLivePassword, 0);
			this.grpChannel.Controls.SetChildIndex(this.cboStreamChannel, 0);
			this.grpChannel.Controls.SetChildIndex(this.pnlBwTest, 0);
			this.grpChannel.Controls.SetChildIndex(this.lblChannel, 0);
			this.grpChannel.Controls.SetChildIndex(this.lnkUsername, 0);
			this.grpChannel.Controls.SetChildIndex(this.btnSetStreamInfo, 0);
			// 
			// chkRecordStream
			// 
			this.chkRecordStream.Location = new System.Drawing.Point(89, 277);
			this.chkRecordStream.TabIndex = 4;
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(533, 388);
			this.btnCancel.TabIndex = 11;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(452, 388);
			this.btnOK.TabIndex = 10;
			// 
			// lblStreamChannel
			// 
			this.lblStreamChannel.Location = new System.Drawing.Point(5, 47);
			this.lblStreamChannel.Size = new System.Drawing.Size(66, 20);
			this.lblStreamChannel.TabIndex = 3;
			this.lblStreamChannel.Text = "Team:";
			// 
			// txtUsername
			// 
			this.txtUsername.Enabled = false;
			this.txtUsername.Location = new System.Drawing.Point(95, -46);
			this.txtUsername.Size = new System.Drawing.Size(501, 20);
			this.txtUsername.TabStop = false;
			// 
			// txtPassword
			// 
			this.txtPassword.Enabled = false;
			this.txtPassword.Location = new System.Drawing.Point(95, -52);
			this.txtPassword.Size = new System.Drawing.Size(501, 20);
			this.txtPassword.TabStop = false;
			// 
			// lblLivePassword
			// 
			this.lblLivePassword.Enabled = false;
			this.lblLivePassword.Location = new System.Drawing.Point(7, -52);
			// 
			// cboStreamChannel
			// 
			this.cboStreamChannel.Location = new System.Drawing.Point(77, 45);
			this.cboStreamChannel.Size = new System.Drawing.Size(344, 21);
			this.cboStreamChannel.TabIndex = 4;
			// 
			// grpVideoEncoding
			// 
			this.grpVideoEncoding.Location = new System.Drawing.Point(92, 96);
			this.grpVideoEncoding.TabIndex = 1;
			// 
			// grpAudioEncoding
			// 
			this.grpAudioEncoding.Location = new System.Drawing.Point(92, 173);
			this.grpAudioEncoding.TabIndex = 2;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = global::Vimeo.Properties.Resources.icon_64x64;
			this.pictureBox1.Size = new System.Drawing.Size(64, 64);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			// 
			// lnkSignUpHere
			// 
			this.lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 31);
			this.lnkSignUpHere.Location = new System.Drawing.Point(89, 352);
			this.lnkSignUpHere.Size = new System.Drawing.Size(167, 13);
			this.lnkSignUpHere.Tag = "https://link.example/signup";
			this.lnkSignUpHere.Text = "No Vimeo account? Sign up here.";
			// 
			// pnlBwTest
			// 
			this.pnlBwTest.Location = new System.Drawing.Point(424, 19);
			this.pnlBwTest.Size = new System.Drawing.Size(91, 20);
			this.pnlBwTest.TabIndex = 2;
			// 
			// lblTestBW
			// 
			this.lblTestBW.Size = new System.Drawing.Size(91, 20);
			// 
			// pnlMainBorder
			// 
			this.pnlMainBorder.Location = new System.Drawing.Point(89, 12);
			this.pnlMainBorder.Size = new System.Drawing.Size(525, 258);
			// 
			// lblVersion
			// 
			this.lblVersion.Location = new System.Drawing.Point(499, 277);
			this.lblVersion.TabIndex = 5;
			// 
			// flpStreamDelay
			// 
			this.flpStreamDelay.Location = new System.Drawing.Point(89, 320);
			// 
			// grpNetworkConnection
			// 
			this.grpNetworkConnection.Location = new System.Drawing.Point(92, 222);
			this.grpNetworkConnection.TabIndex = 3;
			// 
			// btnDeleteChannel
			// 
			this.btnDeleteChannel.Location = new System.Drawing.Point(89, 388);
			this.btnDeleteChannel.TabIndex = 9;
			// 
			// flpMultitrack
			// 
			this.flpMultitrack.Location = new System.Drawing.Point(107, 297);
			this.flpMultitrack.TabIndex = 6;
			// 
			// lnkUsername
			// 
			this.lnkUsername.ActiveLinkColor = System.Drawing.Color.SteelBlue;
			this.lnkUsername.BackColor = System.Drawing.Color.White;
			this.lnkUsername.DisabledLinkColor = System.Drawing.Color.CornflowerBlue;
			this.lnkUsername.ForeColor = System.Drawing.Color.Black;
			this.lnkUsername.LinkArea = new System.Windows.Forms.LinkArea(7, 6);
			this.lnkUsername.LinkColor = System.Drawing.Color.SteelBlue;
			this.lnkUsername.Location = new System.Drawing.Point(77, 19);
			this.lnkUsername.Name = "lnkUsername";
			this.lnkUsername.Padding = new System.Windows.Forms.Padding(2, 4, 0, 0);
			this.lnkUsername.RawText = "Name - <a name='authorize'>Change</a> | <a name='deauthorize'>Remove</a>";
			this.lnkUsername.Size = new System.Drawing.Size(344, 20);
			this.lnkUsername.TabIndex = 1;
			this.lnkUsername.TabStop = true;
			this.lnkUsername.Text = "Name - Change | Remove";
			this.lnkUsername.UseCompatibleTextRendering = true;
			this.lnkUsername.VisitedLinkColor = System.Drawing.Color.LightSteelBlue;
			this.lnkUsername.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkUsername_LinkClicked);
			// 
			// btnSetStreamInfo
			// 
			this.btnSetStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.btnSetStreamInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
			this.btnSetStreamInfo.ForeColor = System.Drawing.Color.White;
			this.btnSetStreamInfo.Location = new System.Drawing.Point(424, 45);
			this.btnSetStreamInfo.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
			this.btnSetStreamInfo.Name = "btnSetStreamInfo";
			this.btnSetStreamInfo.Size = new System.Drawing.Size(91, 21);
			this.btnSetStreamInfo.TabIndex = 5;
			this.btnSetStreamInfo.Text = "Set stream info";
			this.btnSetStreamInfo.UseVisualStyleBackColor = false;
			this.btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
			// 
			// Props
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(626, 428);
			this.FetchChannelsOnUsernameInput = false;
			this.Location = new System.Drawing.Point(0, 0);
			this.Name = "Props";
			this.RequiresLogin = true;
			this.SignUpLinkText = "No Vimeo account? Sign up here.";
			this.SignUpLinkUrl = "https://link.example/signup";
			this.Text = "Vimeo Properties";
			this.grpChannelCustom.ResumeLayout(false);
			this.grpChannelCustom.PerformLayout();
			this.grpChannel.ResumeLayout(false);
			this.grpChannel.PerformLayout();
			this.grpVideoEncoding.ResumeLayout(false);
			this.grpVideoEncoding.PerformLayout();
			this.grpAudioEncoding.ResumeLayout(false);
			this.grpAudioEncoding.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.pnlBwTest.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).EndInit();
			this.pnlNConfigure.ResumeLayout(false);
			this.pnlNExtra.ResumeLayout(false);
			this.pnlNExtra.PerformLayout();
			this.pnlNBuffer.ResumeLayout(false);
			this.pnlNBuffer.PerformLayout();
			this.pnlNResolution.ResumeLayout(false);
			this.pnlNResolution.PerformLayout();
			this.pnlNPreset.ResumeLayout(false);
			this.pnlNPreset.PerformLayout();
			this.pnlNMaxKeyint.ResumeLayout(false);
			this.pnlNMaxKeyint.PerformLayout();
			this.pnlNQuality.ResumeLayout(false);
			this.pnlNQuality.PerformLayout();
			this.pnlStrictCBR.ResumeLayout(false);
			this.pnlStrictCBR.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).EndInit();
			this.flpStreamDelay.ResumeLayout(false);
			this.flpStreamDelay.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).EndInit();
			this.pnlNFPS.ResumeLayout(false);
			this.pnlNFPS.PerformLayout();
			this.grpNetworkConnection.ResumeLayout(false);
			this.grpNetworkConnection.PerformLayout();
			this.flpMultitrack.ResumeLayout(false);
			this.flpMultitrack.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public static string ServiceName = "Vimeo";
		/// <summary>
		/// Copies ServiceName's value once, when the type is initialized. Assigning ServiceName
		/// later does not change MenuName.
		/// </summary>
		public static string MenuName = ServiceName;
		public static Bitmap ServiceIcon = Vimeo.Properties.Resources.icon_16x16;
		
		private IContainer components = null;
		private LinkLabelEx lnkUsername;
		private Button btnSetStreamInfo;
	}
}
