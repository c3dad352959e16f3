/*
 * Checks SyteRix keys end to end. Each test generates a key with one instance and validates it
 * with a fresh instance that has the same name and app values, so flags and expiry can only come
 * back through the key. Changing the e-mail gives other user values.
 */
using System;
using SyteRix;
using Xunit;

namespace GarlaLix.Tests
{
    public class SyteRixTests
    {
        private static SyteRix.SyteRix WithUserValues(string email)
        {
            SyteRix.SyteRix reg = new SyteRix.SyteRix();
            reg.SetUserValue("name", "Test User");
            reg.SetUserValue("email", email);
            reg.SetUserValue("appname", "SyteRix Tests");
            return reg;
        }

        [Fact]
        public void GeneratedKeyValidatesAndBringsItsFlagsAndExpiryBack()
        {
            SyteRix.SyteRix generator = WithUserValues("test@example.org");
            generator.Flag(0, true);
            generator.Flag(2, true);
            generator.KeyHasExpiration = true;
            generator.expires = DateTime.Today.AddDays(30);
            // The validator gets the flags and expiry only from this 40-character key. Flag 1 is
            // left unset to show that an unset flag reads back false.
            string key = generator.GenerateKey(40, 12345);

            SyteRix.SyteRix validator = WithUserValues("test@example.org");
            Assert.Equal(40, key.Length);
            Assert.Equal(Reg_Enum.KEY_VALID, validator.ValidateKey(key));
            Assert.True(validator.Flag(0));
            Assert.False(validator.Flag(1));
            Assert.True(validator.Flag(2));
            Assert.Equal(DateTime.Today.AddDays(30), validator.expires.Date);
        }

        [Fact]
        public void OtherUserValuesTamperedOrShortKeysAreInvalid()
        {
            string key = WithUserValues("test@example.org").GenerateKey(40, 777);
            // Swaps the first character for one that is sure to differ from it.
            char other = key[0] == 'A' ? 'B' : 'A';
            string tampered = other + key.Substring(1);

            Assert.Equal(Reg_Enum.KEY_INVALID, WithUserValues("other@example.org").ValidateKey(key));
            Assert.Equal(Reg_Enum.KEY_INVALID, WithUserValues("test@example.org").ValidateKey(tampered));
            // A key made for other user values, a key with one changed character and a key cut to
            // 20 characters are each expected to be invalid.
            Assert.Equal(Reg_Enum.KEY_INVALID, WithUserValues("test@example.org").ValidateKey(key.Substring(0, 20)));
        }

        [Fact]
        public void KeyPastItsExpiryDateIsExpired()
        {
            SyteRix.SyteRix generator = WithUserValues("test@example.org");
            generator.KeyHasExpiration = true;
            generator.expires = DateTime.Today.AddDays(-2);
            string key = generator.GenerateKey(40, 4242);

            // The key is valid in every other way, but its expiry was two days ago, so it is
            // reported as expired rather than invalid.
            Assert.Equal(Reg_Enum.KEY_EXPIRED, WithUserValues("test@example.org").ValidateKey(key));
        }
    }
}
