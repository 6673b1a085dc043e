/*
 * Parses controller status replies into per-query reports and merges them into one cached view
 * that callers read by role, id and key. Feed routes the JSON status reply (query "MXSTA") to Web
 * and every other reply to Tcp and its line parsers. It prunes rows in stored reports that a newer
 * full listing shows are gone, then stores the new report in arrival order. Get calls Rebuild
 * lazily, which replays the stored reports oldest first and derives counts and lists. All shared
 * state is guarded by one lock, and malformed input surfaces as FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenteMex
{
    /// <summary>
    /// Holds one parsed report per normalized query and a merged view built from them; every public
    /// entry point takes the sync lock before touching that state.
    /// </summary>
    sealed class Snapshot
    {
        /// <summary>
        /// Keys compare case-insensitively, and Read returns "" for a missing key, so throughout
        /// this class an empty value and an absent key mean the same thing.
        /// </summary>
        sealed class Fields : Dictionary<string, string>
        {
            internal Fields() : base(StringComparer.OrdinalIgnoreCase) { }
            internal string Read(string key) { string value; return TryGetValue(key, out value) ? value : ""; }
        }

        /// <summary>
        /// Rows are kept per role and sorted by id; Inventories names the roles for which this
        /// reply listed every device, so any id missing from such a role's table is treated as
        /// removed.
        /// </summary>
        sealed class Report
        {
            internal readonly Dictionary<string, SortedDictionary<int, Fields>> Tables = new Dictionary<string, SortedDictionary<int, Fields>>();
            internal readonly HashSet<string> Inventories = new HashSet<string>();

            internal Report()
            {
                // Creating all four tables up front means Tables[role] never throws for any known
                // role, even when a reply mentions none of them.
                foreach (string role in Roles) Tables[role] = new SortedDictionary<int, Fields>();
            }

            /// <summary>
            /// Returns the existing row or creates and stores a new one, so writes to the returned
            /// instance always land in the table.
            /// </summary>
            internal Fields Row(string role, int id)
            {
                Fields row;
                if (!Tables[role].TryGetValue(id, out row)) Tables[role][id] = row = new Fields();
                return row;
            }
        }

        const string Controller = "Controller", Encoder = "Encoder", Decoder = "Decoder", Wall = "Wall";
        /// <summary>
        /// The controller always lives in its own table under id 0.
        /// </summary>
        static readonly string[] Roles = { Controller, Encoder, Decoder, Wall };
        /// <summary>
        /// Each list is a space-separated set of JSON keys that Copy transfers verbatim; keys with
        /// empty or structured values are skipped.
        /// </summary>
        const string CommonFields = "id name ver mver hver ip im mac macAddress gw sm temperature sig conn hdcpstatus vresstatus usbmode usbh_en usbh_id usbd_en usbd_id rs232porten sgen sgbr sgbs sgpa sgsb " +
            "dante_ver dante_audio_mute dante_audio_fade dante_audio_balance dante_audio_volume dante_audio_lipsync dante_audio_mix";
        const string EncFields = "resolution color depth hdcp vsrc vsrc_auto_en vsrc_auto_mode vsrc_auto_priority source_port_group usb_mode edid advcodecaudformat achn advkvmos dante_audio_out";
        const string DecFields = "res rotate outsigtype hdmi_output hdmi_output_5v snkinfospt preferred hdcpcap advdecformat advdecdelay advdectestmode ausel advdecaudtype advdecaudvolume analog_audio_out analog_audio_out_source hdmi_audio_out achn advdecokvmaround advdeckvmmouse fr vfr afr sfr ufr rfr cfr gfr om outputmode " +
            "vwen vw vwrow vwcolumn vwhpos vwvpos advdecosdcolor advdecosdposition advdecosdshow info_osd";
        const string SysFields = "devname devmodel softver ir rs232 busy dnsname localtime timezone ntpserver";
        const string NetFields = "cip cgw csm cmac cdhcp vip vgw vsm vmac vdhcp tnenable sshenable telnet ssh web https dns_mode dns_prefer dns_backup";

        /// <summary>
        /// Keyed by the trimmed, upper-cased query, so repeating a query replaces its earlier reply
        /// instead of adding a second one.
        /// </summary>
        readonly Dictionary<string, Report> sources = new Dictionary<string, Report>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Arrival order of the stored queries; Rebuild replays in this order, so a later reply
        /// wins on conflicting fields.
        /// </summary>
        readonly List<string> order = new List<string>();
        readonly object sync = new object();
        /// <summary>
        /// Cached merged view; null means Rebuild must run before the next read. Every Feed clears
        /// it.
        /// </summary>
        Report current;

        /// <summary>
        /// All structural checks go through here, so any unexpected shape aborts the whole reply
        /// with a FormatException.
        /// </summary>
        static void Require(bool condition) { if (!condition) throw new FormatException("Unexpected IPE status format."); }
        static string Num(int number) { return number.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// NumberStyles.None rejects signs, spaces and decimal points, and overflow fails TryParse.
        /// Leading zeros still pass: "007" with range 1..199 gives 7, which Num then writes back as
        /// "7".
        /// </summary>
        static int Number(string value, int min, int max) { int number; Require(Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= min && number <= max); return number; }
        static string Clean(string value)
        {
            if (value.Length > 1024) value = value.Substring(0, 1024);
            value = Regex.Replace(value, "[\\x00-\\x1f\\x7f]", " ").Trim();
            return Regex.Replace(value, "[a-z][a-z0-9+.-]*://\\S+", "[URL]", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Nested objects, arrays and null yield "", booleans become "1" or "0", and everything
        /// else is formatted with the invariant culture and then cleaned.
        /// </summary>
        static string Scalar(object v) { return v == null || v is Array || v is Dictionary<string, object> ? "" : v is bool ? ((bool)v ? "1" : "0") : Clean(Convert.ToString(v, CultureInfo.InvariantCulture)); }
        static object Item(Dictionary<string, object> obj, string key) { object value; return obj != null && obj.TryGetValue(key, out value) ? value : null; }
        static string Val(Dictionary<string, object> obj, string key) { return Scalar(Item(obj, key)); }
        /// <summary>
        /// Obj and ArrayOf double as shape checks: a null or wrongly typed value fails Require, and
        /// ArrayOf also caps the element count.
        /// </summary>
        static Dictionary<string, object> Obj(object v) { var result = v as Dictionary<string, object>; Require(result != null); return result; }
        static object[] ArrayOf(object v, int max) { var result = v as object[]; Require(result != null && result.Length <= max); return result; }
        /// <summary>
        /// A missing or empty value leaves any existing key untouched rather than clearing it.
        /// </summary>
        static void Copy(Fields row, Dictionary<string, object> obj, string keys, string prefix)
        {
            foreach (var key in keys.Split(' '))
            {
                string value = Val(obj, key);
                if (value.Length > 0) row[prefix + key] = value;
            }
        }
        static string Csv(IEnumerable<string> values) { return String.Join(",", values.ToArray()); }
        /// <summary>
        /// An empty sequence renders as "(none)" rather than as an empty string.
        /// </summary>
        static string ListText(IEnumerable<string> values) { string text = String.Join("\n", values.ToArray()); return text == "" ? "(none)" : text; }
        /// <summary>
        /// Each element must parse as 0..maxValue. It writes 1-based per-port keys plus a comma
        /// list under key. For example, values [1,0,1,1] with suffix "5v" and key "source_port_5v"
        /// give port.1.5v=1 through port.4.5v=1 and source_port_5v="1,0,1,1".
        /// </summary>
        static void PortTuple(Fields row, string key, string suffix, object[] values, int maxLength, int maxValue)
        {
            Require(values.Length <= maxLength);
            var parts = new List<string>();
            for (int i = 0; i < values.Length; i++) { string text = Num(Number(Scalar(values[i]), 0, maxValue)); parts.Add(text); row["port." + Num(i + 1) + "." + suffix] = text; }
            row[key] = Csv(parts);
        }
        /// <summary>
        /// An absent key adds nothing, but a present key that is not an array, or that holds too
        /// many elements, fails.
        /// </summary>
        static void WebTuple(Fields row, Dictionary<string, object> obj, string key, string suffix, int maxLength, int maxValue)
        { object o = Item(obj, key); if (o != null) PortTuple(row, key, suffix, ArrayOf(o, maxLength), maxLength, maxValue); }

        static void WebEndpoint(Fields row, Dictionary<string, object> obj, string role)
        {
            Copy(row, obj, CommonFields, "");
            Copy(row, obj, role == Encoder ? EncFields : DecFields, "");
            // When dante_ver is empty or "N/A", every dante_ key copied just above is removed, so
            // those keys stay unset for such devices.
            string dante = row.Read("dante_ver").Trim();
            if (dante.Length == 0 || dante.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                foreach (string key in row.Keys.Where(k => k.StartsWith("dante_", StringComparison.Ordinal)).ToArray()) row.Remove(key);
            string online = Val(obj, "ol");
            // Only "1" and "0" are kept; anything else becomes "", which Rebuild counts as unknown
            // rather than offline.
            row["ol"] = online == "1" || online == "0" ? online : "";
            string chip = Val(obj, "chip_display");
            // chip_display takes precedence over model when it is non-empty.
            row["model"] = chip.Length > 0 ? chip : Val(obj, "model");
            if (row.Read("mver").Length == 0) row["mver"] = Val(obj, "mcuver");
            // Per-port tuples are read only for encoders.
            if (role == Decoder) return;
            WebTuple(row, obj, "source_port_5v", "5v", 4, 1); WebTuple(row, obj, "source_port_tmds", "tmds", 4, 1);
            WebTuple(row, obj, "uvc_status", "uvc", 4, 1); WebTuple(row, obj, "uac_status", "uac", 4, 1);
            WebTuple(row, obj, "pd_charge_power", "pd", 4, 65535);
        }

        /// <summary>
        /// Must run after cfgsel is set in the row, because preset.name is chosen by matching it.
        /// For example, names {1:"A",3:"B"} with cfgsel "3" give preset.count=2, preset.list "1 |
        /// A\n3 | B" and preset.name="B".
        /// </summary>
        static void PresetList(Fields row, SortedDictionary<int, string> names)
        {
            row["preset.count"] = Num(names.Count);
            row["preset.list"] = ListText(names.Select(p => Num(p.Key) + " | " + p.Value));
            foreach (var pair in names) { row["preset." + Num(pair.Key) + ".exists"] = "1"; row["preset." + Num(pair.Key) + ".name"] = pair.Value; if (Num(pair.Key) == row.Read("cfgsel")) row["preset.name"] = pair.Value; }
        }

        static void WebWall(Fields row, Dictionary<string, object> obj)
        {
            // Copying cfgsel here before PresetList runs is what lets the active preset name be
            // resolved.
            Copy(row, obj, "id name row col cfgsel res", "");
            object canvas = Item(obj, "rescfg");
            // Only the first two entries are used, as width and height, and only when at least two
            // are present.
            if (canvas != null) { object[] c = ArrayOf(canvas, 32); if (c.Length >= 2) { row["canvas.width"] = Scalar(c[0]); row["canvas.height"] = Scalar(c[1]); } }
            object output = Item(obj, "outarr");
            if (output != null) row["outarr"] = Csv(ArrayOf(output, 512).Select(Scalar));
            var presets = new SortedDictionary<int, string>();
            // cfgsel is mandatory. A value of 0 matches no preset, since preset ids start at 1, so
            // no active-preset details are recorded.
            int active = Number(Val(obj, "cfgsel"), 0, 256);
            // The cfg array is mandatory, because ArrayOf fails on null; duplicate preset ids
            // reject the reply.
            foreach (var candidate in ArrayOf(Item(obj, "cfg"), 256))
            {
                var preset = Obj(candidate);
                int presetId = Number(Val(preset, "id"), 1, 256);
                Require(!presets.ContainsKey(presetId));
                presets.Add(presetId, Val(preset, "name"));
                // Audio and window details are kept only for the active preset; other presets
                // contribute just their id and name.
                if (presetId != active) continue;
                Copy(row, preset, "audiodev audsource", "");
                object multi = Item(preset, "audmultisource");
                if (multi != null) row["audmultisource"] = Csv(ArrayOf(multi, 199).Select(v => Num(Number(Scalar(v), 0, 199))));
                object[] windows = ArrayOf(Item(preset, "windows"), 36);
                // window.valid marks this row's window list as complete, which Rebuild relies on
                // to mark every absent window slot as not existing.
                row["window.count"] = Num(windows.Length); row["window.valid"] = "1";
                foreach (var value in windows)
                {
                    // Window ids must be 1..36 and unique within the preset, and each window must
                    // carry a source number 0..199.
                    var win = Obj(value); string prefix = "win." + Num(Number(Val(win, "id"), 1, 36)) + ".";
                    Require(!row.ContainsKey(prefix + "exists")); row[prefix + "exists"] = "1"; row[prefix + "source"] = Num(Number(Val(win, "fr"), 0, 199));
                    Copy(row, win, "name posx posy width height zIndex", prefix);
                }
            }
            PresetList(row, presets);
        }

        /// <summary>
        /// Records the active matrix, each matrix's name and routes, a count and a readable list.
        /// Routes are sorted by decoder as "dec=enc": nodes {dec 2→enc 5, dec 1→enc 3} give
        /// "1=3,2=5". An empty node list shows "(none)" in the per-matrix key and omits the routes
        /// part of the list line.
        /// </summary>
        static void Matrix(Fields row, Dictionary<string, object> matrix)
        {
            string active = Val(matrix, "cfgsel"); if (active.Length > 0) row["matrix.active"] = Num(Number(active, 0, 256));
            var names = new SortedDictionary<int, string>(); var routes = new SortedDictionary<int, string>();
            foreach (var candidate in ArrayOf(Item(matrix, "cfg"), 256))
            {
                var m = Obj(candidate); int id = Number(Val(m, "id"), 1, 256); Require(!names.ContainsKey(id)); names.Add(id, Val(m, "name"));
                string prefix = "matrix." + Num(id) + "."; row[prefix + "exists"] = "1"; row[prefix + "name"] = names[id];
                object nodes = Item(m, "nodes"); if (nodes != null) { var decoders = new SortedDictionary<int, int>();
                    foreach (var nodeValue in ArrayOf(nodes, 199)) { var node = Obj(nodeValue); int dec = Number(Val(node, "dec"), 1, 199); Require(!decoders.ContainsKey(dec)); decoders.Add(dec, Number(Val(node, "enc"), 0, 199)); }
                    routes[id] = Csv(decoders.Select(p => Num(p.Key) + "=" + Num(p.Value))); row[prefix + "routes"] = decoders.Count == 0 ? "(none)" : routes[id]; }
            }
            row["matrix.count"] = Num(names.Count);
            row["matrix.list"] = ListText(names.Select(p => Num(p.Key) + " | " + p.Value + (routes.ContainsKey(p.Key) && routes[p.Key] != "" ? " | " + routes[p.Key] : "")));
        }

        /// <summary>
        /// The serializer is limited to 4194304 characters and nesting depth 32. Feed turns
        /// ArgumentException and InvalidOperationException raised here into FormatException.
        /// </summary>
        static Report Web(string body)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = 4194304, RecursionLimit = 32 };
            var root = Obj(json.DeserializeObject(body));
            var report = new Report(); var controller = report.Row(Controller, 0);
            // syssta and netsta are optional, but when present they must be objects; their fields
            // go under the sys. and net. prefixes.
            if (Item(root, "syssta") != null) Copy(controller, Obj(root["syssta"]), SysFields, "sys.");
            string[] rates = { "115200", "57600", "38400", "19200", "9600" }; int rate; // JSON Web uses enum index, not the TCP baud value.
            if (Int32.TryParse(controller.Read("sys.rs232"), out rate) && rate >= 0 && rate < rates.Length) controller["baud"] = rates[rate];
            if (Item(root, "netsta") != null) Copy(controller, Obj(root["netsta"]), NetFields, "net.");
            if (Item(root, "mx") != null) Matrix(controller, Obj(root["mx"]));
            // vw is always required, because ArrayOf fails on null, so wall lists are always
            // present once parsing gets past this point.
            object[] walls = ArrayOf(Item(root, "vw"), 255);
            foreach (string role in new[] { Encoder, Decoder, Wall })
            {
                object containerValue = Item(root, role == Encoder ? "in" : role == Decoder ? "out" : "vw");
                // A reply lacking "in" or "out" passes only if it also lacks the other endpoint
                // list and syssta; a full status reply missing only one list is rejected.
                if (containerValue == null) { Require(Item(root, "in") == null && Item(root, "out") == null && Item(root, "syssta") == null); continue; }
                // Having the container present makes this reply a complete listing for the role,
                // so DropSuperseded and Rebuild prune ids it lacks.
                report.Inventories.Add(role);
                foreach (var candidate in role == Wall ? walls : ArrayOf(containerValue, 199))
                {
                    // Wall ids run 1..255 and endpoint ids 1..199; a repeated id rejects the whole
                    // reply.
                    var obj = Obj(candidate); int id = Number(Val(obj, "id"), 1, role == Wall ? 255 : 199); Require(!report.Tables[role].ContainsKey(id));
                    Fields row = report.Row(role, id);
                    if (role == Wall) WebWall(row, obj); else WebEndpoint(row, obj, role);
                }
            }
            // Copies the firmware version so JSON and text replies both expose it under "version".
            if (controller.Read("sys.softver").Length != 0) controller["version"] = controller["sys.softver"];
            return report;
        }

        /// <summary>
        /// Returns "1" for On or 1, "0" for Off or 0, and "" for anything else, which callers store
        /// as unknown.
        /// </summary>
        static string Bit(string text)
        {
            if (text.Equals("On", StringComparison.OrdinalIgnoreCase) || text == "1") return "1";
            if (text.Equals("Off", StringComparison.OrdinalIgnoreCase) || text == "0") return "0";
            return "";
        }
        static string Ip(string text) { string[] a = text.Split('.'); Require(a.Length == 4); return String.Join(".", a.Select(p => Num(Number(p, 0, 255))).ToArray()); }
        /// <summary>
        /// Any text reply carrying this token updates both version keys, so the version can come
        /// from whatever command happened to include it.
        /// </summary>
        static void StampVersion(Fields ctl, string body)
        {
            Match version = Regex.Match(body, "\\bFW Version:\\s*([A-Za-z0-9.\\-]+)");
            if (version.Success) ctl["version"] = ctl["sys.softver"] = version.Groups[1].Value;
        }

        /// <summary>
        /// Runs as a line-driven state machine: header lines switch section, and data lines are
        /// read according to the current section. The power, services and dns sections reset after
        /// their single data row so that later lines are not misread. Rows found here fill encoder
        /// and decoder tables but add no inventory, so they never prune devices.
        /// </summary>
        static void SystemStatus(Report report, string body, string[] lines)
        {
            Require(body.Contains("Status Information") && body.Contains("FromIn"));
            Fields controller = report.Row(Controller, 0); string section = "";
            foreach (string line in lines)
            {
                if (Regex.IsMatch(line, @"^In\s+EDID\b")) { section = Encoder; continue; }
                if (Regex.IsMatch(line, @"^Out\s+FromIn\b")) { section = Decoder; continue; }
                if (Regex.IsMatch(line, @"^LAN\s+DHCP\b")) { section = "lan"; continue; }
                if (line.StartsWith("Telnet")) { section = "services"; continue; }
                if (line == "DomainName") { section = "dns"; continue; }
                if (Regex.IsMatch(line, @"^Power\s+IR\s+Baud")) { section = "power"; continue; }
                string[] parts = Regex.Split(line, "\\s+");
                // Expects exactly three columns: power, IR and baud, with baud limited to
                // 0..1000000.
                if (section == "power" && parts.Length == 3 && Bit(parts[0]) != "") { controller["power"] = Bit(parts[0]); controller["sys.ir"] = Bit(parts[1]); controller["baud"] = Num(Number(parts[2], 0, 1000000)); section = ""; continue; }
                if ((section == Encoder || section == Decoder) && Regex.IsMatch(parts[0], "^\\d+$"))
                {
                    int id = Number(parts[0], 1, 199); Require(!report.Tables[section].ContainsKey(id)); Fields row = report.Row(section, id); row["id"] = Num(id);
                    if (section == Encoder)
                    {
                        Match match = Regex.Match(line, @"^\d+\s+(\S+)\s+([\d.]+)\s+(\S+)\s*/\s*(\S+)$");
                        Require(match.Success);
                        row["edidcode"] = match.Groups[1].Value; row["ip"] = Ip(match.Groups[2].Value); row["ol"] = Bit(match.Groups[3].Value); row["sig"] = Bit(match.Groups[4].Value);
                    }
                    else
                    {
                        // Decoder columns in order are the source encoder (0..199), ip, online
                        // state, resolution code (0..255) and mode; any extra columns are ignored.
                        Require(parts.Length >= 6); row["fr"] = Num(Number(parts[1], 0, 199)); row["ip"] = Ip(parts[2]); row["ol"] = Bit(parts[3]); row["res"] = Num(Number(parts[4], 0, 255)); row["mode"] = Clean(parts[5]);
                    }
                    continue;
                }
                // The 01_POE row fills the net.v keys and the 02_CTRL row fills the net.c keys,
                // matching the JSON netsta prefixes.
                if (section == "lan" && (parts[0] == "01_POE" || parts[0] == "02_CTRL"))
                {
                    Require(parts.Length == 5); string prefix = parts[0] == "01_POE" ? "net.v" : "net.c"; controller[prefix + "dhcp"] = Bit(parts[1]); controller[prefix + "ip"] = Ip(parts[2]); controller[prefix + "gw"] = Ip(parts[3]); controller[prefix + "sm"] = Ip(parts[4]); continue;
                }
                if (section == "services" && parts.Length == 6 && Regex.IsMatch(parts[0], "^\\d+$")) { controller["net.telnet"] = Num(Number(parts[0], 0, 65535)); controller["net.ssh"] = Num(Number(parts[1], 0, 65535)); controller["net.https"] = Bit(parts[2]); controller["net.web"] = Bit(parts[3]); controller["net.vmac"] = Clean(parts[4]); controller["net.cmac"] = Clean(parts[5]); section = ""; continue; }
                if (section == "dns" && Regex.IsMatch(line, "^[a-z0-9.-]+$", RegexOptions.IgnoreCase)) { controller["sys.dnsname"] = line; section = ""; continue; }
            }
        }

        /// <summary>
        /// A target of 0 means a full listing, so the role's inventory is recorded. A non-zero
        /// target accepts only that id and requires it to appear. The header enables one summary
        /// row, and later "&gt;&gt;" lines open subsections whose values apply to the most recent
        /// summary row.
        /// </summary>
        static void DeviceStatus(Report report, string body, string[] lines, string role, int target)
        {
            bool encoder = role == Encoder; Require(body.Contains(encoder ? "Input Information" : "Output Information"));
            if (target == 0) report.Inventories.Add(role); Fields row = null; string mode = ""; bool found = false;
            foreach (string line in lines)
            {
                if (Regex.IsMatch(line, encoder ? "^In\\s+Net\\s+Sig\\b" : "^Out\\s+Net\\s+HPD\\b")) { mode = "row"; found = true; continue; }
                string[] parts = Regex.Split(line, "\\s+");
                if (mode == "row" && Regex.IsMatch(parts[0], @"^\d+$"))
                {
                    // Seven fields are required, and the last one takes the rest of the line, so
                    // names may contain spaces.
                    Match match = Regex.Match(line, @"^(\d+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(.+)$"); Require(match.Success);
                    int id = Number(match.Groups[1].Value, 1, 199); Require((target == 0 || id == target) && !report.Tables[role].ContainsKey(id));
                    row = report.Row(role, id); row["id"] = Num(id); row["ol"] = Bit(match.Groups[2].Value); row[encoder ? "sig" : "hpd"] = Bit(match.Groups[3].Value); row["ver"] = Clean(match.Groups[4].Value); row[encoder ? "edidcode" : "mode"] = Clean(match.Groups[5].Value); if (!encoder) row["res"] = Num(Number(match.Groups[6].Value, 0, 255)); row["name"] = Clean(match.Groups[7].Value); mode = ""; continue;
                }
                // Subsection lines are ignored until a summary row has been read.
                if (row == null) continue;
                if (line.StartsWith(">>")) { mode = line; continue; }
                if (mode.StartsWith(">>IM") && parts.Length == 2 && Regex.IsMatch(parts[1], @"^(?:[a-fA-F0-9]{2}:){5}[a-fA-F0-9]{2}$")) row["mac"] = parts[1];
                else if (mode.StartsWith(">>IP") && parts.Length == 3 && Regex.IsMatch(parts[0], @"^[\d.]+$")) { row["ip"] = Ip(parts[0]); row["gw"] = Ip(parts[1]); row["sm"] = Ip(parts[2]); }
                else if ((mode.StartsWith(">>LED") || Regex.IsMatch(mode, "^>>Video\\s+Type$")) && Regex.IsMatch(parts[parts.Length - 1], @"^IPE-[A-Z0-9-]+$")) row["model"] = parts[parts.Length - 1];
                else if (!encoder && mode == ">>Audio Output" && parts.Length == 2 && Regex.IsMatch(parts[1], @"^\d+$")) row["advdecaudvolume"] = Num(Number(parts[1], 0, 100));
                else if (!encoder && mode == ">>Video Configure" && parts.Length == 3 && Regex.IsMatch(parts[0], "^\\d+[x*]\\d+$")) { row["resolution"] = parts[0]; row["advdecformat"] = parts[1]; row["advdecdelay"] = Num(Number(parts[2], 0, 65535)); }
                else if (encoder && mode == ">>Audio Configure" && parts.Length == 2 && Regex.IsMatch(parts[1], @"^\d+$")) row["audioformat"] = Clean(parts[0]);
            }
            // A listing with no header is accepted only when the body says None.
            Require(found || Regex.IsMatch(body, @"\bNone\b", RegexOptions.IgnoreCase)); if (target > 0) Require(report.Tables[role].ContainsKey(target));
        }

        /// <summary>
        /// Each wall starts with its own header. When the next header or the end of the reply is
        /// reached, the presets and outputs gathered so far are written to the previous wall's row,
        /// so the collections must be cleared between walls.
        /// </summary>
        static void WallStatus(Report report, string body, string[] lines, int target)
        {
            Require(body.Contains("Video Wall Information")); if (target == 0) report.Inventories.Add(Wall);
            Fields row = null; var presets = new SortedDictionary<int, string>(); var outputs = new List<string>(); string mode = ""; bool found = false;
            foreach (string line in lines)
            {
                if (Regex.IsMatch(line, @"^VW\s+Col\s+Row\s+CfgSel\b")) { if (row != null) { PresetList(row, presets); row["outarr"] = Csv(outputs); } presets.Clear(); outputs.Clear(); row = null; mode = "wall"; found = true; continue; }
                if (mode == "wall" && Regex.IsMatch(line, @"^\d")) { Match match = Regex.Match(line, @"^(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s+(.+)$"); Require(match.Success); int id = Number(match.Groups[1].Value, 1, 255); Require((target == 0 || target == id) && !report.Tables[Wall].ContainsKey(id)); row = report.Row(Wall, id); row["id"] = Num(id); row["col"] = Num(Number(match.Groups[2].Value, 1, 255)); row["row"] = Num(Number(match.Groups[3].Value, 1, 255)); row["cfgsel"] = Num(Number(match.Groups[4].Value, 0, 256)); row["name"] = Clean(match.Groups[5].Value); mode = ""; continue; }
                if (row == null) continue;
                if (line == "OutID") { mode = "outputs"; continue; }
                if (Regex.IsMatch(line, @"^CFG\s+Name$")) { mode = "preset"; continue; }
                // A "---" slot means no output and is stored as 0.
                if (mode == "outputs" && Regex.IsMatch(line, @"^(?:\d+|---)(?:\s+(?:\d+|---))*$")) foreach (string value in Regex.Split(line, "\\s+")) outputs.Add(value == "---" ? "0" : Num(Number(value, 0, 199)));
                if (mode == "preset" && Regex.IsMatch(line, @"^\d")) { Match match = Regex.Match(line, @"^(\d+)\s+(.+)$"); Require(match.Success); int pid = Number(match.Groups[1].Value, 1, 256); Require(!presets.ContainsKey(pid)); presets[pid] = Clean(match.Groups[2].Value); }
            }
            // Flushes the last wall, which no following header flushed.
            if (row != null) { PresetList(row, presets); row["outarr"] = Csv(outputs); }
            Require(found || Regex.IsMatch(body, @"\bNone\b", RegexOptions.IgnoreCase)); if (target > 0) Require(report.Tables[Wall].ContainsKey(target));
        }

        /// <summary>
        /// Upper-cases the label and drops a trailing "(HOST 3)" or "(HOST 4)" before matching. For
        /// example, "USB-C In 1 (Host 3)" maps to "USBC". Any other label rejects the reply.
        /// </summary>
        static string SourceCode(string label)
        {
            label = Regex.Replace(label.ToUpperInvariant(), "\\s*\\(HOST [34]\\)$", "").Trim();
            switch (label)
            {
                case "USB-C IN 1": case "USB-C": case "USBC": return "USBC";
                case "USB-C IN 2": case "USBC2": return "USBC2";
                case "HDMI": case "HDMI IN 3": return "HDMI";
                case "HDMI2": case "HDMI IN 4": return "HDMI2";
            }
            throw new FormatException("Unrecognized input source.");
        }

        /// <summary>
        /// Only [SUCCESS] lines count, and each must name the same reading as the query tail. At
        /// least one such line is required, and with a non-zero target every line must be for that
        /// encoder.
        /// </summary>
        static void EncoderReading(Report report, string[] lines, int target, string tail)
        {
            Require(tail == "SOURCE" || tail == "SOURCE PORT TMDS" || tail == "SOURCE PORT 5V" || tail == "EDID" || tail == "POWER"); int matches = 0;
            foreach (string line in lines)
            {
                if (!line.StartsWith("[SUCCESS]", StringComparison.OrdinalIgnoreCase)) continue;
                // The lazy value group together with the optional final "\." drops one trailing
                // period from the value.
                Match match = Regex.Match(line, @"^\[SUCCESS\]\s*Encoder\s+(\d+)\s+([^:]+):\s*(.*?)\.?$", RegexOptions.IgnoreCase);
                Require(match.Success && match.Groups[2].Value.Equals(tail, StringComparison.OrdinalIgnoreCase)); int id = Number(match.Groups[1].Value, 1, 199); Require((target == 0 || id == target) && !report.Tables[Encoder].ContainsKey(id));
                Fields row = report.Row(Encoder, id); string value = match.Groups[3].Value.Trim();
                if (tail == "SOURCE") row["source"] = SourceCode(value);
                else if (tail == "EDID" || tail == "POWER") { Require(value.Length > 0 && value.Length <= 256); row[tail.ToLowerInvariant()] = Clean(value); }
                else { string[] values = Regex.Split(value, "\\s*,\\s*"); Require(values.Length == 4); string suffix = tail.EndsWith("5V", StringComparison.Ordinal) ? "5v" : "tmds"; PortTuple(row, "source_port_" + suffix, suffix, values, 4, 1); }
                matches++;
            }
            Require(matches != 0);
        }

        /// <summary>
        /// Lines are trimmed and blank ones dropped, and any [ERROR] line rejects the reply. If the
        /// first line echoes a TKA command, it must match the query. The temperature reply must
        /// contain exactly one numeric line within -50..200. Per-device queries accept ids 0..199,
        /// or 0..255 for walls, where 0 means all, and only encoders support non-STATUS readings.
        /// </summary>
        static Report Tcp(string query, string body)
        {
            Report report = new Report();
            string[] lines = Regex.Split(body, @"[\r\n]+").Select(s => s.Trim()).Where(s => s != "").ToArray();
            Require(lines.Length != 0 && !lines.Any(s => s.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase)));
            if (lines[0].StartsWith("TKA ", StringComparison.OrdinalIgnoreCase)) Require(lines[0].Equals(query, StringComparison.OrdinalIgnoreCase));
            Fields controller = report.Row(Controller, 0); StampVersion(controller, body);
            // The version query counts as valid only if StampVersion found a version in the body.
            if (query == "TKA GET VERSION") Require(controller.Read("version") != "");
            else if (query == "TKA GET TEMP") { string[] values = lines.Where(s => Regex.IsMatch(s, @"^-?\d+(?:\.\d+)?$")).ToArray(); double value; Require(values.Length == 1 && Double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= -50 && value <= 200); controller["temperature"] = values[0]; }
            else if (query == "TKA GET STATUS") SystemStatus(report, body, lines);
            else if (query == "TKA GET WALL STATUS") WallStatus(report, body, lines, 0);
            else { Match match = Regex.Match(query, "^TKA GET (ENC|DEC|WALL) (\\d+) (.+)$"); Require(match.Success); string role = match.Groups[1].Value == "ENC" ? Encoder : match.Groups[1].Value == "DEC" ? Decoder : Wall; int id = Number(match.Groups[2].Value, 0, role == Wall ? 255 : 199); string tail = match.Groups[3].Value; if (role == Wall && tail == "STATUS") WallStatus(report, body, lines, id); else if (tail == "STATUS") DeviceStatus(report, body, lines, role, id); else { Require(role == Encoder); EncoderReading(report, lines, id, tail); } }
            return report;
        }

        /// <summary>
        /// Keys that describe only the wall's active preset, and so must not survive a change of
        /// preset.
        /// </summary>
        static bool ActiveDetail(string key) { return key.StartsWith("win.", StringComparison.Ordinal) || key.StartsWith("window.", StringComparison.Ordinal) || key == "audiodev" || key == "audsource" || key == "audmultisource"; }
        /// <summary>
        /// Runs before the incoming report is stored. For each role the incoming reply fully lists,
        /// rows for ids it lacks are deleted from every stored report. For each incoming wall with
        /// a known preset, stored rows showing a different known preset lose their active-preset
        /// details, so Rebuild cannot mix windows from two presets.
        /// </summary>
        void DropSuperseded(Report incoming)
        {
            foreach (string role in incoming.Inventories)
            {
                SortedDictionary<int, Fields> present = incoming.Tables[role];
                foreach (Report other in sources.Values)
                {
                    SortedDictionary<int, Fields> stale = other.Tables[role];
                    foreach (int id in stale.Keys.Where(id => !present.ContainsKey(id)).ToArray()) stale.Remove(id);
                }
            }
            foreach (var pair in incoming.Tables[Wall])
            {
                string active = pair.Value.Read("cfgsel"); if (active == "") continue;
                foreach (Report other in sources.Values)
                {
                    Fields row; if (!other.Tables[Wall].TryGetValue(pair.Key, out row) || row.Read("cfgsel") == active || row.Read("cfgsel") == "") continue;
                    foreach (string key in row.Keys.Where(ActiveDetail).ToArray()) row.Remove(key); row.Remove("cfgsel"); row.Remove("preset.name");
                }
            }
        }

        /// <summary>
        /// A null body only forgets the query's earlier reply. Otherwise the reply is parsed and
        /// stored.
        /// </summary>
        public void Feed(string query, string body)
        {
            if (String.IsNullOrEmpty(query)) throw new ArgumentException("Missing query.");
            query = query.Trim().ToUpperInvariant();
            lock (sync)
            {
                // Removal happens before parsing, so a reply that fails to parse also discards the
                // earlier reply for the same query.
                sources.Remove(query); order.Remove(query); current = null;
                if (body == null) return;
                Report report;
                try { report = query == "MXSTA" ? Web(body) : Tcp(query, body); }
                catch (ArgumentException) { throw new FormatException("Invalid IPE document."); }
                catch (InvalidOperationException) { throw new FormatException("Invalid IPE document."); }
                DropSuperseded(report); sources[query] = report; order.Add(query);
            }
        }

        /// <summary>
        /// Replays stored reports oldest first. A report with an inventory for a role trims the
        /// merged table to that membership, and later rows for the role merge only if their id is
        /// in the latest membership. Roles with no inventory yet merge any id.
        /// </summary>
        void Rebuild()
        {
            var report = new Report(); var members = new Dictionary<string, HashSet<int>>();
            foreach (string query in order)
            {
                Report source = sources[query];
                foreach (string role in source.Inventories)
                {
                    report.Inventories.Add(role); members[role] = new HashSet<int>(source.Tables[role].Keys);
                    foreach (int id in report.Tables[role].Keys.Where(id => !members[role].Contains(id)).ToArray()) report.Tables[role].Remove(id);
                }
                foreach (string role in Roles)
                    foreach (var pair in source.Tables[role])
                        if (!members.ContainsKey(role) || members[role].Contains(pair.Key))
                        {
                            Fields target = report.Row(role, pair.Key);
                            // A wall row that carries a fresh preset list first clears all merged
                            // preset.* keys, so deleted presets do not linger.
                            if (role == Wall && pair.Value.ContainsKey("preset.count")) foreach (string key in target.Keys.Where(k => k.StartsWith("preset.", StringComparison.Ordinal)).ToArray()) target.Remove(key);
                            // Fields are overwritten one by one, so keys from older replies
                            // survive unless the newer reply sets them.
                            foreach (var field in pair.Value) target[field.Key] = field.Value;
                        }
            }
            var controller = report.Row(Controller, 0); if (order.Count > 0) controller["exists"] = "1";
            // When the system status reply is stored, it alone decides encoder online state;
            // encoders absent from it become unknown.
            Report system; if (sources.TryGetValue("TKA GET STATUS", out system)) foreach (var pair in report.Tables[Encoder]) { Fields status; pair.Value["ol"] = system.Tables[Encoder].TryGetValue(pair.Key, out status) ? status.Read("ol") : ""; }
            foreach (string role in new[] { Encoder, Decoder, Wall })
            {
                SortedDictionary<int, Fields> rows = report.Tables[role];
                if (!report.Inventories.Contains(role)) continue;
                // Controller summary keys use the prefixes enc., dec. and wall., and are written
                // only for roles that have an inventory.
                string prefix = role == Encoder ? "enc." : role == Decoder ? "dec." : "wall."; int onlineCount = 0, offlineCount = 0; var list = new List<string>();
                foreach (var pair in rows)
                {
                    Fields row = pair.Value; row["exists"] = "1"; string id = Num(pair.Key), online = row.Read("ol");
                    // For example, wall 2 named "Lobby", 3 columns, 2 rows, preset 1 gives "2 |
                    // Lobby | 3x2 | Preset 1".
                    if (role == Wall) list.Add(id + " | " + row.Read("name") + " | " + row.Read("col") + "x" + row.Read("row") + " | Preset " + row.Read("cfgsel"));
                    else { if (online == "1") onlineCount++; else if (online == "0") offlineCount++; list.Add(pair.Key.ToString("D3", CultureInfo.InvariantCulture) + " | " + row.Read("name") + " | " + row.Read("model") + " | " + (online == "1" ? "Online" : online == "0" ? "Offline" : "Unknown") + " | " + row.Read("ip")); }
                }
                // ids is the comma list of ids in ascending order, matching the order used in
                // list.
                controller[prefix + "count"] = Num(rows.Count); controller[prefix + "list"] = ListText(list); controller[prefix + "ids"] = Csv(rows.Keys.Select(Num));
                // countsvalid is "1" only when every endpoint's online state is known.
                if (role != Wall) { int unknown = rows.Count - onlineCount - offlineCount; controller[prefix + "online"] = Num(onlineCount); controller[prefix + "offline"] = Num(offlineCount); controller[prefix + "unknown"] = Num(unknown); controller[prefix + "countsvalid"] = unknown == 0 ? "1" : "0"; }
            }
            // Two fixed input orders apply to specific model strings, and other models get no
            // input key. The value is the 1-based position of the source code: "HDMI" in the
            // four-entry order gives input 3.
            foreach (Fields row in report.Tables[Encoder].Values) { string[] inputs = row.Read("model") == "IPE-245UDB-STZ" ? new[] { "USBC", "USBC2", "HDMI", "HDMI2" } : row.Read("model") == "IPE-200U-TX-W" || row.Read("model") == "IPE-200U-T-W" ? new[] { "USBC", "HDMI" } : new string[] { }; int index = Array.IndexOf(inputs, row.Read("source")); if (index >= 0) row["input"] = Num(index + 1); }
            // Exposes decoder routing and volume under stable alias keys; sources that were never
            // reported yield "".
            foreach (Fields row in report.Tables[Decoder].Values) { row["volume"] = row.Read("advdecaudvolume"); row["route.all"] = row.Read("fr"); row["route.video"] = row.Read("vfr"); row["route.audio"] = row.Read("afr"); row["route.rs232"] = row.Read("sfr"); row["route.usb"] = row.Read("ufr"); row["route.ir"] = row.Read("rfr"); row["route.cec"] = row.Read("cfr"); }
            // For a wall with a complete window list and a known preset, all 36 slots are marked
            // valid and absent slots get exists "0".
            foreach (Fields row in report.Tables[Wall].Values)
                if (row.Read("window.valid") == "1" && row.Read("cfgsel") != "")
                    for (int window = 1; window <= 36; window++) { string prefix = "win." + Num(window) + "."; row[prefix + "valid"] = "1"; if (!row.ContainsKey(prefix + "exists")) row[prefix + "exists"] = "0"; }
            current = report;
        }

        /// <summary>
        /// Role names are matched case-insensitively with aliases, the controller target is forced
        /// to 0, and unknown roles return "". The report key caches a sorted dump of non-empty
        /// fields in the row until the next rebuild.
        /// </summary>
        public string Get(string role, int target, string key)
        {
            if (String.IsNullOrEmpty(role) || String.IsNullOrEmpty(key)) return "";
            string upper = role.ToUpperInvariant();
            switch (upper) { case "CTL": case "CONTROLLER": role = Controller; target = 0; break; case "ENC": case "ENCODER": role = Encoder; break; case "DEC": case "DECODER": role = Decoder; break; case "VIDEO WALL": case "WALL": role = Wall; break; default: return ""; }
            lock (sync)
            {
                if (current == null) Rebuild();
                key = key.ToLowerInvariant(); Fields row;
                // A missing row answers "exists" with "0" only when the role was fully listed;
                // otherwise the answer is "" because absence is not proven.
                if (!current.Tables[role].TryGetValue(target, out row)) return key == "exists" && current.Inventories.Contains(role) ? "0" : "";
                if (key == "report") { if (!row.ContainsKey("report")) row["report"] = String.Join("\n", row.Where(p => p.Value.Length > 0).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)); return row.Read("report"); }
                // A well-formed preset.N.exists or matrix.N.exists key for an unlisted id returns
                // "0" once a list is known.
                if (role == Wall && key.StartsWith("preset.") && row.ContainsKey("preset.count") && !row.ContainsKey(key) && IndexedExists(key, "preset", 256)) return "0";
                if (role == Controller && key.StartsWith("matrix.") && row.ContainsKey("matrix.count") && !row.ContainsKey(key) && IndexedExists(key, "matrix", 256)) return "0";
                return row.Read(key);
            }
        }
        /// <summary>
        /// The id must be canonical: "preset.07.exists" fails because "07" differs from Num(7),
        /// which is "7".
        /// </summary>
        static bool IndexedExists(string key, string prefix, int max)
        { string[] parts = key.Split('.'); int id; return parts.Length == 3 && parts[0] == prefix && parts[2] == "exists" && Int32.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out id) && id >= 1 && id <= max && parts[1] == Num(id); }
    }
}
