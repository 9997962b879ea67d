// Stands in for the studio's RSG.ManagedRage: reads the table of contents of an unencrypted RPF7 packfile.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RSG.ManagedRage
{
    public class PackEntry
    {
        public String Name { get; private set; }
        public bool IsFile { get; private set; }
        public bool IsResource { get; private set; }

        internal PackEntry(String name, bool isFile, bool isResource)
        {
            this.Name = name;
            this.IsFile = isFile;
            this.IsResource = isResource;
        }
    }

    public class Packfile
    {
        private const uint Magic = 0x52504637;              // "RPF7"
        private const uint OpenEncryption = 0x4E45504F;     // "OPEN"
        private const uint DirectoryType = 0x7FFFFF00;
        private const uint ResourceFlag = 0x80000000;
        private const int HeaderSize = 16;
        private const int EntrySize = 16;

        public List<PackEntry> Entries { get; private set; }

        /// <summary>False for any file that is not an unencrypted RPF7 packfile.</summary>
        public bool Load(String filename)
        {
            this.Entries = new List<PackEntry>();
            using (FileStream stream = File.OpenRead(filename))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (stream.Length < HeaderSize)
                    return false;
                uint magic = reader.ReadUInt32();
                uint entryCount = reader.ReadUInt32();
                uint namesLength = reader.ReadUInt32();
                uint encryption = reader.ReadUInt32();
                if (magic != Magic || (encryption != 0 && encryption != OpenEncryption) ||
                    stream.Length < HeaderSize + (long)entryCount * EntrySize + namesLength)
                    return false;

                byte[] table = reader.ReadBytes((int)entryCount * EntrySize);
                byte[] names = reader.ReadBytes((int)namesLength);
                for (int offset = 0; offset < table.Length; offset += EntrySize)
                {
                    int nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(offset));
                    uint type = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset + 4));
                    int nameEnd = Array.IndexOf(names, (byte)0, nameOffset);
                    if (nameEnd < 0)
                        nameEnd = names.Length;
                    String name = Encoding.ASCII.GetString(names, nameOffset, nameEnd - nameOffset);
                    this.Entries.Add(new PackEntry(name, type != DirectoryType, (type & ResourceFlag) != 0));
                }
            }
            return true;
        }
    }
}
