/*
 * Contract for a disposable component. It is started with Start, and its work runs asynchronously
 * through DoWorkAsync.
 */
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.ApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;

namespace Get.Plugin.AutoAddingPackaging
{
    public interface IUpdateAutoAddingPackagingTimer : IDisposable
    {
        void Start();
        Task DoWorkAsync();
    }
}
