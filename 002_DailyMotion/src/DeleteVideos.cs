/*
 * Lists key/value video entries and deletes the selected ones through the oAuthDailyMotion
 * instance on a thread-pool thread. The delete button queues DeleteSelected, which swaps the
 * buttons, disables the list, deletes each selected entry whose value is non-empty, removes it
 * from the shared list and counts it, then rebinds the list. The stop button sets a flag that ends
 * the loop after the current item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QuameLix.ControlLibrary.Extensions;

namespace DailyMotion
{
    public partial class DeleteVideos : Form
    {
        /// <summary>
        /// Shared with the caller through VideoList, so deletions here remove entries from the
        /// caller's list object.
        /// </summary>
        List<KeyValuePair<string, string>> videoList;
        oAuthDailyMotion oauth;

        internal List<KeyValuePair<string, string>> VideoList
        {
            get { return videoList; }
        }

        public DeleteVideos()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list is kept by reference, not copied, so the caller sees the entries removed by
        /// DeleteSelected.
        /// </summary>
        internal DeleteVideos(List<KeyValuePair<string, string>> videoList, oAuthDailyMotion oauth)
            : this()
        {
            this.videoList = videoList;
            this.oauth = oauth;

            SetData(videoList);
        }

        private void SetData(List<KeyValuePair<string, string>> videoList)
        {
            var bsource = new BindingSource { DataSource = videoList };

            videos.BeginUpdate();
            videos.DataSource = bsource;
            videos.EndUpdate();
        }

        private void btnDeleteSelected_Click(object sender, EventArgs e)
        {
            // Runs the deletes off the form's thread so the form stays responsive; every control
            // change in DeleteSelected goes through InvokeIfRequired.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                DeleteSelected();
            });
        }

        /// <summary>
        /// Set by the stop button on the form's thread and read by the worker loop; volatile so the
        /// loop sees the change.
        /// </summary>
        volatile bool bStopDeleting;
        /// <summary>
        /// Counts deletions across every run of DeleteSelected and is never reset.
        /// </summary>
        int deletedCount;
        internal int DeletedCount
        {
            get { return deletedCount; }
        }

        void DeleteSelected()
        {
            // The selection is read on the form's thread, before the deletes start.
            object[] selected = null;
            this.InvokeIfRequired(new Action(() => {
                btnDeleteSelected.Hide();
                btnStopDeleting.Show();
                videos.Enabled = false;
                selected = videos.SelectedItems.Cast<object>().ToArray();
            }));

            bStopDeleting = false;
            var count   = selected.Length;

            for (int i = 0; i < count; i++)
            {
                // Progress is one-based: the first of 5 items shows 1/5.
                this.InvokeIfRequired(new Action(() => { lblProgress.Text = String.Format("{0}/{1}", i + 1, count); }));

                // A default pair has a null Value, so an item that fails the cast below is skipped
                // by the empty check rather than ending the loop.
                var obj = new KeyValuePair<string, string>();

                try
                {
                    obj = (KeyValuePair<string, string>)selected[i];
                }
                catch
                {
                }

                if (!String.IsNullOrEmpty(obj.Value))
                {
                    oauth.DeleteVideoByUrl(obj.Value);
                    // Removes every entry with the same key, so duplicates of a deleted key leave
                    // the list too.
                    videoList.RemoveAll(rm => rm.Key == obj.Key);
                    deletedCount++;
                }

                // Checked after the current item, so a stop requested during item 3 of 5 still
                // finishes item 3 and leaves items 4 and 5.
                if (bStopDeleting)
                    break;
            }

            // Rebinding with a new BindingSource (on the form's thread) makes the list reflect the
            // entries removed from videoList.
            this.InvokeIfRequired(new Action(() => { 
                SetData(videoList);
                btnDeleteSelected.Show();
                btnStopDeleting.Hide();
                lblProgress.Text = "";
                videos.Enabled = true;
            }));
        }

        private void btnStopDeleting_Click(object sender, EventArgs e)
        {
            bStopDeleting = true;
        }
    }
}
