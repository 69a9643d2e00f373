/*
 * Runs a tray program that installs a system-wide low-level keyboard hook and swallows plain
 * key-down and key-up messages for Caps Lock and Insert while their menu items are checked. Main
 * installs the hook, builds the menu and icon, then pumps messages; the hook callback reads the
 * items' Checked state on each key. Exit ends the loop, and the finally block unhooks and
 * disposes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

namespace Lanletia.Keyboard {

  struct KBDLLHOOKSTRUCT {
    internal int vkCode;
    int scanCode;
    int flags;
    int time;
    int dwExtraInfo;
  }

  internal sealed class KeyChoker {
    static IntPtr _hook = IntPtr.Zero;
    static ContextMenu _menu = new ContextMenu();
    static NotifyIcon _icon = new NotifyIcon();
    /// <summary>
    /// Held in a static field so the delegate stays reachable while native code calls it.
    /// </summary>
    static KeyboardHookEventHandler _proc = new KeyboardHookEventHandler(Key);

    [DllImport("user32.dll")]
    static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHookEventHandler lpfn, IntPtr hInstance, int dwThreadId);

    [DllImport("user32.dll")]
    static extern int UnhookWindowsHookEx(IntPtr hHook);

    [DllImport("user32.dll")]
    static extern int CallNextHookEx(IntPtr hHook, int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam);

    delegate int KeyboardHookEventHandler(int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam);

    [STAThread]
    static void Main()
    {
      try {
        // Thread id 0 makes the hook global rather than tied to one thread.
        _hook = SetWindowsHookEx(13, _proc, Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().GetModules()[0]), 0);
        // IsChoked reads items 0 and 1 by index, so this order must be kept.
        _menu.MenuItems.AddRange(new MenuItem[] {
          new MenuItem("Caps Lock", Click) { Checked = true },
          new MenuItem("Insert", Click)    { Checked = true },
          new MenuItem("-"),
          new MenuItem("Exit", Exit)       { DefaultItem = true }});
        _icon.DoubleClick += Exit;
        _icon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanletia.Keyboard.App.ico"), 16, 16);
        _icon.Text = "Lanletia Key Choker";
        _icon.Visible = true;
        _icon.ContextMenu = _menu;
        // This message loop is what lets the low-level hook callback run.
        Application.Run();
      }
      finally {
        try { UnhookWindowsHookEx(_hook); } catch {}
        try { _icon.Dispose();            } catch {}
        try { _menu.Dispose();            } catch {}
      }
    }

    static bool IsChoked(int vkCode) {
      switch (vkCode) {
        case (int)Keys.CapsLock: return _menu.MenuItems[0].Checked;
        case (int)Keys.Insert:   return _menu.MenuItems[1].Checked;
        default:   return false;
      }
    }

    // WH_KEYBOARD_LL
    static int Key(int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam) {
      if ((wParam.ToInt32() == 0x100 || wParam.ToInt32() == 0x101) && IsChoked(lParam.vkCode)) {
        // A nonzero return stops the key reaching later hooks and applications.
        return 1;
      }
      return CallNextHookEx(_hook, nCode, wParam, ref lParam);
    }

    static void Click(object sender, EventArgs e) {
      ((MenuItem)sender).Checked = !((MenuItem)sender).Checked;
    }

    static void Exit(object sender, EventArgs e) {
      Application.Exit();
    }
  }
}
