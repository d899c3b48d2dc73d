/*
 * Starts the desktop application: Main can wait for a debugger, stores the arguments and launches
 * Avalonia, whose App later calls AppMain once the framework is initialized. AppMain loads
 * configuration first, installs a handler for unhandled exceptions, may end other running copies,
 * and creates the App services and starts the thread and log services only when configuration is
 * ready. It then merges the bitmaps from Assets/Images into the application resources and opens
 * the login window.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Services.StringResourcesService;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using ArmCross.Services.NetService;
using ArmCross.Services.AccountService;
using ArmCross.Services.LogService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using Avalonia.Styling;
using Avalonia.Collections;
using Dock.Model;
using System.Linq;
using ArmCross.ViewModels;
using ArmCross.Views;

namespace ArmCross
{
	class Program
	{
		// Initialization code. Don't use any Avalonia, third-party APIs or any
		// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
		// yet and stuff might break.
		public static string[] _args;
		public static void Main(string[] args)
		{
			// With --debug-mode-attach the process polls every 100 ms and continues only once a
			// debugger is attached; there is no timeout.
			if (args.Contains("--debug-mode-attach"))
			{
				Console.WriteLine("Attach debugger and use 'Set next statement'");
				while (true)
				{
					Thread.Sleep(100);
					if (Debugger.IsAttached)
					{
						break;
					}
				}
			}
			// Stored before Avalonia starts because AppMain receives its arguments from App, which
			// reads this field.
			_args = args;

			BuildAvaloniaApp()
				.StartWithClassicDesktopLifetime(args);
		}

		/// <summary>
		/// программная инициализация
		/// </summary>
		/// <param name="app">настояющий экземпляр приложения</param>
		/// <param name="args">аргументы запуска программы</param>
		public static void AppMain(Application app, string[] args)
		{
			// Configuration comes first: KillOtherInstances reads App_RemoveOtherExec from it, and
			// HasReady decides below whether any other service is created.
			App.ConfigurationService = new ConfigurationService(new TextFileSaver("config.json"));

			AppDomain.CurrentDomain.UnhandledException += AppUnhandledException;

			// если запущен дополнительный инстанс, завершить все остальные процессы этой сборки,
			// даже если они были запущены с разных папок

			KillOtherInstances(args);

			// When configuration is not ready, every service field stays null, yet image loading
			// and the login window below still run.
			if (App.ConfigurationService.HasReady)
			{
				App.StringResourcesService = new StringResourcesService();
				App.NetService = new NetService();
				App.AccountService = new AccountService();
				App.LogService = new LogService();
				App.DataService = new Services.DataService.DataService();
				App.ThreadService = new Services.ThreadService.ThreadService();
				App.CacheService = new Services.CacheService.CacheService();
				App.SoundService = new Services.SoundService.SoundService();
				App.UIService = new Services.UIService.UIService();
				App.ShellService = new Services.ShellService.ShellService();
				App.ResponseService = new Services.ResponseService.ResponseService();
				App.RequestService = new Services.RequestService.RequestService();
				App.AffectService = new Services.AffectService.AffectService();
				App.ClassesService = new Services.ClassesService.ClassesService();
				App.ZoneTypesService = new Services.ZoneTypesService.ZoneTypesService();
				App.CommandsDescriptionService = new Services.CommandsDescriptionService.CommandsDescriptionService();
				App.PreloaderService = new Services.PreloaderService.PreloaderService();
				App.ReferenceService = new Services.ReferenceService.ReferenceService();
				App.AlarmService = new Services.AlarmService.AlarmsService();
				App.ImagesService = new Services.ImagesService.ImagesService();
				App.ScheduleService = new Services.SchedulesService.ScheduleService();
				App.HotkeyService = new Services.HotkeyService.HotkeyService();
				App.CommandService = new Services.CommandService.CommandService();
				App.BrushService = new Services.BrushService.BrushService();
				// Started only after every service has been constructed; no other service is
				// started here.
				App.ThreadService.Start();
				App.LogService.Start();
			}

			loadImgResources();
			
			// The view model gets a back-reference to its window after DataContext is set, through
			// a ViewModelBase cast, so the DataContext must derive from ViewModelBase.
			App.MainWindow = new LoginWindow
			{
				DataContext = new LoginWindowViewModel()
			};
			((ViewModelBase)App.MainWindow.DataContext).UserControl = App.MainWindow;
		}

		private static void KillOtherInstances(string[] args)
		{
			// The -ignoreThreads argument skips killing other copies regardless of configuration.
			if (args.Contains("-ignoreThreads")) return;
			if (App.ConfigurationService.App_RemoveOtherExec)
			{
				try
				{
					var curProcess = Process.GetCurrentProcess();
					// Processes are matched only by process name, not by path, so copies started
					// from other folders are killed too; the current process is excluded by Id.
					var processes = Process.GetProcesses().Where(p => p.ProcessName.CompareTo(curProcess.ProcessName) == 0 && p.Id != curProcess.Id);
					foreach (var p in processes) p.Kill();
				}
				catch (Exception exc)
				{
					// A failure, such as being unable to kill one process, stops the remaining
					// kills; the null-conditional call matters because AppMain calls this before
					// it creates LogService.
					App.LogService?.Print("Program: exception on kill other processes: " + exc.Message, null, true);
				}
			}
		}

		// Avalonia configuration, don't remove; also used by visual designer.
		public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.LogToTrace()
			.UseReactiveUI();
		/// <summary>
		/// пользовательская обработка фильтруемых необработанных исключений
		/// </summary>
		private static void AppUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Logs the event text and sender in every case, plus the exception itself when
			// ExceptionObject is an Exception, then queues through ShellService an error message
			// box telling the user the program is closing.
			Exception exc = e.ExceptionObject as Exception;
			if (exc != null)
			{
				App.LogService.Print($"Critical error (unhandled exception): {e}, sender: {sender}", "App", true);
				App.LogService.Print(exc);
			}
			else
				App.LogService.Print($"Critical error (unhandled exception): {e}, sender: {sender}", "App", true);
			App.ShellService.AddAction(() => {
				MB.Show("Нам очень жаль, но что-то пошло не так и программа завершает свою работу", "Ошибка программы", MessageBoxButton.OK, MessageBoxImage.Error, null);
			});
		}

		/// <summary>
		/// подгрузка иконок, используемых напрямую кодом во ViewModel'ах (загружаются из папки Assets/Images)
		/// </summary>
		/// <remarks>
		/// загружаются в ресурсы приложения, поэтому нужно внимательно следить, чтобы имена файлов в папке РЕСУРСОВ
		/// не пересекались с остальными ресурсами приложения
		/// </remarks>
		private static void loadImgResources()
		{
			// The path is relative, so it resolves against the current working directory.
			const string ASSETS_DIR = "Assets/Images";
			DirectoryInfo di = new DirectoryInfo(ASSETS_DIR);

			var files = di.EnumerateFiles().GetEnumerator();

			ResourceDictionary rd = new ResourceDictionary();
			while (files.MoveNext())
			{
				FileInfo fi = files.Current;
				// Each file is decoded as a bitmap and keyed by its file name with extension; for
				// example, logo.png becomes the resource key logo.png. A file that is not a
				// readable image throws here.
				var pic = new Bitmap(fi.FullName);
				rd.Add(fi.Name, pic);
			}
			// Merged only after all files load, so a failure on any file adds none of them.
			Application.Current.Resources.MergedDictionaries.Add(rd);
		}
	}
}
