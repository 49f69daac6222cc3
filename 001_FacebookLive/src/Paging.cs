/*
 * Paging data from list replies: a cursor pair plus the next-page URL.
 */
namespace FacebookLive
{
    public class Paging : IPaging
    {
        public Cursors cursors { get; set; }
        public string next { get; set; }
    }

    public class Cursors
    {
        public string before;
        public string after;
    }
}
