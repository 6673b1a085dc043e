/*
 * Checks Commands.Build on its own, with no network. A fixed status table answers its lookups.
 * Accepted actions must yield the exact protocol line, and refused ones must throw an
 * ArgumentException with the exact message. The table decides which models, devices, walls and
 * windows count as present, so several refusals follow from what it leaves out.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FenteMex.Tests
{
    public class CommandsTests
    {
        /// <summary>
        /// Keys are role, id and field joined by spaces. Encoder 3, Wall 2 and window 3 have no
        /// entries at all, and window 2 is listed as absent ("0").
        /// </summary>
        private static readonly Dictionary<string, string> Status = new Dictionary<string, string>
        {
            ["Encoder 1 ol"] = "1", ["Encoder 1 model"] = "IPE-245UDB-STZ",
            ["Encoder 2 ol"] = "1", ["Encoder 2 model"] = "IPE-200U-TX-W",
            ["Encoder 4 ol"] = "1", ["Encoder 4 model"] = "IPE-200UD-TZ",
            ["Decoder 7 ol"] = "1", ["Decoder 7 model"] = "IPE-200UD-TZ",
            ["Wall 1 exists"] = "1", ["Wall 1 cfgsel"] = "1", ["Wall 1 preset.1.exists"] = "1",
            ["Wall 1 win.1.exists"] = "1", ["Wall 1 win.2.exists"] = "0", ["Wall 1 canvas.width"] = "1920", ["Wall 1 canvas.height"] = "1080",
        };

        /// <summary>
        /// Adapts the table to the getter Commands.Build takes. ("Encoder", 1, "model") looks up
        /// "Encoder 1 model" and yields "IPE-245UDB-STZ"; a key not in the table yields null.
        /// </summary>
        private static string Build(string role, int target, string action, string arg)
        {
            return Commands.Build(role, target, action, arg, (objectRole, id, field) =>
            {
                string value;
                return Status.TryGetValue(objectRole + " " + id + " " + field, out value) ? value : null;
            });
        }

        /// <summary>
        /// The same argument can map differently by model: "hdmi2" on encoder 1 stays HDMI2, while
        /// "2" on encoder 2 becomes HDMI. The EDID code 5 is padded to two digits.
        /// </summary>
        [Theory]
        [InlineData("Controller", 0, "RS232_BAUD", "2", "TKA SET RS232BAUDRATE 2")]
        [InlineData("Encoder", 1, "source", "hdmi2", "TKA SET ENC 001 SOURCE HDMI2")]
        [InlineData("Encoder", 2, "source", "2", "TKA SET ENC 002 SOURCE HDMI")]
        [InlineData("Encoder", 1, "edid_default", "5", "TKA SET ENC 001 EDID DEFAULT 05")]
        [InlineData("Wall", 1, "window_create", "2 0 0 1920 1080", "TKA SET WALL 1 PRESET 1 WND 2 CREATE 0 0 1920 1080")]
        public void BuildsTheListedForms(string role, int target, string action, string arg, string line)
        {
            Assert.Equal(line, Build(role, target, action, arg));
        }

        /// <summary>
        /// Several reasons follow from the table. Encoder 3 has no entry, so route_all 3 fails.
        /// Wall 2 has no exists key. Window 1 exists, so it can't be created again. Encoder 2's
        /// model is not the one port grouping needs.
        /// </summary>
        [Theory]
        [InlineData("Decoder", 7, "volume", "101", "Expected an integer in 0..100")]
        [InlineData("Controller", 0, "rs232_baud", "1200", "Unsupported baud rate")]
        [InlineData("Decoder", 7, "osd_color", "grey", "Choose BLACK, WHITE")]
        [InlineData("Decoder", 7, "edid_default", "5", "Unknown endpoint action")]
        [InlineData("Encoder", 1, "edid_default", "8", "Supported EDID codes are 00..07, 101 and 102")]
        [InlineData("Encoder", 4, "reboot", "", "Unverified model for this endpoint role")]
        [InlineData("Encoder", 2, "source_group", "1", "Source port grouping requires IPE-245UDB-STZ")]
        [InlineData("Encoder", 2, "source", "3", "Expected an integer in 1..2")]
        [InlineData("Decoder", 7, "route_all", "3", "Encoder source or destination offline or unknown")]
        [InlineData("Encoder", 1, "edid_copy", "0", "Expected an integer in 1..199")]
        [InlineData("Wall", 2, "preset_recall", "1", "Wall absent or inventory unavailable")]
        [InlineData("Wall", 1, "window_create", "1 0 0 10 10", "Window occupied or unavailable")]
        [InlineData("Wall", 1, "audio_sources", "1 2 1 2 1 2 1 2 1", "Expected one to eight encoder IDs")]
        [InlineData("Controller", 0, "reboot", "now", "This action takes no arguments")]
        [InlineData("Controller", 0, "matrix_add", "1 2", "Expected 3 space-separated arguments")]
        [InlineData("Controller", 0, "matrix_name", "1 Seventeen chars!!", "Use a name of 1 to 16 printable ASCII characters")]
        [InlineData("Decoder", 7, "guest_hex", "0a f", "Use space-separated groups of 2 hexadecimal digits")]
        [InlineData("Decoder", 7, "guest_serial", "on 9600 9N1", "Use 5..8 data bits, n/o/e parity and 1..2 stop bits (e.g. 8n1)")]
        [InlineData("Museum", 1, "reboot", "", "Unknown module role")]
        public void RefusesWhatTheRulesForbid(string role, int target, string action, string arg, string reason)
        {
            // Assert.Throws demands exactly ArgumentException, not a subclass, and returns it so
            // its message can be compared.
            Assert.Equal(reason, Assert.Throws<ArgumentException>(() => Build(role, target, action, arg)).Message);
        }

        [Fact]
        public void RefusesArgumentsOver2048Characters()
        {
            // 2049 is one character over the limit named in the message.
            Assert.Equal("Arguments exceed 2048 characters", Assert.Throws<ArgumentException>(() => Build("Decoder", 7, "serial_ascii", new string('a', 2049))).Message);
        }
    }
}
