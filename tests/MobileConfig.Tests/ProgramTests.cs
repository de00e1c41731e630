/*
 * Runs Program.Main end to end, and the internal CommonOptions.Execute directly with a host built
 * in the test. With --machine-id, Main must print the header, a blank line and the ID, and exit 0.
 * Each device command is run first without and then with a license, and must stop at the license
 * check. The device test points MUXER_DEVICES at a temporary folder, so the muxer lists one device
 * per subfolder.
 */
using Dalrilor.Devices.iOS.Managed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dalrilor.Utilities.MobileConfig.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task MachineIdWritesTheHeaderThenTheId()
        {
            var output = new StringWriter();
            Console.SetOut(output);

            // Exit code 0, because the --machine-id middleware writes the ID and never calls next,
            // so no command runs.
            Assert.Equal(0, await Program.Main(new[] { "--machine-id" }));
            // \r?\n accepts either line ending; the ID is 64 uppercase hex digits, the hex form of
            // a 32-byte SHA-256 hash.
            Assert.Matches("^iOS Configuration Profile utility\r?\n\r?\n[0-9A-F]{64}\r?\n$", output.ToString());
        }

        [Theory]
        [InlineData("list")]
        [InlineData("install --profile {0}")]
        [InlineData("remove -i com.example.profile")]
        public async Task DeviceCommandsStopAtTheLicenseCheck(string command)
        {
            // GetTempFileName creates an empty file, so the --license run gets past the existence
            // check and fails verification; in the install case the same file is also the profile
            // path.
            var file = Path.GetTempFileName();
            // For example "list --udid U"; splitting on spaces assumes the temporary path has
            // none.
            var args = string.Format(command, file) + " --udid U";

            // Without --license, license is null, so the run stops before any device lookup and
            // "U" never needs to exist.
            Assert.Equal((int)ExitCode.LicenseNotFound, await Program.Main(args.Split(' ')));
            // LicenseVerifier.Verify returns false for any text, so an existing file always gives
            // LicenseInvalid.
            Assert.Equal((int)ExitCode.LicenseInvalid, await Program.Main((args + " --license " + file).Split(' ')));
        }

        [Fact]
        public async Task BehindTheLicenseTheActionRunsWithTheDeviceOfThatUdid()
        {
            var devices = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(devices, "00008030-0001"));
            // The factory reads this variable when Create is called, so it must be set before
            // Execute runs.
            Environment.SetEnvironmentVariable("MUXER_DEVICES", devices);

            using (var host = new HostBuilder()
                .ConfigureServices(services => services.AddSingleton<IMuxerDeviceClientFactory, MuxerDeviceClientFactory>())
                .Build())
            {
                var context = new InvocationContext(new RootCommand().Parse(string.Empty), new TestConsole());
                string ranWith = null;
                Func<MuxerDeviceClient, MuxerDevice, CancellationToken, Task<ExitCode>> action = (muxer, device, cancellationToken) =>
                {
                    ranWith = device.Udid;
                    // Any distinctive code works here; it shows that the action's result passes
                    // through unchanged.
                    return Task.FromResult(ExitCode.InvalidOperation);
                };

                // No folder has this name, so the action never runs and ranWith stays null.
                Assert.Equal((int)ExitCode.DeviceNotFound, await CommonOptions.Execute(context, host, "00008030-0002", action));
                Assert.Null(ranWith);

                Assert.Equal((int)ExitCode.InvalidOperation, await CommonOptions.Execute(context, host, "00008030-0001", action));
                Assert.Equal("00008030-0001", ranWith);
            }
        }
    }
}
