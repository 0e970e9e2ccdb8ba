using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using System.Runtime.InteropServices;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Windows pickers built on the classic common dialogs. Both run synchronously until the dialog
    /// closes, and both return null when the user cancels.
    /// </summary>
    public static class CrossPlatformFilePicker
    {
        public static async Task<FileResult?> PickFileAsync(PickOptions options)
        {
            // Simplified Win32 file picker implementation for Windows
            string filter = "All Files\0*.*\0\0";

            // Map FileTypes to filters if possible, otherwise use generic
            if (options?.FileTypes?.Value != null)
            {
                // The filter is chosen from the title text, not from the file types; FileTypes
                // only has to be set. Filters are name/pattern pairs separated by NUL and ended by
                // a double NUL.
                if (options.PickerTitle != null && options.PickerTitle.Contains(".zip"))
                    filter = "Zip Files\0*.zip\0All Files\0*.*\0\0";
                else if (options.PickerTitle != null && options.PickerTitle.Contains(".key"))
                    filter = "Key Files\0*.key\0All Files\0*.*\0\0";
            }

            // The title defaults to "Select File" when options are null.
#if WINDOWS
            string path = InternalWin32.PickFile(filter, options?.PickerTitle ?? "Select File");
#else
            // No Win32 dialog on this platform: MAUI's own file picker answers.
            string? path = (await FilePicker.Default.PickAsync(options))?.FullPath;
#endif

            if (!string.IsNullOrEmpty(path))
                return new FileResult(path);

            return null;
        }

        public static async Task<string?> PickFolderAsync(string initialPath = "", System.Threading.CancellationToken cancellationToken = default)
        {
            // Simplified Folder Picker
#if WINDOWS
            return InternalWin32.PickFolder("Select Folder");
#else
            return (await CommunityToolkit.Maui.Storage.FolderPicker.PickAsync(initialPath, cancellationToken)).Folder?.Path;
#endif
        }

#if WINDOWS
        private static class InternalWin32
        {
            [DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern bool GetOpenFileName([In, Out] ref OPENFILENAME ofn);

            [DllImport("user32.dll")]
            private static extern IntPtr GetActiveWindow();

            [DllImport("shell32.dll")]
            private static extern IntPtr SHBrowseForFolder([In] ref BROWSEINFO lpbi);

            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            private static extern bool SHGetPathFromIDList(IntPtr pidl, System.Text.StringBuilder pszPath);

            private const int OFN_FILEMUSTEXIST = 0x00001000;
            private const int OFN_PATHMUSTEXIST = 0x00000800;

            private const uint BIF_RETURNONLYFSDIRS = 0x00000001;
            private const uint BIF_NEWDIALOGSTYLE = 0x00000040;
            private const uint BIF_USENEWUI = 0x00000050;


            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private struct OPENFILENAME
            {
                public int lStructSize;
                public IntPtr hwndOwner;
                public IntPtr hInstance;
                public string? lpstrFilter;
                public string? lpstrCustomFilter;
                public int nMaxCustFilter;
                public int nFilterIndex;
                public string? lpstrFile;
                public int nMaxFile;
                public string? lpstrFileTitle;
                public int nMaxFileTitle;
                public string? lpstrInitialDir;
                public string? lpstrTitle;
                public int Flags;
                public short nFileOffset;
                public short nFileExtension;
                public string? lpstrDefExt;
                public IntPtr lCustData;
                public IntPtr lpfnHook;
                public string? lpTemplateName;
                public IntPtr pvReserved;
                public int dwReserved;
                public int FlagsEx;
            }

            private struct BROWSEINFO
            {
                public IntPtr hwndOwner;
                public IntPtr pidlRoot;
                public string? pszDisplayName;
                public string? lpszTitle;
                public uint ulFlags;
                public IntPtr lpfn;
                public IntPtr lParam;
                public int iImage;
            }

            /// <summary>
            /// lStructSize must be set or the dialog rejects the struct. nMaxFile tells the dialog
            /// the buffer holds 256 characters, and a longer path makes the call fail, returning
            /// null.
            /// </summary>
            public static string? PickFile(string filter, string title)
            {
                var ofn = new OPENFILENAME();
                ofn.lStructSize = Marshal.SizeOf(ofn);
                ofn.lpstrFilter = filter;
                ofn.lpstrFile = new string(new char[256]);
                ofn.nMaxFile = ofn.lpstrFile.Length;
                ofn.lpstrFileTitle = new string(new char[64]);
                ofn.nMaxFileTitle = ofn.lpstrFileTitle.Length;
                ofn.lpstrTitle = title;
                ofn.Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST;

                // An owner keeps the dialog in front of the app. The active window is tried first,
                // then the native handle of the first MAUI window. If both fail, the dialog has no
                // owner.
                var activeWindow = GetActiveWindow();
                if (activeWindow != IntPtr.Zero)
                {
                    ofn.hwndOwner = activeWindow;
                }
                else
                {
                    if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
                    {
                        try
                        {
                            ofn.hwndOwner = WinRT.Interop.WindowNative.GetWindowHandle(window);
                        }
                        catch { }
                    }
                }

                if (GetOpenFileName(ref ofn))
                    return ofn.lpstrFile;

                return null;
            }

            public static string? PickFolder(string title)
            {
                var bi = new BROWSEINFO();
                bi.lpszTitle = title;
                // Limits the choice to file-system folders.
                bi.ulFlags = BIF_RETURNONLYFSDIRS | BIF_USENEWUI;

                var activeWindow = GetActiveWindow();
                if (activeWindow != IntPtr.Zero)
                {
                    bi.hwndOwner = activeWindow;
                }
                else
                {
                    if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
                    {
                        try
                        {
                            bi.hwndOwner = WinRT.Interop.WindowNative.GetWindowHandle(window);
                        }
                        catch { }
                    }
                }

                // Null when the user cancels. SHGetPathFromIDList also fails for items with no
                // file-system path.
                IntPtr pidl = SHBrowseForFolder(ref bi);
                if (pidl != IntPtr.Zero)
                {
                    // 260 characters is MAX_PATH, the buffer size SHGetPathFromIDList assumes.
                    var path = new System.Text.StringBuilder(260);
                    if (SHGetPathFromIDList(pidl, path))
                        return path.ToString();
                }
                return null;
            }
        }
#endif
    }
}
