/*
 * Runs one diagnostic job per call through the native api32.dll and turns its answer into a
 * JobResult. Api32 loads the library and binds every export once in its constructor. Init then
 * opens a session handle, which Run reuses. Run starts the job, polls its state until it finishes,
 * times out or is cancelled, and then reads every result set column by column as ANSI strings. End
 * or Dispose closes the handle, and a later Run reopens it through Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace E36Scan
{
    /// <summary>
    /// Result of one EDIABAS job: every result set as a column/value table.
    /// </summary>
    public sealed class JobResult
    {
        /// <summary>
        /// Set only at the end of a completed read in Run, so it stays false after a timeout, a
        /// cancellation or a native error.
        /// </summary>
        public bool Ok;
        public string ErrorText = "";          // apiErrorText (interface level)
        /// <summary>
        /// -1 marks a timeout or cancellation in Run, any other nonzero value comes from
        /// apiErrorCode, and 0 means the job finished without an interface error.
        /// </summary>
        public int ErrorCode;
        public string JobStatus = "";
        public string Variant = "";
        /// <summary>
        /// Index 0 holds set 0 and index n holds set n, because Run adds a row even when a set
        /// cannot be counted; column names match case-insensitively.
        /// </summary>
        public List<Dictionary<string, string>> Sets = new List<Dictionary<string, string>>();

        /// <summary>ECU did not answer (error 18/19).</summary>
        public bool NoResponse
        {
            get { return ErrorCode == 18 || ErrorCode == 19; }
        }

        /// <summary>Adapter/interface problem.</summary>
        public bool AdapterProblem
        {
            get { return ErrorCode == 11 || ErrorCode == 12 || ErrorCode == 17 || ErrorCode == 28 || ErrorCode == 29; }
        }

        /// <summary>
        /// Prefers the interface error over the job status, e.g. ErrorCode 19 with text "X" gives
        /// "X (Code 19)", while ErrorCode 0 gives JobStatus, which can be empty.
        /// </summary>
        public string ShortError
        {
            get
            {
                if (ErrorCode != 0) return string.Format("{0} (Code {1})", ErrorText, ErrorCode);
                return JobStatus;
            }
        }
    }

    /// <summary>
    /// x86 EDIABAS api32.dll via P/Invoke, calling convention StdCall.
    /// </summary>
    public sealed class Api32 : IDisposable
    {
        private const CallingConvention Std = CallingConvention.StdCall;

        private readonly IntPtr _dll;
        /// <summary>
        /// 0 means no open session; Init sets it and End clears it, so both can be called
        /// repeatedly.
        /// </summary>
        private uint _handle;

        // delegates bound to the exported ___xxx@nn names
        private readonly InitFn _init;                  // int ___apiInit@4(dword* handle)
        private readonly VoidFn _end;                   // void ___apiEnd@4(dword handle)
        private readonly JobFn _job;                    // void ___apiJob@20(handle, ecu, job, para, result)
        private readonly HandleFn _state;               // int ___apiState@4(handle) : 0 busy, 1 ok
        private readonly HandleFn _errorCode;           // int ___apiErrorCode@4(handle)
        private readonly ErrorTextFn _errorText;        // void ___apiErrorText@12(handle, char* buf, size)
        private readonly VoidFn _break;                 // void ___apiBreak@4(handle)
        private readonly WordFn _sets;                  // int ___apiResultSets@8(handle, ushort* sets)
        private readonly NumberFn _number;              // int ___apiResultNumber@12(handle, ushort* value, ushort set)
        private readonly NameFn _name;                  // int ___apiResultName@16(handle, char* buf, ushort idx, ushort set)
        private readonly FormatFn _format;              // int ___apiResultFormat@16(handle, int* format, char* name, ushort set)
        private readonly TextFn _text;                  // int ___apiResultText@20(handle, char* out, char* name, ushort set, char* format)

        /// <summary>
        /// Binds all twelve exports up front, so a library missing any one of them fails here and
        /// not in the middle of a job.
        /// </summary>
        public Api32(string path)
        {
            Path = path;
            // resolve the DLL's dependencies from the DLL's own directory
            _dll = LoadLibraryEx(path, IntPtr.Zero, LoadWithAlteredSearchPath);
            if (_dll == IntPtr.Zero)
                throw new InvalidOperationException(string.Format("api32.dll konnte nicht geladen werden (Fehler {0}).", Marshal.GetLastWin32Error()));
            _init = Fn<InitFn>("___apiInit@4");
            _end = Fn<VoidFn>("___apiEnd@4");
            _job = Fn<JobFn>("___apiJob@20");
            _state = Fn<HandleFn>("___apiState@4");
            _errorCode = Fn<HandleFn>("___apiErrorCode@4");
            _errorText = Fn<ErrorTextFn>("___apiErrorText@12");
            _break = Fn<VoidFn>("___apiBreak@4");
            _sets = Fn<WordFn>("___apiResultSets@8");
            _number = Fn<NumberFn>("___apiResultNumber@12");
            _name = Fn<NameFn>("___apiResultName@16");
            _format = Fn<FormatFn>("___apiResultFormat@16");
            _text = Fn<TextFn>("___apiResultText@20");
        }

        public string Path { get; }

        /// <summary>
        /// Throws when the export is missing, otherwise wraps the address in a delegate of type T.
        /// </summary>
        private T Fn<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(_dll, name);
            if (p == IntPtr.Zero) throw new InvalidOperationException("api32.dll: Funktion fehlt: " + name);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
        }

        /// <summary>
        /// apiCheckVersion is optional: its absence yields "" instead of an exception, and the
        /// return code of the call is ignored.
        /// </summary>
        public string CheckVersion()
        {
            IntPtr p = GetProcAddress(_dll, "___apiCheckVersion@8");
            if (p == IntPtr.Zero) return "";
            CheckVersionFn fn = (CheckVersionFn)Marshal.GetDelegateForFunctionPointer(p, typeof(CheckVersionFn));
            byte[] buf = new byte[256];
            fn(1792, buf);
            return Z(buf);
        }

        /// <summary>
        /// A failed apiInit or a zero handle resets the handle to 0 before throwing, so the next
        /// call tries apiInit again.
        /// </summary>
        public void Init()
        {
            if (_handle != 0) return;
            if (_init(out _handle) == 0 || _handle == 0)
            {
                _handle = 0;
                throw new InvalidOperationException("apiInit fehlgeschlagen. Ist EDIABAS richtig installiert?");
            }
        }

        public void End()
        {
            if (_handle == 0) return;
            // Native exceptions from apiEnd are swallowed so that the handle is still cleared.
            try { _end(_handle); } catch { }
            _handle = 0;
        }

        public JobResult Run(string ecu, string job, string para = "", int timeoutMs = 60000, CancellationToken ct = default(CancellationToken))
        {
            Init();
            JobResult r = new JobResult();
            // The empty result filter is passed as a bare NUL terminator.
            _job(_handle, Z(ecu), Z(job), Z(para), Z(""));
            int start = Environment.TickCount;
            int state;
            // Polls every 5 ms while the state is 0; any other state ends the loop.
            while ((state = _state(_handle)) == 0) // busy
            {
                // The TickCount difference wraps with int arithmetic, so the elapsed time stays
                // right across the counter rollover: start = int.MaxValue - 10 and a current value
                // of int.MinValue + 20 give 31.
                if (ct.IsCancellationRequested || Environment.TickCount - start > timeoutMs)
                {
                    // After apiBreak the loop waits until the job leaves the busy state, so the
                    // handle is not busy when the next job starts.
                    _break(_handle);
                    while (_state(_handle) == 0) Thread.Sleep(10);
                    r.ErrorText = ct.IsCancellationRequested ? "abgebrochen" : "Zeitueberschreitung";
                    r.ErrorCode = -1;
                    return r;
                }
                Thread.Sleep(5);
            }
            if (state != 1) // job okay
            {
                // The error code and text are read right after the failed state, and the result
                // sets are left empty.
                r.ErrorCode = _errorCode(_handle);
                byte[] eb = new byte[1024];
                _errorText(_handle, eb, eb.Length);
                r.ErrorText = Z(eb);
                return r;
            }

            ushort sets;
            if (_sets(_handle, out sets) != 0)
            {
                // Runs from 0 up to and including the reported count, so a count of 2 reads sets
                // 0, 1 and 2.
                for (ushort s = 0; s <= sets; s++)
                {
                    Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    ushort cols;
                    // A failed column count still adds an empty row, which keeps list indices
                    // equal to set numbers.
                    if (_number(_handle, out cols, s) == 0) { r.Sets.Add(row); continue; }
                    // Column indices start at 1; a column whose name cannot be read is skipped.
                    for (ushort c = 1; c <= cols; c++)
                    {
                        byte[] nb = new byte[64];
                        if (_name(_handle, nb, c, s) == 0) continue;
                        string name = Z(nb);
                        int fmt;
                        _format(_handle, out fmt, Z(name), s);
                        if (fmt == 7) continue;
                        byte[] tb = new byte[1024];
                        // A value is stored only when apiResultText returns nonzero, and it is
                        // trimmed of surrounding whitespace.
                        if (_text(_handle, tb, Z(name), s, Z("")) != 0) row[name] = Z(tb).Trim();
                    }
                    r.Sets.Add(row);
                }
            }

            // VARIANTE (set 0 only) and JOB_STATUS (last set wins)
            string v;
            if (r.Sets.Count > 0 && r.Sets[0].TryGetValue("VARIANTE", out v)) r.Variant = v;
            // Stops at 1, so a JOB_STATUS in set 0 is never used.
            for (int s = r.Sets.Count - 1; s >= 1; s--)
            {
                string st;
                if (r.Sets[s].TryGetValue("JOB_STATUS", out st)) { r.JobStatus = st; break; }
            }
            // Without any JOB_STATUS the job counts as ok; "okay" in any case also passes, while
            // e.g. "ERROR_ECU_NACK" leaves Ok false.
            r.Ok = r.JobStatus.Length == 0 || r.JobStatus.Equals("OKAY", StringComparison.OrdinalIgnoreCase);
            return r;
        }

        // ---- C string helpers (codepage 1252) ----

        private static readonly Encoding Ansi = System.Text.Encoding.GetEncoding(1252);
        /// <summary>
        /// Appends a NUL so the native side gets a C string in codepage 1252.
        /// </summary>
        private static byte[] Z(string s) { return Ansi.GetBytes(s + "\0"); }
        /// <summary>
        /// Reads up to the first zero byte, or the whole buffer when there is none.
        /// </summary>
        private static string Z(byte[] buf)
        {
            int i = Array.IndexOf(buf, (byte)0);
            return Ansi.GetString(buf, 0, i < 0 ? buf.Length : i);
        }

        /// <summary>
        /// Only ends the session through End, so calling it twice does nothing more.
        /// </summary>
        public void Dispose() { End(); }

        // ================= native =================

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        // load dependencies from the loaded DLL's own directory
        private const uint LoadWithAlteredSearchPath = 0x00000008;

        /// <summary>
        /// Byte arrays are passed as pointers to caller buffers, which the native side fills or
        /// reads as C strings, and out parameters receive the native values.
        /// </summary>
        [UnmanagedFunctionPointer(Std)] private delegate int CheckVersionFn(int version, byte[] buf);
        [UnmanagedFunctionPointer(Std)] private delegate int InitFn(out uint handle);
        [UnmanagedFunctionPointer(Std)] private delegate void VoidFn(uint handle);
        [UnmanagedFunctionPointer(Std)] private delegate void JobFn(uint handle, byte[] ecu, byte[] job, byte[] para, byte[] result);
        [UnmanagedFunctionPointer(Std)] private delegate int HandleFn(uint handle);
        [UnmanagedFunctionPointer(Std)] private delegate void ErrorTextFn(uint handle, byte[] buf, int size); // no return value
        [UnmanagedFunctionPointer(Std)] private delegate int WordFn(uint handle, out ushort value);
        [UnmanagedFunctionPointer(Std)] private delegate int NumberFn(uint handle, out ushort value, ushort set);
        [UnmanagedFunctionPointer(Std)] private delegate int NameFn(uint handle, byte[] buf, ushort index, ushort set);
        [UnmanagedFunctionPointer(Std)] private delegate int FormatFn(uint handle, out int value, byte[] result, ushort set);
        [UnmanagedFunctionPointer(Std)] private delegate int TextFn(uint handle, byte[] buf, byte[] result, ushort set, byte[] format);
    }
}
