/*
 * Tests starting the plug-in. A real host start refuses the licence, exits with code 1 and never
 * creates the plug-in. A start with a served rule file loads that rule and reports success. A
 * start with no rule file shows an error and requests shutdown.
 */
using System;
using System.IO;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Xunit;

namespace Get.Plugin.AutoAddingPackaging.Tests
{
	public class StartTests : PluginTest
	{
		[Fact]
		public void HostStart_LicenceRefused_PluginNotCreated()
		{
			var output = new StringWriter();

			// Return value 1 is the host's result when the licence is refused.
			Assert.Equal(1, FrontHost.Program.Start(typeof(AutoAddingPackagingPlugin).Assembly, output));

			Assert.Contains("Licence refused for module 21016318", output.ToString());
			// No log lines show that the plug-in never ran.
			Assert.Empty(Host.LogLines);
		}

		[Fact]
		public void PluginStart_LoadsRulesAndReportsSuccess()
		{
			WriteRules(new AutoAddingDish { Id = 7, AddingDishId = Guid.NewGuid(), Amount = 2, Type = AutoAddingDishType.ForOrder });

			StartPlugin();

			Assert.Equal(7, Assert.Single(AutoAddingPackagingPlugin.AutoAddingDishes).Id);
			Assert.True(HasMessage("NOTIFICATION", "Плагин успешно запущен!"));
			Assert.False(Host.ShutdownRequested);
		}

		[Fact]
		public void PluginStart_RulesNotServed_ShowsErrorAndShutsDown()
		{
			// No rules were written, so the server has nothing to serve. StartPlugin skips its
			// wait once shutdown is requested.
			StartPlugin();

			Assert.True(HasMessage("ERROR", "Ошибка при запуске плагина!"));
			Assert.False(HasMessage("NOTIFICATION", "Плагин успешно запущен!"));
			Assert.True(Host.ShutdownRequested);
		}
	}
}
