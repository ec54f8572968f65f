// Stand-in for the DeviceId.Windows package, which NuGet does not serve: only OnWindows and
// AddWindowsDeviceId, the members that ValdaTec's Slack.cs calls.
using System;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId
{
    public static class WindowsDeviceIdBuilderExtensions
    {
        /// <summary>
        /// Runs the configuration only on Windows; elsewhere the builder is left as it is.
        /// </summary>
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));
            }
            return builder;
        }
    }

    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _builder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Adds the device id that Windows shows for this machine (SQMClient's MachineId).
        /// </summary>
        public WindowsDeviceIdBuilder AddWindowsDeviceId()
        {
            _builder.AddComponent("WindowsDeviceId", new DeviceIdComponent(() =>
                (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SQMClient", "MachineId", null)));
            return this;
        }
    }
}
