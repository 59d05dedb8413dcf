using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// The application that a second start hands its command line to.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Keeps one instance per user: the first start holds a named mutex and listens on a named
    /// pipe; a later start sends its command line there and ends.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static string channelName;

        /// <summary>
        /// True for the first instance; false after the command line was sent to it.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            channelName = applicationIdentifier + ":SingleInstanceChannel";
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                new Thread(Listen) { IsBackground = true }.Start();
            }
            else
            {
                SignalFirstInstance(Environment.GetCommandLineArgs());
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(string[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
            {
                pipe.Connect(5000);
                using (var writer = new StreamWriter(pipe))
                {
                    writer.Write(string.Join("\n", args));
                }
            }
        }

        private static void Listen()
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(channelName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    string[] args = new StreamReader(pipe).ReadToEnd().Split('\n');
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                }
            }
        }
    }
}
