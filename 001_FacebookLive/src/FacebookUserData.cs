/*
 * Models the user-side Graph data: the user, their pages (accounts) with page access tokens,
 * groups, events, granted permissions, countries, live videos and ad-break settings. Each ...Json
 * type is what an API reply deserializes into. The matching FromJsonToken rejects a null or failed
 * reply with ArgumentException and copies the fields. Every list wrapper here except
 * FacebookPermissions substitutes an empty list when the reply has none. FacebookUser keeps the
 * paged collections; when a lookup misses, it pulls the next page through Api, appends it to the
 * stored list and advances the stored next URL, so lookups change the user's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FacebookLive.ApiBase;

namespace FacebookLive
{
    public class FacebookCountries
    {
        public List<FacebookCountry> data { get; set; }

        public static FacebookCountries FromJsonToken(FacebookCountriesJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookCountries
            {
                data = json.data ?? new List<FacebookCountry>()
            };
        }
    }

    /// <summary>
    /// Implements IResponse directly instead of deriving from Response, so failure is judged only
    /// by the error string.
    /// </summary>
    public class FacebookCountriesJson : IResponse
    {
        public List<FacebookCountry> data;

        public string error;
        public string error_description;

        public bool IsSuccessful => string.IsNullOrEmpty(this.error);

        public string ErrorMessage => this.IsSuccessful ? null : this.error_description;
    }

    public class FacebookCountry : IComparable<FacebookCountry>
    {
        public string country_code;
        public string name;
        public string supports_region;
        public string supports_city;

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Sorts by name using culture-sensitive string comparison; a null other country sorts
        /// first, so this one compares greater.
        /// </summary>
        public int CompareTo(FacebookCountry compCountry)
        {
            if (compCountry == null)
                return 1;
            return this.name.CompareTo(compCountry.name);
        }
    }

    /// <summary>
    /// A user with paged groups, events and pages. The Fetch methods append each newly fetched page
    /// to the held lists and update the held next URL. The Get lookups drive those fetches until
    /// the id is found or the pages run out, so later lookups first search the items already
    /// appended.
    /// </summary>
    public class FacebookUser
    {
        public string id;
        public string name;
        public decimal timezone;

        public FacebookGroups groups;
        public FacebookEvents events;
        public FacebookAccounts accounts;
        public FacebookFriends friends;
        public FacebookPermissions permissions;

        public static FacebookUser FromJsonToken(FacebookUserJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookUser
            {
                id = json.id,
                name = json.name,
                timezone = json.timezone,

                groups = json.groups,
                events = json.events,
                accounts = json.accounts,
                permissions = json.permissions
            };
        }

        /// <summary>
        /// Returns the page access token for a managed page, or null when the page is not found
        /// even after paging through the remaining accounts.
        /// </summary>
        public string GetTokenFromPageId(string pageId)
        {
            string accessToken = null;

            FacebookAccount page = this.GetPage(pageId);
            if (page != null)
            {
                accessToken = page.access_token;
            }

            return accessToken;
        }

        /// <summary>
        /// Searches the loaded accounts, then fetches further pages one at a time. Each round
        /// searches only the newly fetched page, because FetchNextAccounts has already appended it
        /// to accounts.data, which was searched before. Example: with pages of 25, an id on the
        /// third page costs two fetches and the loop ends there. If a fetch fails, paging is
        /// cleared so later lookups stop fetching.
        /// </summary>
        public FacebookAccount GetPage(string id)
        {
            if (this.accounts == null) return null;

            FacebookAccount account = null;

            var accList = this.accounts.data;
            while (accList != null && accList.Count > 0)
            {
                account = accList.Find((x) => x.id == id);
                if (account != null) break;

                Paging paging = this.accounts.paging;
                if (paging == null || string.IsNullOrEmpty(paging.next)) break;
                var tObj = FetchNextAccounts(paging.next);

                if (tObj == null)
                {
                    accList = null;
                    this.accounts.paging = null;
                }
                else
                {
                    accList = tObj.data;
                    // Replacing paging with the fetched page's object keeps the next URL of the
                    // newest page; a null paging there ends the loop on the next round.
                    this.accounts.paging = tObj.paging;
                }
            }

            return account;
        }

        /// <summary>
        /// Fetches one more page of accounts. An empty nextUrl falls back to the stored
        /// paging.next, and with no URL at all it returns null without making a call. Any exception
        /// from the Api call is swallowed, so failure shows up as a null return.
        /// </summary>
        public FacebookAccounts FetchNextAccounts(string nextUrl = null)
        {
            if (this.accounts == null) return null;

            Paging paging = this.accounts.paging;

            if (string.IsNullOrEmpty(nextUrl) && paging != null) nextUrl = paging.next;
            if (string.IsNullOrEmpty(nextUrl)) return null;

            FacebookAccounts accounts = null;
            try
            {
                accounts = Api.FetchNextAccounts(nextUrl);
            }
            catch
            {
            }

            if (accounts != null)
            {
                // Appending here is what lets GetPage search only the new page on each round. The
                // stored next URL becomes the new page's, or null when it has no paging.
                this.accounts.data.AddRange(accounts.data);
                this.accounts.paging.next = accounts.paging?.next;
            }

            return accounts;
        }

        /// <summary>
        /// Same append-and-advance step as FetchNextAccounts, applied to groups. Here nextUrl is
        /// passed on as given with no fallback to the stored URL, and the held groups object must
        /// already exist.
        /// </summary>
        public FacebookGroups FetchNextGroups(string nextUrl = null)
        {
            FacebookGroups groups = null;
            try
            {
                groups = Api.FetchNextGroups(nextUrl);
            }
            catch
            { }

            if (groups != null)
            {
                this.groups.data.AddRange(groups.data);
                this.groups.paging.next = groups.paging?.next;
            }

            return groups;
        }

        /// <summary>
        /// Fetches the next page of the user's events, appends it to events.data and moves
        /// events.paging.next forward; an exception from the Api call yields null.
        /// </summary>
        public FacebookEvents FetchNextUserEvents(string nextUrl)
        {
            FacebookEvents events = null;
            try
            {
                events = Api.FetchNextEvents(nextUrl);
            }
            catch
            { }

            if (events != null)
            {
                this.events.data.AddRange(events.data);
                this.events.paging.next = events.paging?.next;
            }

            return events;
        }

        /// <summary>
        /// Finds the account by id among the loaded accounts only, without paging, and hands it to
        /// the overload, which expects a non-null account with an events object.
        /// </summary>
        public FacebookEvents FetchNextPageEvents(string accountId, string nextUrl)
        {
            FacebookAccount account = this.accounts.data.Find((FacebookAccount a) => a.id == accountId);
            return this.FetchNextPageEvents(account, nextUrl);
        }

        /// <summary>
        /// Same fetch, append and advance step, applied to the given page's own event list rather
        /// than the user's.
        /// </summary>
        public FacebookEvents FetchNextPageEvents(FacebookAccount account, string nextUrl)
        {
            FacebookEvents events = null;
            try
            {
                events = Api.FetchNextEvents(nextUrl);
            }
            catch
            {
            }

            if (events != null)
            {
                account.events.data.AddRange(events.data);
                account.events.paging.next = events.paging?.next;
            }

            return events;
        }

        /// <summary>
        /// Group lookup that follows the same loop as GetPage. It searches the held groups, then
        /// fetches and searches one page at a time. It stops when the id is found, when there is no
        /// next URL, or when a fetch returns null, which also clears paging.
        /// </summary>
        internal FacebookGroup GetGroup(string id)
        {
            if (this.groups == null) return null;

            FacebookGroup group = null;

            var grouplist = this.groups.data;
            while (grouplist != null && grouplist.Count > 0)
            {
                group = grouplist.Find((x) => x.id == id);
                if (group != null) break;

                Paging paging = this.groups.paging;
                if (paging == null || string.IsNullOrEmpty(paging.next)) break;
                var tObj = FetchNextGroups(paging.next);

                if (tObj == null)
                {
                    grouplist = null;
                    this.groups.paging = null;
                }
                else
                {
                    grouplist = tObj.data;
                    this.groups.paging = tObj.paging;
                }
            }

            return group;
        }

        /// <summary>
        /// With fetchNext false, only the events already loaded are searched. Otherwise each round
        /// fetches the next page, which FetchNextUserEvents has already appended to events.data,
        /// and searches just that page. An empty first list returns null without fetching.
        /// </summary>
        public FacebookEvent GetUserEvent(string id, bool fetchNext = true)
        {
            if (this.events == null) return null;

            FacebookEvent userEvent = null;

            var list = this.events.data;
            while (list != null && list.Count != 0)
            {
                userEvent = list.Find((FacebookEvent x) => x.id == id);
                bool flag = userEvent == null && fetchNext;
                if (!flag)
                {
                    break;
                }
                Paging paging = this.events.paging;
                if (paging == null || string.IsNullOrEmpty(paging.next))
                {
                    break;
                }
                FacebookEvents tObj = this.FetchNextUserEvents(paging.next);
                if (tObj == null)
                {
                    list = null;
                    this.events.paging = null;
                }
                else
                {
                    list = tObj.data;
                    this.events.paging = tObj.paging;
                }
            }

            return userEvent;
        }

        /// <summary>
        /// Searches each page's events in account order, paging through one account's events before
        /// moving to the next, and stops at the first match. Accounts without an events object are
        /// skipped. A failed fetch clears that account's paging so it is not retried. Only the
        /// accounts already loaded are visited; no further account pages are fetched.
        /// </summary>
        public FacebookEvent GetPageEvent(string id, bool fetchNext = true)
        {
            if (this.accounts == null || this.accounts.data == null || this.accounts.data.Count == 0) return null;

            FacebookEvent pageEvent = null;

            foreach (var account in this.accounts.data)
            {
                var list = account.events == null ? null : account.events.data;
                while (list != null && list.Count > 0)
                {
                    pageEvent = list.Find((FacebookEvent x) => x.id == id);
                    if (pageEvent == null && fetchNext)
                    {
                        Paging paging = account.events.paging;
                        if (paging != null && !string.IsNullOrEmpty(paging.next))
                        {
                            // Goes through the id-based overload, so the account is looked up
                            // again in accounts.data before the fetch.
                            var tObj = this.FetchNextPageEvents(account.id, paging.next);
                            if (tObj == null)
                            {
                                list = null;
                                account.events.paging = null;
                            }
                            else
                            {
                                list = tObj.data;
                                account.events.paging = tObj.paging;
                            }
                        }
                        else
                        {
                            list = null;
                        }
                    }
                    else
                    {
                        // Found, or fetching is off: leave this account's loop; a hit then breaks
                        // out of the outer loop.
                        list = null;
                    }
                }

                if (pageEvent != null) break;
            }

            return pageEvent;
        }
    }

    public class FacebookUserJson : Response
    {
        public string id;
        public string name;
        public decimal timezone;

        public FacebookGroups groups;
        public FacebookEvents events;
        public FacebookAccounts accounts;
        public FacebookPermissions permissions;
    }

    /// <summary>
    /// Keeps only the friend count from the summary. The count stays 0 when the reply has no
    /// summary, and the friend entries themselves are dropped.
    /// </summary>
    public class FacebookFriends
    {
        public int total_count;

        public static FacebookFriends FromJsonToken(FacebookFriendsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            var friends = new FacebookFriends();
            if (json.summary != null) friends.total_count = json.summary.total_count;

            return friends;
        }
    }

    public class FacebookFriendsJson : Response
    {
        public Dictionary<string, object>[] data;
        public FacebookFriendsSummaryJson summary;
    }

    public class FacebookFriendsSummaryJson
    {
        public int total_count;
    }

    public class FacebookPermissions
    {
        public List<FacebookPermissionJson> data;

        public static FacebookPermissions FromJsonToken(FacebookPermissionsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new ArgumentException();

            // Keeps the JSON list as is, so data can be null; HasPermission then reports any
            // non-empty permission as missing.
            return new FacebookPermissions { data = json.data };
        }

        /// <summary>
        /// An empty or null name counts as held. Otherwise an entry must match the name exactly,
        /// case included, with status "granted". A "declined" entry or a null data list gives
        /// false.
        /// </summary>
        public bool HasPermission(string permission)
        {
            return string.IsNullOrEmpty(permission) || (this.data != null &&
                this.data.Exists(p => p != null && p.permission == permission && p.status == "granted"));
        }

        /// <summary>
        /// Splits on commas without trimming. "a,,b" checks "a", an empty name (which counts as
        /// held) and "b". "a, b" looks for " b" with its leading space.
        /// </summary>
        public bool HasPermissions(string permissions)
        {
            if (string.IsNullOrEmpty(permissions)) return true;

            string[] arr = permissions.Split(',');
            return HasPermissions(arr);
        }

        public bool HasPermissions(IEnumerable<string> permissions)
        {
            // A null sequence counts as all held.
            return permissions == null || HasPermissions(permissions.ToArray());
        }

        /// <summary>
        /// Every name must be held. The loop stops at the first missing one, and an empty array
        /// gives true.
        /// </summary>
        public bool HasPermissions(params string[] permissions)
        {
            bool ret = true;

            foreach (var permission in permissions)
            {
                ret = HasPermission(permission);
                if (!ret) break;
            }

            return ret;
        }

        private bool IsPermissionRequested(string scope)
        {
            return Api.FacebookOutputScopeList.Exists(s => s.Equals(scope, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public class FacebookPermissionsJson : Response
    {
        public List<FacebookPermissionJson> data;

    }

    public class FacebookPermissionJson
    {
        public string permission;
        public string status;
    }

    /// <summary>
    /// Pages the user manages. FromJsonToken always fills data, while paging is copied as sent and
    /// may be null.
    /// </summary>
    public class FacebookAccounts : IHasPaging<FacebookAccount>
    {
        public List<FacebookAccount> data { get; set; }
        public Paging paging { get; set; }

        public static FacebookAccounts FromJsonToken(FacebookAccountsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookAccounts
            {
                data = json.data ?? new List<FacebookAccount>(),
                paging = json.paging
            };
        }
    }

    public class FacebookAccountsJson : IResponse, IHasPaging<FacebookAccount>
    {
        public List<FacebookAccount> data { get; set; }
        public Paging paging { get; set; }

        public string error;
        public string error_description;

        public bool IsSuccessful => string.IsNullOrEmpty(this.error);

        public string ErrorMessage => this.IsSuccessful ? null : this.error_description;
    }

    public class FacebookAccount
    {
        public string id;
        public string name;
        public string access_token;
        public FacebookEvents events;
    }

    public class LiveVideos
    {
        public List<LiveVideo> data;

        public static LiveVideos FromJsonToken(LiveVideosJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new LiveVideos
            {
                data = json.data ?? new List<LiveVideo>()
            };
        }
    }

    public class LiveVideosJson : Response
    {
        public List<LiveVideo> data;
    }

    public class LiveVideo
    {
        public string id;
        public string title;
        public string description;
        public int seconds_left;
        public string status;
        public int live_views;
        public string permalink_url;
        public string stream_url;
        public string secure_stream_url;
        public string creation_time;

        /// <summary>
        /// Backing field for planned_start_time. The setter clears the cached parsed date whenever
        /// the string changes, so PlannedStartDateTime reparses it on the next read.
        /// </summary>
        private string _planned_start_time;
        public string planned_start_time
        {
            get => _planned_start_time;
            set
            {
                if (_planned_start_time != value) plannedStartDateTime = null;
                _planned_start_time = value;
            }
        }

        public string broadcast_start_time;
        public bool is_manual_mode;
        public Video video;

        /// <summary>
        /// Parse caches filled on first read. A null or unparsable string is cached as
        /// DateTime.MinValue, since TryParse leaves its out value at the default.
        /// </summary>
        private DateTime? creationDateTime;
        private DateTime? plannedStartDateTime;

        public DateTime CreationDateTime
        {
            get
            {
                if (creationDateTime == null)
                {
                    DateTime.TryParse(creation_time, out DateTime dt);
                    creationDateTime = dt;
                }
                return creationDateTime.Value;
            }
        }

        public DateTime PlannedStartDateTime
        {
            get
            {
                if (plannedStartDateTime == null)
                {
                    _ = DateTime.TryParse(planned_start_time, out DateTime dt);
                    plannedStartDateTime = dt;
                }
                return plannedStartDateTime.Value;
            }
        }

        /// <summary>
        /// EndsWith matches both LIVE and SCHEDULED_LIVE but not LIVE_STOPPED, and a null status
        /// gives false. The video must also not be in manual mode and must have a planned start.
        /// </summary>
        public bool IsLiveButWaiting => (this.status ?? "").EndsWith("LIVE") && !is_manual_mode && !string.IsNullOrEmpty(planned_start_time);

        public static LiveVideo FromJsonToken(LiveVideoJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            // Null title and description become empty strings; the other strings and the video
            // object are copied as they are.
            return new LiveVideo
            {
                id = json.id,
                title = json.title ?? string.Empty,
                description = json.description ?? string.Empty,
                seconds_left = json.seconds_left,
                status = json.status,
                live_views = json.live_views,
                permalink_url = json.permalink_url,
                stream_url = json.stream_url,
                secure_stream_url = json.secure_stream_url,
                creation_time = json.creation_time,
                planned_start_time = json.planned_start_time,
                video = json.video,
                is_manual_mode = json.is_manual_mode
            };
        }

        /// <summary>
        /// Compares against the plain UNPUBLISHED status, not SCHEDULED_UNPUBLISHED.
        /// </summary>
        public bool IsScheduled => this.status == "UNPUBLISHED" && !string.IsNullOrEmpty(this.planned_start_time);

        /// <summary>
        /// Creates the video object if needed and sets a place only when none is set, so an
        /// existing place is kept and placeId is ignored.
        /// </summary>
        internal void SetPlace(string placeId)
        {
            if (this.video == null) this.video = new Video();
            if (this.video.place == null) this.video.place = new Place { id = placeId };
        }

        /// <summary>
        /// Minutes from the local clock to the planned start. A start 90 seconds ahead gives 1.5, a
        /// past start gives a negative number, and an unparsable start gives a very large negative
        /// value.
        /// </summary>
        public double MinutesBeforeStart => this.PlannedStartFromNow.TotalMinutes;
        public TimeSpan PlannedStartFromNow => this.PlannedStartDateTime - DateTime.Now;
    }

    public class LiveVideoJson : Response
    {
        public string id;
        public string title;
        public string description;
        public int seconds_left;
        public string status;
        public int live_views;
        public string permalink_url;
        public string stream_url;
        public string secure_stream_url;
        public string creation_time;
        public string planned_start_time;
        public string broadcast_start_time;
        public bool is_manual_mode;
        public Video video;
    }

    /// <summary>
    /// Known values of LiveVideo.status.
    /// </summary>
    public class LiveVideoStatus
    {
        public const string UNPUBLISHED = "UNPUBLISHED";
        public const string LIVE = "LIVE";
        public const string LIVE_STOPPED = "LIVE_STOPPED";
        public const string PROCESSING = "PROCESSING";
        public const string VOD = "VOD";
        public const string SCHEDULED_UNPUBLISHED = "SCHEDULED_UNPUBLISHED";
        public const string SCHEDULED_LIVE = "SCHEDULED_LIVE";
        public const string SCHEDULED_EXPIRED = "SCHEDULED_EXPIRED";
        public const string SCHEDULED_CANCELED = "SCHEDULED_CANCELED";
    }

    public class Video
    {
        public string id;
        public List<string> content_tags;
        public Place place { get; set; }
        public Privacy privacy { get; set; }
    }

    public class Place
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class Privacy
    {
        public string value { get; set; }
    }

    public class FacebookGroups : IHasPaging<FacebookGroup>
    {
        public List<FacebookGroup> data { get; set; }
        public Paging paging { get; set; }

        public static FacebookGroups FromJsonToken(FacebookGroupsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookGroups
            {
                data = json.data ?? new List<FacebookGroup>(),
                paging = json.paging
            };
        }
    }

    public class FacebookGroupsJson : Response, IHasPaging<FacebookGroup>
    {
        public List<FacebookGroup> data { get; set; }
        public Paging paging { get; set; }
    }

    public class FacebookGroup
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Event lists for the user and for each page; the Fetch methods append to data and rewrite
    /// paging.next in place.
    /// </summary>
    public class FacebookEvents : IHasPaging<FacebookEvent>
    {
        public List<FacebookEvent> data { get; set; }
        public Paging paging { get; set; }

        public static FacebookEvents FromJsonToken(FacebookEventsJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookEvents
            {
                data = json.data ?? new List<FacebookEvent>(),
                paging = json.paging
            };
        }
    }

    public class FacebookEventsJson : Response, IHasPaging<FacebookEvent>
    {
        public List<FacebookEvent> data { get; set; }
        public Paging paging { get; set; }
    }

    public class FacebookEvent
    {
        public string id;
        public string name;
        public bool is_page_owned;
        public FacebookUser owner;
        public FacebookGroup parent_group;
    }

    /// <summary>
    /// Ad-break reply mapped to its failure reason and config; the config object is the reply's own
    /// instance, not a copy.
    /// </summary>
    public class FacebookAdBreak
    {
        public string ad_break_failure_reason;
        public FacebookAdBreakConfig ad_break_config;

        public static FacebookAdBreak FromJsonToken(FacebookAdBreakJson json)
        {
            if (json.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookAdBreak
            {
                ad_break_failure_reason = json.ad_break_failure_reason,
                ad_break_config = json.ad_break_config
            };
        }
    }

    public class FacebookAdBreakConfig
    {
        public bool is_eligible_to_onboard;
        public string guide_url;
        public string onboarding_url;
        public bool is_enabled;
        public int default_ad_break_duration;
        public int failure_reason_polling_interval;
        public int preparing_duration;
        public int viewer_count_threshold;
        public int time_between_ad_breaks_secs;
        public int first_break_eligible_secs;
    }

    public class FacebookAdBreakJson : Response
    {
        public string ad_break_failure_reason;
        public FacebookAdBreakConfig ad_break_config;
    }

    public class FacebookAdBreakFailureReasons
    {
        public const string BROADCASTER_VIOLATIONS = "BROADCASTER_VIOLATIONS";
        public const string HAS_NOT_REACHED_MIN_VIEWERS_FOR_AD_BREAK = "HAS_NOT_REACHED_MIN_VIEWERS_FOR_AD_BREAK";
        public const string NOT_ELIGIBLE = "NOT_ELIGIBLE";
        public const string NOT_ENOUGH_TIME_BETWEEN_LAST_AD_BREAK = "NOT_ENOUGH_TIME_BETWEEN_LAST_AD_BREAK";
        public const string NOT_ENOUGH_TIME_PAST_SINCE_BROADCAST_START = "NOT_ENOUGH_TIME_PAST_SINCE_BROADCAST_START";
        public const string NOT_LIVE = "NOT_LIVE";
        public const string NOT_ONBOARDED = "NOT_ONBOARDED";
        public const string NONE = "NONE";
    }

    [DataContract]
    internal class AuthResult
    {
        [DataMember]
        public BriviRa.Quamelix.AddinFramework.Classes.SocialInfo social;
    }
}
