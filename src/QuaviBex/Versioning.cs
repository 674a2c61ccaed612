using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviBex
{
	public class Versioning
	{
		public static string GetLatestVersion(string optionA, string optionB)
		{
			int result = CompareVersions(optionA, optionB);
			// Ties and a null optionB return optionA; two nulls return null.
			if (result < 0) return optionB;
			return optionA;
		}

		public static string ShiftRevision(string version, int increment)
		{
			if (string.IsNullOrEmpty(version))
			{
				return version;
			}
			string[] parts = version.Split('.');
			if (parts.Length != 0)
			{
				parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1]) + increment).ToString();
			}
			return string.Join(".", parts);
		}

		public static int CompareVersions(string a, string b)
		{
			if (a == null && b == null)
			{
				// -2 for both null.
				return -2;
			}
			if (a == null)
			{
				return -1;
			}
			if (b == null)
			{
				return 1;
			}
			List<string> partsA = a.Split('.').ToList();
			List<string> partsB = b.Split('.').ToList();
			for (int i = 0; i < 10; i++)
			{
				if (partsA.Count < partsB.Count)
				{
					partsA.Add("0");
				}
				else
				{
					if (partsA.Count <= partsB.Count)
					{
						break;
					}
					partsB.Add("0");
				}
			}
			for (int j = 0; j < partsA.Count; j++)
			{
				int width = partsA[j].Length;
				if (partsB[j].Length > width)
				{
					width = partsB[j].Length;
				}
				// Left padding to a common width makes text order match number order, e.g. "9" vs
				// "10" compares "09" with "10".
				partsA[j] = partsA[j].PadLeft(width, '0');
				partsB[j] = partsB[j].PadLeft(width, '0');
				// Returns any value from string.Compare, not only -1 or 1, so callers test the
				// sign.
				int comparison = string.Compare(partsA[j], partsB[j]);
				if (comparison != 0)
				{
					return comparison;
				}
			}
			return 0;
		}
	}
}
