/*
 * Picks a base URL for the user's region from a configuration string. The country ISO code is
 * mapped to a continent code through an embedded CSV resource, and that continent is looked up in
 * a table parsed from the configuration; "--" serves both as the continent of unknown countries
 * and as the default entry. Every call re-reads the resource and re-parses the string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TalreVan.TortaZa
{
	public static class BaseUrlMapping
	{
		public static string GetBaseUrlForCurrentRegion(string baseUrls)
		{
			return GetBaseUrlForCountry(CountryProvider.GetCountryIso(), baseUrls);
		}

		public static string GetBaseUrlForCountry(string country, string baseUrls)
		{
			return GetBaseUrlForContinent(GetContinent(country), baseUrls);
		}

		static string GetContinent(string twoLetterCountryCode)
		{
			using (var resourceStream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TalreVan.TortaZa.country_continent.csv")))
			{
				string line;
				while ((line = resourceStream.ReadLine()) != null)
				{
					var fields = line.Split(',');
					// Lines without exactly two fields are skipped; the first matching line wins.
					if (fields.Length == 2 && fields[0].Equals(twoLetterCountryCode, StringComparison.OrdinalIgnoreCase))
					{
						return fields[1];
					}
				}
			}

			return "--";
		}

		static Dictionary<string, string> GetBaseUrlContinentMappings(string baseUrls)
		{
			var continentBaseUrlMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrEmpty(baseUrls))
			{
				return continentBaseUrlMappings;
			}

			// Each part lists two-character continent codes, comma separated, then "=" and a URL;
			// e.g. "EU,AS=x;--=y" maps EU and AS to x and -- to y. A later part with the same code
			// overwrites an earlier one.
			var parser = new Regex(@"((?<continent>..),?)+=(?<url>.*)");
			foreach (var part in baseUrls.Split(';'))
			{
				Match m = parser.Match(part);
				if (!m.Success)
				{
					throw new InvalidOperationException("BaseUrls configuration item formatting error");
				}
				foreach (Capture cap in m.Groups["continent"].Captures)
				{
					continentBaseUrlMappings[cap.Value] = m.Groups["url"].Value;
				}
			}

			return continentBaseUrlMappings;
		}

		public static IEnumerable<string> GetAllBaseUrls(string baseUrls)
		{
			return GetBaseUrlContinentMappings(baseUrls).Values.Distinct();
		}

		static string GetBaseUrlForContinent(string continent, string baseUrls)
		{
			Dictionary<string, string> continentBaseUrlMappings = GetBaseUrlContinentMappings(baseUrls);
			string baseUrl;

			// Falls back to the "--" entry, so an unmapped continent, or an unknown country, uses
			// the default URL.
			if (!continentBaseUrlMappings.TryGetValue(continent, out baseUrl) &&
				!continentBaseUrlMappings.TryGetValue("--", out baseUrl))
			{
				throw new InvalidOperationException($"No url mapping for {continent} and no default url mapping configured");
			}

			return baseUrl;
		}
	}
}
