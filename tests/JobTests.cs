/*
 * Runs IpeModule end to end against the controller the shared Stand fixture provides. Tests bind
 * modules with Stand.Bound, read keys parsed from the controller's status, and check either the
 * exact line each Send produces (stand.Sends) or the refusal text (Stand.Refuses). Lines the
 * controller received are compared by taking stand.Count first and stand.Since afterwards, with
 * the periodic "TKA GET STATUS" polls filtered out. Systems 2 and 3 are started and stopped inside
 * their own tests, apart from system 1, which most tests read.
 */
using System;
using System.Linq;
using Xunit;

namespace FenteMex.Tests
{
    /// <summary>One test for each job of the jobs list, through IpeModule and the stand-in.</summary>
    [Collection("Stand")]
    public class JobTests
    {
        private readonly Stand stand;

        /// <summary>
        /// xUnit passes in the fixture shared by the "Stand" collection, and test classes in one
        /// collection don't run in parallel.
        /// </summary>
        public JobTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void LinksToTheControllerAndStops()
        {
            // Role 0 binds the controller itself with device 0. The other tests use role 1 for
            // encoders, 2 for decoders and 3 for walls.
            IpeModule module = Stand.Bound(2, 0, 0);
            // Here the second argument is 0. The later call with 1 and port 0 is refused with the
            // Remote-mode message, so that argument selects Remote mode, which needs a port.
            module.Start("127.0.0.1", 0, 0);
            // Valid becomes 1 only after a complete poll, so the test waits for it and shows
            // Result if the wait fails.
            Assert.True(Stand.Until(() => module.Valid == 1), module.Result);
            Assert.Equal(new[] { 1, 1, 1 }, new int[] { module.DriverOnline, module.IpeOnline, module.Valid });
            Assert.Equal("Online", module.Result);
            string update = module.LastUpdate;
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", update);
            module.Stop();
            // Stop clears all three flags together and leaves LastUpdate alone, so the time of the
            // last good poll stays readable.
            Assert.Equal(new[] { 0, 0, 0 }, new int[] { module.DriverOnline, module.IpeOnline, module.Valid });
            Assert.Equal("Stopped", module.Result);
            Assert.Equal(update, module.LastUpdate);

            module.Start("127.0.0.1", 0, 0);
            Assert.True(Stand.Until(() => module.Valid == 1), module.Result);
            // An invalid host name is refused before any link is made, leaving DriverOnline at 0
            // and the reason in Result.
            module.Start("no such host!", 0, 0);
            Assert.Equal(0, module.DriverOnline);
            Assert.Equal("Enter an IPv4 address or hostname and a remote link port when using Remote mode", module.Result);
            module.Start("127.0.0.1", 1, 0);
            Assert.Equal(0, module.DriverOnline);
            Assert.StartsWith("Enter an IPv4 address", module.Result);
        }

        /// <summary>
        /// System 0, role 4 (outside 0..3) and encoder 0 all fail to bind. An unbound module reads
        /// empty text, and Send returns 0.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0)]
        [InlineData(1, 4, 1)]
        [InlineData(1, 1, 0)]
        public void UnboundModuleReadsAndSendsNothing(ushort system, ushort role, ushort device)
        {
            IpeModule module = Stand.Bound(system, role, device);
            Assert.Equal("Unbound system or target", module.Result);
            Assert.Equal("", module.Read("version"));
            Assert.Equal(0, module.Send("reboot", ""));
        }

        [Fact]
        public void ReadsTheControllersStatus()
        {
            // No Start is called here, so these readings come from the session system 1 already
            // has in the fixture.
            IpeModule module = Stand.Bound(1, 0, 0);
            Assert.Equal("2.11.03", module.Read("version"));
            Assert.Equal("IPE-300C", module.Read("sys.devname"));
            Assert.Equal("169.254.0.1", module.Read("net.vip"));
            Assert.Equal("115200", module.Read("baud"));
            Assert.Equal(1, module.On("power"));
            Assert.Equal(2, module.Number("enc.count"));
            Assert.Equal("1,2", module.Read("dec.ids"));
            Assert.Equal(2, module.Number("enc.online"));
            Assert.Equal(0, module.Number("dec.offline"));
            // The second line of enc.list is encoder 002: id, name, model, state and IP joined by
            // " | ".
            Assert.Equal("002 | Camera | IPE-200U-TX-W | Online | 169.254.10.12", module.Read("enc.list").Split('\n')[1]);
            Assert.Equal("1 | Front Wall | 2x1 | Preset 1", module.Read("wall.list"));
            // Each matrix preset is one line holding its id, name and routing pairs; lines are
            // joined by \n.
            Assert.Equal("1 | Lecture | 1=1,2=1\n2 | Camera | 1=2,2=2", module.Read("matrix.list"));
            Assert.Equal(1, module.Known("matrix.2.exists"));
            // report is made of key=value lines, so a single line can be matched whole.
            Assert.Contains("net.telnet=23", module.Read("report").Split('\n'));
        }

        [Fact]
        public void ReadsAnEncoderAndADecoder()
        {
            IpeModule encoder = Stand.Bound(1, 1, 1);
            Assert.Equal(1, encoder.On("ol"));
            Assert.Equal("IPE-245UDB-STZ", encoder.Read("model"));
            Assert.Equal("Lectern PC", encoder.Read("name"));
            Assert.Equal("169.254.10.11", encoder.Read("ip"));
            Assert.Equal("1", encoder.Read("port.3.5v"));
            Assert.Equal("4.2.1.3", encoder.Read("dante_ver"));
            // Encoder 2 reports no Dante data, so dante_ver reads empty rather than failing.
            Assert.Equal("", Stand.Bound(1, 1, 2).Read("dante_ver"));
            IpeModule decoder = Stand.Bound(1, 2, 2);
            Assert.Equal("2", decoder.Read("route.all"));
            Assert.Equal(25, decoder.Number("volume"));
            Assert.Contains("name=Confidence", decoder.Read("report").Split('\n'));
        }

        [Fact]
        public void ReadsTheWallsActivePreset()
        {
            IpeModule wall = Stand.Bound(1, 3, 1);
            Assert.Equal("Front Wall", wall.Read("name"));
            Assert.Equal(new[] { "2", "1", "1" }, new[] { wall.Read("col"), wall.Read("row"), wall.Read("cfgsel") });
            Assert.Equal(2, wall.Number("preset.count"));
            Assert.Equal("1 | Split\n2 | Full", wall.Read("preset.list"));
            Assert.Equal("Split", wall.Read("preset.name"));
            Assert.Equal(new[] { "1", "0" }, new[] { wall.Read("preset.2.exists"), wall.Read("preset.3.exists") });
            // Window 2 starts at x 1920, exactly where the 1920-wide window 1 ends, on the
            // 3840-wide canvas checked below.
            Assert.Equal(new[] { "1920", "1920", "2" }, new[] { wall.Read("win.1.width"), wall.Read("win.2.posx"), wall.Read("win.2.source") });
            Assert.Equal(new[] { "0", "2" }, new[] { wall.Read("win.3.exists"), wall.Read("window.count") });
            Assert.Equal(new[] { "3840", "1080" }, new[] { wall.Read("canvas.width"), wall.Read("canvas.height") });
            Assert.Equal("1,2", wall.Read("outarr"));
        }

        [Fact]
        public void RefreshesAKeyOnDemand()
        {
            // The count taken first lets Since return only the lines this test caused.
            int before = stand.Count;
            IpeModule controller = Stand.Bound(1, 0, 0), encoder = Stand.Bound(1, 1, 1);
            // input is empty before the source query below is answered, even though status polls
            // have already run.
            Assert.Equal("", encoder.Read("input"));
            Assert.Equal(1, controller.Request("temperature"));
            Assert.Equal(1, encoder.Request("source"));
            // Request only queues the query, so the test waits until the worker has sent both and
            // the Snapshot holds their answers.
            Assert.True(Stand.Until(() => controller.Read("temperature") == "41" && encoder.Read("input") == "3"));
            Assert.Equal("HDMI", encoder.Read("source"));
            // Exactly the two queries IpeSession.Query builds for these keys reach the controller,
            // in the order requested.
            Assert.Equal(new[] { "TKA GET TEMP", "TKA GET ENC 001 SOURCE" }, stand.Since(before).Where(line => line != "TKA GET STATUS"));
        }

        [Fact]
        public void ReadsLongTextInPages()
        {
            IpeModule controller = Stand.Bound(1, 0, 0);
            string report = controller.Read("report"), joined = "";
            // Pages hold 200 characters each, with the last one shorter. A 450-character report
            // gives pages 0 and 1 of 200 and page 2 of 50; the length check above guarantees at
            // least three pages.
            ushort pages = controller.Pages("report");
            Assert.True(report.Length > 400);
            for (ushort page = 0; page < pages; page++)
            {
                string text = controller.Page("report", page);
                Assert.True(text.Length == 200 || page == pages - 1);
                joined += text;
            }
            Assert.Equal(report, joined);
            // A page index equal to the count is past the end and gives empty text. A key with no
            // value has 0 pages.
            Assert.Equal("", controller.Page("report", pages));
            Assert.Equal(0, controller.Pages("no.such.key"));
        }

        [Fact]
        public void TellsWhenAnOutputChanged()
        {
            IpeModule module = Stand.Bound(1, 0, 0);
            // Changed returns 1 the first time an output gets a value and whenever it differs from
            // that name's last value, and 0 for a repeat. Names are tracked apart, so "count" with
            // "b" is new.
            Assert.Equal(new[] { 1, 0, 1, 1 }, new int[] { module.Changed("list", "a"), module.Changed("list", "a"), module.Changed("list", "b"), module.Changed("count", "b") });
            // Binding again forgets the remembered values, so the same "b" counts as a change.
            module.Bind(1, 0, 0);
            Assert.Equal(1, module.Changed("list", "b"));
        }

        [Fact]
        public void SendsMatrixPresets()
        {
            IpeModule controller = Stand.Bound(1, 0, 0);
            // Each case gives the action, its arguments and the line expected after the "TKA "
            // prefix.
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(controller, action, arguments, "TKA " + line);
            send("matrix_recall", "2", "APPLY MATRIX PRESET 2");
            send("matrix_create", "3", "CREATE MATRIX PRESET 3");
            send("matrix_name", "3 Main Hall", "SET MATRIX PRESET 3 NAME Main Hall");
            send("matrix_delete", "3", "DELETE MATRIX PRESET 3");
            send("matrix_add", "2 1 2", "ADD MATRIX PRESET 2 DEC 001 SOURCE 002");
            send("matrix_remove", "2 1", "DELETE MATRIX PRESET 2 DEC 001");
        }

        [Fact]
        public void SetsTheSerialRateAndReboots()
        {
            IpeModule controller = Stand.Bound(1, 0, 0);
            // 9600 is sent as 4, its position counting from 0 in the rate list 115200, 57600,
            // 38400, 19200, 9600.
            stand.Sends(controller, "rs232_baud", "9600", "TKA SET RS232BAUDRATE 4");
            stand.Sends(controller, "reboot", "", "TKA SET REBOOT");
        }

        [Fact]
        public void ControlsAnEncoder()
        {
            IpeModule encoder = Stand.Bound(1, 1, 1);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(encoder, action, arguments, "TKA SET ENC 001 " + line);
            // Encoder 1's model turns port number 2 into USBC2, while in CommandsTests encoder 2's
            // model turns the same 2 into HDMI.
            send("source", "2", "SOURCE USBC2");
            send("source_auto", "on", "SOURCE AUTO ON");
            send("source_auto_mode", "sig", "SOURCE AUTO MODE SIG");
            send("source_auto_priority", "hdmi2", "SOURCE AUTO PRIOR HDMI2");
            send("source_group", "3", "SOURCE PORT GROUP 3");
            send("usb_mode", "hdmi", "USBMODE HDMI");
            send("kvm_os", "mac", "KVMOS MAC");
            send("edid_copy", "2", "EDID COPY 002");
            send("edid_default", "101", "EDID DEFAULT 101");
            send("dante_output_source", "hdmiout", "DANTE OUT SRC HDMIOUT");
            // Encoder 2's model offers fewer priority ports, so HDMI2 is refused and the reply
            // lists the choices it has.
            Stand.Refuses(Stand.Bound(1, 1, 2), "source_auto_priority", "hdmi2", "Choose NONE, HDMI, USBC");
        }

        [Fact]
        public void RoutesADecoder()
        {
            IpeModule decoder = Stand.Bound(1, 2, 1);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(decoder, action, arguments, "TKA SET DEC 001 SWITCH " + line);
            // Only the all, video and audio routes carry USER ADMIN. Encoder 0 is accepted here
            // for video and IR, while the legacy test refuses route_all 0.
            send("route_all", "2", "002 ALL USER ADMIN");
            send("route_video", "0", "000 VIDEO USER ADMIN");
            send("route_audio", "1", "001 AUDIO USER ADMIN");
            send("route_usb", "2", "002 USB");
            send("route_rs232", "1", "001 RS232");
            send("route_ir", "0", "000 IR");
            send("route_cec", "2", "002 CEC");
        }

        [Fact]
        public void SetsADecodersOutput()
        {
            IpeModule decoder = Stand.Bound(1, 2, 2);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(decoder, action, arguments, "TKA SET DEC 002 " + line);
            send("volume", "40", "AUOUTVOL 40");
            send("hdmi_output", "off", "HDMI OUTPUT OFF");
            send("hdmi_5v", "on", "HDMI OUTPUT 5V ON");
            send("signal_type", "dvi", "SIGTYPE DVI");
            send("rotation", "2", "ROTATE 2");
            // Resolution codes are padded to two digits, so 5 becomes 05; decode_delay 120 passes
            // as typed.
            send("resolution", "5", "RESOLUTION 05");
            send("codec_mode", "txt", "CODECMODE TXT");
            send("decode_delay", "120", "DECVIDDELAY 120");
            send("osd", "on", "OUTPUT OSD ON");
            send("osd_color", "white", "OSDCOL WHITE");
            send("osd_position", "rb", "OSDPOS RB");
            send("test_pattern", "gray", "TESTMODE GRAY");
            send("audio_source", "mix", "AUOUTSRC MIX");
            // A two-word source is kept as two words and upper-cased.
            send("analog_audio_source", "hdmi in", "ANA OUT SRC HDMI IN");
            send("kvm_mouse", "on", "KVMMOUSE ON");
            send("kvm_menu", "off", "KVMAROUND OFF");
        }

        [Fact]
        public void SendsSerialIrCecAndDante()
        {
            IpeModule encoder = Stand.Bound(1, 1, 1);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(encoder, action, arguments, "TKA SET ENC 001 " + line);
            // Here 9600 becomes BR 2, a different code from rs232_baud's 4, and the frame 8N1 is
            // sent in lower case.
            send("guest_serial", "on 9600 8N1", "GUEST ON BR 2 BIT 8n1");
            send("rs232_port", "on", "RS232 PORT ON");
            send("guest_ascii", "power on", "SENDGUEST ASCII power on");
            // Hex groups are upper-cased and the double space becomes one. ASCII payloads keep
            // their case.
            send("guest_hex", "0a  ff", "SENDGUEST HEX 0A FF");
            send("serial_ascii", "PWR1", "RS SEND ASCII PWR1");
            send("serial_hex", "01 02", "RS SEND HEX 01 02");
            send("ir_send", "0000 006d", "IR SEND 0000 006D");
            send("cec_send", "40 04", "CEC SEND 40 04");
            send("dante_mute", "on", "DANTE AUDIO MUTE ON");
            send("dante_fade", "off", "DANTE AUDIO FADE OFF");
            send("dante_balance", "-10", "DANTE AUDIO BALANCE -10");
            send("dante_volume", "50", "DANTE AUDIO VOLUME 50");
            send("dante_lipsync", "20", "DANTE AUDIO LIPSYNC 20");
            send("dante_mix", "1", "DANTE AUDIO MIX 1");
            stand.Sends(Stand.Bound(1, 2, 2), "reboot", "", "TKA SET DEC 002 REBOOT");
            // Encoder 2 has no Dante data (its dante_ver reads empty above), so Dante actions are
            // refused.
            Stand.Refuses(Stand.Bound(1, 1, 2), "dante_volume", "50", "Dante capability unavailable");
        }

        [Fact]
        public void ManagesWallPresets()
        {
            IpeModule wall = Stand.Bound(1, 3, 1);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(wall, action, arguments, "TKA SET WALL 1 PRESET " + line);
            // The refusals at the end follow the wall's reported presets: preset 1 exists, and
            // preset 3 does not (preset.3.exists reads 0 above).
            send("preset_recall", "2", "2 APPLY");
            send("preset_create", "3 Night", "3 CREATE Night");
            send("preset_name", "2 Wide", "2 NAME Wide");
            send("preset_save", "1", "1 SAVE");
            send("preset_save_cfg", "1", "1 SAVE CFG");
            send("preset_delete", "2", "2 DEL");
            Stand.Refuses(wall, "preset_create", "1 Again", "Preset already exists or inventory unavailable");
            Stand.Refuses(wall, "preset_recall", "3", "Preset absent or inventory unavailable");
        }

        [Fact]
        public void ManagesWallWindows()
        {
            IpeModule wall = Stand.Bound(1, 3, 1);
            Action<string, string, string> send = (action, arguments, line) => stand.Sends(wall, action, arguments, "TKA SET WALL 1 PRESET 1 WND " + line);
            // Window 3 is free, so creating it is accepted. Naming it is refused below because the
            // wall reports no window 3.
            send("window_create", "3 0 0 640 360 Extra", "3 CREATE 0 0 640 360 NAME Extra");
            send("window_name", "1 Main", "1 NAME Main");
            send("window_source", "2 1", "2 SOURCE 001");
            // move keeps window 2's reported size: from 1920,0 at 1920x1080, moving to 1000,0
            // sends RESIZE 1000 0 1920 1080. resize instead keeps the position.
            send("window_move", "2 1000 0", "2 RESIZE 1000 0 1920 1080");
            send("window_resize", "2 960 540", "2 RESIZE 1920 0 960 540");
            send("window_rect", "1 0 0 1280 720", "1 RESIZE 0 0 1280 720");
            send("window_delete", "2", "2 DELETE");
            send("window_layer", "1 top", "1 TOP");
            // 1921 + 1920 = 3841, one pixel past the 3840-wide canvas.
            Stand.Refuses(wall, "window_rect", "1 1921 0 1920 1080", "Window extends outside the reported wall canvas");
            Stand.Refuses(wall, "window_name", "3 Lost", "Window absent or unavailable");
        }

        [Fact]
        public void SetsWallAudio()
        {
            IpeModule wall = Stand.Bound(1, 3, 1);
            stand.Sends(wall, "audio_device", "2", "TKA SET WALL 1 PRESET 1 AUDIODEV 002");
            // Encoder ids are padded to three digits, one per listed source.
            stand.Sends(wall, "audio_sources", "1 2", "TKA SET WALL 1 PRESET 1 AUDSOURCE 001 002");
        }

        [Fact]
        public void UsesTheLegacyFormsForOlderFirmware()
        {
            // The status reports the older version only while this action runs. System 3 is
            // started inside it so its session reads that version.
            stand.WithStatus(status => status.Replace("\"2.11.03\"", "\"2.10.08\""), () =>
            {
                IpeModule controller = Stand.Bound(3, 0, 0), decoder = Stand.Bound(3, 2, 1), wall = Stand.Bound(3, 3, 1);
                controller.Start("127.0.0.1", 0, 0);
                // Stopped in finally so the session doesn't keep polling after the status is
                // restored.
                try
                {
                    Assert.True(Stand.Until(() => controller.Valid == 1), controller.Result);
                    Assert.Equal("2.10.08", controller.Read("version"));
                    // Older firmware appends UFR and SFR to USB and RS232 routes and recalls wall
                    // presets with an APPLY line.
                    stand.Sends(decoder, "route_usb", "2", "TKA SET DEC 001 SWITCH 002 UFR");
                    stand.Sends(decoder, "route_rs232", "1", "TKA SET DEC 001 SWITCH 001 SFR");
                    stand.Sends(wall, "preset_recall", "1", "TKA APPLY WALL 1 PRESET 1");
                    // It also narrows ranges: no encoder 0, matrix presets 1..10 instead of
                    // 1..256, and wall presets 1..9.
                    Stand.Refuses(decoder, "route_all", "0", "Expected an integer in 1..199");
                    Stand.Refuses(controller, "matrix_recall", "11", "Expected an integer in 1..10");
                    Stand.Refuses(wall, "preset_create", "10 Late", "Expected an integer in 1..9");
                }
                finally { controller.Stop(); }
            });
        }

        [Fact]
        public void RefusesBadInputAndSendsNothing()
        {
            IpeModule controller = Stand.Bound(1, 0, 0);
            int before = stand.Count;
            // Every refused call must send nothing, so only the one accepted line appears after
            // the count.
            Stand.Refuses(controller, "matrix_recall", "first", "Expected an integer in 1..256");
            Stand.Refuses(controller, "format_disk", "", "Unknown controller action");
            Stand.Refuses(controller, "matrix_name", "1 Two\nLines", "Use printable ASCII on a single line");
            // Encoder 9 does not appear in the controller's status.
            Stand.Refuses(Stand.Bound(1, 1, 9), "reboot", "", "Endpoint offline, unknown or outside 1..199");
            stand.Sends(controller, "matrix_recall", "1", "TKA APPLY MATRIX PRESET 1");
            Assert.Equal(new[] { "TKA APPLY MATRIX PRESET 1" }, stand.Since(before).Where(line => line != "TKA GET STATUS"));
        }
    }
}
