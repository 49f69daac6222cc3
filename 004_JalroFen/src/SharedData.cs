// The ingest list and the parts of the client configuration that this add-in and the Twitch add-in
// exchange with the same ingest service are written once, in the Twitch add-in; here they stand
// under the names this add-in's code uses.
global using Ingest = BriviRa.Quamelix.AddIn.OAuthTwitchIngest;
global using FindIngestResponseBody = BriviRa.Quamelix.AddIn.OAuthTwitchIngests;
global using CpuDescription = BriviRa.Quamelix.AddIn.OAuthTwitchCpuDescription;
global using GpuDescription = BriviRa.Quamelix.AddIn.OAuthTwitchGpuDescription;
global using MemoryDescription = BriviRa.Quamelix.AddIn.OAuthTwitchMemoryDescription;
global using GamingFeaturesDescription = BriviRa.Quamelix.AddIn.OAuthTwitchFeaturesDescription;
global using Framerate = BriviRa.Quamelix.AddIn.OAuthTwitchFramerate;
global using ClientDescription = BriviRa.Quamelix.AddIn.OAuthTwitchClientDescription;
global using AudioTrackConfiguration = BriviRa.Quamelix.AddIn.OAuthTwitchAudioEncoderConfiguration;
