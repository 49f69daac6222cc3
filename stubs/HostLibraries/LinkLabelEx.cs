// Stand-in for the host control library's link label (QuameLix.ControlLibrary.LinkLabelEx): its text is
// given with <a name='...' href='...'>...</a> anchors, each of which becomes a link of that name (its
// LinkData the href).
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuameLix.ControlLibrary
{
	public class LinkLabelEx : LinkLabel
	{
		static readonly Regex Anchor = new Regex("<a\\s*(?:name=['\"](?<name>[^'\"]*)['\"])?\\s*(?:href=['\"](?<href>[^'\"]*)['\"])?\\s*>(?<text>.*?)</a>", RegexOptions.IgnoreCase);
		string rawText;

		/// <summary>The text with its anchors; the label shows it without them, each anchor's text a link named as the anchor.</summary>
		public string RawText
		{
			get => rawText;
			set
			{
				rawText = value ?? "";
				var text = new StringBuilder();
				var links = new System.Collections.Generic.List<Link>();
				var pos = 0;
				foreach (Match m in Anchor.Matches(rawText))
				{
					text.Append(rawText, pos, m.Index - pos);
					links.Add(new Link(text.Length, m.Groups["text"].Length, m.Groups["href"].Value) { Name = m.Groups["name"].Value });
					text.Append(m.Groups["text"].Value);
					pos = m.Index + m.Length;
				}
				text.Append(rawText.Substring(pos));
				Text = text.ToString();
				Links.Clear();
				foreach (var link in links)
					Links.Add(link);
			}
		}

		/// <summary>Clicks the link of that name, as the user would; false when there is none.</summary>
		public bool PerformLinkClick(string name)
		{
			var link = Links.Cast<Link>().FirstOrDefault(l => l.Name == name);
			if (link != null)
				OnLinkClicked(new LinkLabelLinkClickedEventArgs(link));
			return link != null;
		}
	}
}
