/*
 * Declares the COM contracts that the host and the plug-in use to talk to each other, plus the two
 * command structures that pass through them. Every interface is an IUnknown-based ComImport, and
 * every method has PreserveSig, so the HRESULT comes back as the uint return value and no
 * exception is thrown. In the example host, the host window implements IOleWindow and IEDCNotify,
 * and the bag implements IPropertyBag. The host drives the plug-in through SetSite, GetWindow,
 * Load, QueryStatus and Exec.
 */
using System;
using System.Runtime.InteropServices;

namespace COMClasse
{
	[
		Guid("5F3B9A61-7C2E-4D18-9B47-2E6A0C1D8E53"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IEDCNotify
	{
		/// <summary>
		/// This returns the raw HRESULT. Without PreserveSig, a failure code would be turned into
		/// an exception instead of reaching the caller as a value.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint OnChange(
			System.Guid guid,
			[MarshalAs(UnmanagedType.LPWStr),In] string property,
			[MarshalAs(UnmanagedType.Struct),In,Out] ref object value
			);

		/// <summary>
		/// The example host answers an EDCNT_UPDATED property here by asking the plug-in again for
		/// its command flags and names.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint OnNotify(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.U4),In] uint property,
			[MarshalAs(UnmanagedType.Struct),In,Out] ref object value
			);
	}

	/// <summary>
	/// Both sides use GetWindow. The host returns its site panel's handle, and the plug-in returns
	/// its form's handle, which Program.Start moves into that panel.
	/// </summary>
	[
		Guid("00000114-0000-0000-C000-000000000046"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IOleWindow
	{
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint GetWindow(ref System.IntPtr phwnd);

		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint ContextSensitiveHelp(bool fEnterMode);
	}

	[
		Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IPropertyBag
	{
		/// <summary>
		/// pVar is an in/out VARIANT. The example bag leaves it unchanged and returns E_INVALIDARG
		/// when the name is absent.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint Read(
			[MarshalAs(UnmanagedType.LPWStr),In] string propertyName,
			[MarshalAs(UnmanagedType.Struct),In,Out] ref object pVar,
			IntPtr pErrorLog
			);

		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint Write(
			[MarshalAs(UnmanagedType.LPWStr),In] string propertyName,
			[MarshalAs(UnmanagedType.Struct),In] ref object pVar
			);
	}

	[
		Guid("37D84F60-42CB-11CE-8135-00AA004BB851"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IPersistPropertyBag
	{
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint GetClassID([MarshalAs(UnmanagedType.Struct),In,Out] ref System.Guid pClassID);

		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint InitNew();

		/// <summary>
		/// The bag arrives as a bare IUnknown, so the callee has to cast it to IPropertyBag itself.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint Load(
			[MarshalAs(UnmanagedType.IUnknown),In] object pPropBag,
			[MarshalAs(UnmanagedType.IUnknown),In] object pErrorLog
			);

		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint Save(
			[MarshalAs(UnmanagedType.IUnknown),In] object pPropBag,
			[MarshalAs(UnmanagedType.Bool),In] bool fClearDirty,
			[MarshalAs(UnmanagedType.Bool),In] bool fSaveAllProperties
			);
	}

	[
		Guid("B722BCCB-4E68-101B-A2BC-00AA00404770"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IOleCommandTarget
	{
		/// <summary>
		/// prgCmds is sized by cCmds (SizeParamIndex 1) and marshalled In/Out, so the flags written
		/// into cmdf come back into the caller's managed array. pCmdText stays a raw pointer
		/// because the caller must lay out OLECMDTEXT followed by its text buffer.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint QueryStatus(
			[MarshalAs(UnmanagedType.Struct),In] ref System.Guid pguidCmdGroup,
			[MarshalAs(UnmanagedType.U4),In] uint cCmds,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1),In,Out] OLECMD[] prgCmds,
			IntPtr pCmdText
			);

		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		uint Exec(
			[MarshalAs(UnmanagedType.Struct),In] ref System.Guid pguidCmdGroup,
			[MarshalAs(UnmanagedType.U4),In] uint nCmdID,
			[MarshalAs(UnmanagedType.U4),In] uint nCmdexecopt,
			IntPtr pvaIn,
			IntPtr pvaOut
			);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct OLECMD
	{
		/// <summary>
		/// This is set by the caller before QueryStatus.
		/// </summary>
		public uint cmdID;
		/// <summary>
		/// QueryStatus fills this with OLECMDF bits, such as 0x1 for supported, 0x2 for enabled and
		/// 0x10 for invisible.
		/// </summary>
		public uint cmdf;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct OLECMDTEXT
	{
		public uint cmdtextf;
		public uint cwActual;
		public uint cwBuf;
		/// <summary>
		/// This single char marks where the variable-length text starts. CommandText finds its
		/// offset with Marshal.OffsetOf and allocates that offset plus cwBuf × 2 bytes.
		/// </summary>
		public char rgwz;
	}
}
