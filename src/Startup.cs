/*
 * Configures the web side of the service: the request pipeline and the services it and the
 * background proxy depend on. ASP.NET Core calls ConfigureServices before Configure; the
 * singletons registered there give the hosted service and the Razor pages one shared
 * NetworkInformation and one Broadcaster, so UDP clients are opened once per process.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using PROXY.Infrastructure;
using PROXY.Interfaces;
using PROXY.Service;
using PROXY.SignalR;

namespace PROXY
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Detailed error pages appear only in Development; elsewhere unhandled exceptions are
            // re-executed against the /Error page.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
            }

            app.UseStaticFiles();

            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapRazorPages();
                // Browsers connect to ProxyHub at /proxyhub to receive UpdateUI pushes.
                endpoints.MapHub<ProxyHub>("/proxyhub");
            });
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddRazorPages();

            services.AddSignalR();

            services
                .AddMvc()
                .AddViewLocalization()
                .Services
                .AddLocalization(
                    options =>
                    {
                        // Localized strings are looked up in resource files under the Resources
                        // folder.
                        options.ResourcesPath = "Resources";
                    }
                );
            services.AddSingleton<IInfrastructure, Infrastructure.Infrastructure>();
            services.AddSingleton<NetworkInformation>();
            services.AddSingleton<Broadcaster>();
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            services.AddSingleton<CommonLocalizationService>();
        }
    }
}
