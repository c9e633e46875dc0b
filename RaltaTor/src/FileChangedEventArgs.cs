/*
 * Carries the path of the watched file that FileWatcher reports as changed.
 */
using System;

namespace RaltaTor
{
    public class FileChangedEventArgs : EventArgs
    {
        public string FilePath { get; }

        public FileChangedEventArgs(string filePath)
        {
            FilePath = filePath;
        }
    }
}
