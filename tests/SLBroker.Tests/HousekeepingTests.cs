/*
 * Checks the broker's timed housekeeping. A PingedApp listens on the socket for one pid, and a
 * single relayed request gives the broker a sender for that pid. The tests then wait, with long
 * trace timeouts, for one of two outcomes. Either the broker pings the idle app, or, once the
 * app's socket file is deleted, it disposes that sender, stops for lack of senders, removes its
 * pipe and lets the host exit with code 0.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SLBroker.Tests
{
    // answers a ping [-pid, 0, pid] with [-pid, pid], and a request with its id alone
    static class PingedApp
    {
        public static List<string> Start(BrokerHost host, int pid)
        {
            return host.App(pid, message =>
            {
                long id = BrokerHost.Id(message);
                // The broker's own messages carry a negative id. A ping for pid 301 arrives as
                // [-301, 0, 301] and is answered with [-301, 301]. A relayed request such as
                // [1,7,301] gets [1], which reaches UiPath as [].
                return id < 0 ? "[" + id + ", " + pid + "]" : "[" + id + "]";
            });
        }
    }

    public class PingTests
    {
        [Fact]
        public void AnIdleAppIsPingedAndItsAnswerTraced()
        {
            using (var host = BrokerHost.Started())
            {
                List<string> received = PingedApp.Start(host, 301);
                Assert.Equal("[]", host.Request("[7, 301]"));

                Assert.True(host.WaitForTrace("SLHook Ping succeeded for pid 301", 90));
                // received[0] is the relayed request, so the ping has to be the second message the
                // app gets.
                Assert.Equal("[-301, 0, 301]", received[1]);
            }
        }
    }

    public class StopTests
    {
        [Fact]
        public void AGoneAppIsDroppedAndTheBrokerStopsByItself()
        {
            using (var host = BrokerHost.Started())
            {
                PingedApp.Start(host, 302);
                Assert.Equal("[]", host.Request("[7, 302]"));
                host.AppGone(302);

                // With the socket file gone, nobody listens for pid 302 any more; the long timeout
                // leaves the broker's timers room to drop its sender.
                Assert.True(host.WaitForTrace("Dispose LocalMessageSender for pid 302", 100));
                Assert.True(host.WaitForTrace("PipeThread: Read-timeout. No senders in map. We'll stop", 30));
                Assert.True(host.WaitForTrace("UninitComm returned 0"));
                Assert.True(host.WaitForTrace("BrokerStoppedCallback called"));
                Assert.True(host.WaitForTrace("ForceExit called"));
                Assert.True(host.WaitForTrace("Application_Exit called"));
                Assert.True(host.WaitForExit(10));
                Assert.Equal(0, host.ExitCode);
                // The pipe socket of scheme 3 must be gone once the broker has stopped.
                Assert.False(File.Exists(host.PipePath(3)));
            }
        }
    }
}
