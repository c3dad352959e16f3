using System;

namespace SyteRixExample
{
    /// <summary>
    /// Generates a key for this example's own user values, then shows what ValidateKey says of it
    /// with the same values and with another e-mail address.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            SyteRix.SyteRix generator = NewWithUserValues("jane@example.org");
            string key = generator.GenerateKey(40);
            Console.WriteLine("Key: " + key);
            Console.WriteLine("Same user values: " + NewWithUserValues("jane@example.org").ValidateKey(key));
            Console.WriteLine("Other user values: " + NewWithUserValues("john@example.org").ValidateKey(key));
        }

        static SyteRix.SyteRix NewWithUserValues(string email)
        {
            SyteRix.SyteRix reg = new SyteRix.SyteRix();
            reg.SetUserValue("name", "Jane Example");
            reg.SetUserValue("email", email);
            reg.SetUserValue("appname", "SyteRix Example");
            return reg;
        }
    }
}
