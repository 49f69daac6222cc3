/*
 * Serves as the base class for streaming-service plugins: it reads and writes an XML configuration
 * beside the plugin assembly, falling back to one beside the host executable, and turns codec,
 * framerate, location and channel settings from it into typed values. Stream setup runs through
 * GetRtmp and CheckRtmp, which subclasses override in their out-parameter or parameterless forms.
 * The StartStreamArgs overloads fill in shared channel data and can run through delegate Begin/End
 * pairs with an optional timeout. Best-location selection fetches ingest targets, keeps the ping
 * arguments in a field and hands them to PingThread, whose callbacks pass through plugin hooks
 * back to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using QuameLix.ControlLibrary;
using System.Linq;
using Newtonsoft.Json;
using QuameLix.Localization;
using BriviRa.Quamelix.AddinFramework.Classes;
using System.Web;
using System.Diagnostics;
using QuameLix.CommonUtils;

namespace BriviRa.Quamelix.AddinFramework {
	public class OAuth : OAuthBase, IAuth {
		protected string username;
		protected string password;

		/// <summary>
		/// Path of the plugin config; it may be set explicitly, otherwise ConfigFile derives and
		/// caches it even when that file does not exist.
		/// </summary>
		string _configFile;
		FileInfo _configFileInfo;
		/// <summary>
		/// Cached parsed documents: once loaded, later calls return them without rereading disk, so
		/// changes made to the files by other means are not seen by this instance.
		/// </summary>
		XmlDocument _xmlConfig;
		XmlDocument _xmlConfigDefault;
		/// <summary>
		/// Set by BeginCheckRtmp/BeginGetRtmp and read by the matching End method; with one field
		/// per operation, End uses whichever delegate the latest Begin stored.
		/// </summary>
		CheckRtmpHandler _checkRtmpHandler;
		GetRtmpHandler _getRtmpHandler;
		/// <summary>
		/// Filled once by GetRtmp and reused for the pluginName/pluginVersion metadata on later
		/// calls.
		/// </summary>
		string _assemblyLocation;
		string _assemblyName;
		string _assemblyVersion;
		string _rtmp2ChDef;

		// to hold all the necessary ping variables
		private PingThread.GetBestLocationArgs gbla;

		internal OAuth() {
			// Captures the context of the constructing thread; it is null when that thread has
			// none.
			Context = SynchronizationContext.Current;
		}

		public string Username {
			get { return username; }
			// Trims surrounding whitespace, so "  bob " is stored as "bob"; null is stored as null
			// instead of throwing.
			set { username = value != null ? value.Trim() : value; }
		}

		public string Password {
			get { return password; }
			set { password = value != null ? value.Trim() : value; }
		}

		public string StreamChannel { get; set; }

		public virtual string ShareLink { get; set; }

		public string ConfigFile {
			get {
				// Derives the path from the assembly holding the runtime type, so a subclass in
				// C:\x\Plugin.dll maps to C:\x\Plugin.config.xml.
				if( string.IsNullOrEmpty( _configFile ) ) {
					_configFile =
						Path.ChangeExtension( Assembly.GetAssembly( GetType() ).Location, ".config.xml" );
				}
				// The derived path stays cached, but the getter returns null for as long as that
				// file is missing.
				return File.Exists( _configFile ) ? _configFile : null;
			}
			set { _configFile = value; }
		}

		public FileInfo ConfigFileInfo {
			get {
				// A path that is already known is used even if the file is gone; only when none is
				// known does ConfigFile derive one.
				string fileName = _configFile ?? ConfigFile;
				if( !string.IsNullOrEmpty( fileName ) ) {
					_configFileInfo = new FileInfo( fileName );
				}

				// Never returns null: with no path resolved, a FileInfo for a random name relative
				// to the current directory is returned instead.
				return _configFileInfo ?? new FileInfo( Path.GetRandomFileName() );
			}
		}

		public string DefaultConfigFile {
			get {
				// Uses the entry assembly, that is the host executable, and is recomputed on each
				// access.
				string configFile =
					Path.ChangeExtension( Assembly.GetEntryAssembly().Location, ".config.xml" );
				return File.Exists( configFile ) ? configFile : null;
			}
		}

		public SynchronizationContext Context { get; set; }

		/// <summary>
		/// Gets an XmlDocument object pointing to the configuration file specified.
		/// </summary>
		public XmlDocument GetXmlConfig() {
			// Only a document loaded from a file is cached; when neither file exists a fresh empty
			// XmlDocument is returned each time, so a later call looks for the files again.
			if( _xmlConfig != null )
				return _xmlConfig;

			string configFile;
			// The plugin config takes priority over the host default config.
			if( ConfigFile != null && File.Exists( ConfigFile ) )
				configFile = ConfigFile;
			else if( DefaultConfigFile != null && File.Exists( DefaultConfigFile ) )
				configFile = DefaultConfigFile;
			else
				return new XmlDocument();

			_xmlConfig = new XmlDocument();
			// A null resolver keeps the loader from fetching external DTDs or entities.
			_xmlConfig.XmlResolver = null;

			try {
				_xmlConfig.Load( configFile );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed reading {0} config file: {1}",
					ConfigFile,
					ex ) );
				// A file that fails to parse is replaced by an empty config root, and that empty
				// root stays cached for the life of the instance.
				_xmlConfig.LoadXml( "<config/>" );
			}

			return _xmlConfig;
		}

		public XmlDocument GetXmlConfig( string nodePath ) {
			var xml = GetXmlConfig();
			// An empty path returns the cached document itself, not a copy, so changes made to it
			// persist in the cache.
			if( string.IsNullOrEmpty( nodePath ) )
				return xml;

			if( xml == null )
				return xml;

			// The result is a new document whose root is the selected node, so callers then query
			// relative paths such as videoCodecs/videoCodec.
			var doc = new XmlDocument();
			try {
				var node = xml.SelectSingleNode( nodePath );
				if( node == null )
					doc = null;
				else
					doc.LoadXml( node.OuterXml );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed reading {1} config file: {0}",
					ex, ConfigFile
				) );
				doc = null;
			}

			// A missing node or an XPath error falls through to the same path in the host config,
			// which may itself return null.
			if( doc == null ) {
				doc = GetXmlConfigDefault( nodePath );
			}

			return doc;
		}

		public XmlDocument GetXmlConfigDefault( string nodePath ) {
			var xml = GetXmlConfigDefault();
			if( string.IsNullOrEmpty( nodePath ) )
				return xml;

			if( xml == null )
				return xml;

			var doc = new XmlDocument();
			try {
				var node = xml.SelectSingleNode( nodePath );
				if( node == null )
					doc = null;
				else
					doc.LoadXml( node.OuterXml );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed reading {1} config file: {0}",
					ex, DefaultConfigFile
				) );
				doc = null;
			}

			// There is no further fallback here: null means the node is absent or the path could
			// not be evaluated.
			return doc;
		}

		public XmlDocument GetXmlConfigDefault() {
			if( _xmlConfigDefault != null )
				return _xmlConfigDefault;

			string configFile;
			// Only the host-side file is consulted; caching works as in GetXmlConfig.
			if( DefaultConfigFile != null && File.Exists( DefaultConfigFile ) )
				configFile = DefaultConfigFile;
			else
				return new XmlDocument();

			_xmlConfigDefault = new XmlDocument();
			_xmlConfigDefault.XmlResolver = null;

			try {
				_xmlConfigDefault.Load( configFile );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed reading {0} config file: {1}",
					DefaultConfigFile,
					ex ) );
				_xmlConfigDefault.LoadXml( "<config/>" );
			}

			return _xmlConfigDefault;
		}

		public string GetConfig( string nodePath, string attributeName, string defaultValue ) {
			// Reads an attribute from the plugin config only; if that file is missing the default
			// is returned even when the host config holds the value.
			if( string.IsNullOrEmpty( ConfigFile ) || !File.Exists( ConfigFile ) )
				return defaultValue;

			XmlDocument xml = GetXmlConfig();
			string value;
			try {
				value = Utils.GetXmlValueDef( xml.SelectSingleNode( nodePath ), attributeName, defaultValue );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed reading {0} config file: {1}",
					ConfigFile,
					ex ) );
				// An exception during lookup yields null rather than defaultValue, so callers must
				// handle both.
				value = null;
			}

			return value;
		}

		public string GetConfig( string nodePath, bool getInnerText = false ) {
			// Unlike the attribute overload, this one also works with only the host config
			// present, through the node-level fallback in GetXmlConfig(nodePath).
			if( ( string.IsNullOrEmpty( ConfigFile ) || !File.Exists( ConfigFile ) )
				&& ( string.IsNullOrEmpty( DefaultConfigFile ) || !File.Exists( DefaultConfigFile ) )
			)
				return null;

			var xml = GetXmlConfig( nodePath );
			if( xml == null )
				return null;

			// InnerText joins all descendant text; OuterXml returns the markup including the node
			// itself.
			return getInnerText ? xml.InnerText : xml.OuterXml;
		}

		public void SetConfig( string nodePath, string attributeName, string value ) {
			// Writes go only to the plugin config; with no such file the call does nothing.
			if( string.IsNullOrEmpty( ConfigFile ) || !File.Exists( ConfigFile ) )
				return;

			var xml = GetXmlConfig();
			try {
				Utils.SetAttribute( xml, xml.SelectSingleNode( nodePath ), attributeName, value );
				// Saves the whole cached document, so any other in-memory changes to it are
				// written as well.
				xml.Save( ConfigFile );
			}
			catch( Exception ex ) {
				Utils.WriteToDebugView( string.Format(
					"Failed writing {0} config file: {1}",
					ConfigFile,
					ex
				) );
			}
		}

		public virtual bool CheckRtmp() {
			return false;
		}

		public virtual bool CheckRtmp( StartStreamArgs streamArgs ) {
			Channel channel = streamArgs.Channel;

			// streamArgs.FlashUserAgent determined by the looking in user or global config file
			channel.FlashUserAgent = streamArgs.FlashUserAgent;
			// Builds ProductName/major.minor from the core file version unless a user agent is
			// configured or the service name contains Livestream in any case; version 3.4.2105
			// gives ProductName/3.4.
			if( string.IsNullOrEmpty( channel.FlashUserAgent ) && !Regex.IsMatch( channel.ServiceName, "Livestream", RegexOptions.IgnoreCase ) ) {
				var verFields = Utils.CoreAssemblyFileVersion.Split( '.' );
				channel.FlashUserAgent = Application.ProductName + '/' + verFields[0] + '.' + verFields[1];
			}

			// Hands off to the parameterless overload that subclasses implement; the base version
			// returns false.
			return CheckRtmp();
		}

		public IAsyncResult CheckRtmpAsync( AsyncCallback callback, StartStreamArgs streamArgs ) {
			return CheckRtmpAsync( callback, streamArgs, -1 );
		}

		public IAsyncResult CheckRtmpAsync( AsyncCallback callback, StartStreamArgs streamArgs, int timeoutMs ) {
			// A negative timeout means fire-and-forget: with no caller callback,
			// EnsureEndCheckRtmp is attached so that EndInvoke still runs and the async call's
			// resources are released.
			if( timeoutMs <= -1 && callback == null ) {
				callback = EnsureEndCheckRtmp;
			}

			IAsyncResult ar = BeginCheckRtmp( callback, streamArgs );
			if( timeoutMs > -1 ) {
				// With a timeout of zero or more the calling thread blocks; on completion
				// EndCheckRtmp runs here and its result is discarded, and the returned
				// IAsyncResult is already complete.
				if( ar.AsyncWaitHandle.WaitOne( timeoutMs, true ) ) {
					bool b = EndCheckRtmp( ar );
				}
				else {
					// On timeout the background invocation keeps running; the exception is
					// recorded on streamArgs and also thrown.
					var te = new TimeoutException( string.Format(
						"Async call to '{0}' timed out.", _checkRtmpHandler.Method
					) );
					streamArgs.Exception = te;
					throw te;
				}
			}
			return ar;
		}

		void EnsureEndCheckRtmp( IAsyncResult ar ) {
			var b = EndCheckRtmp( ar );
		}

		public IAsyncResult BeginCheckRtmp() {
			return BeginCheckRtmp( null, null );
		}

		public IAsyncResult BeginCheckRtmp( AsyncCallback callback, StartStreamArgs streamArgs ) {
			// The method group binds to the virtual StartStreamArgs overload, so a subclass
			// override runs on a thread-pool thread; streamArgs also serves as the AsyncState.
			_checkRtmpHandler = CheckRtmp;
			return _checkRtmpHandler.BeginInvoke( streamArgs, callback, streamArgs );
		}

		public bool EndCheckRtmp( IAsyncResult ar ) {
			// EndInvoke rethrows any exception the handler raised; with no stored handler the
			// result is false.
			bool result = _checkRtmpHandler != null && _checkRtmpHandler.EndInvoke( ar );
			// The wait handle is closed here, so callers must not use ar.AsyncWaitHandle after End
			// returns.
			ar.AsyncWaitHandle.Close();
			return result;
		}

		/// <summary>
		/// Subclasses override this to supply the server URL and stream key; the base yields nulls
		/// and false.
		/// </summary>
		public virtual bool GetRtmp( out string rtmpUrl, out string streamName ) {
			rtmpUrl = streamName = null;
			return false;
		}

		// rtmpUrl / rtmpUri = server url of input stream
		// streamName = stream key
		public virtual bool GetRtmp( StartStreamArgs streamArgs ) {
			// we need to get the user's language setting in case he appends extra parameters to his stream key
			QuameLix.Localization.Localize.Localizer.SetCurrentThreadCulture( null );

			string rtmpUrl, streamName;
			rtmpUrl = streamName = null;

			// add rtmp_2ch to channel to help with plugin development
			var channel = streamArgs.Channel;
			// Channels with no ServiceType or with ServiceType rtmp get the rtmp_2ch and
			// user-agent handling; other channels keep their own settings.
			var useGlobalRtmp =
				( channel != null && ( string.IsNullOrEmpty( channel.ServiceType ) || "rtmp".Equals( channel.ServiceType ) ) );
			if( useGlobalRtmp ) {
				SetRtmp2ChFromConfigFile( streamArgs.Channel );
			}

			bool result = false;
			try {
				// A subclass exception is stored on streamArgs instead of propagating; result
				// stays false and the out values stay null, and those nulls are still copied
				// below.
				result = GetRtmp( out rtmpUrl, out streamName );
			}
			catch( Exception ex ) {
				streamArgs.Exception = ex;
			}

			streamArgs.RtmpUrl = rtmpUrl;
			streamArgs.StreamName = streamName;
			streamArgs.ShareLink = ShareLink;
			int maxRtmpResponseTimeI;
			// Reads maxRtmpResponseTime from the plugin config root with 15 as the fallback: "30"
			// gives 30, while "abc" or a missing plugin config gives 15.
			streamArgs.MaxRtmpResponseTime =
				int.TryParse( GetConfig( "config", "maxRtmpResponseTime", "15" ), NumberStyles.Integer,
							  NumberFormatInfo.InvariantInfo, out maxRtmpResponseTimeI ) ? maxRtmpResponseTimeI : 15;

			if( channel != null ) {
				channel.RtmpUrl = rtmpUrl;
				channel.StreamName = streamName;
				// An empty ShareLink leaves the channel's existing link unchanged.
				if( !string.IsNullOrEmpty( ShareLink ) )
					channel.Link = ShareLink;

				if( useGlobalRtmp ) {
					// streamArgs.FlashUserAgent determined by the user or global config file
					channel.FlashUserAgent = streamArgs.FlashUserAgent;
					if( string.IsNullOrEmpty( channel.FlashUserAgent ) && !Regex.IsMatch( channel.ServiceName, "Livestream", RegexOptions.IgnoreCase ) ) {
						var verFields = Utils.CoreAssemblyFileVersion.Split( '.' );
						channel.FlashUserAgent = Application.ProductName + '/' + verFields[0] + '.' + verFields[1];
					}
				}
			}

			// for event logging:
			if( _assemblyLocation == null ) {
				// The plugin assembly's path, name and file version are looked up once per
				// instance; a failure while reading the version leaves it null.
				_assemblyLocation = GetType()
						.Assembly.Location;
				_assemblyName = Path.GetFileNameWithoutExtension( _assemblyLocation );
				try {
					var info = _assemblyLocation == null ? null :
					FileVersionInfo.GetVersionInfo( _assemblyLocation );
					_assemblyVersion = info == null ? null : info.FileVersion;
				}
				catch { }
			}
			streamArgs.ExtraMeta.Add( "pluginName", _assemblyName );
			streamArgs.ExtraMeta.Add( "pluginVersion", _assemblyVersion );
			return result;
		}

		public void SetRtmp2ChFromConfigFile( Channel channel ) {
			if( channel == null )
				return;

			int rtmp2ChDefI, rtmp2ChI;
			try {

				// The default comes from the rtmp_2ch key of the channel extraConfig, else from
				// the rtmpParams attribute; a missing or non-numeric value becomes -1.
				var _rtmp2ChDef2 = GetExtraConfig( "rtmp_2ch", null );
				if( string.IsNullOrEmpty( _rtmp2ChDef2 ) )
					_rtmp2ChDef2 = GetConfig( "config/rtmpParams", "rtmp_2ch", _rtmp2ChDef );

				rtmp2ChDefI = int.Parse( _rtmp2ChDef2 );
			}
			catch {
				rtmp2ChDefI = -1;
			}

			try {
				// A parsable per-channel value takes precedence; otherwise the config default is
				// used.
				rtmp2ChI = int.Parse( channel.GetRtmpConfig( "rtmp_2ch" ) );
			}
			catch {
				rtmp2ChI = rtmp2ChDefI;
			}

			// Example: extraConfig rtmp_2ch:1 with no channel value gives 1; a channel value of 0
			// gives 0; nothing numeric anywhere gives -1, which is written as an empty string.
			var rtmp2ChNew =
				rtmp2ChDefI != rtmp2ChI ? rtmp2ChI : rtmp2ChDefI;
			channel.SetRtmpConfig( "rtmp_2ch", rtmp2ChNew >= 0 ? rtmp2ChNew.ToString() : "" );
		}

		/// <summary>
		/// colon (:) is the separator that syntax character that separates the key (left) from the value (right)
		/// slash (\) is the separator between key-value pairs
		/// <example>
		/// give this configuration <config><channel extraConfig="chatInverted:2\chatTopmost:1\stabilization:0/">...</channel></config>
		/// calling this will produce
		/// <code>
		/// GetExtraConfig("chatInverted", "0");  // will return 2
		/// GetExtraConfig("chatTopmost", "0");   // will return 1
		/// GetExtraConfig("stabilization", "1"); // will return 0
		/// GetExtraConfig("chatError", "0");     // will return "0" (the default since "chatError" is missing from extraConfig)
		/// </code>
		/// </example>
		/// </summary>
		public string GetExtraConfig( string key, string defaultValue ) {
			// Read through the attribute overload of GetConfig, so only the plugin config file is
			// consulted.
			var extraConfig = GetConfig( "config/channel", "extraConfig", "" );
			if( string.IsNullOrEmpty( extraConfig ) )
				return defaultValue;

			// Empty segments, such as the one after a trailing backslash, are dropped.
			var pairs = extraConfig.Split( new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );
			if( pairs.Length == 0 )
				return defaultValue;

			string result = null;
			foreach( var pair in pairs ) {
				// A pair with no colon has length 1 and yields the default. Only the first colon
				// splits; for "a:b:c" the value is "b:c".
				var kv = pair.Split( new[] { ':' }, 2 );
				// Keys compare case-insensitively and only the first matching pair counts: in
				// "a:1\A:2" the key "a" yields "1".
				if( !kv[0].Equals( key, StringComparison.OrdinalIgnoreCase ) ) {
					continue;
				}

				if( kv.Length < 2 )
					result = defaultValue;
				else
					result = string.IsNullOrEmpty( kv[1] ) ? defaultValue : kv[1];
				break;
			}

			return result ?? defaultValue;
		}

		public IAsyncResult GetRtmpAsync( AsyncCallback callback, StartStreamArgs streamArgs ) {
			return GetRtmpAsync( callback, streamArgs, -1 );
		}

		public IAsyncResult GetRtmpAsync( AsyncCallback callback, StartStreamArgs streamArgs, int timeoutMs ) {
			// Same timeout and auto-End rules as CheckRtmpAsync, applied to the GetRtmp pipeline.
			if( timeoutMs <= -1 && callback == null ) {
				callback = EnsureEndGetRtmp;
			}

			IAsyncResult ar = BeginGetRtmp( callback, streamArgs );
			if( timeoutMs > -1 ) {
				if( ar.AsyncWaitHandle.WaitOne( timeoutMs, true ) ) {
					EndGetRtmp( ar );
				}
				else {
					var te = new TimeoutException( string.Format(
						"Async call to '{0}' timed out.", _getRtmpHandler.Method
					) );
					streamArgs.Exception = te;
					throw te;
				}
			}
			return ar;
		}

		void EnsureEndGetRtmp( IAsyncResult ar ) {
			var b = EndGetRtmp( ar );
		}

		public IAsyncResult BeginGetRtmp( AsyncCallback callback, StartStreamArgs streamArgs ) {
			_getRtmpHandler = GetRtmp;
			return _getRtmpHandler.BeginInvoke( streamArgs, callback, streamArgs );
		}

		public bool EndGetRtmp( IAsyncResult ar ) {
			bool result = _getRtmpHandler != null && _getRtmpHandler.EndInvoke( ar );
			ar.AsyncWaitHandle.Close();
			return result;
		}

		public virtual Dictionary<string, string> GetChannels() {
			// The base has no channels; subclasses supply them.
			return new Dictionary<string, string>();
		}

		public virtual Dictionary<string, string> GetRtmpTargets() {
			// "Default" maps to an empty URL and is the first entry, ahead of the configured
			// locations.
			var list = new Dictionary<string, string> {
				{ "Default", "" }
			};

			XmlDocument xml = GetXmlConfig( "config/locations" );

			if( xml != null ) {
				try {
					// The path is relative to the locations root from GetXmlConfig(nodePath),
					// which falls back to the host config when the plugin config lacks that node.
					XmlNodeList nodeList = xml.SelectNodes( "locations/location" );

					if( nodeList != null ) {
						foreach( XmlNode node in nodeList ) {
							// Dictionary.Add throws on a repeated name, including a location named
							// Default; the empty catch then ends the loop and keeps the entries
							// added so far.
							list.Add(
								Utils.GetXmlValueDef( node, "name", "" ), Utils.GetXmlValueDef( node, "url", "" )
							);
						}
					}
				}
				catch {
				}
			}

			return list;
		}

		/// <summary>Whether the videoCodec node is the codec: either its name or its key attribute may match, and either may be missing.</summary>
		private static bool MatchesCodec( XmlNode node, string codec ) {
			// String.Equals here is exact and case-sensitive.
			return Xml.GetXmlValueDef( node, "name", "" ).Equals( codec ) || Xml.GetXmlValueDef( node, "key", "" ).Equals( codec );
		}

		public ResolutionList GetSupportedResolutions( string codec ) {
			var xml = GetXmlConfig( "config/videoCodecs" );
			bool defaulted = false;
			ResolutionList list = null;
			// At most two passes: the plugin codec list first, then the host default when no
			// usable list was found; null means neither had a non-empty resolution list for the
			// codec.
			do {
				if( xml != null ) {
					XmlNodeList nodes = xml.SelectNodes( "videoCodecs/videoCodec" );
					foreach( XmlNode node in nodes ) {
						if( MatchesCodec( node, codec ) ) {
							XmlNode cons = node.SelectSingleNode( "resolutions" );
							if( cons != null && !string.IsNullOrEmpty( cons.InnerXml ) ) {
								list = new ResolutionList();
								// The inner nodes are wrapped in a Resolutions root before being
								// handed to ResolutionList.FromXml.
								list.FromXml( string.Format( "<Resolutions>{0}</Resolutions>", cons.InnerXml ) );
								if( list.Count == 0 )
									list = null;
							}
							// Only the first node matching the codec is considered, even when its
							// list is empty.
							break;
						}
					}
				}
				
				if (list == null)
				{
					if( defaulted ) {
						break;
					}
					xml = GetXmlConfigDefault( "config/videoCodecs" );
					defaulted = true;
				}
			} while( list == null );

			return list;
		}

		public List<decimal> GetSupportedFramerates( string codecKey ) {
			var dict = GetSupportedFramerates2( codecKey );
			if( dict == null )
				return null;

			return dict.Values.ToList();
		}

		public string GetSupportedFrameratesDesc( string codecKey ) {
			var dict = GetSupportedFramerates2( codecKey );
			if( dict == null )
				return null;

			// Labels are joined with commas, for example "24p, 30".
			return string.Join( ", ", dict.Keys.ToArray() );
		}

		/// <summary>
		/// Retrieves the supported framerates for the provided codec like
		/// 10: 10.0, 20: 20.0, 24: 24.1 / 1.00, 30: 29.9 / 1.00, 60: 59.8 / 1.00
		/// </summary>
		public Dictionary<string,decimal> GetSupportedFramerates2( string codecKey ) {
			bool warnOnly;
			return GetSupportedFramerates3( codecKey, out warnOnly );
		}

		public Dictionary<string, decimal> GetSupportedFramerates3( string codecKey, out bool warnOnly) {
			Dictionary<string, decimal> result = null;
			warnOnly = false;
			var xml = GetXmlConfig( "config/videoCodecs" );
			var defaulted = false;
			do {
				if( xml != null ) {
					XmlNodeList nodes = xml.SelectNodes( "videoCodecs/videoCodec" );
					foreach( XmlNode node in nodes ) {
						if( MatchesCodec( node, codecKey ) ) {
							var fps = Xml.GetXmlValueDef( node, "framerates", "" );
							// warnOnly reflects the last matching node consulted, so a second pass
							// over the host config can overwrite the value taken from the plugin
							// config.
							warnOnly = StaticClass.PositiveValues.Contains( Xml.GetXmlValueDef( node, "fpsWarnOnly", "" ) );
							if( !string.IsNullOrEmpty( fps ) ) {
								// Entries are comma-separated rate|label items: "24|24p, 30,30"
								// yields {"24p": 24, "30": 30}, and the repeated 30 is skipped by
								// ContainsValue.
								var fpsa = fps.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
								if( fpsa.Length != 0 ) {
									result = new Dictionary<string, decimal>();
									foreach( var fpskv in fpsa ) {
										var kvp = fpskv.Split( new[] { '|' } );
										decimal f;
										// AllowDecimalPoint rejects signs and thousands
										// separators, so entries such as "-5" are dropped.
										if( decimal.TryParse( kvp[ 0 ].Trim(), NumberStyles.AllowDecimalPoint,
															  NumberFormatInfo.InvariantInfo, out f ) && !result.ContainsValue( f ) ) {
											result.Add(
												kvp.Length == 1 || string.IsNullOrEmpty( kvp[ 1 ] ) ? f.ToString() : kvp[ 1 ],
												f
											);
										}
									}
									// No parsable entry gives null, which triggers the fallback
									// pass.
									if( result.Count == 0 )
										result = null;
								}
							}
							break;
						}
					}
				}
				
				if (result == null)
				{
					if( defaulted ) {
						break;
					}
					xml = GetXmlConfigDefault( "config/videoCodecs" );
					defaulted = true;
				}
			} while( result == null );

			return result;
		}

		public int GetMaxEncode( string codecKey ) {
			int? maxEncode = default( int? );
			var xml = GetXmlConfig( "config/videoCodecs" );
			var defaulted = false;
			do {
				if( xml != null ) {
					XmlNodeList nodes = xml.SelectNodes( "videoCodecs/videoCodec" );
					foreach( XmlNode node in nodes ) {
						if( MatchesCodec( node, codecKey ) ) {
							var maxEncode0 = Xml.GetXmlValueDef( node, "maxEncode", "" );
							if( !string.IsNullOrEmpty( maxEncode0 ) ) {
								int i;
								// A non-numeric maxEncode parses to 0 but still counts as found,
								// so it does not fall back to the host config; absence in both
								// configs also returns 0.
								int.TryParse( maxEncode0, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i );
								maxEncode = i;
							}
							break;
						}
					}
				}
				if( !maxEncode.HasValue ) {
					if( defaulted ) {
						break;
					}
					xml = GetXmlConfigDefault( "config/videoCodecs" );
					defaulted = true;
				}
			} while( !maxEncode.HasValue );

			return maxEncode ?? 0;
		}

		public virtual bool IsAutoSelectLocation( StartStreamArgs streamArgs ) {
			// The base never auto-selects a location.
			return false;
		}

		public virtual void GetBestLocationAsync( Action<StartStreamArgs> asyncCallback, StartStreamArgs args ) {
			GetBestLocationAsync( asyncCallback, args, null );
		}

		public void GetBestLocationAsync( Action<StartStreamArgs> asyncCallback, StartStreamArgs args, Action<StartStreamArgs> elapseCallback ) {
			if( args.devDebug ) {
				Utils.WriteToDebugView( string.Format( "GetBestLocationAsync: {0}{1}",
					Thread.CurrentThread.ManagedThreadId, !Thread.CurrentThread.IsBackground ? "" : ":bg" ) );
			}
			// The status update is skipped when xsplitbwtest is set.
			if (!args.xsplitbwtest)
			{
				ChannelProps props = args.GetParentProps();
				if (props != null)
				{
					props.SetBroadcastStatusCode("BroadcastStatus_GettingBestServer");
				}
			}
			
			Func<Dictionary<string, string>> method = GetRtmpTargets;
			// The targets are fetched on a pool thread but waited on at once, so this call blocks
			// until GetRtmpTargets returns.
			IAsyncResult ar = method.BeginInvoke( null, null );
			try {
				bool b = ar.AsyncWaitHandle.WaitOne();
				var ingests = method.EndInvoke( ar );
				args.Ingests = ingests;

				// we set the default values here
				if( args.AutoIngestTime <= 0 ) args.AutoIngestTime = PingThread.AutoIngestWaitTime;
				if( args.PingTimeout <= 0 ) args.PingTimeout = PingThread.PingTimeoutDef;
				if( args.PingInterval <= 0 ) args.PingInterval = PingThread.PingIntervalDef;
				if( args.PingMaxSamples <= 0 ) args.PingMaxSamples = 300;

				args.Callback = asyncCallback;
				args.AutoIngestElapsedCallback = elapseCallback;


				// assemble the GetBestLocationArgs args for PingThread
				// all the code for ping testing resides in PingThread.cs
				gbla = new PingThread.GetBestLocationArgs {
					Callback = OnAfterGetBestLocation,
					StreamArgs = args,
					ElapsedCallback = GetBestLocationElapsed,
					IsPingTesting = true
				};

				OnBeforeGetBestLocationAsync(args);
				// The before-hook runs first; the default OnGetBestLocation passes gbla to
				// PingThread.GetBestLocation, and its Callback and ElapsedCallback point to the
				// two private handlers below.
				OnGetBestLocation( gbla );
			}
			catch {
				// On failure the caller is still notified with Cancel set, and then the exception
				// propagates.
				args.Cancel = true;
				if( asyncCallback != null ) asyncCallback.Invoke(args);
				throw;
			}
		}

		private void GetBestLocationElapsed( PingThread.GetBestLocationArgs gbla ) {
			// The caller's elapse callback runs before the plugin hook; if either sets Cancel, the
			// ping stopwatch stops.
			var args = gbla.StreamArgs;
			if( args.AutoIngestElapsedCallback != null )
				args.AutoIngestElapsedCallback.Invoke( args );

			OnGetBestLocationElapsed( args );
			if( args.Cancel )
				gbla.Stopwatch.Stop();
		}

		private void OnAfterGetBestLocation(PingThread.GetBestLocationArgs gbla) {
			// IsPingTesting works as a one-shot guard, so the completion work runs once even if
			// Callback is invoked again, for example from OnBeforeStreamStop.
			if( !gbla.IsPingTesting ) return;

			gbla.IsPingTesting = false;

			var args = gbla.StreamArgs;
			for( int i = 0; i < gbla.PingThreadList.Count; i++ ) {
				var pt = gbla.PingThreadList[ i ];

				args.PingData = PingThread.DisplayStore;
			}

			// The hook may replace args through ref, and a null result is still passed to the
			// caller's callback below.
			OnAfterGetBestLocationAsync( ref args );

			if( args == null ) {
				// if the user cancelled get the props so they can close the loading form
				ChannelProps props = gbla.StreamArgs.GetParentProps();
				if( props != null) props.Dispose();
			}

			// call the callback from ChannelProps
			if( gbla.StreamArgs.Callback != null ) gbla.StreamArgs.Callback.Invoke( args );

			// dispose the object
			gbla.Dispose();
		}

		//---------
		// section: Plugin callbacks for GetBestLocationAsync
		//---------

		public virtual void OnGetBestLocation(PingThread.GetBestLocationArgs gbla) {
			// Only gbla.Callback leads to OnAfterGetBestLocation, so an override has to invoke it
			// for the caller's callback to run on success.
			PingThread.GetBestLocation(gbla);
		}

		public virtual void OnGetBestLocationElapsed( StartStreamArgs streamArgs ) {

		}

		public virtual void OnAfterGetBestLocationAsync( ref StartStreamArgs streamArgs ) {
		}

		public void CustomAuth( string rtmpCmd, string channelId, Channel channel ) {

		}

		public virtual bool ShowAds( Channel channel, ushort length ) {
			return true;
		}

		public virtual bool ShowAds( Channel channel, ushort length, IStreamStat streamStat ) {
			return true;
		}

		public virtual bool ShowAds( Channel channel, ref ushort length, IStreamStat streamStat ) {
			// The ref length is passed by value to the three-argument overload, so length stays
			// unchanged unless a subclass overrides this.
			return this.ShowAds( channel, length, streamStat );
		}

		public virtual bool ShowAds( Channel channel, string triggerName, out ushort length) {
			// The base allows ads and reports a length of zero.
			length = 0;
			return true;
		}
		public virtual bool ShowAds( Channel channel, string triggerName, out ushort length, IStreamStat streamStat ) {
			length = 0;
			return true;
		}

		public virtual void OnBeforeStreamStop( StartStreamArgs streamArgs ) {
			// Ends a running ping test early by invoking its completion callback, which delivers
			// the caller's callback before the stream stops.
			if( gbla != null && gbla.IsPingTesting ) {
				if( gbla.Callback != null ) gbla.Callback.Invoke( gbla );
			}
		}
		public virtual void OnAfterStreamStop( StartStreamArgs streamArgs ) {
		}

		public virtual void OnBeforeGetBestLocationAsync( StartStreamArgs streamArgs ) {
		}

		// URLs used in prestream

		public virtual string ApiDomain {
			get { return null; }
		}

		public virtual string HomeDomain {
			get { return null; }
		}

		public virtual SocialInfo GetTokenDetails() {
			return null;
		}

		public virtual string GetTokenDetails2() {
			SocialInfo info = GetTokenDetails();
			// Serializes the subclass's SocialInfo to JSON, or returns null when there is none.
			if (info != null) return QuameLix.CommonUtils.Utils.ToJson( info );
			return null;
		}
		public virtual string GetTokenDetails3( string id ) {
			return null;
		}

		public virtual string ExchangeOAuthCodeToToken( string code ) {
			return null;
		}

		public virtual string GetAppToken( string appTokens ) {
			string result = null;
			if( !string.IsNullOrEmpty( appTokens ) ) {
				// Takes the first non-empty comma-separated token: "a,b" gives "a", ",b" gives
				// "b", and null or empty input gives null.
				var tokenList = appTokens.Split( new string[] { "," }, StringSplitOptions.RemoveEmptyEntries );
				if( tokenList != null && tokenList.Length > 0 ) {
					result = tokenList[0];
				}
			}
			return result;
		}

		public virtual string GetAppTokenHeader( string appTokens ) {
			string result = null;
			string appToken = GetAppToken(appTokens);
			if( !string.IsNullOrEmpty( appToken ) ) {
				// Produces a single header line such as "Authorization:token a".
				result = string.Format( "Authorization:token {0}", appToken );
			}
			return result;
		}

		public virtual OAuthSocial2 GetTokenDetails3( string appTokens, string type) {
			Dictionary<string, string> headers = new Dictionary<string, string>() {
				{ "Authorization", string.Format("token {0}",  GetAppToken(appTokens)) }
			};
			// The first GET lists social accounts of the URL-encoded type under XSBaseWebURL; the
			// second fetches the first listed account by its id.
			string json = Utils.GenerateHttpWebRequestResponse( string.Format( "{0}api/auth/social?type={1}", XSBaseWebURL, HttpUtility.UrlEncode( type ) ), "", "GET", null, null, headers );
			if( !string.IsNullOrEmpty(json )) {
				OAuthSocial1 o1 = Utils.FromJson<OAuthSocial1>( json );
				if ( o1 != null && o1.statusCode == 200 && o1.data != null && o1.data.Count > 0 && !string.IsNullOrEmpty(o1.data[0].social_account_id)) {
					json = Utils.GenerateHttpWebRequestResponse( string.Format( "{0}api/auth/social/{1}", XSBaseWebURL, o1.data[0].id ), "", "GET", null, null, headers );
					if( !string.IsNullOrEmpty( json ) ) {
						OAuthSocial2 o2 = Utils.FromJson<OAuthSocial2>( json );
						// Accepts only a 200 response with an access token and account_type 0, and
						// only when the parsed details carry a name; every other path returns
						// null.
						if (o2 != null && o2.statusCode == 200 && o2.data != null && !string.IsNullOrEmpty(o2.data.access_token) && o2.data.account_type == 0) {
							o2.data.GenerateDetailsObj();
							if(o2.data.detailsObj != null && !string.IsNullOrEmpty(o2.data.detailsObj.name) ) {
								return o2;
							}
						}
					}
				}
			}
			return null;
		}

		public virtual OAuthSocial2 GetTokenDetails4( string appTokens, string type, string accountType, string socialAccountId, bool scopeValidation, string scopes ) {
			var res = GetTokenDetails5( appTokens, type, accountType, socialAccountId, scopeValidation, scopes );
			// Filters the lookup result through IsValidUserObj.
			if( res != null && res.IsValidUserObj ) {
				return res;
			} else return null;
		}

		public virtual OAuthSocial2 GetTokenDetails5(string appTokens, string type, string accountType, string socialAccountId, bool scopeValidation, string scopes ) {
			string appToken = GetAppToken(appTokens);
			// Only the first app token is forwarded to the OAuthBase lookup.
			return OAuthBase.GetTokenDetails( appToken, type, accountType, socialAccountId, scopeValidation, scopes );
		}

		public virtual string GetPrestreamParams() {
			return null;
		}

		public virtual bool SetPrestreamParams( string id ) {
			return false;
		}

		/// <summary>
		/// These signatures match the StartStreamArgs overloads, so Begin/EndInvoke can run them
		/// asynchronously.
		/// </summary>
		delegate bool CheckRtmpHandler( StartStreamArgs streamArgs );

		delegate bool GetRtmpHandler( StartStreamArgs streamArgs );
	}

	[Serializable]
	public class OAuthSocialBase {
		/// <summary>
		/// Envelope fields read from the JSON responses; GetTokenDetails3 treats statusCode 200 as
		/// success.
		/// </summary>
		public int statusCode;
		public List<string> errors;
	}

	[Serializable]
	public class OAuthSocial1 : OAuthSocialBase {
		/// <summary>
		/// Social account entries; GetTokenDetails3 uses only the first one.
		/// </summary>
		public List<OAuthSocialData> data;
	}
}
