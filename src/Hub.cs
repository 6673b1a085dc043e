/*
 * Keeps one Hub per system number and forwards status reads, value reads, commands and refreshes
 * to its current IpeSession under a per-hub lock. Start replaces the session only when host, mode
 * or port change; bad input leaves no session and puts an error in Result. Without a session,
 * reads return empty or false and status falls back to stored stop text.
 */
using System;
using System.Collections.Generic;

namespace FenteMex
{
    /// <summary>一つの外部システム（connection）に 1 対 1 で結び付く Hub。</summary>
    internal sealed class Hub
    {
        /// <summary>
        /// Shared by all callers and guarded by locking on itself in For, so concurrent calls for
        /// one number get the same instance.
        /// </summary>
        static readonly Dictionary<ushort, Hub> Registry = new Dictionary<ushort, Hub>();
        private readonly ushort id;
        private IpeSession session;
        private readonly object sync = new object();

        private string stoppedResult = "Stopped";
        /// <summary>
        /// Keeps the session's last update captured by Stop, so LastUpdate still reports it after
        /// the session is gone; Start clears it.
        /// </summary>
        private string stoppedUpdate = "";

        private Hub(ushort system) { id = system; }

        /// <summary>connection 番号から唯一の Hub を得る。</summary>
        internal static Hub For(ushort system)
        {
            lock (Registry)
            {
                Hub h;
                if (!Registry.TryGetValue(system, out h)) { Registry[system] = h = new Hub(system); }
                return h;
            }
        }

        /// <summary>外部システムとのセッションを開始する。</summary>
        internal void Start(string host, ushort remote, ushort linkPort)
        {
            host = (host ?? "").Trim();
            lock (sync)
            {
                // Unchanged host, mode and port keep the running session, so repeated Start calls
                // don't restart the link; any nonzero remote means Remote mode.
                if (session != null && session.Host == host && session.Remote == (remote != 0) && session.Port == linkPort) { return; }
                if (session != null) { session.Stop(); }
                session = null;
                stoppedUpdate = "";
                UriHostNameType hostKind = Uri.CheckHostName(host);
                bool badHost = hostKind != UriHostNameType.IPv4 && hostKind != UriHostNameType.Dns;
                // Only IPv4 or DNS host names pass, and Remote mode also needs a port: remote=1
                // with linkPort=0 leaves no session.
                if (badHost || (remote != 0 && linkPort == 0))
                {
                    stoppedResult = "Enter an IPv4 address or hostname and a remote link port when using Remote mode";
                    return;
                }
                session = new IpeSession(id, host, remote != 0, linkPort);
                session.Start();
            }
        }

        internal void Stop()
        {
            lock (sync)
            {
                if (session != null) { stoppedUpdate = session.LastUpdate; session.Stop(); }
                session = null;
                stoppedResult = "Stopped";
            }
        }

        internal bool DriverOnline { get { lock (sync) { return session != null && session.DriverOnline; } } }
        internal bool IpeOnline { get { lock (sync) { return session != null && session.IpeOnline; } } }
        internal bool Valid { get { lock (sync) { return session != null && session.Valid; } } }
        internal string LastUpdate { get { lock (sync) { return session == null ? stoppedUpdate : session.LastUpdate; } } }
        internal string Result { get { lock (sync) { return session == null ? stoppedResult : session.Result; } } }

        internal string Get(string role, int target, string key)
        {
            lock (sync) { return session == null ? "" : session.Get(role, target, key); }
        }

        internal bool Command(string role, int target, string action, string arg)
        {
            lock (sync) { return session != null && session.Submit(role, target, action, arg, false); }
        }

        internal bool Refresh(string role, int target, string key)
        {
            // Reuses Submit with the key as the action, an empty argument and the flag set to
            // true; false when no session exists.
            lock (sync) { return session != null && session.Submit(role, target, key, "", true); }
        }
    }
}
