using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SLBroker
{
    // P/Invoke face of UiPath's native library UiPathSLB:
    // the pipe to UiPath, the additional window and the trace
    public class UiPathSLB
    {
        const string DLL_NAME = "UiPathSLB";

        // window procedure of the additional window
        public delegate int CLR_PROC(IntPtr hwnd, uint wndmsg, IntPtr wparam, IntPtr lparam);

        [DllImport(DLL_NAME)]
        public static extern void Init();

        [DllImport(DLL_NAME)]
        public static extern void DTrace(int level, string text);

        [DllImport(DLL_NAME)]
        public static extern int InitComm(int scheme, int timeoutMs, string brokerUri);

        [DllImport(DLL_NAME)]
        public static extern int UninitComm(int scheme);

        // with a null buffer: waits for a message and sets its size; with a buffer: copies it
        [DllImport(DLL_NAME)]
        public static extern int ReadMessage(StringBuilder buffer, ref int size);

        /// <summary>
        /// No CharSet is given, so strings and the StringBuilder marshal as ANSI, which .NET on
        /// Unix takes as UTF-8.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int WriteMessage(string json);

        [DllImport(DLL_NAME)]
        public static extern IntPtr AdditionalWindow_Create(int id);

        /// <summary>
        /// proc comes from a CLR_PROC delegate that must stay referenced while the window may call
        /// it; the pointer alone does not keep it from collection.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int AdditionalWindow_RegisterCallback(int id, IntPtr proc);

        [DllImport(DLL_NAME)]
        public static extern int AdditionalWindow_PostMessage(int id, uint msg, IntPtr wparam, IntPtr lparam);

        [DllImport(DLL_NAME)]
        public static extern int AdditionalWindow_Destroy(int id);
    }
}
