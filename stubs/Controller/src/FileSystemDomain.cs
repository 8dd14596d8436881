// Plain stand-in for the robot controller SDK (not the real SDK): the file system of a virtual
// controller, rooted at the system's HOME folder.
namespace DRAVEVIO.Robotics.Controllers.FileSystemDomain
{
    using System;
    using System.IO;

    public class ControllerFileSystemInfo
    {
        private string _name;

        internal ControllerFileSystemInfo(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    public class ControllerFileInfo : ControllerFileSystemInfo
    {
        internal ControllerFileInfo(string name)
            : base(name)
        {
        }
    }

    public class FileSystem : IDisposable
    {
        private VirtualSystem _model;

        internal FileSystem(VirtualSystem model)
        {
            _model = model;
        }

        /// <summary>
        /// Lists a HOME folder: "//ACM_Rapid//*.mod" gives the .mod files and sub-folders of
        /// HOME/ACM_Rapid matching *.mod, ordered by name (files as ControllerFileInfo). A last
        /// part without * or ? is a folder to list whole.
        /// </summary>
        public ControllerFileSystemInfo[] GetFilesAndDirectories(string path)
        {
            string relative = path.Replace('\\', '/').Trim('/');
            int cut = relative.LastIndexOf('/');
            string pattern = relative.Substring(cut + 1);
            if (pattern.IndexOfAny(new char[] { '*', '?' }) < 0)
            {
                pattern = "*";
                cut = relative.Length;
            }
            string folder = Path.Combine(_model.Home, cut < 0 ? string.Empty : relative.Substring(0, cut).Trim('/'));
            string[] entries = Directory.GetFileSystemEntries(folder, pattern);
            Array.Sort(entries, StringComparer.Ordinal);
            ControllerFileSystemInfo[] result = new ControllerFileSystemInfo[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                string name = Path.GetFileName(entries[i]);
                result[i] = File.Exists(entries[i]) ? new ControllerFileInfo(name) : new ControllerFileSystemInfo(name);
            }
            return result;
        }

        public void Dispose()
        {
        }
    }
}
