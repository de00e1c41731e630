using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Security.Cryptography;
using System.Text;

namespace XcuitRunner
{
    /// <summary>
    /// CommandLineBuilder extensions for the header line and the --machine-id option.
    /// </summary>
    public static class CommandLineBuilderExtensions
    {
        /// <summary>
        /// Writes the header and a blank line to standard output before the command runs.
        /// </summary>
        public static CommandLineBuilder WriteHeader(this CommandLineBuilder builder, string header)
        {
            return builder.AddMiddleware(async (context, next) =>
            {
                context.Console.Out.WriteLine(header);
                context.Console.Out.WriteLine();
                await next(context).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Adds --machine-id to the root command; when given, the machine ID that a license is
        /// issued for is written and no command runs.
        /// </summary>
        public static CommandLineBuilder UseMachineIdOption(this CommandLineBuilder builder)
        {
            var option = new Option<bool>("--machine-id", "Write the ID of this machine, for which a license is issued");
            builder.Command.AddOption(option);

            return builder.AddMiddleware(async (context, next) =>
            {
                if (context.ParseResult.HasOption(option))
                {
                    context.Console.Out.WriteLine(GetMachineId());
                }
                else
                {
                    await next(context).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// The machine ID: the hex SHA-256 of the machine's name.
        /// </summary>
        private static string GetMachineId()
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }
    }
}
