/*
 * Gives admins a console command that lists and deletes saved per-character pin colors, working
 * either locally on the host or through routed RPCs to the server. Run looks up a handler in
 * AppDomain data and passes it the terminal. Execute stores that terminal in _replyTo and calls
 * RequestList. On the host, list and delete requests are answered in the same call and shown
 * through ShowLocal. On a client, a versioned ZPackage goes to the server, whose handlers check
 * admin rights, make sure the world's colors are loaded, and send back one list answer; RPC_List
 * checks that answer before showing it. RegisterRpcs has to be called for these three messages to
 * reach their handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using PlayerPinColors.Core.Persistence;
using PlayerPinColors.Persistence;
using PlayerPinColors.UI;

namespace PlayerPinColors.Commands
{
    internal sealed class AdminCommand : ConsoleCommand
    {
        internal const string CommandName = "ppc_admin";

        /// <summary>
        /// Run reads the handler from AppDomain data under this key each time it is called, so
        /// Register can replace the handler while the command object is added only once.
        /// </summary>
        const string HandlerKey = "Truncated.PlayerPinColors.AdminCommandHandler";
        const string RpcListRequest = "Truncated.PlayerPinColors.AdminListRequest";
        const string RpcDeleteRequest = "Truncated.PlayerPinColors.AdminDeleteRequest";
        const string RpcList = "Truncated.PlayerPinColors.AdminList";
        /// <summary>
        /// Every package starts with this int, and each handler drops packages whose version
        /// differs, so both ends need the same value.
        /// </summary>
        const int ProtocolVersion = 2;
        /// <summary>
        /// Limits both outgoing delete batches and the entries in a list answer; a package that
        /// claims a negative count or more than this is dropped whole.
        /// </summary>
        internal const int MaxEntries = 1000;

        /// <summary>
        /// The terminal that issued the last Execute; ShowLocal prints status messages here, and
        /// Print falls back to Console.instance while it is null.
        /// </summary>
        static Terminal _replyTo;

        public override string Name => CommandName;
        public override string Help =>
            "Admin only. Opens a window to view and delete saved pin colors.";
        public override bool IsCheat => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;
        public override bool IsSecret => false;

        /// <summary>
        /// The handler is stored even when the command already exists, so a second call swaps the
        /// handler without adding a duplicate command.
        /// </summary>
        internal static void Register(Action<Terminal> handler)
        {
            AppDomain.CurrentDomain.SetData(HandlerKey, handler);
            if (CommandManager.Instance.CustomCommands.Any(command => command.Name == CommandName))
                return;

            CommandManager.Instance.AddConsoleCommand(new AdminCommand());
        }

        /// <summary>
        /// Clears the slot only if it still holds this exact delegate, so a handler stored later by
        /// another Register call stays in place.
        /// </summary>
        internal static void Unregister(Action<Terminal> handler)
        {
            if (AppDomain.CurrentDomain.GetData(HandlerKey) == (object)handler)
                AppDomain.CurrentDomain.SetData(HandlerKey, null);
        }

        public override void Run(string[] args, Terminal context)
        {
            (AppDomain.CurrentDomain.GetData(HandlerKey) as Action<Terminal>)?.Invoke(context);
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcListRequest, RPC_ListRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDeleteRequest, RPC_DeleteRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, RPC_List);
        }

        internal static void ClearReply() => _replyTo = null;

        internal static void Execute(Terminal context)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                Print(context, "Join a world first.");
                return;
            }

            _replyTo = context;
            // _replyTo is set before the request because on the host RequestList answers at once
            // through ShowLocal, which prints to _replyTo.
            if (!RequestList())
            {
                Print(context, "Not connected to a server.");
                return;
            }

            // On the host the answer has already been shown, so the waiting message is printed
            // only on clients.
            if (!ZNet.instance.IsServer())
                Print(context, "Asking the server for the saved pin colors...");
        }

        internal static bool RequestList()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return false;

            if (ZNet.instance.IsServer())
            {
                // The host answers as LocalPeerId, which IsAdminOrHost always accepts.
                ShowLocal(AnswerList(ColorSync.LocalPeerId, 0));
                return true;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
                return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcListRequest, pkg);
            return true;
        }

        /// <summary>
        /// Returns false on an empty list. Only the first MaxEntries entries are sent, which
        /// matches the server's count check; with 1200 selected, 200 stay undeleted after this
        /// call.
        /// </summary>
        internal static bool RequestDelete(IReadOnlyList<AdminEntry> entries)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || entries.Count == 0)
                return false;

            List<AdminEntry> batch = entries.Take(MaxEntries).ToList();
            if (ZNet.instance.IsServer())
            {
                ShowLocal(DeleteOnServer(
                    ColorSync.LocalPeerId,
                    batch.Select(entry => new KeyValuePair<string, string>(
                        entry.Name, entry.PlatformId)).ToList()));
                return true;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
                return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write(batch.Count);
            foreach (AdminEntry entry in batch)
            {
                pkg.Write(entry.Name);
                pkg.Write(entry.PlatformId);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcDeleteRequest, pkg);
            return true;
        }

        static void RPC_ListRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            try
            {
                // A version mismatch returns quietly, while a package too short to read throws and
                // is logged below.
                if (pkg.ReadInt() != ProtocolVersion)
                    return;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ignoring malformed " + CommandName
                    + " request: " + ex.Message);
                return;
            }

            SendList(sender, AnswerList(sender, 0));
        }

        static void RPC_DeleteRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            List<KeyValuePair<string, string>> characters =
                new List<KeyValuePair<string, string>>();
            try
            {
                if (pkg.ReadInt() != ProtocolVersion)
                    return;

                int count = pkg.ReadInt();
                // The count is checked before any string is read, so an out-of-range count rejects
                // the whole request.
                if (count < 0 || count > MaxEntries)
                    return;

                for (int index = 0; index < count; ++index)
                {
                    string name = pkg.ReadString();
                    string platformId = pkg.ReadString();
                    // Both strings are read even when a pair is rejected, which keeps the package
                    // aligned for the next pair; invalid pairs are skipped and the rest are still
                    // deleted.
                    if (CharacterKey.IsValidPart(name) && CharacterKey.IsValidPart(platformId))
                        characters.Add(new KeyValuePair<string, string>(name, platformId));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ignoring malformed " + CommandName
                    + " delete request: " + ex.Message);
                return;
            }

            SendList(sender, DeleteOnServer(sender, characters));
        }

        /// <summary>
        /// Answers with the refreshed list and the number of characters ForgetExact removed, so the
        /// client's panel updates in a single round trip.
        /// </summary>
        static ListAnswer DeleteOnServer(long sender,
            List<KeyValuePair<string, string>> characters)
        {
            if (!IsAdminOrHost(sender))
            {
                Plugin.Log.LogInfo("Refused " + CommandName + " delete from peer " + sender
                    + ": not an admin.");
                return new ListAnswer { Status = AdminStatus.NotAdmin };
            }

            if (!SavedColors.EnsureWorldLoaded())
                return new ListAnswer { Status = AdminStatus.NotLoaded };

            int removed = SavedColors.ForgetExact(characters);
            Plugin.Log.LogInfo("Peer " + sender + " removed the saved colors of " + removed
                + " character(s) with " + CommandName + ".");
            return AnswerList(sender, removed);
        }

        static ListAnswer AnswerList(long sender, int removed)
        {
            if (!IsAdminOrHost(sender))
                return new ListAnswer { Status = AdminStatus.NotAdmin };
            if (!SavedColors.EnsureWorldLoaded())
                return new ListAnswer { Status = AdminStatus.NotLoaded };

            // A record is marked online when its Key matches the identity key of a connected peer
            // or of the local host.
            HashSet<string> online = OnlineKeys();
            List<CharacterColorRecord> all = SavedColors.Snapshot();
            return new ListAnswer
            {
                Status = AdminStatus.Ok,
                Removed = removed,
                Total = all.Count,
                Entries = all
                    .Take(MaxEntries)
                    .Select(record => new AdminEntry
                    {
                        Name = record.CharacterName,
                        PlatformId = record.PlatformId,
                        PrimaryColor = record.PrimaryColor,
                        SecondaryColor = record.SecondaryColor,
                        FirstSeen = record.FirstSeen,
                        LastSeen = record.LastSeen,
                        Online = online.Contains(record.Key)
                    })
                    .ToList()
            };
        }

        internal static HashSet<string> OnlineKeys()
        {
            HashSet<string> online = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                CharacterIdentity identity;
                if (CharacterIdentity.TryFromPeer(peer, out identity))
                    online.Add(identity.Key);
            }

            CharacterIdentity localIdentity;
            // A dedicated server has no local player, so the host's own identity is added only
            // when not dedicated.
            if (!ZNet.instance.IsDedicated()
                && CharacterIdentity.TryFromLocalHost(out localIdentity))
                online.Add(localIdentity.Key);

            return online;
        }

        /// <summary>
        /// Fields are written in exactly the order RPC_List reads them; changing one side without
        /// the other misaligns every later field.
        /// </summary>
        static void SendList(long target, ListAnswer answer)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write((int)answer.Status);
            pkg.Write(answer.Removed);
            pkg.Write(answer.Total);
            pkg.Write(answer.Entries.Count);
            foreach (AdminEntry entry in answer.Entries)
            {
                pkg.Write(entry.Name);
                pkg.Write(entry.PlatformId);
                pkg.Write(entry.PrimaryColor);
                pkg.Write(entry.SecondaryColor);
                pkg.Write(entry.FirstSeen);
                pkg.Write(entry.LastSeen);
                pkg.Write(entry.Online);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcList, pkg);
        }

        static void RPC_List(long sender, ZPackage pkg)
        {
            // Answers are accepted only from the server peer.
            if (!ColorSync.IsServerSender(sender))
                return;

            ListAnswer answer = new ListAnswer();
            try
            {
                if (pkg.ReadInt() != ProtocolVersion)
                    return;

                answer.Status = (AdminStatus)pkg.ReadInt();
                answer.Removed = pkg.ReadInt();
                answer.Total = pkg.ReadInt();
                int count = pkg.ReadInt();
                if (count < 0 || count > MaxEntries)
                    return;

                for (int index = 0; index < count; ++index)
                {
                    AdminEntry entry = new AdminEntry
                    {
                        Name = pkg.ReadString(),
                        PlatformId = pkg.ReadString(),
                        PrimaryColor = WorldColorStore.NormalizeHex(pkg.ReadString()),
                        SecondaryColor = WorldColorStore.NormalizeHex(pkg.ReadString()),
                        FirstSeen = WorldColorStore.NormalizeTimestamp(pkg.ReadString()),
                        LastSeen = WorldColorStore.NormalizeTimestamp(pkg.ReadString()),
                        Online = pkg.ReadBool()
                    };
                    // Entries with an invalid name or platform id are dropped, so the panel can
                    // get fewer entries than the package's count.
                    if (CharacterKey.IsValidPart(entry.Name)
                        && CharacterKey.IsValidPart(entry.PlatformId))
                        answer.Entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the server's " + CommandName
                    + " answer: " + ex.Message);
                return;
            }

            ShowLocal(answer);
        }

        /// <summary>
        /// NotAdmin closes any open panel and NotLoaded leaves it as it is; every other status
        /// opens or refreshes the panel with the entries, the total and the removed count.
        /// </summary>
        static void ShowLocal(ListAnswer answer)
        {
            switch (answer.Status)
            {
                case AdminStatus.NotAdmin:
                    AdminPanel.Close();
                    Print(_replyTo, "Only admins can manage saved pin colors.");
                    return;
                case AdminStatus.NotLoaded:
                    Print(_replyTo,
                        "The server hasn't loaded this world's saved colors yet. Try again in a moment.");
                    return;
                default:
                    AdminPanel.Show(answer.Entries, answer.Total, answer.Removed);
                    return;
            }
        }

        /// <summary>
        /// The local peer id counts as admin. A remote peer is checked by its socket's host name,
        /// and an unknown peer or one without a socket is refused.
        /// </summary>
        internal static bool IsAdminOrHost(long sender)
        {
            if (sender == ColorSync.LocalPeerId)
                return true;

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null || peer.m_socket == null)
                return false;

            return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// Writes to the given terminal, otherwise to the game console if one exists, otherwise
        /// nowhere.
        /// </summary>
        internal static void Print(Terminal context, string message)
        {
            if (context != null)
                context.AddString(message);
            else if (Console.instance != null)
                Console.instance.Print(message);
        }

        /// <summary>
        /// Sent as an int, so the order of the members fixes the numbers used in the protocol.
        /// </summary>
        enum AdminStatus { Ok, NotAdmin, NotLoaded }

        sealed class ListAnswer
        {
            public AdminStatus Status;
            public int Removed;
            public int Total;
            public List<AdminEntry> Entries = new List<AdminEntry>();
        }
    }
}
