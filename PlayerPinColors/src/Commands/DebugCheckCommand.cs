/*
 * Implements two admin console commands that open the color picker in a test mode, plus the routed
 * RPCs that carry the check between a client and the server. Register publishes a handler in the
 * AppDomain and adds each command once. Run invokes that handler, and Execute has the matching
 * signature. Execute either builds the answer in-process on a host or sends a request that the
 * server answers from saved colors and ColorSync. Show then starts the debug log and opens the
 * picker. The issuing terminal is kept in a static field so the later reply prints there, and
 * RegisterRpcs needs ZRoutedRpc.instance to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using PlayerPinColors.Core.Persistence;
using PlayerPinColors.Debugging;
using PlayerPinColors.Persistence;
using PlayerPinColors.UI;
using UnityEngine;

namespace PlayerPinColors.Commands
{
    /// <summary>
    /// Admin only command that opens the new-color prompt for testing. Nothing is saved.
    /// Every step is written to config\PlayerPinColors\debug.
    /// </summary>
    internal sealed class DebugCheckCommand : ConsoleCommand
    {
        /// <summary>
        /// Register looks these names up to avoid adding a duplicate command, and Execute and Show
        /// pick one of them from the admin-enforced flag.
        /// </summary>
        internal const string ColorCheckName = "ppc_colorcheck";
        internal const string EnforcedCheckName = "ppc_enforcedcheck";

        // The handler is read out of the AppDomain instead of a static field, so a command
        // object registered earlier still reaches the handler that is published now.
        private const string HandlerKey = "Truncated.PlayerPinColors.DebugCheckCommandHandler";

        /// <summary>
        /// Both sides register and invoke these exact strings, so a renamed string on only one side
        /// breaks the exchange.
        /// </summary>
        private const string RpcRequest = "Truncated.PlayerPinColors.DebugCheckRequest";
        private const string RpcAnswer = "Truncated.PlayerPinColors.DebugCheckAnswer";
        private const string RpcServerLog = "Truncated.PlayerPinColors.DebugCheckServerLog";
        private const string RpcEnded = "Truncated.PlayerPinColors.DebugCheckEnded";

        /// <summary>
        /// Every package starts with this number and every receiver checks it first, so a mismatch
        /// drops the message silently.
        /// </summary>
        private const int ProtocolVersion = 2;

        // The server's log lines are cut to this length before they are sent.
        private const int MaxServerLogLength = 4000;

        /// <summary>
        /// Holds the terminal of the latest Execute that passed its checks. Show prints to it when
        /// the answer arrives, which can be later, so a newer command overwrites the target of an
        /// earlier pending reply.
        /// </summary>
        private static Terminal? _replyTo;

        private readonly string _name;
        private readonly bool _adminEnforced;

        /// <summary>
        /// Only Register creates instances, one per command name, and the flag decides which prompt
        /// variant the handler receives.
        /// </summary>
        private DebugCheckCommand(string name, bool adminEnforced)
        {
            _name = name;
            _adminEnforced = adminEnforced;
        }

        public override string Name => _name;

        public override string Help =>
            _adminEnforced
                ? "Admin only, for testing. Shows the new-color prompt as when an admin turns on unique colors. "
                  + "Changes nothing; logs to config\\PlayerPinColors\\debug."
                : "Admin only, for testing. Shows the new-color prompt as if your color were taken. Changes nothing; logs to config\\PlayerPinColors\\debug.";

        /// <summary>
        /// Cheat, network and server-only gating stay off, so the game runs the command anywhere;
        /// admin rights are checked in Answer instead.
        /// </summary>
        public override bool IsCheat => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;
        public override bool IsSecret => false;

        /// <summary>
        /// Publishes the handler that runs this command, then registers the commands if nothing has.
        /// </summary>
        internal static void Register(Action<Terminal, bool> handler)
        {
            // SetData replaces any handler published earlier, so the most recent caller always
            // wins.
            AppDomain.CurrentDomain.SetData(HandlerKey, handler);

            // The name check keeps repeated Register calls from adding a second command. Commands
            // added earlier keep working because Run reads the handler on each call.
            if (!CommandManager.Instance.CustomCommands.Any(
                    command => command.Name == ColorCheckName))
            {
                CommandManager.Instance.AddConsoleCommand(new DebugCheckCommand(ColorCheckName, false));
            }

            if (!CommandManager.Instance.CustomCommands.Any(
                    command => command.Name == EnforcedCheckName))
            {
                CommandManager.Instance.AddConsoleCommand(new DebugCheckCommand(EnforcedCheckName, true));
            }
        }

        /// <summary>
        /// Clears the handler if it is still the one this caller published.
        /// </summary>
        internal static void Unregister(Action<Terminal, bool> handler)
        {
            // Comparing references keeps a caller holding an older handler from clearing one that
            // was published after it.
            if (AppDomain.CurrentDomain.GetData(HandlerKey) == (object)handler)
            {
                AppDomain.CurrentDomain.SetData(HandlerKey, null);
            }
        }

        /// <summary>
        /// After Unregister the stored value is null, so the cast yields null and the command does
        /// nothing.
        /// </summary>
        public override void Run(string[] args, Terminal context)
        {
            (AppDomain.CurrentDomain.GetData(HandlerKey) as Action<Terminal, bool>)
                ?.Invoke(context, _adminEnforced);
        }

        internal static void RegisterRpcs()
        {
            // Every side registers all four handlers, and each handler itself checks whether the
            // sender or the local role fits.
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, RPC_Answer);
            ZRoutedRpc.instance.Register<ZPackage>(RpcServerLog, RPC_ServerLog);
            ZRoutedRpc.instance.Register<ZPackage>(RpcEnded, RPC_Ended);
        }

        /// <summary>
        /// Sends a line of the server's log to the admin running a check. Long lines are cut.
        /// </summary>
        internal static void SendServerLog(long peerId, string message)
        {
            // A 5000-character message, for example, is sent as its first 4000 characters plus
            // "...", 4003 in total.
            if (message.Length > MaxServerLogLength)
            {
                message = message.Substring(0, MaxServerLogLength) + "...";
            }

            // Layout is version, then text, which RPC_ServerLog reads back in the same order.
            ZPackage pkg = new();
            pkg.Write(ProtocolVersion);
            pkg.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcServerLog, pkg);
        }

        private static void RPC_ServerLog(long sender, ZPackage pkg)
        {
            // Lines claiming to come from any peer other than the server are ignored.
            if (!ColorSync.IsServerSender(sender))
            {
                return;
            }

            try
            {
                // Reading past the end of a short package throws, and the catch below only logs
                // it.
                if (pkg.ReadInt() != ProtocolVersion)
                {
                    return;
                }

                // The "Server " prefix separates these lines from the client's own lines in the
                // same log.
                DebugCheckLog.Line($"Server {pkg.ReadString()}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read a server message for the debug log: {ex.Message}");
            }
        }

        /// <summary>
        /// Tells the server this player's picker closed, so it can write its copy of the log.
        /// </summary>
        internal static void NotifyEnded()
        {
            // Nothing is sent before networking exists or from the server itself, which has no
            // server peer to notify.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer? server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                return;
            }

            ZPackage pkg = new();
            pkg.Write(ProtocolVersion);
            // Only the version is sent, because the sender's peer id already tells the server
            // which player finished.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcEnded, pkg);
        }

        private static void RPC_Ended(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // An Ended message from a peer that is not being watched, including a repeat after
            // Unwatch, writes no copy.
            if (!DebugCheckRelay.IsWatching(sender))
            {
                return;
            }

            DebugCheckRelay.Unwatch(sender);
            DebugCheckLog.WriteServerLogCopy();
        }

        internal static void Execute(Terminal context, bool adminEnforced)
        {
            string name = adminEnforced ? EnforcedCheckName : ColorCheckName;

            // Commands typed in chat reach here with a Chat terminal and are refused.
            if (context is Chat)
            {
                Print(context, $"{name} only works in the console (F5).");
                return;
            }

            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                Print(context, "Join a world first.");
                return;
            }

            // A second prompt cannot start while a check log is active or the picker is open.
            if (DebugCheckLog.Active || ColorPanel.PickerOpen)
            {
                Print(context, "Close the color picker first.");
                return;
            }

            // The terminal is stored only after the checks pass, so a refused command does not
            // redirect a reply that is still pending.
            _replyTo = context;

            // On the server or host, the answer is built directly for the local peer id with no
            // RPC round trip.
            if (ZNet.instance.IsServer())
            {
                Show(Answer(ColorSync.LocalPeerId, adminEnforced, out Status status), status);
                return;
            }

            ZNetPeer? server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                Print(context, "Not connected to a server.");
                return;
            }

            // Layout is version, then the admin-enforced flag, matching what RPC_Request reads.
            ZPackage pkg = new();
            pkg.Write(ProtocolVersion);
            pkg.Write(adminEnforced);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, pkg);

            // The result arrives later through RPC_Answer, which calls Show.
            Print(context, $"{name}: asking the server...");
        }

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            // Requests reaching a client are ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            bool adminEnforced;
            try
            {
                if (pkg.ReadInt() != ProtocolVersion)
                {
                    return;
                }

                adminEnforced = pkg.ReadBool();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Ignoring malformed debug check request: {ex.Message}");
                return;
            }

            // Only admins or the host are watched. If the answer below is not Ok, the watch is
            // removed again.
            if (AdminCommand.IsAdminOrHost(sender))
            {
                DebugCheckRelay.Watch(sender);
            }

            // Answer repeats the admin check and also requires the world's colors to be loaded,
            // and its status decides what is sent back.
            DebugCheckAnswer? answer = Answer(sender, adminEnforced, out Status status);

            // A prompt that will not open has nothing to watch for.
            if (status != Status.Ok)
            {
                DebugCheckRelay.Unwatch(sender);
            }

            ZPackage reply = new();
            reply.Write(ProtocolVersion);
            reply.Write((int)status);
            // For NotAdmin or NotLoaded only version and status are written, so RPC_Answer reads
            // no body for those.
            if (status == Status.Ok)
            {
                Write(reply, answer!);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, reply);
        }

        /// <summary>
        /// Returns null with NotAdmin or NotLoaded; otherwise it sets Ok and fills the answer from
        /// ColorSync, the config and a snapshot of the saved records.
        /// </summary>
        private static DebugCheckAnswer? Answer(long sender, bool adminEnforced, out Status status)
        {
            if (!AdminCommand.IsAdminOrHost(sender))
            {
                Plugin.Log.LogInfo(
                    $"Refused a debug check from peer {sender}: not an admin.");
                status = Status.NotAdmin;
                return null;
            }

            if (!SavedColors.EnsureWorldLoaded())
            {
                status = Status.NotLoaded;
                return null;
            }

            ColorSync.DebugView(sender, out float threshold, out bool known, out CharacterIdentity identity,
                out bool hasLive, out PlayerColorSet live, out Color[] suggestions);

            // The online set is matched against each record's Key to fill its Online flag.
            HashSet<string> online = AdminCommand.OnlineKeys();

            // Only the first 1000 records are sent, while Total keeps the full count; 1500 saved
            // records send Total 1500 with 1000 entries. The client rejects the whole answer above
            // 1000, so this cap must not exceed the client's limit.
            const int MaxPackageEntries = 1000;
            List<CharacterColorRecord> all = SavedColors.Snapshot();

            // Unknown identities send empty name and ID, and a missing live color set sends empty
            // hex strings and false.
            status = Status.Ok;
            return new DebugCheckAnswer
            {
                AdminEnforced = adminEnforced,
                Threshold = threshold,
                Enforced = ModConfig.EnforceUniquePrimaryColors.Value,
                Scope = ModConfig.UniqueColorCheckScope.Value.ToString(),
                Known = known,
                Name = known ? identity.Name : string.Empty,
                PlatformId = known ? identity.PlatformId : string.Empty,
                HasLive = hasLive,
                LivePrimary = hasLive ? ColorUtil.ToHex(live.Primary) : string.Empty,
                LiveSecondary = hasLive ? ColorUtil.ToHex(live.Secondary) : string.Empty,
                LiveKeepVanillaName = hasLive && live.KeepVanillaNameColor,
                Total = all.Count,
                Characters = all.Take(MaxPackageEntries)
                    .Select(record => new DebugCharacter
                    {
                        Name = record.CharacterName,
                        PlatformId = record.PlatformId,
                        PrimaryColor = record.PrimaryColor,
                        SecondaryColor = record.SecondaryColor,
                        KeepVanillaNameColor = record.KeepVanillaNameColor,
                        FirstSeen = record.FirstSeen,
                        LastSeen = record.LastSeen,
                        ColorSince = record.ColorSince,
                        MustChooseNewColor = record.MustChooseNewColor,
                        Online = online.Contains(record.Key),
                    })
                    .ToList(),
                Suggestions = suggestions.ToList()
            };
        }

        /// <summary>
        /// Field order here must match RPC_Answer exactly. Each list is preceded by its count, and
        /// suggestions travel as hex strings.
        /// </summary>
        private static void Write(ZPackage pkg, DebugCheckAnswer answer)
        {
            pkg.Write(answer.AdminEnforced);
            pkg.Write(answer.Threshold);
            pkg.Write(answer.Enforced);
            pkg.Write(answer.Scope);
            pkg.Write(answer.Known);
            pkg.Write(answer.Name);
            pkg.Write(answer.PlatformId);
            pkg.Write(answer.HasLive);
            pkg.Write(answer.LivePrimary);
            pkg.Write(answer.LiveSecondary);
            pkg.Write(answer.LiveKeepVanillaName);
            pkg.Write(answer.Total);
            pkg.Write(answer.Characters.Count);
            foreach (DebugCharacter character in answer.Characters)
            {
                pkg.Write(character.Name);
                pkg.Write(character.PlatformId);
                pkg.Write(character.PrimaryColor);
                pkg.Write(character.SecondaryColor);
                pkg.Write(character.KeepVanillaNameColor);
                pkg.Write(character.FirstSeen);
                pkg.Write(character.LastSeen);
                pkg.Write(character.ColorSince);
                pkg.Write(character.MustChooseNewColor);
                pkg.Write(character.Online);
            }
            // The client reads at most five suggestions; because they come last, any extra ones
            // are left unread.
            pkg.Write(answer.Suggestions.Count);
            foreach (Color suggestion in answer.Suggestions)
            {
                pkg.Write(ColorUtil.ToHex(suggestion));
            }
        }

        private static void RPC_Answer(long sender, ZPackage pkg)
        {
            // Answers from any peer other than the server are ignored.
            if (!ColorSync.IsServerSender(sender))
            {
                return;
            }

            DebugCheckAnswer? answer = null;
            Status status;
            try
            {
                // An answer written for another protocol version is dropped rather than misread.
                if (pkg.ReadInt() != ProtocolVersion)
                {
                    return;
                }

                // The status travels as an int, and only Ok is followed by a body.
                status = (Status)pkg.ReadInt();
                if (status == Status.Ok)
                {
                    // The server controls every byte of this package, so the lengths are bounded
                    // and each color and timestamp is normalized.
                    const int MaxSuggestions = 5;
                    const int MaxCharacters = 1000;

                    answer = new DebugCheckAnswer
                    {
                        AdminEnforced = pkg.ReadBool(),
                        Threshold = pkg.ReadSingle(),
                        Enforced = pkg.ReadBool(),
                        Scope = pkg.ReadString(),
                        Known = pkg.ReadBool(),
                        Name = pkg.ReadString(),
                        PlatformId = pkg.ReadString(),
                        HasLive = pkg.ReadBool(),
                        LivePrimary = WorldColorStore.NormalizeHex(pkg.ReadString()),
                        LiveSecondary = WorldColorStore.NormalizeHex(pkg.ReadString()),
                        LiveKeepVanillaName = pkg.ReadBool(),
                        Total = pkg.ReadInt()
                    };

                    int characters = pkg.ReadInt();
                    // A count outside 0 to 1000 drops the whole answer without showing anything.
                    if (characters < 0 || characters > MaxCharacters)
                    {
                        return;
                    }

                    for (int i = 0; i < characters; i++)
                    {
                        answer.Characters.Add(new DebugCharacter
                        {
                            Name = pkg.ReadString(),
                            PlatformId = pkg.ReadString(),
                            PrimaryColor = WorldColorStore.NormalizeHex(pkg.ReadString()),
                            SecondaryColor = WorldColorStore.NormalizeHex(pkg.ReadString()),
                            KeepVanillaNameColor = pkg.ReadBool(),
                            FirstSeen = WorldColorStore.NormalizeTimestamp(pkg.ReadString()),
                            LastSeen = WorldColorStore.NormalizeTimestamp(pkg.ReadString()),
                            ColorSince = WorldColorStore.NormalizeTimestamp(pkg.ReadString()),
                            MustChooseNewColor = pkg.ReadBool(),
                            Online = pkg.ReadBool()
                        });
                    }

                    // The count is clamped: 8 becomes 5 and -2 becomes 0. A hex string that fails
                    // to parse becomes white.
                    int shown = Mathf.Clamp(pkg.ReadInt(), 0, MaxSuggestions);
                    for (int i = 0; i < shown; i++)
                    {
                        answer.Suggestions.Add(ColorUtil.FromHex(pkg.ReadString()) ?? Color.white);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the server's debug check answer: {ex.Message}");
                return;
            }

            // Non-Ok statuses also reach Show with a null answer, so the admin sees why nothing
            // opened.
            Show(answer, status);
        }

        /// <summary>
        /// Prints a message for NotAdmin and NotLoaded. Ok always comes with an answer from both
        /// Answer and RPC_Answer, so the null-forgiving access is reached only with a value. The
        /// log is started before the picker opens.
        /// </summary>
        private static void Show(DebugCheckAnswer? answer, Status status)
        {
            switch (status)
            {
                case Status.NotAdmin:
                    Print(_replyTo, "Only admins can use the Player Pin Colors debug commands.");
                    return;
                case Status.NotLoaded:
                    Print(_replyTo,
                        "The server hasn't loaded this world's saved colors yet. Try again in a moment.");
                    return;
            }

            string name = answer!.AdminEnforced ? EnforcedCheckName : ColorCheckName;

            // This repeats the check in Execute because the answer can arrive after the player
            // opened the picker in the meantime.
            if (DebugCheckLog.Active || ColorPanel.PickerOpen)
            {
                Print(_replyTo, "Close the color picker first.");
                return;
            }

            if (!DebugCheckLog.Start(name, answer))
            {
                Print(_replyTo, $"{name}: could not write the debug log; see the BepInEx log.");
                return;
            }

            if (!ColorPanel.OpenDebugCheck(answer.Threshold, answer.Suggestions, answer.AdminEnforced))
            {
                // The log started above is finished with the failure reason when the picker cannot
                // be opened.
                DebugCheckLog.Finish("The color picker could not be opened.", true);
                Print(_replyTo, $"{name}: could not open the color picker.");
                return;
            }

            Print(_replyTo, $"{name}: test prompt opened. Nothing you choose is saved. Log: {DebugCheckLog.FilePath}");
            // The second path is printed only when the log produced a clean copy, signalled by a
            // non-empty path.
            if (DebugCheckLog.CleanFilePath.Length > 0)
            {
                Print(_replyTo,
                    $"Share this copy, with names and IDs removed: {DebugCheckLog.CleanFilePath}. "
                    + "LogOutput_clean.log is added there when the prompt closes.");
            }
        }

        /// <summary>
        /// With no stored terminal, the message goes to the game console if one exists; otherwise
        /// it is dropped.
        /// </summary>
        private static void Print(Terminal? context, string message)
        {
            if (context != null)
            {
                context.AddString(message);
                return;
            }

            if (Console.instance != null)
            {
                Console.instance.Print(message);
            }
        }

        /// <summary>
        /// Values travel over RPC as their int, Ok 0, NotAdmin 1, NotLoaded 2, so reordering them
        /// changes what the other side reads.
        /// </summary>
        private enum Status
        {
            Ok,
            NotAdmin,
            NotLoaded
        }
    }
}
