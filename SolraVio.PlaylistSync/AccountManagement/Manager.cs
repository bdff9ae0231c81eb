/*
 * Runs account operations (create, delete, login, logout) against the playlist sync service one at
 * a time on a background thread, and reports each outcome through events. Each public method
 * checks state under a lock, stores any credentials in fields, and passes a Do* worker to
 * ProcessTaskAsync. ProcessTaskAsync sets the busy flag and starts a thread for that worker. The
 * worker calls the service and sends each response code through CheckResponse. It then clears the
 * busy flag and credentials and raises ErrorOccured or Completed. While logged in, a timer polls
 * the service with the token and drops the login state if the token is rejected.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.Security;
using SolraVio.PlaylistSync.ServiceClient;
using Timer = System.Timers.Timer;
using ResponseCodeType = SyncPlaylistMySql.WCFService.Entities.ResponseCodeType;
using ResponseMessage = SyncPlaylistMySql.WCFService.Entities.ResponseMessage;
using ResponseMessageLastModified = SyncPlaylistMySql.WCFService.Entities.ResponseMessageLastModified;
using ResponseMessageToken = SyncPlaylistMySql.WCFService.Entities.ResponseMessageToken;

namespace SolraVio.PlaylistSync.AccountManagement
{
	public class Manager
	{
		public delegate void ErrorEventHandler(object sender, Exception exception);

		/// <summary>
		/// Milliseconds between token checks: 300000 ms is five minutes.
		/// </summary>
		private const int TokenCheckInterval = 300000;

		private IConnectionProvider _connectionProvider = null;

		/// <summary>
		/// Enabled only while IsLoggedIn is true, because the IsLoggedIn setter switches it on and
		/// off.
		/// </summary>
		private Timer _checkTokenIsValidTimer;

		//Task
		private bool _isBusy = false;
		/// <summary>
		/// Credentials passed from Login or CreateAccount to the worker thread; the worker resets
		/// them to empty when the call finishes.
		/// </summary>
		private string _login;
		private string _passwordHash;

		//TaskResult
		public event EventHandler StateChanged;
		public event EventHandler Completed;
		public event ErrorEventHandler ErrorOccured;

		private bool _isLoggedIn = false;

		/// <summary>
		/// Guards the state checks and the start of a task, so two callers cannot both see the
		/// manager as idle and start at once.
		/// </summary>
		private object _thisLock;		

		public string UserLogin
		{
			get;
			private set;
		}
		
		public string Token
		{
			get;
			private set;
		}

		public bool IsLoggedIn
		{
			get
			{
				return _isLoggedIn;
			}

			// The value changes only on a real transition, so StateChanged fires once per change
			// and the token timer follows the new value. This setter runs on the worker or timer
			// thread, so StateChanged handlers run there too.
			private set
			{
				if (_isLoggedIn == value) return;

				_isLoggedIn = value;
				
				_checkTokenIsValidTimer.Enabled = _isLoggedIn;

				NotifyOnStateChanged();
			}
		}

		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}
		}

		/// <summary>
		/// The timer is created disabled and starts only when a login succeeds and sets IsLoggedIn.
		/// </summary>
		public Manager(IConnectionProvider connectionProvider)
		{
			_connectionProvider = connectionProvider;
			_thisLock = new Object();
			_checkTokenIsValidTimer = new Timer();
			_checkTokenIsValidTimer.Interval = TokenCheckInterval;
			_checkTokenIsValidTimer.Elapsed += OnTokenCheck;
		}

		public void CreateAccount(string login, string passwordHash)
		{
			lock(_thisLock)
			{
				// A request made while a task is running throws at once instead of being queued.
				if (_isBusy) throw new InvalidOperationException("Impossible to execute operation, Account Manager is busy.");

				_login = login;
				_passwordHash = passwordHash;

				ProcessTaskAsync(DoCreateAccount);
			}
		}

		public void DeleteAccount()
		{
			lock(_thisLock)
			{
				// Delete and logout both send the current token, so they are refused before a
				// login.
				if (!IsLoggedIn) throw new InvalidOperationException("Cannot execute opertaion while not logged in");
				if (_isBusy) throw new InvalidOperationException("Impossible to execute operation, Account Manager is busy.");

				ProcessTaskAsync(DoDeleteAccount);
			}
		}

		public void Login(string login, string passwordHash)
		{
			lock(_thisLock)
			{
				if (_isBusy) throw new InvalidOperationException("Impossible to execute operation, Account Manager is busy.");

				_login = login;
				_passwordHash = passwordHash;

				ProcessTaskAsync(DoLogin);
			}
		}

		public void Logout()
		{
			lock(_thisLock)
			{
				if (!IsLoggedIn) throw new InvalidOperationException("Cannot execute opertaion while not logged in");
				if (_isBusy) throw new InvalidOperationException("Impossible to execute operation, Account Manager is busy.");

				ProcessTaskAsync(DoLogout);
			}
		}

		/// <summary>
		/// This is called inside the caller's lock, so setting the busy flag here happens together
		/// with the busy check. The worker thread clears the flag itself when it finishes.
		/// </summary>
		private void ProcessTaskAsync(Action processTaskDeledate)
		{
			_isBusy = true;

			Thread t = new Thread(processTaskDeledate.Invoke);
			t.SetApartmentState(ApartmentState.MTA);
			t.Start();
		}
		

		//============================================================Tasks================================================

		private void DoCreateAccount()
		{
			Exception exception = null;
			try
			{
				// Account creation does not log in, so Token and IsLoggedIn are left as they were.
				var response = _connectionProvider.SyncPlaylistService.CreateUserConfirm(new SyncPlaylistMysql.Domain.Entities.User {Login = _login, Password = _passwordHash});
				CheckResponse(response.Code);
			}
			catch (SyncServiceOperationFailedException e)
			{
				exception = e;
			}
			catch (Exception e)
			{
				// Other failures are wrapped, so ErrorOccured always receives a
				// SyncServiceOperationFailedException from this method.
				exception = new SyncServiceOperationFailedException("Execution exception: Creating Account", e);
			}
			
			// The busy flag is cleared before the events are raised, so a handler can start the
			// next operation without hitting the busy check.
			_isBusy = false;
			_login = string.Empty;
			_passwordHash = string.Empty;
			
			if (exception != null)
			{
				NotifyOnError(exception);
			}
			else
			{
				NotifyOnCompleted();
			}
		}

		private void DoDeleteAccount()
		{
			Exception exception = null;
			try
			{
				// The account is locked on the service first. If DeleteUser then returns a non-Ok
				// code, CheckResponse unlocks it before throwing.
				Lock();
				var response = _connectionProvider.SyncPlaylistService.DeleteUser(Token);
				CheckResponse(response.Code, unlockIfFail: true);
			}
			catch (SyncServiceOperationFailedException e)
			{
				exception = e;
			}
			catch (Exception e)
			{
				exception = new SyncServiceOperationFailedException("Execution exception: Deleting Account", e);
			}
			
			_isBusy = false;

			if (exception != null)
			{
				NotifyOnError(exception);
			}
			else
			{
				UserLogin = string.Empty;
				Token = string.Empty;
				IsLoggedIn = false;
				NotifyOnCompleted();
			}
		}

		private void DoLogin()
		{
			Exception exception = null;
			try
			{
				// An existing session is closed first. A failure there skips the new login and
				// goes to the catch.
				if (IsLoggedIn)
				{
					var responseLogout = _connectionProvider.SyncPlaylistService.Logout(Token);
					CheckResponse(responseLogout.Code);
				}
				var response = _connectionProvider.SyncPlaylistService.Login(_login, _passwordHash);
				CheckResponse(response.Code);
				Token = response.Entry.Guid;
				UserLogin = _login;
			}
			catch (Exception e)
			{
				// After a failure the current token is checked, and the login state is cleared if
				// the service rejects it; otherwise the earlier session stays active.
				CheckTokenIsValid();
				exception = e;
			}

			_isBusy = false;
			_login = string.Empty;
			_passwordHash = string.Empty;

			if (exception != null)
			{
				NotifyOnError(exception);
			}
			else
			{
				// Set only on success, and setting it to true starts the token timer. If the user
				// was already logged in, no StateChanged is raised.
				IsLoggedIn = true;
				NotifyOnCompleted();
			}
		}

		private void DoLogout()
		{
			Exception exception = null;
			try
			{
				var response = _connectionProvider.SyncPlaylistService.Logout(Token);
				CheckResponse(response.Code);

				// Local session data is cleared only after the service accepts the logout. On a
				// failure other than TokenIsInvalid, the user stays logged in.
				Token = string.Empty;
				UserLogin = string.Empty;
			}
			catch (Exception e)
			{
				exception = e;
			}

			_isBusy = false;
			if (exception != null)
			{
				NotifyOnError(exception);
			}
			else
			{
				IsLoggedIn = false;
				NotifyOnCompleted();
			}
		}

		//==================================================Service Calls==================================================

		private void Lock()
		{
			var response = _connectionProvider.SyncPlaylistService.Lock(Token);
			CheckResponse(response.Code);
		}

		private void Unlock()
		{
			var response = _connectionProvider.SyncPlaylistService.Unlock(Token);
			CheckResponse(response.Code);
		}

		/// <summary>
		/// Any failure, whether a non-Ok code thrown by CheckResponse or a communication error, is
		/// treated as an invalid token and logs the user out locally.
		/// </summary>
		private void CheckTokenIsValid()
		{
			try
			{
				var response = _connectionProvider.SyncPlaylistService.GetLastModificationTime(Token);
				CheckResponse(response.Code);
			}
			catch (Exception)
			{
				UserLogin = string.Empty;
				Token = string.Empty;
				IsLoggedIn = false;
			}
		}
		//==================================================Utilities======================================================

		private void NotifyOnCompleted()
		{
			// Handler exceptions are caught and only traced, so they do not escape on the worker
			// thread.
			try
			{
				var completedEvent = Completed;
				if (completedEvent != null)
				{
					completedEvent(this, new EventArgs());
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("Notification failed with because of exception {0}", e.Message));
			}
		}

		private void NotifyOnStateChanged()
		{
			try
			{
				var stateChangedEvent = StateChanged;
				if (stateChangedEvent != null)
				{
					stateChangedEvent(this, new EventArgs());
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("Notification failed with because of exception {0}", e.Message));
			}
		}

		private void NotifyOnError(Exception exception)
		{
			try
			{
				var errorOccuredEvent = ErrorOccured;
				if (errorOccuredEvent != null)
				{
					errorOccuredEvent(this, exception);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("Notification failed with because of exception {0}", e.Message));
			}
		}

		/// <summary>
		/// The timer is paused during the service call so slow checks cannot overlap. It is enabled
		/// again only if the check left the user logged in.
		/// </summary>
		private void OnTokenCheck(object sender, EventArgs args)
		{
			_checkTokenIsValidTimer.Enabled = false;
			CheckTokenIsValid();
			_checkTokenIsValidTimer.Enabled = IsLoggedIn;
		}

		/// <exception cref="SyncServiceOperationFailedException"></exception>
		private void CheckResponse(ResponseCodeType responseCode, bool unlockIfFail = false)
		{
			// Any code other than Ok throws. With unlockIfFail, the service lock taken by Lock is
			// released first. TokenIsInvalid also clears the local session, which stops the token
			// timer and raises StateChanged.
			if (responseCode != ResponseCodeType.Ok)
			{
				if (unlockIfFail) Unlock();
				if (responseCode == ResponseCodeType.TokenIsInvalid)
				{
					UserLogin = string.Empty;
					Token = string.Empty;
					IsLoggedIn = false;
				}
				throw new SyncServiceOperationFailedException(responseCode);
			}
		}		
	}
}
