/*
 * Holds static helpers for a Windows Forms UI: field checks that mark a TextBox through an
 * ErrorProvider kept in its Tag, checks for German-style date strings, and typed access to one
 * shared clsConfig instance. The static constructor builds that instance before any member is
 * used, and every Get/SetRegSetting call reads or writes the default section through it. All check
 * methods get their provider from AssignErrorProvider, so repeated checks on one box reuse one
 * provider and its message is cleared again on success.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using Microsoft.Win32;

namespace SelsaVel
{
	class clsDefault
	{
		
		#region Datenvariablen
		
		
		/// <summary>
		/// Set only by the static constructor; GetRegSetting, SetRegSetting and ActConfiguration
		/// all work on this single instance.
		/// </summary>
		static clsConfig mConfiguration = null;
		
		#endregion

		#region Konstruktor
		/// <summary>
		/// Runs once before first use of the class. Settings live in
		/// CommonApplicationData\RENNEREN\RENNEREN.CFG under the default section "Service", which is
		/// stored as SERVICE.
		/// </summary>
		static clsDefault()
		{
			// check existence of RENNEREN directory in common application data, if not, create it
			string lDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENNEREN");
			// The folder must exist before clsConfig is built, because clsConfig saves a new file
			// into it when the file is missing.
			if (!Directory.Exists(lDir))
			{
				Directory.CreateDirectory(lDir);
			}

			// Config anlegen
			mConfiguration = new clsConfig(Path.Combine(lDir, "RENNEREN.CFG"), "Service", Path.GetTempPath());
		}
		#endregion

		#region Checks
		
		/// <summary>
		/// Both bounds are inclusive: with 2 and 5, "ab" and "abcde" pass while "a" fails. The
		/// message is set on failure and cleared on success, so the box shows the result of its
		/// last check.
		/// </summary>
		internal static bool CheckLen(TextBox pTextBox, int pMinimumLength, int pMaximumLength)
		{
			ErrorProvider lErrProvider = AssignErrorProvider(pTextBox);
			int lLength = pTextBox.Text.Length;
			if (lLength < pMinimumLength || (lLength > pMaximumLength))
			{
				lErrProvider.SetError(pTextBox, "Fehler Feldlänge");
				return false;
			}
			else
			{
				lErrProvider.SetError(pTextBox, "");
				return true;
			}
		}
		
		/// <summary>
		/// Convert.ToInt32 accepts a sign and surrounding spaces, so "-7" and " 7" count as
		/// integers, and a null string converts to 0 and also counts.
		/// </summary>
		internal static bool IsInteger(string instr)
		{
			bool lRetVal = true;
			try
			{
				Convert.ToInt32(instr);
			}
			catch
			{
				lRetVal = false;
			}
			return lRetVal;
		}

		/// <summary>
		/// Parses with the current culture, so under a German culture "1,5" passes; unlike
		/// CheckNumericDouble this also accepts thousands separators and exponents.
		/// </summary>
		internal static bool IsDouble(string instr)
		{
			bool lRetVal = true;
			try
			{
				Convert.ToDouble(instr);
			}
			catch
			{
				lRetVal = false;
			}
			return lRetVal;
		}

		/// <summary>
		/// Bounds are inclusive; text that is not an integer, or that overflows Int32, fails the
		/// same way as an out-of-range value.
		/// </summary>
		internal static bool CheckNumericInteger(TextBox pTextBox, int pMinimumValue, int pMaximumValue, bool pNullAllowed)
		{
			bool lRetVal = true;
			ErrorProvider lErrProvider = AssignErrorProvider(pTextBox);
			// An empty box passes when pNullAllowed is set.
			if (pNullAllowed && pTextBox.Text.Length == 0)
			{
				lErrProvider.SetError(pTextBox, "");
				return true;
			}
			try
			{
				int lVal = Convert.ToInt32(pTextBox.Text);
				if (lVal < pMinimumValue || lVal > pMaximumValue)
					lRetVal = false;
			}
			catch
			{
				lRetVal = false;
			}
			if (lRetVal)
			{
				lErrProvider.SetError(pTextBox, "");
			}
			else
			{
				lErrProvider.SetError(pTextBox, "Fehler falsche Eingabe");
			}
			return lRetVal;
		}
		
		/// <summary>
		/// Expects exactly "dd.mm.yyyy" with dots at index 2 and 5; the year must be 1900 to 2100
		/// and the day must fit the month, e.g. "29.02.2024" passes and "29.02.2023" fails because
		/// 2023 is no leap year.
		/// </summary>
		internal static bool IsGermanDate(string instr)
		{
			if ((instr.Length != 10) || (instr[2] != '.') || (instr[5] != '.'))
				return false;

			// checked nothing missing
			int lDay;
			if (IsInteger(instr.Substring(0,2)))
				lDay = Convert.ToInt32(instr.Substring(0,2));
			else
				return false;
			
			int lMonth;
			if (IsInteger(instr.Substring(3,2)))
				lMonth = Convert.ToInt32(instr.Substring(3,2));
			else
				return false;
			

				int lYear;
			if (IsInteger(instr.Substring(6,4)))
				lYear = Convert.ToInt32(instr.Substring(6,4));
			else
				return false;

			if ((lYear < 1900) || (lYear > 2100))
				return false;

			if ((lMonth < 1) || (lMonth > 12))
				return false;

			if (lMonth == 1 || lMonth == 3 || lMonth == 5 || lMonth == 7 || lMonth == 8 || lMonth == 10 || lMonth == 12)
			{
				if (lDay < 1 || lDay > 31)
					return false;
			}
			else	// month==2 or month = 4,6,9,11
			{
				if (lMonth == 2 )
				{
					if (lDay < 1 || lDay > (DateTime.IsLeapYear(lYear) ? 29 : 28))
						return false;
				}
				else
				{
					if (lDay < 1 || lDay > 30)
						return false;
				}
				
			}
			return true;
		}

		/// <summary>
		/// Expects "dd.mm.yyyy hh:mm" in 16 characters; the date part is checked as in
		/// IsGermanDate, the character at index 10 is not checked, hours must be 0 to 23 and
		/// minutes 0 to 59. "31.12.2099 23:59" passes, "31.12.2099 24:00" fails on the hour.
		/// </summary>
		internal static bool IsGermanDateTime(string instr)
		{
			if (instr.Length != 16)
				return false;

			if ((instr[2] != '.') || (instr[5] != '.') ||(instr[13] != ':'))
				return false;

			// checked nothing missing
			int lDay;
			if (IsInteger(instr.Substring(0,2)))
				lDay = Convert.ToInt32(instr.Substring(0,2));
			else
				return false;
			
			int lMonth;
			if (IsInteger(instr.Substring(3,2)))
				lMonth = Convert.ToInt32(instr.Substring(3,2));
			else
				return false;
			

			int lYear;
			if (IsInteger(instr.Substring(6,4)))
				lYear = Convert.ToInt32(instr.Substring(6,4));
			else
				return false;


			if ((lYear < 1900) || (lYear > 2100))
				return false;

			if ((lMonth < 1) || (lMonth > 12))
				return false;

			if (lMonth == 1 || lMonth == 3 || lMonth == 5 || lMonth == 7 || lMonth == 8 || lMonth == 10 || lMonth == 12)
			{
				if (lDay < 1 || lDay > 31)
					return false;
			}
			else	// month==2 or month = 4,6,9,11
			{
				if (lMonth == 2 )
				{
					if (lDay < 1 || lDay > (DateTime.IsLeapYear(lYear) ? 29 : 28))
						return false;
				}
				else
				{
					if (lDay < 1 || lDay > 30)
						return false;
				}
				
			}	// check

			int lHour;
			if (IsInteger(instr.Substring(11,2)))
				lHour = Convert.ToInt32(instr.Substring(11,2));
			else
				return false;
			
			if (lHour <0 || lHour >23)
				return false;

			int lMinute;
			if (IsInteger(instr.Substring(14,2)))
				lMinute = Convert.ToInt32(instr.Substring(14,2));
			else
				return false;

			if (lMinute <0 || lMinute >59)
				return false;
			
			
			return true;

		}
		
		/// <summary>
		/// Bounds are inclusive; pass or fail is marked on the box the same way as in
		/// CheckNumericInteger.
		/// </summary>
		internal static bool CheckNumericDouble(TextBox pTextBox, double pMinimumValue, double pMaximumValue, bool pNullAllowed)
		{
			bool lRetVal = true;
			ErrorProvider lErrProvider = AssignErrorProvider(pTextBox);
			// An empty box passes when pNullAllowed is set.
			if (pNullAllowed && pTextBox.Text.Length == 0)
			{
				lErrProvider.SetError(pTextBox, "");
				return true;
			}
			try
			{
				double lVal = 0;
				// The null provider means the current culture's decimal separator is used.
				// Thousands separators and exponents are rejected. When parsing fails, lRetVal is
				// already false even though lVal stays 0.
				lRetVal = double.TryParse(pTextBox.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, null, out lVal);
				if (lVal < pMinimumValue || lVal > pMaximumValue)
					lRetVal = false;
			}
			catch
			{
				lRetVal = false;
			}
			if (lRetVal)
			{
				lErrProvider.SetError(pTextBox, "");
			}
			else
			{
				lErrProvider.SetError(pTextBox, "Fehler in Eingabe");
			}
			return lRetVal;
		}
		#endregion

		#region ErrorProvider
		/// <summary>
		/// Keeps one ErrorProvider per TextBox in its Tag, created on first use with
		/// BlinkIfDifferentError. Any other object already stored in Tag makes the cast throw
		/// InvalidCastException, so Tag must stay free for this method.
		/// </summary>
		internal static ErrorProvider AssignErrorProvider(TextBox pTextBox)
		{
			ErrorProvider lErrProvider;
			if (pTextBox.Tag == null)
			{
				lErrProvider = new ErrorProvider();
				lErrProvider.BlinkStyle = ErrorBlinkStyle.BlinkIfDifferentError;
				pTextBox.Tag = lErrProvider;
			}
			else
			{
				lErrProvider = (ErrorProvider)pTextBox.Tag;   
			}
			return lErrProvider;
		}
		#endregion
		#region User Interface
		/// <summary>
		/// Sets any message through the box's cached provider; an empty string clears it.
		/// </summary>
		internal static void ShowError(TextBox pTextBox, string pErrorText)
		{
			ErrorProvider lErrProvider = AssignErrorProvider(pTextBox);
			lErrProvider.SetError(pTextBox, pErrorText);

		}


		#endregion

		#region Program Options
		
		/// <summary>
		/// Gets string setting from the configuration
		/// </summary>
		internal static string GetRegSetting(string pTopic, string pItem, string pDefault)
		{
			// Reads from the default section; a missing item or any exception yields pDefault.
			try
			{
				string lReturnVal = mConfiguration.GetSetting(pTopic, pItem);
				if (lReturnVal==null)
					return pDefault;
				else
					return lReturnVal;
			}
			catch
			{
				return pDefault;
			}
		}

		/// <summary>
		/// Gets bool from configuration setting
		/// </summary>
		internal static bool GetRegSetting(string pTopic, string pItem, bool pDefault)
		{
			try
			{
				// Only the exact text "True" gives true, so "true" or "1" read as false;
				// SetRegSetting(bool) writes "True" or "False", so the pair round-trips.
				string lReturnVal = mConfiguration.GetSetting(pTopic, pItem);
				if (lReturnVal==null)
					return pDefault;
				else
				{
					return lReturnVal == "True";
				}
			}
			catch
			{
				return pDefault;
			}
		}

		internal static void SetRegSetting(string pTopic, string pItem, string pValue)
		{
			// clsConfig.SetSetting saves the file on every change, so each call writes to disk at
			// once.
			mConfiguration.SetSetting(pTopic, pItem, pValue);
		}

		internal static void SetRegSetting(string pTopic, string pItem, bool pValue)
		{
			string lValue = "";
			if (pValue == true)
				lValue = "True";
			else
				lValue = "False";
			mConfiguration.SetSetting(pTopic, pItem, lValue);
		}
		#endregion
		#region Funktionen

		/// <summary>
		/// Exposes the shared instance, e.g. for the overloads that take a section name instead of
		/// the default one.
		/// </summary>
		internal static clsConfig ActConfiguration
		{
			get{return mConfiguration;}
		}
		#endregion
	}
}
