using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

// the housekeeping tests wait on the broker's timers: let them run side by side
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace SLBroker.Tests
{
    // Runs the example host as a process with a TMPDIR of its own, plays UiPath on the pipe socket
    // and the Silverlight apps on their receiver sockets, and reads the trace that it writes on stderr.
    sealed class BrokerHost : IDisposable
    {
        public readonly string TempDir;
        readonly bool ownsTempDir;
        readonly Process process;
        readonly List<string> trace = new List<string>();
        int traceRead = 0;
        readonly List<Socket> sockets = new List<Socket>();
        Socket pipe;
        StreamReader pipeReader;

        public BrokerHost(string uri, string tempDir = null)
        {
            // Only a directory made here is deleted on Dispose; a shared one stays with the host
            // that made it.
            ownsTempDir = tempDir == null;
            TempDir = tempDir ?? Directory.CreateTempSubdirectory("slb").FullName;
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SLBrokerHost"), uri) { RedirectStandardError = true };
            // Path.GetTempPath reads TMPDIR on Unix, so the pipes and app sockets land in TempDir;
            // hosts given one TempDir share them.
            start.Environment["TMPDIR"] = TempDir;
            process = Process.Start(start);
            process.ErrorDataReceived += (sender, e) =>
            {
                lock (trace)
                {
                    if (e.Data != null)
                    {
                        trace.Add(e.Data);
                    }
                    // Pulsed even for the null that ends stderr, so waiters check again.
                    Monitor.PulseAll(trace);
                }
            };
            process.BeginErrorReadLine();
        }

        // a broker for file URIs, started
        public static BrokerHost Started()
        {
            var host = new BrokerHost("file:///tmp/SLBroker.xap");
            // Once this line is traced the pipe exists, so tests may connect at once.
            Assert.True(host.WaitForTrace("FILE-broker: Application_Startup called"));
            return host;
        }

        public string PipePath(int scheme)
        {
            return Path.Combine(TempDir, "UiPathSLB-" + scheme);
        }

        // waits for a trace line that holds text, after the line found the time before
        public bool WaitForTrace(string text, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (trace)
            {
                while (true)
                {
                    // The search starts after the last match, so lines are consumed in order: in a
                    // trace A, B, A, finding B and then A matches the third line.
                    int found = trace.FindIndex(traceRead, line => line.Contains(text));
                    if (found >= 0)
                    {
                        traceRead = found + 1;
                        return true;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(trace, left);
                }
            }
        }

        public bool WaitForExit(int seconds)
        {
            // The second wait, reached only if the process exited in time, lets stderr drain so
            // every trace line is in.
            return process.WaitForExit(seconds * 1000) && process.WaitForExit(-1);
        }

        public int ExitCode
        {
            get { return process.ExitCode; }
        }

        // plays UiPath: writes a line on the pipe (connecting when no connection is open) and reads the answer
        public string Request(string json)
        {
            Send(json);
            return pipeReader.ReadLine();
        }

        public void Send(string line)
        {
            if (pipe == null)
            {
                // A missing answer makes ReadLine throw after 30 s instead of hanging the test.
                pipe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 30000 };
                // Always the file-scheme pipe, so requests only reach a broker started with a file
                // URI.
                pipe.Connect(new UnixDomainSocketEndPoint(PipePath(3)));
                pipeReader = new StreamReader(new NetworkStream(pipe));
            }
            pipe.Send(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
        }

        // UiPath closes its connection; the next request opens another
        public void Disconnect()
        {
            pipe.Close();
            pipe = null;
        }

        // plays the Silverlight app with this pid: answer gets each message and gives the line
        // to answer, or null to keep silent; returns the messages received
        public List<string> App(int pid, Func<string, string> answer)
        {
            var received = new List<string>();
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(AppPath(pid)));
            listener.Listen();
            lock (sockets)
            {
                // Closed on Dispose, which makes Accept throw and ends the thread below.
                sockets.Add(listener);
            }
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket connection = listener.Accept();
                        var stream = new NetworkStream(connection);
                        string message = new StreamReader(stream).ReadLine();
                        lock (received)
                        {
                            received.Add(message);
                        }
                        string response = answer(message);
                        if (response == null)
                        {
                            // Kept open and unanswered, so the broker waits out its own timeout;
                            // Dispose closes it.
                            lock (sockets)
                            {
                                sockets.Add(connection);
                            }
                            continue;
                        }
                        stream.Write(System.Text.Encoding.UTF8.GetBytes(response + "\n"));
                        connection.Close();
                    }
                }
                catch (Exception)
                {
                    // the app is gone
                }
            }) { IsBackground = true }.Start();
            return received;
        }

        // the app with this pid is gone: nobody listens for it any more
        public void AppGone(int pid)
        {
            // Only the socket file goes: the listener stays open, but new connections fail.
            File.Delete(AppPath(pid));
        }

        string AppPath(int pid)
        {
            return Path.Combine(TempDir, "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}" + pid);
        }

        // the message id n that the broker put in front of a message
        public static long Id(string message)
        {
            using (JsonDocument document = JsonDocument.Parse(message))
            {
                // Throws unless the message is a JSON array led by an integer.
                return document.RootElement[0].GetInt64();
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            pipe?.Close();
            lock (sockets)
            {
                sockets.ForEach(socket => socket.Close());
            }
            if (ownsTempDir)
            {
                Directory.Delete(TempDir, true);
            }
        }
    }
}
