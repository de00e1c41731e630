/*
 * A command-line tool with list, install and remove subcommands that work with the configuration
 * profiles on an iOS device. Main builds the root command, registers client factories and a file
 * system in a host's service container, adds the default middleware, a header and a machine-id
 * option, and then parses and invokes the arguments. Each handler passes udid and license to
 * CommonOptions.Execute with a callback. The callback receives a muxer, a device and a
 * cancellation token, and it returns an ExitCode. Inside the callback, each handler opens an MDM
 * client, sends the hello first, and then makes its one profile request.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.NamingConventionBinder;
using System.CommandLine.Parsing;
using System.CommandLine.Rendering;
using System.CommandLine.Rendering.Views;
using System.IO;
using System.Threading.Tasks;
using XcuitRunner;

namespace Dalrilor.Utilities.MobileConfig
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The int that InvokeAsync yields is the handler's result, and Main returns it as the
            // process exit code.
            return await new CommandLineBuilder(new RootCommand
                {
                    CreateListCommand(),
                    CreateInstallCommand(),
                    CreateRemoveCommand()
                })
                .UseHost(_ => new HostBuilder()
                    .ConfigureServices((hostContext, services) =>
                    {
                        // Singletons give one shared instance per host. List resolves this factory
                        // from host.Services, so removing this registration makes GetService
                        // return null and the list command throw.
                        services.AddSingleton<Dalrilor.Devices.iOS.Mdm.IMdmClientFactory, Dalrilor.Devices.iOS.Mdm.MdmClientFactory>();
                        services.AddSingleton<Dalrilor.Devices.iOS.Managed.IMuxerDeviceClientFactory, Dalrilor.Devices.iOS.Managed.MuxerDeviceClientFactory>();
                        services.AddSingleton<System.IO.Abstractions.IFileSystem, System.IO.Abstractions.FileSystem>();
                    }))
                .UseDefaults()
                .WriteHeader("iOS Configuration Profile utility")
                .UseMachineIdOption()
                .Build()
                .InvokeAsync(args);
        }

        private static Command CreateInstallCommand()
        {
            // Builds the install subcommand. It takes udid and license like the other subcommands,
            // plus a required profile path.
            Command result = new Command("install", "Install a mobile configuration profile on an iOS device");

            result.Add(CommonOptions.Udid());
            result.Add(CommonOptions.License());

            // ExactlyOne makes the path mandatory. ExistingOnly makes the parser reject a path
            // that does not name an existing file, before Install runs.
            result.Add(new Option<FileInfo>(
                    "--profile",
                    description: "Path to the mobile configuration profile to install")
            {
                ArgumentHelpName = "path",
                Arity = ArgumentArity.ExactlyOne
            }.ExistingOnly());

            // The naming-convention binder matches parameters to options by name, so udid, license
            // and profile must keep matching the option names. InvocationContext and IHost are
            // injected rather than parsed.
            result.Handler = CommandHandler.Create<InvocationContext, IHost, string, FileInfo, FileInfo>(Install);
            return result;
        }

        /// <summary>
        /// Unlike List, this handler does not check context or host for null before using them.
        /// </summary>
        private static Task<int> Install(InvocationContext context, IHost host,
            string udid, FileInfo license, FileInfo profile)
        {
            // A non-acknowledged status is written to standard error and the command returns
            // ExitCode.InvalidOperation.
            return CommonOptions.Execute(context, host, udid, license, async (muxer, device, cancellationToken) =>
            {
                context.Console.Out.WriteLine($"Installing configuration profile {profile.Name} on device {device.Udid}");

                // The client comes from the static MdmClient.Create rather than the registered
                // factory. The using block disposes it on every return path, including the failure
                // return below.
                using (Dalrilor.Devices.iOS.Mdm.MdmClient mdm = await Dalrilor.Devices.iOS.Mdm.MdmClient.Create(muxer, device, cancellationToken).ConfigureAwait(false))
                {
                    await mdm.SendHello(cancellationToken).ConfigureAwait(false);

                    // The whole file is read synchronously into memory and sent as raw bytes,
                    // unchanged.
                    byte[] data = File.ReadAllBytes(profile.FullName);
                    var status = await mdm.InstallProfile(data, cancellationToken).ConfigureAwait(false);
                    if (status == Dalrilor.Devices.iOS.Mdm.MdmStatusCode.Acknowledged)
                    {
                        context.Console.Out.WriteLine("Successfully installed the configuration profile.");
                    }
                    else
                    {
                        context.Console.Error.WriteLine($"An error occurred while installing the configuration profile {status}.");
                        return ExitCode.InvalidOperation;
                    }
                }

                // Reached only when the device answered Acknowledged.
                return ExitCode.Success;
            });
        }

        /// <summary>
        /// Builds the list subcommand. It needs only the udid and license options.
        /// </summary>
        public static Command CreateListCommand()
        {
            Command result = new Command("list", "List all installed mobile configuration profiles");

            result.Add(CommonOptions.Udid());
            result.Add(CommonOptions.License());

            result.Handler = CommandHandler.Create<InvocationContext, IHost, string, FileInfo>(List);
            return result;
        }

        /// <summary>
        /// Both arguments are checked up front because the callback uses context for output and
        /// host for service lookup. A null argument throws before Execute is called.
        /// </summary>
        public static Task<int> List(InvocationContext context, IHost host, string udid, FileInfo license)
        {
            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (host is null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            return CommonOptions.Execute(context, host, udid, license, async (muxer, device, cancellationToken) =>
            {
                context.Console.Out.WriteLine($"Listing configuration profiles for device {device.Udid}.");
                context.Console.Out.WriteLine();

                // The client is created through the factory registered in Main and disposed when
                // the block ends.
                using (var mdm = await host.Services.GetService<Dalrilor.Devices.iOS.Mdm.IMdmClientFactory>().Create(muxer, device, cancellationToken).ConfigureAwait(false))
                {
                    await mdm.SendHello(cancellationToken).ConfigureAwait(false);

                    var profiles = await mdm.GetProfileList(cancellationToken).ConfigureAwait(false);
                    var table = new TableView<Dalrilor.Devices.iOS.Mdm.InstalledProfile>
                    {
                        Items = profiles
                    };

                    // Giving the region an int.MaxValue width and height keeps the table from
                    // being clipped to the console size.
                    var screenRegion = new Region(0, 0, int.MaxValue, int.MaxValue, true);

                    // The trailing space in each cell keeps adjacent columns apart. The last
                    // column, Status, needs no trailing space.
                    table.AddColumn(profile => $"{profile.DisplayName} ", "Name");
                    table.AddColumn(profile => $"{profile.Identifier} ", "Identifier");
                    table.AddColumn(profile => $"{profile.UUID} ", "UUID");
                    table.AddColumn(profile => $"{profile.Version} ", "Version");
                    table.AddColumn(profile => $"{(profile.IsActive ? "active" : "inactive")}", "Status");

                    // The output mode comes from the parsed command line. resetAfterRender
                    // restores the terminal's formatting after the table is drawn.
                    var renderer = new ConsoleRenderer(
                        context.Console,
                        mode: context.BindingContext.OutputMode(),
                        resetAfterRender: true);

                    var console = context.Console;

                    // ScreenView renders to a terminal. A console that is not an ITerminal is
                    // wrapped in a VirtualTerminal, which first tries to enable virtual-terminal
                    // processing.
                    if (!(console is ITerminal))
                    {
                        console = new VirtualTerminal(console, VirtualTerminalMode.TryEnable());
                    }

                    var screen = new ScreenView(renderer, console)
                    {
                        Child = table
                    };

                    screen.Render(screenRegion);

                    // Two line breaks move the summary below the rendered table.
                    context.Console.Out.WriteLine();
                    context.Console.Out.WriteLine();

                    // For example, a device with three installed profiles prints "Found 3 mobile
                    // configuration profile(s)."
                    context.Console.Out.WriteLine($"Found {profiles.Count} mobile configuration profile(s).");
                }

                return ExitCode.Success;
            });
        }

        /// <summary>
        /// Builds the remove subcommand. The profile is selected by identifier, UUID and version,
        /// and none of these options is required.
        /// </summary>
        private static Command CreateRemoveCommand()
        {
            Command result = new Command("remove", "Removes a mobile configuration profile from an iOS device");

            result.Add(CommonOptions.Udid());
            result.Add(CommonOptions.License());

            // If this option is omitted, identifier binds as null and is passed on as is.
            result.Add(new Option<string>(
                   aliases: new string[] { "--identifier", "-i" },
                   description: "Identifier of the configuration profile to remove")
            {
                ArgumentHelpName = "identifier"
            });

            // If this option is omitted, uuid binds as null.
            result.Add(new Option<string>(
                   aliases: new string[] { "--uuid" },
                   description: "UUID of the configuration profile to remove")
            {
                ArgumentHelpName = "identifier"
            });

            // If this option is omitted, version binds as default(int), so 0 reaches
            // RemoveProfile.
            result.Add(new Option<int>(
                   aliases: new string[] { "--version", "-v" },
                   description: "Version of the configuration profile to remove")
            {
                ArgumentHelpName = "version"
            });

            // The type arguments follow the parameter order of Remove, and binding works by
            // parameter name. A new option therefore needs a matching parameter name and type.
            result.Handler = CommandHandler.Create<InvocationContext, IHost, string, FileInfo, string, string, int>(Remove);
            return result;
        }

        /// <summary>
        /// As in Install, context and host are used without a null check.
        /// </summary>
        private static Task<int> Remove(InvocationContext context, IHost host,
            string udid, FileInfo license, string identifier, string uuid, int version)
        {
            return CommonOptions.Execute(context, host, udid, license, async (muxer, device, cancellationToken) =>
            {
                context.Console.Out.WriteLine($"Removing configuration profile from device {device.Udid}");

                // The client is created directly, as in Install, and is disposed at the end of the
                // block.
                using (Dalrilor.Devices.iOS.Mdm.MdmClient mdm = await Dalrilor.Devices.iOS.Mdm.MdmClient.Create(muxer, device, cancellationToken).ConfigureAwait(false))
                {
                    await mdm.SendHello(cancellationToken).ConfigureAwait(false);

                    // The result of RemoveProfile is not inspected. The success message prints
                    // whenever the call completes without throwing.
                    await mdm.RemoveProfile(identifier, uuid, version, cancellationToken).ConfigureAwait(false);
                    context.Console.Out.WriteLine("Successfully removed the configuration profile.");
                }

                // The handler reaches this return after any removal that did not throw, whatever
                // the device answered.
                return ExitCode.Success;
            });
        }
    }
}
