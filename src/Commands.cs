/*
 * Turns a role, a target number, an action name and an argument string into one command line,
 * checking every value against fixed ranges and against status fields read through a
 * caller-supplied lookup. Commands.Build first screens the argument as printable single-line
 * ASCII. It then creates a fresh Request, which reads the controller version once to set its
 * legacy flag and dispatches by role to the controller, wall, or encoder/decoder builders. Those
 * builders parse the argument with the shared static helpers, and any failed check throws
 * ArgumentException, so a string is returned only when every check along its path passed.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenteMex
{
    internal static class Commands
    {
        /// <summary>
        /// Keeps number formatting such as D3 padding independent of the machine's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// An entry's position in this array is the code that gets sent, so 9600 is sent as 4;
        /// reordering the array changes the output.
        /// </summary>
        private static readonly int[] ControllerRates = { 115200, 57600, 38400, 19200, 9600 };
        /// <summary>
        /// Same index-as-code scheme as ControllerRates, in ascending order, so 9600 is sent as 2
        /// here.
        /// </summary>
        private static readonly int[] GuestRates = { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Holds the state for one build: role, target, lookup and legacy flag, plus model, which
        /// Build fills in before the Encoder builder reads it.
        /// </summary>
        private sealed class Request
        {
            private readonly string role;
            private readonly int target;
            /// <summary>
            /// Lookup keyed by role, device id and field name; it may be null, in which case every
            /// field reads as empty and presence checks fail.
            /// </summary>
            private readonly Func<string, int, string, string> get;
            private readonly bool legacy;
            /// <summary>
            /// Set only on the encoder/decoder path of Build; it stays null for controller and wall
            /// requests.
            /// </summary>
            private string model;

            public Request(string role, int target, Func<string, int, string, string> get)
            {
                this.role = role;
                this.target = target;
                this.get = get;
                // Read once here so every helper in the same build agrees on legacy; it narrows
                // preset ranges, swaps some keywords and forbids id 0 in OnlineId.
                legacy = Field("Controller", 0, "sys.softver") == "2.10.08";
            }

            private string Field(string objectRole, int id, string field)
            {
                // A null lookup and a null answer both become "", so checks like != "1" reject the
                // input instead of throwing on null.
                return get == null ? "" : (get(objectRole, id, field) ?? "");
            }

            public string Build(string action, string arg)
            {
                // Controller requests skip all target and presence checks.
                if (role == "Controller") return Controller(action, arg);
                if (role == "Wall")
                {
                    // Wall targets must be 1..255 and report exists as exactly "1"; a missing
                    // field fails here.
                    if (target < 1 || target > 255 || Field(role, target, "exists") != "1")
                        throw Invalid("Wall absent or inventory unavailable");
                    return Wall(action, arg);
                }
                // Any other role, including null, is rejected before any endpoint field is read.
                if (role != "Encoder" && role != "Decoder") throw Invalid("Unknown module role");

                if (target < 1 || target > 199 || Field(role, target, "ol") != "1")
                    throw Invalid("Endpoint offline, unknown or outside 1..199");
                model = Field(role, target, "model");
                // The four-port model is accepted for both roles, while each other listed model is
                // accepted only for its own role.
                if (!(model == "IPE-245UDB-STZ" ||
                    (role == "Encoder" ? model == "IPE-200U-TX-W" || model == "IPE-200U-T-W" :
                    model == "IPE-200UD-TZ")))
                    throw Invalid("Unverified model for this endpoint role");
                // Actions beginning with dante_ also need a capability field that is neither blank
                // nor N/A in any letter case.
                if (action.StartsWith("dante_", StringComparison.Ordinal))
                {
                    string capability = Field(role, target, "dante_ver").Trim();
                    if (capability.Length == 0 ||
                        string.Equals(capability, "N/A", StringComparison.OrdinalIgnoreCase))
                        throw Invalid("Dante capability unavailable");
                }
                // Example: decoder 7, action volume, argument 40 gives "TKA SET DEC 007 AUOUTVOL
                // 40".
                string body = role == "Encoder" ? Encoder(action, arg) : Decoder(action, arg);
                return "TKA SET " + (role == "Encoder" ? "ENC " : "DEC ") +
                    target.ToString("D3", Invariant) + " " + body;
            }

            /// <summary>
            /// Returns a three-digit id. When allowNone holds and legacy is false, 0 is allowed and
            /// means no source: it skips the online check and becomes "000". Example: "5" becomes
            /// "005" if that device's ol field is "1".
            /// </summary>
            private string OnlineId(string objectRole, string arg, bool allowNone)
            {
                int id = Integer(arg, allowNone && !legacy ? 0 : 1, 199);
                if (id > 0 && Field(objectRole, id, "ol") != "1")
                    throw Invalid(objectRole + " source or destination offline or unknown");
                return id.ToString("D3", Invariant);
            }

            /// <summary>
            /// Legacy limits presets to 1..10 on the controller and 1..9 elsewhere; otherwise
            /// 1..256. The result is not zero-padded.
            /// </summary>
            private string Preset(string arg)
            {
                int maximum = legacy ? role == "Controller" ? 10 : 9 : 256;
                return Number(arg, 1, maximum);
            }

            /// <summary>
            /// The first word is the preset and the trimmed rest is the name, which may contain
            /// spaces: "3 Main Hall" gives "TKA SET MATRIX PRESET 3 NAME Main Hall".
            /// </summary>
            private string MatrixName(string arg)
            {
                string preset = Preset(Take(ref arg));
                return "TKA SET MATRIX PRESET " + preset + " NAME " + Name(arg);
            }

            /// <summary>
            /// Adding needs preset, decoder and source; removing needs preset and decoder. The
            /// device ids are only range-checked, not checked for being online. Example add "2 5
            /// 12" gives "TKA ADD MATRIX PRESET 2 DEC 005 SOURCE 012".
            /// </summary>
            private string MatrixMember(string arg, bool add)
            {
                string[] p = Parts(arg, add ? 3 : 2);
                string pair = " MATRIX PRESET " + Preset(p[0]) + " DEC " + DeviceId(p[1]);
                return add ? "TKA ADD" + pair + " SOURCE " + DeviceId(p[2]) :
                    "TKA DELETE" + pair;
            }

            /// <summary>
            /// Controller commands are returned whole, without the ENC/DEC prefix that Build adds
            /// for endpoints.
            /// </summary>
            private string Controller(string action, string arg)
            {
                switch (action)
                {
                    case "matrix_recall": return "TKA APPLY MATRIX PRESET " + Preset(arg);
                    case "matrix_create": return "TKA CREATE MATRIX PRESET " + Preset(arg);
                    case "matrix_name": return MatrixName(arg);
                    case "matrix_delete": return "TKA DELETE MATRIX PRESET " + Preset(arg);
                    case "matrix_add": return MatrixMember(arg, true);
                    case "matrix_remove": return MatrixMember(arg, false);
                    case "rs232_baud":
                        return "TKA SET RS232BAUDRATE " + Baud(arg, ControllerRates);
                    case "reboot": return Fixed("TKA SET REBOOT", arg);
                    default: throw Invalid("Unknown controller action");
                }
            }

            private string Encoder(string action, string arg)
            {
                // Checked before the switch so this case fails with a model-specific message.
                if (action == "source_group" && model != "IPE-245UDB-STZ")
                    throw Invalid("Source port grouping requires IPE-245UDB-STZ");
                switch (action)
                {
                    case "source": return "SOURCE " + SourcePort(arg, model);
                    case "source_auto": return "SOURCE AUTO " + Choice(arg, "ON|OFF");
                    case "source_auto_mode": return "SOURCE AUTO MODE " + Choice(arg, "5V|SIG");
                    case "source_auto_priority":
                        return "SOURCE AUTO PRIOR " + Choice(arg, model == "IPE-245UDB-STZ" ?
                            "NONE|HDMI|USBC|HDMI2|USBC2" : "NONE|HDMI|USBC");
                    case "source_group": return "SOURCE PORT GROUP " + Number(arg, 0, 5);
                    case "usb_mode": return "USBMODE " + Choice(arg, "AUTO|HDMI|USBC");
                    case "kvm_os": return "KVMOS " + Choice(arg, "LINUX|WIN|MAC|TOUCH");
                    // The copy source must be an online decoder, and 0 is not accepted.
                    case "edid_copy": return "EDID COPY " + OnlineId("Decoder", arg, false);
                    case "edid_default": return "EDID DEFAULT " + Edid(arg);
                    case "dante_output_source":
                        return "DANTE OUT SRC " + Choice(arg, "HDMIIN|HDMIOUT");
                    // Unmatched actions, such as reboot and the serial ones, fall through to the
                    // shared endpoint set.
                    default: return CommonEndpoint(action, arg);
                }
            }

            /// <summary>
            /// The route_* actions take an encoder id or, outside legacy, 0; legacy also changes
            /// the USB and RS232 keywords to UFR and SFR.
            /// </summary>
            private string Decoder(string action, string arg)
            {
                switch (action)
                {
                    case "route_all": return "SWITCH " + OnlineId("Encoder", arg, true) + " ALL USER ADMIN";
                    case "route_usb":
                        return "SWITCH " + OnlineId("Encoder", arg, true) + (legacy ? " UFR" : " USB");
                    case "route_cec": return "SWITCH " + OnlineId("Encoder", arg, true) + " CEC";
                    case "route_rs232":
                        return "SWITCH " + OnlineId("Encoder", arg, true) + (legacy ? " SFR" : " RS232");
                    case "osd_color": return "OSDCOL " + Choice(arg, "BLACK|WHITE");
                    case "kvm_mouse": return "KVMMOUSE " + Choice(arg, "ON|OFF");
                    case "route_video": return "SWITCH " + OnlineId("Encoder", arg, true) + " VIDEO USER ADMIN";
                    case "volume": return "AUOUTVOL " + Number(arg, 0, 100);
                    case "hdmi_output": return "HDMI OUTPUT " + Choice(arg, "ON|OFF");
                    case "signal_type": return "SIGTYPE " + Choice(arg, "HDMI|DVI");
                    case "route_audio": return "SWITCH " + OnlineId("Encoder", arg, true) + " AUDIO USER ADMIN";
                    case "route_ir": return "SWITCH " + OnlineId("Encoder", arg, true) + " IR";
                    case "rotation": return "ROTATE " + Number(arg, 0, 3);
                    case "kvm_menu": return "KVMAROUND " + Choice(arg, "ON|OFF");
                    case "resolution": return "RESOLUTION " +
                        Integer(arg, 0, 20).ToString("D2", Invariant);
                    case "codec_mode": return "CODECMODE " + Choice(arg, "IMG|TXT");
                    case "decode_delay": return "DECVIDDELAY " + Number(arg, 0, 500);
                    case "osd_position": return "OSDPOS " + Choice(arg, "LT|RT|LB|RB");
                    case "test_pattern": return "TESTMODE " + Choice(arg, "OFF|GRAY|COLOR|GEO|WHITE|RED|GREEN|BLUE");
                    case "audio_source": return "AUOUTSRC " + Choice(arg, "NATIVE|DANTE|MIX");
                    case "hdmi_5v": return "HDMI OUTPUT 5V " + Choice(arg, "ON|OFF");
                    case "osd": return "OUTPUT OSD " + Choice(arg, "ON|OFF");
                    case "analog_audio_source":
                        // Some choices contain spaces; Choice compares the whole trimmed argument,
                        // so "hdmi in" matches "HDMI IN".
                        return "ANA OUT SRC " + Choice(arg, "HDMI IN|ANALOG IN|HDMI OUT|DANTE");
                    default: return CommonEndpoint(action, arg);
                }
            }

            /// <summary>
            /// Actions shared by encoders and decoders. Each returns only the body, so reboot
            /// yields "REBOOT" and Build adds the device prefix.
            /// </summary>
            private string CommonEndpoint(string action, string arg)
            {
                switch (action)
                {
                    case "guest_serial": return Guest(arg);
                    case "rs232_port": return "RS232 PORT " + Choice(arg, "ON|OFF");
                    // ASCII payloads are sent untrimmed; Build has already limited them to
                    // printable characters.
                    case "guest_ascii": return "SENDGUEST ASCII " + Message(arg);
                    case "guest_hex": return "SENDGUEST HEX " + Hex(arg, 2, 512);
                    case "serial_ascii": return "RS SEND ASCII " + Message(arg);
                    case "serial_hex": return "RS SEND HEX " + Hex(arg, 2, 512);
                    // IR codes use four-digit groups and up to 1024 characters, while the other
                    // hex payloads use two-digit groups.
                    case "ir_send": return "IR SEND " + Hex(arg, 4, 1024);
                    case "cec_send": return "CEC SEND " + Hex(arg, 2, 128);
                    case "dante_mute": return "DANTE AUDIO MUTE " + Choice(arg, "ON|OFF");
                    case "dante_fade": return "DANTE AUDIO FADE " + Choice(arg, "ON|OFF");
                    case "dante_balance": return "DANTE AUDIO BALANCE " + Number(arg, -100, 100);
                    case "dante_volume": return "DANTE AUDIO VOLUME " + Number(arg, 0, 100);
                    case "dante_lipsync": return "DANTE AUDIO LIPSYNC " + Number(arg, 0, 1000);
                    case "dante_mix": return "DANTE AUDIO MIX " + Number(arg, 0, 3);
                    case "reboot": return Fixed("REBOOT", arg);
                    default: throw Invalid("Unknown endpoint action");
                }
            }

            /// <summary>
            /// Preset actions take a preset number first. Window and audio actions instead work on
            /// the wall's currently selected preset.
            /// </summary>
            private string Wall(string action, string arg)
            {
                switch (action)
                {
                    case "preset_recall": return WallPreset("APPLY", arg);
                    case "preset_create": return WallPreset("CREATE", arg);
                    case "preset_name": return WallPreset("NAME", arg);
                    case "preset_save": return WallPreset("SAVE", arg);
                    case "preset_save_cfg": return WallPreset("SAVE CFG", arg);
                    case "preset_delete": return WallPreset("DEL", arg);
                    case "window_create": return Window("CREATE", arg);
                    case "window_name": return Window("NAME", arg);
                    case "window_source": return Window("SOURCE", arg);
                    case "window_move": return Window("MOVE", arg);
                    case "window_resize": return Window("SIZE", arg);
                    case "window_rect": return Window("RESIZE", arg);
                    case "window_delete": return Window("DELETE", arg);
                    case "window_layer": return Window("LAYER", arg);
                    case "audio_device": return ActivePreset() + " AUDIODEV " + OnlineId("Decoder", arg, false);
                    case "audio_sources": return AudioSources(arg);
                    default: throw Invalid("Unknown wall action");
                }
            }

            private string WallPrefix(string preset)
            {
                // The wall number is not padded, unlike endpoint ids: wall 3, preset 2 gives "TKA
                // SET WALL 3 PRESET 2".
                return "TKA SET WALL " + target.ToString(Invariant) + " PRESET " + preset;
            }

            private void CheckPreset(string preset, bool mustExist)
            {
                // The field must read "1" for an existing preset and "0" for a free one, so an
                // empty, unknown field fails both ways.
                if (Field(role, target, "preset." + preset + ".exists") !=
                    (mustExist ? "1" : "0"))
                    throw Invalid(mustExist ? "Preset absent or inventory unavailable" :
                        "Preset already exists or inventory unavailable");
            }

            private string ActivePreset()
            {
                // Takes the selected preset from the cfgsel field, applies the same range rules as
                // user input, and requires that preset to exist.
                string preset = Preset(Field(role, target, "cfgsel"));
                CheckPreset(preset, true);
                return WallPrefix(preset);
            }

            private string WallPreset(string verb, string arg)
            {
                string preset = Preset(Take(ref arg));
                // CREATE requires the preset to be free and every other verb requires it to exist.
                CheckPreset(preset, verb != "CREATE");
                string command = WallPrefix(preset) + " " + verb;
                // Legacy apply uses a separate TKA APPLY form. Otherwise wall 3 with "2" gives
                // "TKA SET WALL 3 PRESET 2 APPLY".
                if (verb == "APPLY" && legacy)
                    return Fixed("TKA APPLY WALL " + target.ToString(Invariant) + " PRESET " + preset, arg);
                if (verb == "NAME" || verb == "CREATE") return command + " " + Name(arg);
                return Fixed(command, arg);
            }

            private string Window(string verb, string arg)
            {
                string presetBase = ActivePreset();
                // Window ids run 1..36; CREATE needs the slot's exists field to be "0", and every
                // other verb needs "1".
                string id = Number(Take(ref arg), 1, 36);
                string key = "win." + id + ".";
                bool create = verb == "CREATE";
                if (Field(role, target, key + "exists") != (create ? "0" : "1"))
                    throw Invalid(create ? "Window occupied or unavailable" :
                        "Window absent or unavailable");
                string prefix = presetBase + " WND " + id + " ";
                if (verb == "DELETE") return Fixed(prefix + "DELETE", arg);
                if (verb == "NAME") return prefix + "NAME " + Name(arg);
                if (verb == "SOURCE") return prefix + "SOURCE " + OnlineId("Encoder", arg, true);
                // The layer choice follows the window prefix with no verb word, for example "...
                // WND 4 TOP".
                if (verb == "LAYER") return prefix + Choice(arg, "TOP|BOTTOM");

                // MOVE keeps the stored width and height, and SIZE keeps the stored x and y. So
                // MOVE "4 100 50" takes only x and y from the argument, and SIZE "4 1920 1080"
                // takes only w and h.
                string xText = verb == "SIZE" ? Field(role, target, key + "posx") : Take(ref arg);
                string yText = verb == "SIZE" ? Field(role, target, key + "posy") : Take(ref arg);
                string wText = verb == "MOVE" ? Field(role, target, key + "width") : Take(ref arg);
                string hText = verb == "MOVE" ? Field(role, target, key + "height") : Take(ref arg);
                string rect = Rectangle(xText, yText, wText, hText);
                // MOVE, SIZE and window_rect all send RESIZE with the full rectangle. Only CREATE
                // may end with an optional name, and leftovers on the other verbs are rejected.
                string command = prefix + (create ? "CREATE " : "RESIZE ") + rect;
                return create && arg.Trim().Length != 0 ?
                    command + " NAME " + Name(arg) : Fixed(command, arg);
            }

            /// <summary>
            /// Example: on a 3840-wide canvas, x 1920 with w 1920 fits but w 1921 is rejected. Each
            /// sum is at most 131070, so it cannot overflow.
            /// </summary>
            private string Rectangle(string xText, string yText, string wText, string hText)
            {
                int x = Integer(xText, 0, 65535);
                int y = Integer(yText, 0, 65535);
                int w = Integer(wText, 1, 65535);
                int h = Integer(hText, 1, 65535);
                // Canvas sizes come from status and must parse as positive integers, or the build
                // fails.
                int cw = Integer(Field(role, target, "canvas.width"), 1, int.MaxValue);
                int ch = Integer(Field(role, target, "canvas.height"), 1, int.MaxValue);
                if (x + w > cw || y + h > ch) throw Invalid("Window extends outside the reported wall canvas");
                return string.Format(Invariant, "{0} {1} {2} {3}", x, y, w, h);
            }

            /// <summary>
            /// Takes one to eight space-separated encoder ids, each online and non-zero: "3 12"
            /// becomes "... AUDSOURCE 003 012".
            /// </summary>
            private string AudioSources(string arg)
            {
                string prefix = ActivePreset() + " AUDSOURCE ";
                string[] ids = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length < 1 || ids.Length > 8) throw Invalid("Expected one to eight encoder IDs");
                for (int i = 0; i < ids.Length; i++) ids[i] = OnlineId("Encoder", ids[i], false);
                return prefix + string.Join(" ", ids);
            }
        }

        /// <summary>
        /// Entry point: it returns the command line or throws ArgumentException. Action names are
        /// lowercased, so they match in any letter case.
        /// </summary>
        public static string Build(string role, int target, string action, string arg,
            Func<string, int, string, string> get)
        {
            arg = arg ?? "";
            if (arg.Length > 2048) throw Invalid("Arguments exceed 2048 characters");
            // Characters outside 32..126, including tabs and line breaks, are refused, so no
            // argument can span lines.
            foreach (char c in arg)
                if (c < 32 || c > 126) throw Invalid("Use printable ASCII on a single line");
            return new Request(role, target, get).Build((action ?? "").ToLowerInvariant(), arg);
        }

        private static ArgumentException Invalid(string message)
        {
            return new ArgumentException(message);
        }

        /// <summary>
        /// Surrounding spaces are trimmed. The pattern allows only digits with an optional minus,
        /// so "+5", "1,000" and "1e3" fail, and TryParse rejects values beyond the int range.
        /// </summary>
        private static int Integer(string text, int min, int max)
        {
            text = (text ?? "").Trim();
            int value;
            if (!Regex.IsMatch(text, @"\A-?[0-9]+\z") ||
                !int.TryParse(text, NumberStyles.AllowLeadingSign, Invariant, out value) ||
                value < min || value > max)
                throw Invalid("Expected an integer in " + min + ".." + max);
            return value;
        }

        private static string Number(string arg, int min, int max)
        {
            return Integer(arg, min, max).ToString(Invariant);
        }

        /// <summary>
        /// Matches in any letter case but returns the listed spelling, so "on" becomes "ON".
        /// </summary>
        private static string Choice(string arg, string choices)
        {
            foreach (string choice in choices.Split('|'))
                if (string.Equals(arg.Trim(), choice, StringComparison.OrdinalIgnoreCase))
                    return choice;
            throw Invalid("Choose " + choices.Replace("|", ", "));
        }

        private static string Fixed(string command, string arg)
        {
            if (arg.Trim().Length != 0) throw Invalid("This action takes no arguments");
            return command;
        }

        /// <summary>
        /// Runs of spaces count as one separator, and the number of parts must match exactly.
        /// </summary>
        private static string[] Parts(string arg, int count)
        {
            string[] parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count)
                throw Invalid("Expected " + count + " space-separated arguments");
            return parts;
        }

        /// <summary>
        /// Removes the first space-delimited word from rest and trims what follows: "  3 Main Hall"
        /// returns "3" and leaves "Main Hall". An empty word throws.
        /// </summary>
        private static string Take(ref string rest)
        {
            rest = rest.TrimStart(' ');
            int space = rest.IndexOf(' ');
            string first = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space + 1).TrimStart(' ');
            if (first.Length == 0) throw Invalid("Missing argument");
            return first;
        }

        private static string Name(string arg)
        {
            string value = arg.Trim();
            if (value.Length == 0 || value.Length > 16)
                throw Invalid("Use a name of 1 to 16 printable ASCII characters");
            return value;
        }

        /// <summary>
        /// The length is measured on the untrimmed text, so spaces count toward the 256-character
        /// limit.
        /// </summary>
        private static string Message(string arg)
        {
            if (arg.Length == 0 || arg.Length > 256)
                throw Invalid("Serial ASCII payload must be 1..256 characters");
            return arg;
        }

        /// <summary>
        /// The limit applies to the raw length, spaces included. Groups are rejoined with single
        /// spaces and uppercased: "0a  ff" becomes "0A FF".
        /// </summary>
        private static string Hex(string arg, int width, int max)
        {
            if (arg.Length > max) throw Invalid("Hexadecimal payload exceeds " + max + " characters");
            string[] groups = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (groups.Length == 0) throw Invalid("Empty hexadecimal payload");
            foreach (string group in groups)
                if (group.Length != width ||
                    !Regex.IsMatch(group, @"\A[0-9A-Fa-f]+\z"))
                    throw Invalid("Use space-separated groups of " + width + " hexadecimal digits");
            return string.Join(" ", groups).ToUpperInvariant();
        }

        private static string Baud(string arg, int[] rates)
        {
            // A value below the table length is taken as the index itself, and anything else must
            // be a listed rate. With ControllerRates, "2" stays 2 and "9600" becomes 4.
            int value = Integer(arg, 0, 115200);
            int index = value < rates.Length ? value : Array.IndexOf(rates, value);
            if (index < 0) throw Invalid("Unsupported baud rate");
            return index.ToString(Invariant);
        }

        private static string Guest(string arg)
        {
            // Expects state, rate and framing: "on 9600 8N1" gives "GUEST ON BR 2 BIT 8n1", with
            // the framing lowercased.
            string[] p = Parts(arg, 3);
            string bits = p[2].ToLowerInvariant();
            if (!Regex.IsMatch(bits, @"\A[5-8][noe][12]\z"))
                throw Invalid("Use 5..8 data bits, n/o/e parity and 1..2 stop bits (e.g. 8n1)");
            return "GUEST " + Choice(p[0], "ON|OFF") +
                " BR " + Baud(p[1], GuestRates) + " BIT " + bits;
        }

        private static string Edid(string arg)
        {
            int id = Integer(arg, 0, 102);
            // Only 0..7, 101 and 102 pass; "5" is sent as "05" and "101" unchanged.
            if (id > 7 && id < 101) throw Invalid("Supported EDID codes are 00..07, 101 and 102");
            return id.ToString("D2", Invariant);
        }

        private static string SourcePort(string arg, string model)
        {
            // A bare unsigned number selects a port by its 1-based position, and anything else
            // must name a port. On the four-port model, "2" gives "USBC2".
            string[] ports = model == "IPE-245UDB-STZ" ?
                new[] { "USBC", "USBC2", "HDMI", "HDMI2" } : new[] { "USBC", "HDMI" };
            int unused;
            if (int.TryParse(arg.Trim(), NumberStyles.None, Invariant, out unused))
                return ports[Integer(arg, 1, ports.Length) - 1];
            return Choice(arg, string.Join("|", ports));
        }

        private static string DeviceId(string arg)
        {
            // Range check only; whether the device is online is not consulted.
            return Integer(arg, 1, 199).ToString("D3", Invariant);
        }
    }
}
