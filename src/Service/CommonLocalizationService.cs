using Microsoft.Extensions.Localization;
using System.Reflection;

namespace PROXY.Service
{
    /// <summary>
    /// Gives the pages the strings of CommonResources in the current UI culture.
    /// </summary>
    public class CommonLocalizationService
    {
        private readonly IStringLocalizer m_Localizer;

        public CommonLocalizationService(IStringLocalizerFactory factory)
        {
            m_Localizer = factory.Create("CommonResources", typeof(CommonLocalizationService).GetTypeInfo().Assembly.GetName().Name);
        }

        public string Get(string key)
        {
            return m_Localizer[key];
        }
    }
}
