/*
 * Shows the shell's folder dialog through COM interop and returns the chosen file-system path, or
 * null when the user cancels. Pick creates the FileOpenDialog object and switches it to folder
 * mode. If the start folder exists, it becomes the dialog's initial location. Pick then shows the
 * dialog modally over the owner window and reads the chosen item's path as a string. Every COM
 * object and the native string buffer it obtains are released in finally blocks, so they are freed
 * on cancel and on error as well.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TriangleDotaInstaller
{
    // Folder chooser of the Vista look (IFileOpenDialog). Takes an HWND so it parents to the installer window.
    internal static class FolderPicker
    {
        /// <summary>
        /// FOS_PICKFOLDERS turns the file dialog into a folder dialog, FOS_FORCEFILESYSTEM refuses
        /// virtual shell locations such as libraries without a real path, and FOS_PATHMUSTEXIST
        /// makes the dialog reject folders that do not exist.
        /// </summary>
        const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_PATHMUSTEXIST = 0x800;
        /// <summary>
        /// SIGDN_FILESYSPATH asks GetDisplayName for a plain file-system path rather than a display
        /// label.
        /// </summary>
        const uint SIGDN_FILESYSPATH = 0x80058000;
        /// <summary>
        /// ERROR_CANCELLED wrapped as an HRESULT; Show returns it when the dialog is closed without
        /// a choice.
        /// </summary>
        const int ERROR_CANCELLED = unchecked((int)0x800704C7);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItem item);

        // null — the user closed the dialog.
        public static string Pick(IntPtr owner, string title, string startFolder)
        {
            // Creating the coclass and casting it makes the runtime call QueryInterface for
            // IFileDialog.
            var dialog = (IFileDialog)new FileOpenDialogRcw();
            try
            {
                // The existing options are read first and then ORed with the folder flags, so the
                // dialog's default flags are kept.
                dialog.GetOptions(out uint options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                dialog.SetTitle(title);
                // A missing or empty start folder is skipped silently, and the dialog opens at its
                // own default location.
                if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder))
                {
                    Guid iid = typeof(IShellItem).GUID;
                    // A nonzero HRESULT here just means no initial folder is set; it is not
                    // treated as an error.
                    if (SHCreateItemFromParsingName(startFolder, IntPtr.Zero, ref iid, out IShellItem start) == 0)
                    {
                        dialog.SetFolder(start);
                        Marshal.ReleaseComObject(start);
                    }
                }
                // Show is declared PreserveSig, so cancellation comes back as an HRESULT instead
                // of an exception and can be told apart from real failures, which are rethrown.
                int hr = dialog.Show(owner);
                if (hr == ERROR_CANCELLED) return null;
                if (hr != 0) Marshal.ThrowExceptionForHR(hr);
                dialog.GetResult(out IShellItem result);
                try
                {
                    result.GetDisplayName(SIGDN_FILESYSPATH, out IntPtr namePtr);
                    // The string is copied into managed memory before the CoTaskMem buffer is
                    // freed.
                    try { return Marshal.PtrToStringUni(namePtr); }
                    finally { Marshal.FreeCoTaskMem(namePtr); }
                }
                finally { Marshal.ReleaseComObject(result); }
            }
            finally { Marshal.ReleaseComObject(dialog); }
        }

        // The shell's FileOpenDialog coclass; new-ing it creates the COM object.
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        class FileOpenDialogRcw { }

        /// <summary>
        /// Methods of a ComImport interface bind by slot position, so every method must be declared
        /// in vtable order, including the ones Pick never calls; removing or reordering any entry
        /// would make later calls hit the wrong native method.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileDialog
        {
            /// <summary>
            /// PreserveSig keeps the raw HRESULT as the return value; the other methods throw a
            /// COMException on a failed HRESULT.
            /// </summary>
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filterSpec);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int place);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        /// <summary>
        /// Only GetDisplayName is used, but the earlier slots must stay declared so that it lands
        /// in the right vtable position.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdnName, out IntPtr name);
            void GetAttributes(uint mask, out uint attribs);
            void Compare(IShellItem other, uint hint, out int order);
        }
    }
}
