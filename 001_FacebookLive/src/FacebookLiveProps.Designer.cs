using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using QuameLix.ControlLibrary;
using FacebookLive.ApiBase;
using BriviRa.Quamelix.AddinFramework;

namespace FacebookLive
{
    public partial class FacebookLiveProps
    {
        private System.ComponentModel.IContainer components = null;
        public PictureBox pbAuthHelp;
        protected System.Windows.Forms.Label lblLiveVideoPostOn;
        protected System.Windows.Forms.Label lblLiveVideoPostTo;

        protected override void Dispose(bool disposing)
        {
            btnManageScheduledLiveVideos.Click -= new System.EventHandler(btnManageScheduledLiveVideos_Click);
            cboStreamChannel.SelectedIndexChanged -= new System.EventHandler(cboStreamChannel_SelectedIndexChanged);
            cboLiveVideoPostOn.SelectedIndexChanged -= new System.EventHandler(cboLiveVideoPostOn_SelectedIndexChanged);
            pbExtra.MouseEnter -= new System.EventHandler(pbExtra_MouseEnter);
            pbExtra.MouseLeave -= new System.EventHandler(pbExtra_MouseLeave);
            pbExtra.MouseMove -= new System.Windows.Forms.MouseEventHandler(pbExtra_MouseMove);
            btnEasySetup.Click -= new System.EventHandler(btnEasySetup_Click);
            rbAuthStreamKey.CheckedChanged -= new System.EventHandler(rbAuthToken_CheckedChanged);
            rbAuthToken.CheckedChanged -= new System.EventHandler(rbAuthToken_CheckedChanged);
            btnBwTest.Click -= _btnTestBwClickHandler;
            txtStreamName.Enter -= new System.EventHandler(txtStreamName_Enter);
            txtStreamName.Leave -= new System.EventHandler(txtStreamName_Leave);
            lnkGetStreamKey.LinkClicked -= new System.Windows.Forms.LinkLabelLinkClickedEventHandler(lnkGetStreamKey_LinkClicked);
            pbAuthHelp.Click -= new System.EventHandler(pbAuthHelp_Click);
            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Image = null;
            }
            if (pbExtra.Image != null)
            {
                pbExtra.Image.Dispose();
                pbExtra.Image = null;
            }
            btnSetStreamInfo.Click -= new System.EventHandler(btnSetStreamInfo_Click);
            flpStreamInfo.SizeChanged -= new System.EventHandler(flpStreamInfo_SizeChanged);
            StreamAuth = null;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblLiveVideoPostOn = new System.Windows.Forms.Label();
            this.lblLiveVideoPostTo = new System.Windows.Forms.Label();
            this.cboLiveVideoPostOn = new System.Windows.Forms.ComboBox();
            this.pbExtra = new System.Windows.Forms.PictureBox();
            this.btnManageScheduledLiveVideos = new System.Windows.Forms.Button();
            this.lnkUsername = new QuameLix.ControlLibrary.LinkLabelEx();
            this.btnEasySetup = new System.Windows.Forms.Button();
            this.cefWizard = new CefWizard();
            this.rbAuthStreamKey = new System.Windows.Forms.RadioButton();
            this.rbAuthToken = new System.Windows.Forms.RadioButton();
            this.lblCredentialType = new System.Windows.Forms.Label();
            this.cboServer = new System.Windows.Forms.ComboBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.btnBwTest = new System.Windows.Forms.Button();
            this.lnkGetStreamKey = new QuameLix.ControlLibrary.LinkLabelEx();
            this.pbAuthHelp = new System.Windows.Forms.PictureBox();
            this.flpCredentialTypes = new System.Windows.Forms.FlowLayoutPanel();
            this.lblPersistentStreamKeyInfo = new System.Windows.Forms.Label();
            this.flpVideoEncoding = new System.Windows.Forms.FlowLayoutPanel();
            this.lblVideoEncoding2 = new System.Windows.Forms.Label();
            this.tlpPersistentStreamKeyInfo = new System.Windows.Forms.TableLayoutPanel();
            this.btnSetStreamInfo = new System.Windows.Forms.Button();
            this.flpStreamInfo = new System.Windows.Forms.FlowLayoutPanel();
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
            ((System.ComponentModel.ISupportInitialize)(this.pbExtra)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbAuthHelp)).BeginInit();
            this.flpCredentialTypes.SuspendLayout();
            this.flpVideoEncoding.SuspendLayout();
            this.tlpPersistentStreamKeyInfo.SuspendLayout();
            this.flpStreamInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpChannelCustom
            // 
            this.grpChannelCustom.Controls.Add(this.tlpPersistentStreamKeyInfo);
            this.grpChannelCustom.Controls.Add(this.lnkGetStreamKey);
            this.grpChannelCustom.Controls.Add(this.lblServer);
            this.grpChannelCustom.Controls.Add(this.cboServer);
            this.grpChannelCustom.Location = new System.Drawing.Point(75, 51);
            this.grpChannelCustom.Margin = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Padding = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Size = new System.Drawing.Size(513, 129);
            // 
            // grpChannelCustom.Controls
            // 
            this.grpChannelCustom.Controls.SetChildIndex(this.txtRtmpUrl, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblRtmpUrl, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblLink, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.txtLink, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblDescription, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblName, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblStreamName, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblFlashUserAgent2, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.cboFlashUserAgent2, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.txtName, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblChannelCustom, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.txtStreamName, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.cboServer, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lblServer, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.lnkGetStreamKey, 0);
            this.grpChannelCustom.Controls.SetChildIndex(this.tlpPersistentStreamKeyInfo, 0);
            // 
            // txtName
            // 
            this.txtName.Enabled = false;
            this.txtName.Location = new System.Drawing.Point(67, 2);
            this.txtName.Size = new System.Drawing.Size(444, 21);
            // 
            // cboFlashUserAgent2
            // 
            this.cboFlashUserAgent2.Margin = new System.Windows.Forms.Padding(2);
            // 
            // lblStreamName
            // 
            this.lblStreamName.Location = new System.Drawing.Point(1, 50);
            this.lblStreamName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamName.Size = new System.Drawing.Size(65, 21);
            this.lblStreamName.TabIndex = 4;
            this.lblStreamName.Text = "Stream Key";
            // 
            // lblName
            // 
            this.lblName.Enabled = false;
            this.lblName.Location = new System.Drawing.Point(1, 2);
            this.lblName.Size = new System.Drawing.Size(65, 21);
            // 
            // lblDescription
            // 
            this.lblDescription.Location = new System.Drawing.Point(5, -20);
            // 
            // txtLink
            // 
            this.txtLink.Location = new System.Drawing.Point(79, -20);
            this.txtLink.Margin = new System.Windows.Forms.Padding(5);
            this.txtLink.Size = new System.Drawing.Size(435, 20);
            // 
            // txtDescription
            // 
            this.txtDescription.Location = new System.Drawing.Point(79, 66);
            this.txtDescription.Visible = false;
            // 
            // lblLink
            // 
            this.lblLink.Location = new System.Drawing.Point(5, -20);
            // 
            // lblRtmpUrl
            // 
            this.lblRtmpUrl.Location = new System.Drawing.Point(5, -20);
            // 
            // txtStreamName
            // 
            this.txtStreamName.Location = new System.Drawing.Point(67, 50);
            this.txtStreamName.Margin = new System.Windows.Forms.Padding(5);
            this.txtStreamName.Size = new System.Drawing.Size(444, 21);
            this.txtStreamName.TabIndex = 5;
            // 
            // txtRtmpUrl
            // 
            this.txtRtmpUrl.Enabled = false;
            this.txtRtmpUrl.Location = new System.Drawing.Point(79, -20);
            this.txtRtmpUrl.Margin = new System.Windows.Forms.Padding(5);
            this.txtRtmpUrl.Size = new System.Drawing.Size(435, 20);
            // 
            // lblChannelCustom
            // 
            this.lblChannelCustom.Enabled = false;
            this.lblChannelCustom.Location = new System.Drawing.Point(5, -13);
            // 
            // lblIngest
            // 
            this.lblIngest.Location = new System.Drawing.Point(7, -18);
            this.lblIngest.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblIngest.Visible = false;
            // 
            // cboIngest
            // 
            this.cboIngest.Location = new System.Drawing.Point(0, 0);
            this.cboIngest.Margin = new System.Windows.Forms.Padding(4);
            this.cboIngest.Size = new System.Drawing.Size(0, 21);
            // 
            // grpChannel
            // 
            this.grpChannel.Controls.Add(this.flpStreamInfo);
            this.grpChannel.Controls.Add(this.lnkUsername);
            this.grpChannel.Controls.Add(this.flpCredentialTypes);
            this.grpChannel.Controls.Add(this.lblCredentialType);
            this.grpChannel.Controls.Add(this.cboLiveVideoPostOn);
            this.grpChannel.Controls.Add(this.lblLiveVideoPostOn);
            this.grpChannel.Controls.Add(this.txtDescription);
            this.grpChannel.Controls.Add(this.lblLiveVideoPostTo);
            this.grpChannel.Margin = new System.Windows.Forms.Padding(0);
            this.grpChannel.Padding = new System.Windows.Forms.Padding(5);
            this.grpChannel.Size = new System.Drawing.Size(519, 147);
            // 
            // grpChannel.Controls
            // 
            this.grpChannel.Controls.SetChildIndex(this.lblLiveVideoPostTo, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtDescription, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLiveVideoPostOn, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboLiveVideoPostOn, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtPassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLivePassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.pnlBwTest, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblCredentialType, 0);
            this.grpChannel.Controls.SetChildIndex(this.flpCredentialTypes, 0);
            this.grpChannel.Controls.SetChildIndex(this.lnkUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLiveUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.flpStreamInfo, 0);
            // 
            // chkRecordStream
            // 
            this.chkRecordStream.Location = new System.Drawing.Point(71, 374);
            this.chkRecordStream.Margin = new System.Windows.Forms.Padding(5);
            this.chkRecordStream.TabIndex = 23;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(517, 482);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(5);
            this.btnCancel.TabIndex = 29;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(436, 482);
            this.btnOK.Margin = new System.Windows.Forms.Padding(5);
            this.btnOK.TabIndex = 28;
            // 
            // lblStreamChannel
            // 
            this.lblStreamChannel.Location = new System.Drawing.Point(0, 0);
            this.lblStreamChannel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamChannel.Size = new System.Drawing.Size(62, 19);
            this.lblStreamChannel.TabIndex = 3;
            this.lblStreamChannel.Text = "";
            this.lblStreamChannel.Visible = false;
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(71, 20);
            this.txtUsername.Margin = new System.Windows.Forms.Padding(5);
            this.txtUsername.ReadOnly = true;
            this.txtUsername.Size = new System.Drawing.Size(0, 0);
            this.txtUsername.Visible = false;
            // 
            // lblLiveUsername
            // 
            this.lblLiveUsername.Location = new System.Drawing.Point(5, 41);
            this.lblLiveUsername.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLiveUsername.Size = new System.Drawing.Size(65, 21);
            this.lblLiveUsername.TabIndex = 3;
            this.lblLiveUsername.Text = "Username";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(71, 267);
            this.txtPassword.Margin = new System.Windows.Forms.Padding(5);
            this.txtPassword.Size = new System.Drawing.Size(561, 20);
            this.txtPassword.Visible = false;
            // 
            // lblLivePassword
            // 
            this.lblLivePassword.Location = new System.Drawing.Point(7, 268);
            this.lblLivePassword.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLivePassword.Visible = false;
            // 
            // cboStreamChannel
            // 
            this.cboStreamChannel.FormattingEnabled = true;
            this.cboStreamChannel.Location = new System.Drawing.Point(71, 89);
            this.cboStreamChannel.Size = new System.Drawing.Size(444, 21);
            this.cboStreamChannel.TabIndex = 8;
            this.cboStreamChannel.SelectedIndexChanged += new System.EventHandler(this.cboStreamChannel_SelectedIndexChanged);
            // 
            // grpVideoEncoding
            // 
            this.grpVideoEncoding.Controls.Add(this.flpVideoEncoding);
            this.grpVideoEncoding.Location = new System.Drawing.Point(71, 165);
            this.grpVideoEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpVideoEncoding.Padding = new System.Windows.Forms.Padding(5);
            this.grpVideoEncoding.TabIndex = 1;
            // 
            // grpVideoEncoding.Controls
            // 
            this.grpVideoEncoding.Controls.SetChildIndex(this.cboCodec1, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblNCodec, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblNMaxBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.numMaxBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblQMode, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.cboMode, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.txtnumBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlStrictCBR, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNQuality, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNMaxKeyint, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNPreset, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNResolution, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNBuffer, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNExtra, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNConfigure, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblVideoEncoding, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.numMaxBitrate2, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNFPS, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.flpVideoEncoding, 0);
            // 
            // grpAudioEncoding
            // 
            this.grpAudioEncoding.Location = new System.Drawing.Point(71, 266);
            this.grpAudioEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpAudioEncoding.Padding = new System.Windows.Forms.Padding(5);
            this.grpAudioEncoding.TabIndex = 2;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::FacebookLive.Properties.Resources.fblive_128_1;
            this.pictureBox1.Location = new System.Drawing.Point(3, 9);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Size = new System.Drawing.Size(62, 65);
            // 
            // lnkSignUpHere
            // 
            this.lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 34);
            this.lnkSignUpHere.Location = new System.Drawing.Point(71, 442);
            this.lnkSignUpHere.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.lnkSignUpHere.Size = new System.Drawing.Size(186, 13);
            this.lnkSignUpHere.TabIndex = 25;
            this.lnkSignUpHere.Tag = "https://www.facebook.com/";
            this.lnkSignUpHere.Text = "No Facebook account? Sign up here.";
            // 
            // pnlBwTest
            // 
            this.pnlBwTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.pnlBwTest.AutoSize = true;
            this.pnlBwTest.Location = new System.Drawing.Point(265, 116);
            this.pnlBwTest.Size = new System.Drawing.Size(86, 23);
            this.pnlBwTest.TabIndex = 11;
            // 
            // lblTestBW
            // 
            this.lblTestBW.AutoSize = true;
            this.lblTestBW.Margin = new System.Windows.Forms.Padding(0);
            this.lblTestBW.MinimumSize = new System.Drawing.Size(86, 23);
            this.lblTestBW.Padding = new System.Windows.Forms.Padding(3);
            this.lblTestBW.Size = new System.Drawing.Size(86, 23);
            // 
            // txtnumBitrate
            // 
            this.txtnumBitrate.Margin = new System.Windows.Forms.Padding(4);
            // 
            // cboMode
            // 
            this.cboMode.Margin = new System.Windows.Forms.Padding(2);
            this.cboMode.TabIndex = 14;
            // 
            // lblQMode
            // 
            this.lblQMode.TabIndex = 13;
            // 
            // lblNMaxBitrate
            // 
            this.lblNMaxBitrate.TabIndex = 11;
            // 
            // lblNCodec
            // 
            this.lblNCodec.TabIndex = 9;
            // 
            // cboAudioCodec
            // 
            this.cboAudioCodec.Margin = new System.Windows.Forms.Padding(2);
            this.cboAudioCodec.TabIndex = 16;
            // 
            // lblNACodec
            // 
            this.lblNACodec.TabIndex = 15;
            // 
            // cboAudioBitrate
            // 
            this.cboAudioBitrate.Margin = new System.Windows.Forms.Padding(2);
            this.cboAudioBitrate.TabIndex = 18;
            // 
            // cboAudioFormat
            // 
            this.cboAudioFormat.Margin = new System.Windows.Forms.Padding(2);
            this.cboAudioFormat.TabIndex = 20;
            // 
            // lblNAudioBitrate
            // 
            this.lblNAudioBitrate.TabIndex = 17;
            // 
            // lblNAudioFormat
            // 
            this.lblNAudioFormat.TabIndex = 19;
            // 
            // pnlMainBorder
            // 
            this.pnlMainBorder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMainBorder.Margin = new System.Windows.Forms.Padding(5);
            this.pnlMainBorder.Size = new System.Drawing.Size(525, 360);
            // 
            // numMaxBitrate
            // 
            this.numMaxBitrate.Margin = new System.Windows.Forms.Padding(5);
            // 
            // lblVideoEncoding
            // 
            this.lblVideoEncoding.Location = new System.Drawing.Point(5, 0);
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(474, 374);
            this.lblVersion.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            // 
            // numMaxBitrate2
            // 
            this.numMaxBitrate2.Margin = new System.Windows.Forms.Padding(5);
            this.numMaxBitrate2.TabIndex = 12;
            // 
            // cboCodec1
            // 
            this.cboCodec1.Margin = new System.Windows.Forms.Padding(2);
            this.cboCodec1.TabIndex = 10;
            // 
            // flpStreamDelay
            // 
            this.flpStreamDelay.Location = new System.Drawing.Point(68, 414);
            this.flpStreamDelay.Margin = new System.Windows.Forms.Padding(5);
            this.flpStreamDelay.TabIndex = 24;
            // 
            // grpNetworkConnection
            // 
            this.grpNetworkConnection.Location = new System.Drawing.Point(71, 320);
            this.grpNetworkConnection.Margin = new System.Windows.Forms.Padding(5);
            this.grpNetworkConnection.Padding = new System.Windows.Forms.Padding(5);
            this.grpNetworkConnection.TabIndex = 3;
            // 
            // cboAdapter
            // 
            this.cboAdapter.Margin = new System.Windows.Forms.Padding(2);
            this.cboAdapter.TabIndex = 22;
            // 
            // lblAdapter
            // 
            this.lblAdapter.TabIndex = 21;
            // 
            // btnDeleteChannel
            // 
            this.btnDeleteChannel.Location = new System.Drawing.Point(70, 482);
            this.btnDeleteChannel.Margin = new System.Windows.Forms.Padding(2);
            this.btnDeleteChannel.TabIndex = 26;
            // 
            // flpMultitrack
            // 
            this.flpMultitrack.Location = new System.Drawing.Point(89, 395);
            // 
            // lblLiveVideoPostOn
            // 
            this.lblLiveVideoPostOn.BackColor = System.Drawing.Color.Black;
            this.lblLiveVideoPostOn.ForeColor = System.Drawing.Color.White;
            this.lblLiveVideoPostOn.Location = new System.Drawing.Point(5, 64);
            this.lblLiveVideoPostOn.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLiveVideoPostOn.Name = "lblLiveVideoPostOn";
            this.lblLiveVideoPostOn.Size = new System.Drawing.Size(65, 21);
            this.lblLiveVideoPostOn.TabIndex = 5;
            this.lblLiveVideoPostOn.Text = "Post On";
            this.lblLiveVideoPostOn.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblLiveVideoPostTo
            // 
            this.lblLiveVideoPostTo.BackColor = System.Drawing.Color.Black;
            this.lblLiveVideoPostTo.ForeColor = System.Drawing.Color.White;
            this.lblLiveVideoPostTo.Location = new System.Drawing.Point(5, 88);
            this.lblLiveVideoPostTo.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLiveVideoPostTo.Name = "lblLiveVideoPostTo";
            this.lblLiveVideoPostTo.Size = new System.Drawing.Size(65, 21);
            this.lblLiveVideoPostTo.TabIndex = 7;
            this.lblLiveVideoPostTo.Text = "Post As";
            this.lblLiveVideoPostTo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cboLiveVideoPostOn
            // 
            this.cboLiveVideoPostOn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLiveVideoPostOn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboLiveVideoPostOn.FormattingEnabled = true;
            this.cboLiveVideoPostOn.Location = new System.Drawing.Point(71, 65);
            this.cboLiveVideoPostOn.Name = "cboLiveVideoPostOn";
            this.cboLiveVideoPostOn.Size = new System.Drawing.Size(444, 21);
            this.cboLiveVideoPostOn.TabIndex = 6;
            this.cboLiveVideoPostOn.SelectedIndexChanged += new System.EventHandler(this.cboLiveVideoPostOn_SelectedIndexChanged);
            // 
            // pbExtra
            // 
            this.pbExtra.Image = global::FacebookLive.Properties.Resources.icon_questionmark;
            this.pbExtra.Location = new System.Drawing.Point(88, 2);
            this.pbExtra.Margin = new System.Windows.Forms.Padding(0, 0, 4, 3);
            this.pbExtra.Name = "pbExtra";
            this.pbExtra.Size = new System.Drawing.Size(12, 12);
            this.pbExtra.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbExtra.TabIndex = 78;
            this.pbExtra.TabStop = false;
            this.pbExtra.MouseEnter += new System.EventHandler(this.pbExtra_MouseEnter);
            this.pbExtra.MouseLeave += new System.EventHandler(this.pbExtra_MouseLeave);
            this.pbExtra.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbExtra_MouseMove);
            // 
            // btnManageScheduledLiveVideos
            // 
            this.btnManageScheduledLiveVideos.AutoSize = true;
            this.btnManageScheduledLiveVideos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnManageScheduledLiveVideos.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnManageScheduledLiveVideos.ForeColor = System.Drawing.Color.White;
            this.btnManageScheduledLiveVideos.Location = new System.Drawing.Point(93, 0);
            this.btnManageScheduledLiveVideos.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.btnManageScheduledLiveVideos.MaximumSize = new System.Drawing.Size(175, 23);
            this.btnManageScheduledLiveVideos.Name = "btnManageScheduledLiveVideos";
            this.btnManageScheduledLiveVideos.Size = new System.Drawing.Size(161, 23);
            this.btnManageScheduledLiveVideos.TabIndex = 10;
            this.btnManageScheduledLiveVideos.Text = "Manage scheduled live videos";
            this.btnManageScheduledLiveVideos.UseVisualStyleBackColor = false;
            this.btnManageScheduledLiveVideos.Click += new System.EventHandler(this.btnManageScheduledLiveVideos_Click);
            // 
            // lnkUsername
            // 
            this.lnkUsername.ActiveLinkColor = System.Drawing.Color.SteelBlue;
            this.lnkUsername.BackColor = System.Drawing.Color.White;
            this.lnkUsername.DisabledLinkColor = System.Drawing.Color.CornflowerBlue;
            this.lnkUsername.ForeColor = System.Drawing.Color.Black;
            this.lnkUsername.LinkArea = new System.Windows.Forms.LinkArea(12, 14);
            this.lnkUsername.LinkColor = System.Drawing.Color.SteelBlue;
            this.lnkUsername.Location = new System.Drawing.Point(71, 41);
            this.lnkUsername.Name = "lnkUsername";
            this.lnkUsername.Padding = new System.Windows.Forms.Padding(2, 4, 0, 0);
            this.lnkUsername.RawText = "Full name - <a href=\"switchAccount\">Switch account</a>";
            this.lnkUsername.Size = new System.Drawing.Size(444, 21);
            this.lnkUsername.TabIndex = 4;
            this.lnkUsername.TabStop = true;
            this.lnkUsername.Text = "Full name - Switch account";
            this.lnkUsername.UseCompatibleTextRendering = true;
            this.lnkUsername.VisitedLinkColor = System.Drawing.Color.LightSteelBlue;
            // 
            // btnEasySetup
            // 
            this.btnEasySetup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEasySetup.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnEasySetup.ForeColor = System.Drawing.Color.White;
            this.btnEasySetup.Location = new System.Drawing.Point(339, 482);
            this.btnEasySetup.Name = "btnEasySetup";
            this.btnEasySetup.Size = new System.Drawing.Size(89, 23);
            this.btnEasySetup.TabIndex = 27;
            this.btnEasySetup.Text = "Easy Setup";
            this.btnEasySetup.UseVisualStyleBackColor = false;
            this.btnEasySetup.Click += new System.EventHandler(this.btnEasySetup_Click);
            // 
            // cefWizard
            // 
            this.cefWizard.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(33)))), ((int)(((byte)(33)))));
            this.cefWizard.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cefWizard.ExternalFunctions = "js_to_c";
            this.cefWizard.Location = new System.Drawing.Point(0, 0);
            this.cefWizard.Name = "cefWizard";
            this.cefWizard.ResourceName = null;
            this.cefWizard.Size = new System.Drawing.Size(600, 514);
            this.cefWizard.TabIndex = 34;
            this.cefWizard.Url = null;
            // 
            // rbAuthStreamKey
            // 
            this.rbAuthStreamKey.AutoSize = true;
            this.rbAuthStreamKey.Location = new System.Drawing.Point(127, 6);
            this.rbAuthStreamKey.Margin = new System.Windows.Forms.Padding(5, 6, 3, 3);
            this.rbAuthStreamKey.Name = "rbAuthStreamKey";
            this.rbAuthStreamKey.Size = new System.Drawing.Size(79, 17);
            this.rbAuthStreamKey.TabIndex = 2;
            this.rbAuthStreamKey.TabStop = true;
            this.rbAuthStreamKey.Text = "Stream Key";
            this.rbAuthStreamKey.UseVisualStyleBackColor = true;
            this.rbAuthStreamKey.CheckedChanged += new System.EventHandler(this.rbAuthStreamKey_CheckedChanged);
            // 
            // rbAuthToken
            // 
            this.rbAuthToken.AutoSize = true;
            this.rbAuthToken.Location = new System.Drawing.Point(0, 6);
            this.rbAuthToken.Margin = new System.Windows.Forms.Padding(0, 6, 3, 3);
            this.rbAuthToken.Name = "rbAuthToken";
            this.rbAuthToken.Size = new System.Drawing.Size(119, 17);
            this.rbAuthToken.TabIndex = 1;
            this.rbAuthToken.Text = "Web Authentication";
            this.rbAuthToken.UseVisualStyleBackColor = true;
            this.rbAuthToken.CheckedChanged += new System.EventHandler(this.rbAuthToken_CheckedChanged);
            // 
            // lblCredentialType
            // 
            this.lblCredentialType.BackColor = System.Drawing.Color.Black;
            this.lblCredentialType.ForeColor = System.Drawing.Color.White;
            this.lblCredentialType.Location = new System.Drawing.Point(5, 17);
            this.lblCredentialType.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblCredentialType.Name = "lblCredentialType";
            this.lblCredentialType.Size = new System.Drawing.Size(65, 21);
            this.lblCredentialType.TabIndex = 0;
            this.lblCredentialType.Text = "Credentials";
            this.lblCredentialType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cboServer
            // 
            this.cboServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboServer.FormattingEnabled = true;
            this.cboServer.Location = new System.Drawing.Point(67, 26);
            this.cboServer.Name = "cboServer";
            this.cboServer.Size = new System.Drawing.Size(445, 21);
            this.cboServer.TabIndex = 3;
            // 
            // lblServer
            // 
            this.lblServer.BackColor = System.Drawing.Color.Black;
            this.lblServer.ForeColor = System.Drawing.Color.White;
            this.lblServer.Location = new System.Drawing.Point(1, 26);
            this.lblServer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(65, 21);
            this.lblServer.TabIndex = 2;
            this.lblServer.Text = "Server";
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnBwTest
            // 
            this.btnBwTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBwTest.AutoSize = true;
            this.btnBwTest.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnBwTest.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnBwTest.ForeColor = System.Drawing.Color.White;
            this.btnBwTest.Location = new System.Drawing.Point(419, 0);
            this.btnBwTest.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.btnBwTest.Name = "btnBwTest";
            this.btnBwTest.Size = new System.Drawing.Size(90, 23);
            this.btnBwTest.TabIndex = 7;
            this.btnBwTest.Text = "Test bandwidth";
            this.btnBwTest.UseVisualStyleBackColor = false;
            // 
            // lnkGetStreamKey
            // 
            this.lnkGetStreamKey.ActiveLinkColor = System.Drawing.Color.SteelBlue;
            this.lnkGetStreamKey.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkGetStreamKey.BackColor = System.Drawing.SystemColors.Window;
            this.lnkGetStreamKey.DisabledLinkColor = System.Drawing.Color.CornflowerBlue;
            this.lnkGetStreamKey.ForeColor = System.Drawing.Color.SteelBlue;
            this.lnkGetStreamKey.LinkArea = new System.Windows.Forms.LinkArea(0, 14);
            this.lnkGetStreamKey.LinkColor = System.Drawing.Color.SteelBlue;
            this.lnkGetStreamKey.Location = new System.Drawing.Point(361, 50);
            this.lnkGetStreamKey.Name = "lnkGetStreamKey";
            this.lnkGetStreamKey.RawText = "<a href=\"https://links.example/bc/ei2jg0\">Get stream key</a>";
            this.lnkGetStreamKey.Size = new System.Drawing.Size(149, 21);
            this.lnkGetStreamKey.TabIndex = 4;
            this.lnkGetStreamKey.TabStop = true;
            this.lnkGetStreamKey.Text = "Get stream key";
            this.lnkGetStreamKey.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lnkGetStreamKey.VisitedLinkColor = System.Drawing.Color.DarkSlateBlue;
            this.lnkGetStreamKey.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkGetStreamKey_LinkClicked);
            // 
            // pbAuthHelp
            // 
            this.pbAuthHelp.Image = global::FacebookLive.Properties.Resources.icon_questionmark;
            this.pbAuthHelp.Location = new System.Drawing.Point(212, 8);
            this.pbAuthHelp.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.pbAuthHelp.Name = "pbAuthHelp";
            this.pbAuthHelp.Size = new System.Drawing.Size(12, 12);
            this.pbAuthHelp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbAuthHelp.TabIndex = 56;
            this.pbAuthHelp.TabStop = false;
            this.pbAuthHelp.Click += new System.EventHandler(this.pbAuthHelp_Click);
            // 
            // flpCredentialTypes
            // 
            this.flpCredentialTypes.BackColor = System.Drawing.Color.Transparent;
            this.flpCredentialTypes.Controls.Add(this.rbAuthToken);
            this.flpCredentialTypes.Controls.Add(this.rbAuthStreamKey);
            this.flpCredentialTypes.Controls.Add(this.pbAuthHelp);
            this.flpCredentialTypes.Location = new System.Drawing.Point(71, 13);
            this.flpCredentialTypes.Name = "flpCredentialTypes";
            this.flpCredentialTypes.Size = new System.Drawing.Size(443, 24);
            this.flpCredentialTypes.TabIndex = 57;
            // 
            // lblPersistentStreamKeyInfo
            // 
            this.lblPersistentStreamKeyInfo.Location = new System.Drawing.Point(0, 0);
            this.lblPersistentStreamKeyInfo.Margin = new System.Windows.Forms.Padding(0);
            this.lblPersistentStreamKeyInfo.Name = "lblPersistentStreamKeyInfo";
            this.lblPersistentStreamKeyInfo.Size = new System.Drawing.Size(405, 40);
            this.lblPersistentStreamKeyInfo.TabIndex = 6;
            this.lblPersistentStreamKeyInfo.Text = "Enable PERSISTENT STREAM KEY on your Facebook Live Producer page to avoid updating" +
    " your stream settings every time.";
            // 
            // flpVideoEncoding
            // 
            this.flpVideoEncoding.AutoSize = true;
            this.flpVideoEncoding.Controls.Add(this.lblVideoEncoding2);
            this.flpVideoEncoding.Controls.Add(this.pbExtra);
            this.flpVideoEncoding.Location = new System.Drawing.Point(6, -3);
            this.flpVideoEncoding.Name = "flpVideoEncoding";
            this.flpVideoEncoding.Padding = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this.flpVideoEncoding.Size = new System.Drawing.Size(107, 19);
            this.flpVideoEncoding.TabIndex = 35;
            // 
            // lblVideoEncoding2
            // 
            this.lblVideoEncoding2.AutoSize = true;
            this.lblVideoEncoding2.Location = new System.Drawing.Point(3, 2);
            this.lblVideoEncoding2.Name = "lblVideoEncoding2";
            this.lblVideoEncoding2.Size = new System.Drawing.Size(82, 13);
            this.lblVideoEncoding2.TabIndex = 79;
            this.lblVideoEncoding2.Text = "Video Encoding";
            // 
            // tlpPersistentStreamKeyInfo
            // 
            this.tlpPersistentStreamKeyInfo.BackColor = System.Drawing.Color.Transparent;
            this.tlpPersistentStreamKeyInfo.ColumnCount = 2;
            this.tlpPersistentStreamKeyInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPersistentStreamKeyInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpPersistentStreamKeyInfo.Controls.Add(this.lblPersistentStreamKeyInfo, 0, 0);
            this.tlpPersistentStreamKeyInfo.Controls.Add(this.btnBwTest, 1, 0);
            this.tlpPersistentStreamKeyInfo.Location = new System.Drawing.Point(1, 76);
            this.tlpPersistentStreamKeyInfo.Margin = new System.Windows.Forms.Padding(2, 3, 3, 3);
            this.tlpPersistentStreamKeyInfo.Name = "tlpPersistentStreamKeyInfo";
            this.tlpPersistentStreamKeyInfo.Padding = new System.Windows.Forms.Padding(0, 0, 1, 0);
            this.tlpPersistentStreamKeyInfo.RowCount = 1;
            this.tlpPersistentStreamKeyInfo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPersistentStreamKeyInfo.Size = new System.Drawing.Size(513, 40);
            this.tlpPersistentStreamKeyInfo.TabIndex = 51;
            // 
            // btnSetStreamInfo
            // 
            this.btnSetStreamInfo.AutoSize = true;
            this.btnSetStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnSetStreamInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnSetStreamInfo.ForeColor = System.Drawing.Color.White;
            this.btnSetStreamInfo.Location = new System.Drawing.Point(0, 0);
            this.btnSetStreamInfo.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            this.btnSetStreamInfo.Name = "btnSetStreamInfo";
            this.btnSetStreamInfo.Size = new System.Drawing.Size(87, 23);
            this.btnSetStreamInfo.TabIndex = 9;
            this.btnSetStreamInfo.Text = "Set stream info";
            this.btnSetStreamInfo.UseVisualStyleBackColor = false;
            this.btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
            // 
            // flpStreamInfo
            // 
            this.flpStreamInfo.AutoSize = true;
            this.flpStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpStreamInfo.Controls.Add(this.btnSetStreamInfo);
            this.flpStreamInfo.Controls.Add(this.btnManageScheduledLiveVideos);
            this.flpStreamInfo.Location = new System.Drawing.Point(5, 116);
            this.flpStreamInfo.Margin = new System.Windows.Forms.Padding(0);
            this.flpStreamInfo.Name = "flpStreamInfo";
            this.flpStreamInfo.Size = new System.Drawing.Size(257, 26);
            this.flpStreamInfo.TabIndex = 9;
            this.flpStreamInfo.SizeChanged += new System.EventHandler(this.flpStreamInfo_SizeChanged);
            // 
            // FacebookLiveProps
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 514);
            this.Controls.Add(this.btnEasySetup);
            this.Controls.Add(this.cefWizard);
            this.Location = new System.Drawing.Point(0, 0);
            this.Margin = new System.Windows.Forms.Padding(5);
            this.MinimumSize = new System.Drawing.Size(616, 553);
            this.Name = "FacebookLiveProps";
            this.RequiresLogin = true;
            this.SelectFlashUserAgent = false;
            this.SignUpLinkText = "No Facebook account? Sign up here.";
            this.SignUpLinkUrl = "https://www.facebook.com/";
            this.Text = "Facebook Live Properties";
            // 
            // FacebookLiveProps.Controls
            // 
            this.Controls.SetChildIndex(this.pnlMainBorder, 0);
            this.Controls.SetChildIndex(this.cefWizard, 0);
            this.Controls.SetChildIndex(this.btnEasySetup, 0);
            this.Controls.SetChildIndex(this.flpMultitrack, 0);
            this.Controls.SetChildIndex(this.btnDeleteChannel, 0);
            this.Controls.SetChildIndex(this.grpNetworkConnection, 0);
            this.Controls.SetChildIndex(this.lblVersion, 0);
            this.Controls.SetChildIndex(this.pictureBox1, 0);
            this.Controls.SetChildIndex(this.chkRecordStream, 0);
            this.Controls.SetChildIndex(this.grpAudioEncoding, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.flpStreamDelay, 0);
            this.Controls.SetChildIndex(this.btnOK, 0);
            this.Controls.SetChildIndex(this.grpVideoEncoding, 0);
            this.Controls.SetChildIndex(this.lnkSignUpHere, 0);
            this.Controls.SetChildIndex(this.grpChannel, 0);
            this.Controls.SetChildIndex(this.grpChannelCustom, 0);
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
            this.pnlBwTest.PerformLayout();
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
            ((System.ComponentModel.ISupportInitialize)(this.pbExtra)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbAuthHelp)).EndInit();
            this.flpCredentialTypes.ResumeLayout(false);
            this.flpCredentialTypes.PerformLayout();
            this.flpVideoEncoding.ResumeLayout(false);
            this.flpVideoEncoding.PerformLayout();
            this.tlpPersistentStreamKeyInfo.ResumeLayout(false);
            this.tlpPersistentStreamKeyInfo.PerformLayout();
            this.flpStreamInfo.ResumeLayout(false);
            this.flpStreamInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        #region Code view content

        private ComboBox cboLiveVideoPostOn;
        private PictureBox pbExtra;
        private Button btnManageScheduledLiveVideos;
        private LinkLabelEx lnkUsername;
        private Button btnEasySetup;
        private ComboBox cboServer;
        private RadioButton rbAuthStreamKey;
        private RadioButton rbAuthToken;
        private Label lblCredentialType;
        protected System.Windows.Forms.Label lblServer;
        private Button btnBwTest;
        private LinkLabelEx lnkGetStreamKey;
        private FlowLayoutPanel flpCredentialTypes;
        private Label lblPersistentStreamKeyInfo;
        private FlowLayoutPanel flpVideoEncoding;
        private Label lblVideoEncoding2;
        private TableLayoutPanel tlpPersistentStreamKeyInfo;
        private FlowLayoutPanel flpStreamInfo;
        private Button btnSetStreamInfo;
        #endregion
    }
}
