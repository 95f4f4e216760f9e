/*
 * Tests how the plug-in reloads its rules: from the plugins menu button, from the timer's
 * DoWorkAsync, after an organization id override, and through the API client on its own. Most
 * tests write a rule file, start the plug-in, then change the file, the server or a setting. They
 * trigger a reload and check the loaded rule ids, the host messages and whether shutdown was
 * requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Xunit;

namespace Get.Plugin.AutoAddingPackaging.Tests
{
	public class ReloadTests : PluginTest
	{
		/// <summary>
		/// Full caption passed to the host to find and press the reload button.
		/// </summary>
		private const string ReloadButton = "AutoAddingPackagingPlugin Обновить список автодобавляемых блюд";
		private const string ReloadFailed = "Ошибка при обновлении автодобавляемых блюд, подробности в лог файле плагина. Работа плагина будет завершена";

		private static AutoAddingDish Rule(int id) =>
			new AutoAddingDish { Id = id, AddingDishId = Guid.NewGuid(), Amount = 1, Type = AutoAddingDishType.ForOrder, ForEveryDish = false };

		/// <summary>
		/// Ids of the rules currently held in the plug-in's static list.
		/// </summary>
		private int[] RuleIds => AutoAddingPackagingPlugin.AutoAddingDishes.Select(d => d.Id).ToArray();

		private void PressReload(string expectedMessage)
		{
			Host.PressPluginsMenuButton(ReloadButton);
			// Pressing the button only starts the reload, so this polls for the expected message.
			// The message text doubles as the failure text.
			Assert.True(WaitFor(() => Host.Messages.Any(m => m.Text == expectedMessage)), expectedMessage);
		}

		[Fact]
		public void MenuButton_ReloadsChangedRules()
		{
			WriteRules(Rule(1));
			StartPlugin();
			WriteRules(Rule(2), Rule(3));

			PressReload("Список автодобавляемых блюд успешно обновлен");

			// Rule 1 is gone, so a reload replaces the list and does not merge into it.
			Assert.Equal(new[] { 2, 3 }, RuleIds);
			Assert.False(HasMessage("WARNING", "Автодобавляемые блюда не найдены"));
		}

		[Fact]
		public void MenuButton_EmptyList_Warns()
		{
			WriteRules(Rule(1));
			StartPlugin();
			WriteRules();

			PressReload("Автодобавляемые блюда не найдены");

			// An empty list is loaded and warned about, yet it is still reported as a successful
			// update.
			Assert.Empty(RuleIds);
			Assert.True(HasMessage("NOTIFICATION", "Список автодобавляемых блюд успешно обновлен"));
		}

		[Fact]
		public void MenuButton_NoService_ReportsNoConnectionAndKeepsRunning()
		{
			WriteRules(Rule(1));
			StartPlugin();
			// With the server gone the connection fails. The plug-in reports this, keeps rule 1
			// and keeps running.
			Server.Dispose();

			PressReload("Отсутствует связь с сервером.");

			Assert.Equal(new[] { 1 }, RuleIds);
			Assert.False(Host.ShutdownRequested);
		}

		[Fact]
		public void MenuButton_OtherFailure_ShowsErrorAndShutsDown()
		{
			WriteRules(Rule(1));
			StartPlugin();
			// The server stays reachable but has no rules file. The request then fails for a
			// reason other than a lost connection.
			File.Delete(Directory.GetFiles(Folder).Single());

			PressReload(ReloadFailed);

			// Shutdown may be requested after the message appears, so it is polled separately.
			Assert.True(WaitFor(() => Host.ShutdownRequested));
		}

		[Fact]
		public async Task Timer_LoadsAtStartAndOnEachDoWork()
		{
			WriteRules(Rule(1));
			StartPlugin();
			// Two tries are made at start: one by the start itself and one by the timer's
			// immediate run.
			Assert.Equal(2, Host.LogLines.Count(l => l == "INFO Trying to update auto adding dishes.."));
			WriteRules(Rule(4));

			// Runs one timer cycle directly instead of waiting for the timer.
			await DependencyInjectionContainer.ResolveService<Interfaces.IUpdateAutoAddingPackagingTimer>().DoWorkAsync();

			Assert.Equal(new[] { 4 }, RuleIds);
		}

		/// <summary>
		/// The Endpoint setting is a format string. "settings/{1}" has only index 0 filled, so
		/// string.Format throws FormatException. "missing/{0}" names a path the server does not
		/// serve, which gives HttpRequestException.
		/// </summary>
		[Theory]
		[InlineData("settings/{1}", "Неверный формат запроса. Работа плагина будет завершена", typeof(FormatException))]
		[InlineData("missing/{0}", ReloadFailed, typeof(HttpRequestException))]
		public async Task Timer_DoWorkFailure_ReportsShutsDownAndRethrows(string endpoint, string message, Type exception)
		{
			WriteRules(Rule(1));
			StartPlugin();
			Settings.Default["Endpoint"] = endpoint;

			// The exception is captured so the test can still check the error message and the
			// shutdown that came before it.
			var thrown = await Record.ExceptionAsync(() => DependencyInjectionContainer.ResolveService<Interfaces.IUpdateAutoAddingPackagingTimer>().DoWorkAsync());

			Assert.IsType(exception, thrown);
			Assert.True(HasMessage("ERROR", message));
			Assert.True(Host.ShutdownRequested);
		}

		[Fact]
		public void OrganizationIdSetting_ReplacesDepartmentInRequest()
		{
			var organization = Guid.NewGuid();
			Settings.Default["OrganizationId"] = organization;
			// Only a file for the overriding id exists, so rule 5 loads only if the request uses
			// that id.
			File.WriteAllText(Path.Combine(Folder, $"{organization}.json"), "[{\"id\": 5}]");

			StartPlugin();

			Assert.Equal(new[] { 5 }, RuleIds);
			Assert.Contains($"WARN The organization id for request has been changed from '{Department}' to '{organization}'", Host.LogLines);
		}

		[Fact]
		public async Task ApiClient_LoadsRulesFromRawData()
		{
			var scale = Guid.NewGuid();
			WriteRules(new AutoAddingDish { Id = 9, Type = AutoAddingDishType.ForScale, ScaleId = scale, Amount = 1.5m, Inside = true, ForEveryDish = true });
			// Builds the container without starting the plug-in, so the API client can be resolved
			// directly.
			DependencyInjectionContainer.Initialize();

			var rule = (await DependencyInjectionContainer.ResolveService<IApiClient>().LoadAutoAddingPackagingSettingsAsync()).Single();

			// Comparing tuples checks every field at once. ScaleId and ForEveryDish are nullable,
			// so their values are read.
			Assert.Equal((9, AutoAddingDishType.ForScale, scale, 1.5m, true, true), (rule.Id, rule.Type, rule.ScaleId.Value, rule.Amount, rule.Inside, rule.ForEveryDish.Value));
		}

		[Fact]
		public async Task ApiClient_EmptyUrlOrFailedStatus_ThrowsAndLogs()
		{
			DependencyInjectionContainer.Initialize();
			var client = DependencyInjectionContainer.ResolveService<IApiClient>();

			// A blank URL throws ArgumentNullException, and the client logs it before rethrowing.
			await Assert.ThrowsAsync<ArgumentNullException>(() => client.GetAsync<SettingsResponse>(" "));
			Assert.Contains(Host.LogLines, l => l.StartsWith("ERROR Got unexpected error in GetAsync: System.ArgumentNullException"));
			// There is no settings file, so the server answers NotFound. The client logs the
			// status and throws HttpRequestException.
			await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync<SettingsResponse>($"settings/{Department}"));
			Assert.Contains("ERROR Request failed. Status Code: NotFound, Reason: Not Found", Host.LogLines);
			Assert.Contains(Host.LogLines, l => l.StartsWith("ERROR Got unexpected error in GetAsync: System.Net.Http.HttpRequestException"));
		}
	}
}
