// Stand-in for the host application's main window: the list of loaded add-ins.
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework.Classes;

namespace Host
{
	public class HostForm : Form
	{
		readonly ListView addinList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

		public HostForm(AddinLibraryList addins)
		{
			Text = "Host";
			Width = 640;
			Height = 400;
			addinList.Columns.Add("Menu name", 200);
			addinList.Columns.Add("File", 260);
			addinList.Columns.Add("Version", 120);
			foreach (var lib in addins)
				addinList.Items.Add(new ListViewItem(new[] { lib.DescriptiveName, lib.Name, lib.Version }) { Tag = lib });
			Controls.Add(addinList);
		}
	}
}
