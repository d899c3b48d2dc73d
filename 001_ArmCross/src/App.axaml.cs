/*
 * Holds the application-wide services as static fields of the Avalonia Application subclass, so
 * any code reaches them as App.X. Framework initialization loads the XAML, records the assembly
 * name and lifetime, and then hands control to Program.AppMain, which fills these fields.
 * StopServices goes through the concrete IService types in the loaded assemblies and calls Stop on
 * the instance held in the App field with the same name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ArmCross.Services;
using ArmCross.Views;
using System.Reflection;
using System.Linq;
using System;
using System.Collections.Generic;
using ArmCross.Services.ConfigurationService.ISavers;

namespace ArmCross
{
	public class App: Application
	{
		/// <summary>
		/// Reads and writes the main window through the classic desktop lifetime; the getter yields
		/// null under any other lifetime, while the setter requires that lifetime to be present.
		/// </summary>
		public static Window MainWindow
		{
			get { return (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow; }
			set { (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime).MainWindow = value; }
		}
		/// <summary>
		/// Set in OnFrameworkInitializationCompleted only when the lifetime supports controlled
		/// shutdown; stays null otherwise.
		/// </summary>
		public static IControlledApplicationLifetime ControlledLifetime { get; private set; }
		public static Services.AccountService.AccountService AccountService;
		public static Services.ConfigurationService.ConfigurationService ConfigurationService;
		public static Services.StringResourcesService.StringResourcesService StringResourcesService;
		public static Services.NetService.NetService NetService;
		public static Services.RequestService.RequestService RequestService;
		public static Services.ResponseService.ResponseService ResponseService;
		public static Services.DataService.DataService DataService;
		public static Services.LogService.LogService LogService;
		public static Services.CacheService.CacheService CacheService;
		public static Services.ThreadService.ThreadService ThreadService;
		public static Services.SoundService.SoundService SoundService;
		public static Services.ShellService.ShellService ShellService;
		public static Services.AffectService.AffectService AffectService;
		public static Services.ClassesService.ClassesService ClassesService;
		public static Services.ZoneTypesService.ZoneTypesService ZoneTypesService;
		public static Services.CommandsDescriptionService.CommandsDescriptionService CommandsDescriptionService;
		public static Services.ReferenceService.ReferenceService ReferenceService;
		public static Services.PreloaderService.PreloaderService PreloaderService;
		public static Services.AlarmService.AlarmsService AlarmService;
		public static Services.ImagesService.ImagesService ImagesService;
		public static Services.ServerOptionsService.ServerOptionsService ServerOptionsService;
		public static Services.SchedulesService.ScheduleService ScheduleService;
		public static Services.HotkeyService.HotkeyService HotkeyService;
		public static Services.CommandService.CommandService CommandService;
		public static Services.UIService.UIService UIService;
		public static Services.BrushService.BrushService BrushService;
		public static TimeSpan TimeShift { get; set; } = TimeSpan.Zero;
		#region Avalonia services
		/// <summary>
		/// программное имя сборки (не надо задавать в корпоте и авалониевкси)<br/>
		/// AppInfoService = App.GetType().Assembly.GetName()
		/// </summary>
		public static AssemblyName AppInfoService { get; private set; }
		#endregion
		public override void Initialize()
		{
			AvaloniaXamlLoader.Load(this);
		}
		public override void OnFrameworkInitializationCompleted()
		{
			AppInfoService = GetType().Assembly.GetName();
			if (ApplicationLifetime is IControlledApplicationLifetime life) ControlledLifetime = life;
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) MainWindow = desktop.MainWindow;
			base.OnFrameworkInitializationCompleted();
			// AppMain runs only after the base call, so the Avalonia platform and lifetime are
			// ready when services and the login window are created; it gets the arguments that
			// Program.Main stored before starting the app.
			Program.AppMain(this, Program._args);
		}
		public static void StopServices()
		{
			List<Type> sources;
			try
			{
				// Collects every non-interface, non-abstract type in every loaded assembly that
				// implements IService; an assembly whose types cannot be loaded throws here and
				// sends control to the catch, so no service is stopped.
				sources = (from x in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes().Where(t => typeof(IService).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)) select x).ToList();
				foreach (var type in sources)
				{
					var methodInfo_Stop = type.GetType().GetMethod("Stop");
					// A service type is matched to an App field only by its simple name, so a type
					// with no field of exactly that name is skipped; the fields are static, so the
					// object passed to GetValue is ignored.
					var FI = Current.GetType().GetRuntimeField(type.Name);
					if (FI != null)
					{
						var Instance = FI.GetValue(Current);
						// Null fields, such as services never created because configuration was
						// not ready in AppMain, are passed over.
						if (Instance != null && Instance is IService)
						{
							IService service = Instance as IService;
							service.Stop();
						}
					}
				}
			}
			catch (Exception exc)
			{
				// Any exception ends the loop, so services after the failing one are not stopped;
				// the message is logged with the localized unhandled-error text.
				LogService.Print(StringResourcesService["unhandledError"] + $": {exc.Message}", "ResponseService Router", true);
			}
		}
	}
}
