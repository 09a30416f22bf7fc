/*
 * Starts the program in memory with a config.json written first. Tests run one at a time because
 * they share this file and the netman port.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PROXY.Tests
{
    /// <summary>
    /// Starts the program as Program.CreateHostBuilder joins it, with a fresh config.json.
    /// </summary>
    public static class TestProxy
    {
        public static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "config", "config.json");

        public static WebApplicationFactory<Program> Start(string address)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Only Address and Culture are written, so LogLevel keeps its default.
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(new { Address = address, Culture = "en" }));
            var factory = new WebApplicationFactory<Program>();
            // Reading Services builds and starts the host, so the background service is already
            // running when the test continues.
            _ = factory.Services;
            return factory;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds in all, then asserts the
            // condition once more.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }
    }
}
