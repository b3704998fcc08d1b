using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace PTZDeviceConsole.Tests
{
    /// <summary>
    /// The built host started under mono as Chrome starts it: framed requests in, framed replies
    /// out, and the stand-in's lines on standard error kept for Stop.
    /// </summary>
    public class Host
    {
        public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/PTZDeviceConsole.exe");

        private readonly Process process;

        private readonly StringBuilder errors = new StringBuilder();

        public Host(string cameras = "PTZ Pro 2:Pan,Tilt,Zoom;Webcam:Zoom")
        {
            var start = new ProcessStartInfo("mono", Exe) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["DIRECTSHOW_CAMERAS"] = cameras;
            process = Process.Start(start)!;
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) { lock (errors) { errors.AppendLine(e.Data); } } };
            process.BeginErrorReadLine();
        }

        public JsonNode Send(string json)
        {
            return SendTogether(json)[0];
        }

        /// <summary>
        /// Writes the requests back to back in one write and reads a reply for each.
        /// </summary>
        public JsonNode[] SendTogether(params string[] requests)
        {
            var frames = new MemoryStream();
            foreach (string json in requests)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                frames.Write(BitConverter.GetBytes(body.Length));
                frames.Write(body);
            }
            Write(frames.ToArray());
            Stream stdout = process.StandardOutput.BaseStream;
            var replies = Task.Run(() => requests.Select(json =>
            {
                var length = new byte[4];
                stdout.ReadExactly(length);
                var body = new byte[BitConverter.ToInt32(length)];
                stdout.ReadExactly(body);
                return JsonNode.Parse(body)!;
            }).ToArray());
            Assert.True(replies.Wait(20000), "no reply to " + string.Join(" ", requests));
            foreach (JsonNode reply in replies.Result)
            {
                Assert.Equal("1.4.2", (string)reply["appVersion"]);
            }
            return replies.Result;
        }

        public string Message(string json, string messageType)
        {
            JsonNode reply = Send(json);
            Assert.Equal(messageType, (string)reply["messageType"]);
            return (string)reply["message"]!;
        }

        /// <summary>
        /// Sends a length of -1, sees the host exit with 0, and returns what it wrote to standard error.
        /// </summary>
        public string Stop()
        {
            Write(BitConverter.GetBytes(-1));
            Assert.True(process.WaitForExit(20000));
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return errors.ToString().Replace("\r", "");
        }

        private void Write(byte[] bytes)
        {
            Stream stdin = process.StandardInput.BaseStream;
            stdin.Write(bytes);
            stdin.Flush();
        }
    }
}
