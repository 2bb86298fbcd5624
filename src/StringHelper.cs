using System;
using System.Globalization;

namespace FFXIV_ACT_Plugin
{
	public static class StringHelper
	{
		/// <summary>Capitalizes the first letter of each word; null gives "".</summary>
		public static string ToProperCase(this string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return "";
			}
			return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text);
		}
	}
}
