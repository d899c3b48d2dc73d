using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Avalonia.Threading;
using Newtonsoft.Json;

[assembly: AvaloniaTestApplication(typeof(ArmCross.Tests.TestApp))]
// one Application and UI thread for the run, as in the program (ShellService keeps the UI dispatcher in a static)
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ArmCross.Tests
{
    // The program's App (App.xaml: themes, styles) headless; Program.AppMain runs per login in AppHarness.
    public class TestApp : App
    {
        public static AppBuilder BuildAvaloniaApp()
        {
            var builder = AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
            // the program swaps its windows through the desktop lifetime's MainWindow; the headless session gives no lifetime
            typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
            return builder;
        }

        // the styles App.xaml loads: MainWindowViewModel.SetAppColor takes Styles[4..8] away, once per program run
        public static IStyle[] AppStyles;

        public override void OnFrameworkInitializationCompleted()
        {
            typeof(App).GetProperty(nameof(AppInfoService)).SetValue(null, typeof(App).Assembly.GetName());
            AppStyles = Styles.ToArray();
        }
    }

    // The server stand-in on a free port of this process (fresh seed.json data), the App services made by Program.AppMain,
    // and a login through the login window. Usage (in an [AvaloniaFact], collection "App services"):
    //   using var app = await AppHarness.LoginAs("operator");          // password: login + "123" (README)
    //   app.Main (MainWindowViewModel), App.DataService, App.CacheService ...; Dispose logs out and stops the server.
    // A failed login returns too: app.LoginWindow shows the error (login_info), App.NetService.CurrentNetStatus tells why.
    // An exception in a UI-thread job (event handler, async void) does not cut the test off: Dispose throws it.
    public sealed class AppHarness : IDisposable
    {
        private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        private bool shellConstructed;
        private readonly List<Exception> uiErrors = new List<Exception>();

        public LoginWindow LoginWindow { get; private set; }

        public MainWindowViewModel Main => (App.MainWindow as MainWindow)?.ViewModel;

        public static async Task<AppHarness> LoginAs(string login, string password = null)
        {
            var harness = new AppHarness();
            try
            {
                await harness.Login(login, password ?? login + "123");
            }
            catch
            {
                harness.Dispose();
                throw;
            }
            return harness;
        }

        private async Task Login(string login, string password)
        {
            // the program reads config.json and Assets/ from its working folder
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            Dispatcher.UIThread.UnhandledException += OnUIThreadException;
            // put back what the last login's SetAppColor took (App_Color 0 keeps Styles[0..4]); each change reaches every live control
            var styles = Application.Current.Styles;
            if (!styles.SequenceEqual(TestApp.AppStyles.Take(styles.Count)))
                styles.Clear();
            styles.AddRange(TestApp.AppStyles.Skip(styles.Count));

            var store = new DozorServer.Store(File.ReadAllText("seed.json"));
            server.Start();
            new Thread(() => Serve(store)) { IsBackground = true }.Start();

            var config = new ConfigurationsModel();
            config.SetDefault();
            config.Net_PrimaryServerPort = ((IPEndPoint)server.LocalEndpoint).Port;
            File.WriteAllText("config.json", JsonConvert.SerializeObject(config));

            typeof(App).Assembly.GetType("ArmCross.Program").GetMethod("AppMain")
                .Invoke(null, new object[] { Application.Current, new[] { "-ignoreThreads" } });
            App.ShellService.UIConstructed += (sender, e) => shellConstructed = true;

            LoginWindow = (LoginWindow)App.MainWindow;
            LoginWindow.Show();
            LoginWindow.FindControl<TextBox>("loginField").Text = login;
            LoginWindow.FindControl<TextBox>("passwField").Text = password;
            ((LoginWindowViewModel)LoginWindow.DataContext).LoginCommandHandler();

            var error = LoginWindow.FindControl<TextBlock>("login_info");
            for (var until = DateTime.Now.AddSeconds(30); !shellConstructed && !error.IsVisible; await Task.Delay(20))
                if (DateTime.Now > until)
                    throw new TimeoutException($"login as {login}: {App.NetService.CurrentNetStatus}, preload loaded: {App.PreloaderService.HasLoaded}, window: {App.MainWindow?.GetType().Name}");
        }

        private void Serve(DozorServer.Store store)
        {
            try
            {
                while (true)
                {
                    var client = server.AcceptTcpClient();
                    new Thread(() => new DozorServer.Connection(client, store).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Dispose stopped the listener
            }
        }

        private void OnUIThreadException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            uiErrors.Add(e.Exception);
            e.Handled = true;
        }

        public void Dispose()
        {
            App.ShellService.Logout();
            // what closing the windows set going runs now, while its exceptions still count for this test
            for (var until = DateTime.Now.AddMilliseconds(200); DateTime.Now < until; Thread.Sleep(10))
                Dispatcher.UIThread.RunJobs();
            Dispatcher.UIThread.UnhandledException -= OnUIThreadException;
            // the local cache lives as long as the process: empty it, so that every login starts as on a fresh install
            var cache = App.CacheService.CacheController;
            var cleared = new ManualResetEventSlim();
            cache.ClearAll();
            cache.AddAction(cleared.Set);
            cleared.Wait(5000);
            cache.StopWorker();
            App.ThreadService.Stop();
            server.Stop();
            if (uiErrors.Count > 0)
                throw new AggregateException("exceptions on the UI thread", uiErrors);
        }
    }
}
