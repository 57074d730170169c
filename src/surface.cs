/*
 * Embeds a child window inside a parent window whose handle arrives as the first argument, prints
 * the new window's handle, then moves and sizes it on request. A background thread reads commands
 * from standard input, stores the newest rectangle for the host or for a separate "glass" window
 * in lock-guarded fields, and posts a thread message to the main thread. The main thread's message
 * loop takes those rectangles and applies them with SetWindowPos, so every window change happens
 * on the thread that created the host. End of input ends the loop and destroys the host.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

static class Surface
{
    /// <summary>
    /// Field order and sizes must match the native MSG structure because GetMessageW writes into it
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public System.IntPtr hwnd;
        public uint message;
        public System.IntPtr wParam;
        public System.IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public System.IntPtr hInstance;
        public System.IntPtr hIcon;
        public System.IntPtr hCursor;
        public System.IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public System.IntPtr hIconSm;
    }

    private delegate System.IntPtr WndProc(System.IntPtr hWnd, uint msg, System.IntPtr w, System.IntPtr l);

    [DllImport("gdi32.dll")] private static extern System.IntPtr CreateSolidBrush(int colour);
    [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern ushort RegisterClassExW(ref WNDCLASSEXW cls);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern System.IntPtr DefWindowProcW(System.IntPtr hWnd, uint msg, System.IntPtr w, System.IntPtr l);
    [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern System.IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, System.IntPtr parent, System.IntPtr menu, System.IntPtr instance, System.IntPtr param);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool SetWindowPos(System.IntPtr hWnd, System.IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, System.IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern System.IntPtr DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, uint msg, System.IntPtr w, System.IntPtr l);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(System.IntPtr hWnd);
    [DllImport("user32.dll")] private static extern System.IntPtr GetWindow(System.IntPtr hWnd, uint cmd);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern System.IntPtr GetModuleHandleW(string name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(System.IntPtr context);

    private const uint GW_HWNDNEXT = 2;
    private const uint GW_CHILD = 5;
    private const uint SWP_NOZORDER = 0x0004;
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// Both values are in the application-defined range starting at WM_USER and are posted as
    /// thread messages, so they arrive with a zero window handle.
    /// </summary>
    private const uint WM_PLACE = 0x0400;
    private const uint WM_FINISH = 0x0401;
    private static readonly System.IntPtr PER_MONITOR_AWARE_V2 = new System.IntPtr(-4);
    /// <summary>
    /// Held in a static field so the delegate stays alive after registration; the registered class
    /// keeps only a native function pointer to it.
    /// </summary>
    private static readonly WndProc holder = (hWnd, msg, w, l) => DefWindowProcW(hWnd, msg, w, l);

    /// <summary>
    /// gate guards pending and pendingGlass, which hold only the newest requested x, y, width,
    /// height; the reader overwrites them and the loop takes and clears them.
    /// </summary>
    private static readonly object gate = new object();
    private static int[] pending;
    private static int[] pendingGlass;
    private static System.IntPtr glass = System.IntPtr.Zero;
    private static WndProc procedure;

    private static int Main(string[] args)
    {
        // Systems without this export throw EntryPointNotFoundException, which is swallowed so the
        // process keeps its default DPI awareness.
        try { SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2); } catch (EntryPointNotFoundException) { }
        long raw;
        // The parent handle must be a decimal integer; otherwise the exit code is 2.
        if (args.Length < 1 || !long.TryParse(args[0], out raw)) {
            Console.Error.WriteLine("asteptam handle-ul ferestrei aplicatiei");
            return 2;
        }

        WNDCLASSEXW info = new WNDCLASSEXW();
        info.cbSize = (uint) Marshal.SizeOf(typeof(WNDCLASSEXW));
        info.lpfnWndProc = holder;
        info.hInstance = GetModuleHandleW(null);
        info.hbrBackground = CreateSolidBrush(0x21130D);
        info.lpszClassName = "CalnoRixPicture";
        // RegisterClassExW returns 0 on failure, and the built-in Static class is used instead so
        // a window can still be created.
        ushort klass = RegisterClassExW(ref info);
        System.IntPtr host = CreateWindowExW(0, klass == 0 ? "Static" : "CalnoRixPicture", "",
            WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, 0, 0, 16, 16,
            new System.IntPtr(raw), System.IntPtr.Zero, GetModuleHandleW(null), System.IntPtr.Zero);
        if (host == System.IntPtr.Zero) {
            // Read before Console.Error is first used, since that use resets the stored last error.
            int error = Marshal.GetLastWin32Error();
            Console.Error.WriteLine("containerul nu a putut fi creat: " + error);
            return 1;
        }
        // Flushed at once so the reading process gets the handle before it sends any command.
        Console.Out.WriteLine("HWND " + host.ToInt64());
        Console.Out.Flush();

        // The main thread owns the host and runs the message loop, so the reader posts to this id.
        uint owner = GetCurrentThreadId();
        new Thread(() => {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string[] parts = line.Split(' ');
                // "glass <handle>" sets the window that "g" commands move; a non-numeric handle
                // leaves the previous one.
                if (parts.Length == 2 && parts[0] == "glass") {
                    long rawGlass;
                    if (long.TryParse(parts[1], out rawGlass)) glass = new System.IntPtr(rawGlass);
                    continue;
                }
                // "g x y w h" queues a glass rectangle; if any of the four numbers fails to parse,
                // the line is dropped.
                if (parts.Length == 5 && parts[0] == "g") {
                    int[] glassBox = new int[4]; bool glassOk = true;
                    for (int i = 0; i < 4; i++) glassOk &= int.TryParse(parts[i + 1], out glassBox[i]);
                    if (glassOk) { lock (gate) pendingGlass = glassBox; PostThreadMessageW(owner, WM_PLACE, System.IntPtr.Zero, System.IntPtr.Zero); }
                    continue;
                }
                // Other lines must be exactly four integers for the host, such as "10 20 300 200";
                // anything else is skipped.
                if (parts.Length != 4) continue;
                int[] box = new int[4]; bool ok = true;
                for (int i = 0; i < 4; i++) ok &= int.TryParse(parts[i], out box[i]);
                if (!ok) continue;
                // Several lines read before the loop runs collapse into the last one; the extra
                // WM_PLACE messages then find null and do nothing.
                lock (gate) pending = box;
                PostThreadMessageW(owner, WM_PLACE, System.IntPtr.Zero, System.IntPtr.Zero);
            }
            PostThreadMessageW(owner, WM_FINISH, System.IntPtr.Zero, System.IntPtr.Zero);
        }) { IsBackground = true }.Start();

        MSG msg;
        // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (GetMessageW(out msg, System.IntPtr.Zero, 0, 0) > 0) {
            if (msg.hwnd == System.IntPtr.Zero && msg.message == WM_FINISH) break;
            if (msg.hwnd == System.IntPtr.Zero && msg.message == WM_PLACE) {
                // A queued glass rectangle is consumed even when no glass handle is set yet, so it
                // is not applied later.
                int[] glassBox; lock (gate) { glassBox = pendingGlass; pendingGlass = null; }
                if (glassBox != null && glass != System.IntPtr.Zero)
                    SetWindowPos(glass, System.IntPtr.Zero, glassBox[0], glassBox[1], glassBox[2], glassBox[3],
                        SWP_NOZORDER | SWP_NOACTIVATE);
                int[] box; lock (gate) { box = pending; pending = null; }
                if (box != null) {
                    // With "10 20 300 200" the host goes to (10, 20) in the parent's client area
                    // at 300 by 200 and is shown; without SWP_NOZORDER and with a zero
                    // insert-after handle it is also raised above its siblings.
                    SetWindowPos(host, System.IntPtr.Zero, box[0], box[1],
                        box[2], box[3], SWP_SHOWWINDOW | SWP_NOACTIVATE);
                    // Each direct child is then stretched to fill the host, here at (0, 0) and 300
                    // by 200.
                    for (System.IntPtr child = GetWindow(host, GW_CHILD); child != System.IntPtr.Zero; child = GetWindow(child, GW_HWNDNEXT))
                        SetWindowPos(child, System.IntPtr.Zero, 0, 0, box[2], box[3], SWP_NOZORDER | SWP_NOACTIVATE);
                }
                continue;
            }
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
        // Reached on end of input or when GetMessageW stops the loop; the host is destroyed before
        // returning 0.
        DestroyWindow(host);
        return 0;
    }
}
