/*
 * Persists connection preferences as JSON under LocalApplicationData and lists network adapters
 * with their MACs. Each Load and Save also recomputes a shared flag, which is false when the saved
 * MAC belongs to none of this machine's eligible adapters. IsPrinterSettingsAllowed reports that
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
namespace LormeTra {
 /// <summary>
 /// The workstation's identity kept on this machine: its saved preferences and its adapters.
 /// </summary>
 public static class OfflineIdentity {
  static volatile bool allowed=true;
  static string PreferencesFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToolPrintRsa","preferences.json");}}
  public static ConnectionPreferences Load(){
   // A missing file, or JSON of null, yields default preferences with no MAC, which counts as
   // allowed.
   var preferences=File.Exists(PreferencesFile)?JsonConvert.DeserializeObject<ConnectionPreferences>(File.ReadAllText(PreferencesFile)):null;
   preferences=preferences??new ConnectionPreferences();
   allowed=IsOwnMac(preferences.macAddress);
   return preferences;
  }
  public static void Save(ConnectionPreferences preferences){
   preferences.updatedUtcTicks=DateTime.UtcNow.Ticks;
   Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile));
   File.WriteAllText(PreferencesFile,JsonConvert.SerializeObject(preferences));
   allowed=IsOwnMac(preferences.macAddress);
  }
  public static List<Adapter> Adapters(){
   return NetworkInterface.GetAllNetworkInterfaces().Select(n=>{
    string mac=n.GetPhysicalAddress().ToString();
    // Interfaces without a physical address are never eligible, and being up plays no part in
    // eligibility.
    return new Adapter{Mac=mac,Up=n.OperationalStatus==OperationalStatus.Up,
     Eligible=mac.Length>0&&(n.NetworkInterfaceType==NetworkInterfaceType.Ethernet||n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211)};
   }).ToList();
  }
  static bool IsOwnMac(string mac){
   // Matching ignores case, so a saved "aabbccddeeff" matches an adapter reporting AABBCCDDEEFF.
   return string.IsNullOrEmpty(mac)||Adapters().Any(a=>a.Eligible&&string.Equals(a.Mac,mac,StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>False while the saved identity names a MAC that is not this machine's (a copied identity).</summary>
  public static bool IsPrinterSettingsAllowed(){return allowed;}
 }
}
