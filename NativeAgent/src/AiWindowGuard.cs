/*
 * Keeps the top-level windows of processes that `work` owns out of sight, and counts how often
 * they come into view or take the foreground. The constructor starts an STA observer thread that
 * installs WinEvent hooks, a hidden shell-hook window and a 40 ms timer. All of these feed
 * Foreground, Park or Sweep under the shared `sync` lock. When `parks` is set, Park records each
 * window's first-seen extended style and rectangle, moves it past the bottom-right of the displays
 * and applies ParkedStyle. Detach hands visible windows back to the user with their original
 * styles until Return parks them again, and Dispose posts StopMessage so the observer thread
 * leaves its message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

sealed partial class AiWindowGuard : IDisposable
{
    /// <summary>
    /// Sequential layout matches the native left/top/right/bottom rectangle that GetWindowRect
    /// fills; Rect turns the edges into a Rectangle, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Bounds
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public Rectangle Rect { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
    }

    /// <summary>
    /// Methods of an IUnknown-based COM interface bind by vtable slot, so these three must keep
    /// this order; SetTaskbar casts a ShellTaskbar instance to it.
    /// </summary>
    [ComImport, Guid("56FDF342-FD6D-11D0-958A-006097C9A090"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface TaskbarList
    {
        void HrInit();
        void AddTab(IntPtr window);
        void DeleteTab(IntPtr window);
    }

    [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WindowEvent callback, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")] static extern bool EnumThreadWindows(int id, Visitor callback, IntPtr unused);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint relation);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Bounds rect);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr window, int index, int style);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int metric);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] static extern bool RegisterShellHookWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool DeregisterShellHookWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr first, IntPtr second);

    const int ToolWindow = 0x80;
    const int AppWindow = 0x40000;
    const uint NoActivate = 0x0010;
    const uint NoSize = 0x0001;
    const uint NoZOrder = 0x0004;
    const uint FrameChanged = 0x0020;
    const uint EventForeground = 0x0003;
    const uint EventCreate = 0x8000;
    const uint EventDestroy = 0x8001;
    const uint EventShow = 0x8002;
    const uint EventLocationChange = 0x800B;
    const int GwlExStyle = -20;
    const uint GwOwner = 4;
    const int WmDisplayChange = 0x007E;
    const int HshellWindowCreated = 1;
    /// <summary>
    /// Private message that Dispose posts and Events.WndProc handles to end the observer's loop.
    /// </summary>
    const int StopMessage = 0x8001;
    /// <summary>
    /// Guards every mutable field below, because hooks, the timer and shell messages run on the
    /// observer thread while the internal members are called from other threads.
    /// </summary>
    readonly object sync = new object();
    readonly BackgroundDesktop work;
    readonly bool parks;
    readonly Thread observer;
    /// <summary>
    /// First-seen style and rectangle per handle, dropped on EventDestroy; Detach and Return
    /// restore from it.
    /// </summary>
    readonly Dictionary<IntPtr, WindowState> windows = new Dictionary<IntPtr, WindowState>();
    /// <summary>
    /// Windows that were visible on a screen when parked; Metrics reports the count.
    /// </summary>
    readonly HashSet<IntPtr> visible = new HashSet<IntPtr>();
    readonly HashSet<IntPtr> taskbar = new HashSet<IntPtr>();
    /// <summary>
    /// Windows that Detach restored; Return parks them again and clears the set.
    /// </summary>
    readonly HashSet<IntPtr> handedOff = new HashSet<IntPtr>();
    Events messages;
    int shellMessage;
    int foregroundChanges;
    int ownedForegroundChanges;
    int violations;
    bool shellRegistered;
    /// <summary>
    /// Written by the observer before it sets `started`; the constructor reads it only after the
    /// wait.
    /// </summary>
    bool ready;
    /// <summary>
    /// While true, Park only records state, and owned foreground changes are not counted as
    /// violations.
    /// </summary>
    bool manual;
    IntPtr foreground;
    IntPtr primary;

    /// <summary>
    /// Blocks until the observer reports whether both hooks were installed. On failure, Observe has
    /// already returned, so Join finishes quickly before the exception. STA is needed for the
    /// message loop and the COM taskbar calls.
    /// </summary>
    internal AiWindowGuard(BackgroundDesktop work, bool parks)
    {
        this.work = work;
        this.parks = parks;
        using (var started = new ManualResetEventSlim())
        {
            observer = new Thread(() => Observe(started)) { IsBackground = true };
            observer.SetApartmentState(ApartmentState.STA);
            observer.Start();
            started.Wait();
        }
        if (!ready)
        {
            observer.Join();
            throw new InvalidOperationException("NATIVE_ISOLATION_THREAD");
        }
    }

    /// <summary>
    /// Takes four system metrics as x, y, width and height of the display area and passes that
    /// rectangle on.
    /// </summary>
    internal static Rectangle Outside()
    {
        var displays = new Rectangle(GetSystemMetrics(76), GetSystemMetrics(77),
            GetSystemMetrics(78), GetSystemMetrics(79));
        return Outside(displays);
    }

    /// <summary>
    /// Builds a zero-size point 64 pixels beyond the right and bottom edges; displays
    /// (0,0,1920,1080) give (1984,1144).
    /// </summary>
    internal static Rectangle Outside(Rectangle displays)
    {
        return new Rectangle(displays.Right + 64, displays.Bottom + 64, 0, 0);
    }

    /// <summary>
    /// Clamps each side to 90% of the area, then centers the result. A 2000x500 window in a
    /// 1920x1040 area at the origin becomes 1728x500 at (96,270).
    /// </summary>
    internal static Rectangle Center(Rectangle original, Rectangle area)
    {
        var width = Math.Min(original.Width, area.Width * 9 / 10);
        var height = Math.Min(original.Height, area.Height * 9 / 10);
        return new Rectangle(area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Adds ToolWindow and clears AppWindow. Applying it twice gives the same value, so IsParked
    /// detects a parked window by comparing a style with ParkedStyle of itself.
    /// </summary>
    internal static int ParkedStyle(int style)
    {
        return (style | ToolWindow) & ~AppWindow;
    }

    /// <summary>
    /// Uses a fresh COM object per call and releases it in finally; a COMException leaves the
    /// taskbar as it was.
    /// </summary>
    static void SetTaskbar(IntPtr window, bool show)
    {
        TaskbarList list = null;
        try
        {
            list = (TaskbarList)(object)new ShellTaskbar();
            list.HrInit();
            if (show) list.AddTab(window);
            else list.DeleteTab(window);
        }
        catch (COMException) { }
        finally
        {
            if (list != null) Marshal.FinalReleaseComObject(list);
        }
    }

    /// <summary>
    /// Runs on the observer thread. `ready` is computed before `started` is set. If either hook
    /// failed, the method returns and finally removes whatever was installed. `notified` lets
    /// finally release the constructor if setup throws before Set.
    /// </summary>
    void Observe(ManualResetEventSlim started)
    {
        var foregroundHook = IntPtr.Zero;
        var windowHook = IntPtr.Zero;
        // Kept alive until finally, so the delegate handed to the native hooks is not collected
        // while they can still call it.
        var callback = new WindowEvent(OnEvent);
        var notified = false;
        try
        {
            messages = new Events(this);
            shellMessage = RegisterWindowMessage("SHELLHOOK");
            shellRegistered = RegisterShellHookWindow(messages.Handle);
            foreground = Helper.GetForegroundWindow();
            // Process and thread ids of zero hook every process; with flags zero, callbacks arrive
            // through this thread's message loop inside Application.Run.
            foregroundHook = SetWinEventHook(EventForeground, EventForeground, IntPtr.Zero, callback, 0, 0, 0);
            windowHook = SetWinEventHook(EventCreate, EventLocationChange, IntPtr.Zero, callback, 0, 0, 0);
            ready = foregroundHook != IntPtr.Zero && windowHook != IntPtr.Zero;
            notified = true;
            started.Set();
            if (!ready) return;

            using (var poll = new System.Windows.Forms.Timer { Interval = 40 })
            {
                // Every 40 ms, re-reads the foreground window and, when parking is on, re-parks
                // every owned window.
                poll.Tick += (_, __) => Sweep(false);
                poll.Start();
                Application.Run();
            }
        }
        finally
        {
            if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
            if (windowHook != IntPtr.Zero) UnhookWinEvent(windowHook);
            if (messages != null && messages.Handle != IntPtr.Zero)
            {
                if (shellRegistered) DeregisterShellHookWindow(messages.Handle);
                messages.DestroyHandle();
            }
            GC.KeepAlive(callback);
            if (!notified) started.Set();
        }
    }

    bool Owned(IntPtr window)
    {
        int pid;
        GetWindowThreadProcessId(window, out pid);
        return work.Owns(pid);
    }

    /// <summary>
    /// Foreground events always reach Foreground. Other kinds are handled only with `parks` set and
    /// only when the event concerns the window itself (objectId and childId zero). Destroy clears
    /// stored state even in manual mode, so a reused handle value does not inherit it. Create, show
    /// and move park an owned window only when the ancestor lookup with relation 2 returns that
    /// same window.
    /// </summary>
    void OnEvent(IntPtr hook, uint kind, IntPtr window, int objectId,
        int childId, uint thread, uint time)
    {
        if (kind == EventForeground)
        {
            lock (sync) Foreground(window);
            return;
        }
        if (!parks || objectId != 0 || childId != 0 || window == IntPtr.Zero) return;
        lock (sync)
        {
            if (kind == EventDestroy)
            {
                windows.Remove(window);
                return;
            }
            if (manual) return;
            if ((kind == EventCreate || kind == EventShow || kind == EventLocationChange)
                && Owned(window) && Helper.GetAncestor(window, 2) == window)
                Park(window, false);
        }
    }

    /// <summary>
    /// Counts only real changes of handle. An owned foreground window outside manual mode is a
    /// violation; it is parked with movedDisplay true, so Park does not count it a second time.
    /// </summary>
    void Foreground(IntPtr window)
    {
        if (foreground == window) return;
        foreground = window;
        ++foregroundChanges;
        if (!manual && Owned(window))
        {
            ++ownedForegroundChanges;
            ++violations;
            if (parks) Park(window, true);
        }
    }

    /// <summary>
    /// Walks the top-level windows of each thread of each owned process and passes only owned
    /// windows to `visit`. If `visit` returns false, both the thread enumeration and the whole walk
    /// stop. A process that exits during the walk makes the Process calls throw, and it is skipped.
    /// </summary>
    internal void Visit(Func<IntPtr, bool> visit)
    {
        foreach (var id in work.ProcessIds())
        {
            try
            {
                using (var process = Process.GetProcessById(id))
                {
                    foreach (ProcessThread thread in process.Threads)
                        using (thread)
                        {
                            var more = true;
                            EnumThreadWindows(thread.Id, delegate(IntPtr window, IntPtr unused)
                            {
                                if (Owned(window)) more = visit(window);
                                return more;
                            }, IntPtr.Zero);
                            if (!more) return;
                        }
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    /// <summary>
    /// Monitor locks are reentrant, so Return can call this while holding `sync`. displayChanged
    /// true re-parks windows without adding them to `visible` or `violations`.
    /// </summary>
    void Sweep(bool displayChanged)
    {
        lock (sync)
        {
            Foreground(Helper.GetForegroundWindow());
            if (parks && !manual)
                Visit(delegate(IntPtr window) { Park(window, displayChanged); return true; });
        }
    }

    /// <summary>
    /// State is recorded before the manual check, so windows first seen during manual mode can
    /// still be restored later. The target point is recomputed on each call, so it follows display
    /// changes. A window moves only if it is not already at that point.
    /// </summary>
    void Park(IntPtr window, bool movedDisplay)
    {
        Bounds bounds;
        if (!GetWindowRect(window, out bounds)) return;
        var style = GetWindowLong(window, GwlExStyle);
        WindowState original;
        if (!windows.TryGetValue(window, out original))
        {
            original = new WindowState { Style = style, Rect = bounds.Rect };
            windows.Add(window, original);
        }
        if (manual) return;
        if (IsWindowVisible(window) && Screen.AllScreens.Any(delegate(Screen screen)
        {
            return screen.Bounds.IntersectsWith(bounds.Rect);
        })
            && !movedDisplay)
        {
            visible.Add(window);
            ++violations;
        }
        var outside = Outside();
        var moved = bounds.Left != outside.Left || bounds.Top != outside.Top;
        var hidden = ParkedStyle(style);
        if (moved)
            SetWindowPos(window, IntPtr.Zero, outside.Left, outside.Top, 0, 0, NoActivate | NoSize | NoZOrder);
        // The second SetWindowPos with FrameChanged makes the new extended style take effect; only
        // a visible window also has its taskbar tab removed.
        if (hidden != style)
        {
            SetWindowLong(window, GwlExStyle, hidden);
            SetWindowPos(window, IntPtr.Zero, outside.Left, outside.Top, 0, 0,
                NoActivate | NoSize | NoZOrder | FrameChanged);
            if (IsWindowVisible(window)) SetTaskbar(window, false);
        }
    }

    /// <summary>
    /// Falls back to the live style for windows never recorded.
    /// </summary>
    internal int OriginalStyle(IntPtr window)
    {
        lock (sync)
        {
            WindowState original;
            return windows.TryGetValue(window, out original) ? original.Style
                : GetWindowLong(window, GwlExStyle);
        }
    }

    /// <summary>
    /// taskbarHandoffsRouted is null when shell-hook registration failed, which keeps "not
    /// measured" apart from zero.
    /// </summary>
    internal object Metrics()
    {
        lock (sync)
            return new
            {
                foregroundTransitions = foregroundChanges,
                ownedForegroundTransitions = ownedForegroundChanges,
                visibleWindowsMoved = visible.Count,
                taskbarHandoffsRouted = shellRegistered ? (int?)taskbar.Count : null,
                containmentViolations = violations
            };
    }

    internal int Violations { get { lock (sync) return violations; } }

    /// <summary>
    /// False until SetPrimary; afterwards true once the primary handle is gone or belongs to a
    /// process `work` does not own.
    /// </summary>
    internal bool Closed
    {
        get
        {
            lock (sync)
                return primary != IntPtr.Zero
                    && (!IsWindow(primary) || !Owned(primary));
        }
    }

    internal bool Manual { get { lock (sync) return manual; } }

    /// <summary>
    /// Needs a live observer, a rectangle entirely off the virtual screen and a style that already
    /// equals its parked form.
    /// </summary>
    internal bool IsParked(IntPtr window)
    {
        lock (sync)
        {
            Bounds bounds;
            return observer.IsAlive && Owned(window) && GetWindowRect(window, out bounds)
                && !SystemInformation.VirtualScreen.IntersectsWith(bounds.Rect)
                && ParkedStyle(GetWindowLong(window, GwlExStyle))
                    == GetWindowLong(window, GwlExStyle);
        }
    }

    /// <summary>
    /// Only the first call with a nonzero handle takes effect.
    /// </summary>
    internal void SetPrimary(IntPtr window)
    {
        lock (sync)
            if (primary == IntPtr.Zero) primary = window;
    }

    /// <summary>
    /// Refuses when already manual, with no primary, or once the primary is closed. `manual` is set
    /// first so hooks and the timer stop parking during the restore. Only visible windows with
    /// recorded state are restored: original style, centered on the primary working area. Each one
    /// goes into handedOff.
    /// </summary>
    internal bool Detach()
    {
        lock (sync)
        {
            if (manual || primary == IntPtr.Zero || Closed) return false;
            manual = true;
            Visit(delegate(IntPtr window)
            {
                WindowState original;
                if (!IsWindowVisible(window) || !windows.TryGetValue(window, out original))
                    return true;
                var center = Center(original.Rect, Screen.PrimaryScreen.WorkingArea);
                SetWindowLong(window, GwlExStyle, original.Style);
                SetWindowPos(window, IntPtr.Zero, center.X, center.Y,
                    center.Width, center.Height, NoActivate | FrameChanged);
                // && binds tighter than ||: a tab is added for AppWindow styles, or for windows
                // with no owner and no ToolWindow bit.
                if ((original.Style & AppWindow) != 0
                    || GetWindow(window, GwOwner) == IntPtr.Zero
                    && (original.Style & ToolWindow) == 0) SetTaskbar(window, true);
                handedOff.Add(window);
                return true;
            });
            return true;
        }
    }

    /// <summary>
    /// Moves each handed-off window that is still owned back to the outside point at its original
    /// size. Sweep(true) then reapplies parked styles and taskbar removal without counting
    /// violations.
    /// </summary>
    internal void Return()
    {
        lock (sync)
        {
            manual = false;
            foreach (var window in handedOff)
            {
                WindowState original;
                if (!Owned(window) || !windows.TryGetValue(window, out original)) continue;
                var outside = Outside();
                SetWindowPos(window, IntPtr.Zero, outside.X, outside.Y,
                    original.Rect.Width, original.Rect.Height,
                    NoActivate | NoZOrder);
            }
            handedOff.Clear();
            Sweep(true);
        }
    }

    /// <summary>
    /// WndProc handles StopMessage by deregistering and destroying the handle, so Observe's finally
    /// finds Handle zero and does not destroy it again. Waits at most 3 seconds for the thread.
    /// </summary>
    public void Dispose()
    {
        if (messages != null && messages.Handle != IntPtr.Zero)
            PostMessage(messages.Handle, StopMessage, IntPtr.Zero, IntPtr.Zero);
        observer.Join(3000);
    }

    /// <summary>
    /// Signatures mirror the native enumeration and WinEvent callbacks these delegates are
    /// marshaled to.
    /// </summary>
    delegate bool Visitor(IntPtr window, IntPtr unused);
    delegate void WindowEvent(IntPtr hook, uint kind, IntPtr window, int objectId,
        int childId, uint thread, uint time);

    sealed class WindowState
    {
        internal Rectangle Rect;
        internal int Style;
    }

    /// <summary>
    /// Hidden window created on the observer thread; its WndProc therefore runs there and receives
    /// display changes, shell-hook messages and StopMessage.
    /// </summary>
    sealed class Events : NativeWindow
    {
        readonly AiWindowGuard guard;

        internal Events(AiWindowGuard guard)
        {
            this.guard = guard;
            CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message message)
        {
            // A display change re-parks everything at the new outside point. Shell window-created
            // notices for owned windows are added to `taskbar` under the lock, since WndProc is
            // not already holding it.
            if (message.Msg == WmDisplayChange) guard.Sweep(true);
            else if (message.Msg == guard.shellMessage
                && message.WParam.ToInt32() == HshellWindowCreated
                && guard.Owned(message.LParam))
                lock (guard.sync) guard.taskbar.Add(message.LParam);
            else if (message.Msg == StopMessage)
            {
                // Returns before base.WndProc because the handle is already destroyed.
                if (guard.shellRegistered) DeregisterShellHookWindow(Handle);
                DestroyHandle();
                Application.ExitThread();
                return;
            }
            base.WndProc(ref message);
        }
    }
}
