// The host example: the part of BepInEx and the game that starts the plug-in, on the stand-ins in
// stubs/. It sets the BepInEx folders, loads the plug-in's BepInPlugin classes onto game objects,
// starts the game side (a listen server, a dedicated server or a client), runs the frame loop and
// takes the player's console commands and pointer actions as lines of text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerPinColors.Host
{
    public static class Host
    {
        /// <summary>
        /// Holds each plug-in's holder object so Stop can destroy them.
        /// </summary>
        private static readonly List<GameObject> Plugins = new List<GameObject>();
        private static DiskLogListener _diskLog;
        private static ConsoleLogListener _consoleLog;
        /// <summary>
        /// ZNet's object, which Stop destroys before the plug-ins.
        /// </summary>
        private static GameObject _net;
        /// <summary>
        /// The object last sent pointer-enter by Hover; the next /hover sends it pointer-exit.
        /// </summary>
        private static GameObject _hovered;

        /// <summary>Frames still to wait before the next line is taken.</summary>
        public static int Waiting { get; private set; }

        /// <summary>
        /// Set by /quit or by a failed connection; Host only sets it and stops nothing by itself.
        /// </summary>
        public static bool Quitting { get; private set; }

        /// <summary>
        /// Options: --root DIR, --server | --dedicated | --connect HOST:PORT, --port N, --world UID,
        /// --world-name NAME, --name CHARACTER, --platform ID, --admins FILE, --screen WxH.
        /// </summary>
        public static void Start(string[] args)
        {
            // A repeated option keeps its last value.
            Dictionary<string, string> options = Parse(args);
            string root = Path.GetFullPath(Option(options, "root", "BepInEx"));
            bool dedicated = options.ContainsKey("dedicated");
            // --dedicated implies a server.
            bool server = dedicated || options.ContainsKey("server");
            string name = Option(options, "name", "Viking");
            // Both are static, so each start resets them.
            Quitting = false;
            Waiting = 0;

            // The value must be two whole numbers joined by 'x': "2560x1440" gives a width of 2560
            // and a height of 1440.
            string[] screen = Option(options, "screen", "1920x1080").Split('x');
            Screen.width = int.Parse(screen[0], CultureInfo.InvariantCulture);
            Screen.height = int.Parse(screen[1], CultureInfo.InvariantCulture);

            // Set before LoadPlugins further down, so anything the plug-ins read from Paths sees
            // these folders.
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            _diskLog = new DiskLogListener("LogOutput.log");
            _consoleLog = new ConsoleLogListener();
            // Both listeners are kept in fields so Stop can remove them again.
            BepInEx.Logging.Logger.Listeners.Add(_diskLog);
            BepInEx.Logging.Logger.Listeners.Add(_consoleLog);

            // The game's own GUI canvas scales with the screen height; Jotunn's stays at 1.
            GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            // With --screen 2560x1440 the factor is 1440 / 1080 = 1.333; at the default 1080 it is
            // 1.
            gui.GetComponent<Canvas>().scaleFactor = Screen.height / 1080f;
            Child("Menu", gui.transform).AddComponent<Menu>();
            new GameObject("Console").AddComponent<Console>();

            // The plug-in assembly is loaded from the host's own directory.
            LoadPlugins(Path.Combine(AppContext.BaseDirectory, "PlayerPinColors.dll"));

            // Only a non-dedicated start gets a local user, a profile, a minimap and, further
            // down, a player.
            if (!dedicated)
            {
                // Without --platform the id is "Steam_" plus the character name, for example
                // "Steam_Viking".
                UserInfo.LocalUserID = Option(options, "platform", "Steam_" + name);
                new GameObject("Game").AddComponent<Game>().m_playerProfile = new PlayerProfile(name);
                GameObject map = Child("Minimap", gui.transform);
                RectTransform mapRect = (RectTransform)map.transform;
                // Anchors from 0 to 1 with a zero sizeDelta stretch the minimap over the whole GUI
                // canvas.
                mapRect.anchorMin = Vector2.zero;
                mapRect.anchorMax = Vector2.one;
                mapRect.sizeDelta = Vector2.zero;
                map.AddComponent<Minimap>();
            }

            // These statics are filled before the ZNet component is added below.
            ZNet.m_isServer = server;
            ZNet.m_isDedicated = dedicated;
            ZNet.m_adminListPath = options.TryGetValue("admins", out string admins) ? Path.GetFullPath(admins) : string.Empty;
            // Only a server gets a World, built from --world, --world-name and --seed; a client's
            // is null.
            ZNet.m_world = server
                ? new World
                {
                    m_uid = long.Parse(Option(options, "world", "1"), CultureInfo.InvariantCulture),
                    m_name = Option(options, "world-name", "Midgard"),
                    m_seedName = Option(options, "seed", "Seed")
                }
                : null;
            // Without --connect the target is "localhost" plus the --port value; a --connect value
            // without a colon fails on a client at connect[1].
            string[] connect = Option(options, "connect", "localhost:" + Option(options, "port", "2456")).Split(':');
            ZNet.m_serverHost = connect[0];
            // A server listens on --port, and a client uses the port after the colon in --connect.
            ZNet.m_serverPort = int.Parse(server ? Option(options, "port", "2456") : connect[1], CultureInfo.InvariantCulture);
            _net = new GameObject("ZNet");
            _net.AddComponent<ZNet>();
            if (server)
                System.Console.WriteLine("Server listening on port " + ZNet.m_serverPort);
            else if (ZNet.instance.GetServerPeer() == null)
            {
                Quitting = true;
                return;
            }
            else
                System.Console.WriteLine("Connected to " + ZNet.m_serverHost + ":" + ZNet.m_serverPort);

            if (!dedicated)
            {
                Player player = new GameObject("Player").AddComponent<Player>();
                // The local player is assigned before OnSpawned runs.
                Player.m_localPlayer = player;
                player.OnSpawned();
            }
        }

        /// <summary>BepInEx adds each BepInPlugin class of a plug-in's assembly to a new object.</summary>
        private static void LoadPlugins(string path)
        {
            // Only types that derive from BaseUnityPlugin and carry BepInPlugin are loaded, and
            // each gets its own object named after the type.
            foreach (Type type in Assembly.LoadFrom(path).GetTypes()
                         .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                GameObject holder = new GameObject(type.FullName);
                holder.AddComponent(type);
                Plugins.Add(holder);
            }
        }

        public static void Frame()
        {
            // /wait 3 sets Waiting to 3, and three Frame calls bring it back to 0.
            PlayerLoop.RunFrame();
            if (Waiting > 0)
                Waiting--;
        }

        /// <summary>Quitting destroys ZNet and the plug-ins first, so their teardown runs.</summary>
        public static void Stop()
        {
            // ZNet goes first, then the plug-ins, then every remaining object; only the disk
            // listener is disposed.
            if (_net != null)
                UnityEngine.Object.DestroyImmediate(_net);
            foreach (GameObject plugin in Plugins)
                UnityEngine.Object.DestroyImmediate(plugin);
            Plugins.Clear();
            PlayerLoop.DestroyAll();
            BepInEx.Logging.Logger.Listeners.Remove(_diskLog);
            BepInEx.Logging.Logger.Listeners.Remove(_consoleLog);
            _diskLog?.Dispose();
        }

        /// <summary>
        /// A plain line is a console command. Lines starting with '/' act for the player:
        /// /map open|close, /click NAME, /type NAME TEXT, /key KEY, /hover NAME, /drag NAME DX DY,
        /// /complete COMMAND, /wait FRAMES, /ui and /quit. NAME#N picks the Nth object of that name;
        /// a NAME with '/' is the end of an object's path.
        /// </summary>
        public static void Handle(string line)
        {
            // Runs of spaces collapse, so "/type Field a  b" types "a b".
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            // Actions are matched case-sensitively, while RunCommand matches command names
            // ignoring case.
            if (!words[0].StartsWith("/", StringComparison.Ordinal))
            {
                RunCommand(words);
                return;
            }

            // Everything after the first word, joined again with single spaces.
            string argument = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "/map":
                    // Any argument other than "close" opens the large map; with no minimap, as on
                    // a dedicated server, nothing happens.
                    Minimap.instance?.SetMapMode(argument == "close" ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                    break;
                case "/click":
                    Click(Find(argument));
                    break;
                case "/type":
                    // NAME is only the second word here, unlike /click, and the text is also
                    // passed to onEndEdit as if editing ended.
                    InputField field = Find(words.Length > 1 ? words[1] : string.Empty)?.GetComponent<InputField>();
                    string text = words.Length > 2 ? string.Join(" ", words.Skip(2)) : string.Empty;
                    if (field != null)
                    {
                        field.text = text;
                        field.onEndEdit.Invoke(text);
                    }
                    break;
                case "/key":
                    // The key name is matched ignoring case; an unknown name throws out of Handle.
                    ZInput.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), argument, true));
                    break;
                case "/hover":
                    Hover(Find(argument));
                    break;
                case "/drag":
                    // The name is every word between the action and the last two: "/drag Row Bob
                    // 10 -5" drags "Row Bob" by (10, -5).
                    Drag(Find(string.Join(" ", words.Skip(1).Take(words.Length - 3))),
                        new Vector2(Number(words, words.Length - 2), Number(words, words.Length - 1)));
                    break;
                case "/complete":
                    ConsoleCommand command = CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == argument);
                    System.Console.WriteLine("Completions: " + string.Join(", ", command?.CommandOptionList() ?? new List<string>()));
                    break;
                case "/wait":
                    // A negative count becomes 0 and a fraction is cut off.
                    Waiting = Math.Max(0, (int)Number(words, 1));
                    break;
                case "/ui":
                    PrintUi();
                    break;
                case "/quit":
                    Quitting = true;
                    break;
                default:
                    System.Console.WriteLine("Unknown action " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Only Jotunn's custom commands are searched, and the remaining words become the
        /// arguments.
        /// </summary>
        private static void RunCommand(string[] words)
        {
            ConsoleCommand command = CommandManager.Instance.CustomCommands
                .FirstOrDefault(c => string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (command == null)
                Console.instance.Print("Unknown command " + words[0]);
            else
                command.Run(words.Skip(1).ToArray(), Console.instance);
        }

        private static GameObject Find(string name)
        {
            // "Pin#2" picks the second match of "Pin"; a '#' at the start or followed by something
            // other than a number leaves the name whole.
            int hash = name.LastIndexOf('#');
            int index = 1;
            string plain = name;
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int n))
            {
                index = n;
                plain = name.Substring(0, hash);
            }
            // A name with '/' is the end of a path: "Row Bob/Toggle".
            GameObject found = Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(go => go.activeInHierarchy && (go.name == plain || PathOf(go.transform).EndsWith("/" + plain, StringComparison.Ordinal)))
                .Skip(index - 1)
                .FirstOrDefault();
            if (found == null)
                System.Console.WriteLine("Nothing visible is named " + name);
            return found;
        }

        private static void Click(GameObject target)
        {
            if (target == null)
                return;
            Button button = target.GetComponent<Button>();
            Toggle toggle = target.GetComponent<Toggle>();
            // When an object has both, the Button wins; a Toggle is clicked by flipping isOn.
            if (button != null && button.interactable)
                button.onClick.Invoke();
            else if (toggle != null && toggle.interactable)
                toggle.isOn = !toggle.isOn;
            else
                System.Console.WriteLine(target.name + " can't be clicked");
        }

        private static void Hover(GameObject target)
        {
            PointerEventData data = new PointerEventData();
            // Exit goes to the old object and enter to the new one, each with a fresh
            // PointerEventData; a null target only sends the exit.
            if (_hovered != null)
            {
                foreach (IPointerExitHandler handler in _hovered.GetComponents<IPointerExitHandler>())
                    handler.OnPointerExit(data);
            }
            _hovered = target;
            if (target != null)
            {
                foreach (IPointerEnterHandler handler in target.GetComponents<IPointerEnterHandler>())
                    handler.OnPointerEnter(data);
            }
        }

        /// <summary>Drags with the left button from the object's centre; the nearest handler up the hierarchy takes it.</summary>
        private static void Drag(GameObject target, Vector2 delta)
        {
            Transform holder = target != null ? target.transform : null;
            // Walks up to the first ancestor with an IDragHandler; the begin and end handlers are
            // looked up on that same object.
            while (holder != null && holder.GetComponent<IDragHandler>() == null)
                holder = holder.parent;
            if (holder == null)
                return;
            Vector3[] corners = new Vector3[4];
            ((RectTransform)target.transform).GetWorldCorners(corners);
            // The centre of corners 0 and 2, bottom-left and top-right: (100,200) and (300,260)
            // give (200,230), and a delta of (10,-5) ends the drag at (210,225).
            Vector2 start = (corners[0] + corners[2]) / 2f;
            PointerEventData data = new PointerEventData { button = PointerEventData.InputButton.Left, position = start };
            holder.GetComponent<IBeginDragHandler>()?.OnBeginDrag(data);
            data.position = start + delta;
            // A single OnDrag carries the whole delta, with no steps in between.
            holder.GetComponent<IDragHandler>().OnDrag(data);
            holder.GetComponent<IEndDragHandler>()?.OnEndDrag(data);
        }

        /// <summary>Every visible element with what it shows and where, in screen pixels from the bottom-left.</summary>
        private static void PrintUi()
        {
            Vector3[] corners = new Vector3[4];
            // Only active objects with a RectTransform are listed, and one with none of the
            // components below is skipped.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.activeInHierarchy && g.transform is RectTransform))
            {
                List<string> shown = new List<string>();
                foreach (Component component in go.GetComponents<Component>())
                {
                    switch (component)
                    {
                        case Text label:
                            // Newlines in a Text are escaped so each element stays on one output
                            // line; TMP text is printed as is.
                            shown.Add($"text \"{label.text.Replace("\n", "\\n")}\" {Hex(label.color)}");
                            break;
                        case TMP_Text label:
                            shown.Add($"text \"{label.text}\" {Hex(label.color)}");
                            break;
                        case Image image:
                            shown.Add($"image {(image.sprite != null ? image.sprite.name + " " + Pixels(image.sprite) : "none")} {Hex(image.color)}");
                            break;
                        case Toggle toggle:
                            shown.Add(toggle.isOn ? "toggle on" : "toggle off");
                            break;
                        case InputField field:
                            shown.Add($"input \"{field.text}\"");
                            break;
                        case Button button:
                            shown.Add(button.interactable ? "button" : "button (disabled)");
                            break;
                    }
                }
                if (shown.Count == 0)
                    continue;
                ((RectTransform)go.transform).GetWorldCorners(corners);
                // Corners 0 and 2 give the bottom-left and top-right points, printed as whole
                // pixels.
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1} at ({2:0},{3:0})-({4:0},{5:0}) scale {6:0.##}",
                    PathOf(go.transform), string.Join(", ", shown), corners[0].x, corners[0].y, corners[2].x, corners[2].y, go.transform.lossyScale.x));
            }
        }

        /// <summary>The sprite's three most common opaque colours, as the eye would see it.</summary>
        private static string Pixels(Sprite sprite) =>
            "[" + string.Join(" ", sprite.texture.GetPixels32().Where(p => p.a > 0).GroupBy(p => Hex(p))
                .OrderByDescending(g => g.Count()).Take(3).Select(g => g.Key)) + "]";

        /// <summary>
        /// The names from the root down, for example "GUI/Menu".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGBA(color);

        /// <summary>
        /// SetParent with false keeps the new object's local layout values.
        /// </summary>
        private static GameObject Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// A missing word gives 0; a word that isn't a number throws FormatException.
        /// </summary>
        private static float Number(string[] words, int index) =>
            words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : 0f;

        /// <summary>
        /// An option given without a value is stored as empty, so the fallback is used.
        /// </summary>
        private static string Option(Dictionary<string, string> options, string name, string fallback) =>
            options.TryGetValue(name, out string value) && value.Length > 0 ? value : fallback;

        private static Dictionary<string, string> Parse(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal))
                    continue;
                // An option followed by another option, or at the end, gets an empty value;
                // "--server --port 2457 extra" gives server empty and port "2457", and "extra" is
                // skipped.
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[args[i].Substring(2)] = hasValue ? args[++i] : string.Empty;
            }
            return options;
        }
    }
}
