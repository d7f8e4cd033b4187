/*
 * Shows a macOS status-bar item whose menu is built from PetMenu rows, driving AppKit through the
 * Objective-C runtime by P/Invoke. Init creates the native item and sets the first menu. Clicks
 * come in through a native callback that only queues the row id; Update drains that queue on
 * Unity's loop and hands each id to PetMenu.Run. When PetMenu raises Changed, a dirty flag makes
 * the next Update rebuild the whole native menu. If the item cannot be shown, or setup throws,
 * _impl stays null and TrayShown is not set. OnDestroy and OnApplicationQuit remove the item from
 * the bar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace DordaRia.Desktop
{
    // The tray icon carries the shell's menu. A template image lets macOS tint
    // it for light and dark bars. Only the macOS status bar is supported.
    public sealed class Tray : MonoBehaviour
    {
        /// <summary>
        /// Ids of clicked leaf items: the native callback adds them and Update removes them. The
        /// concurrent queue lets the callback record a click without running PetMenu itself.
        /// </summary>
        readonly ConcurrentQueue<string> _clicks = new ConcurrentQueue<string>();
        PetMenu _menu;
        ITray _impl;
        /// <summary>
        /// Set by PetMenu.Changed, so any number of changes between two frames cause one rebuild.
        /// </summary>
        bool _dirty;

        public void Init(PetMenu menu, string tooltip)
        {
            _menu = menu;
            try
            {
                _impl = new MacTray(id => _clicks.Enqueue(id));
                if (_impl != null && _impl.Show(tooltip))
                {
                    // TrayShown and the Changed handler are set only after the native item exists,
                    // so a failed tray never rebuilds.
                    _menu.TrayShown = true;
                    _impl.SetRows(_menu.Build(true));
                    _menu.Changed += () => _dirty = true;
                    Debug.Log("[Pet] tray icon up");
                }
                else
                {
                    // On failure, Dispose takes off the bar an item that Show had already added
                    // before it returned false.
                    if (_impl != null) _impl.Dispose();
                    _impl = null;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Pet] tray icon failed: " + e.Message);
                _impl = null;
            }
        }

        void Update()
        {
            string id;
            // Each action runs in its own try, so one that throws stops neither the rest of the
            // queue nor the menu refresh below.
            while (_clicks.TryDequeue(out id))
            {
                try
                {
                    _menu.Run(id);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Pet] tray action failed: " + e.Message);
                }
            }
            if (_dirty && _impl != null)
            {
                // Cleared before the rebuild, so a rebuild that fails is not tried again until the
                // next Changed.
                _dirty = false;
                try
                {
                    _impl.SetRows(_menu.Build(true));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Pet] tray menu update failed: " + e.Message);
                }
            }
        }

        void OnDestroy()
        {
            if (_impl != null) _impl.Dispose();
            _impl = null;
        }

        void OnApplicationQuit()
        {
            // The item leaves the bar at quit; the later OnDestroy finds _impl null and does
            // nothing.
            OnDestroy();
        }

        interface ITray : IDisposable
        {
            bool Show(string tooltip);
            void SetRows(List<MenuRow> rows);
        }

        // One NSMenu for the whole tray. Every leaf item carries its index in
        // _ids as its tag, and all leaves share one action selector.
        sealed class MacTray : ITray
        {
            /// <summary>
            /// The Objective-C runtime library that every import below binds to.
            /// </summary>
            const string ObjC = "/usr/lib/libobjc.A.dylib";

            [DllImport(ObjC)] static extern IntPtr objc_getClass(string name);
            [DllImport(ObjC)] static extern IntPtr sel_registerName(string name);
            [DllImport(ObjC)] static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);
            [DllImport(ObjC)] static extern void objc_registerClassPair(IntPtr cls);
            [DllImport(ObjC)] [return: MarshalAs(UnmanagedType.I1)] static extern bool class_addMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);
            /// <summary>
            /// objc_msgSend is declared once per argument shape because each P/Invoke needs a fixed
            /// signature; SendD, SendL, SendB and SetSize pass a double, a long, a one-byte BOOL
            /// and a struct by value.
            /// </summary>
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s, IntPtr a);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s, IntPtr a, IntPtr b);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s, IntPtr a, IntPtr b, IntPtr c);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendD(IntPtr r, IntPtr s, double a);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendL(IntPtr r, IntPtr s, long a);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendB(IntPtr r, IntPtr s, byte a);
            /// <summary>
            /// Reads an integer return value, used for an item's tag.
            /// </summary>
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern long GetL(IntPtr r, IntPtr s);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern void SetSize(IntPtr r, IntPtr s, NSSize size);

            /// <summary>
            /// Two doubles in the layout of NSSize, passed to setSize:.
            /// </summary>
            struct NSSize { public double W; public double H; }
            delegate void MenuAction(IntPtr self, IntPtr cmd, IntPtr sender);
            /// <summary>
            /// A static reference keeps the delegate, whose function pointer is registered as the
            /// method body, from being garbage collected.
            /// </summary>
            static MenuAction _action;
            static IntPtr _targetClass;
            /// <summary>
            /// Static because the callback is static and has no instance; the most recently
            /// constructed MacTray decides where clicks go.
            /// </summary>
            static Action<string> _route;
            /// <summary>
            /// Maps a tag to a row id. Index 0 holds null, so an item with the default tag 0 maps
            /// to no row; each SetRows rebuilds the list.
            /// </summary>
            static readonly List<string> _ids = new List<string>();
            IntPtr _bar;
            IntPtr _item;
            /// <summary>
            /// An instance of the registered class; every leaf item sends petMenu: to it.
            /// </summary>
            IntPtr _target;

            static IntPtr Cls(string n) { return objc_getClass(n); }
            static IntPtr Sel(string n) { return sel_registerName(n); }

            static IntPtr Str(string s)
            {
                // The trailing NUL makes the UTF-8 buffer a C string for initWithUTF8String:.
                // NSString copies the bytes, so the buffer is freed right after; the string is
                // autoreleased, as the menu and its items keep their own copies.
                var bytes = Encoding.UTF8.GetBytes(s + "\0");
                var p = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    return Send(Send(Send(Cls("NSString"), Sel("alloc")), Sel("initWithUTF8String:"), p), Sel("autorelease"));
                }
                finally
                {
                    Marshal.FreeHGlobal(p);
                }
            }

            /// <summary>
            /// Lets ahead-of-time compiled players expose this static method as a native callback.
            /// </summary>
            [AOT.MonoPInvokeCallback(typeof(MenuAction))]
            static void OnMenu(IntPtr self, IntPtr cmd, IntPtr sender)
            {
                try
                {
                    // Any exception is discarded, so none travels back into the native caller.
                    var tag = (int)GetL(sender, Sel("tag"));
                    // A tag outside 1 to Count-1 is ignored.
                    if (tag > 0 && tag < _ids.Count && _route != null) _route(_ids[tag]);
                }
                catch (Exception)
                {
                }
            }

            public MacTray(Action<string> clicked)
            {
                _route = clicked;
            }

            // The template PNG from StreamingAssets, sized to 18 points.
            static IntPtr TemplateFromFile()
            {
                try
                {
                    // setSize: below makes the image draw at 18 by 18 points, whatever its pixel
                    // size.
                    var file = Path.Combine(Application.streamingAssetsPath, "trayTemplate@2x.png");
                    if (!File.Exists(file)) return IntPtr.Zero;
                    var image = Send(Send(Cls("NSImage"), Sel("alloc")), Sel("initWithContentsOfFile:"), Str(file));
                    if (image == IntPtr.Zero) return IntPtr.Zero;
                    SetSize(image, Sel("setSize:"), new NSSize { W = 18, H = 18 });
                    return image;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Pet] tray template: " + e.Message);
                    return IntPtr.Zero;
                }
            }

            public bool Show(string tooltip)
            {
                // The class is set up once per process. objc_getClass comes first because a class
                // name can be registered only once, for example when Show runs a second time.
                if (_targetClass == IntPtr.Zero)
                {
                    _action = OnMenu;
                    _targetClass = objc_getClass("GarlaNixTrayTarget");
                    if (_targetClass == IntPtr.Zero)
                    {
                        _targetClass = objc_allocateClassPair(Cls("NSObject"), "GarlaNixTrayTarget", IntPtr.Zero);
                        // "v@:@" types the method as returning void and taking self, _cmd and one
                        // object (the sender), which matches MenuAction.
                        class_addMethod(_targetClass, Sel("petMenu:"),
                            Marshal.GetFunctionPointerForDelegate(_action), "v@:@");
                        objc_registerClassPair(_targetClass);
                    }
                }
                _target = Send(Send(_targetClass, Sel("alloc")), Sel("init"));
                _bar = Send(Cls("NSStatusBar"), Sel("systemStatusBar"));
                _item = SendD(_bar, Sel("statusItemWithLength:"), -1.0); // variable length
                if (_item == IntPtr.Zero) return false;
                // statusItemWithLength: does not hand over ownership; the retain keeps the item
                // until Dispose releases it.
                Send(_item, Sel("retain"));
                var button = Send(_item, Sel("button"));
                // Returning false here leaves the item on the bar; Init then calls Dispose, which
                // removes it.
                if (button == IntPtr.Zero) return false;
                var image = TemplateFromFile();
                // Fallback order: the template file, then the "bird" system symbol with the
                // tooltip as its accessibility description, then the text title below.
                if (image == IntPtr.Zero) image = Send(Cls("NSImage"), Sel("imageWithSystemSymbolName:accessibilityDescription:"), Str("bird"), Str(tooltip));
                if (image != IntPtr.Zero)
                {
                    // Template mode is set on the symbol image as well, so both image sources are
                    // tinted the same way.
                    SendB(image, Sel("setTemplate:"), 1);
                    Send(button, Sel("setImage:"), image);
                }
                else
                {
                    Send(button, Sel("setTitle:"), Str("PIP"));
                }
                Send(button, Sel("setToolTip:"), Str(tooltip));
                return true;
            }

            public void SetRows(List<MenuRow> rows)
            {
                // Does nothing before Show has created the item or after Dispose.
                if (_item == IntPtr.Zero) return;
                _ids.Clear();
                _ids.Add(null); // tag 0 maps to no row
                // The status item keeps the menu, and a menu its items, so the references made
                // here are released and a replaced menu goes with its items.
                var menu = Menu(rows);
                Send(_item, Sel("setMenu:"), menu);
                Send(menu, Sel("release"));
            }

            IntPtr Menu(List<MenuRow> rows)
            {
                var menu = Send(Send(Cls("NSMenu"), Sel("alloc")), Sel("initWithTitle:"), Str("PIP"));
                // With autoenabling off, each item's setEnabled: decides whether it can be
                // clicked.
                SendB(menu, Sel("setAutoenablesItems:"), 0);
                foreach (var row in rows)
                {
                    if (row.Separator)
                    {
                        Send(menu, Sel("addItem:"), Send(Cls("NSMenuItem"), Sel("separatorItem")));
                        continue;
                    }
                    // A row with null Children is a clickable leaf. Any other row becomes a
                    // submenu with no action; an empty Children list gives an empty submenu.
                    var leaf = row.Children == null;
                    var item = Send(Send(Cls("NSMenuItem"), Sel("alloc")), Sel("initWithTitle:action:keyEquivalent:"),
                        Str(row.Label), leaf ? Sel("petMenu:") : IntPtr.Zero, Str(""));
                    if (leaf)
                    {
                        _ids.Add(row.Id);
                        Send(item, Sel("setTarget:"), _target);
                        // The tag is the id's index in _ids. Recursion shares the list, so tags
                        // count across submenus in build order: the first leaf gets 1, the next 2.
                        SendL(item, Sel("setTag:"), _ids.Count - 1);
                        // State 1 draws a checkmark and 0 draws none.
                        SendL(item, Sel("setState:"), row.Checked ? 1 : 0);
                        SendB(item, Sel("setEnabled:"), (byte)(row.Enabled ? 1 : 0));
                    }
                    else
                    {
                        var sub = Menu(row.Children);
                        Send(item, Sel("setSubmenu:"), sub);
                        // setSubmenu: keeps its own reference, so after this release the parent
                        // item is the submenu's only owner.
                        Send(sub, Sel("release"));
                    }
                    Send(menu, Sel("addItem:"), item);
                    Send(item, Sel("release"));
                }
                return menu;
            }

            public void Dispose()
            {
                // If Show stopped before creating the item, there is nothing to remove.
                if (_item != IntPtr.Zero && _bar != IntPtr.Zero)
                {
                    Send(_bar, Sel("removeStatusItem:"), _item);
                    Send(_item, Sel("release"));
                }
                // Cleared so that SetRows and a second Dispose do nothing.
                _item = IntPtr.Zero;
            }
        }
    }
}
