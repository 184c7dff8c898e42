/*
 * Declares listing the available languages and a synchronous mapping from a CultureInfo to a
 * Language.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface ILanguageService
    {
        Task<List<Language>> GetAvailableLanguagesAsync();
        Language ResolveLanguage(CultureInfo culture);
    }
}
