/*
 * Tests for the SymeTec service. They run it under the mono-service host and stop it through the
 * process id in its lock file. They also drive the CheckGMSBProcess watchdog against a running
 * worker, run the RunToExe schedule check against WeekDay, Hour and Minute settings, and inspect
 * ProjectInstaller. The tests share the config file, weekly.log and running worker processes, so
 * each test begins without weekly.log and ends with every worker killed.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace SymeTec.Tests
{
    public class SymeTecTests : IDisposable
    {
        public SymeTecTests()
        {
            // xUnit builds a new instance per test, so weekly.log is gone before every test, and
            // the batch test relies on its absence.
            File.Delete("weekly.log");
        }

        public void Dispose()
        {
            foreach (Process p in Process.GetProcessesByName("worker"))
                p.Kill();
        }

        /// <summary>
        /// Writes the schedule into this test assembly's own config file on disk; day uses the same
        /// 1-based numbering that GetDay returns.
        /// </summary>
        static void SetTime(int day, int hour, int minute)
        {
            ExeConfigurationFileMap file = new ExeConfigurationFileMap();
            file.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(file, ConfigurationUserLevel.None);
            config.AppSettings.Settings["WeekDay"].Value = day.ToString();
            config.AppSettings.Settings["Hour"].Value = hour.ToString();
            config.AppSettings.Settings["Minute"].Value = minute.ToString();
            config.Save();
        }

        static void RunToExe()
        {
            // Settings are read once per application domain, so each run gets a new one.
            AppDomain domain = AppDomain.CreateDomain("batch", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(() => SymeTec.RunToExe(null));
            AppDomain.Unload(domain);
        }

        static int Count(string text, string line)
        {
            // Splitting yields one more piece than there are matches, e.g. "aXbX" split on "X"
            // gives 3 pieces, so 2.
            return text.Split(new[] { line }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void ServiceStartsUnderTheHostRunsEachCycleOnceAndStops()
        {
            string root = Path.GetFullPath("../../../..");
            string lockFile = Path.Combine(Path.GetTempPath(), "runexe-test.lock");
            File.Delete(Path.Combine(root, "RunExe.log"));
            File.Delete(lockFile);

            // --no-daemon keeps the host in the foreground so this Process object tracks it until
            // it stops.
            Process service = Process.Start("mono-service", "--no-daemon -d:" + root + " -l:" + lockFile + " " + Path.GetFullPath("SymeTec.exe"));
            Thread.Sleep(5000);
            Assert.False(service.HasExited);
            // The lock file's text is passed to kill as the process id, and kill with no signal
            // sends SIGTERM.
            Process.Start("kill", File.ReadAllText(lockFile)).WaitForExit();
            Assert.True(service.WaitForExit(10000));

            string log = File.ReadAllText(Path.Combine(root, "RunExe.log"));
            Assert.StartsWith("300000" + Environment.NewLine, log);
            // Within five seconds exactly one cycle may run.
            Assert.Equal(1, Count(log, " System Minute"));
            Assert.Equal(1, Count(log, "--Start Process--"));
        }

        [Fact]
        public void WatchdogKillsTheRunningCopyAndStartsOne()
        {
            Process old = Process.Start(ConfigurationManager.AppSettings["Process1Path"] + "/worker");

            SymeTec.CheckGMSBProcess(null);

            Assert.True(old.WaitForExit(5000));
            Process[] running = Process.GetProcessesByName("worker");
            Assert.Single(running);
            Assert.NotEqual(old.Id, running[0].Id);
        }

        [Fact]
        public void BatchRunsOnlyOnItsDayHourAndMinute()
        {
            // Past second 50 the test waits into the next minute, so the minute cannot roll over
            // between reading the clock and the three runs.
            if (DateTime.Now.Second > 50)
                Thread.Sleep(10000);
            Assert.Equal((int)DateTime.Now.DayOfWeek + 1, SymeTec.GetDay());
            // The batch runs in a zone where it is 18:xx, so Hour 6 would match on a 12-hour clock.
            int offset = 18 - DateTime.UtcNow.Hour;
            if (offset > 14)
                offset -= 24;
            // Etc/GMT names invert the sign, so an offset of +5 becomes Etc/GMT-5.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
            DateTime now = DateTime.UtcNow.AddHours(offset);
            int day = (int)now.DayOfWeek + 1;

            // One minute late, then twelve hours off, must both leave weekly.log uncreated.
            SetTime(day, now.Hour, (now.Minute + 1) % 60);
            RunToExe();
            SetTime(day, (now.Hour + 12) % 24, now.Minute);
            RunToExe();
            Assert.False(File.Exists("weekly.log"));

            SetTime(day, now.Hour, now.Minute);
            RunToExe();
            Assert.True(File.Exists("weekly.log"));
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderItsOwnName()
        {
            ProjectInstaller installer = new ProjectInstaller();

            Assert.Equal(new SymeTec().ServiceName, installer.serviceInstaller1.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, installer.serviceInstaller1.StartType);
            Assert.Equal(ServiceAccount.LocalService, installer.serviceProcessInstaller1.Account);
            Assert.True(installer.Installers.Contains(installer.serviceProcessInstaller1));
            Assert.True(installer.Installers.Contains(installer.serviceInstaller1));
        }
    }
}
