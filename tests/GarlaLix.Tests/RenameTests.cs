/*
 * Runs the service's renaming through its non-public methods, over the sessions file, printers
 * file and registry that TestHost prepares, and then checks the printers file and the event log.
 * NewName calls mGetNewName on its own to test how a name and session id come from a redirected
 * printer's name. The other tests run whole mDoRenames passes. Each test writes its sessions and
 * printers before NewService starts the service over the given settings.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;
using Service = global::GarlaLix.GarlaLix;

namespace GarlaLix.Tests
{
    public class RenameTests
    {
        private static string NewName(Service service, string currentName, out int sessId)
        {
            // The second slot is the out session id. Reflection writes the out value back into
            // this array, so it is read from args[1] after the call.
            object[] args = { currentName, 0 };
            string name = (string)TestHost.Call(service, "mGetNewName", args);
            sessId = (int)args[1];
            return name;
        }

        [Fact]
        public void NewNameTakesUserAndClientOfThePrintersSession()
        {
            TestHost.Sessions("3\tother\tPC1", "12\tjdoe\tPC7");
            Service service = TestHost.NewService("NamingFormat", "%printername% (%username%) %hostname%");
            int sessId;

            // The trailing digits pick the session. Session 12 is listed as jdoe on PC7, so the
            // format gives HP 4000 (jdoe) PC7. Session 13 is not listed, so both fields become
            // Unknown, yet 13 is still returned as the session id.
            Assert.Equal("HP 4000 (jdoe) PC7", NewName(service, "HP 4000 (from PC7) in session 12", out sessId));
            Assert.Equal(12, sessId);
            Assert.Equal("HP 4000 (Unknown) Unknown", NewName(service, "HP 4000 (from PC7) in session 13", out sessId));
            Assert.Equal(13, sessId);
        }

        [Fact]
        public void NameWithoutParenthesisOrDigitsIsLeftUnchanged()
        {
            TestHost.Sessions("12\tjdoe\tPC7");
            Service service = TestHost.NewService("NamingFormat", "%printername% (%username%)");
            int sessId;

            // The first name has digits but no parenthesis, and the second has a parenthesis but
            // no digits. Both come back unchanged, with session id -1.
            Assert.Equal("Office printer 12", NewName(service, "Office printer 12", out sessId));
            Assert.Equal(-1, sessId);
            Assert.Equal("Laser (from PC)", NewName(service, "Laser (from PC)", out sessId));
            Assert.Equal(-1, sessId);
        }

        [Fact]
        public void RedirectedPrinterIsRenamedOnceAndFiltersAreKept()
        {
            TestHost.Sessions("12\tjdoe\tPC7");
            TestHost.Printers("HP 4000 (from PC7) in session 12\tHP LaserJet\tTS001",
                "Local (from PC7) in session 12\tGeneric\tLPT1:",
                "Label (from PC7) in session 12\tZebra ZPL\tTS002");
            // OnlyRenTS keeps the LPT1: printer from being renamed and DoNotRenList keeps the
            // Zebra ZPL driver from being renamed, so only the TS001 printer is expected to
            // change.
            Service service = TestHost.NewService("NamingFormat", "%printername% (%username%)", "OnlyRenTS", "1",
                "DoNotRenList", new[] { "Zebra ZPL" }, "DebugMode", "1");

            TestHost.Call(service, "mDoRenames");
            Assert.Equal(new[] { "HP 4000 (jdoe)\tHP LaserJet\tTS001",
                "Local (from PC7) in session 12\tGeneric\tLPT1:",
                "Label (from PC7) in session 12\tZebra ZPL\tTS002" }, TestHost.Printers());

            // A second pass runs over the renamed printer and a new redirected one. Only the new
            // one is expected to be logged, so an already renamed printer is not taken up again.
            TestHost.Printers("HP 4000 (jdoe)\tHP LaserJet\tTS001", "Scanner (from PC7) in session 12\tHP LaserJet\tTS003");
            TestHost.Call(service, "mDoRenames");
            string[] log = TestHost.EventLogMessages();
            Assert.Contains("Have Current Name: Scanner (from PC7) in session 12", log);
            Assert.DoesNotContain("Have Current Name: HP 4000 (jdoe)", log);
        }

        /// <summary>
        /// When DeleteDuplicates is unset or 1, the printer that already holds the name (TS009) is
        /// expected to be deleted. When it is 0, that printer is kept, and the redirected one gets
        /// the name plus " - Duplicate", or plus the AppendToDuplicates value after a space.
        /// </summary>
        [Theory]
        [InlineData(null, null, "Laser (jdoe)\tHP LaserJet\tTS001", null)]
        [InlineData("1", null, "Laser (jdoe)\tHP LaserJet\tTS001", null)]
        [InlineData("0", null, "Laser (jdoe)\tHP LaserJet\tTS009", "Laser (jdoe) - Duplicate\tHP LaserJet\tTS001")]
        [InlineData("0", "- Dup", "Laser (jdoe)\tHP LaserJet\tTS009", "Laser (jdoe) - Dup\tHP LaserJet\tTS001")]
        public void NameClashDeletesTheHolderOrAppendsTheSuffix(string deleteDuplicates, string appendToDuplicates, string first, string second)
        {
            TestHost.Sessions("12\tjdoe\tPC7");
            TestHost.Printers("Laser (jdoe)\tHP LaserJet\tTS009", "Laser (from PC7) in session 12\tHP LaserJet\tTS001");
            Service service = TestHost.NewService("NamingFormat", "%printername% (%username%)",
                "DeleteDuplicates", deleteDuplicates, "AppendToDuplicates", appendToDuplicates);

            TestHost.Call(service, "mDoRenames");

            // Null expected lines are dropped, so a one-printer result is compared with a
            // one-element list.
            Assert.Equal(new[] { first, second }.Where(line => line != null), TestHost.Printers());
        }

        [Fact]
        public void SessionDefaultPrinterFollowsTheRename()
        {
            const string windows = @"S-1-1-0\Software\Microsoft\Windows NT\CurrentVersion\Windows";
            TestHost.Sessions("14\tEveryone\tTHIN3");
            TestHost.Printers("Laser (from THIN3) in session 14\tHP LaserJet\tTS004");
            // The user's own default device already names the new printer, so only the per-session
            // defaults below hold the redirected name.
            Registry.Users.CreateSubKey(windows).SetValue("Device", "Laser on THIN3,winspool,Ne00:");
            foreach (string session in new[] { "14", "15" })
            {
                Registry.Users.CreateSubKey(windows + @"\SessionDefaultDevices\" + session).SetValue("Device", "Laser (from THIN3) in session 14,winspool,Ne00:");
            }

            TestHost.Call(TestHost.NewService("NamingFormat", "%printername% on %hostname%"), "mDoRenames");

            Assert.Equal(new[] { "Laser on THIN3\tHP LaserJet\tTS004" }, TestHost.Printers());
            foreach (string session in new[] { "14", "15" })
            {
                // Both session keys are expected to name the renamed printer: 15 as well as 14,
                // the printer's own session.
                Assert.Equal("Laser on THIN3,winspool,Ne00:", Registry.Users.OpenSubKey(windows + @"\SessionDefaultDevices\" + session).GetValue("Device"));
            }
        }
    }
}
