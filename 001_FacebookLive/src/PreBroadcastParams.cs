/*
 * Holds the settings chosen for the next Facebook broadcast, such as title, privacy, target wall,
 * schedule and game, as public fields plus lookup dictionaries. GetGameIdFromList maps the chosen
 * game name back to its id, and Clone copies the field values only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuameLix.ControlLibrary.Classes;
namespace FacebookLive
{
    /// <summary>
    /// This class handles the params needed prior the next stream
    /// </summary>
    public class PreBroadcastParams : ICloneable
    {
                    

        public string title = string.Empty;
        public string description = string.Empty;
        public string tags = string.Empty;
        public string checkin = string.Empty;
        public string privacy = string.Empty;   

        public string locations = string.Empty;

        public Dictionary<string, string> tagsObj = new Dictionary<string, string>();
        public Dictionary<string, string> checkinObj = new Dictionary<string, string>();
        public Dictionary<string, string> locationsObj = new Dictionary<string, string>();
        public Dictionary<string, string> livesupportObj = new Dictionary<string, string>();
        public Dictionary<string, string> savedScheduledLive = new Dictionary<string, string>();

        public bool isLiveNow = true;

        // Page wall, user wall or group wall
        public bool isPageWall;
        public bool isUserWall;
        /// <summary>
        /// Null when no planned start time has been set.
        /// </summary>
        public int? planned_start_time;
        public string id;
        public bool startBroadcast;
        public bool saveLiveVideo;

        public string type;
        public const string TYPE_SCHEDULED = "scheduled";
        public const string TYPE_CONTINUOUS = "continuous";
        public const string TYPE_SCHEDULEDCONTINUOUS = "scheduled-continuous";
        public string scheduledDate;
        public string scheduledTime;
        public string customProfileImage;

        public bool isGroupWall;
        public bool isEvent;
        public LiveVideo selectedLive;

        public int timezone;       
        public string videogame;
        /// <summary>
        /// Keyed by game id with the game name as value; GetGameIdFromList searches it by value
        /// against videogame.
        /// </summary>
        public Dictionary<string, string> videogameObj = new Dictionary<string, string>();
        public string game_id;
        public bool useStreamInfo;

        public string mode;
        public bool isNew;
        public bool isManualMode;

        public string GetGameIdFromList()
        {
            string game_id = null;
            if (!String.IsNullOrEmpty(this.videogame) && this.videogameObj.Count > 0)
            {
                // Returns the key of the first entry whose value equals videogame exactly, case
                // included; with no match, FirstOrDefault yields a default pair whose Key is null,
                // and an empty videogame or table also gives null.
                game_id = this.videogameObj.FirstOrDefault(kvp => kvp.Value.Equals(this.videogame)).Key;
            }
            return game_id;
        }

        /// <summary>
        /// Implementation of Clone interface to make a shallow copy of this structure
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone copies references, so the clone shares every dictionary and
            // selectedLive with the original; editing a dictionary through either copy shows in
            // both, while reassigning a string or bool field does not.
            return this.MemberwiseClone();
        }
    }
}
