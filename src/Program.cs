/*
 * Reads length-prefixed JSON requests from standard input, turns each into a camera pan, tilt,
 * zoom or query action, and writes one length-prefixed JSON reply to standard output. Main runs
 * MaybeFasterRead, then ProcessMessage, then Write, until a read yields null. ProcessMessage finds
 * the command in one of two places, resolves the camera label through DeviceName, and then either
 * builds a status reply or drives the device through MoveCamera, MoveCameraOldStyle or a direct
 * zoom call. The MovementIncrement and MovementDuration helpers supply defaults when a request
 * leaves those values out. Log is the only shared state, and it is switched by doLog.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PTZ;

namespace PTZDeviceConsole
{
    class Program
    {
        /// <summary>
        /// Gates Log: while this is false, every Log call returns without opening the file.
        /// </summary>
        private static bool doLog = false;

        /// <summary>
        /// Every reply that ProcessMessage builds carries this value as appVersion.
        /// </summary>
        private static string appVersion = "1.4.2";

        public static void Main(string[] args)
        {
            JObject data;

            // Chrome passes arguments of its own, so only the exact word starts the keyboard driver.
            if (Array.IndexOf(args, "--console") >= 0)
            {
                // ReadConsole loops with while(true) and has no exit, so in this mode the message
                // loop below is not reached.
                Program.ReadConsole();
            }

            // The loop ends only when MaybeFasterRead returns null, for example when the four-byte
            // prefix decodes to a negative length.
            while ( (data = Program.MaybeFasterRead()) != null)
            {
                // Process the JSON given
                Program.Write(Program.ProcessMessage(data));
            }
        }

        public static void ReadConsole()
        {
            while(true)
            {
                // Each key press is handled on its own. Only the left and right arrows act, each
                // as a 500 ms pan, and all other keys are ignored.
                ConsoleKeyInfo keyInfo = System.Console.ReadKey();
                string cameraLabel = ConfigurationManager.AppSettings["DeviceName"];

                if (keyInfo.Key == ConsoleKey.LeftArrow)
                {
                    MoveCamera(cameraLabel, "RUN_PANLEFT", 500);
                }
                else if(keyInfo.Key == ConsoleKey.RightArrow)
                {
                    MoveCamera(cameraLabel, "RUN_PANRIGHT", 500);
                }
            }
        }

        /// <summary>
        /// Returns the request's "increment" as an Int32, or 30 when it is absent. For example,
        /// {"increment": 10} gives 10 and {} gives 30. A value that cannot be cast, such as a
        /// non-numeric string, is logged and the default 30 is kept.
        /// </summary>
        private static Int32 MovementIncrement(JObject data)
        {
            int increment = 30;
            Program.Log("The data is " + data.ToString());
            try
            {
                if (data["increment"] != null)
                {
                    increment = (Int32)data["increment"];
                }
                Program.Log("The increment is " + increment);
            } catch(Exception e)
            {
                Program.Log("the exception is" + e);
            }

            return increment;
        }

        /// <summary>
        /// Works like MovementIncrement with a default of 125. ProcessMessage passes the result to
        /// MoveCamera as the milliseconds for a pan or tilt.
        /// </summary>
        private static Int32 MovementDuration(JObject data)
        {
            int duration = 125;
            Program.Log("The data is " + data.ToString());
            try
            {
                if (data["duration"] != null)
                {
                    duration = (Int32)data["duration"];
                }
                Program.Log("The duration is " + duration);
            }
            catch (Exception e)
            {
                Program.Log("the exception is" + e);
            }

            return duration;
        }

        /// <summary>
        /// A "deviceLabel" in the request overrides the DeviceName app setting. If the label is
        /// present but null or empty, the setting is used again. A token that cannot be cast to
        /// string throws out to ProcessMessage, which catches it.
        /// </summary>
        private static String DeviceName(JObject data)
        {
            string cameraLabel = ConfigurationManager.AppSettings["DeviceName"];

            if (data["deviceLabel"] != null)
            {
                Log("seems like we do have a device label");
                cameraLabel = (string)data["deviceLabel"];
            }

            if (String.IsNullOrEmpty(cameraLabel))
            {
                // This can itself be null when the app setting is missing.
                return ConfigurationManager.AppSettings["DeviceName"];
            }
            else
            {
                return cameraLabel;
            }
        }

        private static void Log(String message)
        {
            if (doLog)
            {
                // Uses a 12-hour clock with AM/PM and no seconds.
                message = DateTime.Now.ToString("yyyy-MM-dd h:mm tt") + ": " + message;
                // Opens in append mode, so each call adds one line and closes the file again.
                using (StreamWriter w = new StreamWriter("C:\\Windows\\Temp\\belrabex-fecc.log", true))
                {
                    w.WriteLine(message);
                    w.Close();
                }
            }
        }
        /// <summary>
        /// Only the two zoom commands assign moveResult, so pan, tilt and stop return -1. Any
        /// unrecognised command stops the device. ProcessMessage only passes the four pan and tilt
        /// commands here.
        /// </summary>
        private static Int32 MoveCamera(String cameraLabel, String command, Int32 millisecondDuration)
        {
            PTZDevice device = PTZDevice.GetDevice(cameraLabel);
            int moveResult = -1;

            switch (command)
            {
                case "RUN_PANLEFT":
                    device.MoveLeft(millisecondDuration);
                    break;
                case "RUN_PANRIGHT":
                    device.MoveRight(millisecondDuration);
                    break;
                case "RUN_TILTDOWN":
                    device.MoveDown(millisecondDuration);
                    break;
                case "RUN_TILTUP":
                    device.MoveUp(millisecondDuration);
                    break;
                case "RUN_ZOOMIN":
                    moveResult = device.ZoomIn(millisecondDuration);
                    break;
                case "RUN_ZOOMOUT":
                    moveResult = device.ZoomOut(millisecondDuration);
                    break;
                default:
                    device.StopMove();
                    break;
            }

            return moveResult;
        }

        /// <summary>
        /// Maps each word to signed steps: negative x pans left, positive y tilts up, and Zoom
        /// takes +1 or -1. A direction not listed does nothing, although the device has already
        /// been looked up.
        /// </summary>
        private static void MoveCameraOldStyle(String cameraLabel, String direction)
        {
            PTZDevice device = PTZDevice.GetDevice(cameraLabel);
            if ("PANLEFT" == direction)
            {
                device.Move(-1, 0);
            }
            else if ("PANRIGHT" == direction)
            {
                device.Move(1, 0);
            }
            else if ("TILTUP" == direction)
            {
                device.Move(0, 1);
            }
            else if ("TILTDOWN" == direction)
            {
                device.Move(0, -1);
            }
            else if ("ZOOMIN" == direction)
            {
                device.Zoom(1);
            }
            else if ("ZOOMOUT" == direction)
            {
                device.Zoom(-1);
            }
            else if ("STOP" == direction)
            {
                device.StopMove();
            }
        }

        /// <summary>
        /// The lookups run inside the try. If one throws, action and cameraLabel keep "". For
        /// instance, a PTZ_COMMAND request with no "content" object throws and falls through to the
        /// commandError reply.
        /// </summary>
        public static JObject ProcessMessage(JObject data)
        {
            string action = "";
            string cameraLabel = "";

            Program.Log("processing message");

            try
            {
                // When occasion is PTZ_COMMAND, the nested content.command is used even if a
                // top-level command also exists.
                if (data["occasion"] != null && "PTZ_COMMAND" == (string)data["occasion"])
                {
                    Program.Log("Looking for PTZ command within content object");
                    action = (string)data["content"]["command"];
                }
                else if (data["command"] != null)
                {
                    Program.Log("Looking for PTZ command as attribute itself");
                    action = (string)data["command"];
                }

                cameraLabel = Program.DeviceName(data);
            }
            catch(Exception e)
            {
                Program.Log("Exception: " + e.ToString());
            }

            Program.Log("the camera is " + cameraLabel + " and the command is " + action);

            int moveResult;
            int deviceEffectiveZoomIncrement;
            int deviceEffectiveZoom;

            switch (action)
            {
                // LIST and PING both get the same PONG reply without touching any device.
                case "LIST":
                case "PING":
                    return new JObject(new JProperty( "message", "PONG" ),
                                new JProperty("messageType", "nativeAppResponding"),
                                new JProperty("appVersion", Program.appVersion));
                // This reply does not consult the device. ptzAvailable is always true, cameraLabel
                // is a fixed literal, and the resolved label is sent in "message".
                case "CONNECT":
                    return new JObject(new JProperty( "ptzAvailable", true ),
                                new JProperty("cameraLabel", "abc123"),
                                new JProperty("message", cameraLabel),
                                new JProperty("messageType", "status"),
                                new JProperty("appVersion", Program.appVersion));
                case "DEVICES":
                    // This case runs outside the try. Two devices reporting the same Name would
                    // make Dictionary.Add throw out of ProcessMessage.
                    DirectShowLib.DsDevice[] mediaDevices = PTZDevice.Devices();
                    Dictionary<string, IDictionary<string,bool> > devices = new Dictionary<string, IDictionary<string,bool> >();
                    for (int device = 0; device < mediaDevices.Length; device++)
                    {
                        PTZDevice ptzDevice = PTZDevice.GetDevice(mediaDevices[device].Name);
                        devices.Add(mediaDevices[device].Name, ptzDevice.DeviceSupportedProperties());
                    }

                    // The device map is serialised to a string and placed inside "message", so a
                    // client parses the JSON twice.
                    return new JObject(new JProperty("message", JsonConvert.SerializeObject(devices)),
                                new JProperty("messageType", "deviceCapability"),
                                new JProperty("appVersion", Program.appVersion));
                case "RUN_PANLEFT":
                case "RUN_PANRIGHT":
                case "RUN_TILTDOWN":
                case "RUN_TILTUP":
                    // The duration defaults to 125 ms when the request has none, and the reply's
                    // message is MoveCamera's return value as text.
                    moveResult = Program.MoveCamera(cameraLabel, action, Program.MovementDuration(data));
                    return new JObject(new JProperty("message", moveResult.ToString()),
                                new JProperty("messageType", "movementResult"),
                                new JProperty("appVersion", Program.appVersion));
                case "RUN_ZOOMIN":
                    // Zoom uses the increment, which defaults to 30, not the duration. The
                    // device's returned value becomes the reply message.
                    deviceEffectiveZoomIncrement = PTZDevice.GetDevice(cameraLabel).ZoomIn(Program.MovementIncrement(data));
                    return new JObject(new JProperty("message", deviceEffectiveZoomIncrement.ToString()),
                                new JProperty("messageType", "movementResult"),
                                new JProperty("appVersion", Program.appVersion));
                case "RUN_ZOOMOUT":
                    deviceEffectiveZoom = PTZDevice.GetDevice(cameraLabel).ZoomOut(Program.MovementIncrement(data));
                    return new JObject(new JProperty("message", deviceEffectiveZoom.ToString()),
                                new JProperty("messageType", "movementResult"),
                                new JProperty("appVersion", Program.appVersion));
                case "PANLEFT":
                case "PANRIGHT":
                case "TILTUP":
                case "TILTDOWN":
                case "ZOOMIN":
                case "ZOOMOUT":
                    // Old-style replies report only the command word and never a result from the
                    // device.
                    Program.MoveCameraOldStyle(cameraLabel, action);
                    return new JObject(new JProperty("message", "camera moved with command " + action),
                                new JProperty("messageType", "result"),
                                new JProperty("appVersion", Program.appVersion));
                case "STOP":
                    Program.MoveCameraOldStyle(cameraLabel, action);
                    return new JObject(new JProperty("message", "stopped camera with command " + action),
                                new JProperty("messageType", "result"),
                                new JProperty("appVersion", Program.appVersion));
                default:
                    // The action is "" when no command was found or the lookup threw, giving "does
                    // not understand command ".
                    return new JObject(new JProperty("message", "does not understand command " + action),
                                new JProperty("messageType", "commandError"),
                                new JProperty("appVersion", Program.appVersion));
            }
        }

        /// <summary>
        /// Does the same as MaybeFasterRead. BitConverter follows the host's byte order, which
        /// matches Write's little-endian prefix on a little-endian host.
        /// </summary>
        public static JObject Read()
        {
            Stream stdin = Console.OpenStandardInput();
            var length = new byte[4];
            stdin.Read(length, 0, 4);
            // For example, the prefix bytes 10 00 00 00 decode to 16 on a little-endian host.
            int messageLength = BitConverter.ToInt32(length, 0);
            if (messageLength < 0)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<JObject>(Program.ReadMessage(stdin, messageLength));
        }

        /// <summary>
        /// This is the reader Main uses. It returns null on a negative length and otherwise parses
        /// the next messageLength bytes as a JObject.
        /// </summary>
        public static JObject MaybeFasterRead()
        {
            Stream stdin = Console.OpenStandardInput();
            var length = new byte[4];
            stdin.Read(length, 0, 4);
            int messageLength = BitConverter.ToInt32(length, 0);
            if (messageLength < 0)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<JObject>(Program.ReadMessage(stdin, messageLength));
        }

        private static string ReadMessage(Stream stdin, int messageLength)
        {
            var message = new MemoryStream();
            // The buffer never exceeds 4096 bytes. For example, a length of 10000 is read as 4096
            // + 4096 + 1808.
            var chunk = new byte[Math.Min(messageLength, 4096)];

            // The count is in bytes, as the prefix is, and only those bytes are taken from stdin,
            // so the next request stays in place. The loop also stops early when stdin ends.
            while (message.Length < messageLength)
            {
                int read = stdin.Read(chunk, 0, (int)Math.Min(chunk.Length, messageLength - message.Length));
                if (read <= 0)
                {
                    break;
                }
                message.Write(chunk, 0, read);
            }

            // The bytes are decoded only after all chunks are joined, so a multi-byte UTF-8
            // character split across two reads still decodes correctly.
            return Encoding.UTF8.GetString(message.ToArray());
        }

        public static void Write(JToken data)
        {
            // Compact formatting keeps the payload on one line and makes the byte count smaller.
            string json = data.ToString(Formatting.None);

            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            var stdout = Console.OpenStandardOutput();
            // The length is written low byte first, whatever the host order. For example, a
            // 300-byte payload (0x12C) gives the prefix 2C 01 00 00.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flushing sends the reply before the next read blocks waiting for input.
            stdout.Flush();
        }
    }
}
