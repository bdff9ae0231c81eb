using Microsoft.Win32;

namespace SolraVio.AwUtils
{
	class FlashChecker
	{
		/// <summary>
		/// Flash Player key path // SOFTWARE\Macromedia\FlashPlayerPlugin
		/// </summary>
		public const string FlashPlayerKeyPath = @"SOFTWARE\Macromedia\FlashPlayerPlugin";
		
		/// <summary>
		/// Checks whether Flash Player is installed or not
		/// </summary>
		/// <returns>Checking result</returns>
		public static bool Check()
		{
			bool _result = false;

			// Only the key's presence under HKEY_LOCAL_MACHINE counts; a per-user install or a
			// 32-bit key redirected elsewhere is not checked.
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(FlashPlayerKeyPath))
			{
				// A missing key yields null, so the result is false; disposing a null key in using
				// is allowed.
				_result = !(k == null);
			}

			return _result;
		}
	}
}
