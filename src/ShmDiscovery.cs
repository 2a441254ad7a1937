using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CopyTradeMonitor
{
    // この Windows ログオンの共有メモリ（名前付きの Section オブジェクト）の名前を一覧にする。
    public static class ShmDiscovery
    {
        public const string MasterPrefix = "MT_Sync_";          // マスターの共有メモリ MT_Sync_{口座}
        public const string SlavePrefix = "CopyTradeState_";    // スレーブの稼働情報 CopyTradeState_{口座}_{magic}

        /// <summary>
        /// Why the last Enumerate returned null (shown in the window); "" after a good read.
        /// </summary>
        public static string LastError = "";

        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;          // bytes, without the terminating NUL
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;      // UnicodeString*
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectDirectoryInformation
        {
            public UnicodeString Name;
            public UnicodeString TypeName;
        }

        [DllImport("ntdll.dll", EntryPoint = "NtOpenDirectoryObject")]
        private static extern int NtOpenDirectoryObject(out IntPtr handle, uint access, ref ObjectAttributes attributes);

        [DllImport("ntdll.dll", EntryPoint = "NtQueryDirectoryObject")]
        private static extern int NtQueryDirectoryObject(IntPtr handle, IntPtr buffer, int length,
            [MarshalAs(UnmanagedType.U1)] bool returnSingleEntry, [MarshalAs(UnmanagedType.U1)] bool restartScan,
            ref uint context, out uint returnLength);

        [DllImport("ntdll.dll", EntryPoint = "NtClose")]
        private static extern int NtClose(IntPtr handle);

        private const uint DirectoryQuery = 0x0001;
        private const uint ObjCaseInsensitive = 0x40;
        private const int StatusMoreEntries = 0x105;
        private const int StatusNoMoreEntries = unchecked((int)0x8000001A);
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// Names of the shared-memory sections in this logon session that start with one of the
        /// prefixes, sorted; null when the object directory cannot be read (reason in LastError).
        /// </summary>
        public static List<string> Enumerate(string[] prefixes)
        {
            try
            {
                return ReadDirectory(prefixes);
            }
            catch (Exception e)
            {
                // Under Mono there is no ntdll, so this is the usual result off Windows.
                LastError = "共有メモリの一覧を読めません: " + e.Message;
                return null;
            }
        }

        private static List<string> ReadDirectory(string[] prefixes)
        {
            int session;
            using (var me = Process.GetCurrentProcess()) session = me.SessionId;
            // Names created without a "Global\" prefix live in the session's own directory;
            // session 0 (services) uses the root one.
            string path = session == 0 ? @"\BaseNamedObjects" : @"\Sessions\" + session + @"\BaseNamedObjects";

            IntPtr pathBuf = Marshal.StringToHGlobalUni(path);
            IntPtr namePtr = IntPtr.Zero;
            IntPtr dir = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                var name = new UnicodeString
                {
                    Length = (ushort)(path.Length * 2),
                    MaximumLength = (ushort)(path.Length * 2 + 2),
                    Buffer = pathBuf
                };
                namePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(name, namePtr, false);
                var oa = new ObjectAttributes
                {
                    Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                    ObjectName = namePtr,
                    Attributes = ObjCaseInsensitive
                };
                int status = NtOpenDirectoryObject(out dir, DirectoryQuery, ref oa);
                if (status < 0)
                {
                    dir = IntPtr.Zero;
                    LastError = "共有メモリの一覧を開けません: " + path + " NTSTATUS 0x" + status.ToString("X8");
                    return null;
                }

                buffer = Marshal.AllocHGlobal(BufferSize);
                int entrySize = Marshal.SizeOf(typeof(ObjectDirectoryInformation));
                var list = new List<string>();
                uint context = 0;
                bool restart = true;
                while (true)
                {
                    uint returned;
                    // Each call fills the buffer with as many entries as fit and moves the
                    // context on; STATUS_MORE_ENTRIES asks for another call.
                    status = NtQueryDirectoryObject(dir, buffer, BufferSize, false, restart, ref context, out returned);
                    restart = false;
                    if (status == StatusNoMoreEntries) break;
                    if (status < 0)
                    {
                        LastError = "共有メモリの一覧を読めません: " + path + " NTSTATUS 0x" + status.ToString("X8");
                        return null;
                    }
                    // The entries form an array that ends with an all-zero entry; their strings
                    // are stored after it in the same buffer.
                    for (int i = 0; ; i++)
                    {
                        var e = (ObjectDirectoryInformation)Marshal.PtrToStructure(
                            IntPtr.Add(buffer, i * entrySize), typeof(ObjectDirectoryInformation));
                        if (e.Name.Buffer == IntPtr.Zero) break;
                        if (Text(e.TypeName) != "Section") continue;
                        string n = Text(e.Name);
                        foreach (var p in prefixes)
                            if (n.StartsWith(p, StringComparison.Ordinal)) { list.Add(n); break; }
                    }
                    if (status != StatusMoreEntries) break;
                }
                // The directory comes in hash order; sorting keeps the order of accounts found
                // automatically the same from run to run.
                list.Sort(StringComparer.Ordinal);
                LastError = "";
                return list;
            }
            finally
            {
                if (dir != IntPtr.Zero) NtClose(dir);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
                Marshal.FreeHGlobal(pathBuf);
            }
        }

        private static string Text(UnicodeString s)
        {
            if (s.Buffer == IntPtr.Zero || s.Length == 0) return "";
            return Marshal.PtrToStringUni(s.Buffer, s.Length / 2);
        }
    }
}
