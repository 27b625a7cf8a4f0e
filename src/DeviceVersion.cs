/*
 * The device version sent with every request: the build number and the machine's make and model,
 * worked out once per process.
 */
using System;

namespace Desktop
{
    class DeviceVersion
    {
        private static readonly Lazy<DeviceVersion> Lazy = new Lazy<DeviceVersion>(() => new DeviceVersion());
        private readonly string _deviceVersion;

        private DeviceVersion()
        {
            _deviceVersion = string.Format("{0} {1}", Build.GetBuildNumber(), Build.GetMakeAndModel()).Trim();
        }

        public static DeviceVersion Instance()
        {
            return Lazy.Value;
        }

        public string GetDeviceVersion()
        {
            return _deviceVersion;
        }
    }
}
