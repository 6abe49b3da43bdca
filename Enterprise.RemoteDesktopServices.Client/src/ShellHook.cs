/*
 * Makes the windows of a remote application session accept dropped files. Initialize walks every
 * top-level window of the session window class. It installs a shell hook once per owning thread,
 * and registers a drop target directly unless IsCitrix is set. ShellProc then handles shell events
 * from those threads. A window not yet known gets a DropTarget, is added to KeepAlive and is
 * recorded in hookedDropTargets. A destroyed window is revoked and removed again. ShellProc passes
 * every event on through CallNextHookEx and casts its result with unchecked, so a 64-bit value is
 * cut to int instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TalmeRo.Interop;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// Supports Shell Hook related scenarios
    /// https://learn.microsoft.com/en-us/windows/win32/shell/hooks
    /// </summary>
    public static class ShellHook
    {
         private const string RdsClassName = "RAIL_WINDOW";
         private const string CitrixClassName = "Transparent Windows Client";
        /// <summary>
        /// Hook type passed to SetWindowsHookEx to receive shell events.
        /// </summary>
        const int WH_SHELL = 10;

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string lclassName, string windowTitle);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        /// <summary>
        /// Keyed by the window handle as it arrives in wParam. Repeated events for a known window
        /// only check its caption instead of registering again, and the destroy event gets the
        /// target to log and drop.
        /// </summary>
        static readonly ConcurrentDictionary<UIntPtr, DropTarget> hookedDropTargets = new ConcurrentDictionary<UIntPtr, DropTarget>();
        /// <summary>
        /// Kept in a static field so the delegate is not garbage-collected while native code still
        /// holds the function pointer made from it.
        /// </summary>
        static readonly HookProc ShellProcDelegate = new HookProc(ShellProc);

        /// <summary>
        /// Defines the signature of hook call back function.
        /// </summary>
        /// <param name="nCode">
        /// A code the hook procedure uses to determine how to process
        /// the message. If nCode is less than zero, the hook procedure
        /// must pass the message to the <see cref="CallNextHookEx"/>
        /// function without further processing and should return the
        /// value returned by CallNextHookEx.
        /// </param>
        /// <param name="wParam">
        /// Additional information about the message. The exact meaning
        /// depends on the value of the <paramref name="nCode" /> parameter.
        /// Shell information for this window.
        /// </param>
        /// <param name="lParam">
        /// Additional information about the message. The exact meaning depends
        /// on the value of the nCode parameter. This parameter is not used in
        /// the <see cref="ShellProc"/> callback.
        /// </param>
        /// <returns>
        /// This callback should return zero.
        /// </returns>
        public delegate int HookProc(int nCode, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Called when need to initialize the hook in Shell.
        /// </summary>
        public static void Initialize()
        {
            // Register Shell Hook
            // https://learn.microsoft.com/en-us/windows/win32/shell/hooks
            // This is used to hook the TaskBar to implement drag-drop feature (so that it can take effect even when the RDS is minimized).
            // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setwindowshookexw
            UserNotification.WriteLog(nameof(ShellHook), "Register Drag-Drop");

            // Starting after IntPtr.Zero makes FindWindowEx begin at the first matching top-level
            // window.
            HookAllRailWindowsAfter(IntPtr.Zero);
        }

        internal static bool IsCitrix => ClientExtensions.IsCitrix;

        /// <summary>
        /// Read fresh on every access from ClientExtensions.IsCitrix, and decides which window
        /// class HookAllRailWindowsAfter searches for.
        /// </summary>
        internal static string ClassName => IsCitrix ? CitrixClassName : RdsClassName;

        /// <summary>
        /// Thread ids that already have the shell hook, so a thread that owns several session
        /// windows is hooked only once.
        /// </summary>
        static readonly HashSet<int> hookedThreads = new HashSet<int>();

        /// <summary>
        /// Finds the next top-level window of ClassName after handle, sets it up, then recurses
        /// from it. The walk ends when FindWindowEx returns zero. Example: with windows A and B,
        /// the calls go after Zero to A, after A to B, and after B find nothing, so the recursion
        /// depth is the number of matching windows.
        /// </summary>
        static void HookAllRailWindowsAfter(IntPtr handle)
        {
            handle = FindWindowEx(IntPtr.Zero, handle, ClassName, null);
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Only the thread id is needed, so no process id buffer is passed. The checked cast
            // makes an id above int.MaxValue throw OverflowException instead of becoming a
            // negative thread id.
            int tid = checked((int)GetWindowThreadProcessId(handle, IntPtr.Zero));
            if (!hookedThreads.Contains(tid))
            {
                // A hook with no module handle and a given thread id is thread-specific: it
                // receives shell events only from that thread.
                ShellHook.SetWindowsHookEx(WH_SHELL, ShellProcDelegate, IntPtr.Zero, tid);
                UserNotification.WriteLog(nameof(ShellHook), $"Thread Hooked: {tid}");
                hookedThreads.Add(tid);
            }

            if (!IsCitrix)
            {
                // Windows found here get a DropTarget but are not added to hookedDropTargets, so
                // the first shell event for one of them takes the unknown-window path in
                // ShellProc.
                COM.RegisterDragDropEx(UnsafeNativeMethods.Convert(handle), new DropTarget(UnsafeNativeMethods.Convert(handle)));
                UserNotification.WriteLog(nameof(ShellHook), $"Handle Registered: {handle}");
            }

            HookAllRailWindowsAfter(handle);
        }

        /// <summary>
        /// Called when receives callbacks from shell. We use it to hook new created windows.
        /// </summary>
        public static int ShellProc(int nCode, UIntPtr wParam, IntPtr lParam)
        {
            // Register something after RDS started
            // https://docs.microsoft.com/en-us/windows/win32/shell/integrate-shell-hooks#defining-the-hook-callback-function
            // NOTE, this hook will also be called when RDS is in stating process, esp. Splash screen.

            // wParam will be the window handle /according to http://pinvoke.net/default.aspx/user32.setwindowshookex/

            switch (nCode)
            {
                case HookCodes.HSHELL_WINDOWCREATED:
                case HookCodes.HSHELL_WINDOWACTIVATED:
                case HookCodes.HSHELL_REDRAW:
                // It occurs when display resolution or screen DPI has been changed, also when screen orientation has been changed.
                case HookCodes.HSHELL_MONITORCHANGED:
                    // Known windows are never registered twice; only a caption change since the
                    // last check is logged.
                    if (hookedDropTargets.TryGetValue(wParam, out DropTarget target))
                    {
                        // It's a known window

                        if (target.CheckIfCaptionIsChanged(out var targetWindowCaption, out var targetWindowCaptionFromLastTime))
                        {
                            UserNotification.WriteLog(nameof(ShellHook), $"Shell caption changes on {HookCodes.GetName(nCode)}: [{wParam}] - [{targetWindowCaption}] ( FROM [{targetWindowCaptionFromLastTime}] )");
                        }
                    }
                    else
                    {
                        try
                        {
                            if (IsKnownInvalidHandle())
                            {
                                // Skip known invalid handle
                                UserNotification.WriteLog(nameof(ShellHook), $"Skipping registering DropTarget on {HookCodes.GetName(nCode)}: [{wParam}]");
                                break;
                            }

                            // It is the first time for APP to handle this window
                            System.Windows.Forms.Application.OleRequired();
                            // OLE has just been made ready on this thread, which RegisterDragDrop
                            // needs.
                            DropTarget newTarget = new DropTarget(wParam);

                            // Register the drap-drop target
                            // https://docs.microsoft.com/en-us/windows/win32/controls/register-drag-with-drap-drop
                            COM.RegisterDragDropEx(wParam, newTarget);

                            KeepAlive.AddWindowHandle(UnsafeNativeMethods.Convert(wParam));

                            // Added only after registration succeeded: if any step above throws,
                            // the handle stays out of the map, and the next event for that window
                            // tries again. If TryAdd loses, the target already stored stays in
                            // place.
                            hookedDropTargets.TryAdd(wParam, newTarget);

                            var caption = newTarget.TargetWindowCaption;

                            UserNotification.WriteLog(nameof(ShellHook), $"DropTarget Registered on {HookCodes.GetName(nCode)}: [{wParam}] - [{caption}]");
                        }
                        catch (Exception ex)
                        {
                            UserNotification.WriteError($"Failed to register DropTarget on {HookCodes.GetName(nCode)}: [{wParam}] - [{ClientExtensions.GetWindowCaption(wParam)}].", ex);
                        }

                        bool IsKnownInvalidHandle()
                        {
                            // This local function reads the wParam captured from ShellProc.
                            uint value = wParam.ToUInt32();

                            // 0 - NULL handle
                            // UInt32.MaxValue, same as INVALID_HANDLE_VALUE
                            // UInt32.MaxValue - 1, same as (INVALID_HANDLE_VALUE - 1)
                            return value == 0U || value == uint.MaxValue || value == uint.MaxValue - 1U;
                        }
                    }

                    break;

                case HookCodes.HSHELL_WINDOWDESTROYED:
                    // The handle is dropped from KeepAlive and revoked even if it was never
                    // recorded; the log then shows whether it was known.
                    KeepAlive.RemoveWindowHandle(UnsafeNativeMethods.Convert(wParam));

                    COM.NativeMethods.RevokeDragDrop(wParam);

                    if (hookedDropTargets.TryRemove(wParam, out var removedTarget))
                    {
                        UserNotification.WriteLog(nameof(ShellHook), $"DropTarget Revoked on {HookCodes.GetName(nCode)}: [{wParam}] - [{removedTarget.TargetWindowCaption}]");
                    }
                    else
                    {
                        UserNotification.WriteLog(nameof(ShellHook), $"DropTarget Not Found on {HookCodes.GetName(nCode)}: [{wParam}]");
                    }

                    break;

                default:
                    // Codes outside HookCodes are logged as plain numbers because GetName knows
                    // only the listed codes.
                    UserNotification.WriteLog(nameof(ShellHook), $"Shell Hook Message Code [{nCode}]: [{wParam}]");
                    break;
            }

            // Each hook procedure in a hook chain... passes the hook information to the next procedure in the chain. 
            // A hook procedure can call this function either before or after processing the hook information.
            return unchecked((int)NativeMethods.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam));
        }

        internal static class HookCodes
        {
            public const int HSHELL_WINDOWCREATED = 1; // winuser.h - https://docs.microsoft.com/en-us/windows/win32/winmsg/using-hooks
            public const int HSHELL_WINDOWDESTROYED = 2;
            public const int HSHELL_WINDOWACTIVATED = 4;
            public const int HSHELL_REDRAW = 6; // The title bar has changed on a top-level window or array of top-level windows.
            public const int HSHELL_MONITORCHANGED = 16; // A top-level window moved to another monitor change the DPI.

            /// <summary>
            /// Names used in log messages for the shell codes that ShellProc handles.
            /// </summary>
            static readonly Dictionary<int, string> names = new Dictionary<int, string>
            {
                { HSHELL_WINDOWCREATED, nameof(HSHELL_WINDOWCREATED) },
                { HSHELL_WINDOWDESTROYED, nameof(HSHELL_WINDOWDESTROYED) },
                { HSHELL_WINDOWACTIVATED, nameof(HSHELL_WINDOWACTIVATED) },
                { HSHELL_REDRAW, nameof(HSHELL_REDRAW) },
                { HSHELL_MONITORCHANGED, nameof(HSHELL_MONITORCHANGED) }
            };

            public static string GetName(int code)
            {
                // Throws KeyNotFoundException for any code not in names, so only the five listed
                // codes may be passed, which is why the default branch logs the raw number.
                return names[code];
            }
        }

        internal static class NativeMethods
        {
            [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
            public static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, UIntPtr wParam, IntPtr lParam);
        }

        /// <summary>
        /// Used for testing scenarios.
        /// </summary>
        [Conditional("DEBUG")]
        public static void SetActionDoneWhenInitializing(Action action)
        {
            // The action runs when DoWhenInitializing is called; a later call replaces it.
            actionDoneWhenInitializing = action;
        }

        static Action  actionDoneWhenInitializing;

        [Conditional("DEBUG")]
        public static void DoWhenInitializing()
        {
            actionDoneWhenInitializing?.Invoke();
        }

        [Conditional("DEBUG")]
        internal static void ResetStateForTest()
        {
            // Clears both collections so a test can start over; installed hooks and drag-drop
            // registrations are not undone here.
            hookedDropTargets.Clear();
            hookedThreads.Clear();
        }
    }
}
