/*
 * Managed layout of the Windows shell SHFILEINFO structure. The display name and type name marshal
 * as fixed inline buffers of 260 and 80 characters.
 */
using System;
using System.Runtime.InteropServices;

public struct SHFILEINFO
{
	public IntPtr hIcon;

	public int iIcon;

	public uint dwAttributes;

	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
	public string szDisplayName;

	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
	public string szTypeName;
}
