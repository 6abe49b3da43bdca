/*
 * Lists IPv4 TCP connections, each with the id of its owning process. It calls GetExtendedTcpTable
 * from iphlpapi.dll into an unmanaged buffer and walks the returned table row by row. The native
 * call sits behind a replaceable delegate field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Enterprise.RemoteDesktopServices
{
	public static class NetworkUtils
	{
		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, AddressFamily ipVersion, TcpTableType tblType, uint reserved = 0);

		internal delegate uint GetExtendedTcpTableDelegate(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, AddressFamily ipVersion, TcpTableType tblType, uint reserved = 0);

		/// <summary>
		/// Internal and writable, so code in the assembly can substitute another table source.
		/// </summary>
		internal static GetExtendedTcpTableDelegate GetExtendedTcpTableImplementation = GetExtendedTcpTable;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct MIB_TCPROW_OWNER_PID
		{
			public uint state;
			public uint localAddr;
			/// <summary>
			/// Only the first two bytes hold the port, in network byte order; ConvertPort reads
			/// them.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] localPort;
			public uint remoteAddr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] remotePort;
			public int owningPid;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct MIB_TCPTABLE_OWNER_PID
		{
			public uint dwNumEntries;
			/// <summary>
			/// Declared with a single row only so that dwNumEntries can be read; the rows
			/// themselves are read separately by pointer.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
			public MIB_TCPROW_OWNER_PID[] table;
		}

		// Method to get active TCP connections along with process Ids
		public static List<TcpConnectionInfo> GetActiveTcpConnectionsWithProcessIds()
		{
			var activeConnections = new List<TcpConnectionInfo>();

			int bufferSize = 0;
			// Sizing call with no buffer: bufferSize is set to the number of bytes needed, and the
			// return code is ignored.
			GetExtendedTcpTableImplementation(IntPtr.Zero, ref bufferSize, true, AddressFamily.InterNetwork, TcpTableType.TCP_TABLE_OWNER_PID_ALL);

			var tcpTablePtr = IntPtr.Zero;
			try
			{
				tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
				uint result = GetExtendedTcpTableImplementation(tcpTablePtr, ref bufferSize, true, AddressFamily.InterNetwork, TcpTableType.TCP_TABLE_OWNER_PID_ALL);
				// ERROR_INSUFFICIENT_BUFFER: connections opened since the sizing call; bufferSize now holds the new size.
				while (result == 122)
				{
					Marshal.FreeHGlobal(tcpTablePtr);
					tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
					result = GetExtendedTcpTableImplementation(tcpTablePtr, ref bufferSize, true, AddressFamily.InterNetwork, TcpTableType.TCP_TABLE_OWNER_PID_ALL);
				}

				if (result != 0)
					throw new Win32Exception((int)result);

				MIB_TCPTABLE_OWNER_PID tcpTable = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
				// Skips the 4-byte dwNumEntries count to reach the first row.
				IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(typeof(uint)));

				for (int i = 0; i < tcpTable.dwNumEntries; i++)
				{
					var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));

					// IPAddress takes the address in network byte order, which is how the table
					// stores it, so no byte swap is needed.
					var connectionInfo = new TcpConnectionInfo
					{
						LocalAddress = new IPAddress(row.localAddr),
						LocalPort = ConvertPort(row.localPort),
						RemoteAddress = new IPAddress(row.remoteAddr),
						RemotePort = ConvertPort(row.remotePort),
						ProcessId = row.owningPid
					};

					activeConnections.Add(connectionInfo);

					// Advances by one row of 24 bytes: six fields of 4 bytes each.
					rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID)));
				}
			}
			finally
			{
				// Freed in finally, including when the Win32Exception above is thrown.
				if (tcpTablePtr != IntPtr.Zero)
					Marshal.FreeHGlobal(tcpTablePtr);
			}

			return activeConnections;
		}

		private static int ConvertPort(byte[] portBytes)
		{
			// Example: bytes 0x0D, 0x3D give 13 * 256 + 61 = 3389.
			return (portBytes[0] << 8) | portBytes[1];
		}
	}

	public class TcpConnectionInfo
	{
		public IPAddress LocalAddress { get; set; }
		public int LocalPort { get; set; }
		public IPAddress RemoteAddress { get; set; }
		public int RemotePort { get; set; }
		public int ProcessId { get; set; }
	}
}
