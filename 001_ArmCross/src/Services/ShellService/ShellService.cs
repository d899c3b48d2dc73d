/*
 * Runs a foreground worker thread that drains a FIFO queue of actions and posts each one to the
 * Avalonia UI dispatcher. Window changes all go through this queue: the preloader, then the main
 * window once the preloader's Loaded event fires, plus the connection-drop dialog and relogin.
 * Network status changes from NetService add drop or relogin actions to the queue. InitPreloader
 * must run first, because its Loaded handler is what calls InitShell. Stop ends the worker loop,
 * and Logout or ReLogin also stop every App service reachable by reflection.
 */
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using ArmCross.Models;
using ArmCross.Views;
using Avalonia.Controls;
using ArmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArmCross.Services;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.NetService;
using Avalonia.Logging;
using DozorResponseModel = ArmCross.Models.DozorResponseModel;

namespace ArmCross.Services.ShellService
{
    public class ShellService : IService
    {
        public static Dispatcher UIThread { get; } =
            Dispatcher.UIThread;

        public bool HasReady { get; set; }
        public bool PreloaderLoaded { get; set; } = false;

        /// <summary>
        /// Shared between callers of AddAction and the worker. It is guarded by mutex, and the
        /// worker always takes index 0, so actions run in the order they were added.
        /// </summary>
        private List<Action> actions { get; set; }

        public Window MainWindow  { get => App.MainWindow; }
        public Window ConnectionWindow { get; private set; }

        /// <summary>
        /// Sets and shows the new window before the old one is closed, so one window stays open
        /// during the swap. App.MainWindow must already hold a window, because the old one is
        /// closed unconditionally.
        /// </summary>
        private void changeMainWindow(Window _w)
        {
            var oldMW = App.MainWindow;
            App.MainWindow = _w;
            App.MainWindow.Show();
            oldMW.Close();
        }

        public event EventHandler UIConstructed;

        public ShellService()
        {
            App.NetService.ChangeNetStatus += OnChangeNetStatusHandler;
            HasReady = true;
            actions = new List<Action>(100);
            mutex = new Mutex();
            flag_shell_live = true;
            // IsBackground = false keeps the process alive until flag_shell_live is cleared and
            // the loop ends.
            thread = new Thread(ShellWorker)
            {
                Priority = ThreadPriority.Highest,
                Name = "ShellService Worker",
                IsBackground = false
            };
            App.ThreadService.AddThread(thread);
            thread.Start();
        }

        public void InitPreloader()
        {
            Action action = () =>
            {
                try
                {
                    PreloaderLoaded = false;
                    var preloaderWindow = new PreloaderWindow
                    {
                        DataContext = new PreloaderWindowViewModel(),
                    };

                    (preloaderWindow.DataContext as PreloaderWindowViewModel).SetUI(preloaderWindow);

                    // On a reconnect, the tabs of the existing main window are disposed before it
                    // is replaced by the preloader.
                    if (App.NetService.HasReconnect && App.MainWindow is MainWindow)
                    {
                        ((App.MainWindow as MainWindow).DataContext as MainWindowViewModel)?.DisposeAllTabs();
                    }

                    changeMainWindow(preloaderWindow);

                    App.PreloaderService.Start((preloaderWindow.DataContext as PreloaderWindowViewModel));
                }
                catch (Exception exception)
                {
                    App.LogService.Print(exception);
                }
            };

            // The handler is subscribed before the action is queued, so it is already in place
            // when the queued action starts the preloader.
            App.PreloaderService.Loaded += OnPreloaderLoad;
            AddAction(action);
        }

        private void OnPreloaderLoad(object sender, EventArgs e)
        {
            // Unsubscribes itself, so each InitPreloader call leads to exactly one InitShell.
            App.PreloaderService.Loaded -= OnPreloaderLoad;
            PreloaderLoaded = true;
            InitShell();
        }

        public void InitShell()
        {
            Action action = () =>
            {
                var window = new MainWindowViewModel
                {
                    DockLayout = App.UIService.Layout,
                    DockFactory = App.UIService.Factory,
                };
                MainWindow mainWindow = new MainWindow()
                {
                    ViewModel = window,
                };
                window.UserControl = mainWindow;
                // The same window is stored in both view-model fields.
                window.ui = mainWindow;


                changeMainWindow(mainWindow);

                // Roles are applied only after the window is shown. UIConstructed is raised last,
                // after hotkeys have started.
                window.SetUIOnRoles(App.DataService.Roles);

                App.HotkeyService.Start();

                UIConstructed?.Invoke(this, EventArgs.Empty);
            };
            AddAction(action);
        }

        public void InitUI(RolesModel roles)
        {
            // Does nothing while the main window is not a MainWindow, for example while the
            // preloader or login window is shown.
            if (!(MainWindow is MainWindow)) return;

            MainWindowViewModel viewModel = (MainWindow as MainWindow).DataContext as MainWindowViewModel;
            if (viewModel == null) return;

            viewModel.SetUIOnRoles(roles);
        }

        private void stopAllServices()
        {
            // Collects every type in the loaded assemblies that implements IService.
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes().Where(t =>
                    t.GetInterfaces().Any(i => i == typeof(IService))
                ).Select(x => x));

            foreach (var _service in types)
            {
                // A service is found through a public static App field whose type has the same
                // simple name. Types with no such field, or whose field is null, are skipped.
                var field = typeof(App).GetFields().FirstOrDefault(f => f.IsStatic && f.FieldType.Name == _service.Name);
                var service = (field?.GetValue(Avalonia.Application.Current)) as IService;
                if (service is null) continue;
                service.Stop();
            }
        }

        /// <summary>
        /// Set by ReLogin. When it is true, Logout leaves shutdown to ReLogin's own Shutdown call.
        /// </summary>
        private bool reloginInProcess = false;
        public void Logout()
        {
            App.MainWindow.Close();
            App.ShellService.Stop();
            stopAllServices();
            if (!reloginInProcess) App.ControlledLifetime?.Shutdown(1);
        }

        public void ReLogin()
        {
            Process pr = Process.GetCurrentProcess();

            try
            {
                reloginInProcess = true;

                string processPath = pr.MainModule.FileName;

                // A new copy of the current executable is started before this one stops its
                // services and exits with code 1. Any failure is only logged.
                Process.Start(processPath);

                App.ShellService.Stop();
                stopAllServices();

                App.ControlledLifetime.Shutdown(1);
            }
            catch (Exception e)
            {
                App.LogService.Print("Exception from relogin application: " + e.Message, $"{nameof(ShellService)}", true);
            }
        }

        public void ConnectionDrop(DozorResponseModel.ConnectionDropModel cd)
        {
            try
            {
                // Removes the three Loaded handlers while PreloaderService still reports bound
                // handlers. Any exception here is swallowed.
                while (App.PreloaderService.ExistBindersLoaded)
                {
                    App.PreloaderService.Loaded -= OnPreloaderLoad;
                    App.PreloaderService.Loaded -= App.DataService.PreloaderService_Loaded;
                    App.PreloaderService.Loaded -= App.ResponseService.PreloaderService_Loaded;
                }
            }
            catch { }

            // A drop that happens before the preloader has finished loading shows no dialog.
            if (!App.PreloaderService.HasLoaded) return;

            try
            {
                // Only a connection taken over by another user stops NetService. Other reasons
                // keep it running.
                if (cd.Reason == DozorResponseModel.ConnectionDropReasons.OtherUserConnection) App.NetService.Stop();

                var window = new ConnectionDropWindow();
                window.DataContext = new ConnectionDropWindowViewModel(cd);
                (window.DataContext as ConnectionDropWindowViewModel).UserControl = window;
                ConnectionWindow = window;
                // The dialog is modal over the main window when one exists. Otherwise it opens as
                // a standalone window.
                if(App.ShellService.MainWindow != null)
                {
                    window.ShowDialog(App.ShellService.MainWindow);
                }
                else
                {
                    window.Show();
                }
            }
            catch (Exception e)
            {
                App.LogService.Print("Exception on ConnectionDropHandler: " + e.Message, $"{nameof(ShellService)}", true);
            }
        }

        public void ConnectionReset()
        {
            try
            {
                if (ConnectionWindow != null) ConnectionWindow.Close();
                // Restarting from the preloader subscribes OnPreloaderLoad again, so the main
                // window is rebuilt after loading.
                InitPreloader();
            }
            catch (Exception e)
            {
                App.LogService.Print("Exception on Close ConnectionDropWindow: " + e.Message, $"{nameof(ShellService)}", true);
            }
        }

        private void OnChangeNetStatusHandler(NetService.NetStatus status, string message = null)
        {
            // Relies on enum order: any status declared before ConnectionTimeout counts as a
            // network drop, while ConnectionTimeout itself does not. Reconnected queues a relogin,
            // and any other status is ignored.
            if (status < NetService.NetStatus.ConnectionTimeout)
            {
                AddAction(() => ConnectionDrop(new DozorResponseModel.ConnectionDropModel(DozorResponseModel.ConnectionDropReasons.NetworkProblem)));
            }
            else if (status == NetService.NetStatus.Reconnected)
            {
                AddAction(() => ReLogin());
            }
        }

        public void AddAction(Action action)
        {
            mutex.WaitOne();
            actions.Add(action);
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// The returned task completes once the action has run on the UI thread.
        /// </summary>
        public Task InvokeAction(Action action)
        {
            return UIThread.InvokeAsync(action).GetTask();
        }

        public Task<T> InvokeActionResult<T>(Action<T> action)
        {
            Func<T> action2 = () => { T res = default; action.Invoke(res); return res; };
            return UIThread.InvokeAsync(action2).GetTask();
        }

        public void KillThread(Thread th)
        {
            // The abort is posted to the UI thread, and this method returns without waiting for
            // it.
            var action = new Action(() => {
                th.Abort();
            });

            InvokeAction(action);
        }

        private bool flag_shell_live = false;
        private Thread thread;
        private Mutex mutex;

        public void Stop()
        {
            // Only clears the flag. The worker exits on its next loop check, which may come after
            // a sleep, and actions still queued are never run.
            flag_shell_live = false;
        }

        public void ClosedLoginWindow()
        {
            // Stops the worker when the login window closes or no main window exists.
            if (App.MainWindow is LoginWindow || App.MainWindow == null) Stop();
        }

        public Nullable<uint> requestingAffects = null;

        private void ShellWorker()
        {
            while (flag_shell_live)
            {
                // The queue is checked and posted one action per pass. The queue's own mutex is
                // taken only around the removal and the post.
                if (actions.Count > 0)
                {
                    try
                    {
                        mutex.WaitOne();
                        var action = actions[0];
                        actions.Remove(action);
                        // The task is not awaited, so the mutex is released as soon as the action
                        // is posted. The worker does not wait for it to run.
                        InvokeAction(action);
                        mutex.ReleaseMutex();
                    }
                    catch (Exception exception)
                    {
                        App.LogService.Print("Exception on ShellWorker: " + exception.Message, $"{nameof(ShellWorker)}", true);
                    }
                }
                else
                {
                    // When the queue is empty, the worker polls again after the configured
                    // Shell_SleepTimeout.
                    Thread.Sleep(App.ConfigurationService.Shell_SleepTimeout);
                }
            }
        }
    }
}
