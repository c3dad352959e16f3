/*
 * Checks the service's start, its controls and its timed passes. Each test starts the service
 * through TestHost and sends controls with ServiceControlManager's Send, which passes on only the
 * controls the service accepts. PassTimer reads the static rTimer field, so a test can see whether
 * passes are scheduled. Custom commands 200, 201 and 202 are checked by their effects: a settings
 * reload, a pass with a license check, and a log of the renamed list.
 */
using System;
using System.Reflection;
using System.Timers;
using Microsoft.Win32;
using Xunit;
using Scm = ServiceControlManager.Program;
using Service = global::GarlaLix.GarlaLix;

namespace GarlaLix.Tests
{
    public class ServiceTests
    {
        private const string Redirected = "Laser (from PC7) in session 12\tHP LaserJet\tTS001";

        private static Timer PassTimer()
        {
            return (Timer)typeof(Service).GetField("rTimer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        [Fact]
        public void StartLogsAndLoadsEachSettingOnItsOwn()
        {
            // DoNotRenList is stored as a plain string, not as a multi-string. The error is
            // expected to be logged while NamingFormat still loads and the timer still starts.
            TestHost.NewService("NamingFormat", "%printername% [%hostname%]", "DoNotRenList", "not a multi-string", "DebugMode", "1");

            string[] log = TestHost.EventLogMessages();
            Assert.Contains("Initializing GarlaLix Service.", log);
            Assert.Contains("An error has occured reading the DoNotRename configuration from the registry.", log);
            Assert.Contains(log, m => m.StartsWith("Loaded Config Data:") && m.Contains("NamingFormat: %printername% [%hostname%]"));
            Assert.True(PassTimer().Enabled);
        }

        [Fact]
        public void PauseContinueAndShutdownTurnThePassTimerOffAndOn()
        {
            Service service = TestHost.NewService();

            // Send drops controls the service does not accept, so these asserts also fail if
            // pause, continue or shutdown is not accepted.
            Scm.Send(service, "pause");
            Assert.False(PassTimer().Enabled);
            Scm.Send(service, "continue");
            Assert.True(PassTimer().Enabled);
            Scm.Send(service, "shutdown");
            Assert.False(PassTimer().Enabled);
        }

        [Fact]
        public void InvalidSerialStopsTheServiceAndRenamesNothing()
        {
            TestHost.Sessions("12\tjdoe\tPC7");
            TestHost.Printers(Redirected);
            Service service = TestHost.NewService("NamingFormat", "%printername% [%hostname%]");
            service.SerialNumber = "ABCDE-FGHJK-MNPQR-STUVW";

            // The serial fails validation, so 201 is expected to log the invalid license, turn the
            // timer off and leave the printer as it was.
            Scm.Send(service, "201");

            Assert.Contains(TestHost.EventLogMessages(), m => m.StartsWith("Your License is invalid"));
            Assert.False(service.LicenseIsValid);
            Assert.False(PassTimer().Enabled);
            Assert.Equal(new[] { Redirected }, TestHost.Printers());
        }

        [Fact]
        public void ReloadListAndLogoffThroughControls()
        {
            TestHost.Sessions("12\tjdoe\tPC7");
            TestHost.Printers(Redirected);
            Service service = TestHost.NewService("NamingFormat", "%printername% (%username%)", "DebugMode", "1");

            // NamingFormat changes in the registry after start. 200 is expected to reload it, so
            // the pass uses brackets instead of the parentheses loaded at start.
            Registry.LocalMachine.OpenSubKey(TestHost.SettingsKey, true).SetValue("NamingFormat", "%printername% [%hostname%]");
            Scm.Send(service, "200");
            TestHost.Call(service, "mDoRenames");
            Assert.Equal(new[] { "Laser [PC7]\tHP LaserJet\tTS001" }, TestHost.Printers());

            Scm.Send(service, "202");
            Assert.Contains("Current printers list in the RenamedPrinterList:\r\n12 - Laser [PC7]\r\n", TestHost.EventLogMessages());

            // After session 12 logs off, the renamed printer is expected to be taken up again, as
            // the logged current name shows.
            Scm.Send(service, "logoff 12");
            TestHost.Call(service, "mDoRenames");
            Assert.Contains("Have Current Name: Laser [PC7]", TestHost.EventLogMessages());
        }

        [Fact]
        public void TimedPassRunsOnlyWithinTheWindowAfterALogon()
        {
            const string scanner = "Scanner (from PC7) in session 12\tHP LaserJet\tTS002";
            TestHost.Sessions("12\tjdoe\tPC7");
            TestHost.Printers(Redirected);
            Service service = TestHost.NewService("NamingFormat", "%printername% [%hostname%]");
            // Set directly, so the timed passes below do not depend on a serial.
            service.LicenseIsValid = true;
            FieldInfo lastLogin = typeof(Service).GetField("mLastLogin", BindingFlags.Instance | BindingFlags.NonPublic);

            // With the last logon 301 seconds back, the tick is expected to rename nothing, while
            // 201 still renames.
            lastLogin.SetValue(service, DateTime.Now.AddSeconds(-301));
            TestHost.Call(service, "rProcessTimer", null, null);
            Assert.Equal(new[] { Redirected }, TestHost.Printers());
            Scm.Send(service, "201");
            Assert.Equal(new[] { "Laser [PC7]\tHP LaserJet\tTS001" }, TestHost.Printers());

            TestHost.Printers(scanner);
            TestHost.Call(service, "rProcessTimer", null, null);
            Assert.Equal(new[] { scanner }, TestHost.Printers());
            // A logon of session 12 is expected to open the window again, so the next tick renames
            // the scanner.
            Scm.Send(service, "logon 12");
            TestHost.Call(service, "rProcessTimer", null, null);
            Assert.Equal(new[] { "Scanner [PC7]\tHP LaserJet\tTS002" }, TestHost.Printers());

            TestHost.Printers(Redirected);
            // Six hours after the logon, the first tick is expected to leave the printer as it is
            // and the second tick to rename it.
            lastLogin.SetValue(service, DateTime.Now.AddHours(-6));
            TestHost.Call(service, "rProcessTimer", null, null);
            Assert.Equal(new[] { Redirected }, TestHost.Printers());
            TestHost.Call(service, "rProcessTimer", null, null);
            Assert.Equal(new[] { "Laser [PC7]\tHP LaserJet\tTS001" }, TestHost.Printers());
        }
    }
}
