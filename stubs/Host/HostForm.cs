// Stand-in for the host application's main window: the loaded add-ins, the channels, and the
// actions on them (add, edit, go live, ads, stop), with the live stream's address, key, share link and
// monitor figures, and the host's log.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework.Classes;

namespace Host
{
	public class HostForm : Form
	{
		readonly ListView addinList = new ListView { Dock = DockStyle.Top, Height = 120, View = View.Details, FullRowSelect = true, HideSelection = false, Name = "lstAddins" };
		readonly ListBox channelList = new ListBox { Dock = DockStyle.Top, Height = 90, Name = "lstChannels" };
		readonly Label liveInfo = new Label { Dock = DockStyle.Top, Height = 60, Name = "lblLive" };
		readonly ListBox log = new ListBox { Dock = DockStyle.Fill, Name = "lstLog", HorizontalScrollbar = true };
		readonly Timer figures = new Timer { Interval = 1000 };
		readonly HostSession session;
		LiveStream live;

		/// <summary>The stream started from this window, if any.</summary>
		public LiveStream Live => live;

		public HostForm(AddinLibraryList addins, HostSession session)
		{
			this.session = session;
			Text = "Host";
			Width = 760;
			Height = 560;
			addinList.SmallImageList = new ImageList();
			addinList.Columns.Add("Menu name", 200);
			addinList.Columns.Add("File", 260);
			addinList.Columns.Add("Version", 120);
			foreach (var lib in addins)
			{
				// The add-in's menu icon is the static ServiceIcon of its properties form.
				if (Program.FormTypeOf(lib)?.GetField("ServiceIcon")?.GetValue(null) is Image icon)
					addinList.SmallImageList.Images.Add(lib.Name, icon);
				addinList.Items.Add(new ListViewItem(new[] { lib.DescriptiveName, lib.Name, lib.Version }, lib.Name) { Tag = lib });
			}
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
			buttons.Controls.Add(Button("btnAdd", "Add channel", (s, e) => AddChannel()));
			buttons.Controls.Add(Button("btnEdit", "Edit", (s, e) => Selected(c => session.EditChannel(c))));
			buttons.Controls.Add(Button("btnGoLive", "Go live", (s, e) => Selected(c => GoLive(c))));
			buttons.Controls.Add(Button("btnAds", "Ads", (s, e) => { if (live != null) session.ShowAds(live); }));
			buttons.Controls.Add(Button("btnStop", "Stop", (s, e) => Stop()));
			Controls.Add(log);
			Controls.Add(liveInfo);
			Controls.Add(channelList);
			Controls.Add(buttons);
			Controls.Add(addinList);
			session.Host.Logged += line => this.BeginInvoke((Action)(() => log.Items.Add(line)));
			figures.Tick += (s, e) =>
			{
				// the host stops a stream its monitor asks to stop (e.g. at the service's time limit)
				if ((live?.Monitor as BriviRa.StreamingSdk.StreamMonitor)?.StopRequested == true)
					Stop();
				ShowLive();
			};
			figures.Start();
		}

		static Button Button(string name, string text, EventHandler click)
		{
			var button = new Button { Name = name, Text = text, AutoSize = true };
			button.Click += click;
			return button;
		}

		void AddChannel()
		{
			if (addinList.SelectedItems.Count == 0)
				return;
			var lib = (AddinLibrary)addinList.SelectedItems[0].Tag;
			var formType = Program.FormTypeOf(lib);
			if (formType != null && session.AddChannel(formType) is HostChannel entry)
				channelList.Items.Add(entry);
		}

		void Selected(Action<HostChannel> action)
		{
			if (channelList.SelectedItem is HostChannel entry)
				action(entry);
			channelList.Refresh();
		}

		public void GoLive(HostChannel entry, bool suppressPrestreamDialog = false)
		{
			if (live == null)
				live = session.GoLive(entry, suppressPrestreamDialog);
			ShowLive();
		}

		public void Stop()
		{
			if (live != null)
				session.Stop(live);
			live = null;
			ShowLive();
		}

		void ShowLive()
		{
			liveInfo.Text = live == null ? "Not live." :
				$"Live: {live.Channel}\nURL: {live.Url}   Key: {live.Args.StreamName}\nShare link: {live.Args.ShareLink}\n" +
				(live.Monitor == null ? "" : $"Viewers: {live.Monitor.Viewers} (max {live.Monitor.MaxViewers}, total {live.Monitor.TotalViewers})");
		}

		/// <summary>Adds a channel that a scripted run made to the list.</summary>
		public void ShowChannel(HostChannel entry) => channelList.Items.Add(entry);
	}
}
