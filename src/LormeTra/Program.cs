/*
 * Runs MainForm on the STA main thread's message loop.
 */
using System;
using System.Windows.Forms;
namespace LormeTra {
 static class Program {
  [STAThread] static void Main(){Application.Run(new MainForm());}
 }
}
