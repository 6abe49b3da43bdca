/*
 * Wraps the shell link COM object through IShellLinkW. Each getter reads into a fresh buffer
 * capped at MaxLength characters, and each setter writes straight to the object. Save writes to
 * the path given to the constructor. Dispose releases the COM object and nulls the field, and
 * every member after that dereferences the null field.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace TalreVan.TortaZa
{
    /// <summary>
    /// A .lnk file read and written through the shell's link COM object; an existing file at the path is loaded.
    /// </summary>
    public sealed class ShellShortcut : IDisposable
    {
        /// <summary>
        /// Passed as cch, so the shell writes at most this many characters, including the
        /// terminator, into each getter's buffer.
        /// </summary>
        private const int MaxLength = 1024;
        private readonly string path;
        private IShellLinkW link;

        public ShellShortcut(string linkPath)
        {
            path = linkPath;
            // Creates the object from its class ID; the cast to IShellLinkW goes through COM
            // interface lookup on the new object.
            link = (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
            // When no file exists yet the link starts empty, and Save later creates the file at
            // that path.
            if (File.Exists(linkPath))
            {
                ((IPersistFile)link).Load(linkPath, 0);
            }
        }

        public string Arguments
        {
            get { var sb = new StringBuilder(MaxLength); link.GetArguments(sb, sb.Capacity); return sb.ToString(); }
            set => link.SetArguments(value);
        }

        public string Description
        {
            get { var sb = new StringBuilder(MaxLength); link.GetDescription(sb, sb.Capacity); return sb.ToString(); }
            set => link.SetDescription(value);
        }

        public string Path
        {
            // No find-data buffer is requested, so only the target path text comes back.
            get { var sb = new StringBuilder(MaxLength); link.GetPath(sb, sb.Capacity, IntPtr.Zero, SlgpCodes.SlgpUncpriority); return sb.ToString(); }
            set => link.SetPath(value);
        }

        public string IconPath
        {
            // The icon index is read and thrown away, and the setter always writes index 0, so a
            // non-zero index in a loaded link is lost once IconPath is set.
            get { var sb = new StringBuilder(MaxLength); link.GetIconLocation(sb, sb.Capacity, out _); return sb.ToString(); }
            set => link.SetIconLocation(value, 0);
        }

        /// <summary>
        /// Passing true makes the saved path the object's current file; the path is always the one
        /// from the constructor.
        /// </summary>
        public void Save()
        {
            ((IPersistFile)link).Save(path, true);
        }

        public void Dispose()
        {
            if (link != null)
            {
                // Releases every runtime reference to the COM object at once; setting the field to
                // null makes a second Dispose a no-op.
                Marshal.FinalReleaseComObject(link);
                link = null;
            }
        }

        /// <summary>
        /// COM binds these methods by slot order, so the declarations must keep this order. Methods
        /// never called here, such as GetIDList, are still declared so the later slots line up.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, SlgpCodes fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, SlrCodes fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
