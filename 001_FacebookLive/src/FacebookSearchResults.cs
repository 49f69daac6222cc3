/*
 * Maps search replies into plain id/name results. FacebookSearchResults keeps the JSON list
 * itself, not a copy, or an empty list when the reply has none, so data can be iterated without a
 * null check. Each FromJsonToken throws ArgumentException when the reply is null or unsuccessful.
 */
using FacebookLive.ApiBase;
using System.Collections.Generic;

namespace FacebookLive
{
    public class FacebookSearchResults
    {
        public List<FacebookSearchResult> data;

        public static FacebookSearchResults FromJsonToken(FacebookSearchResultsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookSearchResults
            {
                data = (json.data != null) ? json.data : new List<FacebookSearchResult>()
            };
        }
    }

    public class FacebookSearchResultsJson : Response
    {
        public List<FacebookSearchResult> data;
    }

    public class FacebookSearchResult
    {
        public string id { get; set; }
        public string name { get; set; }

        public static FacebookSearchResult FromJsonToken(FacebookSearchResultJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookSearchResult
            {
                id = json.id,
                name = json.name
            };
        }
    }

    /// <summary>
    /// Inherits the error field from Response, so a single result can be checked for failure on its
    /// own.
    /// </summary>
    public class FacebookSearchResultJson : Response
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
