using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Common.UserManagement.Libraries;

/// <summary>
/// Pass-phrase encryption of stored secrets (the service user's password); the work is done by
/// EncryptionHelper.
/// </summary>
public static class EncryptDecrypt
{
	public static string Encrypt(string plainText, string key) => EncryptionHelper.Encrypt(plainText, key);

	public static string Decrypt(string cipherText, string key) => EncryptionHelper.Decrypt(cipherText, key);
}
