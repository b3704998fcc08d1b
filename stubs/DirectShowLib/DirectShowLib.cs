// Stand-in for DirectShowLib, DirectShow and the cameras themselves, which are Windows and
// devices: only the members that PTZDevice.cs and Program.cs call. The cameras are named by the
// environment variable DIRECTSHOW_CAMERAS, e.g. "PTZ Pro 2:Pan,Tilt,Zoom;Webcam:Zoom", and every
// accepted Set is written to standard error, e.g. "PTZ Pro 2: Pan = -10".
using System;
using System.Collections.Generic;
using System.Linq;

namespace DirectShowLib
{
    public enum CameraControlProperty
    {
        Pan = 0,
        Tilt = 1,
        Zoom = 3
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Manual = 2
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public interface IBaseFilter
    {
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags);

        int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags);

        int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags);
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(object pMoniker, object pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    /// <summary>
    /// The moniker of a camera binds to the camera itself, which is its own source filter.
    /// </summary>
    public class FilterGraph : IFilterGraph2
    {
        public int AddSourceFilterForMoniker(object pMoniker, object pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = (IBaseFilter)pMoniker;
            return 0;
        }
    }

    public class DsDevice
    {
        // Read once, so that every enumeration hands out the same cameras with their values.
        private static readonly DsDevice[] cameras = (Environment.GetEnvironmentVariable("DIRECTSHOW_CAMERAS") ?? "")
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => new DsDevice(entry))
            .ToArray();

        private DsDevice(string entry)
        {
            string[] parts = entry.Split(':');
            Name = parts[0];
            Mon = new Camera(Name, parts.Length > 1 ? parts[1] : "");
        }

        public string Name { get; private set; }

        public object Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            return FilterCategory == DirectShowLib.FilterCategory.VideoInputDevice ? cameras : new DsDevice[0];
        }
    }

    /// <summary>
    /// Pan and tilt run from -10 to 10 in steps of 1 from 0, zoom from 100 to 500 in steps of 10
    /// from 100. A control the camera lacks, or a value outside its range, is refused.
    /// </summary>
    internal class Camera : IBaseFilter, IAMCameraControl
    {
        private const int E_PROP_ID_UNSUPPORTED = unchecked((int)0x80070490);

        private const int E_INVALIDARG = unchecked((int)0x80070057);

        private readonly string name;

        private readonly Dictionary<CameraControlProperty, int> values = new Dictionary<CameraControlProperty, int>();

        public Camera(string name, string controls)
        {
            this.name = name;
            foreach (string control in controls.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                CameraControlProperty property = (CameraControlProperty)Enum.Parse(typeof(CameraControlProperty), control.Trim());
                values[property] = property == CameraControlProperty.Zoom ? 100 : 0;
            }
        }

        public int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags)
        {
            bool zoom = Property == CameraControlProperty.Zoom;
            bool has = values.ContainsKey(Property);
            pMin = !has ? 0 : zoom ? 100 : -10;
            pMax = !has ? 0 : zoom ? 500 : 10;
            pSteppingDelta = !has ? 0 : zoom ? 10 : 1;
            pDefault = zoom ? pMin : 0;
            pCapsFlags = has ? CameraControlFlags.Manual : CameraControlFlags.None;
            return has ? 0 : E_PROP_ID_UNSUPPORTED;
        }

        public int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags)
        {
            Flags = CameraControlFlags.Manual;
            return values.TryGetValue(Property, out lValue) ? 0 : E_PROP_ID_UNSUPPORTED;
        }

        public int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags)
        {
            int min, max, step, value;
            CameraControlFlags caps;
            int hr = GetRange(Property, out min, out max, out step, out value, out caps);
            if (hr != 0)
            {
                return hr;
            }
            if (lValue < min || lValue > max)
            {
                return E_INVALIDARG;
            }

            values[Property] = lValue;
            Console.Error.WriteLine(name + ": " + Property + " = " + lValue);
            return 0;
        }
    }
}
