/*
 * End-to-end tests that start the built host through Host, send framed JSON requests, and check
 * each reply's messageType and message. They then compare the camera Set lines that Host.Stop
 * returns against expected sequences. Each test starts its own process, so pan and tilt start at 0
 * and zoom at 100, and values carry from request to request within a test; the traced expected
 * lines depend on that. The last test instead runs the host with --console under a pseudo-terminal
 * and drives it with arrow-key escape sequences.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace PTZDeviceConsole.Tests
{
    public class JobTests
    {
        private const string Pong = "nativeAppResponding";

        private const string Moved = "movementResult";

        [Fact]
        public void HostLoopAnswersEachRequestReadsNonAsciiWholeAndEndsOnNegativeLength()
        {
            // ü and ✓ take more than one byte in UTF-8, so the reply names the camera intact only
            // if the host reads each body by its byte length.
            var host = new Host("Kamera für Flur ✓:Pan");
            Assert.Equal("PONG", host.Message("""{"command":"PING"}""", Pong));
            Assert.Equal("Kamera für Flur ✓", host.Message("""{"command":"CONNECT","deviceLabel":"Kamera für Flur ✓"}""", "status"));
            Assert.Equal("PONG", host.Message("""{"command":"PING"}""", Pong));
            // Chrome may write the next request before the last one is read.
            JsonNode[] replies = host.SendTogether("""{"command":"CONNECT","deviceLabel":"Kamera für Flur ✓"}""", """{"command":"PING"}""");
            Assert.Equal("Kamera für Flur ✓", (string)replies[0]["message"]);
            Assert.Equal("PONG", (string)replies[1]["message"]);
            // Empty standard error means neither PING nor CONNECT made a Set.
            Assert.Equal("", host.Stop());
        }

        [Fact]
        public void BothRequestShapesAndDeviceLabelFallsBackToDeviceNameSetting()
        {
            var host = new Host();
            // The command may sit inside content next to occasion; with deviceLabel missing, null
            // or empty, the host is expected to choose PTZ Pro 2.
            Assert.Equal("PTZ Pro 2", host.Message("""{"occasion":"PTZ_COMMAND","content":{"command":"CONNECT"}}""", "status"));
            Assert.Equal("Webcam", host.Message("""{"occasion":"PTZ_COMMAND","content":{"command":"CONNECT"},"deviceLabel":"Webcam"}""", "status"));
            Assert.Equal("PTZ Pro 2", host.Message("""{"command":"CONNECT","deviceLabel":null}""", "status"));
            Assert.Equal("PTZ Pro 2", host.Message("""{"command":"CONNECT","deviceLabel":""}""", "status"));
            host.Stop();
        }

        [Fact]
        public void PingAndListAnswerPong()
        {
            var host = new Host();
            Assert.Equal("PONG", host.Message("""{"command":"PING"}""", Pong));
            Assert.Equal("PONG", host.Message("""{"command":"LIST"}""", Pong));
            host.Stop();
        }

        [Fact]
        public void ConnectNamesTheChosenCamera()
        {
            var host = new Host();
            // The whole reply is compared as a JSON string, so every field and its order must
            // match, not just message.
            Assert.Equal("""{"ptzAvailable":true,"cameraLabel":"abc123","message":"Webcam","messageType":"status","appVersion":"1.4.2"}""",
                host.Send("""{"command":"CONNECT","deviceLabel":"Webcam"}""").ToJsonString());
            host.Stop();
        }

        [Fact]
        public void DevicesListsEveryCameraWithItsControls()
        {
            var host = new Host();
            // Pan and Tilt are false for Webcam because GetRange fails for controls a camera
            // lacks, and DeviceSupportedProperties counts a failure as unsupported.
            Assert.Equal("""{"PTZ Pro 2":{"Pan":true,"Tilt":true,"Zoom":true},"Webcam":{"Pan":false,"Tilt":false,"Zoom":true}}""",
                host.Message("""{"command":"DEVICES"}""", "deviceCapability"));
            host.Stop();
        }

        [Fact]
        public void RunCommandsMoveToEachEndForTheDurationThenHold()
        {
            var host = new Host();
            var watch = Stopwatch.StartNew();
            // RUN_PANLEFT sets Pan to its minimum -10, sleeps for the duration and then holds the
            // value, so the reply takes at least 400 ms and each run writes its value twice.
            Assert.Equal("-1", host.Message("""{"command":"RUN_PANLEFT","duration":400}""", Moved));
            Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
            host.Message("""{"command":"RUN_PANRIGHT","duration":0}""", Moved);
            host.Message("""{"command":"RUN_TILTUP","duration":0}""", Moved);
            host.Message("""{"command":"RUN_TILTDOWN","duration":0}""", Moved);
            Assert.Equal(Lines("Pan = -10", "Pan = -10", "Pan = 10", "Pan = 10", "Tilt = 10", "Tilt = 10", "Tilt = -10", "Tilt = -10"), host.Stop());
        }

        [Fact]
        public void RunDurationMissingOrUnreadableIs125Milliseconds()
        {
            var host = new Host();
            // Both a missing and a non-numeric duration must still delay the reply by at least 125
            // ms.
            foreach (string request in new[] { """{"command":"RUN_TILTUP"}""", """{"command":"RUN_TILTUP","duration":"long"}""" })
            {
                var watch = Stopwatch.StartNew();
                host.Message(request, Moved);
                Assert.InRange(watch.ElapsedMilliseconds, 125, 5000);
            }
            host.Stop();
        }

        [Fact]
        public void RunZoomMovesByTheIncrementAndAnswersTheZoomReadBack()
        {
            var host = new Host();
            // ZoomIn adds the raw increment, not stepping deltas: 100+50=150 and 150-20=130. A
            // missing increment then gives 160 and an unreadable one 130, so both count as 30.
            Assert.Equal("150", host.Message("""{"command":"RUN_ZOOMIN","increment":50}""", Moved));
            Assert.Equal("130", host.Message("""{"command":"RUN_ZOOMOUT","increment":20}""", Moved));
            Assert.Equal("160", host.Message("""{"command":"RUN_ZOOMIN"}""", Moved));
            Assert.Equal("130", host.Message("""{"command":"RUN_ZOOMOUT","increment":"far"}""", Moved));
            host.Stop();
        }

        [Fact]
        public void MovesAreKeptWithinTheCameraRange()
        {
            var host = new Host();
            // 100+1000 is clamped to the maximum 500, and 500-1000 to the minimum 100. ZOOMOUT
            // then asks for 90, which is clamped back to 100, and that Set of an unchanged value
            // is still written.
            Assert.Equal("500", host.Message("""{"command":"RUN_ZOOMIN","increment":1000}""", Moved));
            Assert.Equal("100", host.Message("""{"command":"RUN_ZOOMOUT","increment":1000}""", Moved));
            host.Message("""{"command":"ZOOMOUT"}""", "result");
            host.Message("""{"command":"RUN_PANRIGHT","duration":0}""", Moved);
            // PANRIGHT moves both axes: pan 10+1 clamps to 10, and tilt is set to its own 0, hence
            // the extra Tilt line.
            host.Message("""{"command":"PANRIGHT"}""", "result");
            Assert.Equal(Lines("Zoom = 500", "Zoom = 100", "Zoom = 100", "Pan = 10", "Pan = 10", "Pan = 10", "Tilt = 0"), host.Stop());
        }

        [Fact]
        public void StepCommandsMoveOneSteppingDelta()
        {
            var host = new Host();
            foreach (string command in new[] { "PANLEFT", "TILTUP", "ZOOMIN", "PANRIGHT", "TILTDOWN", "ZOOMOUT" })
            {
                Assert.Equal("camera moved with command " + command, host.Message("{\"command\":\"" + command + "\"}", "result"));
            }
            // Each pan or tilt step writes Pan then Tilt, because both axes are set. For example,
            // TILTUP after PANLEFT gives Pan = -1, Tilt = 1. Zoom steps add one stepping delta of
            // 10.
            Assert.Equal(Lines("Pan = -1", "Tilt = 0", "Pan = -1", "Tilt = 1", "Zoom = 110", "Pan = 0", "Tilt = 1", "Pan = 0", "Tilt = 0", "Zoom = 100"), host.Stop());
        }

        [Fact]
        public void StopHoldsPanAndTiltWhereTheyAre()
        {
            var host = new Host();
            host.Message("""{"command":"TILTUP"}""", "result");
            Assert.Equal("stopped camera with command STOP", host.Message("""{"command":"STOP"}""", "result"));
            // STOP sets pan and tilt to their read-back values, so 0 and 1 are repeated rather
            // than changed.
            Assert.Equal(Lines("Pan = 0", "Tilt = 1", "Pan = 0", "Tilt = 1"), host.Stop());
        }

        [Fact]
        public void UnknownOrUnreadableCommandIsACommandError()
        {
            var host = new Host();
            Assert.Equal("does not understand command FOCUS", host.Message("""{"command":"FOCUS"}""", "commandError"));
            // A command that is not a string, or one that is absent, leaves the name in the
            // message empty; the empty standard error shows no camera was touched.
            Assert.Equal("does not understand command ", host.Message("""{"command":{"name":"PING"}}""", "commandError"));
            Assert.Equal("does not understand command ", host.Message("""{"occasion":"PTZ_COMMAND"}""", "commandError"));
            Assert.Equal("", host.Stop());
        }

        [Fact]
        public void CameraLackingAControlDoesNotMoveIt()
        {
            var host = new Host();
            // Webcam has only Zoom, so the pan and tilt Sets are refused and print nothing, and
            // the only line is the zoom from 100 to 130.
            host.Message("""{"command":"RUN_PANLEFT","duration":0,"deviceLabel":"Webcam"}""", Moved);
            host.Message("""{"command":"TILTUP","deviceLabel":"Webcam"}""", "result");
            Assert.Equal("130", host.Message("""{"command":"RUN_ZOOMIN","deviceLabel":"Webcam"}""", Moved));
            Assert.Equal("Webcam: Zoom = 130\n", host.Stop());
        }

        [Fact]
        public void ConsoleArgumentPansTheDeviceNameCameraWithTheArrows()
        {
            // A terminal for ReadKey: script's pseudo-terminal, answering Mono's cursor query.
            var start = new ProcessStartInfo("script", "-qfec \"mono '" + Host.Exe + "' --console\" /dev/null") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["TERM"] = "xterm";
            start.Environment["DIRECTSHOW_CAMERAS"] = "Webcam:Pan;PTZ Pro 2:Pan";
            using Process console = Process.Start(start)!;
            var screen = new StringBuilder();
            Task.Run(() =>
            {
                int c;
                // The pseudo-terminal also carries the host's standard error, so the Set lines
                // appear in this screen text; reading char by char shows output that has no line
                // end yet.
                while ((c = console.StandardOutput.Read()) >= 0)
                {
                    lock (screen) { screen.Append((char)c); }
                }
            });
            string Screen() { lock (screen) { return screen.ToString(); } }
            void Type(string keys, string answer)
            {
                console.StandardInput.Write(keys);
                console.StandardInput.Flush();
                // Polls every 50 ms until the text appears, and fails after 20 s showing the
                // screen so far.
                for (var watch = Stopwatch.StartNew(); !Screen().Contains(answer); Thread.Sleep(50))
                {
                    Assert.True(watch.ElapsedMilliseconds < 20000, "no " + answer + " in " + Screen());
                }
            }
            // Types nothing and waits until the host asks for the cursor position.
            Type("", "\u001b[6n");
            // Answers row 1, column 1, types x, then sends the left arrow in application-cursor
            // form. The expected -10 is the pan minimum, the same end RUN_PANLEFT reaches.
            Type("\u001b[1;1Rx\u001bOD", "PTZ Pro 2: Pan = -10");
            Type("\u001bOC", "PTZ Pro 2: Pan = 10");
            console.Kill(true);
            // Kill(true) ends script along with its mono child. Webcam is listed first here, yet
            // it never appears, so the camera chosen is not simply the first one.
            Assert.DoesNotContain("Webcam", Screen());
        }

        private static string Lines(params string[] lines)
        {
            // Each line gets the camera name in front and ends with \n, matching Stop's output
            // with \r removed.
            return string.Concat(lines.Select(line => "PTZ Pro 2: " + line + "\n"));
        }
    }
}
