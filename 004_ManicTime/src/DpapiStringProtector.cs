/*
 * Encrypts strings with Windows DPAPI under the current user's scope, turning UTF-16 text into
 * Base64 ciphertext and back, with the fixed prefix's UTF-8 bytes as entropy.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal class DpapiStringProtector : IStringProtector
{
	private readonly byte[] _entropy;
	private readonly string _prefix = "EG%[TP&/";

	public DpapiStringProtector()
	{
		_entropy = Encoding.UTF8.GetBytes(_prefix);
	}

	public string ProtectString(string data)
	{
		return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(data), _entropy, DataProtectionScope.CurrentUser));
	}

	public string UnprotectString(string data)
	{
		return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), _entropy, DataProtectionScope.CurrentUser));
	}

	public string TryUnprotectString(string data)
	{
		try
		{
			return UnprotectString(data);
		}
		catch (CryptographicException)
		{
			// Data from another user or with different entropy comes back as null rather than an
			// exception, but malformed Base64 still throws FormatException.
			return null;
		}
	}
}
