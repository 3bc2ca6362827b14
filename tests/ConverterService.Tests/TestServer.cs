using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ConverterService.Tests
{
    /// <summary>
    /// Lays out a slide server with two users in a temporary folder and points the slide server
    /// client at it.
    /// </summary>
    internal static class TestServer
    {
        public const string Name = "slides.test";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SlideServer-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Lay()
        {
            Directory.CreateDirectory(Path.Combine(Root, Name));
            File.WriteAllText(Path.Combine(Root, Name, "users.txt"), "alice\tsecret\nbob\tpass\n");
            Environment.SetEnvironmentVariable("SLIDE_SERVER_ROOT", Root);
        }

        /// <summary>
        /// Opens a session as another program would and returns its id.
        /// </summary>
        public static string OpenSession(string user, string password)
        {
            new ConnectionPool().ConnectServer(Name, user, password, false, out _, out string session, out _);
            return session;
        }

        /// <summary>
        /// Ends a session on the server's side.
        /// </summary>
        public static void EndSession(string session)
        {
            File.Delete(Path.Combine(Root, Name, "sessions", session + ".txt"));
        }
    }
}
