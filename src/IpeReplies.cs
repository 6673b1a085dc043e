/*
 * Sends a single-line ASCII command over a network stream and collects text until a prompt appears
 * at a line start, returning only a block whose first line repeats the command. The text buffer
 * outlives each call, so anything read after a matched prompt waits for the next Exchange. One 30
 * s budget covers all reads, including those spent on discarded blocks.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace FenteMex {
sealed class IpeReplies
{
    readonly NetworkStream stream;
    const string Prompt = "IPE-300C>";
    readonly byte[] chunk = new byte[8192];
    readonly StringBuilder buffer = new StringBuilder();
    internal IpeReplies(NetworkStream s) { stream = s; }

    // Sends one command and reads the reply that belongs to it, within 30 s in total.
    // There is no re-send. Returns the reply that is ours or throws, and never another
    // command's reply.
    internal string Exchange(string command) {
        // Without a line break or NUL the command stays on one line, so it can be compared with
        // the reply's first line.
        if (string.IsNullOrEmpty(command) || command.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) throw new IOException("Invalid command");
        byte[] c = Encoding.ASCII.GetBytes(command + "\r\n");
        stream.Write(c, 0, c.Length);
        var sw = Stopwatch.StartNew();
        int scan = 0;
        while (sw.ElapsedMilliseconds < 30000) {
            // A reply ends with the prompt. The prompt only counts when it comes at the
            // beginning of a line. A reply whose first line is not our command belongs to
            // another command and is dropped.
            while (scan + Prompt.Length <= buffer.Length) {
                bool atLineStart = scan == 0 || buffer[scan - 1] == '\n' || buffer[scan - 1] == '\r';
                if (atLineStart && buffer[scan] == 'I') {
                    int j = 1;
                    while (j < Prompt.Length && buffer[scan + j] == Prompt[j]) j++;
                    if (j == Prompt.Length) {
                        // The reply is the text before the prompt with leading whitespace trimmed,
                        // so "\r\nSTATUS\r\nOK\r\n" becomes "STATUS\r\nOK\r\n".
                        string reply = buffer.ToString(0, scan).TrimStart(' ', '\r', '\n', '\t');
                        buffer.Remove(0, scan + Prompt.Length);
                        scan = 0;
                        int end = reply.IndexOfAny(new char[] { '\r', '\n' });
                        // A reply with no line break never matches and is dropped.
                        if (end >= 0 && reply.Substring(0, end) == command) return reply;
                        continue;
                    }
                }
                scan++;
            }
            // Each read gets only the time left, so after 29990 ms it gets 10 ms, and never less
            // than 1 ms.
            stream.ReadTimeout = Math.Max(1, 30000 - (int)sw.ElapsedMilliseconds);
            int n = stream.Read(chunk, 0, chunk.Length);
            if (n <= 0) throw new EndOfStreamException("Controller closed the socket");
            // This is checked before appending, so buffered text stays within 1 MiB.
            if (buffer.Length + n > 1024 * 1024) throw new IOException("Controller reply exceeds 1 MiB");
            buffer.Append(Encoding.ASCII.GetString(chunk, 0, n));
        }
        throw new IOException("Controller response timeout");
    }
}
}
