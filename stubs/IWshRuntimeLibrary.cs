// Stand-in for the COM interop assembly of the Windows Script Host Object Model
// (IWshRuntimeLibrary, wshom.ocx, typelib {F935DC20-1CF0-11D0-ADB9-00C04FD58A0B}), which
// `dotnet build` cannot generate from a COMReference. Hand-written [ComImport] declarations of
// only the members wLibrary/wIconExtractor.cs calls, with the real interface IDs, dispatch IDs and
// vtable positions (_VtblGap skips the slots of the members left out), so they work against the
// real COM object on Windows.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
	[ComImport, Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IWshShell
	{
		// SpecialFolders, Environment, Run, Popup
		void _VtblGap1_4();

		[DispId(1002)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object CreateShortcut([MarshalAs(UnmanagedType.BStr)] string PathLink);
	}

	[ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IWshShortcut
	{
		// FullName get, Arguments get/set, Description get/set, Hotkey get/set
		void _VtblGap1_7();

		[DispId(1003)]
		string IconLocation { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

		// RelativePath set
		void _VtblGap2_1();

		[DispId(1005)]
		string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
	}
}
