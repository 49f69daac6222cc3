/*
 * JSON-shaped request and answer types for the ingest service's client-configuration exchange. The
 * request nests machine capabilities, preferences and the client description, and the answer
 * returns this add-in's encoder tracks beside the meta, status, endpoint and audio parts, which
 * are the shared Twitch types reached through the aliases in SharedData.cs. The types hold only
 * public fields and no logic, so the field names and types alone decide what is written and read.
 */
namespace JalroFen
{
    using System.Collections.Generic;
    using BriviRa.Quamelix.AddIn;

    // The client configuration of the ingest service in the schema this add-in sends (2024-06-04): one
    // canvas given flat in the preferences, a numeric system revision, and encoder settings with
    // psycho_aq and preset2.

    public class GetClientConfigurationRequestBody
    {
        public string service;
        public string schema_version;
        public string stream_attempt_start_time;
        public string authentication;
        public CapabilitiesDescription capabilities;
        public PreferencesDescription preferences;
        public ClientDescription client;
    }

    public class CapabilitiesDescription
    {
        public CpuDescription cpu;
        public IEnumerable<GpuDescription> gpu;
        public MemoryDescription memory;
        public SystemDescription system;
        public GamingFeaturesDescription gaming_features;
    }

    public class SystemDescription
    {
        public string version;
        public string name;
        /// <summary>
        /// Build and revision are both ints here, while OAuthTwitchSystemDescription keeps revision
        /// as a string, so the two system descriptions cannot be swapped for each other.
        /// </summary>
        public int build;
        public int revision;
        public string release;
        public int bits;
        public bool arm;
    }

    public class PreferencesDescription
    {
        /// <summary>
        /// Canvas size and output size sit directly in the preferences, where
        /// OAuthTwitchPreferencesDescription holds a list of canvases instead.
        /// </summary>
        public int canvas_width;
        public int canvas_height;
        public int width;
        public int height;
        public Framerate framerate;
        /// <summary>
        /// The nullable limits can stay null when nothing is set; the bandwidth cap is named
        /// maximum_streaming_bandwidth here, not maximum_aggregate_bitrate.
        /// </summary>
        public int? maximum_streaming_bandwidth;
        public int? maximum_video_tracks;
        public int? composition_gpu_index;
        public bool? vod_track_audio;
    }

    public class GetClientConfigurationResponseBody
    {
        public OAuthTwitchConfigMeta meta;
        public OAuthTwitchConfigStatus status;
        public List<OAuthTwitchIngestEndpoint> ingest_endpoints;
        /// <summary>
        /// Only the encoder tracks use this add-in's own type; meta, status, endpoints and audio
        /// are the Twitch types.
        /// </summary>
        public List<EncoderConfiguration> encoder_configurations;
        public OAuthTwitchAudioConfigurations audio_configurations;
    }

    public class EncoderConfiguration
    {
        /// <summary>
        /// Width and height cannot be null here, and there is no track type or canvas_index field
        /// as in OAuthTwitchEncoderConfiguration.
        /// </summary>
        public int width;
        public int height;
        public Framerate framerate;
        public EncoderSettings settings;
    }

    public class EncoderSettings
    {
        public int bitrate;
        public string rate_control;
        public string profile;
        /// <summary>
        /// preset2 and psycho_aq stand where the Twitch settings have preset and
        /// adaptive_quantization, and bf is nullable here but a plain int there.
        /// </summary>
        public string preset2;
        public string tune;
        public bool psycho_aq;
        public int? bf;
        public bool lookahead;
        public int keyint_sec;
    }
}
