using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolvaTro
{
    /// <summary>
    /// The kernel32 console calls headless mode needs to reach a console from a GUI-subsystem exe.
    /// Without kernel32 (Mono on Linux) the process's stdout is already its own: GetStdHandle
    /// reports a handle, so no attach is attempted.
    /// </summary>
    internal static class Native
    {
        public static IntPtr GetStdHandle(int stdHandle)
        {
            try { return CallGetStdHandle(stdHandle); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return new IntPtr(1);
            }
        }

        public static bool AttachConsole(int processId)
        {
            try { return CallAttachConsole(processId); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        // The imports are called from their own small methods: Mono resolves a P/Invoke when it
        // compiles the calling method, and the failure must land inside the try above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IntPtr CallGetStdHandle(int stdHandle) { return GetStdHandleImport(stdHandle); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CallAttachConsole(int processId) { return AttachConsoleImport(processId); }

        [DllImport("kernel32.dll", EntryPoint = "GetStdHandle", SetLastError = true)]
        private static extern IntPtr GetStdHandleImport(int stdHandle);

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AttachConsoleImport(int processId);
    }
}
