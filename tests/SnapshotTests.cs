/*
 * Feeds controller replies into a Snapshot and reads the parsed values back with Get(role, id,
 * key). Each Feed pairs a query with its raw reply. A rejected reply throws FormatException, and
 * later replies update or prune what earlier ones stored. Get answers in strings: "1" or "0" for
 * yes or no, and an empty string where the snapshot cannot tell yet.
 */
using System;
using System.Linq;
using Xunit;

namespace FenteMex.Tests
{
    public class SnapshotTests
    {
        /// <summary>
        /// Encoders 1 and 2 are both online and only encoder 1 has a model, there are no decoders,
        /// and wall 1 is on preset 1 of two presets, where preset 1 holds window 4.
        /// </summary>
        private const string Web = "{\"in\":[{\"id\":1,\"ol\":1,\"model\":\"IPE-200U-TX-W\"},{\"id\":2,\"ol\":1}],\"out\":[],\"vw\":[{\"id\":1,\"cfgsel\":1," +
            "\"cfg\":[{\"id\":1,\"name\":\"A\",\"windows\":[{\"id\":4,\"fr\":1}]},{\"id\":2,\"name\":\"B\",\"windows\":[]}]}]}";
        /// <summary>
        /// Wall 2 is three columns by two rows, and its output row 5 --- 6 reads as outarr 5,0,6.
        /// </summary>
        private const string Walls = "Video Wall Information\r\nVW Col Row CfgSel Name\r\n2 3 2 1 Lobby\r\nOutID\r\n5 --- 6\r\nCFG Name\r\n1 Day";

        /// <summary>
        /// Feeds query and reply pairs in order, so each reply acts on what earlier ones stored.
        /// </summary>
        private static Snapshot Fed(params string[] replies)
        {
            var snapshot = new Snapshot();
            for (int i = 0; i < replies.Length; i += 2) { snapshot.Feed(replies[i], replies[i + 1]); }
            return snapshot;
        }

        /// <summary>Each reply kind, accepted with the value it yields or (null) rejected.</summary>
        [Theory]
        [InlineData("MXSTA", Web, "Wall", 1, "preset.count", "2")]
        [InlineData("MXSTA", "{\"in\":[],\"vw\":[]}", "", 0, "", null)]
        [InlineData("MXSTA", "{\"in\":[{\"id\":1},{\"id\":1}],\"out\":[],\"vw\":[]}", "", 0, "", null)]
        [InlineData("MXSTA", "{not json", "", 0, "", null)]
        [InlineData("TKA GET VERSION", "TKA GET VERSION\r\nFW Version: 2.12.0", "Controller", 0, "version", "2.12.0")]
        [InlineData("TKA GET VERSION", "Version unknown", "", 0, "", null)]
        [InlineData("TKA GET TEMP", "Temperature:\r\n38.5", "Controller", 0, "temperature", "38.5")]
        [InlineData("TKA GET TEMP", "38\r\n39", "", 0, "", null)]
        [InlineData("TKA GET TEMP", "TKA GET VERSION\r\n38", "", 0, "", null)]
        [InlineData("TKA GET STATUS", "Status Information\r\nIn EDID\r\n3 05 10.0.0.3 On / Off\r\nOut FromIn\r\nPower IR Baud\r\nOn Off 9600", "Encoder", 3, "sig", "0")]
        [InlineData("TKA GET STATUS", "Status Information\r\nIn EDID\r\n3 05 10.0.0.300 On / On\r\nOut FromIn", "", 0, "", null)]
        [InlineData("TKA GET STATUS", "Status Information\r\nOut FromIn\r\n[ERROR] Busy", "", 0, "", null)]
        [InlineData("TKA GET ENC 003 STATUS", "Input Information\r\nIn Net Sig Ver EDID Res Name\r\n3 On On 1.0 05 1080p Lobby PC\r\n>>Video Type\r\nModel IPE-200U-T-W", "Encoder", 3, "model", "IPE-200U-T-W")]
        [InlineData("TKA GET ENC 003 STATUS", "Input Information\r\nIn Net Sig Ver EDID Res Name\r\n4 On On 1.0 05 1080p Other", "", 0, "", null)]
        [InlineData("TKA GET DEC 004 STATUS", "Output Information\r\nOut Net HPD Ver Mode Res Name\r\n4 On On 1.0 VIDEO 16 Screen\r\n>>Audio Output\r\nVolume 35", "Decoder", 4, "volume", "35")]
        [InlineData("TKA GET DEC 000 STATUS", "Output Information\r\nNone", "Controller", 0, "dec.count", "0")]
        [InlineData("TKA GET WALL STATUS", Walls, "Wall", 2, "outarr", "5,0,6")]
        [InlineData("TKA GET WALL 3 STATUS", Walls, "", 0, "", null)]
        [InlineData("TKA GET ENC 003 SOURCE", "[SUCCESS] Encoder 3 SOURCE: USB-C In 1 (Host 3).", "Encoder", 3, "source", "USBC")]
        [InlineData("TKA GET ENC 003 SOURCE", "[SUCCESS] Encoder 3 SOURCE: VGA.", "", 0, "", null)]
        [InlineData("TKA GET ENC 003 SOURCE PORT 5V", "[SUCCESS] Encoder 3 SOURCE PORT 5V: 1, 0, 1, 1", "Encoder", 3, "port.4.5v", "1")]
        [InlineData("TKA GET ENC 003 SOURCE PORT 5V", "[SUCCESS] Encoder 3 SOURCE PORT 5V: 1,0", "", 0, "", null)]
        public void ParsesEachReplyKind(string query, string body, string role, int id, string key, string value)
        {
            // Null expects rejection. The rejected replies include JSON that lacks out or repeats
            // an input id, a temperature after another command's echo, 300 in an address, a row
            // for the wrong encoder or wall, the source VGA, and two 5V values where four are
            // accepted.
            if (value == null) { Assert.Throws<FormatException>(() => Fed(query, body)); }
            else { Assert.Equal(value, Fed(query, body).Get(role, id, key)); }
        }

        [Fact]
        public void ALaterFullListingPrunesDevicesItLacks()
        {
            // The full listing names only encoder 1, so the count drops to 1 and encoder 2 becomes
            // known absent, while encoder 1 keeps the model the web document gave.
            Snapshot snapshot = Fed("MXSTA", Web, "TKA GET ENC 000 STATUS", "Input Information\r\nIn Net Sig Ver EDID Res Name\r\n1 On On 1.0 05 1080p One");
            Assert.Equal("1", snapshot.Get("Controller", 0, "enc.count"));
            Assert.Equal("0", snapshot.Get("Encoder", 2, "exists"));
            Assert.Equal("IPE-200U-TX-W", snapshot.Get("Encoder", 1, "model"));
        }

        [Fact]
        public void AWallChangingPresetDropsTheOldPresetsWindows()
        {
            // Wall 1 moves to preset 2. Window 4 belonged to preset 1, so its exists value and the
            // window count become unknown, not 0.
            Snapshot snapshot = Fed("MXSTA", Web, "TKA GET WALL STATUS", "Video Wall Information\r\nVW Col Row CfgSel Name\r\n1 1 1 2 Wall\r\nCFG Name\r\n1 A\r\n2 B");
            Assert.Equal("B", snapshot.Get("Wall", 1, "preset.name"));
            Assert.Equal("", snapshot.Get("Wall", 1, "win.4.exists"));
            Assert.Equal("", snapshot.Get("Wall", 1, "window.count"));
        }

        [Fact]
        public void TheStatusReplyDecidesEncoderOnlineState()
        {
            // Encoder 1 reads Off before the slash and so goes offline. Encoder 2 is missing from
            // the status rows and becomes unknown, which gives 0 online, 1 offline, 1 unknown and
            // countsvalid 0.
            Snapshot snapshot = Fed("MXSTA", Web, "TKA GET STATUS", "Status Information\r\nIn EDID\r\n1 05 10.0.0.1 Off / On\r\nOut FromIn");
            Assert.Equal("0", snapshot.Get("Encoder", 1, "ol"));
            Assert.Equal("", snapshot.Get("Encoder", 2, "ol"));
            Assert.Equal(new[] { "0", "1", "1", "0" }, new[] { "online", "offline", "unknown", "countsvalid" }.Select(k => snapshot.Get("Controller", 0, "enc." + k)));
        }

        [Fact]
        public void AnswersExistsOnlyOnceAListIsKnown()
        {
            var snapshot = new Snapshot();
            Assert.Equal("", snapshot.Get("Encoder", 9, "exists"));
            snapshot.Feed("MXSTA", Web);
            Assert.Equal(new[] { "1", "0" }, new[] { snapshot.Get("Encoder", 1, "exists"), snapshot.Get("Encoder", 9, "exists") });
            // The zero-padded id 09 is not recognized.
            Assert.Equal(new[] { "1", "0", "" }, new[] { snapshot.Get("Wall", 1, "preset.2.exists"), snapshot.Get("Wall", 1, "preset.9.exists"), snapshot.Get("Wall", 1, "preset.09.exists") });
            Assert.Equal(new[] { "1", "0" }, new[] { snapshot.Get("Wall", 1, "win.4.exists"), snapshot.Get("Wall", 1, "win.5.exists") });
            // No matrix list was fed, so matrix ids stay unanswered.
            Assert.Equal("", snapshot.Get("Controller", 0, "matrix.1.exists"));
        }
    }
}
