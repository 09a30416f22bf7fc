using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PROXY.Interfaces;
using PROXY.Model;

namespace PROXY.Pages
{
    /// <summary>
    /// Shows the state of the proxy and saves its configuration.
    /// </summary>
    public class IndexModel : PageModel
    {
        private readonly IInfrastructure m_Infrastructure;

        public IndexModel(IInfrastructure infrastructure)
        {
            m_Infrastructure = infrastructure;
        }

        public BroadcastProxyState ProxyState { get { return m_Infrastructure.ProxyState; } }

        public LicenseProvider License { get { return m_Infrastructure.LicenseProvider; } }

        [BindProperty]
        public NetmanConfig Config { get; set; }

        /// <summary>
        /// True after a change, so that the page tells the other browsers through the hub
        /// </summary>
        public bool Changed { get; private set; }

        public void OnGet()
        {
            Config = m_Infrastructure.Config;
        }

        public void OnPost()
        {
            if (ModelState.IsValid)
            {
                m_Infrastructure.UpdateConfig(Config);
                Changed = true;
            }
        }

        /// <summary>
        /// The configuration form is not posted here, so the page shows the current config
        /// </summary>
        public void OnPostActivate(string activationKey, string computerKey)
        {
            Config = m_Infrastructure.Config;
            m_Infrastructure.ActivateLicense(activationKey, computerKey);
            Changed = true;
        }
    }
}
