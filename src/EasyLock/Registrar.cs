using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace EasyLock
{
	class Registrar
	{
		/// <summary>
		/// The registration code from registry
		/// </summary>
		/// <returns>Registered?</returns>
		public static bool IsRegistered()
		{
			// A missing code gives null, which never equals a generated key, so an unregistered
			// copy reads as false. The name is read from CurrentUser and the code from
			// LocalMachine.
			return (Registrar.GetEnteredRegistrationCode() == KeyGenerator.GetKeyFromOwnerName());
		}

		/// <summary>
		/// Retrieve the registration code from the registry
		/// </summary>
		/// <returns></returns>
		private static string GetEnteredRegistrationCode()
		{
			string s = null;

			RegistryKey rk = GetRegistrationCodeRegistryKey();

			if (rk != null)
			{
				object o = rk.GetValue(Registrar.GetRegistrationCodeRegistryValueName());

				if (o != null)
					s = o.ToString();
			}

			return s;
		}

		/// <summary>
		/// Retrieve the Registration Code's RegistryKey
		/// 
		/// </summary>
		/// <returns>The Registration Code's RegistryKey*</returns>
		private static RegistryKey GetRegistrationCodeRegistryKey()
		{
			return Registry.LocalMachine.OpenSubKey(GetRegistrationCodeKeyName());
		}

		/// <summary>
		/// Retrieve the Registration Code's RegistryKey for writing
		/// 
		/// </summary>
		/// <returns>The Registration Code's RegistryKey*</returns>
		private static RegistryKey GetRegistrationCodeRegistryKeyForWriting()
		{
			// Opened writable; a read-only key would make SetValue fail.
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(GetRegistrationCodeKeyName(), true);

			if (rk == null)
			{
				// Creates the key when absent, then opens it again for writing.
				Registry.LocalMachine.CreateSubKey(GetRegistrationCodeKeyName());
				rk = Registry.LocalMachine.OpenSubKey(GetRegistrationCodeKeyName(), true);
			}

			return rk;
		}

		/// <summary>
		/// Get the name of the registry key that holds the registration code
		/// </summary>
		/// <returns></returns>
		private static string GetRegistrationCodeKeyName()
		{
			return @"Software\bridaVik\solneBex";
		}

		/// <summary>
		/// Get the name of the value in the registry that holds the registration code
		/// </summary>
		/// <returns></returns>
		private static string GetRegistrationCodeRegistryValueName()
		{
			return "RegistrationCode";
		}

		/// <summary>
		/// Show a registration dialog
		/// </summary>
		public static void ShowPleaseRegisterMessage(string softwareTitle, Form parentForm)
		{
			string message = "Your copy of bridaVik Lock is unregistered. To enjoy its full behavour, including automatic screen re-locking, please register it.\n\nWould you like to register it now?";

			// Yes is the default button, so confirming straight away opens registration.
			DialogResult dr = MessageBox.Show(message, softwareTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

			if (DialogResult.Yes == dr)
				Registrar.ShowRegistrationDialog(softwareTitle, parentForm);
		}

		/// <summary>
		/// Show the registration form
		/// </summary>
		public static void ShowRegistrationDialog(string softwareTitle, Form parentForm)
		{			
			RegistrationForm r = new RegistrationForm(softwareTitle);
			// The parent is hidden while the modal form is open and shown again once ShowDialog
			// returns, whatever the outcome.
			parentForm.Hide();
			r.ShowDialog();
			parentForm.Show();
		}

		/// <summary>
		/// Attempt to register the software
		/// </summary>
		/// <param name="code">The code given by the user</param>
		/// <returns>Successful registration</returns>
		public static bool Register(String code)
		{
			bool registered = false;

			// Check if the code is the same as generated 
			if ((null != code) && (code == KeyGenerator.GetKeyFromOwnerName()))
			{
				SaveRegistrationCode(code);
				registered = true;
			}

			return registered;
		}

		/// <summary>
		/// Save the registration code to the registry
		/// </summary>
		/// <param name="code"></param>
		private static void SaveRegistrationCode(String code)
		{
			RegistryKey rk = Registrar.GetRegistrationCodeRegistryKeyForWriting();
			rk.SetValue(GetRegistrationCodeRegistryValueName(), code, RegistryValueKind.String);
		}
	}
}
