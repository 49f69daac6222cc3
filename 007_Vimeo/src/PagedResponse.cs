/*
 * Generic paged reply shape binding page counters, paging links and a data list by name from JSON,
 * plus a "Name (Id)" formatter for VimeoDotNet users.
 */
using System.Collections.Generic;

namespace Vimeo
{
    public class PagedResponse<T> : Response, IHasPaging<T>
    {
        public int total {get;set;}
        public int page {get;set;}
        public int per_page {get;set;}
        public Paging paging {get;set;}
        public List<T> data { get; set; }
    }

    public class Paging : IPaging
    {
        public string next {get;set;}
        public string previous {get;set;}
        public string first {get;set;}
        public string last { get; set; }
    }

    public static class Extensions
    {
        public static string GetUsername(this VimeoDotNet.Models.User user)
        {
            return $"{user.Name} ({user.Id})";
        }
    }
}
