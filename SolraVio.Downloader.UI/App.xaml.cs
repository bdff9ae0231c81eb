/*
 * Starts the WPF downloader as a single instance and routes command-line tracks into its main
 * window. Main shows a splash screen, loads the settings, registers crash dumping, adds TLS
 * 1.1/1.2 to the allowed protocols and runs the app. On startup the first instance sets up
 * analytics, listens for arguments from later launches, builds the application context, theme,
 * audio and tag library, and opens the main window. Any later launch forwards its arguments and
 * exits. A track parsed from arguments is turned into a one-track search result in the main view
 * model, both at startup and whenever another launch forwards arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using Common;
using Common.Statistics;
using FlawlessCode;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.Logic.Enums;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts.Default;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.UI.ViewModels;
using SolraVio.Downloader.UI.Views;
using SolraVio.Miscellaneous.Tools;
using SolraVio.Miscellaneous.Win.Other;
using GAnalytics.Common;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;
using NLog;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;
using Common.Advertising;
using Track = SolraVio.Downloader.InfoSearch.Models.Track;

namespace SolraVio.Downloader.UI
{
	public partial class App : Application
	{
		/// <summary>
		/// Fixed id shared by the single-instance guard and the application-start statistics entry.
		/// </summary>
		private static readonly Guid _appId = new Guid("DD4FD05A-FC7E-43F3-92F1-8F971C795A8F");

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private static readonly SingleInstance _singleInstance = new SingleInstance(_appId);
	    /// <summary>
	    /// Shared by both analytics collectors; it holds no event-to-parameter mappings.
	    /// </summary>
	    private static readonly Dictionary<ApplicationEvents, Func<IParameter>> EmptyMapping = new Dictionary<ApplicationEvents, Func<IParameter>>();

	    private readonly CommandLineArgumentParser _commandLineArgumentParser = new CommandLineArgumentParser();

		private DefaultApplicationContext _defaultApplicationContext;
		private Track _sharedTrack;
		private MainViewModel _mainViewModel;
		/// <summary>
		/// Set once in Main so the crash handler can write its dump without building the path
		/// during a crash.
		/// </summary>
		private static string _callStackFile;
		private const string _callStackTraceDirectory = @"Dravoto\DravotoYoutubeToMp3Boom";
        private static IBoomAnalyticsSender _analyticsSender;
	    private static IUpdateStatisticsSender _updateAnalyticsSender;
		private static ApplicationSettings _applicationSettings;

		[STAThread]
		public static void Main()
		{
			var splashScreen = new SplashScreen("splashyoutubetomp3converter.png");
			splashScreen.Show(true);

			// Must be set before Run, because startup, analytics creation and crash handling all
			// read this static field.
			_applicationSettings = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3);

			_callStackFile = CallStackDumper.CreateCallStackVariableForUi(_callStackTraceDirectory);
			// Registered before the App exists so that terminating crashes during startup are
			// dumped too.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
			ApplicationSettings.ProgramAssembly = Assembly.GetExecutingAssembly();
       	    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11
				| SecurityProtocolType.Tls12;

			var app = new App();
			app.InitializeComponent();
			app.Run();
			// Run returns after OnExit has queued the finished event; this blocks until pending
			// analytics work completes.
			GAnalyticsWaiter.Instance.WaitWorkCompleted();
		}

		private void App_OnStartup(object sender, StartupEventArgs args)
		{
			if (_singleInstance.IsFirstInstance)
			{
			    _analyticsSender = CreateAnalyticsSender();
                _updateAnalyticsSender = CreateUpdateAnalyticsSender();
                StatisticLog.LogApplicationStart(_appId);
                _analyticsSender.SendEventApplicationStarted();

				GuiThreadDispatcher.InitializeInGuiThread();
				_singleInstance.ArgumentsReceived += SingleInstanceArgumentsReceived;
				_singleInstance.ListenForArgumentsFromSuccessiveInstances();
				_defaultApplicationContext = new DefaultApplicationContext();

				ApplyTheme();
				InitializeBass();
				InitializeTagLib();
				if (args != null && (args.Args.Length > 0))
				{

					// Arguments containing this flag are dropped before parsing; the rest go to
					// the parser, which may yield a track.
					var argsFiltered = args.Args.Where(a => !a.Contains("--NewFakeUpdateFeature")).ToArray();
					_sharedTrack = _commandLineArgumentParser.CheckAndProcessArguments(argsFiltered);
				}

				ShowMainWindow();
			}
			else
			{
				// Joins the arguments with single spaces, e.g. ["a", "b"] becomes "a b"; the first
				// instance receives this as one string.
				var argsString = string.Empty;
				foreach (var arg in args.Args)
				{
					if (!string.IsNullOrEmpty(argsString))
					{
						argsString += " ";
					}
					argsString += arg;
				}
				_singleInstance.PassArgumentsToFirstInstance(argsString);
				// Exits at once, so this instance never opens a window.
				Environment.Exit(0);
			}
		}

		private static IBoomAnalyticsSender CreateAnalyticsSender()
		{
			var analyticsCollector = SessionedGAnalyticsCollector.Create("UA-00000000-0",
				_applicationSettings.UserID.ToString(),
				_applicationSettings.CurrentApplicationShortName,
				_applicationSettings.Version,
				() => _applicationSettings.IsStatisticsInstalled,
				EmptyMapping);

			return new BoomAnalyticsSender(analyticsCollector);
		}

	    private static IUpdateStatisticsSender CreateUpdateAnalyticsSender()
	    {
            var analyticsCollector = SessionedGAnalyticsCollector.Create("UA-00000000-0",
                _applicationSettings.UserID.ToString(),
                _applicationSettings.CurrentApplicationShortName,
                _applicationSettings.Version,
                () => _applicationSettings.IsStatisticsInstalled,
                EmptyMapping);

	        return new BoomUpdateStatisticsSender(analyticsCollector);
	    }

		private void ApplyTheme()
		{
			_defaultApplicationContext.GlobalContext.ColorThemeManager.ChangeTheme(_defaultApplicationContext.GlobalContext.UserSettings.ColorTheme);
		}

		private void SingleInstanceArgumentsReceived(object sender, GenericEventArgs<string> args)
		{
			// Clears any earlier track first. The forwarded string is parsed as a one-element
			// array, so space-joined arguments arrive as a single argument.
			_sharedTrack = null;
			if (args != null)
			{
				_sharedTrack = _commandLineArgumentParser.CheckAndProcessArguments(new[] { args.Data });
			}
			InitializeSharedTrackSearchResult();
		}

		private void OnExit(object sender, ExitEventArgs e)
		{
			// Broadcast before the context is disposed, so listeners react while the shared
			// services still exist.
			Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.ApplicationClosing);

            // The context stays null if startup never built it.
            _defaultApplicationContext?.Dispose();

            _applicationSettings.SaveToRegistryUpdateCount();
		    StatisticLog.LogApplicationExit(false);
		    _analyticsSender.SendEventApplicationFinished();
		}

		private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			// Non-terminating exceptions are ignored here; only a crash that ends the process is
			// reported and dumped.
			if (unhandledExceptionEventArgs.IsTerminating)
			{
			    _analyticsSender.SendEventApplicationCrashed();
                CallStackDumper.Dump(unhandledExceptionEventArgs.ExceptionObject as Exception, _callStackFile, _applicationSettings.Version, _logger);
            }
		}

		private void InitializeBass()
		{
			BassNet.Registration("registered.user@example.com", "BASS_REGISTRATION_KEY");
			BassNet.UseBrokenLatin1Behavior = true;
			// Tries the default output device at 48 kHz; if that fails it falls back to device 0,
			// BASS's no-sound device. A second failure is only written to the console, and setup
			// continues.
			if (!Bass.BASS_Init(-1, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
			{
				if (!Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
				{
					Console.WriteLine("Unable to initialize BASS");
				}
			} 
			BassAac.LoadMe();
			// Network stream timeout of 30000 ms, i.e. 30 seconds.
			Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_TIMEOUT, 30000);

			Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_MP4_VIDEO, true);
			Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_AAC_MP4, true);
		}

		private static void InitializeTagLib()
		{
			TagLib.ByteVector.UseBrokenLatin1Behavior = true;
		}

		private void ShowMainWindow()
		{
			var mainView = new MainView();
			_mainViewModel = new MainViewModel(
				mainView,
				_defaultApplicationContext,
				SystemParameters.PrimaryScreenHeight,
                _analyticsSender,
				_updateAnalyticsSender,
                _applicationSettings);
			// The view model must exist before InitializeSharedTrackSearchResult, which writes
			// into its search and history view models.
			mainView.DataContext = _mainViewModel;
			InitializeSharedTrackSearchResult();

			// Re-centers once loaded, using the view model's height, e.g. screen height 1080 and
			// WindowHeight 700 give Top = 190.
			mainView.Loaded += (sender, args) =>
				{
					CenterWindowOnScreen(mainView, _mainViewModel);
				};

			mainView.WindowState = WindowState.Normal;
			mainView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			mainView.Show();
		}

		private void CenterWindowOnScreen(MainView mainView, MainViewModel mainViewModel)
		{
			mainView.Top = (SystemParameters.PrimaryScreenHeight - mainViewModel.WindowHeight) / 2;
			mainView.Left = (SystemParameters.PrimaryScreenWidth - mainView.Width) / 2;
		}

		private void InitializeSharedTrackSearchResult()
		{
			// Does nothing without a track name. Otherwise the search controller is reset and
			// reseeded with a result holding only this track.
			if (_sharedTrack != null && !string.IsNullOrEmpty(_sharedTrack.TrackName))
			{
				var searchResult = new SearchResult();
				searchResult.AppendTrack(_sharedTrack, false);
				_defaultApplicationContext.SearchContext.InfoSearchController.Reset();
				_defaultApplicationContext.SearchContext.InfoSearchController.Initialize(searchResult);
				_mainViewModel.WebSearchViewModel.SearchResultViewModel = new SearchResultViewModel(
					_defaultApplicationContext,
					searchResult,
					null,
					_mainViewModel.NavigationBarViewModel.HistoryViewModel,
                    _analyticsSender);
				if (!string.IsNullOrEmpty(_sharedTrack.ArtistName))
				{
					// With an artist the search box shows "Artist - Track", e.g. "A" and "B" give
					// "A - B"; otherwise just the track name.
					_mainViewModel.WebSearchViewModel.SearchText = _sharedTrack.ArtistName + " - "
						+ _sharedTrack.TrackName;
				}
				else
				{
					_mainViewModel.WebSearchViewModel.SearchText = _sharedTrack.TrackName;
				}
			}
		}
	}
}
