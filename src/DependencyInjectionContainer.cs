using System;

using Get.Plugin.AutoAddingPackaging.ApiClients;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Get.Plugin.AutoAddingPackaging.Services;

using Microsoft.Extensions.DependencyInjection;

using Resto.Front.Api;

namespace Get.Plugin.AutoAddingPackaging
{
    public static class DependencyInjectionContainer
    {
        private static IServiceProvider _serviceProvider;
        public static void Initialize()
        {
            IServiceCollection services = new ServiceCollection();

            // The factory reads PluginContext.Log only on the first resolve.
            services.AddSingleton<IPluginLogger>(_ => new LogWrapper(PluginContext.Log));

            services.AddHttpClient<IApiClient, ApiClients.ApiClient>(client =>
            {
                // new Uri throws here if the setting is empty or not an absolute address. This
                // runs when ApiClient is created.
                client.BaseAddress = new Uri(Settings.Default.BaseAddress);
            });

            services.AddSingleton<Interfaces.IAutoAddingDishService, AutoAddingDishService>();
            services.AddSingleton<Interfaces.IUpdateAutoAddingPackagingTimer, UpdateAutoAddingPackagingTimer>();
#if DEBUG
            services.AddSingleton<IButtonsHandler, DebugButtonHandler>();
#else
            services.AddSingleton<IButtonsHandler, ReleaseButtonHandler>();
#endif

            // Each call replaces the provider, and the earlier singletons are no longer reachable
            // through it.
            _serviceProvider = services.BuildServiceProvider();
        }

        public static T ResolveService<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException(
                    "DI container has not been initialized. Call DIContainer.Initialize before using it.");
            }

            // GetService returns null for an unregistered type instead of throwing.
            return _serviceProvider.GetService<T>();
        }
    }
}
