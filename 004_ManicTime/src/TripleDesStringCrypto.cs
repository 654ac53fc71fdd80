/*
 * Encrypts and decrypts strings with Triple DES using a fixed key and IV from Constants, treating
 * text as UTF-16 and ciphertext as Base64, so each method reverses the other.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesStringCrypto
{
	internal static string TripleDesDecrypt(string value)
	{
		var cryptoProvider = new TripleDESCryptoServiceProvider();
		var key = Constants.CryptoUnique;
		// Each character is cast to one byte, which keeps only its low eight bits, so the key's
		// length in characters equals its length in bytes.
		var keyBytes = key.Select(c => (byte)c).ToArray();
		var iv = Constants.PasswordS;

		var decryptor = cryptoProvider.CreateDecryptor(keyBytes, iv.Select(c => (byte)c).ToArray());

		var valueBytes = Convert.FromBase64String(value);
		// The provider's default mode and padding apply here, as they do in TripleDesEncrypt,
		// which keeps the two methods compatible.
		var decryptedBytes = decryptor.TransformFinalBlock(valueBytes, 0, valueBytes.Length);
		var result = Encoding.Unicode.GetString(decryptedBytes);

		return result;
	}

	internal static string TripleDesEncrypt(string value)
	{
		var cryptoProvider = new TripleDESCryptoServiceProvider();
		var key = Constants.CryptoUnique;
		var keyBytes = key.Select(c => (byte)c).ToArray();
		var iv = Constants.PasswordS;

		var encryptor = cryptoProvider.CreateEncryptor(keyBytes, iv.Select(c => (byte)c).ToArray());

		var valueBytes = Encoding.Unicode.GetBytes(value);
		var encryptedBytes = encryptor.TransformFinalBlock(valueBytes, 0, valueBytes.Length);
		var result = Convert.ToBase64String(encryptedBytes);

		return result;
	}
}
