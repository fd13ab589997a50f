// Stands in for Util's PortHelper: names the process that holds a local TCP port, from the system's TCP table.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Util
{
    public static class PortHelper
    {
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>Name of the process using local TCP port <paramref name="port"/>, or null if none is found.</summary>
        public static string GetProcessFromTCPPort(int port)
        {
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                    return null;

                // MIB_TCPTABLE_OWNER_PID: a count, then rows of state, local address, local port, remote address, remote port, pid.
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = table + 4 + i * 24;
                    int localPort = (Marshal.ReadByte(row, 8) << 8) | Marshal.ReadByte(row, 9);
                    if (localPort != port) continue;

                    try
                    {
                        return Process.GetProcessById(Marshal.ReadInt32(row, 20)).ProcessName;
                    }
                    catch (ArgumentException)
                    {
                        // process has exited
                    }
                }
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
    }
}
