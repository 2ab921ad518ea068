using System;

// To get device ID
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;

namespace EasyLock
{
	class KeyGenerator
	{
		// Used to get the device id
		[DllImport("coredll.dll")]
		private static extern int GetDeviceUniqueID(
			[In, Out] byte[] appdata,
			int cbApplictionData,
			int dwDeviceIDVersion,
			[In, Out] byte[] deviceIDOuput,
			out uint pcbDeviceIDOutput
		);

		/// <summary>
		/// Get the Key from the owner's name
		/// </summary>
		/// <returns></returns>
		public static string GetKeyFromOwnerName()
		{
			// The owner name is cut to at most 10 characters before hashing, so names sharing
			// their first and last five characters give the same key.
			return KeyGenerator.GenerateRPNKey(ShortenForRPN(GetOwnerName()));
		}

		/// <summary>
		/// Attempt to retrieve the owner's name from the registry
		/// </summary>
		/// <returns>The owner's name, or null on failure</returns>
		private static string GetOwnerName()
		{
			string s = null;

			RegistryKey rk = GetOwnerRegistryKey();

			if (rk != null)
			{
				// The value is read as stored and converted with ToString; a missing key or value
				// leaves null.
				object o = rk.GetValue(GetOwnerNameRegistryKeyValueName());

				if (o != null)
					s = o.ToString();
			}

			return s;
		}

		/// <summary>
		/// Retrieve the Owner's RegistryKey
		/// 
		/// </summary>
		/// <returns>The Owner's RegistryKey*</returns>
		private static RegistryKey GetOwnerRegistryKey()
		{
			return Registry.CurrentUser.OpenSubKey(KeyGenerator.GetOwnerRegistryKeyName());			
		}

		/// <summary>
		/// Get the name of the value in the registry that holds the owner name
		/// </summary>
		/// <returns></returns>
		private static string GetOwnerNameRegistryKeyValueName()
		{
			return "Name";
		}

		/// <summary>
		/// Get the name of the registry key that holds the owner name
		/// </summary>
		/// <returns></returns>
		private static string GetOwnerRegistryKeyName()
		{
			return @"ControlPanel\Owner";
		}


		/// <summary>
		/// Returns the registration key generated from the DeviceID
		/// </summary>
		/// <returns>Registration Key</returns>
		private static string GetKeyFromDeviceID()
		{
			return KeyGenerator.GenerateRPNKey(KeyGenerator.GetDeviceID());
		}

		/// <summary>
		/// Returns the most reliable 10 char Device ID
		/// </summary>
		/// <returns></returns>
		private static string GetDeviceID()
		{
			// Each raw byte becomes 1 to 3 decimal digits, so 20 bytes give 20 to 60 characters
			// before shortening.
			return ShortenForRPN(GetLongDeviceID() );
		}

		/// <summary>
		/// Shorten the string ready for RPN processing
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private static string ShortenForRPN(string str)
		{
			string tempString = str;

			// Keeps the first five and last five characters; strings of 10 or fewer pass
			// unchanged. Example: "ABCDEFGHIJKL" loses two characters at index 5 and becomes
			// "ABCDEHIJKL".
			if (tempString.Length > 10)
				tempString = tempString.Remove(5, (tempString.Length - 10));

			return tempString;
		}

		/// <summary>
		/// Retrieve the Long Device ID
		/// </summary>
		/// <returns>The Raw Device ID*</returns>
		private static string GetLongDeviceID()
		{
			byte[] rawID = KeyGenerator.GetRawDeviceID("solneBex");
			StringBuilder sb = new StringBuilder();

			// Append(byte) writes each byte as its decimal number with no separator, so 1 then 23
			// and 12 then 3 read the same.
			for (uint i = 0; i < rawID.Length; i++)

			sb.Append(rawID[i]);

			return sb.ToString();
		}

		/// <summary>
		/// Get the raw device ID
		/// </summary>
		/// <param name="AppString"></param>
		/// <returns></returns>
		private static byte[] GetRawDeviceID(string AppString)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(AppString);
			int length = bytes.Length;
			// The ID buffer is fixed at 20 bytes, and the full buffer is returned whatever length
			// the call reports.
			byte[] devByte = new byte[20]; // 20 bytes
			uint devLength = 20;

			GetDeviceUniqueID(bytes, length, 1, devByte, out devLength);

			return devByte;
		}

		/// <summary>
		/// Generate a key from a string using the RPN algorithim
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private static string GenerateRPNKey(string input)
		{
			// Empty input leaves 0 and yields "00000".
			int algorithmAnswer = 0;
			CharEnumerator enumerator = input.GetEnumerator();
			int i = 0;

			while (enumerator.MoveNext())
			{
				// The running total can exceed int range on long input and wraps in the default
				// unchecked context; only its low 16 bits are used.
				algorithmAnswer = ((enumerator.Current + i + algorithmAnswer) * 7) + 1;
				i++;
			}

			// The ushort cast keeps 0 to 65535, at most five digits, and PadLeft makes every key
			// exactly five characters; 70000 becomes 4464, shown as "04464".
			return ((ushort) algorithmAnswer).ToString().PadLeft(5, '0');
		}
	}
}
