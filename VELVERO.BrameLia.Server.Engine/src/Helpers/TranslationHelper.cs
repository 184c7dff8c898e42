/*
 * Picks the translation that matches a culture. The culture is resolved to a Language through the
 * language service, with English as the fallback when nothing matches. The generic overload
 * filters an entity's translation collection by language id. The dictionary overloads look up by
 * language code, and one of them uses the current UI culture.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Helpers
{
    public static class TranslationHelper
    {
        public static TTx Translate<TTx, TEntityKey, TEntity>(ICollection<TTx> collection, CultureInfo culture, ILanguageService languageService)
            where TTx : EntityTranslationBase<TEntityKey, TEntity>
        {
            Language language = languageService.ResolveLanguage(culture);
            TTx translation = collection.Where(tx => tx.LanguageId.Equals(language.LanguageId)).FirstOrDefault();
            if (translation == null)
            {
                // return english translation
                Language english = languageService.ResolveLanguage(new CultureInfo("en"));
                // First throws InvalidOperationException when there is no English entry either, so
                // each collection passed here needs one.
                translation = collection.Where(tx => tx.LanguageId.Equals(english.LanguageId)).First();
            }
            return translation;
        }

        public static string Translate(Dictionary<string, string> translations, ILanguageService languageService)
        {
            return Translate(translations, CultureInfo.CurrentUICulture, languageService);
        }

        public static string Translate(Dictionary<string, string> translations, CultureInfo culture, ILanguageService languageService)
        {
            Language language = languageService.ResolveLanguage(culture);
            if (translations.ContainsKey(language.Code))
            {
                return translations[language.Code];
            }

            if (translations.ContainsKey("en"))
            {
                // return english translation
                return translations["en"];
            }

            // Reached only when neither the resolved code nor "en" is a key, which includes an
            // empty dictionary.
            throw new Exception("There must be at least an english translation (en)!");
        }
    }
}
