/*
 * Starts the plugin in its constructor. It may swap the static organization id for a configured
 * one, builds the service container, and runs one timer update synchronously before starting the
 * timer. An orders handler and the timer are then kept in a composite disposable that Dispose
 * releases. Any failure is logged, shown as an error message, and shuts the plugin down.
 */
using System;
using System.Collections.Generic;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using System.Reactive.Disposables;
using JetBrains.Annotations;

namespace Get.Plugin.AutoAddingPackaging
{
    [UsedImplicitly]
    [PluginLicenseModuleId(21016318)]
    sealed class AutoAddingPackagingPlugin : IFrontPlugin, IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        public static Guid OrganizationId { get; set; } =
            PluginContext.Operations.GetHostRestaurant().DepartmentId;

        public static List<AutoAddingDish> AutoAddingDishes { get; set; }

        public AutoAddingPackagingPlugin()
        {
            try
            {
                // A Guid.Empty setting keeps the host restaurant's department id.
                if (!Properties.Settings.Default.OrganizationId.Equals(Guid.Empty))
                {
                    PluginContext.Log.Warn(
                        $"The organization id for request has been changed from '{OrganizationId}' to '{Properties.Settings.Default.OrganizationId}'");
                    OrganizationId = Properties.Settings.Default.OrganizationId;
                }

                DependencyInjectionContainer.Initialize();
                var autoAddingPackagingTimer = DependencyInjectionContainer.ResolveService<Interfaces.IUpdateAutoAddingPackagingTimer>();
                // Wait blocks the constructor until the first run ends. A failure in that run
                // surfaces as an AggregateException and is caught below.
                autoAddingPackagingTimer.DoWorkAsync().Wait();
                autoAddingPackagingTimer.Start();
                _subscriptions = new CompositeDisposable
                {
                    new OrdersHandler(),
                    autoAddingPackagingTimer
                };
                // The instance is created as a singleton but is neither kept nor disposed here.
                DependencyInjectionContainer.ResolveService<IButtonsHandler>();
                PluginContext.Operations.AddNotificationMessage("Плагин успешно запущен!", "AutoAddingPackagingPlugin");
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in trying to construct plugin instance, plugin will be shutdown", exception);
                PluginContext.Operations.AddErrorMessage("Ошибка при запуске плагина!", "AutoAddingPackagingPlugin");
                PluginContext.Shutdown(exception.Message);
            }
        }

        /// <summary>
        /// If the constructor failed before the subscriptions were assigned, the field is null and
        /// the null-conditional call skips Dispose.
        /// </summary>
        public void Dispose() { _subscriptions?.Dispose(); }
    }
}
