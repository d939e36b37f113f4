/*
 * One direct child of a folder as Fs.ListDir reports it. Size is -1 when it could not be read.
 */
using System;
using System.IO;

namespace TorsaNia
{
    public sealed class FsEntry
    {
        public string Name;
        public bool IsDir;
        public FileAttributes Attr;
        public long Size;
        public DateTime MtimeUtc;
    }
}
