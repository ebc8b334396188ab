using System;
using System.Runtime.InteropServices;
using ReadWriteWork;

/// <summary>
/// Global functions and variables shared by the capture and the forms.
/// </summary>
public static unsafe class Module1
{
	public static int Started;
	public static int CapEnd;
	public static int push_start;
	public static int ExitEnd;

	public static void* @new(uint size)
	{
		return Marshal.AllocHGlobal((int)size).ToPointer();
	}
	public static void delete(void* p)
	{
		Marshal.FreeHGlobal((IntPtr)p);
	}
	/// <summary>
	/// Constructs a USBDrvCtl in place; it has no data members to set.
	/// </summary>
	public static USBDrvCtl* constructUSBDrvCtl(USBDrvCtl* p)
	{
		return p;
	}

	[DllImport("kernel32.dll")]
	public static extern void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, void* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);
	[DllImport("kernel32.dll")]
	public static extern void* CreateFileMappingW(void* hFile, void* lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, char* lpName);
	[DllImport("kernel32.dll")]
	public static extern void* MapViewOfFile(void* hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);
	[DllImport("kernel32.dll")]
	public static extern bool UnmapViewOfFile(void* lpBaseAddress);
	[DllImport("kernel32.dll")]
	public static extern bool CloseHandle(void* hObject);
	[DllImport("kernel32.dll")]
	public static extern bool WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, void* lpOverlapped);
}

/// <summary>
/// Control of the USB sub-monitor's driver. The open device handle is kept in the WorkRW.
/// </summary>
public unsafe struct USBDrvCtl
{
	/// <summary>
	/// Returns null when no device is plugged in.
	/// </summary>
	public void* Open()
	{
		fixed(char* name = "\\\\.\\USBSubmonitor")
		{
			void* h = Module1.CreateFileW(name, 0xc0000000, 0, null, 3, 0x80, null);
			return (h == (void*)-1) ? null : h;
		}
	}
	public bool Write(WorkRW rw)
	{
		uint written;
		return Module1.WriteFile(rw.hHandle, rw.Buffer, rw.ByteToDo, &written, null);
	}
	public void Close(WorkRW rw)
	{
		Module1.CloseHandle(rw.hHandle);
	}
}

/// <summary>
/// DEVMODEW: only the members used are named; the offsets and size are those of Windows.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 220)]
public struct _devicemodeW
{
	[FieldOffset(68)] public ushort dmSize;
	[FieldOffset(72)] public uint dmFields;
	[FieldOffset(76)] public int dmPositionX;
	[FieldOffset(80)] public int dmPositionY;
	[FieldOffset(168)] public uint dmBitsPerPel;
	[FieldOffset(172)] public uint dmPelsWidth;
	[FieldOffset(176)] public uint dmPelsHeight;
}

/// <summary>
/// DISPLAY_DEVICEW: only the members used are named; the offsets and size are those of Windows.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 840)]
public unsafe struct _DISPLAY_DEVICEW
{
	[FieldOffset(0)] public uint cb;
	[FieldOffset(4)] public fixed char DeviceName[32];
	[FieldOffset(324)] public uint StateFlags;
}

public struct HWND__
{
	public int unused;
}

public struct IniReader
{
}
