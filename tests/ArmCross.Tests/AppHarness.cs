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
using System.Windows.Input;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Avalonia.Threading;
using Newtonsoft.Json;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ArmCross.Tests.TestApp))]
// one Application and UI thread for the run, as in the program (ShellService keeps the UI dispatcher in a static)
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ArmCross.Tests
{
    // The program's App (App.xaml: themes, styles) headless; Program.AppMain runs per login in AppHarness.
    public class TestApp : App
    {
        /// <summary>
        /// Avalonia.Headless.XUnit looks for a static BuildAvaloniaApp on the type named in
        /// AvaloniaTestApplication and starts the session from the builder it returns.
        /// </summary>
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
            // The App assembly's name, not the test host's, so the program sees its own assembly.
            typeof(App).GetProperty(nameof(AppInfoService)).SetValue(null, typeof(App).Assembly.GetName());
            // Taken once after App.xaml is applied, so that Login can put back whatever a run of
            // SetAppColor removed.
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
        /// <summary>
        /// Port 0 lets the OS pick a free port; Login reads it back after Start.
        /// </summary>
        private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Set by the UIConstructed handler; the login loop polls it.
        /// </summary>
        private bool shellConstructed;
        private readonly List<Exception> uiErrors = new List<Exception>();

        public LoginWindow LoginWindow { get; private set; }

        public MainWindowViewModel Main => (App.MainWindow as MainWindow)?.ViewModel;

        // the server's data of an earlier login (its Store) to log in again to
        public DozorServer.Store Store { get; private set; }

        /// <summary>
        /// A timeout or other exception disposes the harness before rethrowing, so the server and
        /// the App services do not outlive the failed test.
        /// </summary>
        public static async Task<AppHarness> LoginAs(string login, string password = null, DozorServer.Store store = null)
        {
            var harness = new AppHarness { Store = store };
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
            // Set for this thread and for threads started later, so the result does not depend on
            // the machine's culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            // Subscribed before AppMain runs, so exceptions raised during the login are collected
            // too.
            Dispatcher.UIThread.UnhandledException += OnUIThreadException;
            // Windows open before this login never count as opened by a command in Opened<T>.
            UI.seen = new HashSet<Window>(UI.Windows());
            // put back what the last login's SetAppColor took (App_Color 0 keeps Styles[0..4]); each change reaches every live control
            var styles = Application.Current.Styles;
            // If the live styles are still a prefix of the snapshot, only the tail is added back.
            // For example, 4 styles left gives Skip(4), which adds Styles[4..]. Any other state is
            // rebuilt from scratch.
            if (!styles.SequenceEqual(TestApp.AppStyles.Take(styles.Count)))
                styles.Clear();
            styles.AddRange(TestApp.AppStyles.Skip(styles.Count));

            // A store passed to LoginAs is reused, so the new login sees what the earlier one
            // changed.
            var store = Store ??= new DozorServer.Store(File.ReadAllText("seed.json"));
            server.Start();
            // A background thread, so a blocked AcceptTcpClient never keeps the test process
            // alive.
            new Thread(() => Serve(store)) { IsBackground = true }.Start();

            var config = new ConfigurationsModel();
            config.SetDefault();
            // The OS assigns the port only at Start, so it is read after Start.
            config.Net_PrimaryServerPort = ((IPEndPoint)server.LocalEndpoint).Port;
            // Written before AppMain, which reads config.json from the working folder.
            File.WriteAllText("config.json", JsonConvert.SerializeObject(config));

            typeof(App).Assembly.GetType("ArmCross.Program").GetMethod("AppMain")
                .Invoke(null, new object[] { Application.Current, new[] { "-ignoreThreads" } });
            // Subscribed only after AppMain, because App.ShellService is one of the services
            // AppMain makes.
            App.ShellService.UIConstructed += (sender, e) => shellConstructed = true;

            LoginWindow = (LoginWindow)App.MainWindow;
            LoginWindow.Show();
            LoginWindow.FindControl<TextBox>("loginField").Text = login;
            LoginWindow.FindControl<TextBox>("passwField").Text = password;
            ((LoginWindowViewModel)LoginWindow.DataContext).LoginCommandHandler();

            var error = LoginWindow.FindControl<TextBlock>("login_info");
            // Ends on either outcome: the main UI built, or the login window's error shown.
            // Awaiting the delay lets the UI thread run its jobs between polls.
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
                    // One thread per connection, so the program can hold several connections at
                    // once.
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
            // Marked handled so the dispatcher does not rethrow and the test keeps running;
            // Dispose reports the exception.
            e.Handled = true;
        }

        public void Dispose()
        {
            App.ShellService.Logout();
            // what closing the windows set going runs now, while its exceptions still count for this test
            for (var until = DateTime.Now.AddMilliseconds(200); DateTime.Now < until; Thread.Sleep(10))
                Dispatcher.UIThread.RunJobs();
            // Removed only after the pump, so errors from closing the windows are still collected.
            Dispatcher.UIThread.UnhandledException -= OnUIThreadException;
            // the local cache lives as long as the process: empty it, so that every login starts as on a fresh install
            var cache = App.CacheService.CacheController;
            var cleared = new ManualResetEventSlim();
            cache.ClearAll();
            // Queued after ClearAll, so the cache worker reaches it only once the clear has run.
            // The wait is capped at 5 s.
            cache.AddAction(cleared.Set);
            cleared.Wait(5000);
            cache.StopWorker();
            App.ThreadService.Stop();
            // Makes the blocked AcceptTcpClient throw, which ends Serve.
            server.Stop();
            // Thrown last, so that all cleanup above has run first.
            if (uiErrors.Count > 0)
                throw new AggregateException("exceptions on the UI thread", uiErrors);
        }
    }

    // Helpers the job tests share (using static ArmCross.Tests.UI).
    public static class UI
    {
        public static IEnumerable<Window> Windows() => ((IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime).Windows;

        // the windows open when the test logged in (AppHarness.Login) and those Opened gave since
        internal static HashSet<Window> seen;

        public static async Task WaitFor(Func<bool> done, int seconds = 10)
        {
            // Polls every 20 ms. The final Assert checks done() once more, so a timeout shows up
            // as an assertion failure.
            for (var until = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < until;)
                await Task.Delay(20);
            Assert.True(done());
        }

        // the window of type T that the last command opened
        public static async Task<T> Opened<T>(int seconds = 10) where T : Window
        {
            await WaitFor(() => Windows().OfType<T>().Any(w => !seen.Contains(w)), seconds);
            var window = Windows().OfType<T>().First(w => !seen.Contains(w));
            // Recorded, so a later call returns the next new window and not this one.
            seen.Add(window);
            return window;
        }

        // the text of the message box that shows up; answers it with the button of that string key
        public static async Task<string> Message(string answer = "ok", int seconds = 10)
        {
            var box = await Opened<MessageBoxWindow>(seconds);
            var text = string.Join(" | ", box.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Matched by the localized caption of the key. Raising Click runs the button's Click
            // handler, not only its Command.
            box.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == App.StringResourcesService[answer])
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return text;
        }

        public static void Run(object command, object parameter = null) => ((ICommand)command).Execute(parameter);

        public static void Press(Window window, string key)
        {
            // Unlike Message, this runs the button's Command directly, and only after checking
            // that the button is enabled.
            var button = window.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == App.StringResourcesService[key]);
            Assert.True(button.IsEffectivelyEnabled);
            button.Command.Execute(button.CommandParameter);
        }

        public static SiteModel Site(string name) => App.DataService.Sites.FirstOrDefault(s => s.Name == name);
    }
}
