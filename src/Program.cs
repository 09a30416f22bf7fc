/*
 * Starts the app as a host that can run as a Windows service, serving the Startup web app on port
 * 23231 on every interface and running BroadcastProxyService in the background. NLog, configured
 * from nlog.config, takes over logging: the default providers are cleared and Trace is the minimum
 * level. Main sets up logging first, so failures while building or running the host are logged
 * before being rethrown.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Web;
using PROXY.Service;
using System;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace PROXY
{
    public class Program
    {
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.UseUrls("http://+:23231/");
                })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<BroadcastProxyService>();
                })
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                })
                .UseNLog();

        public static void Main(string[] args)
        {
            // Makes legacy code-page encodings available through Encoding.GetEncoding, which .NET
            // Core otherwise lacks.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            Logger logger = NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
            try
            {
                logger.Debug("---- init main ----");
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception exception)
            {
                logger.Error($"Stopped program because of exception: {exception}");
                throw;
            }
            finally
            {
                LogManager.Shutdown();
            }
        }
    }
}
