/*
 * Keeps a form's socket connected and shop-registered while a ping probe reports the network
 * online. Each form gets a State, kept in a ConditionalWeakTable, that two background tasks
 * started by Initialize share. MonitorAsync probes on a fixed interval, updates the online and
 * known flags, bumps a network generation on each change, and then signals. RunAsync wakes on that
 * signal and rebuilds the socket through ReconnectAsync when a shop code is present and the
 * network is online. After a failure it waits until the network generation changes or Restart is
 * called. Acknowledge sets Registered, which ends the reconnect's registration wait, and Stop
 * cancels both tasks when the form closes or is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RsaStartupFix {
    public static class ConnectionRepair {
        /// <summary>
        /// These flags let the reflection helpers reach private fields and methods on the form's
        /// runtime type and on the socket.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// Read once, when the type initializes; if the setting is missing, the fallback literal is
        /// used.
        /// </summary>
        static readonly string ProbeAddress = System.Configuration.ConfigurationManager.AppSettings["ProbeAddress"]??"8.8.8.8";
        const int ProbeTimeoutMs = 3000;
        static int probeIntervalMs=30000;
        static int connectionTimeoutMs=30000;
        static int registrationTimeoutMs=20000;
        /// <summary>
        /// ProbeAsync calls through this delegate rather than calling the ping directly; it
        /// defaults to PingInternetAsync.
        /// </summary>
        static Func<CancellationToken,Task<bool>> probe = PingInternetAsync;
        /// <summary>
        /// When this is null, Log writes under LocalApplicationData.
        /// </summary>
        static string logDirectory = null;
        static readonly object LogLock=new object();
        /// <summary>
        /// Per-form state touched by the UI thread, the worker and the monitor. Guard protects the
        /// network triple (known, online, generation) so that readers get a consistent snapshot.
        /// </summary>
        sealed class State {
            public Task Worker, Monitor;
            public readonly object Guard=new object();
            public readonly CancellationTokenSource Cancellation=new CancellationTokenSource();
            /// <summary>
            /// The semaphore starts empty and has a maximum of 1. Extra releases throw and are
            /// swallowed in Signal, so a burst of signals collapses into a single pending wake.
            /// </summary>
            public readonly SemaphoreSlim Wake=new SemaphoreSlim(0,1);
            public volatile bool NetworkKnown, NetworkOnline, Busy, Closing;
            /// <summary>
            /// Incremented on every online/offline transition. A reconnect captures it and aborts
            /// if it moves.
            /// </summary>
            public int NetworkGeneration;
            /// <summary>
            /// Read and written with Interlocked so the 64-bit tick value is never torn.
            /// </summary>
            public long NextProbeUtcTicks;
            /// <summary>
            /// Pending starts true so that the first online pass attempts a connection instead of
            /// treating a missing socket as a failure.
            /// </summary>
            public bool Pending=true, Started, ServerError, ServerStopped;
            public volatile bool Registered;
            public volatile bool HasShop;
            /// <summary>
            /// Restart increments ConfigurationGeneration. SocketConfigurationGeneration records
            /// the value the current socket was built under, and a mismatch marks that socket as
            /// stale.
            /// </summary>
            public int ConfigurationGeneration, SocketConfigurationGeneration;
            public volatile bool RegistrationRejected;
            public object Socket;
        }
        /// <summary>
        /// Ties each State's lifetime to its form without keeping the form alive.
        /// </summary>
        static readonly ConditionalWeakTable<Form,State> States=new ConditionalWeakTable<Form,State>();
        static State Get(Form form){return States.GetValue(form,_=>new State());}
        struct NetworkObservation { public bool Known, Online; public int Generation; }
        static NetworkObservation ObserveNetwork(State state) {
            lock(state.Guard)return new NetworkObservation{Known=state.NetworkKnown,Online=state.NetworkOnline,Generation=state.NetworkGeneration};
        }
        /// <summary>
        /// Appends one timestamped line to a file per local day. The lock serializes writers across
        /// threads, and I/O, access and security errors are swallowed so that logging does not
        /// throw into its callers.
        /// </summary>
        public static void Log(string message) {
            try {
                lock(LogLock) {
                    string dir=logDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToolPrintRsa","Logs");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir,"startup-"+DateTime.Now.ToString("yyyyMMdd")+".log"),DateTime.Now.ToString("O")+" "+message+Environment.NewLine);
                }
            } catch(IOException) { } catch(UnauthorizedAccessException) { } catch(System.Security.SecurityException) { }
        }
        /// <summary>
        /// Does nothing once Closing is set, so no wake is queued during shutdown.
        /// </summary>
        static void Signal(State state) {
            if(state.Closing)return;
            try{state.Wake.Release();}catch(SemaphoreFullException){}
        }
        /// <summary>
        /// Idempotent: under Guard, a second call returns once Worker is set, and a closed state is
        /// never restarted, so the event handlers are attached only once.
        /// </summary>
        public static void Initialize(Form form) {
            var state=Get(form);
            lock(state.Guard) {
                if(state.Worker!=null||state.Closing)return;
                // Both events route to Stop. Repeated calls are harmless because Stop checks
                // IsCancellationRequested under the lock.
                form.FormClosed+=(_,__)=>Stop(state);
                form.Disposed+=(_,__)=>Stop(state);
                state.Worker=Task.Run(()=>RunAsync(form,state));
                state.Monitor=Task.Run(()=>MonitorAsync(state));
                Log("Recovery: independent 30-second network monitor; no scheduled server retries.");
            }
        }
        static void Stop(State state) {
            lock(state.Guard){state.Closing=true;if(!state.Cancellation.IsCancellationRequested)state.Cancellation.Cancel();}
        }
        /// <summary>
        /// Makes sure the tasks are running, then wakes the worker so it re-evaluates immediately.
        /// </summary>
        public static void Connect(Form form) {
            Initialize(form);
            Signal(Get(form));
        }
        /// <summary>
        /// Bumping the configuration generation makes RunAsync drop the current socket on its next
        /// pass, and makes any in-flight ReconnectAsync throw at its next EnsureNetwork check.
        /// Clearing the failure flags lets the worker retry instead of staying stopped.
        /// </summary>
        public static void Restart(Form form) {
            var state=Get(form);
            Interlocked.Increment(ref state.ConfigurationGeneration);
            state.Registered=false;state.Pending=true;
            state.ServerError=false;
            state.ServerStopped=false;
            Initialize(form);Signal(state);
        }
        public static void CheckUpdates(Form form) {}
        /// <summary>
        /// Treats the form's current socket as acknowledged with status 200.
        /// </summary>
        public static void Registered(Form form) {
            var state=Get(form);
            Acknowledge(form,state.Socket,200);
        }

        /// <summary>
        /// An acknowledgement counts only for the current, connected socket, built under the
        /// current configuration, while the network is known and online; anything else returns
        /// false and changes nothing. A non-200 status sets RegistrationRejected, which ends
        /// ReconnectAsync's registration wait with a false result.
        /// </summary>
        public static bool Acknowledge(Form form,object socket,int status) {
            var state=Get(form);
            var network=ObserveNetwork(state);
            if(state.Closing||socket==null||
               !ReferenceEquals(state.Socket,socket)||
               !network.Known||!network.Online||!Connected(socket)||
               state.SocketConfigurationGeneration!=
                   Volatile.Read(ref state.ConfigurationGeneration))return false;
            if(status!=200) {
                state.RegistrationRejected=true;state.Registered=false;
                Signal(state);return false;
            }
            state.Registered=true;
            Log("Server acknowledged shop registration (status 200).");
            Signal(state);return true;
        }
        /// <summary>
        /// Reads a public Connected property by reflection. Any failure, such as a missing property
        /// or a non-bool value, counts as disconnected.
        /// </summary>
        static bool Connected(object socket){
            if(socket==null)return false;
            try{return (bool)socket.GetType().GetProperty("Connected").GetValue(socket,null);}catch(Exception){return false;}
        }
        /// <summary>
        /// Looks up an instance or static field by name on the form's runtime type.
        /// </summary>
        static object Field(Form form,string name){return form.GetType().GetField(name,Flags).GetValue(form);}
        /// <summary>
        /// Runs the action on the UI thread, either inline when already on it or through
        /// BeginInvoke completing a TaskCompletionSource. Cancellation or disposal before the
        /// action runs yields a cancelled task, and exceptions thrown by the action surface to the
        /// awaiter.
        /// </summary>
        async static Task<T> UIAsync<T>(Form form,Func<T> action,CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if(form.IsDisposed||form.Disposing)throw new OperationCanceledException(token);
            if(!form.InvokeRequired)return action();
            var completion=new TaskCompletionSource<T>();
            // Cancels the pending completion if the token fires while the delegate is still
            // queued. The registration is disposed after the await.
            using(token.Register(()=>completion.TrySetCanceled())) {
                try{form.BeginInvoke((Action)(()=>{
                    if(token.IsCancellationRequested||form.IsDisposed||form.Disposing) {
                        completion.TrySetCanceled();
                    } else {
                        try{completion.TrySetResult(action());}catch(Exception ex){completion.TrySetException(ex);}
                    }
                }));}
                catch(InvalidOperationException){completion.TrySetCanceled();}
                return await completion.Task.ConfigureAwait(false);
            }
        }
        static Task UIAsync(Form form,Action action,CancellationToken token) {
            return UIAsync(form,()=>{action();return true;},token);
        }
        static void Status(Form form,string text){var label=Field(form,"lbl_Status") as Control;if(label!=null)label.Text=text;}
        /// <summary>
        /// Races the ping against a delay of the same timeout. The delay honours the token, so
        /// cancellation ends the wait early and is rethrown. If the delay wins, the ping's eventual
        /// fault is observed and the result is false.
        /// </summary>
        static async Task<bool> PingInternetAsync(CancellationToken token) {
            using(var ping=new Ping()) {
                try {
                    var reply=ping.SendPingAsync(IPAddress.Parse(ProbeAddress),ProbeTimeoutMs);
                    var delay=Task.Delay(ProbeTimeoutMs,token);
                    var completed=await Task.WhenAny(reply,delay).ConfigureAwait(false);
                    if(!ReferenceEquals(completed,reply)) {
                        ObserveFault(reply);
                        token.ThrowIfCancellationRequested();
                        return false;
                    }
                    return (await reply.ConfigureAwait(false)).Status==IPStatus.Success;
                }
                catch(PingException){return false;}catch(SocketException){return false;}
            }
        }

        /// <summary>
        /// Reads the exception of an abandoned faulted task so that it does not surface later as an
        /// unobserved task exception.
        /// </summary>
        static void ObserveFault(Task task) {
            task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Wraps the delegate in its own timeout, so a probe that ignores its timeout still yields
        /// false after about three seconds.
        /// </summary>
        static async Task<bool> ProbeAsync(CancellationToken token) {
            var operation=probe(token);
            var completed=await Task.WhenAny(operation,Task.Delay(ProbeTimeoutMs,token)).ConfigureAwait(false);
            if(!ReferenceEquals(completed,operation)) {
                ObserveFault(operation);token.ThrowIfCancellationRequested();
                return false;
            }
            return await operation.ConfigureAwait(false);
        }
        /// <summary>
        /// On the UI thread, detaches the socket from both the form and the state and clears
        /// Registered, then disposes the socket off the UI thread. Clearing state.Socket first
        /// means the old socket's disconnect handler ignores its own events.
        /// </summary>
        async static Task DropSocketAsync(Form form,State state,CancellationToken token) {
            object socket=await UIAsync(form,()=>{var current=Field(form,"socket");state.Socket=null;state.Registered=false;form.GetType().GetField("socket",Flags).SetValue(form,null);return current;},token).ConfigureAwait(false);
            try{if(socket is IDisposable)((IDisposable)socket).Dispose();}catch(Exception ex){Log("Socket cleanup: "+ex.Message);}
        }
        /// <summary>
        /// Silently skips options that are null, missing or read-only.
        /// </summary>
        static void SetOption(object options,string name,object value){
            if(options==null)return;var p=options.GetType().GetProperty(name);if(p!=null&&p.CanWrite)p.SetValue(options,value,null);
        }
        /// <summary>
        /// Throws IOException when the network is offline, the network generation has moved, or the
        /// configuration has changed. RunAsync passes this to FailedAsync, which then sees the
        /// change and clears errors instead of stopping.
        /// </summary>
        static void EnsureNetwork(State state,int generation,int configuration,CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var observed=ObserveNetwork(state);
            if(!observed.Online||observed.Generation!=generation||
               Volatile.Read(ref state.ConfigurationGeneration)!=configuration)
                throw new IOException("Network state changed during reconnect.");
        }
        /// <summary>
        /// Drops the old socket, lets the form build a new one, then connects and waits for
        /// registration. Network and configuration are rechecked between steps, and a success
        /// counts only if the same socket is still current and registered.
        /// </summary>
        async static Task<bool> ReconnectAsync(Form form,State state,int generation,int configuration,CancellationToken token) {
            EnsureNetwork(state,generation,configuration,token);
            await DropSocketAsync(form,state,token).ConfigureAwait(false);
            var socket=await UIAsync(form,()=>{
                EnsureNetwork(state,generation,configuration,token);
                // The form's ConfigSocket rebuilds its socket field; it is invoked on the UI
                // thread, and the new socket is read back from that field afterwards.
                var method=form.GetType().GetMethod("ConfigSocket",Flags);
                method.Invoke(form,null);
                var current=Field(form,"socket");state.Socket=current;
                state.SocketConfigurationGeneration=configuration;
                state.RegistrationRejected=false;
                var options=current.GetType().GetProperty("Options").GetValue(current,null);
                // Disables the socket's own reconnection and sets its connect timeout, where those
                // option properties exist.
                SetOption(options,"Reconnection",false);SetOption(options,"ConnectionTimeout",TimeSpan.FromMilliseconds(connectionTimeoutMs));
                var disconnect=current.GetType().GetEvent("OnDisconnected");
                // Events from a socket that is no longer current are ignored, so a disposed
                // predecessor cannot clear Registered or wake the loop.
                if(disconnect!=null){EventHandler<string> handler=(_,reason)=>{
                        if(state.Closing||!ReferenceEquals(state.Socket,current))return;
                        state.Registered=false;Log("Socket disconnected: "+reason);Signal(state);
                    };disconnect.AddEventHandler(current,handler);}
                Status(form,"Đang kết nối lại…");
                return current;
            },token).ConfigureAwait(false);
            Log("New socket created; shop registration and print handlers reattached.");
            EnsureNetwork(state,generation,configuration,token);
            // Calls the socket's parameterless ConnectAsync by reflection. Its fault is observed
            // because the task may be abandoned on timeout.
            var connect=(Task)socket.GetType().GetMethod("ConnectAsync",Type.EmptyTypes).Invoke(socket,null);
            ObserveFault(connect);
            var connectDeadline=DateTime.UtcNow.AddMilliseconds(connectionTimeoutMs);
            // Polls every 50 ms, so a network or configuration change aborts within about 50 ms
            // instead of waiting out the whole connect timeout.
            while(!connect.IsCompleted&&DateTime.UtcNow<connectDeadline) {
                EnsureNetwork(state,generation,configuration,token);
                await Task.WhenAny(connect,Task.Delay(50,token)).ConfigureAwait(false);
            }
            EnsureNetwork(state,generation,configuration,token);
            if(!connect.IsCompleted)throw new TimeoutException("Socket connect exceeded 30 seconds.");
            // A connect that is still pending at the deadline has already thrown TimeoutException
            // above; here, a faulted connect rethrows its error.
            await connect.ConfigureAwait(false);
            var registrationDeadline=DateTime.UtcNow.AddMilliseconds(registrationTimeoutMs);
            // Waits up to registrationTimeoutMs for Acknowledge to set Registered or
            // RegistrationRejected, stopping early if the socket drops.
            while(!state.Registered&&!state.RegistrationRejected&&Connected(socket)&&
                  DateTime.UtcNow<registrationDeadline) {
                EnsureNetwork(state,generation,configuration,token);
                await Task.Delay(50,token).ConfigureAwait(false);
            }
            EnsureNetwork(state,generation,configuration,token);
            return state.Registered&&Connected(socket)&&
                   ReferenceEquals(state.Socket,socket);
        }
        static void ClearServerError(State state) {state.ServerError=false;state.ServerStopped=false;}
        /// <summary>
        /// Drops the socket and sets Pending. If the network or configuration changed meanwhile,
        /// the failure is not blamed on the server, so the flags are cleared and the loop retries
        /// under the new generation. Otherwise ServerStopped halts retries until the next network
        /// transition or a Restart.
        /// </summary>
        async static Task FailedAsync(Form form,State state,string reason,int generation,int configuration,CancellationToken token) {
            await DropSocketAsync(form,state,token).ConfigureAwait(false);
            await UIAsync(form,()=>{
                state.Pending=true;state.Busy=false;
                var network=ObserveNetwork(state);
                if(!network.Known||!network.Online||network.Generation!=generation||
                   Volatile.Read(ref state.ConfigurationGeneration)!=configuration) {
                    ClearServerError(state);Status(form,"Mất kết nối");
                } else {state.ServerError=true;state.ServerStopped=true;Status(form,"Mất kết nối máy chủ in");}
            },token).ConfigureAwait(false);
            Log(reason+"; no automatic server retry.");
        }
        /// <summary>
        /// Checks run in priority order: missing shop code, unknown network, offline, server
        /// failure, then a current, registered and connected socket. Anything else reports as
        /// connecting.
        /// </summary>
        public static string GetConnectionStatus(Form form) {
            var state=Get(form);
            if(state.Started&&!state.HasShop)return "Chưa nhập mã shop";
            var network=ObserveNetwork(state);
            if(!network.Known)return "Đang kiểm tra kết nối…";
            if(!network.Online)return "Mất kết nối";
            if(state.ServerStopped||state.ServerError)return "Mất kết nối máy chủ in";
            if(state.Registered&&Connected(state.Socket)&&
               state.SocketConfigurationGeneration==Volatile.Read(ref state.ConfigurationGeneration))
                return "Đã kết nối";
            return "Đang kết nối…";
        }

        public static string GetNetworkStatus(Form form) {
            var state=Get(form);
            var network=ObserveNetwork(state);
            if(!network.Known)return "Mạng: Đang kiểm tra…";
            if(network.Online)return "Mạng: Có kết nối";
            // When offline, shows the seconds until the next probe. For example, 12.3 s remaining
            // rounds up to 13; an unset or past time falls back to the checking text.
            long ticks=Interlocked.Read(ref state.NextProbeUtcTicks);
            double remaining=ticks>0?Math.Max(0,Math.Ceiling((new DateTime(ticks,DateTimeKind.Utc)-DateTime.UtcNow).TotalSeconds)):0;
            return remaining>0?"Mạng: Mất kết nối · Kiểm tra sau "+remaining.ToString("0")+" giây":"Mạng: Đang kiểm tra…";
        }
        /// <summary>
        /// The next probe time is fixed before probing, so probe time comes out of the interval. A
        /// 3 s probe leaves a delay of about 27 s, never less than 1 ms.
        /// </summary>
        async static Task MonitorAsync(State state) {
            var token=state.Cancellation.Token;
            try {
                while(!token.IsCancellationRequested) {
                    var next=DateTime.UtcNow.AddMilliseconds(probeIntervalMs);
                    Interlocked.Exchange(ref state.NextProbeUtcTicks,next.Ticks);
                    bool observed=false;
                    try {observed=await ProbeAsync(token).ConfigureAwait(false);}
                    catch(OperationCanceledException){throw;}
                    catch(Exception ex){Log("Network probe failed: "+ex.GetBaseException().Message);}
                    token.ThrowIfCancellationRequested();
                    bool changed;
                    lock(state.Guard) {
                        // The first result always counts as a change because Known is false, so
                        // the generation reaches 1 on the first probe.
                        changed=!state.NetworkKnown||state.NetworkOnline!=observed;
                        state.NetworkOnline=observed;if(changed)state.NetworkGeneration++;
                        state.NetworkKnown=true;
                    }
                    if(changed)Log(observed?"Network monitor: online.":"Network monitor: offline.");
                    // Signals every cycle, even without a change, so the worker re-evaluates at
                    // least once per interval.
                    Signal(state);
                    int delay=(int)Math.Max(1,Math.Ceiling((next-DateTime.UtcNow).TotalMilliseconds));
                    await Task.Delay(delay,token).ConfigureAwait(false);
                }
            }
            catch(OperationCanceledException){}catch(Exception ex){Log("Network monitor stopped: "+ex);}
            finally{Log("Network monitor stopped.");}
        }
        async static Task RunAsync(Form form,State state) {
            var token=state.Cancellation.Token;
            try {
                // With -1 sentinels, the first online pass always counts as a change: the
                // generation is at least 1 and the configuration starts at 0.
                int lastGeneration=-1,lastConfiguration=-1;
                await UIAsync(form,()=>{state.Started=true;},token).ConfigureAwait(false);
                while(!token.IsCancellationRequested) {
                    // Without a shop code, the worker waits; the monitor's periodic signal makes
                    // it re-read the text box.
                    if(!await UIAsync(form,()=>{state.HasShop=!string.IsNullOrWhiteSpace(((Control)Field(form,"TextBox_ShopCode")).Text);return state.HasShop;},token).ConfigureAwait(false)){await state.Wake.WaitAsync(token).ConfigureAwait(false);continue;}
                    var network=ObserveNetwork(state);
                    if(!network.Known||!network.Online) {
                        // Offline: any socket is dropped and failure flags are cleared, so that
                        // recovery starts fresh once the network returns.
                        if(state.Socket!=null||state.Registered)await DropSocketAsync(form,state,token).ConfigureAwait(false);
                        await UIAsync(form,()=>{state.Pending=true;state.Busy=false;ClearServerError(state);Status(form,"Mất kết nối");},token).ConfigureAwait(false);
                        await state.Wake.WaitAsync(token).ConfigureAwait(false);
                        continue;
                    }
                    int generation=network.Generation;
                    int configuration=Volatile.Read(ref state.ConfigurationGeneration);
                    // A new network generation or configuration discards the current socket and
                    // re-arms Pending for a fresh attempt.
                    if(generation!=lastGeneration||configuration!=lastConfiguration) {
                        await DropSocketAsync(form,state,token).ConfigureAwait(false);
                        await UIAsync(form,()=>{
                            ClearServerError(state);
                            state.Pending=true;
                        },token).ConfigureAwait(false);
                        lastGeneration=generation;
                        lastConfiguration=configuration;
                    }
                    if(state.ServerStopped) {await state.Wake.WaitAsync(token).ConfigureAwait(false);continue;}
                    bool connected=state.Registered&&Connected(state.Socket);
                    // A registered socket that was lost while Pending was false is treated as a
                    // failure and is not retried.
                    if(!connected&&!state.Pending) {
                        await FailedAsync(form,state,"Socket disconnected while network is online",
                            generation,configuration,token).ConfigureAwait(false);
                        continue;
                    }
                    if(connected) {
                        await state.Wake.WaitAsync(token).ConfigureAwait(false);continue;
                    }
                    Exception error=null;
                    try {
                        if(!(state.Registered&&Connected(state.Socket))) {
                            // Pending is cleared before the attempt, so a later loss of this
                            // socket takes the failure path above.
                            await UIAsync(form,()=>{state.Pending=false;state.Busy=true;},token).ConfigureAwait(false);
                            bool success=await ReconnectAsync(form,state,generation,configuration,token).ConfigureAwait(false);
                            if(!success) {
                                await FailedAsync(form,state,"Shop registration not acknowledged",
                                    generation,configuration,token).ConfigureAwait(false);
                                continue;
                            }
                            Log("Socket and shop registration restored.");
                        }
                        await UIAsync(form,()=>{ClearServerError(state);state.Pending=false;state.Busy=false;Status(form,"Đã kết nối");},token).ConfigureAwait(false);
                    }
                    catch(OperationCanceledException){throw;}
                    catch(Exception failure){error=failure;}
                    if(error!=null) {
                        await FailedAsync(form,state,"Connection failed: "+error.GetBaseException().Message,
                            generation,configuration,token).ConfigureAwait(false);
                        continue;
                    }
                }
            }
            catch(OperationCanceledException){}catch(Exception ex){Log("Recovery worker stopped: "+ex);}
            finally {
                // Marks the state closed and cancels the token so the monitor stops too, then
                // disposes the socket directly, outside the UI thread.
                state.Closing=true;state.Busy=false;state.Registered=false;if(!state.Cancellation.IsCancellationRequested)state.Cancellation.Cancel();var socket=state.Socket;state.Socket=null;try{if(socket is IDisposable)((IDisposable)socket).Dispose();}catch(Exception){}Log("Recovery worker stopped; no further checks or reconnects.");
            }
        }
    }
}
