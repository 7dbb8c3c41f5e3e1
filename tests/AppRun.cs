using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using BelmeRen.AuthServer;
using BelmeRen.Host;
using BelmeRen.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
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

        /// <summary>
        /// Lets the phone run until the app shows an alert, as long as a request's timeout takes
        /// (100 seconds); a command that changes nothing keeps the phone's main loop turning.
        /// </summary>
        public void WaitForAlert()
        {
            for (int i = 0; i < 6 && !Screen.Contains("\nalert: "); ++i)
            {
                Phone.Do("network internet");
            }
        }

        public string LogIn()
        {
            return Do("link 2", "tap Log In", "type Username or Email Address = alice", "type Password = wonderland1", "tap Log In");
        }

        /// <summary>
        /// Starts the sign-in stand-in; a middleware given here sees each request first.
        /// </summary>
        public static void StartServer(Func<HttpContext, Func<Task>, Task> middleware = null)
        {
            _server = SignInServer.Create(new[] { "--urls", AuthUrl });
            if (middleware != null)
            {
                _server.Use(middleware);
            }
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
