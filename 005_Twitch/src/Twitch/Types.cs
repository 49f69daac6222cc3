using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Twitch
{
  // API Docs - https://dev.twitch.tv/docs/api/reference#get-content-classification-labels
  public class ContentClassificationLabel
  {
    // Unique identifier for the CCL.
    public string id { get; set; }

    // Localized description of the classification label.
    public string description { get; set; }

    // Localized name of the classification label.
    public string name { get; set; }
  }

  // API Docs - https://dev.twitch.tv/docs/api/reference#get-content-classification-labels
  public class ContentClassificationLabels
  {
    public IEnumerable<ContentClassificationLabel> data;
  }

  // API Docs - https://dev.twitch.tv/docs/api/reference#modify-channel-information
  public class ContentClassificationLabelPatch
  {
    // Unique identifier for the CCL.
    public string id { get; set; }

    // If true, the CCL will be enabled for the channel.
    public bool is_enabled { get; set; }
  }
}
namespace Twitch
{
  partial class ExternalAuth : IDisposable
  {
    IntPtr mainHandle;
    BriviRa.Quamelix.AddIn.OAuthTwitch oauthInst;
    Action<System.Net.WebException> webExceptionHandler;

    QuameLix.ControlLibrary.Classes.ExternalAuthHandler externalAuthHandler;
    QuameLix.ControlLibrary.Classes.ExternalAuthHandler ExternalAuthHandler
    {
      get
      {
        if (externalAuthHandler == null)
        {
          externalAuthHandler = new QuameLix.ControlLibrary.Classes.ExternalAuthHandler();
          externalAuthHandler.OnAuthPostHandler = preExternalAuthHandler;
        }
        return externalAuthHandler;
      }
    }

    private void preExternalAuthHandler(string param, string content)
    {
      // 1. Pre Handling
      this.ExternalAuthHandler.StopPortListener();

      if (mainHandle != IntPtr.Zero)
      {
        string hndlStr = mainHandle.ToInt64().ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        QuameLix.ControlLibrary.Classes.ScriptPluginDllHelper.Instance.CallXjsDllMethod("QuameLix.Window.SetState", new List<string>() {hndlStr});
        QuameLix.ControlLibrary.Classes.ScriptPluginDllHelper.Instance.CallXjsDllMethod("QuameLix.Window.SetForegroundWindow", new List<string>() {hndlStr});
      }

      // 2. Handle response
      if (content.StartsWith("{"))
      {
        var oauthResult = BriviRa.Quamelix.AddinFramework.Utils.FromJson<BriviRa.Quamelix.AddinFramework.OAuthResultXbcBeta>(content);
        if (!string.IsNullOrEmpty(oauthResult.code))
        {
          oauthInst.RequestToken2(oauthResult.code);
        }
      }

      if (cefExternalAuth != null)
      {
        cefExternalAuth.DialogResult = DialogResult.Cancel;
      }
    }

    public bool DoAuthProc(BriviRa.Quamelix.AddIn.OAuthTwitch oauthInst, System.Windows.Forms.Form authWindowForm, BriviRa.Quamelix.AddinFramework.IAddinHost host, Action<System.Net.WebException> webExceptionHandler, out bool authValid)
    {
      this.oauthInst = oauthInst;
      this.webExceptionHandler = webExceptionHandler;
      authValid = false;

      string authUrl = oauthInst.RequestCode2();
      if (mainHandle == IntPtr.Zero)
      {
        mainHandle = authWindowForm.Handle; // Save handle, to restore if QuameLix loss focus.
      }

      ExternalAuthHandler.StopPortListener(false); // Stop prior listener and cancel Form if running

      string port = ExternalAuthHandler.StartPortListener("twitch", null, true);
      if (!string.IsNullOrEmpty(port))
      {
        string state = "{\"cbport\":" + port + "}";
        authUrl = authUrl + "&state=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(state));

        BriviRa.Quamelix.AddinFramework.Utils.OpenLinkInBrowser(authUrl);

        cefExternalAuth = new QuameLix.ControlLibrary.CefForm();
        cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
        cefExternalAuth.Text = authWindowForm.Text;
        cefExternalAuth.SetInitSize(null, null, 694, 464, null, null);
        cefExternalAuth.StartPosition = FormStartPosition.CenterParent;
        cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", "Twitch");
        cefExternalAuth.ShowDialog(authWindowForm);
        cefExternalAuth.Dispose();
        cefExternalAuth = null;
        ExternalAuthHandler.StopPortListener();

        if (oauthInst.IsAuthorized)
        {
          authValid = true;
        }
        oauthInst.isUsingAuthToken = authValid;
        return true;
      }
      return false;
    }

    public void Dispose()
    {
      if (externalAuthHandler != null)
      {
        externalAuthHandler.Close();
      }
    }
  }
}
namespace Twitch
{
  public class DictionaryAsArrayConverter : Newtonsoft.Json.JsonConverter<Dictionary<string, string>>
  {
    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, Dictionary<string, string> value, Newtonsoft.Json.JsonSerializer serializer)
    {
      writer.WriteStartArray();
      foreach (var keyValue in value)
      {
        writer.WriteStartObject();
        writer.WritePropertyName(keyValue.Key);
        writer.WriteValue(keyValue.Value);
        writer.WriteEndObject();
      }
      writer.WriteEndArray();
    }

    public override Dictionary<string, string> ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, Dictionary<string, string> existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
      Dictionary<string, string> result = new Dictionary<string, string>();
      var jArray = Newtonsoft.Json.Linq.JArray.Load(reader);
      foreach (var jObject in jArray.Children<Newtonsoft.Json.Linq.JObject>())
      {
        foreach (var jProperty in jObject.Properties())
        {
          result[jProperty.Name] = jProperty.Value.ToString();
        }
      }
      return result;
    }
  }

  public class KeyValuePairConverter : Newtonsoft.Json.JsonConverter<KeyValuePair<string, string>>
  {
    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, KeyValuePair<string, string> value, Newtonsoft.Json.JsonSerializer serializer)
    {
      writer.WriteStartObject();
      writer.WritePropertyName(value.Key);
      writer.WriteValue(value.Value);
      writer.WriteEndObject();
    }

    public override KeyValuePair<string, string> ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, KeyValuePair<string, string> existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
      if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
      {
        return new KeyValuePair<string, string>();
      }

      var jProperty = Newtonsoft.Json.Linq.JObject.Load(reader).Properties().FirstOrDefault();
      if (jProperty == null)
        return new KeyValuePair<string, string>();
      return new KeyValuePair<string, string>(jProperty.Name, jProperty.Value.ToString());
    }
  }
}
namespace Twitch
{
  public class Game
  {
    public string id;
    public string name;
    public string box_art_url;
  }

  public class Games
  {
    public List<Game> data;
  }
}
namespace Twitch
{
  internal interface ITwitchChannelProps
  {
    bool CheckPort443Int(bool showPromptIfClosed);
    DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons mbb, MessageBoxIcon mbi, MessageBoxDefaultButton mbdb, IWin32Window owner = null);

    string Caption { get; }
  }
}
namespace BriviRa.Quamelix.AddIn
{
  [Flags]
  public enum ExtendedWindowStyleFlags : int
  {
    WS_EX_DLGMODALFRAME = 0x00000001,
    WS_EX_NOPARENTNOTIFY = 0x00000004,
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_ACCEPTFILES = 0x00000010,
    WS_EX_TRANSPARENT = 0x00000020,
    WS_EX_MDICHILD = 0x00000040,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_WINDOWEDGE = 0x00000100,
    WS_EX_CLIENTEDGE = 0x00000200,
    WS_EX_CONTEXTHELP = 0x00000400,
    WS_EX_RIGHT = 0x00001000,
    WS_EX_LEFT = 0x00000000,
    WS_EX_RTLREADING = 0x00002000,
    WS_EX_LTRREADING = 0x00000000,
    WS_EX_LEFTSCROLLBAR = 0x00004000,
    WS_EX_RIGHTSCROLLBAR = 0x00000000,
    WS_EX_CONTROLPARENT = 0x00010000,
    WS_EX_STATICEDGE = 0x00020000,
    WS_EX_APPWINDOW = 0x00040000,
    WS_EX_LAYERED = 0x00080000,
    WS_EX_NOINHERITLAYOUT = 0x00100000,
    WS_EX_LAYOUTRTL = 0x00400000,
    WS_EX_COMPOSITED = 0x02000000,
    WS_EX_NOACTIVATE = 0x08000000
  }

  public interface IOAuthTwitchMetaDescription
  {
    string service { get; set; }
    string schema_version { get; set; }
  }

  [Flags]
  public enum WindowStyleFlags : uint
  {
    WS_OVERLAPPED = 0x00000000,
    WS_POPUP = 0x80000000,
    WS_CHILD = 0x40000000,
    WS_MINIMIZE = 0x20000000,
    WS_VISIBLE = 0x10000000,
    WS_DISABLED = 0x08000000,
    WS_CLIPSIBLINGS = 0x04000000,
    WS_CLIPCHILDREN = 0x02000000,
    WS_MAXIMIZE = 0x01000000,
    WS_BORDER = 0x00800000,
    WS_DLGFRAME = 0x00400000,
    WS_VSCROLL = 0x00200000,
    WS_HSCROLL = 0x00100000,
    WS_SYSMENU = 0x00080000,
    WS_THICKFRAME = 0x00040000,
    WS_GROUP = 0x00020000,
    WS_TABSTOP = 0x00010000,
    WS_MINIMIZEBOX = 0x00020000,
    WS_MAXIMIZEBOX = 0x00010000
  }
}
namespace Twitch
{
  public class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
  {
    string URL;
    int oldViewers = 0;

    public StreamMonitor(string url, int interval)
    {
      this.URL = url;
      this.Interval = interval;
    }

    public StreamMonitor() { }

    public void SetViewerCount(int viewers)
    {
      this._viewers = viewers;

      if (this._viewers > this._maxViewers)
        this._maxViewers = this._viewers;

      if (oldViewers < _viewers)
        this._totalViewers += _viewers - oldViewers;

      oldViewers = _viewers;

      BriviRa.Quamelix.AddinFramework.Utils.WriteToDebugView("viewers_count: " + _viewers + " | max_viewers: " + _maxViewers + " | total_viewers: " + _totalViewers);
    }
  }
}
namespace Twitch.Properties
{
  using System;

  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [System.Diagnostics.DebuggerNonUserCodeAttribute()]
  internal class Resources
  {
    static global::System.Resources.ResourceManager resourceMan;

    static global::System.Globalization.CultureInfo resourceCulture;

    internal Resources()
    {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null))
        {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Twitch.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture
    {
      get
      {
        return resourceCulture;
      }
      set
      {
        resourceCulture = value;
      }
    }

    internal static string AutoIngestName
    {
      get
      {
        return ResourceManager.GetString("AutoIngestName", resourceCulture);
      }
    }

    internal static string btnFinish
    {
      get
      {
        return ResourceManager.GetString("btnFinish", resourceCulture);
      }
    }

    internal static string btnNext
    {
      get
      {
        return ResourceManager.GetString("btnNext", resourceCulture);
      }
    }

    internal static System.Drawing.Bitmap icon_questionmark {
      get {
        object obj = ResourceManager.GetObject("icon-questionmark", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static System.Drawing.Bitmap img_check {
      get {
        object obj = ResourceManager.GetObject("img_check", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static System.Drawing.Bitmap img_icon {
      get {
        object obj = ResourceManager.GetObject("img_icon", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static System.Drawing.Bitmap img_x {
      get {
        object obj = ResourceManager.GetObject("img_x", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static string lblClickAuthorize
    {
      get
      {
        return ResourceManager.GetString("lblClickAuthorize", resourceCulture);
      }
    }

    internal static string lblDeauthorize
    {
      get
      {
        return ResourceManager.GetString("lblDeauthorize", resourceCulture);
      }
    }

    internal static string lblSwitchAccount
    {
      get
      {
        return ResourceManager.GetString("lblSwitchAccount", resourceCulture);
      }
    }

    internal static string msgConfirmMixerResFpsAdjustment
    {
      get
      {
        return ResourceManager.GetString("msgConfirmMixerResFpsAdjustment", resourceCulture);
      }
    }

    internal static string msgSwitchToStreamKeyAuthWarning
    {
      get
      {
        return ResourceManager.GetString("msgSwitchToStreamKeyAuthWarning", resourceCulture);
      }
    }

    internal static string StreamChannelIsEmpty
    {
      get
      {
        return ResourceManager.GetString("StreamChannelIsEmpty", resourceCulture);
      }
    }

    internal static System.Drawing.Bitmap twitchtv_16x16
    {
      get
      {
        object obj = ResourceManager.GetObject("twitchtv_16x16", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static System.Drawing.Bitmap twitchtv_32x32
    {
      get
      {
        object obj = ResourceManager.GetObject("twitchtv_32x32", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }

    internal static System.Drawing.Bitmap twitchtv_logo {
      get {
        object obj = ResourceManager.GetObject("twitchtv_logo", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }
  }
}
