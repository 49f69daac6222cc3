/*
 * Holds place search results, each a search hit that may carry a linked page. The list wrapper
 * keeps the JSON list reference, or an empty list when the reply has none. Both mappers throw
 * ArgumentException for a null or failed reply.
 */
using FacebookLive.ApiBase;
using System.Collections.Generic;

namespace FacebookLive
{
    public class FacebookPlaceSearchResults
    {
        public List<FacebookPlaceSearchResult> data;

        public static FacebookPlaceSearchResults FromJsonToken(FacebookPlaceSearchResultsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookPlaceSearchResults
            {
                data = (json.data != null) ? json.data : new List<FacebookPlaceSearchResult>()
            };
        }
    }

    public class FacebookPlaceSearchResultsJson : Response
    {
        public List<FacebookPlaceSearchResult> data;
    }

    public class FacebookPlaceSearchResult : FacebookSearchResult
    {
        public FacebookSearchResult page { get; set; }

        public static FacebookPlaceSearchResult FromJsonToken(FacebookPlaceSearchResultJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            // Copies id and name and rebuilds a linked page as a plain FacebookSearchResult; a
            // missing page stays null rather than becoming an empty result.
            return new FacebookPlaceSearchResult
            {
                id = json.id,
                name = json.name,
                page = (json.page == null) ? null :
                    new FacebookSearchResult { id = json.page.id, name = json.page.name }
            };
        }
    }

    public class FacebookPlaceSearchResultJson : FacebookSearchResultJson
    {
        public FacebookSearchResultJson page { get; set; }
    }
}
