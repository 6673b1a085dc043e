/*
 * Exposes a shared per-system Hub to a control panel as ushort flags and strings. Bind must run
 * first: it maps a role number to a name, picks the target and fetches the Hub, leaving it null
 * when the binding is incomplete. With no Hub, readings return empty or 0 and sends return 0. Only
 * a Controller binding starts or stops the Hub connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenteMex
{
    public sealed class IpeModule
    {
        /// <summary>
        /// Last value reported per output name, used by Changed; Bind clears it.
        /// </summary>
        private readonly Dictionary<string, string> published =
            new Dictionary<string, string>();
        private Hub hub;
        private string role;
        private int target;

        public void Bind(ushort systemId, ushort roleId, ushort deviceId)
        {
            published.Clear();
            string[] roles = { "Controller", "Encoder", "Decoder", "Wall" };
            // Role numbers 0..3 map to names; any other number leaves role null and so the Hub
            // unset.
            role = roleId < roles.Length ? roles[roleId] : null;
            // A controller binding ignores deviceId and always uses target 0.
            target = roleId == 0 ? 0 : deviceId;
            hub = systemId == 0 || role == null || (roleId != 0 && deviceId == 0) ?
                null : Hub.For(systemId);
        }

        public void Start(string address, ushort remote, ushort port)
        {
            if (hub != null && role == "Controller") hub.Start(address, remote, port);
        }

        public void Stop()
        {
            if (hub != null && role == "Controller") hub.Stop();
        }

        public ushort DriverOnline => Flag(hub != null && hub.DriverOnline);
        public ushort IpeOnline => Flag(hub != null && hub.IpeOnline);
        public ushort Valid => Flag(hub != null && hub.Valid);
        public string LastUpdate => hub == null ? "" : hub.LastUpdate;
        public string Result => hub == null ? "Unbound system or target" : hub.Result;

        public string Read(string key)
        {
            // Empty keys and keys longer than 96 characters return "" without querying the Hub.
            if (hub == null || string.IsNullOrEmpty(key) || key.Length > 96) return "";
            return hub.Get(role, target, key) ?? "";
        }

        public ushort Number(string key)
        {
            ushort value;
            // Anything other than plain digits within 0..65535 reads as 0, the same as an unknown
            // value.
            return ushort.TryParse(Read(key), NumberStyles.None, CultureInfo.InvariantCulture, out value) ?
                value : (ushort)0;
        }

        public ushort Known(string key) => Flag(Valid == 1 && Read(key).Length > 0);

        public ushort On(string key)
        {
            string text = Read(key).Trim().ToLowerInvariant();
            return text == "1" || text == "true" || text == "on" || text == "yes" || text == "online" ?
                (ushort)1 : (ushort)0;
        }

        public string Page(string key, ushort page)
        {
            string text = Read(key);
            // Pages hold 200 characters, starting at page 0. For 450 characters, page 2 holds the
            // last 50 and page 3 is empty.
            int start = page * 200;
            return start >= text.Length ? "" :
                text.Substring(start, Math.Min(200, text.Length - start));
        }

        public ushort Pages(string key)
        {
            // Rounds up, so 450 characters make 3 pages and an empty value makes 0.
            return (ushort)Math.Min(65535, (Read(key).Length + 199) / 200);
        }

        public ushort Changed(string output, string value)
        {
            string previous;
            // Returns 1 the first time an output is seen or when its value differs from the last
            // one, and 0 for a repeat.
            if (published.TryGetValue(output, out previous) && previous == value) return 0;
            published[output] = value;
            return 1;
        }

        public ushort Request(string key)
        {
            return Flag(hub != null && hub.Refresh(role, target, key));
        }

        public ushort Send(string action, string arguments)
        {
            return Flag(hub != null && hub.Command(role, target, action, arguments ?? ""));
        }

        private static ushort Flag(bool ok) => ok ? (ushort)1 : (ushort)0;
    }
}
