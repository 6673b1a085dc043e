/*
 * Joins one Hub to the controller. A background worker connects to its text port (23, or the given
 * port in Remote mode), polls the web status document and the status reply at once and then every
 * 10 seconds, and between polls sends what Submit queued, oldest first, merging every reply into
 * one Snapshot. State is read and written under one lock and no network call is made under it. A
 * lost link is tried again after 5 seconds until Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenteMex
{
    internal sealed class IpeSession
    {
        private readonly ushort id;
        private readonly Snapshot snapshot = new Snapshot();
        /// <summary>
        /// Lines waiting for the worker, oldest first; the flag marks a refresh query, whose reply
        /// goes to the Snapshot instead of Result.
        /// </summary>
        private readonly Queue<KeyValuePair<string, bool>> pending = new Queue<KeyValuePair<string, bool>>();
        private readonly object sync = new object();
        private bool running;
        /// <summary>The open link, null while none is; the driver is online while it is set.</summary>
        private TcpClient client;
        private bool ipeOnline;
        private bool valid;
        private string lastUpdate = "";
        private string result = "";

        internal IpeSession(ushort system, string host, bool remote, ushort port)
        {
            id = system;
            Host = host;
            Remote = remote;
            Port = port;
        }

        internal string Host { get; }
        internal bool Remote { get; }
        internal ushort Port { get; }

        internal bool DriverOnline { get { lock (sync) { return client != null; } } }
        internal bool IpeOnline { get { lock (sync) { return ipeOnline; } } }
        internal bool Valid { get { lock (sync) { return valid; } } }
        internal string LastUpdate { get { lock (sync) { return lastUpdate; } } }
        internal string Result { get { lock (sync) { return result; } } }

        internal void Start()
        {
            lock (sync) { running = true; }
            new Thread(Run) { IsBackground = true, Name = "IPE system " + id }.Start();
        }

        internal void Stop()
        {
            TcpClient link;
            lock (sync)
            {
                running = false;
                link = client;
                client = null;
                ipeOnline = false;
                Monitor.PulseAll(sync);
            }
            // Closing the socket ends a blocked read, so the worker leaves without being waited for.
            if (link != null) { link.Close(); }
        }

        internal string Get(string role, int target, string key)
        {
            return snapshot.Get(role, target, key);
        }

        /// <summary>
        /// Queues a command, or with refresh set the query that re-reads the key given as action;
        /// the worker sends it. False, with the reason in Result, while offline or for a command
        /// that Commands refuses.
        /// </summary>
        internal bool Submit(string role, int target, string action, string arg, bool refresh)
        {
            lock (sync)
            {
                if (!ipeOnline) { result = "Controller offline"; return false; }
                string line;
                try { line = refresh ? Query(role, target, action) : Commands.Build(role, target, action, arg, snapshot.Get); }
                catch (ArgumentException e) { result = e.Message; return false; }
                pending.Enqueue(new KeyValuePair<string, bool>(line, refresh));
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// The query whose reply holds the key: encoder 5 with "source_port_5v" gives "TKA GET ENC
        /// 005 SOURCE PORT 5V", and a controller key under enc. gives the full encoder listing.
        /// </summary>
        private static string Query(string role, int target, string key)
        {
            key = (key ?? "").ToLowerInvariant();
            string device = target.ToString("D3", CultureInfo.InvariantCulture);
            if (role == "Controller")
            {
                if (key == "temperature") { return "TKA GET TEMP"; }
                if (key == "version") { return "TKA GET VERSION"; }
                if (key.StartsWith("enc.", StringComparison.Ordinal)) { return "TKA GET ENC 000 STATUS"; }
                if (key.StartsWith("dec.", StringComparison.Ordinal)) { return "TKA GET DEC 000 STATUS"; }
                if (key.StartsWith("wall.", StringComparison.Ordinal)) { return "TKA GET WALL STATUS"; }
                return "TKA GET STATUS";
            }
            if (role == "Encoder")
            {
                switch (key)
                {
                    case "source": case "edid": case "power": case "source_port_5v": case "source_port_tmds":
                        return "TKA GET ENC " + device + " " + key.Replace('_', ' ').ToUpperInvariant();
                    default: return "TKA GET ENC " + device + " STATUS";
                }
            }
            if (role == "Decoder") { return "TKA GET DEC " + device + " STATUS"; }
            return "TKA GET WALL " + target.ToString(CultureInfo.InvariantCulture) + " STATUS";
        }

        private void Run()
        {
            while (true)
            {
                int port = Remote ? Port : 23;
                TcpClient link = new TcpClient();
                try
                {
                    lock (sync)
                    {
                        if (!running) { return; }
                        result = "Connecting to " + Host + ":" + port;
                    }
                    link.Connect(Host, port);
                    lock (sync)
                    {
                        if (!running) { return; }
                        client = link;
                    }
                    Serve(new IpeReplies(link.GetStream()));
                }
                catch (Exception e)
                {
                    lock (sync) { if (running) { result = e.Message; } }
                }
                finally
                {
                    link.Close();
                    lock (sync)
                    {
                        if (client == link) { client = null; }
                        ipeOnline = valid = false;
                    }
                }
                lock (sync) { if (running) { Monitor.Wait(sync, 5000); } }
            }
        }

        /// <summary>
        /// Polls at once and then every 10 seconds; between polls it sends queued lines, and polls
        /// again as soon as the queue is empty so that a change shows. Returns when stopped.
        /// </summary>
        private void Serve(IpeReplies replies)
        {
            DateTime due = DateTime.MinValue;
            while (true)
            {
                KeyValuePair<string, bool> next = default(KeyValuePair<string, bool>);
                lock (sync)
                {
                    while (running && pending.Count == 0 && DateTime.UtcNow < due)
                    {
                        Monitor.Wait(sync, Math.Max(1, (int)(due - DateTime.UtcNow).TotalMilliseconds));
                    }
                    if (!running) { return; }
                    if (pending.Count > 0) { next = pending.Dequeue(); }
                }
                if (next.Key == null)
                {
                    Poll(replies);
                    due = DateTime.UtcNow.AddSeconds(10);
                    continue;
                }
                string reply = replies.Exchange(next.Key);
                lock (sync) { ipeOnline = true; }
                if (next.Value) { Feed(next.Key, reply); }
                else { lock (sync) { result = Answer(reply); } }
                lock (sync) { if (pending.Count == 0) { due = DateTime.MinValue; } }
            }
        }

        private void Poll(IpeReplies replies)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://" + Host + "/MXSTA");
            request.Timeout = request.ReadWriteTimeout = 30000;
            string body;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
            }
            bool fed = Feed("MXSTA", body);
            string status = replies.Exchange("TKA GET STATUS");
            lock (sync) { ipeOnline = true; }
            fed = Feed("TKA GET STATUS", status) && fed;
            lock (sync)
            {
                if (fed && !valid) { result = "Online"; }
                valid = fed;
                if (fed) { lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
            }
        }

        /// <summary>
        /// A reply that the Snapshot rejects puts its message in Result and keeps the link.
        /// </summary>
        private bool Feed(string query, string reply)
        {
            try { snapshot.Feed(query, reply); return true; }
            catch (FormatException e) { lock (sync) { result = e.Message; } return false; }
        }

        /// <summary>
        /// The reply's last line, or its [ERROR] line when it holds one.
        /// </summary>
        private static string Answer(string reply)
        {
            string[] lines = reply.Split('\r', '\n').Select(s => s.Trim()).Where(s => s != "").ToArray();
            string error = lines.FirstOrDefault(s => s.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase));
            return error ?? lines[lines.Length - 1];
        }
    }
}
