using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The registry, event log and stand-in files are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaLix.Tests
{
    /// <summary>
    /// Points Mono's registry and event log, and the wtsapi32 and WMI stand-ins, at a new folder
    /// before anything in this process reads them, and makes services there.
    /// </summary>
    internal static class TestHost
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "garlalix-tests-" + Guid.NewGuid().ToString("N"));
        internal const string SettingsKey = @"Software\Garvinix Technologies\GarlaLix";

        static TestHost()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            Environment.SetEnvironmentVariable("WTS_SESSIONS", Path.Combine(Folder, "sessions.txt"));
            Environment.SetEnvironmentVariable("WIN32_PRINTERS", Path.Combine(Folder, "printers.txt"));
        }

        private static global::GarlaLix.GarlaLix mRunning;

        /// <summary>
        /// A new service over the given settings (name, value pairs; a null value is left out),
        /// with an empty event log, started as the SCM starts it. The one started before is
        /// stopped, so that no other service's timer runs.
        /// </summary>
        internal static global::GarlaLix.GarlaLix NewService(params object[] settings)
        {
            if (mRunning != null)
            {
                Call(mRunning, "OnStop");
            }
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                for (int i = 0; i < settings.Length; i += 2)
                {
                    if (settings[i + 1] != null)
                    {
                        key.SetValue((string)settings[i], settings[i + 1]);
                    }
                }
            }
            if (EventLog.Exists("Application"))
            {
                new EventLog("Application").Clear();
            }
            mRunning = new global::GarlaLix.GarlaLix();
            Call(mRunning, "OnStart", new object[] { new string[0] });
            return mRunning;
        }

        internal static void Sessions(params string[] lines)
        {
            File.WriteAllLines(Environment.GetEnvironmentVariable("WTS_SESSIONS"), lines);
        }

        /// <summary>Writes the printers file when lines are given; returns its lines.</summary>
        internal static string[] Printers(params string[] lines)
        {
            string path = Environment.GetEnvironmentVariable("WIN32_PRINTERS");
            if (lines.Length > 0)
            {
                File.WriteAllLines(path, lines);
            }
            return File.ReadAllLines(path);
        }

        internal static string[] EventLogMessages()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        /// <summary>Calls a method of the service that is not public, as the program itself does.</summary>
        internal static object Call(object service, string method, params object[] args)
        {
            try
            {
                return service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
