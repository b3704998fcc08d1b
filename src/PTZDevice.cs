using System;
using System.Collections.Generic;
using System.Threading;
using DirectShowLib;

namespace PTZ
{
    /// <summary>
    /// Pan, tilt and zoom of one video input device through the IAMCameraControl of its source
    /// filter. Every value is set by hand (CameraControlFlags.Manual) and kept within its range.
    /// </summary>
    public class PTZDevice
    {
        private IAMCameraControl cameraControl;

        private PTZDevice(IAMCameraControl cameraControl)
        {
            this.cameraControl = cameraControl;
        }

        public static DsDevice[] Devices()
        {
            return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
        }

        /// <summary>
        /// Throws an ApplicationException when no video input device has that name.
        /// </summary>
        public static PTZDevice GetDevice(string name)
        {
            foreach (DsDevice device in PTZDevice.Devices())
            {
                if (device.Name == name)
                {
                    IFilterGraph2 graph = (IFilterGraph2)new FilterGraph();
                    IBaseFilter filter;
                    graph.AddSourceFilterForMoniker(device.Mon, null, device.Name, out filter);
                    return new PTZDevice((IAMCameraControl)filter);
                }
            }

            throw new ApplicationException("No video input device named " + name);
        }

        /// <summary>
        /// A property is supported when the camera gives its range.
        /// </summary>
        public IDictionary<string, bool> DeviceSupportedProperties()
        {
            var properties = new Dictionary<string, bool>();
            foreach (CameraControlProperty property in new[] { CameraControlProperty.Pan, CameraControlProperty.Tilt, CameraControlProperty.Zoom })
            {
                int min, max, step, defaultValue;
                CameraControlFlags flags;
                properties.Add(property.ToString(), cameraControl.GetRange(property, out min, out max, out step, out defaultValue, out flags) >= 0);
            }

            return properties;
        }

        public void MoveLeft(int millisecondDuration)
        {
            Run(CameraControlProperty.Pan, false, millisecondDuration);
        }

        public void MoveRight(int millisecondDuration)
        {
            Run(CameraControlProperty.Pan, true, millisecondDuration);
        }

        public void MoveUp(int millisecondDuration)
        {
            Run(CameraControlProperty.Tilt, true, millisecondDuration);
        }

        public void MoveDown(int millisecondDuration)
        {
            Run(CameraControlProperty.Tilt, false, millisecondDuration);
        }

        /// <summary>
        /// x pans and y tilts by that many stepping deltas.
        /// </summary>
        public void Move(int x, int y)
        {
            Add(CameraControlProperty.Pan, x, true);
            Add(CameraControlProperty.Tilt, y, true);
        }

        public void Zoom(int direction)
        {
            Add(CameraControlProperty.Zoom, direction, true);
        }

        public int ZoomIn(int increment)
        {
            Add(CameraControlProperty.Zoom, increment, false);
            return Value(CameraControlProperty.Zoom);
        }

        public int ZoomOut(int increment)
        {
            return ZoomIn(-increment);
        }

        public void StopMove()
        {
            Hold(CameraControlProperty.Pan);
            Hold(CameraControlProperty.Tilt);
        }

        /// <summary>
        /// Sends the property toward the end of its range, waits, then holds it where it is.
        /// </summary>
        private void Run(CameraControlProperty property, bool toMax, int millisecondDuration)
        {
            int min, max, step, defaultValue;
            CameraControlFlags flags;
            cameraControl.GetRange(property, out min, out max, out step, out defaultValue, out flags);
            cameraControl.Set(property, toMax ? max : min, CameraControlFlags.Manual);
            Thread.Sleep(millisecondDuration);
            Hold(property);
        }

        /// <summary>
        /// Adds amount, or amount stepping deltas where inSteps, kept within the property's range.
        /// </summary>
        private void Add(CameraControlProperty property, int amount, bool inSteps)
        {
            int min, max, step, defaultValue;
            CameraControlFlags flags;
            cameraControl.GetRange(property, out min, out max, out step, out defaultValue, out flags);
            int value = Value(property) + (inSteps ? amount * step : amount);
            cameraControl.Set(property, Math.Max(min, Math.Min(max, value)), CameraControlFlags.Manual);
        }

        private void Hold(CameraControlProperty property)
        {
            cameraControl.Set(property, Value(property), CameraControlFlags.Manual);
        }

        private int Value(CameraControlProperty property)
        {
            int value;
            CameraControlFlags flags;
            cameraControl.Get(property, out value, out flags);
            return value;
        }
    }
}
