// Stand-in for the System.CommandLine.Hosting package, which no registry serves: only the UseHost
// extension that Program.Main calls.
using System;
using System.CommandLine.Builder;
using System.Linq;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting
{
    /// <summary>
    /// Runs each command with a host built from the program's factory.
    /// </summary>
    public static class HostingExtensions
    {
        /// <summary>
        /// Builds the host before the command runs, hands the IHost to the handlers and disposes it
        /// after the command.
        /// </summary>
        public static CommandLineBuilder UseHost(this CommandLineBuilder builder, Func<string[], IHostBuilder> hostBuilderFactory)
        {
            return builder.AddMiddleware(async (context, next) =>
            {
                using (IHost host = hostBuilderFactory(context.ParseResult.UnparsedTokens.ToArray()).Build())
                {
                    context.BindingContext.AddService(typeof(IHost), _ => host);
                    await next(context).ConfigureAwait(false);
                }
            }, Invocation.MiddlewareOrder.Configuration);
        }
    }
}
