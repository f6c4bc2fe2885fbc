/*
 * Declares COM interop views of shell folder objects, so managed code can ask a folder view for
 * its current selection through IShellFolderViewDual2.SelectedItems. The returned FolderItems is
 * enumerated as a .NET IEnumerable, and each element can be read as a FolderItem for its Name and
 * Path. The interfaces have no managed bodies; calls go to the COM object behind them.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

//
// Prototype definitions for IShellFolderViewDual2
// https://msdn.microsoft.com/en-us/library/windows/desktop/bb774096(v=vs.85).aspx
//

namespace Shell32
{
    [ComImport()]
    [Guid("744129E0-CBE5-11CE-8350-444553540000")]
    [TypeLibType(4160)]
    [ComConversionLoss()]
    public interface FolderItems : System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM new-enum ID; the custom marshaler wraps the returned
        /// IEnumVARIANT so that foreach works over the items.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }
    [ComImport()]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [TypeLibType(4160)]
    [ComConversionLoss()]
    [DefaultMember("Name")]
    public interface FolderItem
    {
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(1610743812)]
        string Path
        {
            [DispId(1610743812)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    [ComImport()]
    [Guid("31C147B6-0ADE-4A3C-B514-DDF932EF6D17")]
    [TypeLibType(4160)]
    [ComConversionLoss()]
    public interface IShellFolderViewDual2 : IShellFolderViewDual
    {
        [DispId(1610743811)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        FolderItems SelectedItems();
    }
}
