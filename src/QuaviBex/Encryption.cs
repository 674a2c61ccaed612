using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace QuaviBex
{
	/// <summary>
	/// The encodings of the settings file (info.jat) and the licence files: the current one (v2) and
	/// the legacy readers that Settings.AutoDecodeText tries in turn.
	/// </summary>
	public static class Encryption
	{
		// The files are obfuscated with the program's own key; it is no secret from a reader of this code.
		static readonly byte[] key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Render Boss settings"));
		static readonly byte[] legacyIV = new byte[16];

		public static string CalculateMD5Hash(string text)
		{
			return Tools.GetHash(text, IO.HASH_MD5);
		}

		/// <summary>
		/// AES-256-CBC with a new IV written before the cipher text, all in base64.
		/// </summary>
		public static string Encrypt_v2(string text)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				aes.GenerateIV();
				byte[] cipher = Transform(aes.CreateEncryptor(), Encoding.UTF8.GetBytes(text));
				byte[] output = new byte[aes.IV.Length + cipher.Length];
				aes.IV.CopyTo(output, 0);
				cipher.CopyTo(output, aes.IV.Length);
				return Convert.ToBase64String(output);
			}
		}

		/// <summary>
		/// Reverses Encrypt_v2. Text that it did not write throws (FormatException or CryptographicException).
		/// </summary>
		public static string Decrypt_v2(string text)
		{
			byte[] input = Convert.FromBase64String(text.Trim());
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] iv = new byte[aes.BlockSize / 8];
				if (input.Length <= iv.Length) throw new CryptographicException("Too short for the v2 encoding");
				Array.Copy(input, iv, iv.Length);
				aes.IV = iv;
				return Encoding.UTF8.GetString(Transform(aes.CreateDecryptor(), input, iv.Length));
			}
		}

		/// <summary>
		/// The legacy encoding: AES-256-CBC with a fixed IV, in base64. Text that it did not write gives null;
		/// no text throws an ArgumentNullException.
		/// </summary>
		public static string Decrypt(string text)
		{
			if (text == null) throw new ArgumentNullException(nameof(text));
			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Key = key;
					aes.IV = legacyIV;
					return Encoding.UTF8.GetString(Transform(aes.CreateDecryptor(), Convert.FromBase64String(text.Trim())));
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// UTF-8 text from base64. On bad input it throws a FormatException when throwOnError is set, and
		/// gives null otherwise.
		/// </summary>
		public static string DecodeBase64(string text, bool throwOnError)
		{
			try
			{
				return Encoding.UTF8.GetString(Convert.FromBase64String(text?.Trim() ?? throw new FormatException("No text to decode")));
			}
			catch (FormatException) when (!throwOnError)
			{
				return null;
			}
		}

		/// <summary>
		/// The payload of a JWT (header.payload.signature) whose payload is a JwtItem. A secret checks the
		/// HS256 signature; null skips the check. On failure it gives ":::" and the reason, as WebTools does.
		/// </summary>
		public static string JwtDecode(string token, string secret)
		{
			try
			{
				string[] parts = token.Trim().Split('.');
				if (parts.Length != 3) return ":::Not a JWT";
				if (secret != null)
				{
					using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
					{
						string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
						if (signature != parts[2]) return ":::Invalid signature";
					}
				}
				string payload = parts[1].Replace('-', '+').Replace('_', '/');
				payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
				JwtItem item = JsonConvert.DeserializeObject<JwtItem>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
				return item.payload ?? ":::No payload";
			}
			catch (Exception e)
			{
				return ":::" + e.Message;
			}
		}

		static byte[] Transform(ICryptoTransform transform, byte[] input, int offset = 0)
		{
			using (transform)
			using (var output = new MemoryStream())
			{
				using (var stream = new CryptoStream(output, transform, CryptoStreamMode.Write))
				{
					stream.Write(input, offset, input.Length - offset);
				}
				return output.ToArray();
			}
		}
	}
}
