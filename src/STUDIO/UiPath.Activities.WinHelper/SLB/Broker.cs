using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Messaging;
using System.Windows.Threading;

namespace SLBroker
{
    /*
     * Similar to current implementation of the broker in Studio Pro.
     * Insted of a thread-pool, this one has a single thread, for the pipe in/out
     * Main thread (SL) is waiting on a manual-reset event.
     * Pipe-thread will reset it just before async-reading pipe messages. If pipe-thread
     * gets manual reset event abandoned, timeout will set them to sl error -15 = broker is starting. 
     * Main thread gets the ManualResetEvent signal from a other thread, and will post a message to 
     * the specialized window, that will then play the role of JobFinished callback. Main (WinForms)
     * thread will call UiPathSLB.ReadMessage, and if a response is present, it will write it on the pipe. 
     * The WinForm thread is registered for both message sending from SL as well as for the ping timer.
     * */

    // Broker implements the main thread in the architecture.
    // It's in charge of reading from the pipe the messages from UiPath, processing them (through
    // UiPathSlb library), and sends the messages to SL
    public class Broker
    {
        public const uint WM_APP = 0x8000;
        /// <summary>
        /// Posted to the additional window with the message counter in wparam.
        /// </summary>
        public const uint WM_INVOKE = WM_APP + 1;

        // Some constants
        const int INACTIVITY_TIMEOUT_BEFORE_PING_SEC = 60;
        const int TIMER_INTERVAL_SEC = 15;
        const int FIRST_TIMER_TICK_AFTER_SEC = 65; // to make sure we wouldn't ping a message that is just starting (works as long as timeout is 60 sec)
        const long MIN_SLBROKER_RUN_TIME_SEC = 60; // don't stop SLBroker before this many seconds since start
        /// <summary>
        /// Used both as the native pipe timeout (15000 ms passed to InitComm) and as the pipe
        /// thread's wait for a reply from SL.
        /// </summary>
        public const int PIPE_MESSAGE_TIMEOUT_SEC = 15;

        // result codes
        const int SL_SUCCESS = 0;
        /// <summary>
        /// Returned by the size probe in WaitPipeMessage when a message is waiting.
        /// </summary>
        const int SL_SUCCESS_MESSAGE_BUFFEROVERFLOW = -2;
        const int ERR_GENERIC = -3;
        const int ERR_INVALID_REQUEST = -5;
        const int ERR_COMM_ERROR = -8;
        const int ERR_UNEXPECTED_RESPONSE = -12;
        const int ERR_COMM_TIMEOUT = -15;
        const int ERR_DEEP_CLR_ERROR = -16;

        // prefix of the local message receiver name of each SL app
        const string SL_MAP_NAME = "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}";

        [DllImport("kernel32")]
        static extern ulong GetTickCount64();

        int scheme = -1;
        GCHandle gchandleToDlegate;

        // signalizes the broker that it should stop
        volatile bool signalToStop = false;
        // signalizes pipeThread that sl response arrived (do not use Mutex, mutexes must be acquired in intervals of at most 300 ms)
        ManualResetEvent respondedEvent = new ManualResetEvent(false);

        // object that waits for messages to arrive on pipe and sends messages to SL
        System.Threading.Thread pipeThread;
        // reference to SL's dispatcher, in order to make sure we make the syncronous calls from this thread
        Dispatcher dispatcher;
        // timer for ping
        System.Threading.Timer timer;

        // For each SL app, we have a local message sender. This map maintains them per each process pid.
        // Local senders map accesed from 2 threads: pipe and timer. Must lock it before accessing it.
        volatile Dictionary<int, SenderData> localSendersMap = new Dictionary<int, SenderData>();

        // we need struct rather than a delegate, since we also need to associate msg with response
        struct WorkToDoData
        {
            public LocalAsyncResponse asyncResponse;
            public string msg;
        }

        /// <summary>
        /// Keyed by message counter; filled by the pipe thread and drained by the window proc, both
        /// under a lock on this dictionary.
        /// </summary>
        Dictionary<int, WorkToDoData> workToDo = new Dictionary<int, WorkToDoData>();

        public delegate void BrokerStoppedDelegate();
        /// <summary>
        /// Invoked unconditionally at the end of Cleanup.
        /// </summary>
        public BrokerStoppedDelegate StoppedCallback = null;

        public Broker()
        {
        }

        public bool Start(Dispatcher disp, int scheme, string brokerUri)
        {
            // Must run on the dispatcher's thread: the window and callback are created here and
            // Cleanup and timer work are later posted to this dispatcher.
            if( !disp.CheckAccess() )
            {
                throw new Exception("Invalid dispatcher given to Start method");
            }

            UiPathSLB.CLR_PROC proc = new UiPathSLB.CLR_PROC( this.AdditionalThreadWndProc );
            Logger.DTInfo("Preparing to alloc a handle to callback");
            // Keeps the delegate reachable while native code holds its function pointer, so
            // callbacks never reach a collected delegate.
            gchandleToDlegate = GCHandle.Alloc(proc);
            Logger.DTInfo("Preparing to get function pointer from callback");
            IntPtr procPtr = Marshal.GetFunctionPointerForDelegate(proc);
            Logger.DTInfo(String.Format("Function pointer is dec {0}", procPtr));

            // create the additional window
            if (IntPtr.Zero == UiPathSLB.AdditionalWindow_Create(0))
            {
                Logger.DTError("Cannot create additional window");
                throw new Exception("Cannot create additional window");
            }

            // register the callback
            if (0 == UiPathSLB.AdditionalWindow_RegisterCallback(0, procPtr))
            {
                Logger.DTError("Cannot register additional window callback");
                throw new Exception("Cannot register additional window callback");
            }

            // save main params
            this.dispatcher = disp;
            this.scheme = scheme;

            // init the interop lib
            int res = UiPathSLB.InitComm(this.scheme, PIPE_MESSAGE_TIMEOUT_SEC*1000, brokerUri);

            if (res != SL_SUCCESS)
            {
                // no need to cleanup, they're all static objects
                Logger.DTError("Broker.Start: InitComm failed with " + res);
                return false;
            }

            // start the thread that reads the pipe and sends commands to SL
            pipeThread = new Thread(this.PipeThread);
            pipeThread.Start();

            // Start timer for ping - fire first in FIRST_TIMER_TICK_AFTER_SEC seconds and then every TIMER_INTERVAL_SEC seconds
            // But keep in mind that the (single) UI thread (that is invoking timer callbacks) might (at any time) be busy executing some other code (for example a drag-n-drop operation) 
            // In this case timer callback will start only when UI is free again (which might cause the timer to tick, say, 5-6 seconds late)
            // OnTimerTick (static) never executed concurrently so we won't have to deal with synchronization stuff in OnTimerTick
            timer = new Timer( OnTimerTick, this, TimeSpan.FromSeconds(FIRST_TIMER_TICK_AFTER_SEC), TimeSpan.FromSeconds(TIMER_INTERVAL_SEC) );

            return true;
        }

        // This can be called from any thread: main thread, timer thread, pipe thread
        public void Stop()
        {
            Logger.DTInfo("Broker.Stop called");
            // Only sets the flag; the pipe thread sees it at its next loop check, after the
            // current read or the up-to-15 s reply wait, then posts Cleanup.
            this.signalToStop = true;
        }

        /// <summary>
        /// Runs on the dispatcher thread, posted by PipeThread after its loop ends.
        /// </summary>
        private void Cleanup()
        {
            // release all strong references, so Broker may be GCed as soon as it leaves the stack
            timer.Dispose();
            timer = null;

            localSendersMap.Clear();

            int err = UiPathSLB.UninitComm(this.scheme);
            Logger.DTInfo("UninitComm returned " + err);
            workToDo.Clear();
            UiPathSLB.AdditionalWindow_Destroy(0);
           
            // Freed only after the additional window is destroyed, so native code can no longer
            // call the delegate.
            gchandleToDlegate.Free();

            // notify that the broker has stopped (just after releasing the strong references)
            StoppedCallback();
        }


        /////////////////
        // Window PROC
        #region window_proc
        // Called from dispatcher message queue!
        [AllowReversePInvokeCalls]
        public int AdditionalThreadWndProc(IntPtr hwnd, uint wndmsg, IntPtr wparam, IntPtr lparam)
        {
            Logger.DTInfo("AdditionalThreadWndProc: hwnd " + hwnd.ToString() + ", wndmsg " + wndmsg + "(WM_APP+" + (wndmsg - WM_APP) + "), wparam " + wparam.ToString() + ", lparam " + lparam.ToString());

            if ( WM_INVOKE == wndmsg)
            {
                // wparam carries the message counter posted by PipeThread.
                int timeStamp = (int)wparam;
                WorkToDoData workToDoData = default(WorkToDoData);
                bool foundWorkToDo = false;
                int size = -1;

                try
                {
                    lock (workToDo)
                    {
                        foundWorkToDo = workToDo.TryGetValue(timeStamp, out workToDoData);
                        // Removed under the lock, so each queued message reaches OnPipeMessage at
                        // most once.
                        if (foundWorkToDo)
                        {
                            // unregister work
                            workToDo.Remove(timeStamp);
                            size = workToDo.Count;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.DTError(String.Format("This should never happen but it happend. {0}: {1}", e.GetType(), e.Message));
                    foundWorkToDo = false;
                }

                // With no entry nothing is sent; the pipe thread's wait then times out and answers
                // ERR_COMM_TIMEOUT.
                if (foundWorkToDo)
                {
                    Logger.DTInfo("Obtained work-to-do message #" + timeStamp + ". Still in queue: " + size + " messages");
                    OnPipeMessage(workToDoData.msg, workToDoData.asyncResponse);
                }

                return  5;
            }
            else
            {
                // notify the default window proc. Useful when SL app is being quit
                return 0;
            }
        }
        #endregion


        /////////////////
        // PipeThread
        // this thread reads from the pipe and sends to SL
        private void PipeThread()
        {
            // timestamp msgs to be able to find out to which we've got response
            int msgCounter = 1;

            // for debug
            string json = "";

            // for comm failure detection
            ulong broker_start_time = GetTickCount64(); // not very high resolution, but good enough for this

            // just create one,
            // thereafter pass it in OnPipeMessage and cache it
            // delete it on PipeThread completition
            LocalAsyncResponse response = null;

            Logger.DTInfo("PipeThread: Begin thread");
            while (!this.signalToStop)
            {
                // read from pipe
                Logger.DTInfo("PipeThread: wait");
                int err = WaitPipeMessage(ref json);

                // On timeout - see if we can exit
                if (err == ERR_COMM_TIMEOUT)
                {
                    int local_counter = localSendersMap.Count;
                    // GetTickCount64 is milliseconds since boot; the unsigned difference is
                    // converted to whole seconds.
                    ulong time_sec = (GetTickCount64() - broker_start_time) / 1000;

                    // Exits only after MIN_SLBROKER_RUN_TIME_SEC and with no SL senders; e.g. a
                    // read timeout 45 s after start keeps running even with an empty map.
                    if( (MIN_SLBROKER_RUN_TIME_SEC < time_sec) && (0 == local_counter) )
                    {
                        // No sender applications
                        Logger.DTInfo("PipeThread: Read-timeout. No senders in map. We'll stop");
                        this.signalToStop = true;
                        break;
                    }
                    
                    // Look for another message
                    continue;
                }

                // On any of the other errors (or other read failures) retry every 50 ms
                if (err != SL_SUCCESS)
                {
                    // hm, wait for the previous message to be handled (we simulate sync communication here)
                    Thread.Sleep(50);
                    continue;
                }

                // empty msg - don't process it but sleep a little bit (bug UIPATH-6641)
                if (string.IsNullOrEmpty(json))
                {
                    Logger.DTError("PipeThread: empty msg, skip it");
                    Thread.Sleep(20);
                    continue;
                }

                // The responder is created lazily and reused for later messages; after a wait
                // timeout it is set back to null so the next message gets a fresh object.
                if( response == null )
                {
                    response = new JsonDelegateAsyncResponse( (string responseJson) =>
                        {
                            // write response - any thread could do that
                            UiPathSLB.WriteMessage(responseJson);

                            // signal the other thread it can continue
                            respondedEvent.Set();
                        }
                    );
                }

                // from this moment on, and until we signal continue from the other thread, message data may be accessed only from this thread
                Logger.DTInfo("PipeThread: read " + msgCounter + "th msg: " + json);

                // prepare to respond read from the pipe
                respondedEvent.Reset();
                // The event is reset and the responder rearmed before the work is queued, so a
                // fast reply cannot be missed. The counter identifies the message in workToDo, in
                // wparam and as the first JSON element sent to SL.
                response.Reset(msgCounter);
                msgCounter++;

                // execute the msg - we always send to SL with WaitForCallBack = true 
                // i.e. our calls would block until SL call the pCallback function 
                // But we don't want to block this thread.
                // Post a message to the specialized window of this threa d.
                // This window will be in charge of preparing the response and calling the "respond" callback

                Logger.DTInfo("Before entering work-to-do in queue");
                WorkToDoData workToDoData;
                workToDoData.asyncResponse = response;
                workToDoData.msg = json;

                lock( workToDo )
                {
                    // Added under the lock before the post, so the window proc always finds the
                    // entry.
                    workToDo[response.Counter] = workToDoData;
                }

                Logger.DTInfo("Before real posting work-to-do to dispatcher");

                // The counter goes in wparam; AdditionalThreadWndProc casts it back to int to find
                // the workToDo entry.
                UiPathSLB.AdditionalWindow_PostMessage(0, WM_INVOKE, (IntPtr) response.Counter, IntPtr.Zero);

                // wait to respond with timeout
                Logger.DTInfo("PipeReadThread: Waiting other thread to respond");
                // The pipe thread blocks here, so only one UiPath message is in flight at a time.
                if (!respondedEvent.WaitOne( PIPE_MESSAGE_TIMEOUT_SEC*1000 ))
                {
                    Logger.DTError("PipeThread: Wait-timeout");
                    // Runs on the pipe thread: writes the timeout reply to the pipe and sets
                    // respondedEvent; any later SL reply for this message is discarded by wasSent.
                    response.Respond(ERR_COMM_TIMEOUT);
                    // Dropped rather than reused: a late SL reply still carries the old counter,
                    // and a rearmed object would either mismatch and fail the next message, or
                    // answer it twice.
                    response = null;
                }
                else
                {
                    Logger.DTInfo("PipeThread: The other thread responded");
                }
            }

            // Cleanup must be called from UI thread
            Logger.DTInfo("PipeThread: prepare to stop");
            // Cleanup touches the timer and the additional window, so it is posted to the
            // dispatcher; this thread ends without waiting for it.
            dispatcher.BeginInvoke(() => { Cleanup(); } );

            // broker thread has stopped
            Logger.DTInfo("PipeThread: Stopped");
        }

        // read the message from the pipe
        // this hangs until pipe is not filled by UiPath
        private int WaitPipeMessage(ref string message)
        {
            int msgSize = 0;
            // Two-step read: a null buffer probes the size, and SL_SUCCESS_MESSAGE_BUFFEROVERFLOW
            // means a message is waiting and msgSize now holds its length.
            int err = UiPathSLB.ReadMessage(null, ref msgSize);
            if (err == ERR_COMM_TIMEOUT)
            {
                // timeout
                Logger.DTInfo("WaitPipeMessage hit timeout");
                return err;
            }

            if (err != SL_SUCCESS_MESSAGE_BUFFEROVERFLOW)
            {
                // error
                Logger.DTError("WaitPipeMessage failed to ReadMessage with error " + err);
                return err;
            }

            // ok, we can read the message
            StringBuilder msg = new StringBuilder(msgSize);
            // Fills a buffer sized by the first call.
            UiPathSLB.ReadMessage(msg, ref msgSize);

            message = msg.ToString();

            return SL_SUCCESS;
        }

        // this is called from dispatcher thread, but it's asyncronous
        private void OnPipeMessage(string msg, LocalAsyncResponse response)
        {
            Logger.DTInfo("OnPipeMessage: " + msg);
            try
            {
                JsonArray data;
                bool gotArray = UnpackJson(msg, out data);

                if (!gotArray)
                {
                    // send the error
                    Logger.DTError("OnPipeMessage: Invalid JSON");
                    response.Respond(ERR_INVALID_REQUEST);
                    return;
                }

                // Incoming JSON is [hookFunction, pid, ...]. A non-array gives
                // ERR_INVALID_REQUEST; too few elements or non-integer values throw and give
                // ERR_GENERIC.
                int pid = (int) ((long)data[1]);
                long hookFunction = (long)data[0];

                // insert packet number to the front
                data.Insert(0, response.Counter);
                msg  = data.ToString();

                // send the message to SL
                LocalMessageSender sender = ObtainLocalMessageSender(pid);
                Logger.DTInfo("OnPipeMessage: before async-send");
                sender.SendAsync(msg, response);
            }
            catch (Exception e)
            {
                // we don't always send back an error message - do that here
                Logger.DTError("OnPipeMessage: Exception: " + e.Message);
                response.Respond( ERR_GENERIC );
                return;
            }

            // message will be handled asynchronously, so exit the dispatcher method
            Logger.DTInfo("OnPipeMessage: after async-sent");
        }


        private LocalMessageSender ObtainLocalMessageSender(int pid)
        {
            if( localSendersMap.ContainsKey(pid) )
            {
                Logger.DTInfo("Got LocalMessageSender for pid " + pid);
                SenderData existing = localSendersMap[pid];
                existing.lastSentMs = GetTickCount64();
                return existing.sender;
            }

            Logger.DTInfo("LocalMessageSender for pid " + pid + " not found");

            // create new sender
            string name = SL_MAP_NAME + pid.ToString();
            // Receiver domain "*" lets the receiver be in any domain.
            LocalMessageSender sender = new LocalMessageSender(name, "*");
            sender.SendCompleted += OnLocalMessageComplete;

            // save it in the map
            var data = new SenderData();
            data.pid = pid;
            data.lastSentMs = GetTickCount64();
            // lastReceivedMs starts at creation time, so a new sender is not pinged until it has
            // been silent for INACTIVITY_TIMEOUT_BEFORE_PING_SEC.
            data.lastReceivedMs = data.lastSentMs;
            data.noPingResponse = false;
            data.noPingsInProgress = 0;
            data.sender = sender;
            // Becomes true only on a reply with a positive id; ping replies never set it.
            data.everSentUsefulMsg = false;
            data.totalPingsSent = 0;
            localSendersMap[pid] = data;
            Logger.DTInfo("LocalMessageSender for pid " + pid + " created with name " + name );

            return sender;
        }


        static void OnTimerTick(object state)
        {
            var broker = (Broker) state;
            // The timer callback runs on a pool thread; the work is marshalled so OnTimer runs on
            // the dispatcher thread like OnPipeMessage and Cleanup.
            broker.dispatcher.BeginInvoke(() =>
                {
                    broker.OnTimer();
                });
        }


        public void OnTimer()
        {
            List< int > removeFromMap = new List< int >();

            ulong nowMs = GetTickCount64();
            Logger.DTInfo("OnTimer called (" + localSendersMap.Count + " in map)");

            // Try pinging
            foreach (var keyval in localSendersMap )
            {
                // Pings when nothing has been received for more than 60 s; e.g. last reply at 10 s
                // means the first ping goes out at a tick after 70 s.
                if (INACTIVITY_TIMEOUT_BEFORE_PING_SEC * 1000 < (nowMs - keyval.Value.lastReceivedMs))
                {
                    Logger.DTInfo("Ping pid " + keyval.Key + ". Last sent " + ((nowMs - keyval.Value.lastSentMs)/1000) + " seconds ago, last received " + ((nowMs - keyval.Value.lastReceivedMs) / 1000) + " seconds ago");
                    keyval.Value.totalPingsSent++;
                    PingSLHook(keyval.Value);
                }
            }

            // Now mark sender for removal
            foreach( var keyval in localSendersMap )
            {
                // A sender that never answered a real message is dropped once it has been pinged
                // at least twice.
                bool noSendersInitiallyAndNoLiveSenders = (false == keyval.Value.everSentUsefulMsg) && (1 < keyval.Value.totalPingsSent);

                if( keyval.Value.noPingResponse || noSendersInitiallyAndNoLiveSenders )
                {
                    // do not remove elements from hash-map while iterating it
                    removeFromMap.Add( keyval.Key );
                }
            }

            // remove the senders
            foreach (var pid in removeFromMap)
            {
                Logger.DTInfo("Dispose LocalMessageSender for pid " + pid);
                localSendersMap[pid].sender = null;
                localSendersMap.Remove(pid);
                Logger.DTInfo("Disposed");
            }

            if (0 != removeFromMap.Count)
            {
                foreach (var keyval in localSendersMap)
                {
                    Logger.DTInfo("Still in map: pid " + keyval.Key + " last sent " + ((nowMs - keyval.Value.lastSentMs) / 1000) + " seconds ago, last received " + ((nowMs - keyval.Value.lastReceivedMs) / 1000) + " seconds ago");
                }
                Logger.DTInfo("Total LocalMessageSenders still active: " + localSendersMap.Count);
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        // PingSL
        class PingAsyncResponse : LocalAsyncResponse
        {
            SenderData data;

            /// <summary>
            /// Each ping adds to the outstanding count and any reply resets it to 0; the third
            /// outstanding ping marks the sender, so the next OnTimer removes it.
            /// </summary>
            public PingAsyncResponse(SenderData data)
            {
                this.data = data;

                this.data.noPingsInProgress++;

                if (2 <= this.data.noPingsInProgress)
                {
                    Logger.DTError("AsyncPingResponse: this is " + this.data.noPingsInProgress + "th ping in progress for pid " + this.data.pid);
                }

                if (3 <= this.data.noPingsInProgress)
                {
                    Logger.DTError("AsyncPingResponse: we have " + this.data.noPingsInProgress + " pings in progress. Mark LocallMessageSender of pid " + this.data.pid + " as disposable");
                    this.data.noPingResponse = true;
                }
            }

            protected override void DoRespond(int error)
            {
                Logger.DTInfo("PingAsyncResponse.DoRespond: Reported error " + error);

                data.noPingsInProgress = 0;

                // Send failures mark the sender for removal; any other error only clears the
                // outstanding count.
                if (ERR_COMM_ERROR == error || ERR_DEEP_CLR_ERROR == error)
                {
                    data.noPingResponse = true;
                    Logger.DTInfo("PingAsyncResponse.DoRespond: LocalMessageSender for pid " + data.pid + " marked for disposal");
                }
            }

            protected override void DoRespond(string msg)
            {
                // Ping response from sl

                data.noPingsInProgress = 0;

                try
                {
                    JsonArray jData;
                    if (!Broker.UnpackJson(msg, out jData))
                    {
                        Logger.DTError("PingAsyncResponse.DoRespond: Invalid JSON");
                        return;
                    }

                    // The id was stripped in OnLocalMessageComplete, so the first element here is
                    // the pid SL reports.
                    long pid = (long)jData[0];

                    if ( 0 < pid )
                    {
                        if (pid == data.pid)
                        {
                            Logger.DTInfo("PingAsyncResponse.DoRespond: SLHook Ping succeeded for pid " + pid);
                        }
                        else
                        {
                            Logger.DTError("PingAsyncResponse.DoRespond: Program error:: SLHook Ping succeeded but returned pid " + pid + " instead of pid " + data.pid);
                        }
                    }
                    else
                    {
                        Logger.DTError("PingAsyncResponse.DoRespond: Program error: Received invalid pid at ping: " + pid);
                    }
                }
                catch (Exception e)
                {
                    // we don't always send back an error message - do that here
                    Logger.DTError("PingAsyncResponse.DoRespond: Exception: " + e.Message);
                }
            }
        }


        private void PingSLHook(SenderData data)
        {
            // Prepare the request
            data.lastSentMs = GetTickCount64();
            // Pings use -pid as the id, so ping ids are negative and never collide with positive
            // message counters; e.g. pid 1234 sends [-1234, Ping, 1234].
            string msg = String.Format("[{0}, {1}, {2}]", -data.pid, (int)HookFunction.Ping, data.pid );
            PingAsyncResponse response = new PingAsyncResponse(data);

            // Counter must equal the id in the message, or OnLocalMessageComplete rejects the
            // reply.
            response.Reset( -data.pid );

            try
            {
                Logger.DTInfo("PingSLHook: before async-send for pid " + data.pid);
                data.sender.SendAsync(msg, response);
            }
            catch (Exception e)
            {
                Logger.DTError("PingSLHook: Exception: " + e.Message);
                return;
            }

            Logger.DTInfo("PingSLHook: after async-sent for pid " + data.pid);
        }

        // single point where the JSON is unpacked
        private static bool UnpackJson(string msg, out JsonArray arr)
        {
            try
            {
                object res = null;
                // A parse failure returns false; valid JSON that is not an array fails the cast
                // below, and the catch turns that into false too.
                if (!(SimpleJson.TryDeserializeObject(msg, out res)))
                {
                    Logger.DTError("UnpackJson: cannot unpack json: " + msg);
                    arr = null;
                    return false;
                }

                arr = (JsonArray)res;
                return true;
            }
            catch (Exception e)
            {
                arr = null;
                return false;
            }

        }

        /////////////////////////////////////////////////////////////////////////////
        // OnRequestComplete - response from sl

        void OnLocalMessageComplete(object sender, SendCompletedEventArgs e)
        {
            LocalAsyncResponse responder = null;

            Logger.DTInfo("OnRequestComplete");

            // Update timeout data for this process
            SenderData myData = null;
            // Finds the pid's data by comparing senders; myData stays null if no map entry holds
            // this sender.
            foreach (var kvData in localSendersMap)
            {
                if (kvData.Value.sender == sender)
                {
                    kvData.Value.lastReceivedMs = GetTickCount64();
                    myData = kvData.Value;
                    break;
                }
            }

            try
            {
                // check if there was an error sending the message to SL process
                // handle this first, since then response might be null
                responder = (LocalAsyncResponse) e.UserState;
                if (e.Error != null)
                {
                    Logger.DTError("OnRequestComplete - error sending to SL, msg id = " + responder.Counter );
                    responder.Respond(ERR_COMM_ERROR);
                    return;
                }

                // extract response
                string slResponse = e.Response;
                Logger.DTInfo("OnRequestComplete - response: " + slResponse);

                // Parse json
                JsonArray responseArr;
                if (!UnpackJson(slResponse, out responseArr))
                {
                    Logger.DTError("OnRequestComplete - cannot parse Json: " + slResponse);
                    responder.Respond(ERR_UNEXPECTED_RESPONSE);
                    return;
                }

                // sanity check: make sure that response has the correct id
                long respId = (long) responseArr[0];
                // A different id means the reply belongs to another request; it is answered with
                // ERR_UNEXPECTED_RESPONSE.
                if ( responder.Counter == respId )
                {
                    Logger.DTInfo("OnRequestComplete - message has id " + respId);

                    // Mark we've sucessfully communicated with this process at least once
                    if( 0 < respId )
                    {
                        // Only replies to real messages count; ping replies carry negative ids.
                        myData.everSentUsefulMsg = true;
                    }

                    // remove id (otherwise - unpack throws) and respond to the dispatcher thread
                    responseArr.RemoveAt(0);
                    responder.Respond(responseArr.ToString());
                }
                else
                {
                    Logger.DTInfo("OnRequestComplete - counters do not match, mine: " + responder.Counter + ", from response: " + respId);
                    responder.Respond(ERR_UNEXPECTED_RESPONSE);
                }
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                Logger.DTError("OnRequestComplete - TargetInvocationException: " + tie.Message);
                Logger.DTError("OnRequestComplete - TargetInvocationException (inner exception): " + tie.InnerException);
                if (responder != null)
                {
                    responder.Respond(ERR_DEEP_CLR_ERROR);
                }
            }
            catch (Exception ex)
            {
                // we don't always send the response (i.e. if we fail before responder could be accessed)
                Logger.DTError("OnRequestComplete - exception: " + ex.Message);
                if (responder != null)
                {
                    responder.Respond(ERR_DEEP_CLR_ERROR);
                }
            }
        }


        abstract class LocalAsyncResponse
        {
            /// <summary>
            /// Volatile because the counter is read on the pipe, dispatcher and SL completion
            /// paths.
            /// </summary>
            volatile int counter = -1;
            volatile bool wasSent = false;

            public int Counter
            {
                get { return counter; }
                private set { counter = value; }
            }

            protected LocalAsyncResponse()
            {}

            /// <summary>
            /// Clears wasSent so the same object can answer the next message.
            /// </summary>
            public void Reset(int counter)
            {
                wasSent = false;
                this.Counter = counter;
            }

            // positive msg
            public void Respond(string response)
            {
                // The lock and wasSent give exactly one reply per message when the pipe thread's
                // timeout races the SL reply on the dispatcher; the loser is logged and discarded.
                lock(this)
                {
                    if (!wasSent)
                    {
                        Logger.DTInfo("Async respond for msg id " + this.Counter + ": " + response);
                        wasSent = true;
                        DoRespond(response);
                    }
                    else
                    {
                        Logger.DTWarning("Response already async-sent (timeout) for msg id " + this.Counter + ". Discarded msg: " + response);
                    }
                }
            }

            // error msg
            public void Respond(int error)
            {
                lock (this)
                {
                    if (!wasSent)
                    {
                        Logger.DTInfo("Async respond for msg id " + this.Counter + " with error: " + error);
                        wasSent = true;
                        DoRespond(error);
                    }
                    else
                    {
                        Logger.DTWarning("Response already async-sent (timeout) for msg id " + this.Counter + ". Discarded error: " + error);
                    }
                }
            }

            protected abstract void DoRespond(int error);
            protected abstract void DoRespond(string msg);
        }

        class JsonDelegateAsyncResponse : LocalAsyncResponse
        {
            public delegate void Delegate(string json);

            Delegate writeResponseFunction;

            public JsonDelegateAsyncResponse(Delegate _writeResponseFunction)
            {
                writeResponseFunction = _writeResponseFunction;
            }

            string BuildJsonArray(int code)
            {
                // Wraps an error code as a one-element array, e.g. -15 becomes "[-15]".
                return string.Format("[{0}]", code);
            }

            protected override void DoRespond(int error)
            {
                writeResponseFunction(BuildJsonArray(error));
            }

            protected override void DoRespond(string msg)
            {
                writeResponseFunction(msg);
            }
        }


        private class SenderData
        {
            public int pid = -1;
            public ulong lastSentMs;
            public ulong lastReceivedMs;
            public bool noPingResponse;         // if this goes to true, it stays true until the app is closed
            /// <summary>
            /// Pings sent since the last reply of any kind.
            /// </summary>
            public int noPingsInProgress;
            public LocalMessageSender sender;
            public bool everSentUsefulMsg;
            /// <summary>
            /// Never reset; counts every ping sent to this pid.
            /// </summary>
            public int totalPingsSent;
        }
    }
}
