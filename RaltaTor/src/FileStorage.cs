using System;
using System.IO;

namespace RaltaTor
{
    /// <summary>
    /// Handles management of temporary directories and files for storing things like settings and logs
    /// </summary>
    public static class FileStorage
    {
        /// <summary>
        /// Gets a temporary directory for files used by Pearl Camera MTR. Creates the directory if it doesn't already exist
        /// Returns the path to the directory
        /// </summary>
        /// <returns></returns>
        public static string GetTempFilePath()
        {
            // CreateDirectory does nothing if the folder already exists, so repeated calls are
            // cheap and never fail on that account.
            string directory = Path.Combine(Path.GetTempPath(), "Welvitec", "RaltaTor");
            Directory.CreateDirectory(directory);

            return directory;
        }

        /// <summary>
        /// Gets a temporary file path for a single file, i.e. the "Diagnostics folder"
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetTempFilePath(string fileName)
        {
            // Only joins the name onto the folder; the file itself is not created.
            return Path.Combine(GetTempFilePath(), fileName);
        }

        /// <summary>
        /// Gets a path to a directory  in our ProgamData where local files can be saved. Creates the directory if it doesn't already exist.
        /// Returns the path to the directory
        /// </summary>
        /// <returns></returns>
        public static string GetAppDataFilePath()
        {
            // CommonApplicationData is shared by all users, so creating the folder may need write
            // rights to it.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welvitec", "RaltaTor");
            Directory.CreateDirectory(directory);

            return directory;

        }


        /// <summary>
        /// Gets a file path in our ProgamData for a single file, i.e. the "Settings File"
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetAppDataFilePath(string fileName)
        {
            // The folder is created by the call inside, but the file is not.
            return Path.Combine(GetAppDataFilePath(), fileName);
        }
    }
}
