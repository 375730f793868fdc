/*
 * Loads configuration from file, starts logging, calls the old-version cleanup and registers
 * code-page encodings before building the container and running the resolved Agent. Exit code is 0
 * when Run completes and -1 when any exception escapes, after it is printed and logged as fatal.
 */
using Autofac;
using JalveBex.Core;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Injection;
using JalveBex.Core.Infrastructure.Logging;
using JalveBex.Core.Services;
using Serilog;
using System;
using System.Text;
using System.Threading.Tasks;

namespace JalveBex
{
    internal static class Program
    {
        private static async Task<int> Main()
        {
            try
            {
                var config = ConfigurationService.LoadFromFile();
                // A missing Agent section passes null logs settings.
                LoggerHelper.StartLogger(config.Agent?.Logs);
                CleanNetAssembliesHelper.DeleteOldVersions();
                // Makes code-page encodings available through Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                var startupConfiguration = await Bootstrapper.ResolveConfigurationAsync(config);
                // The container is disposed asynchronously whether Run completes or throws.
                await using var container = Container.Create(startupConfiguration);
                await container.Resolve<Agent>().Run().ConfigureAwait(false);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Log.Fatal(ex, "{ExceptionMessage}", ex.Message);
                return -1;
            }
            finally
            {
                // Runs on both exit paths, after any fatal entry is written.
                LoggerHelper.StopLogger();
            }
        }
    }
}
