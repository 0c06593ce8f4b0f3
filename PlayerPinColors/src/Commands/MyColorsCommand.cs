using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PlayerPinColors.Commands
{
    /// <summary>
    /// Console command that opens the color panel on the large map. The command object only
    /// forwards to whichever handler is currently stored in AppDomain data.
    /// </summary>
    internal sealed class MyColorsCommand : ConsoleCommand
    {
        internal const string CommandName = "ppc_colors";

        const string HandlerKey = "Truncated.PlayerPinColors.MyColorsCommandHandler";

        public override string Name => CommandName;
        public override string Help => "Opens the Player Pin Colors panel on the large map.";
        public override bool IsCheat => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;
        public override bool IsSecret => false;

        internal static void Register(Action<Terminal> handler)
        {
            // As in AdminCommand: the handler is replaced on every call, the command is added once.
            AppDomain.CurrentDomain.SetData(HandlerKey, handler);
            if (CommandManager.Instance.CustomCommands.Any(command => command.Name == CommandName))
                return;

            CommandManager.Instance.AddConsoleCommand(new MyColorsCommand());
        }

        internal static void Unregister(Action<Terminal> handler)
        {
            if (AppDomain.CurrentDomain.GetData(HandlerKey) == (object)handler)
                AppDomain.CurrentDomain.SetData(HandlerKey, null);
        }

        public override void Run(string[] args, Terminal context)
        {
            (AppDomain.CurrentDomain.GetData(HandlerKey) as Action<Terminal>)?.Invoke(context);
        }
    }
}
