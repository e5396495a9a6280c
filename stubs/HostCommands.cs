// The host's part, on the game stand-in: one command a line, as a player or the game would act,
// and after each the new log lines and each player's new chat lines.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public class HostCommands
    {
        public ServerMain Server { get; }
        private int logShown;
        private readonly Dictionary<string, int> chatShown = new Dictionary<string, int>();

        public HostCommands(ServerMain server)
        {
            Server = server;
        }

        /// <summary>
        /// Runs one command and gives what it printed, then the new log and chat lines.
        /// </summary>
        public string Run(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var output = new StringBuilder();
            if (words.Length > 0) output.Append(Execute(words[0], words.Skip(1).ToArray()));
            // Packets that the command sent arrive before its output is shown.
            Server.Deliver();
            return output.Append(NewLines()).ToString();
        }

        private string Execute(string command, string[] args)
        {
            string Rest(int from) => string.Join(" ", args.Skip(from));
            switch (command)
            {
                case "join": Server.Join(args[0]); return "";
                case "leave": Server.Leave(args[0]); return "";
                case "key": Server.OnlinePlayer(args[0]).Client.PressKey(Enum.Parse<GlKeys>(args[1], true)); return "";
                case "type": Type(args[0], args[1], Rest(2)); return "";
                case "click": Click(args[0], Rest(1)); return "";
                case "screen": return Screen(args[0]);
                case "goto":
                    var pos = Server.OnlinePlayer(args[0]).Entity.Pos;
                    int x = int.Parse(args[1]), z = int.Parse(args[2]);
                    pos.SetPos((x + 0.5, Server.TerrainHeight(x, z) + 1, z + 0.5));
                    return "";
                case "act": Server.OnlinePlayer(args[0]).Act(Enum.Parse<EnumEntityAction>(args[1], true)); return "";
                case "where":
                    var p = Server.OnlinePlayer(args[0]).Entity.Pos;
                    return string.Format(CultureInfo.InvariantCulture, "{0} is at {1}, {2}, {3}\n", args[0], p.X, p.Y, p.Z);
                case "inv":
                    var stacks = Server.OnlinePlayer(args[0]).Inventory;
                    return args[0] + " holds: " + (stacks.Count == 0 ? "nothing" : string.Join(", ", stacks)) + "\n";
                case "die": Server.Die(args[0]); return "";
                case "respawn": Server.Respawn(args[0]); return "";
                case "target":
                    bool targetable = new AiTaskBaseTargetable(Server).targetablePlayerMode(Server.OnlinePlayer(args[0]));
                    return "a creature may target " + args[0] + ": " + (targetable ? "yes" : "no") + "\n";
                case "wait": Server.Wait(double.Parse(args[0], CultureInfo.InvariantCulture)); return "";
                case "save": Server.SaveAndResume(); return "";
                case "quit": Server.Stop(); return "";
                default: return "Unknown command: " + command + "\n";
            }
        }

        private IEnumerable<GuiComposer> OpenComposers(string name)
            => Server.OnlinePlayer(name).Client.Dialogs.Where(d => d.IsOpened()).SelectMany(d => d.Composers.Values).ToList();

        /// <summary>
        /// Types the text into the input with that key in one of the player's open dialogs.
        /// </summary>
        public void Type(string name, string inputKey, string text)
        {
            var input = OpenComposers(name).Select(c => c.GetTextInput(inputKey)).FirstOrDefault(i => i != null)
                ?? throw new InvalidOperationException($"{name} sees no input {inputKey}.");
            input.SetValue(text);
        }

        /// <summary>
        /// Clicks the button with that label in the player's open dialogs, "X" being a title bar's
        /// close button; "LABEL #N" picks the Nth of several with the same label.
        /// </summary>
        public void Click(string name, string label)
        {
            int nth = 1;
            var numbered = Regex.Match(label, @"^(.*) #(\d+)$");
            if (numbered.Success) (label, nth) = (numbered.Groups[1].Value, int.Parse(numbered.Groups[2].Value));
            var element = OpenComposers(name).SelectMany(c => c.Elements)
                .Where(e => e.Kind == GuiElementKind.Button && e.Text == label || e.Kind == GuiElementKind.TitleBar && label == "X")
                .Skip(nth - 1).FirstOrDefault()
                ?? throw new InvalidOperationException($"{name} sees no button {label} #{nth}.");
            if (element.Kind == GuiElementKind.TitleBar) element.OnClose();
            else element.OnClick();
        }

        /// <summary>
        /// The player's open dialogs as text: titles, texts with their colour, inputs with their
        /// values, and buttons in angle brackets.
        /// </summary>
        public string Screen(string name)
        {
            var text = new StringBuilder();
            foreach (var composer in OpenComposers(name))
            {
                text.Append("-- ").Append(composer.DialogName).Append(" --\n");
                foreach (var e in composer.Elements)
                {
                    string color = e.Font?.Color == null ? ""
                        : " (#" + string.Concat(e.Font.Color.Take(3).Select(c => ((int)Math.Round(c * 255)).ToString("x2"))) + ")";
                    text.Append(e.Kind switch
                    {
                        GuiElementKind.TitleBar => "== " + e.Text + " ==  <X>",
                        GuiElementKind.TextInput => "[" + e.Key + ": " + e.Text + "]",
                        GuiElementKind.Button => "<" + e.Text + ">",
                        _ => e.Text + color,
                    }).Append('\n');
                }
            }
            return text.Length == 0 ? name + " has no dialog open.\n" : text.ToString();
        }

        private string NewLines()
        {
            var text = new StringBuilder();
            lock (Server.LogLines)
            {
                foreach (var line in Server.LogLines.Skip(logShown)) text.Append(line).Append('\n');
                logShown = Server.LogLines.Count;
            }
            foreach (var player in Server.Players.Values)
            {
                lock (player.Chat)
                {
                    int shown = chatShown.GetValueOrDefault(player.PlayerName);
                    foreach (var line in player.Chat.Skip(shown)) text.Append(player.PlayerName).Append(" sees: ").Append(line).Append('\n');
                    chatShown[player.PlayerName] = player.Chat.Count;
                }
            }
            return text.ToString();
        }
    }
}
