using System;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex
{
	/// <summary>
	/// General helpers: the OS and machine, hashes, readable sizes, colors and property copies.
	/// </summary>
	public static class Tools
	{
		public static bool IsOSWindows()
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT;
		}

		/// <summary>
		/// The host name, which is how the machines of a work folder tell each other apart.
		/// </summary>
		public static string ThisMachineName()
		{
			return Environment.MachineName;
		}

		/// <summary>
		/// "win" or "mac", as the After Effects side writes a job's sourceOs.
		/// </summary>
		public static string GetOSId()
		{
			return IsOSWindows() ? "win" : "mac";
		}

		public static string GetOSFullName()
		{
			return Environment.OSVersion.VersionString;
		}

		/// <summary>
		/// Upper-case hex hash of the text's UTF-8 bytes, with the same types as IO.GetFileChecksum.
		/// </summary>
		public static string GetHash(string text, int type = IO.HASH_MD5)
		{
			HashAlgorithm algorithm;
			if (type == IO.HASH_SHA256) algorithm = SHA256.Create();
			else if (type == IO.HASH_SHA512) algorithm = SHA512.Create();
			else algorithm = MD5.Create();
			using (algorithm)
			{
				return BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
			}
		}

		public static string getMD5(string text)
		{
			return Encryption.CalculateMD5Hash(text);
		}

		/// <summary>
		/// 1536 with 1 decimal gives "1.5 KB".
		/// </summary>
		public static string BytesToHumanReadable(this long bytes, int decimals)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
			double size = bytes;
			int unit = 0;
			while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
			{
				size /= 1024;
				unit++;
			}
			return Math.Round(size, decimals).ToString("N" + decimals) + " " + units[unit];
		}

		public static string MegabytesToHumanReadable(long megabytes)
		{
			return BytesToHumanReadable(megabytes * 1024 * 1024, 1);
		}

		/// <summary>
		/// Black on light backgrounds and white on dark ones.
		/// </summary>
		public static Color GetTextColor(Color background)
		{
			double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
			return luminance > 0.5 ? Color.Black : Color.White;
		}

		/// <summary>
		/// Copies each public field, and each public property that the source can read and the target can
		/// write, by name. A member that fails is reported to onError and skipped.
		/// </summary>
		public static void CopyPropertiesT<TSource, TTarget>(TSource source, TTarget target, Action<Exception, string> onError = null)
		{
			const BindingFlags members = BindingFlags.Public | BindingFlags.Instance;
			foreach (MemberInfo member in source.GetType().GetMembers(members))
			{
				try
				{
					if (member is PropertyInfo property && property.CanRead && property.GetIndexParameters().Length == 0)
						target.GetType().GetProperty(property.Name, members)?.GetSetMethod()?.Invoke(target, new[] { property.GetValue(source) });
					else if (member is FieldInfo field && !field.IsInitOnly && target.GetType().GetField(field.Name, members) is FieldInfo targetField && !targetField.IsInitOnly)
						targetField.SetValue(target, field.GetValue(source));
				}
				catch (Exception e)
				{
					onError?.Invoke(e, "Copying " + member.Name);
				}
			}
		}
	}

	public static class MacClipboard
	{
		public static string Paste()
		{
			return MacTools.Bash("pbpaste");
		}
	}
}
