/*
 * Collects a shop code and an adapter MAC, saves them through OfflineIdentity and leaves
 * connecting, restarting and status text to ConnectionRepair. On load it restores saved
 * preferences, installs MouseGate until the form closes and starts connecting. A one-second timer
 * then refreshes both status labels. ConfigSocket builds each Socket.IO client without connecting
 * it.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RsaStartupFix;
using SocketIOClient;
namespace LormeTra {
 /// <summary>
 /// The main window; ConnectionRepair reaches TextBox_ShopCode, lbl_Status, socket and ConfigSocket() by reflection.
 /// </summary>
 public class MainForm:Form {
  TextBox TextBox_ShopCode=new TextBox{Location=new Point(110,12),Width=200};
  ComboBox ComboBox_Adapter=new ComboBox{Location=new Point(110,42),Width=200,DropDownStyle=ComboBoxStyle.DropDownList};
  Button btn_Connect=new Button{Text="Kết nối",Location=new Point(110,72),Width=100};
  Label lbl_Status=new Label{Location=new Point(12,108),Width=400};
  Label lbl_Network=new Label{Location=new Point(12,134),Width=400};
  Timer timer_Status=new Timer{Interval=1000};
  SocketIO socket;
  public MainForm(){
   Text="LormeTra";ClientSize=new Size(430,165);
   Controls.AddRange(new Control[]{new Label{Text="Mã shop",Location=new Point(12,15)},TextBox_ShopCode,
    new Label{Text="Card mạng",Location=new Point(12,45)},ComboBox_Adapter,btn_Connect,lbl_Status,lbl_Network});
   btn_Connect.Click+=(_,__)=>{
    OfflineIdentity.Save(new ConnectionPreferences{shopCode=TextBox_ShopCode.Text.Trim(),macAddress=ComboBox_Adapter.SelectedItem as string});
    ConnectionRepair.Restart(this);
   };
   timer_Status.Tick+=(_,__)=>{lbl_Status.Text=ConnectionRepair.GetConnectionStatus(this);lbl_Network.Text=ConnectionRepair.GetNetworkStatus(this);};
   Load+=(_,__)=>{
    var preferences=OfflineIdentity.Load();
    TextBox_ShopCode.Text=preferences.shopCode;
    ComboBox_Adapter.Items.AddRange(OfflineIdentity.Adapters().Where(a=>a.Eligible).Select(a=>(object)a.Mac).ToArray());
    ComboBox_Adapter.SelectedItem=preferences.macAddress;
    // A saved MAC that is missing or not among the eligible adapters leaves no selection, so the
    // first listed adapter is chosen instead.
    if(ComboBox_Adapter.SelectedIndex<0&&ComboBox_Adapter.Items.Count>0)ComboBox_Adapter.SelectedIndex=0;
    var gate=MouseGate.Install(this);FormClosed+=(a,b)=>gate.Dispose();
    ConnectionRepair.Connect(this);timer_Status.Start();
   };
  }
  void ConfigSocket(){
   var current=new SocketIO(new Uri(ConfigurationManager.AppSettings["ServerUrl"]));
   // Shop code and MAC are captured now, so edits after this call do not change what this socket
   // registers.
   string shopCode=TextBox_ShopCode.Text.Trim(),mac=ComboBox_Adapter.SelectedItem as string;
   // The current socket is passed with the ack so that an acknowledgement from a replaced socket
   // can be told apart.
   current.OnConnected+=(_,__)=>current.EmitAsync("register",new object[]{shopCode,mac},
    ack=>{ConnectionRepair.Acknowledge(this,current,ack.GetValue<RegistrationAck>(0).status);return Task.CompletedTask;});
   socket=current;
  }
 }
}
