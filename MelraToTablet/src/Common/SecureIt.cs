using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace MelraTo.Common
{
	/// <summary>
	/// Keeps a password in a setting as base64 text protected with the current user's DPAPI key.
	/// </summary>
	public static class SecureIt
	{
		public static string EncryptString(SecureString input)
		{
			var encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), null, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(encrypted);
		}

		/// <summary>
		/// An empty or unreadable setting gives an empty SecureString.
		/// </summary>
		public static SecureString DecryptString(string encryptedData)
		{
			try
			{
				var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser);
				return ToSecureString(Encoding.Unicode.GetString(decrypted));
			}
			catch (Exception)
			{
				return new SecureString();
			}
		}

		public static SecureString ToSecureString(string input)
		{
			var secure = new SecureString();
			foreach (char c in input)
			{
				secure.AppendChar(c);
			}
			secure.MakeReadOnly();
			return secure;
		}

		public static string ToInsecureString(SecureString input)
		{
			IntPtr ptr = Marshal.SecureStringToBSTR(input);
			try
			{
				return Marshal.PtrToStringBSTR(ptr);
			}
			finally
			{
				Marshal.ZeroFreeBSTR(ptr);
			}
		}
	}
}
