using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AionLauncher
{
    public class PatchStats
    {
        public long DoneBytes, TotalBytes;
        public int DoneFiles, TotalFiles;
        public double BytesPerSec, EtaSeconds;
        public string CurrentFile = "";
    }

    public class PatchPlan
    {
        public List<FileEntry> Missing = new List<FileEntry>();   // 없는 파일
        public List<FileEntry> Changed = new List<FileEntry>();
        public List<string> Obsolete = new List<string>();
        public long ObsoleteBytes;
        public long TotalBytes;
        public int Count { get { return Missing.Count + Changed.Count; } }
        public List<FileEntry> All()
        {
            List<FileEntry> all = new List<FileEntry>(Missing);
            all.AddRange(Changed);
            return all;
        }
    }
}
