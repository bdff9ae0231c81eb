/*
 * Tracks overall download progress and state for the UI, and exposes pause/resume and cancel
 * commands. It listens to two sources. The download manager's property changes become display
 * figures: a percentage, sizes divided by 1024 twice, a rounded speed and a time-left text. The
 * state controller's changes go through UpdateState, which sets IsWorking, IsEnabled and IsPaused.
 * IsEnabled acts as a gate: manager figures are applied and commands act only while it is true.
 * Both handlers take the same lock. A speed limit list lets the user pick a label, and
 * IsSpeedLimited follows that selection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;
using MyDownloader.Core;


namespace SolraVio.Downloader.UI.ViewModels
{
	public class DownloadsViewModel : UiSyncedViewModel
	{

		/// <summary>
		/// Holds one display label for the speed limit choice list; nothing here parses the label
		/// into a rate.
		/// </summary>
		public class SpeedLimit
		{
			public string Limit
			{
				get;
				set;
			}
		}

		private readonly IDownloadManager _downloadManager;

		private readonly DownloadStateController _downloadStateController;


		private double _downloadsProgress;
		private bool _isPaused;
		private bool _isEnabled;

		private long _transfered;
		private double _downloadSize;
		private double _speed;
		private String _left;

		/// <summary>
		/// Entry 0 must stay the unlimited choice, because the constructor selects SpeedLimits[0]
		/// as the default and OnPropertyChanged treats any other entry as a limit.
		/// </summary>
		private ObservableCollection<SpeedLimit> _speedLimits =new ObservableCollection<SpeedLimit>(){
		                                                                            	new SpeedLimit(){Limit = "Unlimited speed"},
		                                                                            	new SpeedLimit(){Limit = "4 Mbps"},
		                                                                            	new SpeedLimit(){Limit = "2 Mbps"},
		                                                                            	new SpeedLimit(){Limit = "1 Mbps"},
		                                                                            	new SpeedLimit(){Limit = "700 Kbps"},
		                                                                            	new SpeedLimit(){Limit = "400 Kbps"},
		                                                                            	new SpeedLimit(){Limit = "200 Kbps"},
		                                                                            	new SpeedLimit(){Limit = "100 Kbps"},
		                                                                            	new SpeedLimit(){Limit = "50 Kbps"},
		                                                                            };
		private SpeedLimit _currentSpeedLimit;
		private Boolean _isSpeedLimited;
		private bool _isWorking;
		/// <summary>
		/// Shared by OnDownloadManagerPropertyChanged and UpdateState, so figure updates and state
		/// changes never interleave.
		/// </summary>
		private object _lockState;

		public DownloadsViewModel(IApplicationContext applicationContext)
			: base(applicationContext.GlobalContext.MainDispatcher)
		{
			if (applicationContext == null)
			{
				throw new ArgumentNullException("applicationContext");
			}

			if (applicationContext.DownloadContext.DownloadManager == null)
			{
				throw new NullReferenceException("applicationContext.DownloadContext.DownloadManager");
			}

			if (applicationContext.DownloadContext.DownloadStateController == null)
			{
                throw new NullReferenceException("applicationContext.DownloadContext.DownloadManagerGlobalMediator");
			}

			_lockState = new object();

			_downloadManager = applicationContext.DownloadContext.DownloadManager;
			_downloadManager.PropertyChanged += OnDownloadManagerPropertyChanged;

			_downloadStateController = applicationContext.DownloadContext.DownloadStateController;
			_downloadStateController.PropertyChanged += OnDownloadStateControllerPropertyChanged;

			_downloadsProgress = 0.0;
			_isPaused = false;

			PauseDownloadsCommand = new DelegateCommand(PauseDownloadsCommandExecute, PauseDownloadsCommandCanExecute);
			CancelDownloadsCommand = new DelegateCommand(CancelDownloadsCommandExecute, CancelDownloadsCommandCanExecute);

			// This is set before the handler is attached below, so the first selection does not
			// run OnPropertyChanged. IsSpeedLimited keeps its default of false, which matches the
			// unlimited entry.
			CurrentSpeedLimit = SpeedLimits[0];

            PropertyChanged += OnPropertyChanged;
		}

	    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	    {
            if (e.PropertyName == "CurrentSpeedLimit")
            {
                // Compares references, so only the exact first instance counts as unlimited;
                // choosing any other entry turns limiting on.
                IsSpeedLimited = (CurrentSpeedLimit != SpeedLimits[0]);
            }
	    }

	    #region Properties

	    public bool IsWorking
	    {
	        get { return _isWorking; }
	        set
	        {
	            if (value != _isWorking)
	            {
	                _isWorking = value;

	                NotifyPropertyChanged("IsWorking");
	            }
	        }
	    }

	    public String Left
	    {
			get
			{
				return _left;
			}
			set
			{
				if (_left == value)
				{
					return;
				}

				_left = value;

				NotifyPropertyChanged("Left");
			}
		}

		public double DownloadsProgress
		{
			get
			{
				return _downloadsProgress;
			}
			private set
			{
				if (_downloadsProgress == value)
				{
					return;
				}

				_downloadsProgress = value;

				NotifyPropertyChanged("DownloadsProgress");
			}
		}

		public long Transfered
		{
			get
			{
				return _transfered;
			}
			set
			{
				if (_transfered == value)
				{
					return;
				}

				_transfered = value;

				NotifyPropertyChanged("Transfered");
			}
		}

		public double DownloadSize
		{
			get
			{
				return _downloadSize;
			}
			set
			{
				if (_downloadSize == value)
				{
					return;
				}

				_downloadSize = value;

				NotifyPropertyChanged("DownloadSize");

			}
		}

		public double Speed
		{
			get
			{
				return _speed;
			}
			set
			{
				if (_speed == value)
				{
					return;
				}

				_speed = value;

				NotifyPropertyChanged("Speed");
			}
		}

		public bool IsPaused
		{
			get
			{
				return _isPaused;
			}
			private set
			{
				if (_isPaused == value)
				{
					return;
				}

				_isPaused = value;

				NotifyPropertyChanged("IsPaused");
			}
		}

		public bool IsEnabled
		{
			get
			{
				return _isEnabled;
			}
			private set
			{
				if (_isEnabled == value)
				{
					return;
				}

				_isEnabled = value;

				NotifyPropertyChanged("IsEnabled");
			}
		}

		public ObservableCollection<SpeedLimit> SpeedLimits
		{
			get { return _speedLimits; }
			private set
			{
				if (_speedLimits == value)
				{
					return;
				}

				_speedLimits = value;

				NotifyPropertyChanged("SpeedLimits");
			}
		}

		public SpeedLimit CurrentSpeedLimit
		{
			get { return _currentSpeedLimit; }
			set
			{
				if (_currentSpeedLimit == value)
				{
					return;
				}

				_currentSpeedLimit = value;

				NotifyPropertyChanged("CurrentSpeedLimit");
			}
		}

	    public Boolean IsSpeedLimited
	    {
            get
            {
                return _isSpeedLimited;
            }
            private set
            {
                if (_isSpeedLimited == value)
                {
                    return;
                }

                _isSpeedLimited = value;

                NotifyPropertyChanged("IsSpeedLimited");
            }

	    }

		#endregion

		#region Commands

		public ICommand PauseDownloadsCommand { get; private set; }
		public ICommand CancelDownloadsCommand { get; private set; }

		private void PauseDownloadsCommandExecute()
		{
			// Refreshes IsEnabled from the controller first, so the decision uses current state
			// rather than the last notification.
			UpdateState();

			if(IsEnabled)
			{
				// Toggles by the controller's own paused flag, not by this view model's IsPaused
				// copy.
				if (_downloadStateController.IsPaused)
				{
					_downloadStateController.NotifyResumeAll();
				}
				else
				{
					_downloadStateController.NotifyPauseAll();
				}
			}
		}
		/// <summary>
		/// Both commands can always execute; the real guard is the IsEnabled check inside each
		/// execute method.
		/// </summary>
		private Boolean PauseDownloadsCommandCanExecute()
		{
			return true;
		}

		private void CancelDownloadsCommandExecute()
		{
			UpdateState();

		    if (IsEnabled)
		    {
		        _downloadStateController.NotifyCancelAll();
		    }
		}
		private Boolean CancelDownloadsCommandCanExecute()
		{
			return true;
		}

		#endregion

		#region Private Methods

		private void OnDownloadManagerPropertyChanged(Object sender, PropertyChangedEventArgs e)
		{
			lock (_lockState)
			{
				// Manager updates are dropped while IsEnabled is false: before the controller
				// first reports a change, when nothing is running, and while a cancel or pause is
				// under way.
				if (!IsEnabled)
				{
					return;
				}

				if (e.PropertyName == "Progress")
				{
					// Scales progress to a percentage, e.g. 0.42 shows as 42.
					DownloadsProgress = _downloadManager.Progress * 100.0;
				}
				else if (e.PropertyName == "Transfered")
				{
					// The result feeds a long, so both operands are integral and each division
					// truncates: 5,767,168 gives 5632, then 5.
					Transfered = _downloadManager.Transfered /1024/ 1024;
				}
				else if (e.PropertyName == "TotalDownloadSize")
				{
					DownloadSize = _downloadManager.TotalDownloadSize / 1024 / 1024;
				}
				else if (e.PropertyName == "Rate")
				{
					// Scales the rate by 8 and rounds it to a whole number: a Rate of 12.6 gives
					// 100.8, shown as 101.
					Speed = Math.Round((_downloadManager.Rate * 8),0);
				}
				else if (e.PropertyName == "Left")
				{
				    // TimeSpan.MaxValue stands for an unknown time left, which is shown as an
				    // empty string. Minutes are whole total minutes, so hours fold into them: 1 h
				    // 5 min 30 s shows "65 min 30 sec".
				    if (_downloadManager.Left != TimeSpan.MaxValue)
				    {
				        Left = String.Format("{0} min {1:%s} sec", (long)_downloadManager.Left.TotalMinutes, _downloadManager.Left);
				    }
				    else
				    {
                        Left = String.Empty;
				    }
				}
			}
		}
		/// <summary>
		/// Any controller property change recomputes all three state flags, whichever property
		/// changed.
		/// </summary>
		private void OnDownloadStateControllerPropertyChanged(Object sender, PropertyChangedEventArgs args)
		{
			UpdateState();
		}

		private void UpdateState()
		{
			lock (_lockState)
			{
				// Paused downloads still count as work, so the pause/resume control stays
				// available. Commands are enabled only when no cancel or pause is in progress.
				if (_downloadStateController.IsDownloading || _downloadStateController.IsPaused)
				{
					IsWorking = true;
					IsEnabled = !_downloadStateController.IsCancellation && !_downloadStateController.IsPausing;
					IsPaused = _downloadStateController.IsPaused;
				}
				else
				{
				    IsWorking = false;
				    IsEnabled = false;
				    IsPaused = false;
				    // Clears progress once work stops, so the next run starts from zero;
				    // Transfered, DownloadSize, Speed and Left keep their last values.
				    DownloadsProgress = 0.0;
				}
			}
		}
		#endregion

	}
}
