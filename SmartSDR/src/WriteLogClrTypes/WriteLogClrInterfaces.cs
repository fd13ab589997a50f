using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WriteLogClrTypes;

/// <summary>
/// TypeIdentifier with this Guid lets the local declaration stand for the COM interface by
/// identity.
/// </summary>
[ComImport]
[Guid("220604AC-18FC-11D1-8419-00400534A64D")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
public interface IWriteL
{
    // Required to preserve correct ordering for the method below.
    [SpecialName]
    void _VtblGap1_11();

    /// <summary>
    /// Calls go through IDispatch, so DispId 10 selects the method.
    /// </summary>
    [DispId(10)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object GetCurrentEntry();
}

/// <summary>
/// Only the members this program calls are declared, and the gap entries keep their slots aligned.
/// </summary>
[ComImport]
[TypeIdentifier]
[Guid("3DDE0CE0-2BC1-11D1-883A-3C8B00C10000")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[DefaultMember("_Callsign")]
public interface ISingleEntry
{
    // Properties used.
    [DispId(0)]
    string _Callsign { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] set; }

    // Required to preserve correct ordering for the above methods.
    [SpecialName]
    void _VtblGap1_17();

    // Method used.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(15)]
    int Activate();
}
