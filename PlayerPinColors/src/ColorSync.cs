/*
 * Keeps every player's pin colors in agreement across a multiplayer session, with the server
 * deciding which colors each player holds. Clients queue a proposal of their own colors, and Tick
 * sends it at most once per second. The server's ProcessProposal then accepts it or substitutes
 * existing, saved or game colors, broadcasts the winner to everyone and replies to the proposer
 * with the canonical set plus random suggestions. Clients keep other players' colors in Remote,
 * filled by snapshots and broadcasts, while the server keeps its authoritative table in
 * ServerColors. When unique primaries are enforced, a delayed review checks all claims against a
 * perceptual distance threshold and prompts conflicting characters to repick; Register must run
 * first, since it resets all shared state and binds the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PlayerPinColors.Core;
using PlayerPinColors.Core.Persistence;
using PlayerPinColors.Debugging;
using PlayerPinColors.Patches;
using PlayerPinColors.Persistence;
using PlayerPinColors.UI;

namespace PlayerPinColors
{
    /// <summary>
    /// All state is static, so a host acting as both server and player uses the same fields for
    /// both roles; handlers tell the roles apart with IsServer and LocalPeerId.
    /// </summary>
    internal static class ColorSync
    {
        /// <summary>
        /// Routed RPC names; every peer must register the same strings for messages to reach these
        /// handlers.
        /// </summary>
        private const string RpcColors = "Truncated.PlayerPinColors.ColorsBroadcast";
        private const string RpcProposal = "Truncated.PlayerPinColors.ColorProposal";
        private const string RpcProposalResult = "Truncated.PlayerPinColors.ColorProposalResult";
        private const string RpcSnapshotRequest = "Truncated.PlayerPinColors.ColorsSnapshotRequest";
        private const string RpcSnapshot = "Truncated.PlayerPinColors.ColorsSnapshot";
        private const string RpcSuggestionRequest = "Truncated.PlayerPinColors.SuggestionRequest";
        private const string RpcSuggestions = "Truncated.PlayerPinColors.Suggestions";
        private const string RpcChooseNewColor = "Truncated.PlayerPinColors.ChooseNewColor";
        /// <summary>
        /// Almost every package starts with this number, and readers drop any package carrying a
        /// different one; the snapshot request is the only message sent without it.
        /// </summary>
        internal const int PackageVersion = 2;
        /// <summary>
        /// Seconds between proposals leaving Tick; further changes inside that window only
        /// overwrite the queued proposal.
        /// </summary>
        private const float MinSendInterval = 1f;
        /// <summary>
        /// Caps the server's table, the client's Remote table and the number of entries read from a
        /// snapshot.
        /// </summary>
        private const int MaxRemotePlayers = 256;
        /// <summary>
        /// Upper bound on suggestions generated, and on how many a receiver reads, so a package
        /// claiming more is clamped.
        /// </summary>
        private const int SuggestionCount = 5;
        /// <summary>
        /// Random draws allowed per CreateSuggestions call; with a large threshold or many taken
        /// colors, fewer than five may be found, and the shorter array is returned.
        /// </summary>
        private const int SuggestionAttempts = 20000;
        /// <summary>
        /// Throttle for suggestion requests, applied once on the client and again per peer on the
        /// server.
        /// </summary>
        private const float MinSuggestionInterval = 0.5f;
        /// <summary>
        /// Each admin setting change pushes the review this far into the future, so several changes
        /// in quick succession lead to one review.
        /// </summary>
        private const float UniqueCheckDelay = 1f;

        /// <summary>
        /// Reads Character's private m_nview field through Harmony, so the local player's network
        /// view can be checked for ownership before ZDO keys are written.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Client-side colors of other players keyed by peer id; SetRemote never stores the local
        /// peer here.
        /// </summary>
        private static readonly Dictionary<long, PlayerColorSet> Remote = [];
        /// <summary>
        /// Server-side colors of each peer whose proposal was accepted or restored, including the
        /// host's own entry.
        /// </summary>
        private static readonly Dictionary<long, PlayerColorSet> ServerColors = [];
        /// <summary>
        /// Peers whose first proposal since joining has been processed; pruning a peer makes its
        /// next proposal count as a first login again.
        /// </summary>
        private static readonly HashSet<long> LoggedInPeers = [];
        /// <summary>
        /// Per-peer time before which the server ignores suggestion requests.
        /// </summary>
        private static readonly Dictionary<long, float> NextSuggestionByPeer = [];
        /// <summary>
        /// _sendPending tells Tick to submit; _hasQueuedProposal says whether _queuedProposal holds
        /// the set to send.
        /// </summary>
        private static bool _sendPending;
        private static bool _hasQueuedProposal;
        private static PlayerColorSet _queuedProposal;
        private static float _nextSend;
        /// <summary>
        /// Id of the newest submitted proposal; replies carrying any other id are ignored.
        /// </summary>
        private static int _proposalId;
        /// <summary>
        /// Marks that the pending proposal came from the color picker or a primary reset, so a
        /// rejection reply opens the rejection panel.
        /// </summary>
        private static bool _awaitingPickerProposal;
        /// <summary>
        /// True while server-approved colors are written back into config, so the resulting change
        /// event does not queue another proposal.
        /// </summary>
        private static bool _suppressConfigChange;
        private static float _nextSuggestionRequest;
        /// <summary>
        /// Set by Register, so one review is attempted once the server can load saved colors.
        /// </summary>
        private static bool _uniqueCheckPending;
        private static float _uniqueCheckDueAt;
        /// <summary>
        /// Threshold used by the last completed review; null forces the next threshold change to
        /// start a review.
        /// </summary>
        private static float? _reviewedThreshold;

        /// <summary>
        /// Zero until both networking singletons exist, and callers treat zero as having no local
        /// peer.
        /// </summary>
        internal static long LocalPeerId => ZNet.instance != null && ZDOMan.instance != null ? ZNet.GetUID() : 0L;

        internal static ZNetView GetNView(Player player) => CharacterNView(player);

        /// <summary>
        /// Clears every table and flag left from an earlier session before binding handlers; the
        /// review is queued with due time zero, so the first Tick tries it.
        /// </summary>
        internal static void Register()
        {
            Remote.Clear();
            ServerColors.Clear();
            NextSuggestionByPeer.Clear();
            LoggedInPeers.Clear();
            _nextSuggestionRequest = 0f;
            _sendPending = false;
            _hasQueuedProposal = false;
            _queuedProposal = default;
            _nextSend = 0f;
            _proposalId = 0;
            _awaitingPickerProposal = false;
            _uniqueCheckPending = true;
            _uniqueCheckDueAt = 0f;
            _reviewedThreshold = null;
            ZRoutedRpc.instance.Register<ZPackage>(RpcProposal, RPC_Proposal);
            ZRoutedRpc.instance.Register<ZPackage>(RpcProposalResult, RPC_ProposalResult);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSnapshotRequest, RPC_SnapshotRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSnapshot, RPC_Snapshot);
            ZRoutedRpc.instance.Register<ZPackage>(RpcColors, RPC_Colors);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSuggestionRequest, RPC_SuggestionRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSuggestions, RPC_Suggestions);
            ZRoutedRpc.instance.Register<ZPackage>(RpcChooseNewColor, RPC_ChooseNewColor);
            Commands.ForgetColorsCommand.RegisterRpcs();
            Commands.AdminCommand.RegisterRpcs();
            Commands.DebugCheckCommand.RegisterRpcs();
        }

        /// <summary>
        /// Gathers the server's view of one peer for debugging; pruning first keeps absent players
        /// out of the taken list used for the suggestions.
        /// </summary>
        internal static void DebugView(long peerId, out float threshold, out bool known,
            out CharacterIdentity character, out bool hasLive, out PlayerColorSet live,
            out Color[] suggestions)
        {
            PruneAbsentPlayers();
            threshold = GetThreshold();
            known = TryGetCharacter(peerId, out character);
            hasLive = ServerColors.TryGetValue(peerId, out live);
            suggestions = CreateSuggestions(TakenPrimaries(peerId), threshold);
        }

        /// <summary>
        /// Saves the world's color records before clearing them, so these two calls must stay in
        /// this order.
        /// </summary>
        internal static void OnWorldClosed()
        {
            SavedColors.SaveCurrentWorld();
            SavedColors.Clear();
            Commands.ForgetColorsCommand.ClearNameCache();
            UI.AdminPanel.Destroy();
            Commands.AdminCommand.ClearReply();
            DebugCheckLog.Finish("The world closed.", true);
            DebugCheckRelay.Clear();
        }

        /// <summary>
        /// Each call moves the due time one second past now and leaves the review pending.
        /// </summary>
        internal static void OnAdminSettingChanged()
        {
            _uniqueCheckPending = true;
            _uniqueCheckDueAt = Time.unscaledTime + UniqueCheckDelay;
        }

        /// <summary>
        /// Starts a review only when UniqueColorReview reports that the new threshold differs
        /// enough from the last reviewed one.
        /// </summary>
        internal static void OnMinimumDifferenceChanged()
        {
            float threshold = GetThreshold();
            if (UniqueColorReview.NeedsReview(_reviewedThreshold, threshold))
            {
                OnAdminSettingChanged();
                return;
            }

            // A queued review already covers this value; do not interrupt it.
            if (!_uniqueCheckPending)
                _reviewedThreshold = threshold;
        }

        /// <summary>
        /// Loads the character's stored colors before proposing them, then asks the server for
        /// everyone else's colors; a host skips the snapshot request.
        /// </summary>
        internal static void OnLocalPlayerSpawned()
        {
            OwnColors.LoadForLocalCharacter();
            // Only queued here; Tick submits it once networking and the local player exist.
            QueueProposal(ColorUtil.Own);
            RequestSnapshot();
        }

        internal static void OnOwnColorsChanged()
        {
            // Changes made by ApplyLocalColors itself are ignored, which prevents an endless
            // propose-and-apply loop.
            if (_suppressConfigChange)
                return;
            QueueProposal(ColorUtil.Own);
        }

        /// <summary>
        /// Alpha is forced to 1 so the proposed primary is opaque; secondary and the name-color
        /// flag keep their current values.
        /// </summary>
        internal static void RequestPrimaryColor(Color color)
        {
            PlayerColorSet proposal = ColorUtil.Own;
            proposal.Primary = new Color(color.r, color.g, color.b, 1f);
            _awaitingPickerProposal = true;
            QueueProposal(proposal);
        }

        /// <summary>
        /// Sets only the picker flag, and only when a primary is currently set, so the next handled
        /// reply can show a rejection; nothing is queued here.
        /// </summary>
        internal static void ExpectPrimaryReset()
        {
            PlayerColorSet proposal = ColorUtil.Own;
            if (proposal.Primary.HasValue)
                _awaitingPickerProposal = true;
        }

        internal static void RequestSuggestions()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return;
            // Calls inside the throttle window are dropped, not deferred.
            if (Time.unscaledTime < _nextSuggestionRequest)
                return;
            _nextSuggestionRequest = Time.unscaledTime + MinSuggestionInterval;

            // A host answers itself without a network round trip.
            if (ZNet.instance.IsServer())
            {
                SendSuggestions(LocalPeerId);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
                return;
            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSuggestionRequest, pkg);
        }

        /// <summary>
        /// Tries the local peer's own colors first, then the Remote table, then keys on the
        /// character's ZDO, and uses game colors when no ZDO is found. Returns false whenever the
        /// result is the default set.
        /// </summary>
        internal static bool TryGet(ZDOID characterId, out PlayerColorSet colors)
        {
            long peerId = characterId.UserID;
            if (peerId != 0L && peerId == LocalPeerId)
            {
                colors = ColorUtil.Own;
                return !colors.IsDefault;
            }

            if (Remote.TryGetValue(peerId, out colors))
                return !colors.IsDefault;

            // Covers players not yet in Remote by reading what their owner wrote in WriteOwnKeys.
            ZDO zdo = ZDOMan.instance?.GetZDO(characterId);
            colors = zdo != null ? ReadKeys(zdo) : PlayerColorSet.GameColors;
            return !colors.IsDefault;
        }

        /// <summary>
        /// Same lookup as the ZDOID overload but without the ZDO fallback.
        /// </summary>
        internal static bool TryGet(long peerId, out PlayerColorSet colors)
        {
            if (peerId != 0L && peerId == LocalPeerId)
            {
                colors = ColorUtil.Own;
                return !colors.IsDefault;
            }

            return Remote.TryGetValue(peerId, out colors) && !colors.IsDefault;
        }

        /// <summary>
        /// An absent key reads as an empty string for the colors and as true for
        /// KeepVanillaNameColor.
        /// </summary>
        internal static PlayerColorSet ReadKeys(ZDO zdo) => new()
        {
            Primary = ColorUtil.FromHex(zdo.GetString("Truncated.PlayerPinColors.PrimaryColor", "")),
            Secondary = ColorUtil.FromHex(zdo.GetString("Truncated.PlayerPinColors.SecondaryColor", "")),
            KeepVanillaNameColor = zdo.GetBool("Truncated.PlayerPinColors.KeepVanillaNameColor", true),
        };

        /// <summary>
        /// Runs a due review first, then sends at most one proposal per MinSendInterval. Example:
        /// after a send at 10.0, the next send is allowed at 11.0, so a change at 10.2 goes out at
        /// 11.0.
        /// </summary>
        internal static void Tick()
        {
            if (_uniqueCheckPending && Time.unscaledTime >= _uniqueCheckDueAt)
                TryRunUniqueColorCheck();
            if (!_sendPending || Time.unscaledTime < _nextSend)
                return;
            if (ZRoutedRpc.instance == null || ZNet.instance == null || Player.m_localPlayer == null)
                return;
            // Flag and timer are reset before submitting; SubmitProposal raises the flag again
            // when no server peer exists, so the send is retried one interval later.
            _sendPending = false;
            _nextSend = Time.unscaledTime + MinSendInterval;
            // Sends the queued set, or the current own colors when nothing is queued.
            SubmitProposal(_hasQueuedProposal ? _queuedProposal : ColorUtil.Own);
        }

        /// <summary>
        /// Only the newest proposal is kept; earlier ones are overwritten before they leave Tick.
        /// </summary>
        private static void QueueProposal(PlayerColorSet proposed)
        {
            _queuedProposal = proposed;
            _hasQueuedProposal = true;
            _sendPending = true;
        }

        private static void SubmitProposal(PlayerColorSet proposed)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
                return;

            // On the host the id is incremented and the proposal processed in place, so
            // HandleProposalResult receives a matching id through SendProposalResult's direct
            // call.
            if (ZNet.instance.IsServer())
            {
                _sendPending = false;
                _hasQueuedProposal = false;
                int requestId = ++_proposalId;
                ProcessProposal(LocalPeerId, requestId, proposed);
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            // The proposal stays queued and is retried on a later Tick.
            if (server == null)
            {
                _sendPending = true;
                return;
            }

            _sendPending = false;
            _hasQueuedProposal = false;
            // The id travels with the proposal and is echoed in the result, which lets
            // HandleProposalResult drop stale replies.
            int id = ++_proposalId;
            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            pkg.Write(id);
            WriteColors(pkg, proposed);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcProposal, pkg);
        }

        private static void RequestSnapshot()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer())
                return;

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
                return;
            // The request package is empty, and RPC_SnapshotRequest reads nothing from it.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSnapshotRequest, new ZPackage());
        }

        private static void RPC_Proposal(long sender, ZPackage pkg)
        {
            // Only the server processes proposals; the routed sender id identifies the proposing
            // peer.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (!TryReadColors(pkg, out int requestId, out PlayerColorSet proposed))
                return;
            ProcessProposal(sender, requestId, proposed);
        }

        /// <summary>
        /// Decides the colors a peer ends up with, in this order: capacity check, saved-color
        /// restore on first login, uniqueness test, fallback choice, storing and broadcasting,
        /// reply, and finally a repick prompt after a failed first login.
        /// </summary>
        private static void ProcessProposal(long peerId, int requestId, PlayerColorSet proposed)
        {
            PruneAbsentPlayers();
            // A new peer beyond MaxRemotePlayers is refused without storing anything and is told
            // to use game colors that keep its name-color choice.
            if (!ServerColors.ContainsKey(peerId) && ServerColors.Count >= MaxRemotePlayers)
            {
                SendProposalResult(
                    peerId,
                    requestId,
                    false,
                    GetThreshold(),
                    GameColorsKeepingName(proposed),
                    []);
                return;
            }

            bool identifiedCharacter = TryGetCharacter(peerId, out CharacterIdentity character);
            // HashSet.Add returns true only the first time, so this one call both tests and
            // records the login.
            bool firstLogin = LoggedInPeers.Add(peerId);
            float threshold = GetThreshold();
            // On first login, a default proposal is replaced by the character's saved colors,
            // which then face the same uniqueness test.
            if (firstLogin && identifiedCharacter
                && proposed.IsDefault
                && SavedColors.TryGet(character, out PlayerColorSet restored)
                && !restored.IsDefault)
                proposed = restored;

            // With enforcement off the list is empty, and IsFree accepts every proposal.
            List<Color?> taken = ModConfig.EnforceUniquePrimaryColors.Value
                ? TakenPrimaries(peerId)
                : [];
            bool accepted = IsFree(proposed, taken, threshold);
            bool restoredByServer = false;

            PlayerColorSet winner = proposed;
            // On rejection the server keeps what it already holds for this peer, else uses saved
            // colors if they are still free, else game colors. Of these three, only the saved
            // colors are stored and broadcast.
            if (!accepted)
            {
                if (ServerColors.TryGetValue(peerId, out PlayerColorSet existing))
                    winner = existing;
                else if (identifiedCharacter
                    && SavedColors.TryGet(character, out PlayerColorSet stored)
                    && IsFree(stored, taken, threshold))
                {
                    winner = stored;
                    restoredByServer = true;
                }
                else
                    winner = GameColorsKeepingName(proposed);
            }

            // Keeping an existing entry changes nothing, so only accepted or restored colors are
            // stored, broadcast and saved.
            if (accepted || restoredByServer)
            {
                ServerColors[peerId] = winner;
                SetRemote(peerId, winner);
                BroadcastColors(peerId, winner);
                if (identifiedCharacter)
                    SavedColors.Set(character, winner, firstLogin);
            }
            else if (identifiedCharacter && firstLogin)
                SavedColors.MarkLogin(character);

            // The reply carries the winner as the canonical set, and suggestions are generated
            // only on rejection.
            SendProposalResult(
                peerId,
                requestId,
                accepted,
                threshold,
                winner,
                accepted ? [] : CreateSuggestions(taken, threshold));

            // A first login that ends on kept or game colors asks the peer to pick; adminEnforced
            // is true only when the review has flagged this character.
            if (firstLogin && !accepted && !restoredByServer)
            {
                bool adminEnforced = identifiedCharacter && SavedColors.MustChooseNewColor(character.Key);
                SendChooseNewColor(peerId, threshold, adminEnforced);
            }
        }

        /// <summary>
        /// Clients simply drop the pending review; on the server it stays pending until the world's
        /// saved colors load.
        /// </summary>
        private static void TryRunUniqueColorCheck()
        {
            if (ZNet.instance == null)
                return;
            if (!ZNet.instance.IsServer())
            {
                _uniqueCheckPending = false;
                return;
            }
            if (!SavedColors.EnsureWorldLoaded())
                return; // Retry; this must not block the event that ran it.

            _uniqueCheckPending = false;
            RunUniqueColorCheck();
        }

        /// <summary>
        /// Builds one claim per identified online peer from ServerColors and, in AllSavedCharacters
        /// scope, one per saved character not online, then asks UniqueColorResolver which keys must
        /// repick. The flags are replaced as a whole, so any character missing from conflicts loses
        /// its flag.
        /// </summary>
        private static void RunUniqueColorCheck()
        {
            PruneAbsentPlayers();
            if (!ModConfig.EnforceUniquePrimaryColors.Value)
            {
                // With enforcement off, all must-choose flags are cleared and the reviewed
                // threshold is forgotten.
                SavedColors.SetMustChooseFlags([]);
                _reviewedThreshold = null;
                return;
            }

            float threshold = GetThreshold();
            _reviewedThreshold = threshold;
            List<ColorClaim> claims = [];
            // Maps each character key to its online peer, used both to skip duplicate saved claims
            // and to find whom to prompt.
            Dictionary<string, long> onlinePeerByKey = new(StringComparer.Ordinal);

            foreach (KeyValuePair<long, PlayerColorSet> entry in ServerColors)
            {
                if (!TryGetCharacter(entry.Key, out CharacterIdentity character))
                    continue;
                onlinePeerByKey[character.Key] = entry.Key;
                CharacterColorRecord saved = SavedColors.Find(character.Key);
                // Online claims use the live primary and the saved registration time when a record
                // exists, otherwise an empty string.
                claims.Add(new ColorClaim(
                    character.Key,
                    character.Name,
                    ColorUtil.ToHex(entry.Value.Primary),
                    saved?.RegisteredAt ?? string.Empty,
                    character.PlatformId));
            }

            // Offline characters claim their saved primary; online ones were already added with
            // their live colors.
            if (ModConfig.UniqueColorCheckScope.Value == ModConfig.UniqueColorScope.AllSavedCharacters)
            {
                foreach (CharacterColorRecord saved in SavedColors.All())
                {
                    if (onlinePeerByKey.ContainsKey(saved.Key))
                        continue;
                    claims.Add(new ColorClaim(
                        saved.Key,
                        saved.CharacterName,
                        saved.PrimaryColor,
                        saved.RegisteredAt,
                        saved.PlatformId));
                }
            }

            // The resolver decides which of two conflicting claims must repick; this side only
            // supplies the distance test.
            HashSet<string> conflicts = UniqueColorResolver.FindConflicts(
                claims,
                (a, b) => TooClose(a, b, threshold));
            SavedColors.SetMustChooseFlags(conflicts);
            if (conflicts.Count > 0)
                Plugin.Log.LogInfo($"Unique colors: {conflicts.Count} character(s) must choose a new primary color.");
            // Only online characters are prompted now; offline ones keep their flag, which
            // ProcessProposal reads through MustChooseNewColor on their next first login.
            foreach (string key in conflicts)
            {
                if (onlinePeerByKey.TryGetValue(key, out long peerId))
                    SendChooseNewColor(peerId, threshold, adminEnforced: true);
            }
        }

        /// <summary>
        /// Game colors, but with the proposer's name-color preference kept.
        /// </summary>
        private static PlayerColorSet GameColorsKeepingName(PlayerColorSet proposed)
        {
            PlayerColorSet defaults = PlayerColorSet.GameColors;
            defaults.KeepVanillaNameColor = proposed.KeepVanillaNameColor;
            return defaults;
        }

        private static bool TooClose(string hexA, string hexB, float threshold)
            => Conflicts(ColorUtil.FromHex(hexA), ColorUtil.FromHex(hexB), threshold);

        /// <summary>
        /// Suggestions exclude the peer's own color. The host is prompted directly; others receive
        /// an RPC whose fields RPC_ChooseNewColor reads in the same order.
        /// </summary>
        private static void SendChooseNewColor(long peerId, float threshold, bool adminEnforced)
        {
            Color[] suggestions = CreateSuggestions(TakenPrimaries(peerId), threshold);
            if (peerId == LocalPeerId)
            {
                ColorPanel.PromptNewColor(threshold, suggestions, adminEnforced);
                return;
            }

            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            pkg.Write(threshold);
            pkg.Write(adminEnforced);
            pkg.Write(suggestions.Length);
            foreach (Color suggestion in suggestions)
                pkg.Write(ColorUtil.ToHex(suggestion));
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcChooseNewColor, pkg);
        }

        private static void RPC_ChooseNewColor(long sender, ZPackage pkg)
        {
            // Prompts are accepted only from the server.
            if (!IsServerSender(sender))
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
                float threshold = pkg.ReadSingle();
                bool adminEnforced = pkg.ReadBool();
                // The count is clamped to 0 through 5, so a bad package cannot request a large
                // array; a suggestion for which FromHex gives null becomes white.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, SuggestionCount);
                Color[] suggestions = new Color[count];
                for (int i = 0; i < count; i += 1)
                    suggestions[i] = ColorUtil.FromHex(pkg.ReadString()) ?? Color.white;
                ColorPanel.PromptNewColor(threshold, suggestions, adminEnforced);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's request to choose a new color: {ex.Message}");
            }
        }

        /// <summary>
        /// Collects the primaries that block a peer: every other server entry except characters
        /// flagged to repick, plus saved primaries in AllSavedCharacters scope.
        /// </summary>
        private static List<Color?> TakenPrimaries(long peerId)
        {
            List<Color?> taken = [];
            foreach (KeyValuePair<long, PlayerColorSet> entry in ServerColors)
            {
                // A peer's own color never blocks itself.
                if (entry.Key == peerId)
                    continue;
                // A character waiting to repick does not hold its imposed color.
                if (!TryGetCharacter(entry.Key, out CharacterIdentity heldCharacter)
                    || !SavedColors.MustChooseNewColor(heldCharacter.Key))
                    taken.Add(entry.Value.Primary);
            }

            // In AllSavedCharacters scope, saved colors of characters not online also count. The
            // requester's platform id is passed along, or null when its character cannot be
            // identified.
            if (ModConfig.UniqueColorCheckScope.Value == ModConfig.UniqueColorScope.AllSavedCharacters)
            {
                string platformId = TryGetCharacter(peerId, out CharacterIdentity character) ? character.PlatformId : null;
                taken.AddRange(SavedColors.SavedPrimaries(platformId));
            }
            return taken;
        }

        /// <summary>
        /// True when the primary conflicts with no taken color; an empty list makes every set free.
        /// </summary>
        private static bool IsFree(PlayerColorSet colors, List<Color?> taken, float threshold)
            => taken.All(other => !Conflicts(colors.Primary, other, threshold));

        /// <summary>
        /// Null colors stay null, and PerceptualColorDistance decides how they compare.
        /// </summary>
        private static bool Conflicts(Color? a, Color? b, float threshold)
            => PerceptualColorDistance.TooClose(ToRgb(a), ToRgb(b), threshold);

        private static RgbColor? ToRgb(Color? color)
            => color is not Color c ? null : new RgbColor(c.r, c.g, c.b);

        /// <summary>
        /// The host's identity comes from the local session, others from their ZNetPeer; without
        /// ZNet a null peer is passed on.
        /// </summary>
        private static bool TryGetCharacter(long peerId, out CharacterIdentity character)
        {
            if (peerId == LocalPeerId)
                return CharacterIdentity.TryFromLocalHost(out character);
            return CharacterIdentity.TryFromPeer(ZNet.instance != null ? ZNet.instance.GetPeer(peerId) : null, out character);
        }

        private static void SendProposalResult(
            long peerId,
            int requestId,
            bool accepted,
            float threshold,
            PlayerColorSet canonical,
            Color[] suggestions)
        {
            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            pkg.Write(requestId);
            pkg.Write(accepted);
            pkg.Write(threshold);
            WriteColors(pkg, canonical);
            pkg.Write(suggestions.Length);
            foreach (Color suggestion in suggestions)
                pkg.Write(ColorUtil.ToHex(suggestion));

            // For the host, the handler is called directly instead of routing an RPC to itself.
            if (peerId == LocalPeerId)
            {
                HandleProposalResult(requestId, accepted, threshold, canonical, suggestions);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcProposalResult, pkg);
        }

        private static void RPC_ProposalResult(long sender, ZPackage pkg)
        {
            if (!IsServerSender(sender))
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
                int requestId = pkg.ReadInt();
                bool accepted = pkg.ReadBool();
                float threshold = pkg.ReadSingle();
                PlayerColorSet canonical = ReadColors(pkg);
                // Same clamp and white fallback as in RPC_ChooseNewColor.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, SuggestionCount);
                Color[] suggestions = new Color[count];
                for (int i = 0; i < count; i += 1)
                    suggestions[i] = ColorUtil.FromHex(pkg.ReadString()) ?? Color.white;
                HandleProposalResult(requestId, accepted, threshold, canonical, suggestions);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's color response: {ex.Message}");
            }
        }

        private static void HandleProposalResult(
            int requestId,
            bool accepted,
            float threshold,
            PlayerColorSet canonical,
            Color[] suggestions)
        {
            // _proposalId grows with every submit, so any reply to an older proposal is dropped, and
            // so is a reply that arrives while a newer proposal still waits to be sent. Only the
            // newest request changes local colors. The host gets the same id back through the
            // direct call in SendProposalResult.
            if (requestId != _proposalId || _sendPending)
                return;

            // The flag is read and cleared before applying, so each picker request shows at most
            // one rejection.
            bool wasPickerRequest = _awaitingPickerProposal;
            _awaitingPickerProposal = false;
            // A rejected reply still applies the server's canonical set. Config is updated first,
            // then the ZDO and custom data, then listeners and UI are refreshed.
            ApplyLocalColors(canonical);
            WriteOwnKeys();
            long localPeer = LocalPeerId;
            // The colors-changed event is skipped while no peer id exists.
            if (localPeer != 0L)
                PlayerPinColorsApi.RaiseColorsChanged(localPeer);
            MinimapPatches.Refresh();
            ColorPanel.Refresh();
            if (wasPickerRequest && !accepted)
                ColorPanel.ShowPrimaryColorRejected(threshold, suggestions);
        }

        /// <summary>
        /// The finally block clears the flag even if SetAll throws, so later config changes are not
        /// ignored forever.
        /// </summary>
        private static void ApplyLocalColors(PlayerColorSet colors)
        {
            _suppressConfigChange = true;
            try
            {
                OwnColors.SetAll(colors);
            }
            finally
            {
                _suppressConfigChange = false;
            }
        }

        /// <summary>
        /// Publishes own colors for others: ZDO keys when this client owns the view (ReadKeys reads
        /// these back) and custom data on the player.
        /// </summary>
        private static void WriteOwnKeys()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            PlayerColorSet colors = ColorUtil.Own;
            string primary = ColorUtil.ToHex(colors.Primary);
            string secondary = ColorUtil.ToHex(colors.Secondary);
            ZNetView view = CharacterNView(player);
            // A temporary remote player has an invalid view and must not be mutated.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set("Truncated.PlayerPinColors.PrimaryColor", primary);
                zdo.Set("Truncated.PlayerPinColors.SecondaryColor", secondary);
                zdo.Set("Truncated.PlayerPinColors.KeepVanillaNameColor", colors.KeepVanillaNameColor);
            }
            SetCustomData(player, "Truncated.PlayerPinColors.PrimaryColor", primary);
            SetCustomData(player, "Truncated.PlayerPinColors.SecondaryColor", secondary);
        }

        private static void SetCustomData(Player player, string key, string value)
        {
            // An empty value removes the key instead of storing an empty string.
            if (string.IsNullOrEmpty(value))
                player.m_customData.Remove(key);
            else
                player.m_customData[key] = value;
        }

        /// <summary>
        /// Replies only to the requester with at most MaxRemotePlayers entries after pruning,
        /// including the host's own entry.
        /// </summary>
        private static void RPC_SnapshotRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            PruneAbsentPlayers();
            ZPackage snapshot = new();
            snapshot.Write(PackageVersion);
            List<KeyValuePair<long, PlayerColorSet>> entries = ServerColors.Take(MaxRemotePlayers).ToList();
            snapshot.Write(entries.Count);
            foreach (KeyValuePair<long, PlayerColorSet> entry in entries)
            {
                snapshot.Write(entry.Key);
                WriteColors(snapshot, entry.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSnapshot, snapshot);
        }

        private static void RPC_Snapshot(long sender, ZPackage pkg)
        {
            if (!IsServerSender(sender))
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
                int count = Mathf.Clamp(pkg.ReadInt(), 0, MaxRemotePlayers);
                // A snapshot replaces the whole Remote table; SetRemote skips the receiver's own
                // id.
                Remote.Clear();
                for (int i = 0; i < count; i += 1)
                    SetRemote(pkg.ReadLong(), ReadColors(pkg));
                MinimapPatches.Refresh();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's color snapshot: {ex.Message}");
            }
        }

        private static void RPC_SuggestionRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
            }
            catch (Exception)
            {
                return;
            }

            // Per-peer throttle; a request inside the window is dropped without a reply.
            if (NextSuggestionByPeer.TryGetValue(sender, out float nextAllowed)
                && Time.unscaledTime < nextAllowed)
                return;
            NextSuggestionByPeer[sender] = Time.unscaledTime + MinSuggestionInterval;
            SendSuggestions(sender);
        }

        /// <summary>
        /// The host's panel is updated directly; other peers get the threshold and suggestions over
        /// RPC.
        /// </summary>
        private static void SendSuggestions(long peerId)
        {
            PruneAbsentPlayers();
            float threshold = GetThreshold();
            Color[] suggestions = CreateSuggestions(TakenPrimaries(peerId), threshold);
            if (peerId == LocalPeerId)
            {
                ColorPanel.ReplaceSuggestions(threshold, suggestions);
                return;
            }

            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            pkg.Write(threshold);
            pkg.Write(suggestions.Length);
            foreach (Color suggestion in suggestions)
                pkg.Write(ColorUtil.ToHex(suggestion));
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcSuggestions, pkg);
        }

        private static void RPC_Suggestions(long sender, ZPackage pkg)
        {
            if (!IsServerSender(sender))
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
                float threshold = pkg.ReadSingle();
                int count = Mathf.Clamp(pkg.ReadInt(), 0, SuggestionCount);
                Color[] suggestions = new Color[count];
                for (int i = 0; i < count; i += 1)
                    suggestions[i] = ColorUtil.FromHex(pkg.ReadString()) ?? Color.white;
                ColorPanel.ReplaceSuggestions(threshold, suggestions);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's color suggestions: {ex.Message}");
            }
        }

        /// <summary>
        /// Sent to every peer; RPC_Colors ignores it on the host, since the host already stored
        /// these colors.
        /// </summary>
        private static void BroadcastColors(long peerId, PlayerColorSet colors)
        {
            ZPackage pkg = new();
            pkg.Write(PackageVersion);
            pkg.Write(peerId);
            WriteColors(pkg, colors);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcColors, pkg);
        }

        private static void RPC_Colors(long sender, ZPackage pkg)
        {
            // The host never applies broadcasts, and clients accept them only from the server.
            if ((ZNet.instance != null && ZNet.instance.IsServer())
                || !IsServerSender(sender))
                return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return;
                long peerId = pkg.ReadLong();
                SetRemote(peerId, ReadColors(pkg));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's color update: {ex.Message}");
            }
        }

        /// <summary>
        /// When the table is full, an unknown peer is admitted only if pruning frees room.
        /// Unchanged sets return early, so the minimap and listeners are notified only on a real
        /// change.
        /// </summary>
        private static void SetRemote(long peerId, PlayerColorSet colors)
        {
            if (peerId == 0L || peerId == LocalPeerId)
                return;
            if (!Remote.ContainsKey(peerId)
                && Remote.Count >= MaxRemotePlayers
                && !PruneAbsentPlayers())
                return;
            if (Remote.TryGetValue(peerId, out PlayerColorSet existing) && existing.SameAs(colors))
                return;
            Remote[peerId] = colors;

            MinimapPatches.Refresh();
            PlayerPinColorsApi.RaiseColorsChanged(peerId);
        }

        /// <summary>
        /// On the host only its own id passes, on a client only the server peer's uid, and without
        /// ZNet nothing passes.
        /// </summary>
        internal static bool IsServerSender(long sender)
        {
            if (ZNet.instance == null)
                return false;
            if (ZNet.instance.IsServer())
                return sender == LocalPeerId;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        /// <summary>
        /// A version mismatch or a read failure yields false with requestId 0 and default colors.
        /// </summary>
        private static bool TryReadColors(ZPackage pkg, out int requestId, out PlayerColorSet colors)
        {
            requestId = 0;
            colors = default;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                    return false;
                requestId = pkg.ReadInt();
                colors = ReadColors(pkg);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Ignoring malformed color proposal: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Field order must mirror WriteColors: primary hex, secondary hex, name-color flag.
        /// </summary>
        private static PlayerColorSet ReadColors(ZPackage pkg) => new()
        {
            Primary = ColorUtil.FromHex(pkg.ReadString()),
            Secondary = ColorUtil.FromHex(pkg.ReadString()),
            KeepVanillaNameColor = pkg.ReadBool(),
        };

        private static void WriteColors(ZPackage pkg, PlayerColorSet colors)
        {
            pkg.Write(ColorUtil.ToHex(colors.Primary));
            pkg.Write(ColorUtil.ToHex(colors.Secondary));
            pkg.Write(colors.KeepVanillaNameColor);
        }

        /// <summary>
        /// NaN or infinity only triggers a warning here; UniqueColorReview.Clamp produces the value
        /// actually used.
        /// </summary>
        private static float GetThreshold()
        {
            float raw = ModConfig.MinimumPrimaryColorDifference.Value;
            if (float.IsNaN(raw) || float.IsInfinity(raw))
                Plugin.Log.LogWarning(
                    $"Invalid minimum color difference; using the default Delta E of " +
                    $"{UniqueColorReview.DefaultDeltaE:0}.");
            return UniqueColorReview.Clamp(raw);
        }

        /// <summary>
        /// Draws random opaque colors and keeps one only if it is far enough from every taken
        /// primary and from every earlier suggestion. Stops at five suggestions or 20000 draws,
        /// whichever comes first.
        /// </summary>
        private static Color[] CreateSuggestions(List<Color?> taken, float threshold)
        {
            List<Color> suggestions = new(SuggestionCount);
            for (int attempt = 0; attempt < SuggestionAttempts && suggestions.Count < SuggestionCount; attempt += 1)
            {
                Color candidate = new(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value, 1f);
                if (taken.All(other => !Conflicts(candidate, other, threshold))
                    && suggestions.All(existing => !Conflicts(candidate, existing, threshold)))
                    suggestions.Add(candidate);
            }
            return suggestions.ToArray();
        }

        // Returns true when at least one remote slot can be reused.
        private static bool PruneAbsentPlayers()
        {
            // Without ZNet nothing is pruned and no free slot is reported.
            if (ZNet.instance == null)
                return false;
            // A player counts as present when ZNet's player list holds a character whose ZDOID has
            // that user id.
            HashSet<long> present = new(ZNet.instance.GetPlayerList().Select(p => p.m_characterID.UserID));
            // Keys are copied with ToList first, because a dictionary cannot change while it is
            // enumerated; the local peer is never pruned.
            foreach (long id in Remote.Keys.Where(id => id != LocalPeerId && !present.Contains(id)).ToList())
                Remote.Remove(id);
            foreach (long id in ServerColors.Keys.Where(id => id != LocalPeerId && !present.Contains(id)).ToList())
                ServerColors.Remove(id);
            foreach (long id in NextSuggestionByPeer.Keys.Where(id => id != LocalPeerId && !present.Contains(id)).ToList())
                NextSuggestionByPeer.Remove(id);
            // Removing a peer here means a rejoin counts as a first login again.
            LoggedInPeers.RemoveWhere(id => id != LocalPeerId && !present.Contains(id));
            // Reports whether Remote now has room below the cap.
            return Remote.Count < MaxRemotePlayers;
        }
    }
}
