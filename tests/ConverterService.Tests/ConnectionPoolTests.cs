/*
 * Exercises ConnectionPool against TestServer, whose sessions the tests open and end at will.
 * ConnectServer is expected to return the same pooled handler and session for a repeated server,
 * user and secure flag. It should return null with a ConnectionResult that tells a wrong password,
 * an unknown host and an empty name apart, and it should replace a handler whose session has
 * ended. Other tests attach sessions opened outside the pool, remove handlers, and run
 * BeginConnectServer, which reports through a callback on another thread. Every test but the first
 * builds its own pool, so pooled handlers do not carry over between them.
 */
using System.Runtime.InteropServices;
using System.Threading;
using ClCHand.wrapper;
using Xunit;
using static ConverterService.ConnectionPool;

namespace ConverterService.Tests
{
    public class ConnectionPoolTests
    {
        [Fact]
        public void ConnectServer_ConnectsAndHandsOutThePooledHandlerAgain()
        {
            // This test uses the shared instance, so the handler it pools stays there for any
            // later user of the singleton.
            ConnectionPool pool = ConnectionPoolSingleton.Instance;

            SeClientConnectionHandler first = pool.ConnectServer(TestServer.Name, "alice", "secret", false, out string server, out string session, out ConnectionResult result);
            // The call repeats the same server, user, password and flag, so the pool is expected
            // to return the first handler itself rather than a new connection.
            SeClientConnectionHandler again = pool.ConnectServer(TestServer.Name, "alice", "secret", false, out _, out string sessionAgain, out ConnectionResult resultAgain);

            Assert.NotNull(first);
            Assert.Equal(ConnectionResult.Ok, result);
            Assert.Equal(TestServer.Name, server);
            Assert.NotEmpty(session);
            Assert.Same(first, again);
            Assert.Equal(session, sessionAgain);
            Assert.Equal(ConnectionResult.Ok, resultAgain);
        }

        [Theory]
        [InlineData(TestServer.Name, "secret-wrong", ConnectionResult.UserError)]
        [InlineData("unknown.test", "secret", ConnectionResult.ConnectionError)]
        [InlineData("", "secret", ConnectionResult.Error)]
        public void ConnectServer_ReportsWhyItFailed(string server, string password, ConnectionResult expected)
        {
            // A fresh pool for each case keeps a failed attempt from finding a handler pooled by
            // another test.
            SeClientConnectionHandler handler = new ConnectionPool().ConnectServer(server, "alice", password, false, out _, out _, out ConnectionResult result);

            Assert.Null(handler);
            Assert.Equal(expected, result);
        }

        [Fact]
        public void ConnectServer_DropsAHandlerWhoseSessionEnded()
        {
            ConnectionPool pool = new ConnectionPool();
            SeClientConnectionHandler handler = pool.ConnectServer(TestServer.Name, "alice", "secret", false, out _, out string session, out _);
            // Ending the session on the server leaves the handler in the pool, and the next
            // ConnectServer must notice this and connect anew.
            TestServer.EndSession(session);

            SeClientConnectionHandler fresh = pool.ConnectServer(TestServer.Name, "alice", "secret", false, out _, out string freshSession, out ConnectionResult result);

            Assert.Equal(ConnectionResult.Ok, result);
            Assert.NotSame(handler, fresh);
            Assert.NotEqual(session, freshSession);
        }

        [Fact]
        public void RemoveConnectionIfSlotExpiredOrDoesNotExist_RemovesOnlyForTheExpiredSlot()
        {
            ConnectionPool pool = new ConnectionPool();
            SeClientConnectionHandler handler = pool.ConnectServer(TestServer.Name, "bob", "pass", false, out _, out string session, out _);
            TestServer.EndSession(session);
            // The exception from the ended session supplies the HResult that the pool must treat
            // as an expired slot.
            COMException ex = Assert.Throws<COMException>(() => handler.GetCurrentUser());

            // 0x80004005 (E_FAIL) is not such a code, so the handler stays. The second call
            // removes it, which is why RemoveConnection then reports nothing removed.
            Assert.False(pool.RemoveConnectionIfSlotExpiredOrDoesNotExist(0x80004005, handler));
            Assert.True(pool.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, handler));
            Assert.False(pool.RemoveConnection(handler));
        }

        [Fact]
        public void AttachSession_FindsOrAttachesAnOpenSession()
        {
            string session = TestServer.OpenSession("bob", "pass");
            ConnectionPool pool = new ConnectionPool();

            SeClientConnectionHandler attached = pool.AttachSession(session, TestServer.Name, false);

            Assert.NotNull(attached);
            // The attached handler is pooled under the session's user, so GetConnection finds it
            // by server and user alone.
            Assert.Same(attached, pool.GetConnection(TestServer.Name, "bob", false));
            Assert.Same(attached, pool.AttachSession(session, TestServer.Name, false));
            Assert.Null(pool.AttachSession("no-such-session", TestServer.Name, false));
        }

        [Fact]
        public void AttachServer_ReusesThePooledHandlerUntilItIsRemoved()
        {
            string session = TestServer.OpenSession("bob", "pass");
            ConnectionPool pool = new ConnectionPool();

            SeClientConnectionHandler attached = pool.AttachServer(TestServer.Name, "bob", false, session);

            Assert.NotNull(attached);
            // While a handler is pooled for this server and user, the session argument does not
            // matter. Once the handler is removed, a bad session yields null.
            Assert.Same(attached, pool.AttachServer(TestServer.Name, "bob", false, "no-such-session"));
            Assert.True(pool.RemoveConnection(attached));
            Assert.Null(pool.GetConnection(TestServer.Name, "bob", false));
            Assert.Null(pool.AttachServer(TestServer.Name, "bob", false, "no-such-session"));
            pool.AttachServer(TestServer.Name, "bob", false, session);
            // Removal also works by key: server, user and secure flag.
            Assert.True(pool.RemoveConnection(TestServer.Name, "bob", false));
            Assert.Null(pool.GetConnection(TestServer.Name, "bob", false));
        }

        [Fact]
        public void BeginConnectServer_ReportsThroughItsCallback()
        {
            ConnectionPool pool = new ConnectionPool();
            ManualResetEventSlim done = new ManualResetEventSlim();
            int result = -1;
            string server = null;
            object handler = null;

            // The callback receives the connection result as an int, the full server name and the
            // pooled handler.
            Assert.True(pool.BeginConnectServer(TestServer.Name, "alice", "secret", false, (s, user, password, secure, fullServer, session, connectionResult, clc) =>
            {
                server = fullServer;
                result = connectionResult;
                handler = clc;
                done.Set();
            }));

            // The callback runs on another thread, so the test waits up to ten seconds for it.
            Assert.True(done.Wait(10000));
            Assert.Equal((int)ConnectionResult.Ok, result);
            Assert.Equal(TestServer.Name, server);
            Assert.Same(pool.GetConnection(TestServer.Name, "alice", false), handler);
        }

        [Fact]
        public void BeginConnectServer_SkipsTheCallbackWhenTheWorkerThrows()
        {
            ConnectionPool pool = new ConnectionPool();
            bool called = false;

            // Without a server name the worker throws before it connects.
            Assert.True(pool.BeginConnectServer(null, "alice", "secret", false, (s, user, password, secure, fullServer, session, connectionResult, clc) => called = true));
            // The test waits until the worker is no longer pending, then gives a late callback
            // half a second to show up before asserting that none ran.
            Assert.True(SpinWait.SpinUntil(() => !pool.IsPendingBeginConnectServer, 10000));
            Thread.Sleep(500);

            Assert.False(called);
        }
    }
}
