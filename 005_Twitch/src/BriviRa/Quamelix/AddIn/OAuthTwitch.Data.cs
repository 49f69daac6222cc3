/*
 * Field-only types that OAuthTwitch reads from and writes to the Twitch sign-in, Helix and ingest
 * services. List wrappers such as OAuthTwitchChannels or OAuthTwitchIngests carry the collection
 * the service returns in data or ingests. Several types add error, message and status fields, so a
 * failure reply fills the same object as a success. A renamed or retyped field changes what is
 * sent or read for every user of the type, including the JalroFen add-in through its aliases.
 */
namespace BriviRa.Quamelix.AddIn
{
  using System;
  using System.Collections.Generic;

  // What the Twitch sign-in, Helix and ingest services send and take, as OAuthTwitch reads and writes it.
  // The ingest list and the machine, client, endpoint and audio parts of the client configuration are
  // also the IVS-ingest add-in's (004_JalroFen/src/SharedData.cs).

  public class OAuthTwitchToken
  {
    public string access_token;
    public string refresh_token;
    public long expires_in;
    public List<string> scope;
    /// <summary>
    /// Error, message and status share the token type so a rejected request still deserializes into
    /// it.
    /// </summary>
    public string error;
    public string message;
    public string status;
  }

  public class OAuthTwitchTokenValidationResult
  {
    public string login;
    public string user_id;
    public List<string> scopes;
    public string status;
  }

  /// <summary>
  /// Only the channel type is marked Serializable, so only it can go through runtime serialization.
  /// </summary>
  [Serializable]
  public class OAuthTwitchChannel
  {
    public string broadcaster_id;
    public string broadcaster_login;
    public string broadcaster_name;
    public string broadcaster_language;
    public string game_id;
    public string game_name;
    public string title;
    public IEnumerable<string> tags;
    public IList<string> content_classification_labels;
    /// <summary>
    /// A plain bool, so a missing value reads as false.
    /// </summary>
    public bool is_branded_content;
    public string error;
    public string message;
    public string status;
  }

  public class OAuthTwitchChannels
  {
    public List<OAuthTwitchChannel> data;
    public string error;
    public string message;
    public string status;
  }

  /// <summary>
  /// is_branded_content cannot be left unset: a new patch carries false until set.
  /// </summary>
  public class OAuthTwitchChannelPatch
  {
    public string title;
    public string game_id;
    public IEnumerable<string> tags;
    public string broadcaster_language;
    public bool is_branded_content;
    /// <summary>
    /// The label entries use the Twitch namespace's patch type, not OAuthTwitch types.
    /// </summary>
    public List<Twitch.ContentClassificationLabelPatch> content_classification_labels;
  }

  public class OAuthTwitchStreamKey
  {
    public string stream_key;
  }

  public class OAuthTwitchStreamKeys
  {
    public List<OAuthTwitchStreamKey> data;
    public string message;
  }

  public class OAuthTwitchIngest
  {
    public int _id;
    public string name;
    public string url_template;
    public string url_template_secure;
    public int priority;
  }

  public class OAuthTwitchIngests
  {
    public List<OAuthTwitchIngest> ingests;
  }

  public class OAuthTwitchStream
  {
    public int viewer_count;
  }

  public class OAuthTwitchStreams
  {
    public List<OAuthTwitchStream> data;
  }

  public class OAuthTwitchUser
  {
    public string broadcaster_type;
  }

  public class OAuthTwitchUsers
  {
    public List<OAuthTwitchUser> data;
  }

  public class OAuthTwitchError
  {
    public string error;
    public string message;
    public string status;
  }

  public class OAuthTwitchAd
  {
    /// <summary>
    /// These two fields are capitalised, unlike the lower-case keys elsewhere in this file.
    /// </summary>
    public int Length;
    public string Message;
  }

  // The client configuration (Enhanced Broadcasting / multitrack video): the request describes the
  // machine and the canvases, the answer gives the encoder tracks, the audio and the ingest endpoints.

  public class OAuthTwitchGetClientConfigurationRequestBody : IOAuthTwitchMetaDescription
  {
    /// <summary>
    /// service and schema_version are properties because the IOAuthTwitchMetaDescription interface
    /// can declare only properties; the other fields stay plain fields.
    /// </summary>
    public string service { get; set; }
    public string schema_version { get; set; }
    public string stream_attempt_start_time;
    public string authentication;
    public OAuthTwitchCapabilitiesDescription capabilities;
    public OAuthTwitchPreferencesDescription preferences;
    public OAuthTwitchClientDescription client;
  }

  public class OAuthTwitchCapabilitiesDescription
  {
    public OAuthTwitchCpuDescription cpu;
    public IEnumerable<OAuthTwitchGpuDescription> gpu;
    public OAuthTwitchMemoryDescription memory;
    public OAuthTwitchSystemDescription system;
    public OAuthTwitchFeaturesDescription gaming_features;
  }

  public class OAuthTwitchCpuDescription
  {
    public string name;
    public int logical_cores;
    public int physical_cores;
    public int speed;
  }

  public class OAuthTwitchGpuDescription
  {
    public string model;
    public string driver_version;
    /// <summary>
    /// Memory sizes are ulong, so values above the int range still fit.
    /// </summary>
    public ulong dedicated_video_memory;
    public ulong shared_system_memory;
    public uint device_id;
    public ushort vendor_id;
    public string luid;
  }

  public class OAuthTwitchMemoryDescription
  {
    public ulong free;
    public ulong total;
  }

  public class OAuthTwitchSystemDescription
  {
    public string version;
    public string name;
    public int build;
    /// <summary>
    /// The revision is a string here, while JalroFen's SystemDescription holds an int.
    /// </summary>
    public string revision;
    public string release;
    public int bits;
    public bool arm;
  }

  public class OAuthTwitchFeaturesDescription
  {
    /// <summary>
    /// Nullable, so a feature whose state is not known can stay null instead of reading as false.
    /// </summary>
    public bool? game_dvr_allowed;
    public bool? game_dvr_enabled;
    public bool? game_mode_enabled;
    public bool? game_bar_enabled;
    public bool? game_dvr_bg_recording;
    public bool? hags_enabled;
  }

  public class OAuthTwitchPreferencesDescription
  {
    /// <summary>
    /// Each canvas holds its own canvas size, output size and frame rate.
    /// </summary>
    public List<OAuthGCCCanvasDesc> canvases;
    public int? maximum_aggregate_bitrate;
    public int? maximum_video_tracks;
    public int? composition_gpu_index;
    public bool? vod_track_audio;
  }

  public class OAuthGCCCanvasDesc
  {
    public int canvas_width;
    public int canvas_height;
    public int width;
    public int height;
    public OAuthTwitchFramerate framerate;
  }

  public class OAuthTwitchFramerate
  {
    /// <summary>
    /// A rate is a fraction, for example 30000 over 1001 for about 29.97 frames per second, or 60
    /// over 1 for 60.
    /// </summary>
    public int numerator;
    public int denominator;
  }

  public class OAuthTwitchClientDescription
  {
    public string name;
    public string version;
    public string[] supported_codecs;
  }

  public class OAuthTwitchGetClientConfigurationResponseBody
  {
    public OAuthTwitchConfigMeta meta;
    public OAuthTwitchConfigStatus status;
    public List<OAuthTwitchIngestEndpoint> ingest_endpoints;
    public List<OAuthTwitchEncoderConfiguration> encoder_configurations;
    public OAuthTwitchAudioConfigurations audio_configurations;
  }

  public class OAuthTwitchConfigMeta
  {
    public Guid config_id;
  }

  public class OAuthTwitchConfigStatus
  {
    public string result;
    public string html_en_us;
  }

  public class OAuthTwitchIngestEndpoint
  {
    public string protocol;
    public string url_template;
    public string authentication;
  }

  public class OAuthTwitchEncoderConfiguration
  {
    public string type;
    /// <summary>
    /// Width, height and bitrate are nullable, so a track can come without them.
    /// </summary>
    public int? width;
    public int? height;
    public OAuthTwitchFramerate framerate;
    public int canvas_index;
    public OAuthTwitchEncoderSettings settings;
  }

  public class OAuthTwitchEncoderSettings
  {
    public int? bitrate;
    public string rate_control;
    public string profile;
    public string preset;
    public string tune;
    public bool adaptive_quantization;
    public int bf;
    public bool lookahead;
    public int keyint_sec;
  }

  public class OAuthTwitchAudioConfigurations
  {
    /// <summary>
    /// Audio tracks come in two lists, one for live and one for VOD.
    /// </summary>
    public List<OAuthTwitchAudioEncoderConfiguration> live;
    public List<OAuthTwitchAudioEncoderConfiguration> vod;
  }

  public class OAuthTwitchAudioEncoderConfiguration
  {
    public string codec;
    public int channels;
    public OAuthTwitchAudioSettings settings;
  }

  public class OAuthTwitchAudioSettings
  {
    public int bitrate;
  }
}
