/*
 * Starts broker hosts as processes and checks how the source URI picks a scheme, its trace prefix
 * and its pipe. A second broker for a scheme whose pipe already exists in the same TMPDIR exits,
 * while the first goes on serving. An unknown scheme ends the host. A last test runs the host's
 * dispatcher loop in this process to see an exception on the UI thread handled.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Xunit;

namespace SLBroker.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsOneBrokerForASchemeAndExitsOnAnUnknownScheme()
        {
            using (var first = BrokerHost.Started())
            {
                Assert.True(File.Exists(first.PipePath(3)));

                // Sharing the first host's TempDir, this broker finds the scheme 3 pipe already
                // there and must exit on its own.
                using (var second = new BrokerHost("file:///tmp/SLBroker.xap", first.TempDir))
                {
                    Assert.True(second.WaitForExit(10));
                    Assert.True(second.WaitForTrace("FILE-broker: Cannot start broker, exit"));
                }

                // the first goes on serving
                Assert.Equal("[-3]", first.Request("[1]"));
            }

            using (var ftp = new BrokerHost("ftp://host/SLBroker.xap"))
            {
                Assert.True(ftp.WaitForExit(10));
                Assert.True(ftp.WaitForTrace("The URI scheme [ftp] is not known"));
            }
        }

        /// <summary>
        /// Scheme numbers as the pipe names show them: http is 1, https is 2, and an https URI
        /// whose path holds TailoredBroker is 4.
        /// </summary>
        [Theory]
        [InlineData("http://localhost/SLBroker.xap", "HTTP-broker: ", 1)]
        [InlineData("https://localhost/SLBroker.xap", "HTTPS-broker: ", 2)]
        [InlineData("https://localhost/TailoredBroker/SLBroker.xap", "TAILORED-broker: ", 4)]
        public void EachSchemeHasItsPrefixAndPipe(string uri, string prefix, int scheme)
        {
            using (var host = new BrokerHost(uri))
            {
                Assert.True(host.WaitForTrace(prefix + "Application_Startup called"));
                Assert.True(File.Exists(host.PipePath(scheme)));
            }
        }

        [Fact]
        public void AnExceptionOnTheUiThreadIsHandledAndTheAppGoesOn()
        {
            // the host's part, in this process: an exception that no handler marks handled ends the run
            var app = new App();
            Dispatcher dispatcher = Deployment.Current.Dispatcher;
            dispatcher.BeginInvoke(() => { throw new InvalidDataException("thrown on the UI thread"); });
            dispatcher.BeginInvoke(() => app.MainWindow.Close());

            // The test passes only if Run returns. The throw must be marked handled so the queued
            // Close runs; then done() is true on the next check, before Take could block on the
            // empty queue.
            dispatcher.Run(() => app.MainWindow.IsClosed);
        }
    }
}
