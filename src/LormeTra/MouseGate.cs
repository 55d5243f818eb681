/*
 * Blocks mouse actions aimed at registered forms on the calling thread whenever
 * OfflineIdentity.IsPrinterSettingsAllowed() returns false. Install creates one Filter per thread,
 * which sets a native mouse hook for that thread and joins the Application message filter chain,
 * then adds the form to Roots. Disposing the returned Registration removes the form, and removing
 * the last one unhooks and drops the filter. Both paths match the target window against Roots,
 * release mouse capture held by a matched window, and swallow the action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace LormeTra {
 public static class MouseGate {
  /// <summary>
  /// ThreadStatic gives each thread its own filter and hook, and Dispose clears this field only on
  /// the thread that calls it.
  /// </summary>
  [ThreadStatic] static Filter activeFilter;
  [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window,uint flags);
  [DllImport("user32.dll")] static extern IntPtr GetCapture();
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("user32.dll",SetLastError=true)] static extern IntPtr SetWindowsHookEx(int type,MouseHook callback,IntPtr module,uint thread);
  [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook,int code,IntPtr message,IntPtr data);
  [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
  delegate IntPtr MouseHook(int code,IntPtr message,IntPtr data);
  struct MouseData {public int X,Y;public IntPtr Window;public uint HitTest;public UIntPtr Extra;}
  public static IDisposable Install(Form form){
   if(activeFilter==null){
    activeFilter=new Filter();
    Application.AddMessageFilter(activeFilter);
   }
   // Roots is a list, so installing the same form twice adds two entries, and the form stays gated
   // until both registrations are disposed.
   activeFilter.Roots.Add(form);
   return new Registration(activeFilter,form);
  }
  sealed class Registration:IDisposable {
   Filter filter;
   readonly Form form;
   public Registration(Filter target,Form root){filter=target;form=root;}
   public void Dispose(){
    // Because filter is set to null afterwards, a second Dispose call does nothing.
    if(filter==null)return;
    filter.Roots.Remove(form);
    if(filter.Roots.Count==0){
     filter.Stop();
     Application.RemoveMessageFilter(filter);
     activeFilter=null;
    }
    filter=null;
   }
  }
  sealed class Filter:IMessageFilter {
   readonly MouseHook callback;
   IntPtr hook;
   public readonly List<Form> Roots=new List<Form>();
   public Filter(){
    // Holding the delegate in a field keeps it reachable for as long as the native hook may call
    // it.
    callback=NativeMouse;
    hook=SetWindowsHookEx(7,callback,IntPtr.Zero,GetCurrentThreadId());
    if(hook==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
   }
   public void Stop(){
    if(hook!=IntPtr.Zero){UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}
   }
   IntPtr NativeMouse(int code,IntPtr message,IntPtr data){
    if(code>=0&&IsAction((int)message.ToInt64())&&!OfflineIdentity.IsPrinterSettingsAllowed()){
     MouseData e=(MouseData)Marshal.PtrToStructure(data,typeof(MouseData));
     if(IsOurWindow(e.Window)){
      IntPtr captured=GetCapture();
      if(captured!=IntPtr.Zero&&IsOurWindow(captured))ReleaseCapture();
      // A nonzero return from the hook stops the message from being passed on, so the window never
      // sees the action.
      return new IntPtr(1);
     }
    }
    return CallNextHookEx(hook,code,message,data);
   }
   static bool IsAction(int code){
    return(code>=0x0201&&code<=0x020E)||(code>=0xA1&&code<=0xAD)||code==0x7B;
   }
   bool IsOurWindow(IntPtr handle){
    if(handle==IntPtr.Zero)return false;
    Control owned=Control.FromChildHandle(handle);
    Form form=owned==null?null:owned.FindForm();
    foreach(Form root in Roots){
     if(root.IsDisposed)continue;
     if(ReferenceEquals(form,root))return true;
     // This also matches windows that no Control wraps but whose root ancestor is a registered
     // form.
     if(root.IsHandleCreated&&GetAncestor(handle,2u)==root.Handle)return true;
    }
    return false;
   }
   public bool PreFilterMessage(ref Message message){
    if(OfflineIdentity.IsPrinterSettingsAllowed())return false;
    int code=message.Msg;
    // A 0x7B message whose LParam is -1 is not counted as an action here, while NativeMouse has no
    // such check.
    bool action=IsAction(code)&&(code!=0x7B||message.LParam!=new IntPtr(-1));
    bool release=code==0x101||code==0x105;
    if(!action&&!release)return false;
    if(!IsOurWindow(message.HWnd))return false;
    IntPtr captured=GetCapture();
    if(captured!=IntPtr.Zero&&IsOurWindow(captured))ReleaseCapture();
    // Release codes only drop capture and still reach the window, because action is false for
    // them.
    return action;
   }
  }
 }
}
