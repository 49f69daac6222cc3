using System.Collections.Generic;

namespace FacebookLive
{
    /// <summary>
    /// Where a live video is posted. Its values are saved with the channel ("owner|target|value"); 1 and 5 are
    /// not used because saved values 1 and 5 are read as events (older saves).
    /// </summary>
    public enum PostOnEnum
    {
        USER_WALL = 0,
        PAGE_WALL = 2,
        GROUP_WALL = 3,
        EVENT = 4,
        UNKNONWN = -1,
    }

    /// <summary>
    /// The paging of a Graph list: its cursors and the address of the next batch.
    /// </summary>
    public interface IPaging
    {
        Cursors cursors { get; set; }
        string next { get; set; }
    }

    /// <summary>
    /// One batch of a Graph list.
    /// </summary>
    public interface IHasPaging<T>
    {
        List<T> data { get; set; }
        Paging paging { get; set; }
    }

    /// <summary>
    /// The host's storage id of a signed-in account.
    /// </summary>
    public class StorageIdObj
    {
        public string userId;
        public string username;
    }
}
