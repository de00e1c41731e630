/*
 * Supplies the --udid and --license options and the runner that each device command calls. The
 * public Execute checks that the license file exists through the host's IFileSystem, then passes
 * its text to LicenseVerifier. Only then does it hand off to the internal Execute, which lists the
 * muxer's devices and picks the one with the given UDID. The action then gets the muxer client,
 * the device and the invocation's cancellation token. Each failed step writes a line to standard
 * error and returns its ExitCode as an int; otherwise the action's ExitCode is returned.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Devices.iOS.Managed;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Utilities
{
    /// <summary>
    /// The options and checks that every device command shares: the license first, then the device.
    /// </summary>
    public static class CommonOptions
    {
        /// <summary>
        /// Each call builds a new Option, so commands that add it do not share one instance.
        /// </summary>
        public static Option<string> Udid()
        {
            return new Option<string>("--udid", "UDID of the iOS device")
            {
                ArgumentHelpName = "udid"
            };
        }

        public static Option<FileInfo> License()
        {
            return new Option<FileInfo>("--license", "Path to the license file")
            {
                ArgumentHelpName = "path"
            };
        }

        /// <summary>
        /// Checks the license, then runs the action with the device whose UDID is given.
        /// </summary>
        public static async Task<int> Execute(InvocationContext context, IHost host, string udid, FileInfo license,
            Func<MuxerDeviceClient, MuxerDevice, CancellationToken, Task<ExitCode>> action)
        {
            // GetRequiredService throws if the host has no IFileSystem registered, so every host
            // that runs device commands must register one.
            var fileSystem = host.Services.GetRequiredService<System.IO.Abstractions.IFileSystem>();
            // A missing --license leaves license null, which gives the same LicenseNotFound as a
            // path that does not exist; the null test must come first, since license.FullName
            // would throw on null.
            if (license is null || !fileSystem.File.Exists(license.FullName))
            {
                context.Console.Error.WriteLine("License file not found; give it with --license.");
                return (int)ExitCode.LicenseNotFound;
            }

            // The whole file is read as text and handed to the verifier.
            if (!LicenseVerifier.Verify(fileSystem.File.ReadAllText(license.FullName)))
            {
                context.Console.Error.WriteLine($"The license {license.Name} is not valid.");
                return (int)ExitCode.LicenseInvalid;
            }

            return await Execute(context, host, udid, action).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the action with the device whose UDID is given, once the license is checked.
        /// </summary>
        internal static async Task<int> Execute(InvocationContext context, IHost host, string udid,
            Func<MuxerDeviceClient, MuxerDevice, CancellationToken, Task<ExitCode>> action)
        {
            var cancellationToken = context.GetCancellationToken();
            // A new client per call; the same instance is passed on to the action.
            var muxer = host.Services.GetRequiredService<IMuxerDeviceClientFactory>().Create();
            var devices = await muxer.ListDevices(cancellationToken).ConfigureAwait(false);
            // String == compares ordinally and case-sensitively, and the first match wins; for
            // example "00008030-0002" against a single device "00008030-0001" gives null.
            var device = devices.FirstOrDefault(d => d.Udid == udid);
            if (device is null)
            {
                context.Console.Error.WriteLine($"Device {udid} not found.");
                return (int)ExitCode.DeviceNotFound;
            }

            // The action's ExitCode becomes the process exit code as its int value.
            return (int)await action(muxer, device, cancellationToken).ConfigureAwait(false);
        }
    }
}
