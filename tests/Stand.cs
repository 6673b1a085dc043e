using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenteMex.Tests
{
    [CollectionDefinition("Stand")]
    public class StandCollection : ICollectionFixture<Stand> { }

    /// <summary>
    /// Starts the controller's stand-in once for the run, on a copy of its status file, and a
    /// controller link on system 1 that the job tests share.
    /// </summary>
    public sealed class Stand : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        internal readonly string StatusFile = Path.Combine(Path.GetTempPath(), "ipe-status-" + Guid.NewGuid().ToString("N") + ".json");
        internal readonly IpeModule Controller = Bound(1, 0, 0);
        private readonly List<string> printed = new List<string>();
        private readonly Process process;

        public Stand()
        {
            File.Copy(Path.Combine(Folder, "status.json"), StatusFile);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "IpeController.exe") + "\" \"" + StatusFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (printed) { printed.Add(e.Data); } } };
            process.BeginOutputReadLine();
            Until(() => Count > 0);
            Controller.Start("127.0.0.1", 0, 0);
            Until(() => Controller.Valid == 1);
        }

        internal int Count { get { lock (printed) { return printed.Count; } } }

        /// <summary>The lines the stand-in was sent since the count given.</summary>
        internal string[] Since(int count) { lock (printed) { return printed.Skip(count).ToArray(); } }

        internal static IpeModule Bound(ushort system, ushort role, ushort device)
        {
            var module = new IpeModule();
            module.Bind(system, role, device);
            return module;
        }

        internal static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition()) { if (clock.ElapsedMilliseconds > milliseconds) { return false; } Thread.Sleep(20); }
            return true;
        }

        /// <summary>
        /// Sends an action and checks that its command line reached the stand-in and that Result
        /// holds the stand-in's answer.
        /// </summary>
        internal void Sends(IpeModule module, string action, string arguments, string line)
        {
            int before = Count;
            Assert.Equal(1, module.Send(action, arguments));
            Assert.True(Until(() => Since(before).Contains(line)), action + " did not reach the controller as " + line);
            Assert.True(Until(() => module.Result == "[SUCCESS] " + line), module.Result);
        }

        internal static void Refuses(IpeModule module, string action, string arguments, string reason)
        {
            Assert.Equal(0, module.Send(action, arguments));
            Assert.Equal(reason, module.Result);
        }

        /// <summary>
        /// Runs a body while the status file holds the edited text, then restores it and has the
        /// shared link read it again.
        /// </summary>
        internal void WithStatus(Func<string, string> edit, Action body)
        {
            string original = File.ReadAllText(StatusFile), version = Controller.Read("version");
            Write(edit(original));
            try { body(); }
            finally
            {
                Write(original);
                Controller.Request("version");
                Until(() => Controller.Read("version") == version && Controller.Read("sys.softver") == version);
            }
        }

        /// <summary>Replaces the status file in one step, so the stand-in never reads it half written.</summary>
        private void Write(string text)
        {
            File.WriteAllText(StatusFile + ".new", text);
            File.Replace(StatusFile + ".new", StatusFile, null);
        }

        public void Dispose()
        {
            Controller.Stop();
            process.Kill();
            File.Delete(StatusFile);
        }
    }

    /// <summary>
    /// A test-only controller peer on loopback, for replies the stand-in never gives: it writes
    /// the prompt on connect, then answers each line with the raw text that the function makes,
    /// and closes the link where that is null.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();

        internal Peer(Func<string, string> answer)
        {
            listener.Start();
            new Thread(() => Accept(answer)) { IsBackground = true }.Start();
        }

        internal ushort Port => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        internal int Connections { get { lock (clients) { return clients.Count; } } }

        /// <summary>A controller that answers the status query with an empty status and anything else with the text given.</summary>
        internal static string Controller(string line, string other)
        {
            return line + "\r\n" + (line == "TKA GET STATUS" ? "Status Information\r\nOut FromIn" : other) + "\r\nIPE-300C>";
        }

        private void Accept(Func<string, string> answer)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (clients) { clients.Add(client); }
                new Thread(() => Talk(client, answer)) { IsBackground = true }.Start();
            }
        }

        private static void Talk(TcpClient client, Func<string, string> answer)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                byte[] prompt = Encoding.ASCII.GetBytes("IPE-300C>");
                stream.Write(prompt, 0, prompt.Length);
                string line, text;
                while ((line = reader.ReadLine()) != null && (text = answer(line)) != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception) { }
            finally { client.Close(); }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients) { foreach (TcpClient client in clients) { client.Close(); } }
        }
    }
}
