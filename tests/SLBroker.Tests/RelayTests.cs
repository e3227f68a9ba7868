/*
 * Plays UiPath and several apps against a started broker. Each request [a, pid, …] must reach the
 * app with that pid, with the broker's own running id put in front. The app's answer, led by that
 * id, must come back to UiPath with the id taken off. The id count goes on across a reconnect, and
 * each kind of bad request or bad answer gets its own negative code in a one-element array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace SLBroker.Tests
{
    public class RelayTests
    {
        [Fact]
        public void RelaysRequestsToTheirAppsAndTheAnswersBack()
        {
            using (var host = BrokerHost.Started())
            {
                List<string> app101 = host.App(101, message => "[" + BrokerHost.Id(message) + ", \"x\", 2]");
                List<string> app102 = host.App(102, message => "[" + BrokerHost.Id(message) + ", true]");

                Assert.Equal("[\"x\",2]", host.Request("[7, 101, \"a\"]"));
                Assert.Equal("[true]", host.Request("[8, 102]"));

                // UiPath connects again
                host.Disconnect();
                Assert.Equal("[\"x\",2]", host.Request("[9, 101]"));

                // Ids run over all apps in order: 7 to 101 got 1, 8 to 102 got 2, and 9 to 101 got
                // 3 after the reconnect, so the count does not restart with a new connection.
                Assert.Equal(new[] { "[1,7,101,\"a\"]", "[3,9,101]" }, app101);
                Assert.Equal(new[] { "[2,8,102]" }, app102);
            }
        }

        [Fact]
        public void AnswersEachFailureWithItsCode()
        {
            using (var host = BrokerHost.Started())
            {
                host.App(101, message => "[" + BrokerHost.Id(message) + "]");
                host.App(102, message => "[" + (BrokerHost.Id(message) + 1) + "]");
                host.App(103, message => "not json");
                host.App(104, message => "[\"x\"]");
                host.App(105, message => null);

                // Going by these cases: a line that is not JSON gives -5, and [1] gives -3. An
                // unknown pid gives -8. An answer with a wrong id or that is not JSON gives -12,
                // and one whose first element is not a number gives -16.
                Assert.Equal("[-5]", host.Request("not json"));
                Assert.Equal("[-3]", host.Request("[1]"));
                Assert.Equal("[-8]", host.Request("[7, 999]"));
                Assert.Equal("[-12]", host.Request("[7, 102]"));
                Assert.Equal("[-12]", host.Request("[7, 103]"));
                Assert.Equal("[-16]", host.Request("[7, 104]"));

                // An empty line gets no answer, so the next line read is the answer to the request
                // after it.
                host.Send("");
                Assert.Equal("[]", host.Request("[7, 101]"));
                Assert.True(host.WaitForTrace("PipeThread: empty msg, skip it"));

                Stopwatch waited = Stopwatch.StartNew();
                Assert.Equal("[-15]", host.Request("[7, 105]"));
                // App 105 never answers: the broker gives up after about 15 seconds with -15 and
                // then serves other apps again.
                Assert.InRange(waited.Elapsed.TotalSeconds, 14, 20);
                Assert.Equal("[]", host.Request("[7, 101]"));
            }
        }
    }
}
