/*
 * Covers the core services one by one: the settings file and the app.config section, the cache
 * types and their reload rules, the Flurl retry policy, the log4net add-ons and adapters, and the
 * refusal rules of the service manager. Each test builds its own inputs, using temp folders,
 * inline log4net XML or HttpTest responses, and checks the visible result, such as a file's text,
 * a call count or a cached value. The class joins the StandIn collection without using its
 * fixture, so its tests do not run in parallel with the others.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Flurl.Http;
using Flurl.Http.Testing;
using GardaVia.Caching;
using GardaVia.Configuration;
using GardaVia.Logging;
using log4net;
using Microsoft.Extensions.Logging;
using Xunit;
using Zenlerel.Policies;

namespace GardaVia.Tests
{
    [Collection("StandIn")]
    public class CoreJobTests
    {
        [Fact]
        public void SettingsAreReadFromTheSettingsFile()
        {
            // The file is written into the base directory under ZenlerelSettings._FileName, where
            // ZenlerelSettings reads it. The string "5" must convert to an int through
            // TryGet<int>.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ZenlerelSettings._FileName), "{ \"PollMinutes\": \"5\", \"Site\": \"HQ\" }");

            Assert.True(ZenlerelSettings.TryGet<int>("PollMinutes", out var minutes));
            Assert.Equal(5, minutes);
            Assert.True(ZenlerelSettings.ContainsKey("Site"));
            Assert.False(ZenlerelSettings.TryGet<string>("Missing", out _));
        }

        [Fact]
        public void ConfigurationSectionIsReadFromAnAppConfigFile()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.config");
            File.WriteAllText(file, $@"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <section name=""{ZenlerelConfigurationSection.SECTION_NAME}"" type=""GardaVia.Configuration.ZenlerelConfigurationSection, GardaVia"" />
  </configSections>
  <{ZenlerelConfigurationSection.SECTION_NAME}>
    <EmailConfig ServerName=""127.0.0.1"" Port=""2525"" FromAddress=""pacs@example.com"" Recipients=""ops@example.com"" Password=""smtp-pass"" />
    <FieldMappings>
      <FieldMapping SourceAlias=""EmpId"" SourceField=""EMPLOYEE_ID"" OnGuardField=""SSNO"" IsKeyField=""true"" />
    </FieldMappings>
    <ApiMonitoringConfig HeartbeatMessage=""ping"" />
  </{ZenlerelConfigurationSection.SECTION_NAME}>
</configuration>");
            // Opens the written file as an exe configuration, so the section is read as it would
            // be from the process's own config.
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);

            var section = (ZenlerelConfigurationSection)config.GetSection(ZenlerelConfigurationSection.SECTION_NAME);

            Assert.Equal("127.0.0.1", section.EmailConfig.ServerName);
            Assert.Equal(2525, section.EmailConfig.Port);
            Assert.DoesNotContain("smtp-pass", section.EmailConfig.ToString());
            Assert.Equal("SSNO", section.FieldMappingConfig[0].OnGuardField);
            Assert.True(section.FieldMappingConfig[0].IsKeyField);
            // ApiMonitoringConfig sets only HeartbeatMessage, so these three values are the
            // defaults the section gives: 60, 60 and -1.
            Assert.Equal(new[] { 60, 60, -1 }, new[] { section.ApiMonitoringConfig.PollingTimeMinutes, section.ApiMonitoringConfig.ResponseTimeoutSeconds, section.ApiMonitoringConfig.FailuresBeforeServiceRestart });
        }

        [Fact]
        public void CachedDictionaryReloadsOnAMissAndKeepsOldDataOnANullLoad()
        {
            var loads = 0;
            // Each load returns {a: n} for the nth load, except the third, which returns null.
            var cache = new CachedDictionary<string, int>(() => ++loads == 3 ? null : new Dictionary<string, int> { ["a"] = loads });

            // Trace: the first lookup loads {a:1}. The miss on "b" reloads once to {a:2} and still
            // finds nothing, so loads is 2. RefreshCache makes load 3, which is null, so the old
            // {a:2} is kept and "a" reads 2.
            Assert.True(cache.TryGetValue("a", out var first));
            Assert.Equal(1, first);
            Assert.False(cache.TryGetValue("b", out _));
            Assert.Equal(2, loads);
            cache.RefreshCache();
            Assert.True(cache.TryGetValue("a", out var kept));
            Assert.Equal(2, kept);

            // loads is 3 by now, so the list holds three items. The test expects an Add on the
            // returned list to leave the count of the next GetItems call unchanged.
            var list = new CachedList<int>(() => Enumerable.Range(0, loads));
            list.GetItems().Add(99);
            Assert.Equal(3, list.GetItems().Count);
        }

        [Fact]
        public async Task TimedAndExpiringCachesRefreshAndExpire()
        {
            var loads = 0;
            var timed = new TimedCachedDictionary<int, int>(() => new Dictionary<int, int> { [0] = Interlocked.Increment(ref loads) }, TimeSpan.FromMilliseconds(50));
            var expiring = new ExpiringCache<string, string>(TimeSpan.FromMilliseconds(100));
            expiring.Add("k", "v");
            Assert.Equal("v", expiring.Get("k"));

            // Waits six times the refresh interval and three times the expiry, so the timed cache
            // has reloaded at least once and the entry has expired.
            await Task.Delay(300);

            Assert.True(timed.TryGetValue(0, out var value) && value > 1);
            Assert.Null(expiring.Get("k"));
            Assert.Equal(0, expiring.Count);
        }

        [Fact]
        public async Task ZenlerelCacheCallsBackWhenAnItemExpires()
        {
            var expired = new TaskCompletionSource<string>();
            var cache = new ZenlerelCache();

            // The callback receives the key of the expired item.
            cache.AddItem("value", 1, "zen-key", key => expired.TrySetResult(key));

            Assert.Equal("value", cache.GetItem("zen-key"));
            // MemoryCache checks expiry on its own timer (about every 20 s).
            Assert.Equal("zen-key", await expired.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public async Task FlurlPolicyRetriesOnlyTransientStatus()
        {
            // RetryCount 2 allows three attempts in all.
            var policy = PolicyManager.GetDefaultAsyncFlurlPolicy(new GardaVia.Configuration.DefaultPolicyConfig { RetryCount = 2, RetryProgressivePow = 0 });
            using (var http = new HttpTest())
            {
                // HttpTest hands these responses out in order across every call: two 503s and then
                // the 200 are used by /x, and the 404 by /y.
                http.RespondWith("busy", 503).RespondWith("busy", 503).RespondWith("ok", 200).RespondWith("gone", 404);

                // The two 503s are retried and the third attempt returns "ok". The 404 that
                // follows is not retried and throws at once, which the call counts below confirm.
                Assert.Equal("ok", await policy.ExecuteAsync(() => "http://127.0.0.1/x".GetStringAsync()));
                await Assert.ThrowsAsync<FlurlHttpException>(() => policy.ExecuteAsync(() => "http://127.0.0.1/y".GetStringAsync()));

                http.ShouldHaveCalled("http://127.0.0.1/x").Times(3);
                http.ShouldHaveCalled("http://127.0.0.1/y").Times(1);
            }
        }

        [Fact]
        public void Log4netAddOnsWriteHeaderPatternAndTrace()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.log");
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            var xml = new XmlDocument();
            xml.LoadXml($@"<log4net>
  <appender name=""file"" type=""GardaVia.Logging.ZenlerelHeaderRollingFileAppender, GardaVia"">
    <file value=""{file}"" />
    <layout type=""GardaVia.Logging.ZenlerelHeaderPatternLayout, GardaVia"">
      <converter><name value=""exceptionType"" /><type value=""GardaVia.Logging.Log4NetExceptionTypePatternConverter, GardaVia"" /></converter>
      <conversionPattern value=""%level %message [%exceptionType]%newline"" />
    </layout>
  </appender>
  <root><level value=""ALL"" /><appender-ref ref=""file"" /></root>
</log4net>");
            // Uses a separate, freshly named repository, so this configuration does not touch the
            // logging of other tests.
            log4net.Config.XmlConfigurator.Configure(repository, xml.DocumentElement);
            var log = LogManager.GetLogger(repository.Name, "test");

            log.Error("failed", new InvalidOperationException());
            // Trace is a GardaVia.Logging extension. Its text is written as given with no
            // formatting, and with no exception the converter prints (null).
            log.Trace("traced {0}");
            // Shutdown flushes and closes the appender, so the file can be read right after.
            repository.Shutdown();

            var text = File.ReadAllText(file);
            // The header layout writes a line starting with asterisks before any event, followed
            // by the machine name.
            Assert.StartsWith("*****", text);
            Assert.Contains("COMPUTER NAME: " + Environment.MachineName, text);
            Assert.Contains("ERROR failed [InvalidOperationException]", text);
            Assert.Contains("TRACE traced {0} [(null)]", text);
        }

        [Fact]
        public void ILoggerAndTextWriterAdaptersPassTextOn()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "adapter.log");
            var xml = new XmlDocument();
            xml.LoadXml($@"<log4net><appender name=""f"" type=""log4net.Appender.FileAppender""><file value=""{file}"" /><layout type=""log4net.Layout.PatternLayout""><conversionPattern value=""%level %logger %message%newline"" /></layout></appender><root><level value=""DEBUG"" /><appender-ref ref=""f"" /></root></log4net>");
            // The assembly's repository is set to DEBUG, so the adapters below log through it and
            // the trace call is filtered out.
            log4net.Config.XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetAssembly(typeof(CoreJobTests))), xml.DocumentElement);
            ILogger<CoreJobTests> logger = new Log4netILoggerAdapter<CoreJobTests>();

            // The structured placeholder is filled with 91, and the logger name is the generic
            // argument's full type name.
            logger.LogWarning("disk {Percent}% full", 91);
            logger.LogTrace("not at debug level");
            var writer = new Log4netTextWriterAdapter<CoreJobTests>();
            // The TextWriter adapter writes each line at DEBUG.
            writer.WriteLine("from writer");
            LogManager.GetRepository(Assembly.GetAssembly(typeof(CoreJobTests))).Shutdown();

            var text = File.ReadAllText(file);
            Assert.Contains("WARN GardaVia.Tests.CoreJobTests disk 91% full", text);
            Assert.Contains("DEBUG GardaVia.Tests.CoreJobTests from writer", text);
            Assert.DoesNotContain("not at debug level", text);
        }

        [Fact]
        public void ServiceControlOfAnUnknownClusterTypeIsRefused()
        {
            // Service control needs Windows' service control manager; only its own rules run here.
            var manager = new ZenlerelServiceManager((ClusteringType)99);

            // An unknown cluster type makes RestartService return false, while StartService and
            // GetServiceStatus throw.
            Assert.False(manager.RestartService("svc"));
            Assert.Throws<NotImplementedException>(() => manager.StartService("svc"));
            Assert.Throws<NotImplementedException>(() => manager.GetServiceStatus("svc"));
        }
    }
}
