/*
 * Runs the admin-only console command that deletes a character's saved pin colors from the
 * server's store. Register keeps the execute and completion delegates in AppDomain data and adds a
 * single command object. That object's Run and CommandOptionList only look those delegates up, so
 * a later Register swaps the behavior without adding a second command. A host forgets at once
 * through ForgetOnServer. A client sends a versioned request RPC, and the server's result RPC
 * comes back to Show, which prints to the terminal kept in _replyTo. Name completion follows the
 * same round trip: the client caches the server's list in _names and clears it after each forget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using PlayerPinColors.Persistence;

namespace PlayerPinColors.Commands
{
    /// <summary>
    /// Console command that frees a character's saved pin color on the server, so another player
    /// can take it. The command object only forwards to the handlers stored in AppDomain data.
    /// </summary>
    internal sealed class ForgetColorsCommand : ConsoleCommand
    {
        /// <summary>
        /// The terminal matches on this name, and Register checks it to avoid adding the command
        /// twice.
        /// </summary>
        internal const string CommandName = "ppc_forget";

        /// <summary>
        /// Slots in AppDomain data that hold the current handlers; they are looked up by string, so
        /// any code using the same keys shares one handler pair.
        /// </summary>
        const string HandlerKey = "Truncated.PlayerPinColors.ForgetCommandHandler";
        const string OptionsKey = "Truncated.PlayerPinColors.ForgetCommandOptions";
        /// <summary>
        /// The server and the client must register these same strings for routed calls to reach the
        /// handlers below.
        /// </summary>
        const string RpcRequest = "Truncated.PlayerPinColors.ForgetRequest";
        const string RpcResult = "Truncated.PlayerPinColors.ForgetResult";
        const string RpcNamesRequest = "Truncated.PlayerPinColors.ForgetNamesRequest";
        const string RpcNames = "Truncated.PlayerPinColors.ForgetNames";
        /// <summary>
        /// Every package in all four RPCs starts with this value, and receivers drop packages with
        /// any other value.
        /// </summary>
        const int ProtocolVersion = 1;
        const string Usage = "Usage: " + CommandName + " <character name> [platform id]";

        /// <summary>Terminal that last ran the command; null falls back to the global console.</summary>
        static Terminal _replyTo;
        /// <summary>The saved names the server last sent this client; null until it has sent them.</summary>
        static List<string> _names;

        public override string Name => CommandName;
        public override string Help =>
            "Admin only. Frees a character's saved pin color: " + CommandName
            + " <character name> [platform id]. Without a platform id, the name is freed on every platform.";
        public override bool IsCheat => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;
        public override bool IsSecret => false;

        /// <summary>
        /// The delegates are stored before the duplicate check, so every call replaces the
        /// handlers, but only the first call adds a ForgetColorsCommand to Jotunn.
        /// </summary>
        internal static void Register(Action<Terminal, string[]> execute, Func<List<string>> options)
        {
            AppDomain.CurrentDomain.SetData(HandlerKey, execute);
            AppDomain.CurrentDomain.SetData(OptionsKey, options);
            // A command with this name already exists, and it will call the delegates stored just
            // above.
            if (CommandManager.Instance.CustomCommands.Any(command => command.Name == CommandName))
                return;

            CommandManager.Instance.AddConsoleCommand(new ForgetColorsCommand());
        }

        /// <summary>
        /// Each slot is cleared only while it still holds the given delegate, compared by
        /// reference, so an old handler's Unregister leaves a newer Register's handler in place;
        /// the command stays listed, and with empty slots Run does nothing and completion is empty.
        /// </summary>
        internal static void Unregister(Action<Terminal, string[]> execute, Func<List<string>> options)
        {
            if (AppDomain.CurrentDomain.GetData(HandlerKey) == (object)execute)
                AppDomain.CurrentDomain.SetData(HandlerKey, null);
            if (AppDomain.CurrentDomain.GetData(OptionsKey) == (object)options)
                AppDomain.CurrentDomain.SetData(OptionsKey, null);
        }

        public override void Run(string[] args, Terminal context)
        {
            (AppDomain.CurrentDomain.GetData(HandlerKey) as Action<Terminal, string[]>)?.Invoke(context, args);
        }

        /// <summary>
        /// Completion is an empty list when no options delegate is stored or it returns null.
        /// </summary>
        public override List<string> CommandOptionList() =>
            (AppDomain.CurrentDomain.GetData(OptionsKey) as Func<List<string>>)?.Invoke() ?? new List<string>();

        /// <summary>
        /// Uses ZRoutedRpc.instance directly, so it must be called once that instance exists.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>(RpcResult, RPC_Result);
            ZRoutedRpc.instance.Register<ZPackage>(RpcNamesRequest, RPC_NamesRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcNames, RPC_Names);
        }

        /// <summary>
        /// The next GetNameOptions call on a client then asks the server again.
        /// </summary>
        internal static void ClearNameCache() => _names = null;

        /// <summary>
        /// args[0] is the character name and args[1], if present, the platform id; any further
        /// words are ignored.
        /// </summary>
        internal static void Execute(Terminal context, string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                AdminCommand.Print(context, Usage);
                return;
            }

            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                AdminCommand.Print(context, "Join a world first.");
                return;
            }

            string name = args[0].Trim();
            // With no second word the platform id is empty, and SavedColors.Forget receives it
            // unchanged.
            string platformId = args.Length > 1 ? args[1].Trim() : string.Empty;
            // Kept before either path because Show may run later from RPC_Result; a second run
            // before the first answer arrives sends that answer to the newer terminal.
            _replyTo = context;

            // A host forgets at once, through the same admin and loaded checks as remote peers.
            if (ZNet.instance.IsServer())
            {
                // The host's own peer id goes through the same IsAdminOrHost and EnsureWorldLoaded
                // checks as a remote sender.
                Show(ForgetOnServer(ColorSync.LocalPeerId, name, platformId));
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                AdminCommand.Print(context, "Not connected to a server.");
                return;
            }

            // Layout read back in this order by RPC_Request: version, name, platform id.
            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write(name);
            pkg.Write(platformId);
            // Only the request is reported here; the outcome prints when RPC_Result arrives.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, pkg);
            AdminCommand.Print(context, "Asking the server to forget the saved colors of " + name + "...");
        }

        /// <summary>
        /// The saved character names for completion: the server's own on a server, otherwise the
        /// ones the server last sent, asked for when there are none yet.
        /// </summary>
        internal static List<string> GetNameOptions()
        {
            if (ZNet.instance == null)
                return new List<string>();

            // A server answers from its own store, deduplicated and sorted but not capped at
            // MaxEntries.
            if (ZNet.instance.IsServer())
                return SortedNames(SavedColors.SavedNames());

            // A copy is returned, so callers can't change the cache.
            if (_names != null)
                return new List<string>(_names);

            // Each call while the cache is empty sends another request and returns an empty list;
            // the names show only on a later call, after RPC_Names has filled _names.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ProtocolVersion);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcNamesRequest, pkg);
            }
            return new List<string>();
        }

        static ForgetResult ForgetOnServer(long sender, string name, string platformId)
        {
            // The admin check comes first, so a non-admin is refused without the world being
            // loaded; only the Ok result carries a count, and the others leave Removed at 0.
            if (!AdminCommand.IsAdminOrHost(sender))
            {
                Plugin.Log.LogInfo("Refused " + CommandName + " from peer " + sender + ": not an admin.");
                return new ForgetResult { Status = ForgetStatus.NotAdmin, Name = name };
            }

            if (!SavedColors.EnsureWorldLoaded())
                return new ForgetResult { Status = ForgetStatus.NotLoaded, Name = name };

            int removed = SavedColors.Forget(name, platformId);
            Plugin.Log.LogInfo("Peer " + sender + " removed the saved colors of " + removed
                + " character(s) with " + CommandName + ".");
            return new ForgetResult { Status = ForgetStatus.Ok, Removed = removed, Name = name };
        }

        static void RPC_Request(long sender, ZPackage pkg)
        {
            // Clients ignore requests; only the server acts on them.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            string name;
            string platformId;
            try
            {
                // A version mismatch is dropped without a reply, so the asking client never gets
                // an answer.
                if (pkg.ReadInt() != ProtocolVersion)
                    return;
                name = pkg.ReadString();
                platformId = pkg.ReadString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ignoring malformed " + CommandName + " request: " + ex.Message);
                return;
            }

            // Reply layout, read in the same order by RPC_Result: version, status as int, removed
            // count, name.
            ForgetResult result = ForgetOnServer(sender, name, platformId);
            ZPackage reply = new ZPackage();
            reply.Write(ProtocolVersion);
            reply.Write((int)result.Status);
            reply.Write(result.Removed);
            reply.Write(result.Name);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, reply);
        }

        static void RPC_Result(long sender, ZPackage pkg)
        {
            // Answers are taken only from the server peer, so another client can't print into this
            // terminal.
            if (!ColorSync.IsServerSender(sender))
                return;

            ForgetResult result = new ForgetResult();
            try
            {
                if (pkg.ReadInt() != ProtocolVersion)
                    return;
                // The status int is cast straight to ForgetStatus, so its wire value depends on
                // the enum's order.
                result.Status = (ForgetStatus)pkg.ReadInt();
                result.Removed = pkg.ReadInt();
                result.Name = pkg.ReadString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the server's " + CommandName + " answer: " + ex.Message);
                return;
            }

            Show(result);
        }

        static void RPC_NamesRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            try
            {
                // The version is checked before the admin check, but neither a bad version nor a
                // refused sender gets any reply.
                if (pkg.ReadInt() != ProtocolVersion)
                    return;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ignoring malformed " + CommandName + " names request: " + ex.Message);
                return;
            }

            // Only admins are told who has saved colors.
            if (!AdminCommand.IsAdminOrHost(sender) || !SavedColors.EnsureWorldLoaded())
                return;

            // Capped at AdminCommand.MaxEntries, the same limit RPC_Names enforces when reading.
            List<string> names = SortedNames(SavedColors.SavedNames()).Take(AdminCommand.MaxEntries).ToList();
            ZPackage reply = new ZPackage();
            reply.Write(ProtocolVersion);
            reply.Write(names.Count);
            foreach (string name in names)
                reply.Write(name);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcNames, reply);
        }

        static void RPC_Names(long sender, ZPackage pkg)
        {
            if (!ColorSync.IsServerSender(sender))
                return;

            List<string> names = new List<string>();
            try
            {
                if (pkg.ReadInt() != ProtocolVersion)
                    return;
                int count = pkg.ReadInt();
                // A count outside 0 to MaxEntries drops the whole package, and the cache stays
                // null so the next completion asks again.
                if (count < 0 || count > AdminCommand.MaxEntries)
                    return;
                for (int index = 0; index < count; ++index)
                    names.Add(pkg.ReadString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the server's " + CommandName + " names: " + ex.Message);
                return;
            }

            // The cache is assigned only after every name has been read, so a package that fails
            // partway leaves the old cache in place.
            _names = names;
        }

        static void Show(ForgetResult result)
        {
            // NotAdmin and NotLoaded keep the cache; Ok and any other status fall through to the
            // count message, for example Removed 2 and Name Bob gives "Removed the saved colors of
            // 2 character(s) named Bob.".
            switch (result.Status)
            {
                case ForgetStatus.NotAdmin:
                    AdminCommand.Print(_replyTo, "Only admins can forget saved pin colors.");
                    return;
                case ForgetStatus.NotLoaded:
                    AdminCommand.Print(_replyTo,
                        "The server hasn't loaded this world's saved colors yet. Try again in a moment.");
                    return;
            }

            // The names on offer may include the ones just removed, so they are asked for again.
            _names = null;
            AdminCommand.Print(_replyTo, result.Removed > 0
                ? "Removed the saved colors of " + result.Removed + " character(s) named " + result.Name + "."
                : "No saved colors for a character named " + result.Name + ".");
        }

        /// <summary>
        /// Duplicates are removed ignoring case and the first spelling met is kept, so "bob", "Bob"
        /// and "Ann" give "Ann", "bob".
        /// </summary>
        static List<string> SortedNames(IEnumerable<string> names) =>
            names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Sent as an int, so reordering these values changes the wire meaning.</summary>
        enum ForgetStatus { Ok, NotAdmin, NotLoaded }

        /// <summary>
        /// Holds one answer as it moves from ForgetOnServer across the wire to Show.
        /// </summary>
        sealed class ForgetResult
        {
            public ForgetStatus Status;
            public int Removed;
            public string Name = string.Empty;
        }
    }
}
