/*
 * Base fixture for the plug-in tests. Each instance builds an in-memory host for one fixed
 * department, a temporary folder of JSON rule files, and a rules server on a free loopback port
 * that serves that folder. It also points the plug-in's BaseAddress setting at that server. A test
 * writes rules with WriteRules, then StartPlugin creates the plug-in. Dispose resets the settings
 * and the plug-in's static state so the next test starts fresh; tests run one at a time because
 * those are shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using RulesService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Plugin.AutoAddingPackaging.Tests
{
	/// <summary>
	/// Each test gets its own in-memory host and rules service on loopback. The plug-in is created as
	/// the host creates it once its licence is granted.
	/// </summary>
	public abstract class PluginTest : IDisposable
	{
		protected static readonly Guid Department = new Guid("5d1c0000-0000-0000-0000-000000000001");
		protected readonly InMemoryHost Host = new InMemoryHost(Department);
		protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		protected readonly RulesServer Server;
		private IFrontPlugin _plugin;

		protected PluginTest()
		{
			// Port 0 makes the system pick a free loopback port. The listener is stopped at once
			// so the rules server can take that port for its prefix.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
			listener.Stop();
			Server = new RulesServer(prefix, Folder);
			// The plug-in sends its requests to this address. The change is dropped again by
			// Settings.Default.Reload in Dispose.
			Settings.Default["BaseAddress"] = prefix;
		}

		/// <summary>
		/// The file is named after the department id, so the server answers with it for that id.
		/// With no arguments an empty JSON array is written.
		/// </summary>
		protected void WriteRules(params AutoAddingDish[] rules) =>
			File.WriteAllText(Path.Combine(Folder, $"{Department}.json"), JsonConvert.SerializeObject(rules));

		protected void StartPlugin()
		{
			// The true argument lets Activator call a non-public constructor.
			_plugin = (IFrontPlugin)Activator.CreateInstance(typeof(AutoAddingPackagingPlugin), true);
			// The started timer loads the rules once more at once: let it finish before the test goes on.
			if (!Host.ShutdownRequested)
				WaitFor(() => Host.LogLines.Count(l => l.EndsWith("Auto adding dishes successfully updated!")) == 2);
		}

		/// <summary>
		/// The first order gets number 1. A null service leaves OrderType null.
		/// </summary>
		protected Order NewOrder(OrderServiceTypes? service, params (Product Product, decimal Amount, IProductSize Size)[] dishes)
		{
			var order = new Order
			{
				Number = Host.Orders.Count + 1,
				OrderType = service == null ? null : new OrderType { Name = service.ToString(), OrderServiceType = service.Value }
			};
			foreach (var (product, amount, size) in dishes)
				order.Items.Add(new OrderProductItem { Product = product, Amount = amount, Size = size });
			Host.Orders.Add(order);
			return order;
		}

		/// <summary>
		/// Polls at most 100 times with 50 ms pauses, about 5 seconds. It returns the last check so
		/// the caller can assert on it.
		/// </summary>
		protected static bool WaitFor(Func<bool> condition)
		{
			for (var i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(50);
			return condition();
		}

		protected bool HasMessage(string kind, string text) => Host.Messages.Contains((kind, text));

		public void Dispose()
		{
			_plugin?.Dispose();
			Server.Dispose();
			Directory.Delete(Folder, true);
			// Discards setting values a test changed in memory, such as Endpoint or
			// OrganizationId.
			Settings.Default.Reload();
			// These are statics, so they would otherwise carry over into the next test.
			AutoAddingPackagingPlugin.AutoAddingDishes = null;
			AutoAddingPackagingPlugin.OrganizationId = Department;
		}
	}
}
