/*
 * Runs a WPF JavaScript console for an Awesomium web control. Console messages from the page go to
 * the output box, and typed input is echoed and then either run through a delegate or, in result
 * mode, wrapped so its value is returned and printed. Input starting with a colon is treated as a
 * console command instead of script. Window position, size and the result toggle are read from a
 * pipe-separated settings file on load and saved back on closing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Awesomium.Core;
using JSConsoleMessageEventArgs = Awesomium.Core.JSConsoleMessageEventArgs;


namespace SolraVio.AwUtils
{
	/// <summary>
	/// Interaction logic for AwesomiumJSConsole.xaml
	/// </summary>
	public partial class AwesomiumJSConsole : Window
	{
		#region Private fields

		Awesomium.Windows.Controls.WebControl _control;

		private ExecJavascript _execJavascript;
		private ExecJAvascriptWithResult _execWithResult;

		#endregion

		#region Delegates
		public delegate void ExecJavascript(string script);
		public delegate JSValue ExecJAvascriptWithResult(string script, int delay = 0);
		#endregion

		private void WriteOut(String message)
		{
			// Strips each run of three newlines before appending, so the previous entry's
			// four-newline gap collapses to one newline and only the newest entry keeps the wide
			// gap.
			tbOutput.Text = tbOutput.Text.Replace(Environment.NewLine + Environment.NewLine + Environment.NewLine, "");
			tbOutput.AppendText(">> " + message + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
			tbOutput.ScrollToEnd();
		}
		private void WriteIn(String message)
		{
			tbOutput.Text = tbOutput.Text.Replace(Environment.NewLine + Environment.NewLine + Environment.NewLine, "");
			tbOutput.AppendText(message + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
			tbOutput.ScrollToEnd();
		}
		private void ControlOnJsConsoleMessageAdded(object sender, JSConsoleMessageEventArgs jsConsoleMessageEventArgs)
		{
			WriteOut(jsConsoleMessageEventArgs.Message);
		}

		private void btnRun_Click(object sender, RoutedEventArgs e)
		{
			string script = tbInput.Text;
			WriteIn(script);
			tbInput.Clear();

			// Only the first character is checked: any colon input containing "cls" clears the
			// output, and every other colon input is dropped without running.
			if (script.Length > 0 && script[0] == ':')
			{
				/*	process console command	*/
				if (script.IndexOf("cls") != -1)
				{
					tbOutput.Clear();
				}
				/*	EXIT */
				return;
			}

			if (btnWithResult.IsChecked == true)
			{
				/*	generate temporary function	&	execute	script */
				script = "(function(){ var res = " + script.Replace(Environment.NewLine, " ").Replace('\t', ' ') + ";" +
				         " if (typeof res === 'undefined') res=''; return res; })();";
				WriteOut(_execWithResult(script, 1000).ToString());
			}
			else
			{
				_execJavascript(script);
			}
		}
		private void tbInput_KeyDown(object sender, KeyEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				/*  Ctrl+Left or Ctrl+UP == Undo    */
				if (e.Key == Key.Left || e.Key == Key.Up)
				{
					tbInput.Undo();
				}
				/*  Ctrl+Right or Ctrl+Down == Redo  */
				if (e.Key == Key.Right || e.Key == Key.Down)
				{
					tbInput.Redo();
				}
				/*  Ctrl+Enter      */
				if (e.Key == Key.Return)
				{
					// The event arguments are null here, which is fine because btnRun_Click does
					// not read them.
					btnRun_Click(this, null);
				}
			}
			/*  Shift+Enter     */
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				if (e.Key == Key.Return)
				{
					// Shift+Enter turns result mode on, and it stays checked for later runs.
					btnWithResult.IsChecked = true;
					btnRun_Click(this, null);
				}
			}
		}

		String settings_store;
		private void wrapperControls_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				using (var f = new StreamReader(new FileStream(settings_store + "console.settings", FileMode.Open)))
				{
					var settings = f.ReadToEnd().Split('|');
					// With fewer than five fields the current window values are kept; parse or
					// file errors are swallowed by the empty catch.
					if (settings.Length < 5)
						return;

					Top = Convert.ToDouble(settings[0]);
					Left = Convert.ToDouble(settings[1]);
					Width = Convert.ToDouble(settings[2]);
					Height = Convert.ToDouble(settings[3]);
					btnWithResult.IsChecked = Convert.ToBoolean(settings[4]);
				}
			}
			catch (Exception)
			{
			}
		}
		private void wrapperControls_Closing(object sender, CancelEventArgs e)
		{
			// The field order must match the indices read in wrapperControls_Loaded;
			// FileMode.Create overwrites any earlier file.
			var settings = Top + "|" + Left + "|" + Width + "|" + Height + "|" + btnWithResult.IsChecked;
			try
			{
				using (var f = new StreamWriter(new FileStream(settings_store + "console.settings", FileMode.Create)))
				{
					f.Write(settings);
					f.Flush();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
