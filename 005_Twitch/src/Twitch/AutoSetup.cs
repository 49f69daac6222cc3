namespace Twitch
{
  /// <summary>
  /// The host's Twitch setup wizard form, which OAuthTwitch takes as its parent as well as frmTwitchProps. The
  /// wizard itself is not part of this add-in.
  /// </summary>
  internal class AutoSetup : BriviRa.Quamelix.AddinFramework.ChannelProps
  {
  }
}
