using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BelmeRen.AuthServer;
using BelmeRen.Host;
using BelmeRen.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Rg.Plugins.Popup.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeRen.Tests
{
    /// <summary>
    /// One run of the app on the host's stand-in phone, as a new process would start it, with its
    /// data in a temporary folder and the sign-in stand-in on 127.0.0.1. What the phone prints is
    /// kept in Output.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        public static readonly string DataFolder = Directory.CreateTempSubdirectory("belmeren-tests").FullName;
        public static readonly string SessionFile = Path.Combine(DataFolder, "session");
        private static readonly string AuthUrl = $"http://127.0.0.1:{FreePort()}";
        private static WebApplication _server;

        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        static AppRun()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Environment.SetEnvironmentVariable("BELMEREN_AUTH_URL", AuthUrl);
            StartServer();
        }

        public AppRun(bool keepSession = false)
        {
            if (!keepSession)
            {
                File.Delete(SessionFile);
            }
            // A new process would start these afresh.
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            typeof(SessionService).GetField("_current", hidden).SetValue(null, null);
            typeof(CookieService).GetField("_container", hidden).SetValue(null, new CookieService.CookieContainer());
            ((IList)typeof(PopupNavigation).GetField("_popupStack", hidden).GetValue(PopupNavigation.Instance)).Clear();
            Console.SetOut(_output);
            Assert.True(Phone.Start());
        }

        public Phone Phone { get; } = new Phone();

        public string Output => _output.ToString();

        public string Screen => Phone.Screen;

        /// <summary>
        /// Carries out the commands and returns what the phone printed meanwhile.
        /// </summary>
        public string Do(params string[] commands)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string command in commands)
            {
                Phone.Do(command);
            }
            return Output.Substring(start);
        }

        public string LogIn()
        {
            return Do("link 2", "tap Log In", "type Username or Email Address = alice", "type Password = wonderland1", "tap Log In");
        }

        public static void StartServer()
        {
            _server = SignInServer.Create(new[] { "--urls", AuthUrl });
            _server.Start();
        }

        public static void StopServer()
        {
            _server.StopAsync().Wait();
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", null);
            Environment.SetEnvironmentVariable("DEVICE_NETWORK", null);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
