/*
 * A modal dialog that searches games as the user types and returns the key of the chosen one. Each
 * change to the text asks parent.oauth.GetGames for a key-to-name dictionary and lists its pairs
 * by their values. OK is enabled only while a pair is selected, and GameId reads that pair's key.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DailyMotion
{
    /// <summary>The game picker shown before going live on a video of the videogames channel: the service's games found by a search (three letters or more).</summary>
    class SetGame : Form
    {
        readonly TextBox txtSearch = new TextBox { Name = "txtSearch", Location = new Point(12, 12), Width = 296 };
        readonly ListBox lstGames = new ListBox { Name = "lstGames", Location = new Point(12, 40), Size = new Size(296, 150), DisplayMember = "Value" };
        /// <summary>
        /// Starts disabled. Its DialogResult of OK closes the dialog with that result when it is
        /// clicked, and AcceptButton binds Enter to it.
        /// </summary>
        readonly Button btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(152, 200), DialogResult = DialogResult.OK, Enabled = false };
        readonly Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(233, 200), DialogResult = DialogResult.Cancel };

        public SetGame(frmDailyMotion parent)
        {
            Text = parent.Text;
            ClientSize = new Size(320, 235);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            Controls.AddRange(new Control[] { txtSearch, lstGames, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            // The search runs on every keystroke, inside the event handler. A null result becomes
            // an empty list, so old matches are cleared rather than left on show.
            txtSearch.TextChanged += (s, e) => lstGames.DataSource = (parent.oauth.GetGames(txtSearch.Text) ?? new Dictionary<string, string>()).ToList();
            lstGames.SelectedIndexChanged += (s, e) => btnOK.Enabled = GameId != null;
        }

        /// <summary>The id of the game chosen.</summary>
        public string GameId
        {
            // Null when nothing is selected, which keeps btnOK disabled through the
            // SelectedIndexChanged handler.
            get { return lstGames.SelectedItem is KeyValuePair<string, string> game ? game.Key : null; }
        }
    }
}
