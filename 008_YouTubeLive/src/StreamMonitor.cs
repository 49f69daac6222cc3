/*
 * Polls a YouTube live broadcast for the streaming SDK's monitor base. It first drives the
 * broadcast toward the live state and then tracks its audience. Init must supply the client,
 * broadcast id and mode flags before ManageStatus does real work. Each ManageStatus call reads the
 * broadcast's lifecycle status and, until that reads "live", may request one transition step.
 * After that, each call fetches concurrent viewers and folds them into the base class's current,
 * peak and cumulative counters.
 */
using System;
using System.Linq;
using GoogleServicesAPI.YouTube;
using BriviRa.Quamelix.AddinFramework;
using Google.Apis.YouTube.v3.Data;
using Google.Apis.YouTube.v3;

namespace YouTubeLive
{
	public class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
	{
		private YouTubeClient ytClient;
		private string broadcastId;
		/// <summary>
		/// Nullable so it stays null until Init runs; ManageStatus reads .Value only inside the
		/// branch that requires Initialized.
		/// </summary>
		private bool? enableMonitorStream;
		/// <summary>
		/// Set to true the first time the lifecycle status reads "live". Nothing here resets it, so
		/// status polling stops from then on.
		/// </summary>
		private bool isLive;
		public bool Initialized;
		/// <summary>
		/// Previous viewer sample, starting at 0, so that only increases are added to the
		/// cumulative total.
		/// </summary>
		private int oldViewers;
		private bool isDefault;
		private bool isManualTransition;

		public StreamMonitor() : base() { }

		public StreamMonitor(int interval) : base()
		{
			this.Interval = interval;
		}

		public void Init(YouTubeClient ytClient,
			string broadcastId,
			bool enableMonitorStream,
			bool isDefault,
			bool isManualTransition)
		{
			this.ytClient = ytClient;
			this.broadcastId = broadcastId;
			this.enableMonitorStream = enableMonitorStream;
			this.isDefault = isDefault;
			this.isManualTransition = isManualTransition;
			this.Initialized = true;
		}

		public void ManageStatus()
		{
			// Status polling runs only while not yet live and after Init. Every other case,
			// including before Init, takes the viewer branch.
			if (!isLive && Initialized)
			{
				Utils.WriteToDebugView($"YouTubeLive Broadcast Id: {broadcastId}");
				string lifeCycleStatus = null;
				try
				{
					LiveBroadcastListResponse broadcasts = ytClient.ListLiveBroadcasts(broadcastId);
					if (null != broadcasts)
					{
						// An empty Items list leaves lifeCycleStatus null, which matches none of
						// the transitions below.
						LiveBroadcast b = broadcasts.Items.Count > 0 ? broadcasts.Items[0] : null;
						lifeCycleStatus = b?.Status?.LifeCycleStatus;
					}
					else
					{
						// A null response rather than an exception is treated as a client-side
						// failure, with the detail taken from LastException.
						Utils.LogException(ytClient.LastException, $"Possible error listing LiveBroadcasts for {broadcastId}");
						Utils.WriteToDebugView($"Possible error LiveBroadcasts for {broadcastId}");
					}
				}
				catch (Exception exc)
				{
					Utils.LogException(exc, $"Error getting LifeCycleStatus for {broadcastId}");
					Utils.WriteToDebugView($"Error getting LifeCycleStatus for {broadcastId}");
				}

				Utils.WriteToDebugView($"YouTubeLive LifeCycleStatus: {lifeCycleStatus}");
				if ("live" == lifeCycleStatus)
				{
					isLive = true;
					return;
				}

				// Setting isManualTransition skips all automatic transitions, and isDefault does
				// the same in every branch below.
				if (!isManualTransition)
				{
					// With stream monitoring on, the broadcast moves one step per call: ready goes
					// to testing, and a later call that sees testing goes to live.
					if (enableMonitorStream.Value)
					{
						string prevStatus = null;
						try
						{
							if (!isDefault && "ready" == lifeCycleStatus)
							{
								ytClient.TransitionLiveBroadcast(broadcastId, LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum.Testing);
								prevStatus = "testing";
							}
							else if (!isDefault && "testing" == lifeCycleStatus)
							{
								ytClient.TransitionLiveBroadcast(broadcastId, LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum.Live);
								prevStatus = "live";
							}
						}
						catch (Exception exc)
						{
							Utils.LogException(exc, $"Error transitioning from {lifeCycleStatus} to {prevStatus} for {broadcastId}");
							Utils.WriteToDebugView($"Error transitioning from {lifeCycleStatus} to {prevStatus} for {broadcastId}");
						}
					}
					else
					{
						// Without stream monitoring, ready jumps straight to live and skips
						// testing.
						if (!isDefault && "ready" == lifeCycleStatus)
						{
							try
							{
								ytClient.TransitionLiveBroadcast(broadcastId, LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum.Live);
							}
							catch (Exception exc)
							{
								Utils.LogException(exc, $"Error transitioning from {lifeCycleStatus} to live for {broadcastId}");
								Utils.WriteToDebugView($"Error transitioning from {lifeCycleStatus} to live for {broadcastId}");
							}
						}
					}
				}
			}
			else
			{
				// When the base's HideViewerCount is set, the viewer API is not called at all.
				if (HideViewerCount) return;

				ulong? viewers = null;
				try
				{
					viewers = this.ytClient.GetConcurrentViewers(broadcastId);
					Utils.WriteToDebugView($"{nameof(YouTubeClient.GetConcurrentViewers)} result: {viewers}", @"devdebug");
				}
				catch (Exception exc)
				{
					Utils.LogException(exc, $"Error getting viewer from broadcast {broadcastId}");
					Utils.WriteToDebugView($"Error getting viewers from broadcast {broadcastId}");
				}

				// A failed or empty fetch returns without touching any counter.
				if (!viewers.HasValue) return;
				SetViewerCount((int)viewers);
			}
		}

		private void SetViewerCount(int viewers)
		{
			// Negative samples are ignored and leave every counter and oldViewers unchanged.
			if (viewers < 0)
			{
				return;
			}

			this._viewers = viewers;
			if (this._viewers > this._maxViewers)
			{
				this._maxViewers = this._viewers;
			}
			// Only rises add to the total: samples 10, 15, 12 and 20 add 10, 5, 0 and 8, giving
			// 23.
			if (oldViewers < _viewers)
			{
				this._totalViewers += this._viewers - oldViewers;
			}
			oldViewers = _viewers;
		}
	}
}
