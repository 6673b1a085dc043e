/*
 * A plain stand-in for the AV-over-IP matrix controller (prompt IPE-300C>), not the device's
 * software: it lets FenteMex run where no controller can be had. On loopback only, it serves the
 * web status document (GET /MXSTA on port 80) and answers the text protocol on a TCP port, making
 * every reply from a status file that it reads anew for each request. It prints each line it is
 * sent and changes no state.
 * Start: mono IpeController.exe <status.json> [text port, default 23]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenteMex.Stubs
{
    internal static class Program
    {
        private const string Prompt = "IPE-300C>";
        private static readonly string[] Rates = { "115200", "57600", "38400", "19200", "9600" };
        private static string file;

        private static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: mono IpeController.exe <status.json> [text port, default 23]"); return 2; }
            file = args[0];
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 23;
            var web = new HttpListener();
            web.Prefixes.Add("http://127.0.0.1:80/");
            web.Prefixes.Add("http://localhost:80/");
            web.Start();
            new Thread(() => Serve(web)) { IsBackground = true }.Start();
            var text = new TcpListener(IPAddress.Loopback, port);
            text.Start();
            Console.WriteLine("Controller stand-in on loopback: text port " + port + ", web port 80");
            while (true)
            {
                TcpClient client = text.AcceptTcpClient();
                new Thread(() => Talk(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(HttpListener web)
        {
            while (true)
            {
                HttpListenerContext context = web.GetContext();
                bool found = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/MXSTA";
                string text = found ? Read() : null;
                byte[] body = Encoding.UTF8.GetBytes(text ?? (found ? "Status file unreadable" : "Not found"));
                context.Response.StatusCode = text != null ? 200 : found ? 503 : 404;
                context.Response.ContentType = text != null ? "application/json" : "text/plain";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static void Talk(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Write(stream, Prompt);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(line);
                        Write(stream, line + "\r\n" + Reply(line.Trim()) + "\r\n" + Prompt);
                    }
                }
                catch (IOException) { }
            }
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A TKA GET line is answered from the status file, each reply in the layout the library's
        /// parser of that query reads; another TKA GET line gets an [ERROR] line, and any other
        /// line is acknowledged.
        /// </summary>
        private static string Reply(string line)
        {
            string query = line.ToUpperInvariant();
            if (!query.StartsWith("TKA GET ", StringComparison.Ordinal)) { return "[SUCCESS] " + line; }
            Dictionary<string, object> status;
            try { status = new JavaScriptSerializer().DeserializeObject(Read() ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { status = null; }
            if (status == null) { return "[ERROR] Status file unreadable"; }
            return Answer(status, query) ?? "[ERROR] Unknown query or device";
        }

        /// <summary>The status file's text, or null while it can't be read, so that editing it never stops the stand-in.</summary>
        private static string Read()
        {
            try { return File.ReadAllText(file); }
            catch (IOException) { return null; }
        }

        private static string Answer(Dictionary<string, object> status, string query)
        {
            Dictionary<string, object> sys = Obj(status, "syssta");
            if (query == "TKA GET VERSION") { return "FW Version: " + Text(sys, "softver"); }
            if (query == "TKA GET TEMP") { return "Temperature(C):\r\n" + Text(sys, "temperature"); }
            if (query == "TKA GET STATUS") { return SystemStatus(status); }
            if (query == "TKA GET WALL STATUS") { return Walls(status, 0); }
            Match match = Regex.Match(query, @"^TKA GET (ENC|DEC|WALL) (\d+) (.+)$");
            if (!match.Success) { return null; }
            int id = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            string tail = match.Groups[3].Value;
            if (match.Groups[1].Value == "WALL") { return tail == "STATUS" ? Walls(status, id) : null; }
            bool encoder = match.Groups[1].Value == "ENC";
            Dictionary<string, object>[] devices = Pick(List(status, encoder ? "in" : "out"), id);
            if (devices == null) { return null; }
            if (tail == "STATUS") { return Devices(devices, encoder); }
            return encoder ? Readings(devices, tail) : null;
        }

        private static string SystemStatus(Dictionary<string, object> status)
        {
            Dictionary<string, object> sys = Obj(status, "syssta"), net = Obj(status, "netsta");
            var text = new StringBuilder("Status Information\r\nIn EDID IP Online/Signal\r\n");
            foreach (var d in List(status, "in")) { text.Append(Text(d, "id") + " " + Text(d, "edid") + " " + Text(d, "ip") + " " + OnOff(d, "ol") + " / " + OnOff(d, "sig") + "\r\n"); }
            text.Append("Out FromIn IP Online Res Mode\r\n");
            foreach (var d in List(status, "out")) { text.Append(Text(d, "id") + " " + Text(d, "fr") + " " + Text(d, "ip") + " " + OnOff(d, "ol") + " " + Text(d, "res") + " " + Text(d, "om") + "\r\n"); }
            text.Append("LAN DHCP IP Gateway Mask\r\n");
            text.Append("01_POE " + OnOff(net, "vdhcp") + " " + Text(net, "vip") + " " + Text(net, "vgw") + " " + Text(net, "vsm") + "\r\n");
            text.Append("02_CTRL " + OnOff(net, "cdhcp") + " " + Text(net, "cip") + " " + Text(net, "cgw") + " " + Text(net, "csm") + "\r\n");
            text.Append("Telnet SSH HTTPS Web PoeMAC CtrlMAC\r\n");
            text.Append(Text(net, "telnet") + " " + Text(net, "ssh") + " " + OnOff(net, "https") + " " + OnOff(net, "web") + " " + Text(net, "vmac") + " " + Text(net, "cmac") + "\r\n");
            text.Append("DomainName\r\n" + Text(sys, "dnsname") + "\r\n");
            int rate;
            int.TryParse(Text(sys, "rs232"), out rate);
            // The controller answers while it runs, so its power reads On.
            return text.Append("Power IR Baud\r\nOn " + OnOff(sys, "ir") + " " + Rates[Math.Max(0, Math.Min(rate, Rates.Length - 1))]).ToString();
        }

        private static string Devices(Dictionary<string, object>[] devices, bool encoder)
        {
            var text = new StringBuilder(encoder ? "Input Information\r\n" : "Output Information\r\n");
            if (devices.Length == 0) { return text.Append("None").ToString(); }
            foreach (var d in devices)
            {
                text.Append(encoder ? "In Net Sig Ver EDID Res Name\r\n" : "Out Net HPD Ver Mode Res Name\r\n");
                text.Append(Text(d, "id") + " " + OnOff(d, "ol") + " " + OnOff(d, encoder ? "sig" : "hpd") + " " + Text(d, "ver") + " " +
                    (encoder ? Text(d, "edid") + " " + Text(d, "resolution") : Text(d, "om") + " " + Text(d, "res")) + " " + Text(d, "name") + "\r\n");
                text.Append(">>IM\r\nMAC " + Text(d, "mac") + "\r\n>>IP\r\n" + Text(d, "ip") + " " + Text(d, "gw") + " " + Text(d, "sm") + "\r\n");
                text.Append(">>Video Type\r\nModel " + Text(d, "model") + "\r\n");
                if (encoder) { text.Append(">>Audio Configure\r\n" + Text(d, "advcodecaudformat") + " " + Text(d, "achn") + "\r\n"); }
                else { text.Append(">>Audio Output\r\nVolume " + Text(d, "advdecaudvolume") + "\r\n>>Video Configure\r\n" + Text(d, "resolution") + " " + Text(d, "advdecformat") + " " + Text(d, "advdecdelay") + "\r\n"); }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// One [SUCCESS] line per encoder that holds the reading: SOURCE, EDID, POWER (the
        /// charging power per port), SOURCE PORT 5V or SOURCE PORT TMDS.
        /// </summary>
        private static string Readings(Dictionary<string, object>[] devices, string tail)
        {
            string field = tail == "SOURCE" ? "vsrc" : tail == "EDID" ? "edid" : tail == "POWER" ? "pd_charge_power" :
                tail == "SOURCE PORT 5V" ? "source_port_5v" : tail == "SOURCE PORT TMDS" ? "source_port_tmds" : null;
            if (field == null) { return null; }
            string[] lines = devices.Where(d => Text(d, field) != "").Select(d => "[SUCCESS] Encoder " + Text(d, "id") + " " + tail + ": " + Text(d, field) + ".").ToArray();
            return lines.Length == 0 ? null : string.Join("\r\n", lines);
        }

        private static string Walls(Dictionary<string, object> status, int id)
        {
            Dictionary<string, object>[] walls = Pick(List(status, "vw"), id);
            if (walls == null) { return null; }
            var text = new StringBuilder("Video Wall Information\r\n");
            if (walls.Length == 0) { return text.Append("None").ToString(); }
            foreach (var w in walls)
            {
                text.Append("VW Col Row CfgSel Name\r\n" + Text(w, "id") + " " + Text(w, "col") + " " + Text(w, "row") + " " + Text(w, "cfgsel") + " " + Text(w, "name") + "\r\n");
                text.Append("OutID\r\n" + string.Join(" ", Text(w, "outarr").Split(',').Select(o => o == "0" ? "---" : o)) + "\r\n");
                text.Append("CFG Name\r\n");
                foreach (var preset in List(w, "cfg")) { text.Append(Text(preset, "id") + " " + Text(preset, "name") + "\r\n"); }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>Every entry for id 0, else the one with that id; null when there is none.</summary>
        private static Dictionary<string, object>[] Pick(Dictionary<string, object>[] entries, int id)
        {
            Dictionary<string, object>[] chosen = entries.Where(e => id == 0 || Text(e, "id") == id.ToString(CultureInfo.InvariantCulture)).ToArray();
            return id != 0 && chosen.Length == 0 ? null : chosen;
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }

        private static Dictionary<string, object>[] List(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent.TryGetValue(key, out value) && value is object[] ? ((object[])value).OfType<Dictionary<string, object>>().ToArray() : new Dictionary<string, object>[0];
        }

        /// <summary>A scalar as text, and an array as its values joined by commas.</summary>
        private static string Text(Dictionary<string, object> obj, string key)
        {
            object value;
            if (!obj.TryGetValue(key, out value) || value == null) { return ""; }
            return value is object[] ? string.Join(",", ((object[])value).Select(Scalar)) : Scalar(value);
        }

        private static string Scalar(object value)
        {
            return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string OnOff(Dictionary<string, object> obj, string key)
        {
            return Text(obj, key) == "1" ? "On" : "Off";
        }
    }
}
