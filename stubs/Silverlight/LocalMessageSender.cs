// Stand-in for Silverlight's LocalMessageSender (System.Windows.Messaging): the receiver is the Unix
// socket Path.GetTempPath()/<receiverName>; a message is one line out and its answer one line back.
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace System.Windows.Messaging
{
    public class LocalMessageSender
    {
        readonly string receiverName;

        // receiverDomain is not checked: the sockets are this machine's
        public LocalMessageSender(string receiverName, string receiverDomain)
        {
            this.receiverName = receiverName;
        }

        public event EventHandler<SendCompletedEventArgs> SendCompleted;

        // SendCompleted is raised on the UI thread
        public void SendAsync(string message, object userState)
        {
            Task.Run(() =>
            {
                var args = new SendCompletedEventArgs { UserState = userState };
                try
                {
                    args.Response = Send(message);
                }
                catch (Exception e)
                {
                    // Any failure, such as no socket at that path or no answer line, lands here as
                    // whatever exception occurred; Silverlight's sender reports a missing receiver
                    // as a SendFailedException.
                    args.Error = e;
                }
                Deployment.Current.Dispatcher.BeginInvoke(() => SendCompleted?.Invoke(this, args));
            });
        }

        string Send(string message)
        {
            using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(Path.GetTempPath(), receiverName)));
                using (var stream = new NetworkStream(socket))
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    stream.Write(Encoding.UTF8.GetBytes(message + "\n"));
                    string response = reader.ReadLine();
                    if (response == null)
                    {
                        throw new IOException("The receiver " + receiverName + " closed without an answer");
                    }
                    return response;
                }
            }
        }
    }

    public class SendCompletedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }

        public string Response { get; internal set; }

        public object UserState { get; internal set; }
    }
}
