using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Auth;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Client.UI;
using VelteDor.Client.Core;
using VelteDor.Shared.Items;

/// <summary>
/// Unity client wrapper around PacketCodec and WebSocket transport.
/// Manages connection lifecycle and message send/receive.
/// </summary> 
/// 
namespace VelteDor.Client.Networking
{
	public class NetClient : MonoBehaviour
	{
		/// <summary>
		/// Singleton instance of NetClient.
		/// </summary> 
		public static NetClient Instance { get; private set; }

		/// <summary>
		/// Emitted for every <see cref="ConsoleResponsePacket"/> the server sends back.
		/// Subscribe to receive the raw response without coupling to Debug.Log.
		/// Args: (success, responseMessage)
		/// </summary>
		public static event System.Action<bool, string> ConsoleResponseReceived;
		/// <summary>
		/// Register a handler for a specific NetMsgId.
		/// Multiple handlers can be registered for the same ID.
		/// </summary>
		public void RegisterHandler(NetMsgId msgId, System.Action<byte[]> handler)
		{
			// Handlers are chained multicast delegates. Registering the same delegate twice makes
			// it run twice per packet.
			if (!_handlers.ContainsKey(msgId))
			{
				_handlers[msgId] = handler;
			}
			else
			{
				_handlers[msgId] += handler;
			}
		} 

		public bool IsItemSyncComplete { get; private set; } = false;

		private void SendRequestItemDefinitions()
		{
			UnityEngine.Debug.Log("[NetClient] Requesting Item Definitions from Server...");
			// The partial buffer is reset on every fresh request, so chunks left over from a
			// previous session are discarded.
			_pendingItems.Clear();
			_totalExpectedItems = 0;
			IsItemSyncComplete = false;
			try
			{
				var req = new RequestItemDefinitions { ClientHash = "v1" };
				Send(NetMsgId.RequestItemDefinitions, (object)req);
				UnityEngine.Debug.Log("[NetClient] Item Definitions request sent.");
			}
			catch(System.Exception ex) { UnityEngine.Debug.LogError($"[NetClient] Failed to request Item Definitions: {ex.Message}"); }

			// Only one watchdog coroutine runs at a time. A new request replaces the old watchdog,
			// which would otherwise keep retrying as well.
			if (_itemSyncWatchdog != null) StopCoroutine(_itemSyncWatchdog);
			_itemSyncWatchdog = StartCoroutine(ItemSyncTimeoutCheck());
		}

		private System.Collections.IEnumerator ItemSyncTimeoutCheck()
		{
			float elapsed = 0f;
			// The loop retries every 3s until sync completes or the client disconnects. Once
			// ConnectionTimeout (10s) has elapsed it logs an error at 12s and after, but it never
			// stops retrying.
			while (!IsItemSyncComplete && State != ConnectionState.Disconnected)
			{
				yield return new UnityEngine.WaitForSeconds(3f);
				elapsed += 3f;
				if (IsItemSyncComplete || State == ConnectionState.Disconnected)
					yield break;

				if (elapsed >= ConnectionTimeout)
				{
					UnityEngine.Debug.LogError(
						$"[NetClient] CRITICAL: Item sync incomplete after {elapsed:0}s — still retrying. " +
						"Icons will not display until it completes.");
				}
				else
				{
					UnityEngine.Debug.LogWarning($"[NetClient] Item sync slow ({elapsed:0}s) — retrying request.");
				}

				RetryItemDefinitionsRequest();
			}
		}

		private void RetryItemDefinitionsRequest()
		{
			try
			{
				Send(NetMsgId.RequestItemDefinitions, (object)new RequestItemDefinitions { ClientHash = "v1" });
				UnityEngine.Debug.Log("[NetClient] Item definitions retry sent.");
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogWarning($"[NetClient] Item definitions retry failed: {ex.Message}");
			}
		}
		/// <summary>
		/// Unregister a previously registered handler.
		/// </summary>
		public void UnregisterHandler(NetMsgId msgId, System.Action<byte[]> handler)
		{
			if (_handlers.ContainsKey(msgId))
			{
				_handlers[msgId] -= handler;
				// Removing the last delegate leaves null, and the key is dropped so the lookup in
				// the default case falls through to the not-handled log.
				if (_handlers[msgId] == null)
				{
					_handlers.Remove(msgId);
				}
			}
		}
		/// <summary>
		/// Called when connection established and ConnectAccept received.
		/// </summary> 
		public event Action OnConnected;
		private void HandleItemDefinitionsList(ItemDefinitionsList list)
		{
			// If the server reports a different total while a partial set is buffered, the buffer
			// is dropped and counting restarts. A zero TotalCount never resets it.
			if (list.TotalCount > 0 && _totalExpectedItems > 0 && list.TotalCount != _totalExpectedItems
				&& _pendingItems.Count > 0)
			{
				UnityEngine.Debug.LogWarning(
					$"[NetClient] Item sync TotalCount changed ({_totalExpectedItems} -> {list.TotalCount}); resetting partial buffer.");
				_pendingItems.Clear();
				_totalExpectedItems = 0;
			}

			// The expected total is taken only from the first chunk of a fresh buffer. Later
			// chunks with a total of 0 still add items.
			if (_pendingItems.Count == 0 && list.TotalCount > 0)
			{
				_totalExpectedItems = list.TotalCount;
				UnityEngine.Debug.Log($"[NetClient] Starting Item Sync. Expecting {_totalExpectedItems} items.");
			}

			if (list.Items != null && list.Items.Count > 0)
			{
				foreach (var item in list.Items)
				{
					// Items are keyed by Id, so a chunk resent by a retry overwrites entries
					// instead of counting twice. Null entries are skipped.
					if (item != null)
						_pendingItems[item.Id] = item;
				}
			}

			if (EnableNetClientLogging)
				UnityEngine.Debug.Log($"[NetClient] Received {list.Items?.Count ?? 0} items. Progress: {_pendingItems.Count}/{_totalExpectedItems}");

			// Completion needs a known total above zero. If the total never arrives, items buffer
			// forever and the watchdog keeps retrying. Example: a total of 120 completes once 120
			// distinct ids are buffered.
			if (_pendingItems.Count >= _totalExpectedItems && _totalExpectedItems > 0)
			{
				var finalItems = new List<ItemDefinition>(_pendingItems.Values);
				UnityEngine.Debug.Log($"[NetClient] Item Sync Complete. Initializing Database with {finalItems.Count} items.");
				// ItemDatabase.Initialize runs before IsItemSyncComplete is set, so anyone polling
				// the flag sees a filled database.
				ItemDatabase.Initialize(finalItems);
				VelteDor.Shared.Crafting.CraftRecipeCatalog.LoadFromFile(System.IO.Path.Combine(Application.streamingAssetsPath, "craft_recipes.json"));
				IsItemSyncComplete = true;
				int withStats = 0;
				foreach (var def in finalItems)
				{
					if (def?.ModuleStats != null && !def.ModuleStats.IsEmpty())
						withStats++;
				}
				UnityEngine.Debug.Log(
					$"[NetClient] Item DB: {finalItems.Count} definitions, {withStats} with parsed ModuleStats.");
				_pendingItems.Clear();
				_totalExpectedItems = 0;
			}
		}
		/// <summary>
		/// Server URL (e.g., "wss://game.server.example/ws").
		/// </summary> 
		[Header("Connection Settings")]
		[SerializeField] private string serverUrl = "wss://game.server.example/ws";
		public string ServerUrl
		{
			get => serverUrl;
			set => serverUrl = value;
		} 

		/// <summary>
		/// Player name requested in ConnectHello.
		/// Server-assigned PlayerId will be available after handshake.
		/// </summary> 
		[SerializeField] private string playerName = "TestPlayer";
		public string PlayerName { get; set; } = "Unknown";
		/// <summary>
		/// Server-assigned Player ID (available after ConnectAccept).
		/// </summary> 
		public int PlayerId { get; private set; } 

		/// <summary>Rank for this shard. Matches the account when the server allows it.</summary>
		public UserRole SessionRole { get; private set; }
		/// <summary>
		/// Requested sector ID sent in ConnectHello.
		/// </summary> 
		[SerializeField] private int requestedSectorId = 1;
		/// <summary>
		/// Current sector ID (from ConnectAccept or SectorJumpAck).
		/// </summary>
		public int SectorId { get; private set; } 
		public string PendingShipDNA { get; private set; } 
		public ShipStatsSnapshot PendingShipStats { get; private set; } 

		[Header("Optional Features")]
		[SerializeField] private bool enableInputCmd = true;

		/// <summary>
		/// Server-assigned tick rate in Hz (from ConnectAccept).
		/// </summary> 
		public int ServerTickRateHz { get; private set; } = 30;
		/// <summary>
		/// Server-assigned snapshot rate in Hz (from ConnectAccept).
		/// </summary> 
		public int SnapshotRateHz { get; private set; } = 15;
		/// <summary>
		/// Latest received world snapshot.
		/// </summary> 
		public WorldSnapshot LatestSnapshot { get; private set; } 
		/// <summary>
		/// Total number of snapshots received.
		/// </summary> 
		public int SnapshotsReceived { get; private set; } = 0;
		/// <summary>
		/// Number of snapshots discarded due to out-of-order sequence.
		/// </summary> 
		public int OutOfOrderDropped => _outOfOrderDropped; // Public Getter

		/// <summary> Wall-clock time of the last message received from the server. </summary>
		private DateTime _lastMessageUtc = DateTime.UtcNow;
		private DateTime _lastUpdateUtc = DateTime.UtcNow;
		private bool _applicationHasFocus = true;

		/// <summary>
		/// True when a live session was lost; the next successful handshake announces the reconnect.
		/// </summary>
		public bool SessionLostPendingReconnect { get; internal set; }

		/// <summary>
		/// Entity IDs seen in world snapshots during this session.
		/// </summary>
		public HashSet<int> UniqueEntitiesSeen { get; private set; } = new HashSet<int>();
		/// <summary>
		/// Current connection state.
		/// </summary> 
		public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
		/// <summary>
		/// Last error message (if any).
		/// </summary> 
		public string LastError { get; private set; } = string.Empty;
		/// <summary>
		/// Simple ping to server (mock calculation for now).
		/// </summary> 
		public int Latency { get; private set; } = 100;

		/// <summary>
		/// True when connected and ready for gameplay.
		/// </summary> 
		public bool IsConnected => State == ConnectionState.Connected;

		/// <summary>True when the user chose Logout or Disconnect intentionally.</summary>
		public bool UserInitiatedLogout { get; set; } = false;

		private const float ConnectionTimeout = 10f; // Seconds of silence before marking lost
		/// <summary>Generous watchdog grace when the web page is backgrounded.</summary>
		private const float BackgroundConnectionTimeout = 180f;
		/// <summary>Wall-clock silence — works with SocketWaker when the tab stops running Unity Update.</summary>
		private const double WallClockSilenceTimeout = 12.0;
		/// <summary>If a frame takes longer than this, the main thread was hitched. __noSleep stalls
		/// can be 10-20s in a single frame; the server is healthy and streaming but Unity doesn't
		/// get scheduled to process ReceiveLoop or send heartbeats. Skip watchdogs this frame.</summary>
		private const double MainThreadHitchSeconds = 2.0;
		private bool _skipWatchdogAfterHitch = false;

		private float _lastHeartbeatTime;
		private const float HeartbeatInterval = 1f; // Send ping every 1 second

		private DateTime ResolveLastActivityUtc()
		{
			// Only the DotNetWebSocketTransport exposes a socket-level receive time. It may be
			// newer than the last message dispatched on the main thread, so the later of the two
			// is used.
			if (_transport is DotNetWebSocketTransport ds)
			{
				var sock = ds.LastSocketReceiveUtc;
				return sock > _lastMessageUtc ? sock : _lastMessageUtc;
			}
			return _lastMessageUtc;
		}

		/// <summary>
		/// Session reset means we lost server identity context.
		/// Instead of kicking to login, we attempt a reconnect and reauth.
		/// </summary>
		public const string SessionExpiredReason = "SESSION_EXPIRED";
		/// <summary>Shard refused the connection because its player cap was reached.</summary>
		public const string ServerFullReason = "SERVER_FULL";
		private const double StaleSessionSeconds = 240.0;
		private const float ConnectPhaseTimeout = 15f;
		private float _connectPhaseStartTime;
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void EnsureRunInBackground() { Application.runInBackground = true; }

		private void OnApplicationFocus(bool hasFocus)
		{
			// Always track focus — used for watchdog timeout selection, even when RIB is false.
			_applicationHasFocus = hasFocus;

			// With runInBackground on, the dispatcher queue is never trimmed on focus changes.
			// Only the stale-session check, the watchdog lease refresh and any deferred login
			// return run on refocus.
			if (Application.runInBackground)
			{
				if (hasFocus)
				{
					CheckSessionStaleOnRefocus();
					// Time.time does not move while the app is suspended. Without this refresh the
					// frame watchdog would see the whole away time as silence on the first focused
					// frame.
					_lastMessageTime = Time.time;
					UnityMainThreadDispatcher.SetUnfocused(false);
					// A ReturnToLogin that was deferred while unfocused is replayed only here, on
					// the next focus gain.
					if (!string.IsNullOrEmpty(_deferredReturnToLoginReason))
					{
						var deferred = _deferredReturnToLoginReason;
						_deferredReturnToLoginReason = null;
						ReturnToLogin(deferred);
					}
				}
				return;
			}

			if (!hasFocus)
			{
				// Left visibility — kill any in-flight message burst immediately so we
				// do not queue 100+ messages that stutter on return.
				UnityMainThreadDispatcher.CancelBurst();
				UnityMainThreadDispatcher.SetUnfocused(true);
				// The queue is trimmed to 32 when focus is lost and to 48 when it returns. Dropped
				// messages are not replayed.
				if (UnityMainThreadDispatcher.QueuedCount > 32)
					UnityMainThreadDispatcher.TrimQueue(32);
				return;
			}

			CheckSessionStaleOnRefocus();
			// Prevent the watchdog from firing a false positive the very next Update() frame.
			_lastMessageTime = Time.time;
			UnityMainThreadDispatcher.SetUnfocused(false);
			// Shed backlog accumulated while tab was hidden.
			if (UnityMainThreadDispatcher.QueuedCount > 48)
				UnityMainThreadDispatcher.TrimQueue(48);

			if (!string.IsNullOrEmpty(_deferredReturnToLoginReason))
			{
				var deferred = _deferredReturnToLoginReason;
				_deferredReturnToLoginReason = null;
				ReturnToLogin(deferred);
			}
		}

		private void CheckSessionStaleOnRefocus()
		{
			if (State != ConnectionState.Connected)
				return;
			// After 240s with no traffic across a background stint, the session is treated as
			// lost. The client tears down and opens a fresh connection instead of waiting on the
			// watchdogs.
			double idle = (DateTime.UtcNow - ResolveLastActivityUtc()).TotalSeconds;
			if (idle < StaleSessionSeconds)
				return;
			Debug.LogWarning($"[NetClient] No messages for {idle:F0}s across background stint — forcing reconnect.");
			SessionLostPendingReconnect = true;
			ConnectionNotice.Show("Connection to server lost — reconnecting…");
			Disconnect();
			Connect();
		}

		private void OnApplicationPause(bool pause) {
			if (Application.runInBackground) return;
			// Mobile-only legacy path: drain queue on pause so the app doesn't resume into
			// a massive frame spike.  Has no effect in WebGL normally.
			if (!pause) return;
			UnityMainThreadDispatcher.CancelBurst();
			if (UnityMainThreadDispatcher.QueuedCount > 32)
				UnityMainThreadDispatcher.TrimQueue(32);
		}

		private void Awake()
		{
			// A second instance removes only its component, not its GameObject. The first instance
			// stays the singleton.
			if (Instance != null && Instance != this)
			{
				Debug.LogError($"[NetClient] DUPLICATE DETECTED! Existing=(ID:{Instance.GetHashCode()}, State:{Instance.State}), New=(ID:{GetHashCode()}). Destroying new.");
				Destroy(this);
				return;
			}
			Instance = this;

			// Detach from parent to ensure DontDestroyOnLoad works (it only works on root objects)
			transform.SetParent(null);
			DontDestroyOnLoad(gameObject);

			// Add ReConnect component for automatic reconnection
			if (GetComponent<ReConnect>() == null)
			{
				gameObject.AddComponent<ReConnect>();
			}

			// Force static constructor for MessagePack resolver
			MessagePackInitializer.Initialize();
			
			// Route decode errors to the Unity log
			PacketCodec.OnDecodeError = (msg) => Debug.LogError(msg);

			// Ensure PlayerTracker exists
			_playerTracker = GetComponent<PlayerTracker>();
			if (_playerTracker == null)
			{
				_playerTracker = gameObject.AddComponent<PlayerTracker>();
				Debug.Log($"[NetClient] Auto-added PlayerTracker component");
			}
			
			// Subscribe to activity state changes
			_playerTracker.OnActivityStateChanged += OnActivityStateChanged;

			// The blueprint client restores a ship build on every connect, so it lives with this
			// client (as ReConnect does) rather than appearing only once the hangar opens.
			if (FindAnyObjectByType<Services.Hangar.HangarBlueprintClient>() == null)
				gameObject.AddComponent<Services.Hangar.HangarBlueprintClient>();

			Debug.Log($"[NetClient] Awake (ID: {GetHashCode()}) - Singleton Instance ID: {Instance?.GetHashCode()}");
			ScriptManager.ReportInitialization(
				"NetClient", 
				"1.1", 
				"Networking", 
				"Main network client for server communication"
			);
		}

		private void Start()
		{
			Application.runInBackground = true;
			if (EnableNetClientLogging)
				Debug.Log($"[NetClient] Start (ID: {GetHashCode()}) - AutoConnect: {autoConnect} " +
						  $"runInBackground={Application.runInBackground} fullScreenMode={Screen.fullScreenMode}");

			if (PlayerName == "Unknown" && !string.IsNullOrEmpty(playerName)) PlayerName = playerName;

			if (autoConnect)
			{
				// Guard against re-initializing mid-session
				if (State != ConnectionState.Disconnected)
				{
					Debug.LogWarning($"[NetClient] AutoConnect requested but state is {State}. Skipping.");
					return;
				}
				Connect();
			}
		}

		/// <summary>Optional verbose logging for Pong / heartbeat noise.</summary>
		public bool EnableHeartbeatLogging { get; set; }

		/// <summary>
		/// Verbose NetClient diagnostics (handshake, snapshots, decode noise).
		/// Off by default.
		/// </summary>
		public bool EnableNetClientLogging { get; set; } = false;

        /// <summary>
        /// Updates the client during Unity's main thread.
        /// Processes heartbeat, watchdog, and incoming messages.
        /// </summary>
        private void Update()
		{
			// Hitch detection: if this frame took huge wall-clock time, the main thread
			// was blocked (browser stall, GC, etc.). The server is fine and has queued
			// messages. Skip watchdogs this frame so the burst can drain before the
			// timeout fires. Also reset _lastMessageTime so the check below is clean.
			DateTime _now = DateTime.UtcNow;
			// A hitch only counts while focused, because an unfocused tab is expected to skip
			// frames and has its own longer timeouts. Example: if the last Update ran 15s ago, 15
			// > 2.0 and the watchdogs are skipped for this one frame.
			bool _hitched = _applicationHasFocus && (_now - _lastUpdateUtc).TotalSeconds > MainThreadHitchSeconds;
			_skipWatchdogAfterHitch = _hitched;
			_lastUpdateUtc = _now;
			// Refreshing both activity clocks here makes the next frame measure silence from now,
			// not from before the stall.
			if (_skipWatchdogAfterHitch)
			{
				// Give ourselves a fresh lease so the watchdogs below don't see a 30-40s gap
				// and trip the timeout even though the server is healthy.
				_lastMessageTime = Time.time;
				_lastMessageUtc = _now;
				if (EnableNetClientLogging)
					Debug.LogWarning("[NetClient] Main-thread hitch detected — watchdogs skipped for one frame.");
			}

			// GUARD: Only run gameplay logic if we are NOT in Login scene
			if (SceneManager.GetActiveScene().name == "Login")
			{
				if (State == ConnectionState.Disconnected)
				{
					Debug.Log("[NetClient] Login scene detected - Self-destructing to prevent conflicts.");
					if (_transport != null) _transport.Disconnect();
					Destroy(gameObject);
					return;
				}
			}
            // --- Connecting Watchdog (All Platforms) ---
            // Catch hangs in socket setup or TLS before the handshake even starts.
            if (State == ConnectionState.ConnectingSocket || State == ConnectionState.Handshaking)
            {
                // Both the socket phase and the handshake phase share one 15s budget. It restarts
                // at Connect, at transport connect and at ForceHandshakeResync.
                if (Time.time - _connectPhaseStartTime > ConnectPhaseTimeout)
                {
                    string phase = State.ToString();
                    Debug.LogError($"[NetClient] Connect timed out after {ConnectPhaseTimeout}s in phase {phase}");
                    LastError = "Connection attempt timed out (" + phase + ")";
                    Disconnect();
                }
            }

            if (State == ConnectionState.Connected)
            {
                // Dynamic timeout: longer when the OS has backgrounded the browser (RIB=false).
                float activeTimeout = _applicationHasFocus ? ConnectionTimeout : BackgroundConnectionTimeout;
				// The frame-time watchdog uses Time.time, which stops advancing while the player
				// loop is not running. It is paired with the wall-clock check below so that either
				// one can catch silence.
				if ((Time.time - _lastMessageTime > activeTimeout) && !_skipWatchdogAfterHitch)
				{
					Debug.LogError($"[NetClient] Connection timed out after {activeTimeout}s (focused={_applicationHasFocus})");
					// Mark that we lost a real session so the next reconnect uses specific
					// wording instead of the generic "Reconnecting to server…".
					SessionLostPendingReconnect = true;
					Disconnect();
				}

				// Wall-clock silence watchdog — uses DateTime, immune to Invoke throttling.
				// Uses the most recent of: any server message (_lastMessageUtc) or the
				// DotNetWebSocketTransport's raw socket-receive time. ClientWebSocket's
				// background ReceiveLoop keeps receive timestamps fresh even while WebGL
				// throttles Unity Update(), so this never fires false-positive for a
				// tab that is just slow to repaint — only when bytes actually stop flowing
				// at the socket level. 180s window covers AFK / long reading without false trips.
				double wallSilence = (DateTime.UtcNow - ResolveLastActivityUtc()).TotalSeconds;
				// The unfocused wall-clock window is a literal 180, equal to
				// BackgroundConnectionTimeout but not linked to it, so change both together.
				double wallTimeout = _applicationHasFocus ? WallClockSilenceTimeout : 180.0;
				// Both watchdogs can fire in the same frame. The second Disconnect then runs with
				// no transport and only clears state again.
				if (wallSilence > wallTimeout && !_skipWatchdogAfterHitch)
				{
					string via = _transport is DotNetWebSocketTransport ? "socket" : "main-thread";
					Debug.LogError($"[NetClient] No server messages for {wallSilence:F0}s (wall clock via {via}, focused={_applicationHasFocus}) — connection is dead. Forcing reconnect.");
					SessionLostPendingReconnect = true;
					Disconnect();
				}

				// Heartbeat (after watchdog so watchdog takes priority)
				if (Time.time - _lastHeartbeatTime > HeartbeatInterval)
				{
					_lastHeartbeatTime = Time.time;
					SendHeartbeat();
				}
			}

            UnityMainThreadDispatcher.Update();

            // Drive per-transport dispatch on the main thread so we never touch Unity
            // APIs from a background thread.
            (_transport as WebGLWebSocketTransport)?.Poll();
            (_transport as UdpTransport)?.Poll();

            // Drain straggler WeaponShotBroadcast packets.
            WeaponRemoteShotRelay.Drain();

            BlasterVolleyVisualSync.Tick();

            Gameplay.RocketClient.EnsureHandler(); // Retry in case component was added after ConnectAccept
            
            // Handshake Resend (Every 0.5s if no accept yet)
            if (State == ConnectionState.Handshaking && !_isHandshakeComplete)
            {
                // The hello is resent every 0.5s until the accept arrives, bounded by the 15s
                // connect-phase watchdog.
                if (Time.time - _lastHelloSendTime >= HelloRetryInterval)
                {
                    SendConnectHello();
                    _lastHelloSendTime = Time.time;
                }
            }
		}

		private float _lastHelloSendTime = 0f;
		private const float HelloRetryInterval = 0.5f;
		private bool _isHandshakeComplete = false;
		private int _previousSessionPlayerId;
		private bool _reconstructRequestPending;
		private bool _destructionUiHooked;

		/// <summary>Begin connection to server.</summary>
		public void Connect()
		{
			// Connect is a no-op unless fully disconnected. Callers that want a fresh socket call
			// Disconnect first, as CheckSessionStaleOnRefocus does.
			if (State != ConnectionState.Disconnected)
			{
				Debug.LogWarning("[NetClient] Already connecting or connected");
				return;
			}

			Debug.Log("[NetClient] Connecting to " + serverUrl + "... Called from:\n" + Environment.StackTrace);

			State = ConnectionState.ConnectingSocket;
			_connectPhaseStartTime = Time.time;
			LastError = string.Empty;
			_isHandshakeComplete = false;
			IsItemSyncComplete = false;

			// Get ReConnect component reference
			var reConnect = GetComponent<ReConnect>();

			// Reset kick status on manual connect (user intervention overrides kick)
			if (reConnect != null) reConnect.WasKicked = false;

			// Clean up existing transport if any
			if (_transport != null)
			{
				// The handlers are detached before a stale transport is dropped, so its late
				// callbacks cannot change this session's state.
				_transport.OnConnected -= OnTransportConnected;
				_transport.OnDisconnected -= OnTransportDisconnected;
				_transport.OnMessage -= OnTransportMessage;

				_transport.Disconnect();
				_transport = null;
			}

			// Create transport (handles WebGL vs Standalone automatically)
			_transport = TransportFactory.CreateTransport(serverUrl);

			_transport.OnConnected += OnTransportConnected;
			_transport.OnDisconnected += OnTransportDisconnected;
			_transport.OnMessage += OnTransportMessage;

			_transport.Connect(serverUrl);
		}
		/// <summary>
		/// Sends a MessagePack Ping heartbeat to the server.
		/// </summary>
		private void SendHeartbeat()
        {
             if (State != ConnectionState.Connected) return;
             
            var ping = new Shared.Protocol.Messages.Ping { ClientTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
			if (EnableHeartbeatLogging)
				Debug.Log("[NetClient] Sending Heartbeat (Ping)...");

			// Envelope format: [ModuleId][NetMsgId][Payload]
			byte[] packet = PacketCodec.Encode(NetMsgId.Ping, ping);
			_transport.Send(packet);
        }

		/// <summary>Disconnect from server.</summary>
		public void Disconnect()
		{
			// Cancel any trade / P2I session before tearing down the socket.
			Services.Trading.TradeSessionUI.EndActiveTradeSession(false);

			// The id is captured before it is zeroed. It is used for the goodbye packet and later
			// to clean up the old session at the next ConnectAccept.
			int idToDestroy = PlayerId;

			// Send explicit disconnect notification to server if we have an ID
			if (_isHandshakeComplete && idToDestroy != 0 && _transport != null)
			{
				try
				{
					var disconnectMsg = new DisconnectNotify { PlayerId = idToDestroy };
					byte[] packet = PacketCodec.Encode(NetMsgId.DisconnectNotify, disconnectMsg);
					_transport.Send(packet);
				}
				catch (Exception e)
				{
					Debug.LogWarning($"[NetClient] Failed to send DisconnectNotify: {e.Message}");
				}
			}

			if (_transport != null)
			{
				// The handlers are detached before the transport is disconnected, so its own
				// disconnect callback cannot overwrite LastError or state during teardown.
				_transport.OnConnected -= OnTransportConnected;
				_transport.OnDisconnected -= OnTransportDisconnected;
				_transport.OnMessage -= OnTransportMessage;

				_transport.Disconnect();
				_transport = null;
			}

			UnityMainThreadDispatcher.Clear();
			UI.FleetFeedFeedTab.ClearSession();
			State = ConnectionState.Disconnected;
			_isHandshakeComplete = false;
			_previousSessionPlayerId = idToDestroy;
			PlayerId = 0;
			
			VelteDor.Client.Gameplay.GmCheatsState.Clear();

			PlayerIdentity.Clear();
			LatestSnapshot = null;
			ClearAsteroidSessionState();
		}

		public void ClearLocalSessionData()
		{
			PendingShipDNA = null;
			PendingShipStats = null;
			PlayerName = "Unknown";
			ClearAsteroidSessionState();
		}

		private void ClearAsteroidSessionState()
		{
			LastAsteroidField = null;
			_lastGeneratedAsteroidSeed = 0;
		}

		/// <summary>Called when transport disconnects (or is destroyed).</summary>
		/// <param name="error">Error message.</param>
		private void OnTransportDisconnected(string error)
		{
			Debug.LogWarning($"[NetClient] Transport disconnected: {error}");
			Services.Trading.TradeSessionUI.EndActiveTradeSession(false);
			State = ConnectionState.Disconnected;
			LastError = error;
			_isHandshakeComplete = false; // Important for handshake check
			GmCheatsState.Clear();
			TokenStorage.ClearSessionRole();

			// Only flag a session-lost event while a real in-world player still exists — otherwise
			// the pre-handshake reconnect wave would fire ConnectionNotice on every transient error.
			if (PlayerId != 0)
				SessionLostPendingReconnect = true;
		}

		private string _deferredReturnToLoginReason;

		private void RequestReturnToLogin(string reason)
		{
			ReturnToLogin(reason);
		}


		// Priority dispatch: routes loot box responses straight to LootBoxInteractClient.
		private static bool TryDispatchLootBoxResponse(byte[] data)
		{
			if (data == null || data.Length <= 3) return false;
			// The envelope is one leading byte, then the message id as a little-endian ushort in
			// bytes 1 and 2, then the payload from byte 3. Example: bytes 0x07 0x34 0x12 give id
			// 0x1234. A packet of 3 bytes or fewer has no payload and is left to the normal decode
			// path.
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			var msgId = (Shared.Protocol.NetMsgId)msgIdRaw;
			if (msgId != Shared.Protocol.NetMsgId.LootBoxContentsGetResponse &&
				msgId != Shared.Protocol.NetMsgId.LootBoxInteractResponse)
				return false;
			byte[] payload = new byte[data.Length - 3];
			System.Array.Copy(data, 3, payload, 0, payload.Length);
			return Client.Gameplay.LootBoxInteractClient.TryDispatchResponse(msgId, payload);
		}

		private static bool TryDispatchGmCheatsResponse(byte[] data)
		{
			if (data == null || data.Length <= 3)
				return false;
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			if (msgIdRaw != (ushort)Shared.Protocol.NetMsgId.GmCheatsResponse)
				return false;
			Client.Gameplay.GmCheatsClient.EnsureHandler();
			byte[] payload = new byte[data.Length - 3];
			System.Array.Copy(data, 3, payload, 0, payload.Length);
			Client.Gameplay.GmCheatsClient.OnResponsePayload(payload);
			return true;
		}

		private static bool TryDispatchGmUserAdminResponse(byte[] data)
		{
			if (data == null || data.Length <= 3)
				return false;
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			var msgId = (Shared.Protocol.NetMsgId)msgIdRaw;
			switch (msgId)
			{
				case Shared.Protocol.NetMsgId.GmUserSearchResponse:
				case Shared.Protocol.NetMsgId.GmUserActionResponse:
				{
					byte[] payload = new byte[data.Length - 3];
					System.Array.Copy(data, 3, payload, 0, payload.Length);
					return Client.Gameplay.GmUserSearchClient.TryDispatchResponse(msgId, payload);
				}
				default:
					return false;
			}
		}

		private static bool TryDispatchGmDropDestructionResponse(byte[] data)
		{
			if (data == null || data.Length <= 3)
				return false;
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			var msgId = (Shared.Protocol.NetMsgId)msgIdRaw;
			switch (msgId)
			{
				case Shared.Protocol.NetMsgId.GmDropTablesGetResponse:
				case Shared.Protocol.NetMsgId.GmDropTableSaveResponse:
				case Shared.Protocol.NetMsgId.GmDropTableDeleteResponse:
				case Shared.Protocol.NetMsgId.GmEntityTemplatesGetResponse:
				case Shared.Protocol.NetMsgId.GmEntityTemplateSaveResponse:
				case Shared.Protocol.NetMsgId.GmEntityTemplateDeleteResponse:
				case Shared.Protocol.NetMsgId.GmEntitySpawnResponse:
				{
					byte[] payload = new byte[data.Length - 3];
					System.Array.Copy(data, 3, payload, 0, payload.Length);
					if (msgId == Shared.Protocol.NetMsgId.GmEntitySpawnResponse)
						return Client.Gameplay.GmEntitySpawnClient.TryDispatchResponse(payload);
					return Client.Gameplay.GmDropDestructionClient.TryDispatchResponse(msgId, payload);
				}
				default:
					return false;
			}
		}

		private static bool TryDispatchSpawnTriggerResponse(byte[] data)
		{
			if (data == null || data.Length <= 3)
				return false;
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			var msgId = (Shared.Protocol.NetMsgId)msgIdRaw;
			switch (msgId)
			{
				case Shared.Protocol.NetMsgId.SpawnTriggerFiredResponse:
				case Shared.Protocol.NetMsgId.SpawnTriggerCatalogGetResponse:
				{
					byte[] payload = new byte[data.Length - 3];
					System.Array.Copy(data, 3, payload, 0, payload.Length);
					return Client.Gameplay.SpawnTriggerClient.TryDispatchResponse(msgId, payload);
				}
				default:
					return false;
			}
		}

		private static bool TryDispatchCraftingResponse(byte[] data)
		{
			if (data == null || data.Length <= 3)
				return false;
			ushort msgIdRaw = (ushort)(data[1] | (data[2] << 8));
			var msgId = (Shared.Protocol.NetMsgId)msgIdRaw;
			switch (msgId)
			{
				case Shared.Protocol.NetMsgId.CraftingStatePacket:
				case Shared.Protocol.NetMsgId.ResearchStartResponse:
				case Shared.Protocol.NetMsgId.CraftModuleResponse:
				{
					byte[] payload = new byte[data.Length - 3];
					System.Array.Copy(data, 3, payload, 0, payload.Length);
					return Client.Services.Crafting.CraftingClient.TryDispatchResponse(msgId, payload);
				}
				default:
					return false;
			}
		}

		/// <summary>Called when transport sends a message.</summary>
		/// <param name="data">Message bytes.</param>
		private void OnTransportMessage(byte[] data)
		{
			// Both the frame clock and the wall clock are refreshed on every packet, including
			// those handled by the hooks. This keeps either watchdog in Update from tripping while
			// any traffic still arrives.
			_lastMessageTime = Time.time;
			_lastMessageUtc = DateTime.UtcNow;

			// These pre-decode hooks run before PacketCodec.TryDecode and return on the first one
			// that claims the packet, so their message ids never reach the switch below or any
			// registered handler. Each hook reads only the header, so the order matters only if
			// two of them claim the same id.
			if (TryDispatchGmCheatsResponse(data))
				return;
			if (TryDispatchGmUserAdminResponse(data))
				return;
			if (TryDispatchGmDropDestructionResponse(data))
				return;
			if (TryDispatchSpawnTriggerResponse(data))
				return;
			if (TryDispatchCraftingResponse(data))
				return;
			if (TryDispatchLootBoxResponse(data))
				return;

			// Decode message
			if (!PacketCodec.TryDecode(data, out NetMsgId msgId, out object message))
			{
				// Hexdump first 10 bytes
				string hex = BitConverter.ToString(data, 0, Mathf.Min(data.Length, 10));
				Debug.LogWarning($"[NetClient] Failed to decode packet (len: {data.Length}). Header: {hex}...");
				return;
			}

			// Handle message
			switch (msgId)
			{
				case NetMsgId.ConnectAccept:
					HandleConnectAccept((ConnectAccept)message);
					break;

				case NetMsgId.WorldSnapshot:
					HandleWorldSnapshot((WorldSnapshot)message);
					break;

				case NetMsgId.Pong:
					HandlePong((Pong)message);
					break;

				case NetMsgId.AsteroidField:
					HandleAsteroidField((AsteroidField)message);
					break;

				case NetMsgId.ActivityStateApproval:
					HandleActivityStateApproval((ActivityStateApproval)message);
					break;

				case NetMsgId.StorageIdAssigned:
					var sidPacket = (StorageIdAssigned)message;
					
					// Special Case: 999 = Direct Storage Purchase
					if (sidPacket.SlotIndex == 999)
					{
						InventoryManager.Instance?.OnStoragePurchased(sidPacket.StorageId, null);
					}
					else
					{
						// Normal ShipInventory Assignment
						ShipInventoryManager.Instance?.OnStorageIdReceived(sidPacket.SlotIndex, sidPacket.StorageId);
					}
					break;

				case NetMsgId.Inventory:
					// Inventory packet comes AFTER StorageIdAssigned - pass the payload to handlers
					byte[] payload = new byte[data.Length - 3]; // Skip 3-byte header
					System.Array.Copy(data, 3, payload, 0, payload.Length);
					
					// Forward to InventoryManager
					// Force singleton init to ensure handler is registered
					if (!_handlers.TryGetValue(msgId, out var inventoryHandlers))
					{
						InventoryManager.Instance.EnsureHandlerRegistered();
						_handlers.TryGetValue(msgId, out inventoryHandlers);
					}

					if (inventoryHandlers != null)
					{
						inventoryHandlers(payload);
					}
					break;

				case NetMsgId.DisconnectNotify:
					HandleDisconnectNotify((DisconnectNotify)message);
					break;

				case NetMsgId.UpdateShipVisuals:
				{
					HandleUpdateShipVisuals((UpdateShipVisualsPacket)message);
					break;
				}

				case NetMsgId.ShipStatsUpdate:
				{
					HandleShipStatsUpdate((ShipStatsSnapshot)message);
					break;
				}

				case NetMsgId.ShipActionResult:
				{
					HandleShipActionResult((ShipActionResult)message);
					break;
				}

				case NetMsgId.ConsoleResponse:
				{
					var resp = (ConsoleResponsePacket)message;
					if (resp.Success)
						Debug.Log($"<color=green>[Command] {resp.Message}</color>");
					else
						Debug.Log($"<color=red>[Command] {resp.Message}</color>");
					ConsoleResponseReceived?.Invoke(resp.Success, resp.Message ?? string.Empty);
					break;
				}

				case NetMsgId.ItemDefinitionsList:
					HandleItemDefinitionsList((ItemDefinitionsList)message);
					break;

				case NetMsgId.SectorJumpAck:
					HandleSectorJumpAck((SectorJumpAck)message);
					break;

				case NetMsgId.PlayerDestructionEvent:
					HandlePlayerDestructionEvent((PlayerDestructionEvent)message);
					break;

				case NetMsgId.PlayerReconstructAck:
					HandlePlayerReconstructAck((PlayerReconstructAck)message);
					break;

				case NetMsgId.UnderAttackNotify:
					HandleUnderAttackNotify((UnderAttackNotify)message);
					break;

				case NetMsgId.WeaponShotBroadcast:
				{
					HandleWeaponShotBroadcast((WeaponShotBroadcast)message);
					break;
				}
				case NetMsgId.BarrelExitSyncBroadcast:
				{
					HandleBarrelExitSyncBroadcast((BarrelExitSync)message);
					break;
				}

				case NetMsgId.SaveBlueprintResponse:
				{
					Services.Hangar.HangarBlueprintClient.Instance.DispatchSaveResponse((SaveBlueprintResponsePacket)message);
					break;
				}

				case NetMsgId.BuildShipFromBlueprintResponse:
				case NetMsgId.BlueprintDnaResponse:
				{
					if (_handlers.TryGetValue(msgId, out var bpHandlers) && data.Length > 3)
					{
						byte[] bpPayload = new byte[data.Length - 3];
						Buffer.BlockCopy(data, 3, bpPayload, 0, bpPayload.Length);
						bpHandlers?.Invoke(bpPayload);
					}
					break;
				}

				default:
					// Pass to registered handlers
					if (_handlers.TryGetValue(msgId, out var handlers))
					{
						if (data.Length > 3)
						{
							byte[] fullPayload = new byte[data.Length - 3];
							Buffer.BlockCopy(data, 3, fullPayload, 0, fullPayload.Length);
							handlers?.Invoke(fullPayload);
						}
					}
					else
					{
						Debug.Log($"[NetClient] Received {msgId} (not handled yet)");
					}
					break;
			}
		}
		
		/// <summary> Sends the client handshake hello and logs the visual-identity summary. </summary>
		private void SendConnectHello()
		{
			// Prefer TokenStorage username (fresh, synchronously set during login) over the
			// async-fetched PlayerName field, which may not be populated yet.
			if (string.IsNullOrWhiteSpace(PlayerName) || PlayerName == "Unknown")
			{
				if (!string.IsNullOrWhiteSpace(TokenStorage.Username))
					PlayerName = TokenStorage.Username;
			}

			var hello = new ConnectHello
			{
				ProtocolVersion     = 1,
				ClientId            = SystemInfo.deviceUniqueIdentifier,
				PlayerName          = PlayerName,
				RequestedSectorId   = requestedSectorId,
				ClientTimeMsUtc     = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				AccessToken         = TokenStorage.HasAccessToken ? TokenStorage.AccessToken : null,
				TutorialInProgress  = ResolveTutorialInProgressForConnect()
			};

			byte[] packet = PacketCodec.Encode(NetMsgId.ConnectHello, hello);
			_transport.Send(packet);

			bool hasToken = !string.IsNullOrEmpty(hello.AccessToken);
			Debug.Log($"[NetClient] Sent ConnectHello (player: {PlayerName}, sector: {requestedSectorId}, hasToken: {hasToken})");
		}

		private static bool ResolveTutorialInProgressForConnect()
		{
			return Client.UI.GameSettings.PlayTutorialEnabled
				&& Client.UI.Tutorial.TutorialCatalog.RequiresTutorial(null);
		}


		/// <summary>Called when transport connection is established.</summary>
		private void OnTransportConnected()
		{
			Debug.Log("[NetClient] Transport connected - starting handshake");
			State = ConnectionState.Handshaking;
			_connectPhaseStartTime = Time.time;
			
			SendConnectHello();
			_lastHelloSendTime = Time.time;
		}

		/// <summary>
		/// Tears down the current session and performs a fresh ConnectHello handshake.
		/// Falls back to a full Connect() when the transport was lost.
		/// </summary>
		/// <param name="reason">Optional diagnostic tag preserved in the debug log.</param>
		public void ForceHandshakeResync(string reason = null)
		{
			// A resync needs a live socket. Without one it falls back to a full Connect.
			if (_transport == null || !_transport.IsConnected)
			{
				Connect();
				return;
			}

			if (!string.IsNullOrEmpty(reason))
				Debug.LogWarning($"[NetClient] Forcing handshake resync: {reason}");

			_isHandshakeComplete = false;
			State = ConnectionState.Handshaking;
			_connectPhaseStartTime = Time.time;
			// Setting the time to 0 makes the Update resend timer treat the hello as overdue.
			_lastHelloSendTime = 0f; // ensure the next Update() builds a fresh hello immediately
			SendConnectHello();
		}
		
		/// <summary> Client-side RNG seed received in the connection-accepted message. </summary>
		public int SectorSeed { get; private set; }

		/// <summary>Processes the server's ConnectAccept response and caches spawn room, sector, and ship visual DNA.</summary>
		private void HandleConnectAccept(ConnectAccept accept)
		{
			Debug.Log(
				$"[NetClient] ConnectAccept received! PlayerId={accept.PlayerId}, SectorId={accept.SectorId}");

			// Cleanup is keyed to the player id saved by the last Disconnect. That id is zeroed
			// right after, so a later accept does not clean up again.
			GameSessionCleanup.PrepareForConnectAccept(_previousSessionPlayerId);
			_previousSessionPlayerId = 0;

			_isHandshakeComplete = true;
			State = ConnectionState.Connected;
			if (SessionLostPendingReconnect)
			{
				SessionLostPendingReconnect = false;
				UI.ConnectionNotice.Show("Reconnected.");
			}

			// Initialize local sequence ID counter based on current time to ensure uniqueness
			// using Lower 31 bits of Unix MS timestamp
			long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// The seed keeps the low 31 bits of the Unix millisecond time and forces bit 0 on, so
			// the first id is odd and never 0. Send methods return 0 to mean "not sent". Example:
			// with now = 0x1_8000_0002 the result is 0x0000_0003.
			_nextShipActionRequestId = (uint)((now & 0x7FFFFFFFL) | 1L);

			// 1) World / network identity from ConnectAccept — SectorId = DB `sectors.id` (matches sectors.script_id).
			PlayerId = accept.PlayerId;
			// Any Rebuild press that was queued before the handshake is sent here, once the state is
			// Connected and PlayerId comes from this accept.
			FlushPendingReconstructRequest();
			SectorId = accept.SectorId;
			SessionRole = (UserRole)accept.SessionRole;
			TokenStorage.SetSessionRole(SessionRole);
			Debug.Log($"[NetClient] Rank on this server: {SessionRole}");
			SectorSeed = accept.SectorSeed;
			ServerTickRateHz = accept.ServerTickRateHz;
			SnapshotRateHz = accept.SnapshotRateHz;
			_playerTracker?.OnSessionHandshakeComplete();
			// Reset the watchdog so the first WorldSnapshot gets a full timeout window.
			_lastMessageTime = Time.time;
			SpawnPosition = new Vector3(
				accept.SpawnPosition.X,
				accept.SpawnPosition.Y,
				accept.SpawnPosition.Z
			);
			SpawnRotation = new Quaternion(
				accept.SpawnRotation.X,
				accept.SpawnRotation.Y,
				accept.SpawnRotation.Z,
				accept.SpawnRotation.W
			);
			
			Debug.Log($"[NetClient] Authoritative Spawn: {SpawnPosition}");

			// ─────────────────────────────────────────────────────────
			// Reset snapshot tracking for fresh connection
			// This ensures proper diagnostics and accounts for server restarts
			// ─────────────────────────────────────────────────────────
			_lastAppliedSequence = 0;
			// Sequence tracking restarts at 0 for each session, so a server that restarted its
			// counter is not dropped as out of order.
			_outOfOrderDropped = 0;
			SnapshotsReceived = 0;

			UniqueEntitiesSeen.Clear();
			LatestSnapshot = null;
			PlayerIdentity.Clear(); // Clear aligned entities for the new session
			_snapshotLogCount = 0; // Reset so the first 5 snapshots of the new session always log
			_lastDiscardLogTime = 0f; // Reset so the new session always logs its first discard

			Debug.Log("[NetClient] Snapshot tracking reset for new session");
			GmCheatsClient.EnsureHandler();
			
			// 3. Store Ship Visual DNA
			// ------------------------------------------
			string dna = accept.ShipVisualDNA;
			
			// Default Starter Loadout if server sends NO DNA
			// This ensures the player always has a visible ship even on legacy server or empty DB logic
			if (string.IsNullOrEmpty(dna))
			{
				// Fallback ship visual DNA, used only when the accept carries none.
				dna = "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0";
				Debug.Log("[NetClient] No Ship Visual DNA from server, using default starter loadout");
			}

			PendingShipDNA = dna;
			var (_, decodedModules) = ShipVisualDNA.Decode(dna);
			Debug.Log($"[NetClient] Stored PendingShipDNA ({decodedModules?.Count ?? 0} module(s)): {PendingShipDNA}");

			if (accept.ShipStats != null)
			{
				// Use the server snapshot for local stat display/HUD. It rides in ConnectAccept
				// so the cockpit HUD can initialize inside ConnectAccept handling and the client
				// avoids a second pre-ship-spawn stats wait.
				PendingShipStats = accept.ShipStats;
				Debug.Log($"[NetClient] ConnectAccept ship stats: Mass={accept.ShipStats.Mass:F0} Thrust={accept.ShipStats.Thrust:F0} Energy={accept.ShipStats.CurrentEnergy:F1}/{accept.ShipStats.EnergyCapacity:F1} MJ");
			}
			else
			{
				// Without stats in ConnectAccept, the first ShipStatsUpdate packet is the fallback.
				Debug.LogWarning("[NetClient] ConnectAccept had no ShipStats — waiting for ShipStatsUpdate packet.");
			}

			// Stats are applied and asteroids are generated before OnConnected fires, so
			// subscribers see a complete state in one call.
			TryApplyPendingShipStats();
			GenerateAsteroidsLocally();

			// NOW fire OnConnected so local ShipSpawner picks up the complete state in one call
			UI.ShipHudVisibility.Refresh();
			Gameplay.InventoryManager.Instance.EnsureHandlerRegistered();
			Debug.Log("[NetClient] Firing OnConnected event...");
			// A failing subscriber is logged and does not stop the item, rocket and city requests
			// that follow.
			try { OnConnected?.Invoke(); }
			catch (Exception ex) { Debug.LogError($"[NetClient] OnConnected callback failed: {ex.Message}"); }

			Client.UI.Tutorial.TutorialAsteroidSpawner.OnSessionConnected();

			// Request item definitions from the server.
			SendRequestItemDefinitions();
			Gameplay.RocketMagazineStore.Request();
			Client.Services.CityBuilder.CityBuilderClient.RequestCityState();

			try
			{
				// Input reporting is (re)started only after PlayerId is known. SendInputCmd also
				// drops frames before then.
				if (enableInputCmd) UpdateReportingFrequency(_playerTracker.CurrentActivityState);
			}
			catch (Exception ex) { Debug.LogWarning($"[NetClient] UpdateReportingFrequency failed (non-fatal): {ex.Message}"); }
		}

		/// <summary>
		/// Replays the asteroid seed on the client so every player sees identical field layouts.
		/// </summary>
		private void GenerateAsteroidsLocally()
		{
			Debug.Log($"[NetClient] Generating Asteroids Locally with Seed: {SectorSeed}...");
			var asteroids = AsteroidGenerator.Generate(SectorSeed);

			var field = new AsteroidField
			{
				Asteroids = asteroids,
				ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
			};

			Debug.Log($"[NetClient] Generated {field.Asteroids.Count} asteroids.");
			_lastGeneratedAsteroidSeed = SectorSeed;
			LastAsteroidField = field;
			OnAsteroidFieldReceived?.Invoke(field);
			VelteDor.Client.Gameplay.AsteroidSpawner.NotifyFieldReady();
		}
		/// <summary>
		/// Processes WorldSnapshot message
		/// AUTHORITATIVE: Receives server-calculated state
		/// APPLIES: Latest state
		/// </summary>
		private void HandleWorldSnapshot(WorldSnapshot snapshot)
		{
			// DIAGNOSTIC: Log first few snapshots to verify what's being received
			if (EnableNetClientLogging && _snapshotLogCount < 5)
			{
				Debug.Log($"[NetClient] Snapshot #{_snapshotLogCount + 1}: Seq={snapshot.SequenceNumber}, " +
						  $"Tick={snapshot.ServerTick}, Time={snapshot.ServerTimeMsUtc}, " +
						  $"Entities={snapshot.Entities.Length}, LastApplied={_lastAppliedSequence}");
				_snapshotLogCount++;
			}
			
			// STALE SNAPSHOT GUARD
			// If we receive a snapshot with sequence <= our last applied, it's stale
			// This can happen after reconnect or during packet reordering
			if (snapshot.SequenceNumber <= _lastAppliedSequence)
			{
				_outOfOrderDropped++;
				// Rate-limit the discard log to once per second
				if (UnityEngine.Time.time - _lastDiscardLogTime >= 1.0f) {
					Debug.LogWarning($"[NetClient] Out-of-order discard: IncomingSeq={snapshot.SequenceNumber} <= " +
									 $"LastApplied={_lastAppliedSequence} (total dropped: {_outOfOrderDropped})");
					_lastDiscardLogTime = UnityEngine.Time.time;
				}
				return;
			}
			
			// VALID SNAPSHOT - Apply it
			LatestSnapshot = snapshot;
			SnapshotsReceived++;
			_lastAppliedSequence = snapshot.SequenceNumber;
			
			// Align world entity identities
			PlayerIdentity.ApplySnapshot(snapshot);
			
			// Track unique entities seen
			foreach (var entity in snapshot.Entities)
			{
				UniqueEntitiesSeen.Add(entity.EntityId);
			}
			
			// Periodic verbose log
			if (EnableNetClientLogging && SnapshotsReceived % 60 == 0)
			{
				Debug.Log($"[NetClient] Snapshot #{SnapshotsReceived}: Seq={snapshot.SequenceNumber}, " +
						  $"Entities={snapshot.Entities.Length}, UniqueEntities={UniqueEntitiesSeen.Count}");
			}
		}

		private void HandleAsteroidField(AsteroidField packet)
		{
			// An empty server field is ignored so it cannot overwrite the locally generated field.
			if (packet?.Asteroids == null || packet.Asteroids.Count == 0)
			{
				Debug.LogWarning("[NetClient] Ignoring empty AsteroidField from server (client generates locally).");
				return;
			}

			Debug.Log($"[NetClient] Received AsteroidField with {packet.Asteroids.Count} asteroids.");
			// The seed is recorded as if it were generated locally, so a later jump to the same
			// seed does not regenerate and overwrite the field received here.
			_lastGeneratedAsteroidSeed = SectorSeed;
			LastAsteroidField = packet;
			OnAsteroidFieldReceived?.Invoke(packet);
			VelteDor.Client.Gameplay.AsteroidSpawner.NotifyFieldReady();
		}
		/// <summary>
		/// Processes Pong message.
		/// Calculates Round Trip Time (RTT).
		/// </summary>
		private void HandlePong(Pong pong)
		{
			long localNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			long rtt = localNow - pong.ClientTimeMsUtc;
			
			if (EnableHeartbeatLogging) 
				Debug.Log($"[NetClient] Pong received (RTT: {rtt}ms)");
		}
		
		/// <summary>Last asteroid field generated locally or received from the server.</summary>
		public AsteroidField LastAsteroidField { get; private set; }

		/// <summary>
		/// Fired when the server teleports the local player (sector jump ack or death respawn).
		/// Subscribers snap rigidbody/transform to the authoritative pose on the main thread.
		/// </summary>
		public event Action<Vector3, Quaternion> OnTeleport;

		#region Player Death & Respawn

		private void EnsureDestructionUiHooked()
		{
			if (_destructionUiHooked)
				return;
			DestroyedOverlayUI.EnsureExists();
			if (DestroyedOverlayUI.Instance == null)
				return;
			// The hook is attached only once. The flag stays false when no overlay instance
			// exists, so a later call can try again.
			DestroyedOverlayUI.Instance.OnReconstructClicked += SendReconstructRequest;
			_destructionUiHooked = true;
		}

		/// <summary>Requests server-side respawn at the player's last docking station.</summary>
		public void SendReconstructRequest()
		{
			// A Rebuild pressed before the handshake is kept as a flag and replayed by
			// FlushPendingReconstructRequest. Presses while pending collapse into one request.
			if (!_isHandshakeComplete || PlayerId == 0)
			{
				_reconstructRequestPending = true;
				Debug.Log("[NetClient] Rebuild pressed before the connection was ready - it will be sent as soon as the handshake completes.");
				return;
			}
			_reconstructRequestPending = false;

			var request = new PlayerReconstructRequest { PlayerId = PlayerId, RequestId = _nextReconstructRequestId++ };
			Send(NetMsgId.PlayerReconstructRequest, (object)request);
			Debug.Log($"[NetClient] Reconstruct requested (id={request.RequestId})");
		}

		private void FlushPendingReconstructRequest()
		{
			if (!_reconstructRequestPending)
				return;

			Debug.Log("[NetClient] Sending the Rebuild that was pressed before the connection was ready.");
			SendReconstructRequest();
		}

		private void HandleUnderAttackNotify(UnderAttackNotify notify)
		{
			if (notify == null || notify.TargetPlayerId != PlayerId)
				return;
			Debug.Log($"[NetClient] Under attack by {notify.AttackerName} (#{notify.AttackerEntityId})");
			RadarUI.EnsureExists();
			RadarUI.Instance?.NotifyUnderAttack(notify.AttackerEntityId);
			Client.Services.CityBuilder.CityManagerUI.NotifyLocalPlayerUnderAttack();
		}

		private void HandleWeaponShotBroadcast(WeaponShotBroadcast shot)
		{
			if (shot == null) { Debug.Log("[BulletDiag] HandleWeaponShotBroadcast: shot == null"); return; }
			Debug.Log($"[BulletDiag] HandleWeaponShotBroadcast: attacker={shot.AttackerPlayerId} target={shot.TargetEntityId} " +
				$"targetPos={shot.TargetPosition.X:F1},{shot.TargetPosition.Y:F1},{shot.TargetPosition.Z:F1} " +
				$"origin={shot.Origin.X:F1},{shot.Origin.Y:F1},{shot.Origin.Z:F1} localPlayerId={PlayerId}");
			if (shot.AttackerPlayerId == PlayerId)
			{
				Debug.Log("[BulletDiag] HandleWeaponShotBroadcast: skipped (attacker is local player)");
				return;
			}
			Gameplay.WeaponRemoteShotRelay.EnqueueFromBroadcast(shot);
		}

		private void HandleBarrelExitSyncBroadcast(BarrelExitSync sync)
		{
			if (sync == null || sync.PlayerId <= 0)
				return;
			Gameplay.BarrelExitStateCache.Apply(sync.PlayerId, sync.DnaModuleIndices, sync.OffsetsFromShip);
		}

		private float _lastBarrelExitUploadTime = -1f;
		private const float BarrelExitUploadInterval = 1f;

		/// <summary>Local player uploads omni-barrel forward-intent (rate-limited unless forced on slot/order edit).</summary>
		public void SendBarrelExitSync(BarrelExitSync payload, bool force = false)
		{
			if (payload == null || !_isHandshakeComplete || PlayerId == 0 || _transport == null)
				return;
			// Uploads are limited to one per second unless forced. The first upload always goes
			// out because the time starts at -1.
			if (!force && _lastBarrelExitUploadTime >= 0f &&
				(Time.time - _lastBarrelExitUploadTime) < BarrelExitUploadInterval)
				return;
			payload.PlayerId = PlayerId;
			_lastBarrelExitUploadTime = Time.time;
			Send(NetMsgId.BarrelExitSyncRequest, payload);
		}

		private void HandlePlayerDestructionEvent(PlayerDestructionEvent evt)
		{
			if (evt == null || evt.PlayerId <= 0)
				return;

			if (evt.PlayerId == PlayerId)
				HandleLocalPlayerDestruction(evt);
			else
				HandleRemotePlayerDestruction(evt.PlayerId);
		}

		private void HandleLocalPlayerDestruction(PlayerDestructionEvent evt)
		{
			Debug.Log($"[NetClient] Ship destroyed — awaiting Reconstruct for {evt.StationName}");

			// Cleanup is independent of the death FX: a null LocalPlayer, an unloaded VFX
			// prefab, or an exception in any step must NOT keep the Destroyed UI from
			// showing.
			try
			{
				GameObject ship = _playerTracker != null ? _playerTracker.LocalPlayer : null;
				if (ship == null && PlayerTracker.Instance != null)
					ship = PlayerTracker.Instance.LocalPlayer;

				if (ship != null)
				{
					var sc = ship.GetComponent<VelteDor.Client.Gameplay.ShipController>();
					string explodeDna = sc != null ? sc.CurrentDNA : PendingShipDNA;
					Gameplay.ShipExplosionVfx.PlayForDna(ship.transform.position, explodeDna);
				}

				ClearLocalShipModulesForDeath(ship);

				if (ship != null)
				{
					Gameplay.LocalShipVisibility.SetVisible(ship, false);
					Gameplay.EntityInfo.MarkHierarchyDestroyed(ship);
					ship.GetComponent<WeaponEngagementController>()?.DisarmAll();
					ship.GetComponent<Gameplay.WeaponTargetingBridge>()?.NotifyTargetCleared();
				}

				RadarUI.EnsureExists();
				RadarUI.Instance?.ClearLockedTarget();
				RadarUI.Instance?.NotifyPlayerDestroyed(PlayerId);
			}
			catch (Exception ex)
			{
				Debug.LogError($"[NetClient] Death cleanup failed (showing Destroyed overlay anyway): {ex}");
			}

			// The overlay is shown outside the try, so a failing cleanup step never hides the
			// destroyed screen.
			DestroyedOverlayUI.EnsureExists();
			EnsureDestructionUiHooked();
			DestroyedOverlayUI.Instance?.Show(evt.StationName);
		}

		/// <summary>Removes installed modules on client so station respawn matches the stripped server DNA.</summary>
		private void ClearLocalShipModulesForDeath(GameObject ship)
		{
			var shipCtrl = ship != null
				? ship.GetComponent<VelteDor.Client.Gameplay.ShipController>()
				: null;
			// The stored DNA is preferred over the live ship's DNA, and the stripped result
			// replaces it. The later reconstruct then re-applies the stripped loadout.
			string dna = !string.IsNullOrEmpty(PendingShipDNA)
				? PendingShipDNA
				: shipCtrl != null ? shipCtrl.CurrentDNA : null;
			if (string.IsNullOrEmpty(dna))
				return;

			string stripped = ShipVisualDNA.StripModules(dna);
			PendingShipDNA = stripped;

			VelteDor.Client.Gameplay.ShipController.SetHangarVisualLock(false);
			if (shipCtrl != null)
				shipCtrl.ForceApplyShipDNA(stripped);

			Services.Hangar.HangarUI.NotifyServerDnaConfirmed(stripped);
			Services.Hangar.HangarUI.Hide();
			ShipProfileService.Ensure()?.Refresh();
		}

		private void HandleRemotePlayerDestruction(int destroyedPlayerId)
		{
			Debug.Log($"[NetClient] Remote player {destroyedPlayerId} destroyed — removing from world");
			if (_playerTracker != null)
			{
				_playerTracker.OnPlayerDestroyed(destroyedPlayerId);
				return;
			}
			PlayerTracker.Instance?.OnPlayerDestroyed(destroyedPlayerId);
		}

		private void HandlePlayerReconstructAck(PlayerReconstructAck ack)
		{
			if (ack == null)
				return;

			// An ack for any other player id is treated as a remote respawn and does not touch
			// local state.
			if (ack.PlayerId != PlayerId)
			{
				HandleRemotePlayerReconstructed(ack.PlayerId);
				return;
			}

			Debug.Log($"[NetClient] Reconstructed at {ack.StationName} ({ack.ServiceProviderId})");

			SectorId = ack.SectorId;
			SpawnPosition = new Vector3(ack.SpawnPosition.X, ack.SpawnPosition.Y, ack.SpawnPosition.Z);
			SpawnRotation = new Quaternion(
				ack.SpawnRotation.X,
				ack.SpawnRotation.Y,
				ack.SpawnRotation.Z,
				ack.SpawnRotation.W);
			_reconstructRequestPending = false;
			DestroyedOverlayUI.Instance?.Hide();

			GameObject ship = _playerTracker != null ? _playerTracker.LocalPlayer : null;
			if (ship == null && PlayerTracker.Instance != null)
				ship = PlayerTracker.Instance.LocalPlayer;

			if (ship != null)
			{
				var combat = ship.GetComponent<VelteDor.Client.Gameplay.CombatLogic>();
				combat?.ApplyVitalsFromServer(
					ack.StructureCurrent,
					ack.StructureMax,
					ack.ShieldCurrent,
					ack.ShieldMax);
				combat?.ApplyEnergyFromServer(ack.EnergyCurrentMj, ack.EnergyCapacityMj);

				Gameplay.EntityInfo.RestoreHierarchyAfterReconstruction(ship, PlayerId);
				Gameplay.LocalShipVisibility.SetVisible(ship, true);

				// Re-apply the stored DNA when the respawned ship shows something else.
				if (!string.IsNullOrEmpty(PendingShipDNA))
				{
					var shipCtrl = ship.GetComponent<Gameplay.ShipController>();
					// The DNA is re-applied only when it differs, so an unchanged loadout is not
					// rebuilt.
					if (shipCtrl != null && !string.Equals(shipCtrl.CurrentDNA, PendingShipDNA))
						shipCtrl.ApplyShipDNA(PendingShipDNA);
				}
			}

			OnTeleport?.Invoke(SpawnPosition, SpawnRotation);
		}

		private void HandleRemotePlayerReconstructed(int playerId)
		{
			Debug.Log($"[NetClient] Remote player {playerId} reconstructed");
			if (_playerTracker != null)
			{
				_playerTracker.OnPlayerReconstructed(playerId);
				return;
			}
			PlayerTracker.Instance?.OnPlayerReconstructed(playerId);
		}

		#endregion

		/// <summary>Processes SectorJumpAck message.</summary>
		private void HandleSectorJumpAck(SectorJumpAck ack)
		{
			Debug.Log($"[NetClient] SectorJumpAck Recv: Sector={ack.NewSectorId} Pos={ack.SpawnPosition}");
			
			SectorId = ack.NewSectorId;
			SectorSeed = ack.NewSectorSeed; // Update seed for procedural gen
			
			SpawnPosition = new Vector3(
				ack.SpawnPosition.X,
				ack.SpawnPosition.Y,
				ack.SpawnPosition.Z
			);
			SpawnRotation = new Quaternion(
				ack.SpawnRotation.X,
				ack.SpawnRotation.Y,
				ack.SpawnRotation.Z,
				ack.SpawnRotation.W
			);
			
			// FORCE REGEN: Fixes "Same roids" bug when jumping A->B->A
			// We cannot trust LastAsteroidField.Count > 0 because a previous client-side gen might be leaking
			if (LastAsteroidField == null || LastAsteroidField.Asteroids.Count == 0 || _lastGeneratedAsteroidSeed != SectorSeed)
			{
				GenerateAsteroidsLocally();
			}

			// Notify local ShipSpawner so teleport occurs without jarring pop
			OnTeleport?.Invoke(SpawnPosition, SpawnRotation);
		}

        #region Input Command

        /// <summary>
        /// Sends the local player's input state (Move/Steer) to the server.
        /// Called repeatedly at the current reporting frequency.
        /// </summary>
        private void SendInputCmd()
        {
            // Hard rule: no control signals before the server has answered the
            // ConnectHello and allocated a real identity. Without this gate, shots
            // spawn bullets on the client but the server never registers the
            // shooter and damage events never broadcast.
            if (!_isHandshakeComplete || PlayerId == 0)
                return;

			// CmdId and ClientTick are both the frame count, so two sends in the same frame carry
			// the same id.
			var cmd = new InputCmd
			{
				PlayerId = PlayerId,
				CmdId = Time.frameCount,
				ClientTick = Time.frameCount,
				MoveX = CurrentInput.MoveX,
				MoveY = CurrentInput.MoveY,
				Yaw = CurrentInput.Yaw,
				Pitch = CurrentInput.Pitch,
				Buttons = CurrentInput.Buttons
			};

			// No command is sent until the tracker can fill in the ship position. The warning is
			// limited to once every 60 frames.
			if (_playerTracker != null && !_playerTracker.PopulateInputPosition(ref cmd))
			{
				if (Time.frameCount % 60 == 0)
					Debug.LogWarning("[NetClient] Aborting InputCmd - Player Ship not ready.");
				return;
			}

			// Encode packet
			byte[] packet = PacketCodec.Encode(NetMsgId.InputCmd, cmd);

			// Send
			_transport.Send(packet);

			if (EnableNetClientLogging && Time.frameCount % 60 == 0)
			{
				Debug.Log($"[NetClient] Sending Input: Yaw={cmd.Yaw:F2} (Rad) MoveY={cmd.MoveY:F2} " +
						  $"Pos=({cmd.Position.X:F1},{cmd.Position.Y:F1},{cmd.Position.Z:F1})");
			}
		}
		#endregion

		#region Generic Sending

		/// <summary>
		/// Sends a raw packet to the server
		/// </summary>
		/// <param name="msgId">The message ID</param>
		/// <param name="message">The message object</param>
		public void Send(NetMsgId msgId, object message)
		{
			// This object overload also allows sending during Handshaking, which item requests and
			// reconstructs rely on. The generic Send<T> and SendRaw need the state to be
			// Connected.
			if (State != ConnectionState.Connected && State != ConnectionState.Handshaking)
			{
				Debug.LogWarning($"[NetClient] Cannot send {msgId} - not connected.");
				return;
			}

			// PacketCodec handles serialization and envelope wrapping
			byte[] packet = PacketCodec.Encode(msgId, message);
			_transport.Send(packet);
		}

		#endregion

		/// <summary>Processes DisconnectNotify messages, handling session-expired reconnects and server kicks.</summary>
		private void HandleDisconnectNotify(DisconnectNotify notify)
        {
             // A session-expired notice re-runs the handshake on the existing socket, falling back
             // to Connect, instead of returning to login.
             if (notify.Reason == SessionExpiredReason)
             {
                 Debug.LogWarning("[NetClient] Server has no session for us — re-handshaking.");
                 SessionLostPendingReconnect = true;
                 UI.ConnectionNotice.Show("Connection to server lost — reconnecting…");
                 ForceHandshakeResync("Server session expired");
                 return;
             }

             if (notify.Reason == ServerFullReason)
             {
                 // The shard is at its player cap: stop reconnecting and let the player pick another server.
                 Debug.LogWarning("[NetClient] The server is full.");
                 LastError = UI.Localization.Loc.Get("server_browser.server_full");
                 Disconnect();
                 RequestReturnToLogin(LastError);
                 return;
             }

             Debug.LogWarning($"[NetClient] Server disconnected us: {notify.Reason}");
             LastError = "Disconnected: " + notify.Reason;

             // Disable auto-reconnect if kicked (prevents fighting with server)
             var reConnect = GetComponent<ReConnect>();
             // The kick flag stops ReConnect from reconnecting straight into the server that
             // removed the client. Connect() clears it again.
             if (reConnect != null)
             {
                 reConnect.WasKicked = true;
                 Debug.Log("[NetClient] WasKicked flag set - auto-reconnect disabled");
             }

             Disconnect();

             RequestReturnToLogin("Server Kicked: " + notify.Reason);
        }

		/// <summary>Gives up on reconnecting and returns to the login scene.</summary>
		public void AbandonReconnectToLogin(string reason)
		{
			SessionLostPendingReconnect = false;
			ReturnToLogin(reason);
		}

		private void ReturnToLogin(string reason = "Unknown")
        {
            // Defer to next focus if the app is backgrounded.
            if (!Application.isFocused && !UserInitiatedLogout && string.IsNullOrEmpty(_deferredReturnToLoginReason))
            {
                if (EnableNetClientLogging)
                    Debug.LogWarning($"[NetClient] Deferring ReturnToLogin until focus returns: {reason}");
                _deferredReturnToLoginReason = reason;
                return;
            }
            _deferredReturnToLoginReason = null;

            string currentScene = SceneManager.GetActiveScene().name;
            bool hasPlayer = GameObject.FindGameObjectWithTag("Player") != null;
            string stackTrace = Environment.StackTrace;

            Debug.LogError($"[NetClient] ===== RETURN TO LOGIN =====\n" +
                           $"  Reason: {reason}\n" +
                           $"  Scene: {currentScene}\n" +
                           $"  State: {State}\n" +
                           $"  PlayerId: {PlayerId}\n" +
                           $"  HasLocalPlayer: {hasPlayer}\n" +
                           $"  LastMessageTime: {Time.time - _lastMessageTime:F1}s ago\n" +
                           $"  UserInitiatedLogout: {UserInitiatedLogout}\n" +
                           $"  Stack:\n{stackTrace}");

            // Never auto-kick if we are connected.
            // If we are connected, this is a false positive (e.g. local init error).
            if (State == ConnectionState.Connected && !UserInitiatedLogout)
            {
                Debug.LogWarning($"[NetClient] BLOCKED automatic login return while connected! Reason: {reason}");
                return;
            }
            
            // The logout flag is consumed here, so the next return must set it again to bypass the
            // guard.
            UserInitiatedLogout = false;
            GameSessionCleanup.ResetGameplayUiSession();
            SceneManager.LoadScene("Login");
        }

		/// <summary>Disconnects and permanently destroys this NetClient singleton instance.</summary>
		private void OnDestroy()
		{
			Debug.Log($"[NetClient] OnDestroy (ID: {GetHashCode()}) - IsSingleton: {Instance == this}");
			if (_playerTracker != null)
				_playerTracker.OnActivityStateChanged -= OnActivityStateChanged;

			if (Instance == this)
			{
				Disconnect();
				Instance = null;
			}
		}

		/// <summary>Handles activity state changes from PlayerTracker to adjust input frequency.</summary>
		private void OnActivityStateChanged(ActivityState newState)
		{
			UpdateReportingFrequency(newState);
		}

		/// <summary>Cancels any pending input invoke and schedules a new repeating one at the new frequency.</summary>
		private void UpdateReportingFrequency(ActivityState state)
		{
			// Any running schedule is cancelled first, so repeated state changes never stack
			// several InvokeRepeating loops.
			if (IsInvoking(nameof(SendInputCmd)))
				CancelInvoke(nameof(SendInputCmd));

			// Low sends 0.2 Hz, one command every 5s. Moderate and any unknown state send 30 Hz
			// (about 33ms), and High sends 60 Hz (about 17ms). None of the values is 0, so the
			// division below is defined.
			float frequencyHz = state switch
			{
				ActivityState.Low      => 0.2f,
				ActivityState.Moderate => 30f,
				ActivityState.High     => 60f,
				_                      => 30f
			};

			float interval = 1f / frequencyHz;
			InvokeRepeating(nameof(SendInputCmd), 0f, interval);

			if (EnableNetClientLogging)
				Debug.Log($"[NetClient] Reporting frequency: {state} ({frequencyHz:F1}Hz, interval={interval * 1000:F0}ms)");
		}

		/// <summary>Sends an ActivityStateRequest to the server for the given activity state.</summary>
		public void SendActivityStateRequest(ActivityState state)
		{
			if (State != ConnectionState.Connected || PlayerId == 0)
				return;

			var request = new ActivityStateRequest
			{
				PlayerId = PlayerId,
				RequestedState = (byte)state,
				ClientTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
			};

			byte[] packet = PacketCodec.Encode(NetMsgId.ActivityStateRequest, request);
			_transport.Send(packet);

			if (EnableNetClientLogging)
				Debug.Log($"[NetClient] Sent ActivityStateRequest: {state}");
		}

		/// <summary>
		/// Sends a pre-encoded packet directly to the active transport. Used by request senders
		/// that already build full packets via PacketCodec.
		/// Bypasses Send's typed envelope wrapping.
		/// </summary>
		public void SendRaw(byte[] packet)
		{
			if (State != ConnectionState.Connected)
			{
				Debug.LogWarning("[NetClient] Cannot SendRaw: Not connected.");
				return;
			}
			_transport.Send(packet);
		}

		/// <summary>
		/// Sends a typed message set (overload for internal/generic calls).
		/// </summary>
		public void Send<T>(NetMsgId msgId, T message)
		{
			if (State != ConnectionState.Connected)
			{
				Debug.LogWarning($"[NetClient] Cannot send {msgId}: Not connected.");
				return;
			}

			byte[] packet = PacketCodec.Encode(msgId, message);
			_transport.Send(packet);
		}

		/// <summary>Handles ActivityStateApproval responses from the server.</summary>
		private void HandleActivityStateApproval(ActivityStateApproval approval)
		{
            // The approval's player id overwrites the local one whenever they differ.
            if (approval.PlayerId != PlayerId)
            {
                Debug.LogWarning($"[NetClient] Syncing PlayerId from activity approval: {PlayerId} -> {approval.PlayerId}");
                PlayerId = approval.PlayerId;
            }

            var state = (ActivityState)approval.ApprovedState;
			_playerTracker?.OnActivityStateApproval(state, approval.Approved, approval.Reason);
			
			string result = approval.Approved ? "APPROVED" : $"DENIED ({approval.Reason})";
			if (EnableNetClientLogging)
				Debug.Log($"[NetClient] Activity state {state}: {result}");
		}

		private void HandleShipStatsUpdate(ShipStatsSnapshot snapshot)
		{
			if (snapshot == null)
			{
				Debug.LogWarning("[NetClient] ShipStatsUpdate was null.");
				return;
			}

			PendingShipStats = snapshot;
			Debug.Log($"[NetClient] ShipStatsUpdate: Mass={snapshot.Mass:F0} Thrust={snapshot.Thrust:F0} Energy={snapshot.CurrentEnergy:F1}/{snapshot.EnergyCapacity:F1} MJ");
			TryApplyPendingShipStats();

			// HangarUI reads ShipProfileService, so a late stat update can otherwise leave the editor
			// panel showing the NONE placeholder until the player switches tabs manually.
			ShipProfileService.Ensure()?.Refresh();
		}

		public void TryApplyPendingShipStats()
		{
			if (PendingShipStats == null)
				return;

			GameObject local = _playerTracker != null ? _playerTracker.LocalPlayer : null;
			if (local == null && PlayerTracker.Instance != null)
				local = PlayerTracker.Instance.LocalPlayer;

			if (local == null)
			{
				Debug.Log("[NetClient] Ship stats pending — local ship not spawned yet.");
				return;
			}

			var combat = local.GetComponent<CombatLogic>();
			if (combat == null)
			{
				Debug.LogWarning("[NetClient] Ship stats pending — CombatLogic missing on local ship.");
				return;
			}

			combat.ApplyServerStats(PendingShipStats);
		}

		/// <summary>Fired when the server responds to a ShipActionRequest (success or denial).</summary>
		public event Action<ShipActionResult> ShipActionResultReceived;

		/// <summary>
		/// Send a data-centric ship action (repair, recharge, info) to the server for validated processing.
		/// Returns the request Id assigned so callers can correlate this response
		/// when multiple requests are in flight.
		/// </summary>
		public uint SendShipActionRequest(ShipActionType action, byte slotIndex = 0, string moduleName = "",
			int targetEntityId = 0, int clusterCount = 1, int ammoDefinitionId = 0,
			UnityEngine.Vector3 aimOrigin = default, UnityEngine.Vector3 aimForward = default,
			byte[] dnaModuleIndices = null)
		{
            // Returns 0 when not sent, which never collides with a real id because the seed makes
            // ids start odd.
            if (!_isHandshakeComplete || PlayerId == 0 || _transport == null)
                return 0u;

			var request = new ShipActionRequest
			{
				PlayerId = PlayerId,
				RequestId = _nextShipActionRequestId++,
				Action = action,
				SlotIndex = slotIndex,
				ModuleName = moduleName ?? string.Empty,
				TargetEntityId = targetEntityId,
				ClusterCount = clusterCount < 1 ? 1 : clusterCount,
				AmmoDefinitionId = ammoDefinitionId,
				AimOriginX = aimOrigin.x,
				AimOriginY = aimOrigin.y,
				AimOriginZ = aimOrigin.z,
				AimForwardX = aimForward.x,
				AimForwardY = aimForward.y,
				AimForwardZ = aimForward.z,
				DnaModuleIndices = dnaModuleIndices ?? Array.Empty<byte>()
			};

			byte[] packet = PacketCodec.Encode(NetMsgId.ShipActionRequest, request);
			_transport.Send(packet);
			return request.RequestId;
		}

		/// <summary>Send a weapon fire request to the server for validation and damage resolution.</summary>
		public uint SendWeaponFireRequest(
			string moduleName,
			int targetEntityId,
			int clusterCount,
			int ammoDefinitionId = 0,
			UnityEngine.Vector3 aimOrigin = default,
			UnityEngine.Vector3 aimForward = default,
			byte[] dnaModuleIndices = null)
		{
			return SendShipActionRequest(
				ShipActionType.WeaponFire,
				moduleName: moduleName ?? string.Empty,
				targetEntityId: targetEntityId,
				clusterCount: clusterCount,
				ammoDefinitionId: ammoDefinitionId,
				aimOrigin: aimOrigin,
				aimForward: aimForward,
				dnaModuleIndices: dnaModuleIndices);
		}

		/// <summary>Send a harvest beam request to the server for validation and delayed material grant.</summary>
		public uint SendHarvestRequest(
			string moduleName,
			int targetEntityId,
			int clusterCount,
			UnityEngine.Vector3 aimOrigin = default,
			UnityEngine.Vector3 aimForward = default,
			byte[] dnaModuleIndices = null)
		{
			return SendShipActionRequest(
				ShipActionType.Harvest,
				moduleName: moduleName ?? string.Empty,
				targetEntityId: targetEntityId,
				clusterCount: clusterCount,
				aimOrigin: aimOrigin,
				aimForward: aimForward,
				dnaModuleIndices: dnaModuleIndices);
		}

		/// <summary>Tutorial-only: ask server to spawn one asteroid-belt rock near this ship.</summary>
		public uint SendTutorialAsteroidSpawnRequest(UnityEngine.Vector3 anchor, UnityEngine.Vector3 forward)
		{
			return SendShipActionRequest(
				ShipActionType.TutorialAsteroidSpawn,
				slotIndex: 0,
				moduleName: "",
				targetEntityId: 0,
				clusterCount: 1,
				ammoDefinitionId: 0,
				aimOrigin: anchor,
				aimForward: forward,
				dnaModuleIndices: null);
		}

		private void HandleShipActionResult(ShipActionResult result)
		{
			if (result == null) return;

			// Fan out to any external subscribers (chat confirmations, etc.).
			ShipActionResultReceived?.Invoke(result);

			// Apply server-authoritative vitals onto the local ship's CombatLogic.
			// This is what makes a successful repair visibly push Shield/Structure
			// back up to the server's authoritative values.
			GameObject local = _playerTracker != null ? _playerTracker.LocalPlayer : null;
			if (local == null && PlayerTracker.Instance != null)
				local = PlayerTracker.Instance.LocalPlayer;

			var combat = local != null ? local.GetComponent<VelteDor.Client.Gameplay.CombatLogic>() : null;
			if (combat == null) return;

			combat.ApplyActionResult(result);
		}

		/// <summary>Handle UpdateShipVisuals packet from server (Hangar Confirmation).</summary>
		private void HandleUpdateShipVisuals(UpdateShipVisualsPacket packet)
		{
			if (packet == null || string.IsNullOrEmpty(packet.DnaString)) return;

			// Keep PlayerIdentity chat/profile names in sync. Intentionally NOT using
			// PlayerTracker.RegisterRemotePlayerInfo here — that path triggers
			// UpdateRemoteShipVisuals(..., forceApply: true) which would re-apply VISUALS
			// on whatever packet happens to carry the first name and stomp in-flight
			// server stats (shield/structure/capacitor) mid-flow.
			if (packet.EntityId != PlayerId && !string.IsNullOrWhiteSpace(packet.PlayerDisplayName))
            {
                PlayerIdentity.RegisterName(packet.EntityId, packet.PlayerDisplayName);
                if (_playerTracker != null && _playerTracker.TryGetRemoteShip(packet.EntityId, out var remoteShip) &&
                    remoteShip != null)
                {
                    VelteDor.Client.Gameplay.EntityInfo.SyncContactDisplayName(remoteShip, packet.EntityId, packet.PlayerDisplayName);
                }
            }

			// Only update if it's US
			if (packet.EntityId == PlayerId)
            {
                // Store authorized state for respawn/logic reference immediately
                PendingShipDNA = packet.DnaString;
                Services.Hangar.HangarUI.NotifyServerDnaConfirmed(packet.DnaString);

                var (_, bcModules) = ShipVisualDNA.Decode(packet.DnaString);
                Debug.Log($"[NetClient] Self visual update ({bcModules?.Count ?? 0} module(s)): {packet.DnaString}");

                bool waitingForReconstruct = DestroyedOverlayUI.Instance != null &&
                    DestroyedOverlayUI.Instance.IsAwaitingReconstruct;
                // While the hangar holds the local ship, network DNA is stored but not painted. A
                // pending reconstruct overrides this block.
                if (ShipController.BlockNetworkDnaApply && !waitingForReconstruct)
                {
                    Debug.Log("[NetClient] Self visual update deferred — hangar is editing local ship.");
                    TryApplyPendingShipStats();
                    return;
                }

                // Fast-paint the visual ship from server DNA.
                // A destroyed loadout (awaiting reconstruct or no modules) is force-applied;
                // otherwise ApplyShipDNA is used. The PendingShipDNA assignment above still
                // ensures future respawns reference the server's authoritative DNA.
                bool forceDestroyedLoadout = waitingForReconstruct ||
                    (bcModules != null && bcModules.Count == 0);
                GameObject local = PlayerTracker.Instance != null
                    ? PlayerTracker.Instance.LocalPlayer
                    : null;
                if (local != null)
                {
                    var shipCtrl = local.GetComponent<VelteDor.Client.Gameplay.ShipController>();
                    if (shipCtrl != null)
                    {
                        if (forceDestroyedLoadout)
                            shipCtrl.ForceApplyShipDNA(packet.DnaString);
                        else
                            shipCtrl.ApplyShipDNA(packet.DnaString);
                    }
                }
                else
                {
                    // Local ship not spawned yet — stash for the spawner.
                    Debug.Log("[NetClient] Self visual update stored — local ship not spawned yet.");
                }

                if (waitingForReconstruct)
                    ShipProfileService.Ensure()?.Refresh();

                // Authoritative stat snapshot can land before the ship hierarchy exists.
                // Applying it here makes the HUD width/cap/generation readouts update with
                // the visible module swap instead of waiting for the next frame update.
                TryApplyPendingShipStats();
            }
            // Remote players — apply module visuals to the existing world ship.
            else if (_playerTracker != null)
            {
                _playerTracker.ApplyRemoteVisuals(packet.EntityId, packet.DnaString);
                Debug.Log($"[NetClient] Updated remote visuals for Entity {packet.EntityId}");
            }
		}

		/// <summary>Latest local input values that will be sent to the server on the next InputCmd interval.</summary>
		public InputCmd CurrentInput { get; set; } = new InputCmd();

		/// <summary>Last server-assigned spawn position from ConnectAccept or SectorJumpAck.</summary>
		public Vector3 SpawnPosition { get; private set; } = Vector3.zero;
		/// <summary>Last server-assigned spawn rotation from ConnectAccept or SectorJumpAck.</summary>
		public Quaternion SpawnRotation { get; private set; } = Quaternion.identity;

		// Ship Action Flow token — incremented per outgoing request.
		private uint _nextShipActionRequestId = 1;

		// Ship Reconstruct token — independent of the action sequence so the
		// reconstruct flow can correlate accept/deny without colliding.
		private uint _nextReconstructRequestId = 1;

		/// <summary>Fired when an asteroid field is generated locally or received from the server.</summary>
		public event Action<AsteroidField> OnAsteroidFieldReceived;

		// Session state
		[SerializeField] private bool autoConnect;
		private PlayerTracker _playerTracker;
		private int _lastAppliedSequence;
		private int _outOfOrderDropped;
		private int _snapshotLogCount;
		private float _lastDiscardLogTime;
		private float _lastMessageTime;
		private int _lastGeneratedAsteroidSeed;

		// Transport
		private ITransport _transport;

		// Internal
		private Dictionary<NetMsgId, Action<byte[]>> _handlers = new Dictionary<NetMsgId, Action<byte[]>>();
		private Dictionary<int, ItemDefinition> _pendingItems = new Dictionary<int, ItemDefinition>();
		private int _totalExpectedItems;
		private Coroutine _itemSyncWatchdog;

		public enum ConnectionState
		{
			Disconnected = 0,
			ConnectingSocket = 1,
			Handshaking = 2,
			Connected = 3,
		}
	}
}
