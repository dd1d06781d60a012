/*
 * On macOS only, sends hide, hide-others and unhide-all messages to the shared NSApplication
 * through the Objective-C runtime. It also forces the native menu bar to rebuild by emptying a
 * NativeMenu and putting its items back later on the UI thread. On any other system every method
 * returns without doing anything.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GeoConverterJP.Services;

/// <summary>
/// macOS だけの、アプリの非表示・他を隠す・すべてを表示の操作（NSApplication に直接送る）と、
/// アプリのメニューバーの作り直し。
/// </summary>
internal static class MacAppMenu
{
    private const string ObjC = "/usr/lib/libobjc.dylib";
    // 入れ戻しを待っているメニュー（同じメニューを二重に空けない）
    private static readonly HashSet<NativeMenu> Pending = [];

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// Used for messages with no argument, such as sharedApplication.
    /// </summary>
    [DllImport(ObjC)]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Used for the hide and unhide actions, which take a single sender argument that is passed as
    /// zero.
    /// </summary>
    [DllImport(ObjC)]
    private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg);

    public static void Hide() => Call("hide:");
    public static void HideOthers() => Call("hideOtherApplications:");
    public static void ShowAll() => Call("unhideAllApplications:");

    /// <summary>メニューの項目を一度空け、画面のスレッドの後回しで入れ戻して、メニューバーを作り直させる（その間に項目が入っていたら戻さない）。</summary>
    public static void RefreshMenuBar(NativeMenu? menu)
    {
        // Returns early for non-macOS, a null or empty menu, or a menu already waiting to be
        // refilled, in which case Add returns false.
        if (!OperatingSystem.IsMacOS() || menu is null || menu.Items.Count == 0 || !Pending.Add(menu))
            return;
        // The items are copied before Clear, because Clear empties the live collection.
        var items = new List<NativeMenuItemBase>(menu.Items);
        menu.Items.Clear();
        // Background priority lets the emptied menu be processed before the items return.
        Dispatcher.UIThread.Post(() =>
        {
            Pending.Remove(menu);
            // If items were added in the meantime, the saved ones are dropped instead of doubled.
            if (menu.Items.Count == 0)
                foreach (var item in items) menu.Items.Add(item);
        }, DispatcherPriority.Background);
    }

    private static void Call(string selector)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            // The message is sent only if the shared application is found; a missing library or
            // entry point is ignored silently.
            var app = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app != IntPtr.Zero)
                objc_msgSend(app, sel_registerName(selector), IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
