/*
 * Drives the KeyChoker program through reflection: a static constructor starts its Main on a
 * background STA thread, and each test instance waits for the program's menu to hold four items.
 * Tests then send key messages, check for zero or non-zero results, and click menu items.
 * WrittenOrder keeps Exit last on the shared program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Lanletia.Keyboard.Tests {

  /// <summary>
  /// Runs the tests in the order they are written: Main runs once, and Exit ends it.
  /// </summary>
  public sealed class WrittenOrder : ITestCaseOrderer {
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase {
      // Sorting by metadata token follows declaration order, which puts Choke, Toggle and Exit in
      // the order written.
      return testCases.OrderBy(c => c.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }
  }

  [TestCaseOrderer("Lanletia.Keyboard.Tests.WrittenOrder", "KeyChoker.Tests")]
  public sealed class KeyChokerTests {
    static Type _program = Type.GetType("Lanletia.Keyboard.KeyChoker, KeyChoker");
    static ContextMenu _menu;
    static Thread _main = new Thread(() => {
      // _menu is read once, before Main runs, so it is non-null only if KeyChoker sets that field
      // first.
      _menu = (ContextMenu)_program.GetField("_menu", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
      _program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
    }) { IsBackground = true };

    [DllImport("user32.dll")]
    static extern int SendKey(int message, int vkCode);

    static KeyChokerTests() {
      // Windows Forms needs a single-threaded apartment for its message loop.
      _main.SetApartmentState(ApartmentState.STA);
      _main.Start();
    }

    public KeyChokerTests() {
      // Waits at most 10000 ms.
      SpinWait.SpinUntil(() => _menu != null && _menu.MenuItems.Count == 4, 10000);
    }

    [Fact]
    public void Choke() {
      Assert.NotEqual(0, SendKey(0x100, 0x14));
      Assert.NotEqual(0, SendKey(0x101, 0x14));
      Assert.NotEqual(0, SendKey(0x100, 0x2d));
      Assert.NotEqual(0, SendKey(0x101, 0x2d));
      Assert.Equal(0, SendKey(0x100, 0x41));
      Assert.Equal(0, SendKey(0x104, 0x14));
    }

    [Fact]
    public void Toggle() {
      // Clicking the first item twice restores the starting state. In between, only key code 0x14
      // changes its result.
      _menu.MenuItems[0].PerformClick();
      Assert.Equal(0, SendKey(0x100, 0x14));
      Assert.NotEqual(0, SendKey(0x100, 0x2d));
      _menu.MenuItems[0].PerformClick();
      Assert.NotEqual(0, SendKey(0x100, 0x14));
    }

    [Fact]
    public void Exit() {
      _menu.MenuItems[3].PerformClick();
      // The fourth item should end Main, letting the thread finish.
      Assert.True(_main.Join(5000));
      Assert.Equal(0, SendKey(0x100, 0x2d));
    }
  }
}
