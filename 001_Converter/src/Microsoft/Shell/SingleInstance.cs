using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell {
    /// <summary>
    /// Keeps one instance of the application running. A named mutex marks the first instance; a
    /// later launch hands its command-line arguments to the first one over a named pipe and ends.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static string channelName;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // One instance per user.
            channelName = uniqueName + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, channelName, out firstInstance);
            if (firstInstance)
            {
                new Thread(ListenForArguments) { IsBackground = true }.Start();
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
            try
            {
                using (var client = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    var writer = new BinaryWriter(client);
                    writer.Write(args.Length);
                    foreach (string arg in args)
                    {
                        writer.Write(arg);
                    }
                    writer.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                // The first instance is closing or does not answer: this launch ends all the same.
            }
        }

        // Runs on a background thread of the first instance; the arguments are handed to the
        // application on its UI thread.
        private static void ListenForArguments()
        {
            while (true)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(channelName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        var reader = new BinaryReader(server);
                        var args = new List<string>();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }
                        // The listener starts before Main creates the App; the arguments read
                        // meanwhile are held until it exists.
                        while (Application.Current == null)
                        {
                            Thread.Sleep(100);
                        }
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (IOException)
                {
                    // A launch that broke off while sending; wait for the next one.
                }
            }
        }
    }
}
