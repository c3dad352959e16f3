using Xunit;
using Service = global::GarlaLix.GarlaLix;

namespace GarlaLix.Tests
{
    public class RenameTests
    {
        private static string NewName(Service service, string currentName, out int sessId)
        {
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

            Assert.Equal("Office printer 12", NewName(service, "Office printer 12", out sessId));
            Assert.Equal(-1, sessId);
            Assert.Equal("Laser (from PC)", NewName(service, "Laser (from PC)", out sessId));
            Assert.Equal(-1, sessId);
        }
    }
}
