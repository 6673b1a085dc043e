/*
 * Does the host's part for one IpeModule: reads commands from standard input, a line each, calls
 * the member named and prints what it returns, until input ends.
 */
using System;
using System.Globalization;
using FenteMex;

namespace FenteMex.Example
{
    internal static class Program
    {
        /// <summary>
        /// Printed for an unknown command and whenever a line's arguments are missing, are not
        /// numbers, or fall outside the ushort range.
        /// </summary>
        private const string Usage = "bind <system> <role 0-3> <device> | start <address> <remote> <port> | stop | state | " +
            "read|number|known|on|pages <key> | page <key> <n> | changed <output> <value> | request <key> | send <action> <arguments>";

        private static void Main()
        {
            // One module serves every line, so a bind or start stays in force for the commands
            // that follow it.
            var module = new IpeModule();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The value and the arguments are the rest of the line as typed, spaces kept.
                string[] words = line.TrimStart().Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : "";
                string[] args = rest.Split(' ');
                // tail drops the first argument and the single space after it but keeps the rest
                // as typed. For "send serial_ascii a  b", rest is "serial_ascii a  b", args[0] is
                // "serial_ascii" and tail is "a  b". When rest is a single word, tail is empty.
                string tail = rest.Length > args[0].Length ? rest.Substring(args[0].Length + 1) : "";
                try
                {
                    // Commands are matched case-sensitively. An empty line gives words[0] as ""
                    // and falls to the usage text.
                    switch (words[0])
                    {
                        case "bind": module.Bind(Number(args[0]), Number(args[1]), Number(args[2])); break;
                        case "start": module.Start(args[0], Number(args[1]), Number(args[2])); break;
                        case "stop": module.Stop(); break;
                        case "state":
                            Console.WriteLine("DriverOnline " + module.DriverOnline + ", IpeOnline " + module.IpeOnline + ", Valid " + module.Valid +
                                ", LastUpdate \"" + module.LastUpdate + "\", Result \"" + module.Result + "\"");
                            break;
                        case "read": Console.WriteLine(module.Read(rest)); break;
                        case "number": Console.WriteLine(module.Number(rest)); break;
                        case "known": Console.WriteLine(module.Known(rest)); break;
                        case "on": Console.WriteLine(module.On(rest)); break;
                        case "pages": Console.WriteLine(module.Pages(rest)); break;
                        // page and changed take only the first word as the key or output name.
                        // read, number, known, on, pages and request pass the whole rest, spaces
                        // included.
                        case "page": Console.WriteLine(module.Page(args[0], Number(args[1]))); break;
                        case "changed": Console.WriteLine(module.Changed(args[0], tail)); break;
                        case "request": Console.WriteLine(module.Request(rest)); break;
                        case "send": Console.WriteLine(module.Send(args[0], tail)); break;
                        default: Console.WriteLine(Usage); break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
                {
                    // A missing argument (an index past args), a non-numeric one, or one above
                    // 65535 or below 0 ends up here. Other exceptions are not caught.
                    Console.WriteLine(Usage);
                }
            }
        }

        /// <summary>
        /// Accepts 0..65535. "70000" or "-1" throws OverflowException and "x" throws
        /// FormatException; Main turns both into the usage text.
        /// </summary>
        private static ushort Number(string text)
        {
            return ushort.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
