using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeTra;
using RsaStartupFix;
using Xunit;
namespace LormeTra.Tests {
 /// <summary>The print server stand-in on the tests' ServerUrl port, knowing S01 and S02; its printed lines in Lines.</summary>
 public sealed class PrintServer:IDisposable {
  public readonly ConcurrentQueue<string> Lines=new ConcurrentQueue<string>();
  Process process;
  public PrintServer(){
   // Gives each fixture a fresh temporary folder; on Unix LocalApplicationData follows
   // XDG_DATA_HOME, so preferences and logs land there.
   Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(Path.GetTempPath(),"lormetra-tests-"+Guid.NewGuid().ToString("N")));
   // The short probe interval and connection timeout keep waits within the tests' deadlines. The
   // eight-second registration timeout sits above the refusal test's five-second limit, which lets
   // that test tell an acknowledged refusal from a timeout.
   ProgramTests.SetRepair("probeIntervalMs",300);ProgramTests.SetRepair("connectionTimeoutMs",5000);ProgramTests.SetRepair("registrationTimeoutMs",8000);
   Start();
  }
  public void Start(){
   // Walks up from the build output until it finds a folder holding stubs, which also becomes the
   // server's working directory.
   string root=AppDomain.CurrentDomain.BaseDirectory;
   while(!Directory.Exists(Path.Combine(root,"stubs")))root=Path.GetDirectoryName(root);
   var ready=new ManualResetEventSlim();
   process=new Process{StartInfo=new ProcessStartInfo("node","stubs/print-server/server.js --port 3123 S01 S02"){WorkingDirectory=root,UseShellExecute=false,RedirectStandardOutput=true}};
   process.OutputDataReceived+=(_,e)=>{if(e.Data==null)return;Lines.Enqueue(e.Data);ready.Set();};
   process.Start();process.BeginOutputReadLine();
   Assert.True(ready.Wait(10000),"print server stand-in did not start");
  }
  /// <summary>
  /// Stop and Start can alternate on one fixture, as the lost-server test does to drop and revive
  /// the server.
  /// </summary>
  public void Stop(){process.Kill();process.WaitForExit();}
  public void Dispose(){Stop();}
 }

 public class ProgramTests:IClassFixture<PrintServer> {
  readonly PrintServer server;
  public ProgramTests(PrintServer server){this.server=server;}
  /// <summary>
  /// Writes a private static field of ConnectionRepair; the change lasts for every later test in
  /// the run.
  /// </summary>
  internal static void SetRepair(string name,object value){typeof(ConnectionRepair).GetField(name,BindingFlags.Static|BindingFlags.NonPublic).SetValue(null,value);}
  static T Field<T>(Form form,string name){return (T)typeof(MainForm).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(form);}
  static T OnUi<T>(Form form,Func<T> action){return (T)form.Invoke(action);}
  /// <summary>
  /// The trailing space keeps shop S01 from also matching a line for S010.
  /// </summary>
  int Registrations(string shop){return server.Lines.Count(l=>l.StartsWith("register shop="+shop+" "));}

  /// <summary>Runs the program's main form on its own UI thread, as Program.Main does, with no saved preferences; Shown, since Mono raises Load before the handle's thread is set.</summary>
  static MainForm Open(string shopCode){
   string preferences=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToolPrintRsa","preferences.json");
   if(File.Exists(preferences))File.Delete(preferences);
   MainForm form=null;var shown=new ManualResetEventSlim();
   var thread=new Thread(()=>{form=new MainForm();form.Shown+=(_,__)=>shown.Set();Application.Run(form);});
   thread.SetApartmentState(ApartmentState.STA);thread.Start();
   Assert.True(shown.Wait(10000));
   if(shopCode!=null)Connect(form,shopCode);
   return form;
  }
  static void Connect(MainForm form,string shopCode){
   OnUi(form,()=>{Field<TextBox>(form,"TextBox_ShopCode").Text=shopCode;Field<Button>(form,"btn_Connect").PerformClick();return 0;});
  }
  static void Close(Form form){OnUi(form,()=>{form.Close();return 0;});}
  static void WaitFor(Form form,string status){
   var deadline=DateTime.UtcNow.AddSeconds(15);
   // Both must match: the label lags by up to one timer tick, while ConnectionRepair answers
   // directly. Gives up after 15 seconds, polling every 100 ms.
   while(OnUi(form,()=>Field<Label>(form,"lbl_Status").Text)!=status||ConnectionRepair.GetConnectionStatus(form)!=status){
    Assert.True(DateTime.UtcNow<deadline,"status stayed \""+OnUi(form,()=>Field<Label>(form,"lbl_Status").Text)+"\", expected \""+status+"\"");
    Thread.Sleep(100);
   }
  }

  [Fact] public void KnownShopRegistersAndConnects(){
   var form=Open("S01");
   try{
    WaitFor(form,"Đã kết nối");
    string mac=OnUi(form,()=>(string)Field<ComboBox>(form,"ComboBox_Adapter").SelectedItem);
    Assert.Contains("register shop=S01 mac="+mac+" status=200",server.Lines);
   }finally{Close(form);}
  }

  [Fact] public void RefusedRegistrationIsNotRetried(){
   var watch=Stopwatch.StartNew();
   var form=Open("S99");
   try{
    WaitFor(form,"Mất kết nối máy chủ in");
    // Five seconds is under the eight-second registration timeout, so the status must come from
    // the refusal itself.
    Assert.True(watch.ElapsedMilliseconds<5000,"refusal waited for the registration timeout");
    // About five 300 ms probe intervals pass here, and a count still at one shows that none of
    // them re-registered.
    Thread.Sleep(1500);
    Assert.Equal(1,Registrations("S99"));
    Assert.Equal("Mất kết nối máy chủ in",ConnectionRepair.GetConnectionStatus(form));
   }finally{Close(form);}
  }

  [Fact] public void LostServerIsNotRetriedUntilRestart(){
   var form=Open("S01");
   try{
    WaitFor(form,"Đã kết nối");
    int before=Registrations("S01");
    server.Stop();
    WaitFor(form,"Mất kết nối máy chủ in");
    server.Start();
    // The server is back, yet after a second the status must still show the lost server. Only the
    // explicit Restart below reconnects, adding exactly one registration.
    Thread.Sleep(1000);
    Assert.Equal("Mất kết nối máy chủ in",ConnectionRepair.GetConnectionStatus(form));
    OnUi(form,()=>{ConnectionRepair.Restart(form);return 0;});
    WaitFor(form,"Đã kết nối");
    Assert.Equal(before+1,Registrations("S01"));
   }finally{Close(form);}
  }

  [Fact] public void NetworkMonitorShowsOfflineAndReconnectsWhenOnline(){
   var real=typeof(ConnectionRepair).GetField("probe",BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);
   bool online=true;
   // Replaces the network probe with one that reads a flag the test flips, using Volatile because
   // the probe may run off the test thread. The real probe is restored in finally.
   SetRepair("probe",(Func<CancellationToken,Task<bool>>)(_=>Task.FromResult(Volatile.Read(ref online))));
   var form=Open("S01");
   try{
    WaitFor(form,"Đã kết nối");
    Volatile.Write(ref online,false);
    WaitFor(form,"Mất kết nối");
    Assert.StartsWith("Mạng: Mất kết nối · Kiểm tra sau ",ConnectionRepair.GetNetworkStatus(form));
    Volatile.Write(ref online,true);
    WaitFor(form,"Đã kết nối");
   }finally{Close(form);SetRepair("probe",real);}
  }

  [Fact] public void NothingConnectsWithoutShopCode(){
   int before=server.Lines.Count;
   var form=Open(null);
   try{
    WaitFor(form,"Chưa nhập mã shop");
    Thread.Sleep(1000);
    Assert.Equal(before,server.Lines.Count);
   }finally{Close(form);}
  }

  [Fact] public void ChangedShopCodeIsSavedAndRegisteredAnew(){
   var form=Open("S01");
   try{
    WaitFor(form,"Đã kết nối");
    Connect(form,"S02");
    WaitFor(form,"Đã kết nối");
    Assert.Equal(1,Registrations("S02"));
    Assert.Equal("S02",OfflineIdentity.Load().shopCode);
   }finally{Close(form);}
  }

  [Fact] public void AcknowledgementCountsOnlyForTheCurrentSocket(){
   var form=Open("S01");
   try{
    WaitFor(form,"Đã kết nối");
    object socket=OnUi(form,()=>Field<object>(form,"socket"));
    // An object that is not the form's current socket is refused, while the real socket with
    // status 200 is accepted.
    Assert.False(ConnectionRepair.Acknowledge(form,new object(),200));
    Assert.True(ConnectionRepair.Acknowledge(form,socket,200));
    ConnectionRepair.Registered(form);
    Assert.Equal("Đã kết nối",ConnectionRepair.GetConnectionStatus(form));
    // A 404 on the current socket is not accepted and drives the status to the lost-server text.
    Assert.False(ConnectionRepair.Acknowledge(form,socket,404));
    WaitFor(form,"Mất kết nối máy chủ in");
   }finally{Close(form);}
  }

  [Fact] public void PreferencesKeepIdentityAndForeignMacLocksSettings(){
   string own=OfflineIdentity.Adapters().First(a=>a.Eligible).Mac;
   OfflineIdentity.Save(new ConnectionPreferences{shopCode="S01",macAddress="AABBCCDDEEFF"});
   var loaded=OfflineIdentity.Load();
   Assert.Equal("S01",loaded.shopCode);Assert.Equal("AABBCCDDEEFF",loaded.macAddress);Assert.True(loaded.updatedUtcTicks>0);
   // A MAC on none of this machine's eligible adapters locks settings; the own MAC or no MAC
   // unlocks them.
   Assert.False(OfflineIdentity.IsPrinterSettingsAllowed());
   OfflineIdentity.Save(new ConnectionPreferences{shopCode="S01",macAddress=own});
   Assert.True(OfflineIdentity.IsPrinterSettingsAllowed());
   OfflineIdentity.Save(new ConnectionPreferences{shopCode="S01"});
   Assert.True(OfflineIdentity.IsPrinterSettingsAllowed());
  }

  [Fact] public void MouseGateSwallowsClicksOnlyWhileSettingsAreLocked(){
   var form=Open(null);
   var filterField=typeof(MouseGate).GetField("activeFilter",BindingFlags.Static|BindingFlags.NonPublic);
   Func<int,bool> send=code=>OnUi(form,()=>{
    // Calls the installed filter directly; a true result from PreFilterMessage means the message
    // is swallowed.
    var message=Message.Create(form.Handle,code,IntPtr.Zero,IntPtr.Zero);
    return ((IMessageFilter)filterField.GetValue(null)).PreFilterMessage(ref message);
   });
   bool removed=false;
   // This handler is added after the gate's FormClosed handler from Load, so it sees the filter
   // after the gate is disposed.
   form.FormClosed+=(_,__)=>removed=filterField.GetValue(null)==null;
   try{
    OfflineIdentity.Save(new ConnectionPreferences{macAddress="AABBCCDDEEFF"});
    // While locked, a left-button-down message (0x0201) is swallowed but a key-down (0x0100)
    // passes. After unlocking, clicks pass too.
    Assert.True(send(0x0201));
    Assert.False(send(0x0100));
    OfflineIdentity.Save(new ConnectionPreferences());
    Assert.False(send(0x0201));
   }finally{Close(form);}
   Assert.True(removed);
  }

  [Fact] public void LogGetsTheDaysLines(){
   string log=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToolPrintRsa","Logs","startup-"+DateTime.Now.ToString("yyyyMMdd")+".log");
   if(File.Exists(log))File.Delete(log);
   var form=Open(null);
   WaitFor(form,"Chưa nhập mã shop");
   Close(form);
   // The stop line may be written after Close returns, so the test waits up to five seconds for
   // it.
   var deadline=DateTime.UtcNow.AddSeconds(5);
   while(!File.ReadAllText(log).Contains("Recovery worker stopped; no further checks or reconnects.")&&DateTime.UtcNow<deadline)Thread.Sleep(100);
   string text=File.ReadAllText(log);
   Assert.Contains("Recovery: independent 30-second network monitor",text);
   Assert.Contains("Network monitor: online.",text);
   Assert.Contains("Recovery worker stopped; no further checks or reconnects.",text);
  }
 }
}
