namespace Twitch
{
  using System.Collections.Generic;
  using System.Drawing;
  using BriviRa.Quamelix.AddIn;
  using BriviRa.Quamelix.AddinFramework;
  using Newtonsoft.Json;

  public sealed partial class StreamPopup
  {
    #region Fields

    private ChannelProps _parent;
    private frmTwitchProps _props;
    private OAuthTwitch _auth;
    private Rectangle _mainFormRect;
    private System.Threading.Timer firstLoadDelayTimer;
    private PrestreamParams pbp;
    private bool isClosingCefForm;
    private JsonSerializerSettings _jsonSerializerSettings;
    private System.ComponentModel.IContainer components = null;

    #endregion

    #region Properties

    public string StreamTitle { get; set; }

    /// <summary>Category id and name.</summary>
    public KeyValuePair<string, string> StreamCategory { get; set; }

    /// <summary>Language code and name.</summary>
    public KeyValuePair<string, string> StreamLanguage { get; set; }

    public IEnumerable<string> StreamTags { get; set; }

    /// <summary>Content classification label ids.</summary>
    public IList<string> StreamContentClassificationLabels { get; set; }

    public bool StreamRerun { get; set; }

    public bool StreamIsBrandedContent { get; set; }

    /// <summary>"prestream" before going live, "editchannel" from the properties form.</summary>
    public string Mode { get; set; }

    public bool AlwaysUseThisStreamInfo { get; set; }

    #endregion

    /// <summary>What the page is shown with.</summary>
    internal partial class PrestreamParams
    {
      public string service;
      public string title;
      public string mode;
      public bool rerun;
      public bool is_branded_content;
      public bool useStreamInfo;
      public KeyValuePair<string, string> category;
      public KeyValuePair<string, string> stream_language;
      public List<string> tags;
      public Dictionary<string, string> content_classification_labels;
    }

    /// <summary>A lookup's answer: id (or code) to name.</summary>
    internal partial class LookupValue
    {
      public IDictionary<string, string> value;
    }

    /// <summary>A lookup's answer to the request it was asked with.</summary>
    internal partial class LookupResult<T>
    {
      public string requestId;
      public T results;
    }
  }
}
