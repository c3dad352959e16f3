// A plain stand-in for the Windows Service Control Manager, for what Debian's mono-service can't
// send: custom commands and session changes. `mono ServiceControlManager.exe <service exe> [args]`
// loads the service, sets ServiceBase.RunService as mono-service does and runs the service's own
// Main. ServiceBase.Run then starts the service and sends it one control a line from standard
// input, until "stop" or the end of input stops it: stop, pause, continue, shutdown, a custom
// command number (128-255), or logon, logoff, remoteconnect or remotedisconnect with a session id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceControlManager
{
    public static class Program
    {
        private static readonly Dictionary<string, SessionChangeReason> SessionChanges = new Dictionary<string, SessionChangeReason>
        {
            { "logon", SessionChangeReason.SessionLogon },
            { "logoff", SessionChangeReason.SessionLogoff },
            { "remoteconnect", SessionChangeReason.RemoteConnect },
            { "remotedisconnect", SessionChangeReason.RemoteDisconnect }
        };

        private static string[] mStartArgs;

        static void Main(string[] args)
        {
            mStartArgs = args.Skip(1).ToArray();
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(Program).GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic)));
            MethodInfo main = Assembly.LoadFrom(args[0]).EntryPoint;
            main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { mStartArgs });
        }

        /// <summary>Stands in for ServiceBase.Run: blocks until the service is stopped.</summary>
        private static void Run(ServiceBase[] services)
        {
            ServiceBase service = services[0];
            Call(service, "OnStart", (object)mStartArgs);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
                Send(service, line.Trim());
            }
            Call(service, "OnStop");
        }

        /// <summary>
        /// Sends one control, other than start and stop, as the SCM does: only the controls that
        /// the service accepts reach it.
        /// </summary>
        public static void Send(ServiceBase service, string control)
        {
            string[] words = control.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int number;
            if (words.Length == 1 && int.TryParse(words[0], out number) && number >= 128 && number <= 255)
            {
                Call(service, "OnCustomCommand", number);
            }
            else if ((control == "pause" || control == "continue") && service.CanPauseAndContinue)
            {
                Call(service, control == "pause" ? "OnPause" : "OnContinue");
            }
            else if (control == "shutdown" && service.CanShutdown)
            {
                Call(service, "OnShutdown");
            }
            else if (words.Length == 2 && SessionChanges.ContainsKey(words[0]) && int.TryParse(words[1], out number) && service.CanHandleSessionChangeEvent)
            {
                // SessionChangeDescription has only an internal constructor (reason, session id).
                object change = Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new object[] { SessionChanges[words[0]], number }, null);
                Call(service, "OnSessionChange", change);
            }
            else
            {
                Console.Error.WriteLine("The service does not accept the control: " + control);
            }
        }

        private static void Call(ServiceBase service, string method, params object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
