/*
 * Maps a culture to one of two fixed languages by walking up its parent cultures until a neutral
 * or invariant one is reached. German is returned only for a German culture, and every other
 * culture falls back to English.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
	public class LanguageService : ILanguageService
	{
		private List<Language> availableLanguages = new List<Language>()
		{
			new Language
			{
				LanguageId = 2,
				Code = "de",
				Name = "Deutsch"
			},
			new Language
			{
				LanguageId = 1,
				Code = "en",
				Name = "English"
			}
		};


		public Language ResolveLanguage(CultureInfo culture)
		{
			var currentCulture = culture;
			// For example, de-CH steps once to its neutral parent de and resolves to German. The
			// invariant check ends the walk, because the invariant culture is its own parent.
			while (!currentCulture.IsNeutralCulture && !currentCulture.Equals(CultureInfo.InvariantCulture))
				currentCulture = currentCulture.Parent;

			switch (currentCulture.Name)
			{
				case "de":
					return availableLanguages.First(l => l.Code.Equals("de"));

				case "en":
				default:
					return availableLanguages.First(l => l.Code.Equals("en"));
			}
		}

		public Task<List<Language>> GetAvailableLanguagesAsync()
		{
			return Task.FromResult(availableLanguages);
		}
	}
}
