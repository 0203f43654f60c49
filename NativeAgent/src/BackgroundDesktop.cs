/*
 * Runs an external program either on a freshly created hidden desktop or on the user's desktop at
 * a position supplied by AiWindowGuard. In both modes the program is tied to a job object that
 * kills every member process when the job handle closes. The constructor creates the desktop and
 * job, starts the process suspended, puts it in the job and only then resumes it. Owns and
 * ProcessIds tell callers which processes belong to the run. Dispose first asks visible windows to
 * close, answering save prompts with a discard click, and then releases the job, the process and
 * the desktop in that order.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

    internal sealed class BackgroundDesktop : IDisposable {
        /// <summary>
        /// Callback shape shared by EnumDesktopWindows and EnumChildWindows; returning false stops
        /// the enumeration.
        /// </summary>
        private delegate bool Visitor(IntPtr window, IntPtr data);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo {
            public Int32 Size; public String Reserved; public String Desktop; public String Title;
            public Int32 X; public Int32 Y; public Int32 Width; public Int32 Height; public Int32 XChars; public Int32 YChars; public Int32 Fill;
            public Int32 Flags; public Int16 Show; public Int16 ReservedSize; public IntPtr ReservedData;
            public IntPtr In; public IntPtr Out; public IntPtr Error;
        }
        private struct ProcessInfo { public IntPtr Process; public IntPtr Thread; public Int32 Pid; public Int32 Tid; }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDesktop(string name, IntPtr device, IntPtr mode, UInt32 flags, UInt32 access, IntPtr attributes);
        [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);
        [DllImport("user32.dll")] private static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll")] private static extern bool EnumDesktopWindows(IntPtr desktop, Visitor visit, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr window, Visitor visit, IntPtr data);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr first, IntPtr second);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int limit);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr first, StringBuilder value, uint flags, uint timeout, out IntPtr result);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int type, ref JobLimits data, uint length);
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits {
            public Int64 ProcessTime; public Int64 JobTime; public UInt32 Flags; public UIntPtr MinWorkSet; public UIntPtr MaxWorkSet;
            public UInt32 ProcessLimit; public UIntPtr Affinity; public UInt32 Priority; public UInt32 Scheduling;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct JobLimits {
            public BasicLimits Basic; public UInt64 ReadOp,WriteOp,OtherOp,ReadBytes,WriteBytes,OtherBytes;
            public UIntPtr ProcessMemory,JobMemory,PeakProcess,PeakJob;
        }
        [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")] private static extern UInt32 ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll")] private static extern UInt32 WaitForSingleObject(IntPtr handle, UInt32 milliseconds);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(UInt32 rights, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool member);
        [DllImport("kernel32.dll")] private static extern bool QueryInformationJobObject(IntPtr job, int type, IntPtr buffer, int bytes, out int returned);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string application, StringBuilder args, IntPtr processAttributes, IntPtr threadAttributes,
            bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
        private IntPtr desktop, job, target;
        private readonly string executable;
        /// <summary>
        /// existing records whether a process with the same base name was running at construction
        /// time. strict is true for aiWindow or probe runs and limits Owns to real job members.
        /// </summary>
        private readonly bool existing,strict;
        internal readonly AiWindowGuard Guard;
        internal readonly bool Probe;
        internal string Image { get { return Path.GetFileName(executable).ToLowerInvariant(); } }
        public int Pid { get; private set; }
        /// <summary>
        /// Checks both the file name and the version resource's original file name, so a renamed
        /// copy of an office program is still recognised.
        /// </summary>
        internal static bool IsDocumentProgram(string path) {
            string name=Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            string product=Path.GetFileNameWithoutExtension(FileVersionInfo.GetVersionInfo(path).OriginalFilename??"").ToLowerInvariant();
            return IsDocumentName(name) || IsDocumentName(product);
        }
        private static bool IsDocumentName(string name) {
            return name=="winword" || name=="excel" || name=="powerpnt" || name=="hwp" || name=="hword";
        }
        /// <summary>
        /// Processes accepted by Owns that could not be placed in the job, keyed by pid. Dispose
        /// terminates them and closes their handles.
        /// </summary>
        private readonly Dictionary<int,IntPtr> adopted=new Dictionary<int,IntPtr>();

        internal BackgroundDesktop(string path, string arguments, bool aiWindow=false, bool probe=false) {
            // Document programs are refused unless probing. In strict mode, an already running
            // copy is refused because its processes could not be told apart from the new one.
            if (IsDocumentProgram(path) && !probe) throw new InvalidOperationException("NATIVE_DOCUMENT_REQUIRED");
            strict=aiWindow || probe;
            Probe=probe;
            executable=path;
            var running=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
            existing=running.Length>0;
            foreach(var item in running) item.Dispose();
            if (strict && existing) throw new InvalidOperationException("NATIVE_PROGRAM_IN_USE");
            string name="Slash-"+Guid.NewGuid().ToString("N");
            try {
                // 0x10000000 is GENERIC_ALL. With aiWindow no desktop is created, so the handle
                // stays zero and OnUserDesktop becomes true.
                if (!aiWindow) desktop=CreateDesktop(name,IntPtr.Zero,IntPtr.Zero,0,0x10000000,IntPtr.Zero);
                job=CreateJobObject(IntPtr.Zero,null);
                // 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE. Closing the job handle in Dispose
                // therefore ends every process still assigned to it.
                var limits=new JobLimits{Basic=new BasicLimits{Flags=0x2000}};
                if (!aiWindow && desktop==IntPtr.Zero) throw new InvalidOperationException("NATIVE_ISOLATION_CREATE");
                if (job==IntPtr.Zero || !SetInformationJobObject(job,9,ref limits,(uint)Marshal.SizeOf(limits)))
                    throw new InvalidOperationException("NATIVE_ISOLATION_JOB");
                // Desktop names the hidden desktop inside the interactive window station. The
                // aiWindow branch below clears it so the process opens on the caller's desktop.
                var startup=new StartupInfo{Size=Marshal.SizeOf(typeof(StartupInfo)),Desktop="WinSta0\\"+name};
                if (aiWindow || probe) Guard=new AiWindowGuard(this,aiWindow);
                if (aiWindow) {
                    var outside=AiWindowGuard.Outside();
                    startup.Desktop=null;
                    // STARTF_USESHOWWINDOW | STARTF_USEPOSITION with SW_SHOWNOACTIVATE, so the
                    // window appears at the Outside() coordinates without taking focus.
                    startup.Flags=0x1|0x4;
                    startup.Show=4;
                    startup.X=outside.X;
                    startup.Y=outside.Y;
                }
                // Creation flag 4 is CREATE_SUSPENDED, so no code runs and no child can be started
                // before the job assignment below. arguments is appended right after the closing
                // quote with no separator added.
                if (!CreateProcess(path,new StringBuilder("\""+path+"\""+arguments),IntPtr.Zero,IntPtr.Zero,false,4,IntPtr.Zero,Path.GetDirectoryName(path),ref startup,out ProcessInfo info))
                    throw new InvalidOperationException("NATIVE_ISOLATION_PROCESS"+(probe ? "_"+Marshal.GetLastWin32Error() : ""));
                try {
                    if (!AssignProcessToJobObject(job,info.Process) || ResumeThread(info.Thread)==uint.MaxValue) {
                        TerminateProcess(info.Process,1);
                        throw new InvalidOperationException("NATIVE_ISOLATION_ASSIGN");
                    }
                    Pid=info.Pid;
                    target=info.Process;
                } finally { CloseHandle(info.Thread); if (target==IntPtr.Zero) CloseHandle(info.Process); }
            } catch { Dispose(); throw; }
        }
        internal bool OnUserDesktop { get { return desktop==IntPtr.Zero; } }
        internal bool Enter() { return OnUserDesktop || SetThreadDesktop(desktop); }
        /// <summary>
        /// 0x102 is WAIT_TIMEOUT: a zero-millisecond wait that times out means the process has not
        /// exited.
        /// </summary>
        internal bool Running { get { return target!=IntPtr.Zero && WaitForSingleObject(target,0)==0x102; } }
        internal string Missing { get { return existing ? "NATIVE_PROGRAM_IN_USE" : "NATIVE_WINDOW_UNAVAILABLE"; } }
        /// <summary>
        /// In non-strict mode, a process running the same executable, or the Store Notepad when
        /// notepad.exe was launched, is claimed. It is either moved into the job or kept in
        /// adopted. In strict mode, only real job membership counts.
        /// </summary>
        internal bool Owns(int pid) {
            if (pid<=0 || job==IntPtr.Zero) return false;
            if (!strict && (pid==Pid || adopted.ContainsKey(pid))) return true;
            // 0x1101 combines PROCESS_QUERY_LIMITED_INFORMATION, PROCESS_SET_QUOTA and
            // PROCESS_TERMINATE, the rights that IsProcessInJob and AssignProcessToJobObject need.
            IntPtr process=OpenProcess(0x1101,false,pid);
            if (process==IntPtr.Zero) return false;
            try {
                bool member;
                if (IsProcessInJob(process,job,out member) && member) return true;
                if (strict) return false;
                using (var candidate=Process.GetProcessById(pid)) {
                    string image=candidate.MainModule.FileName;
                    bool sameProgram=string.Equals(image,executable,StringComparison.OrdinalIgnoreCase);
                    bool notepadHost=string.Equals(Path.GetFileName(executable),"notepad.exe",StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Path.GetFileName(image),"notepad.exe",StringComparison.OrdinalIgnoreCase) &&
                        image.IndexOf("\\WindowsApps\\Microsoft.WindowsNotepad_",StringComparison.OrdinalIgnoreCase)>=0;
                    if (!sameProgram && !notepadHost) return false;
                }
                // If assignment fails, the open handle moves into adopted. Zeroing process stops
                // the finally block from closing it.
                if (AssignProcessToJobObject(job,process)) return true;
                adopted[pid]=process;
                process=IntPtr.Zero;
                return true;
            } catch { return false; }
            finally { if (process!=IntPtr.Zero) CloseHandle(process); }
        }
        internal int[] ProcessIds() {
            if (job==IntPtr.Zero) return new int[0];
            // Tries capacities of 32, 64 and so on up to 4096 pid slots, eight attempts, growing
            // while the query fails. On a 64-bit process the first buffer is 8+32*8=264 bytes.
            for (int capacity=32; capacity<=4096; capacity*=2) {
                int bytes=8+capacity*IntPtr.Size;
                IntPtr buffer=Marshal.AllocHGlobal(bytes);
                try {
                    int returned;
                    if (QueryInformationJobObject(job,3,buffer,bytes,out returned)) {
                        // Class 3 is JobObjectBasicProcessIdList: two 32-bit counts followed by
                        // pointer-sized ids. Offset 4 holds how many ids were actually written.
                        int count=Marshal.ReadInt32(buffer,4);
                        var pids=new int[count];
                        for (int i=0; i<count; i++) pids[i]=(int)Marshal.ReadIntPtr(buffer,8+i*IntPtr.Size).ToInt64();
                        return pids;
                    }
                } finally { Marshal.FreeHGlobal(buffer); }
            }
            return new int[0];
        }
        /// <summary>
        /// Only acts on the hidden desktop. Each pass counts owned visible windows and sends one
        /// request per window, tracked in requested. The loop ends once the process has exited and
        /// no such window remains, or after about five seconds.
        /// </summary>
        private void CloseWindows() {
            if (desktop==IntPtr.Zero || target==IntPtr.Zero) return;
            var requested=new HashSet<IntPtr>();
            var watch=Stopwatch.StartNew();
            while (true) {
                int live=0;
                EnumDesktopWindows(desktop,delegate(IntPtr window,IntPtr data) {
                    int pid;
                    GetWindowThreadProcessId(window,out pid);
                    // Calling Owns here can also adopt matching processes in non-strict mode, so
                    // they are terminated later in Dispose.
                    if (!Owns(pid) || !IsWindowVisible(window)) return true;
                    live++;
                    if (!requested.Add(window)) return true;
                    var builder=new StringBuilder(32);
                    GetClassName(window,builder,builder.Capacity);
                    bool discard=false;
                    // #32770 is the standard dialog class. Its buttons are read with WM_GETTEXT
                    // (SMTO_ABORTIFHUNG, 80 ms timeout) with ampersand mnemonics removed.
                    if (builder.ToString()=="#32770") EnumChildWindows(window,delegate(IntPtr child,IntPtr unused) {
                        var text=new StringBuilder(128);
                        IntPtr result;
                        SendMessageTimeout(child,0x0D,(IntPtr)text.Capacity,text,2,80,out result);
                        string value=text.ToString().Replace("&","").Trim();
                        // A button labelled Don't Save or Discard, in English or Korean, gets
                        // BM_CLICK. Returning false stops the child enumeration at the first
                        // match.
                        if (value=="Don't Save" || value=="Discard" || value=="저장 안 함" || value=="저장하지 않음")
                        { discard=PostMessage(child,0x00F5,IntPtr.Zero,IntPtr.Zero); return false; }
                        return true;
                    },IntPtr.Zero);
                    // Without a discard button, the window is sent WM_CLOSE instead.
                    if (!discard) PostMessage(window,0x0010,IntPtr.Zero,IntPtr.Zero);
                    return true;
                },IntPtr.Zero);
                if (!Running && live==0) break;
                Thread.Sleep(100);
                if (watch.ElapsedMilliseconds>=5000) break;
            }
        }

        public void Dispose() {
            // CloseWindows runs first, because it needs the job and desktop handles still open for
            // Owns and EnumDesktopWindows. Closing the job afterwards kills whatever ignored the
            // close requests.
            CloseWindows();
            if (Guard!=null) Guard.Dispose();
            foreach(IntPtr handle in adopted.Values) { TerminateProcess(handle,0); CloseHandle(handle); }
            adopted.Clear();
            if (job!=IntPtr.Zero) { CloseHandle(job); job=IntPtr.Zero; }
            if (target!=IntPtr.Zero) { CloseHandle(target); target=IntPtr.Zero; }
            if (desktop!=IntPtr.Zero) { CloseDesktop(desktop); desktop=IntPtr.Zero; }
        }
    }
