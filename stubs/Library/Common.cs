// Stand-in for the maker's PELDEBEX.Library.Common helper library: category colours and file helpers (see README).
using System;
using System.IO;

namespace PELDEBEX.Library.Common
{
    // Same numbers as Redemption.rdoCategoryColor.
    public enum CategoryColor
    {
        None = -1,
        Red = 0,
        Orange = 1,
        Peach = 2,
        Yellow = 3,
        Green = 4,
        Teal = 5,
        Olive = 6,
        Blue = 7,
        Purple = 8,
        Maroon = 9
    }

    public static class Disk
    {
        // Deletes the file if it exists; never throws.
        public static void SafeDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
