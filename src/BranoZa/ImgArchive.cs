/*
 * Parses, edits and rewrites an archive in the IMG version 2 layout. That layout is an 8-byte
 * header holding "VER2" and an entry count, then 32-byte directory records, then entry data placed
 * at 2048-byte sector offsets. Read loads every entry's bytes into memory, Upsert adds or replaces
 * entries padded to whole sectors, and WriteAtomic lays them out again in list order. WriteAtomic
 * writes a temporary file and re-parses it with Read before it takes the target's place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace BranoZa
{
    internal sealed class ImgArchive
    {
        private const int Sector = 2048;
        /// <summary>
        /// List order is the order WriteAtomic stores entries in; Read and Upsert both fill Data
        /// with a whole number of sectors.
        /// </summary>
        public readonly List<ImgEntry> Entries = new List<ImgEntry>();

        public static ImgArchive Read(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            if (raw.Length < 8 || Encoding.ASCII.GetString(raw,0,4) != "VER2") throw new InvalidDataException("only GTA IMG version 2 is supported");
            int count = BitConverter.ToInt32(raw,4);
            if (count < 0 || count > 100000 || 8L + count*32L > raw.Length) throw new InvalidDataException("directory count is invalid");
            ImgArchive a = new ImgArchive();
            for (int i=0;i<count;i++)
            {
                // Each record holds a 4-byte sector offset, a 2-byte streaming size, a 2-byte
                // archive size (both in sectors), then a 24-byte NUL-padded name.
                int o=8+i*32;
                uint offset=BitConverter.ToUInt32(raw,o);
                ushort stream=BitConverter.ToUInt16(raw,o+4), archive=BitConverter.ToUInt16(raw,o+6);
                int nameEnd=o+8; while(nameEnd<o+32 && raw[nameEnd]!=0) nameEnd++;
                string name=Encoding.ASCII.GetString(raw,o+8,nameEnd-(o+8));
                // A nonzero archive size takes precedence over the streaming size when choosing
                // how many bytes to copy.
                int reserved=archive!=0?archive:stream;
                // Widening to long keeps the offset-times-2048 product from overflowing before the
                // bounds check below.
                long start=(long)offset*Sector, length=(long)reserved*Sector;
                if(name.Length==0||reserved<=0||start<0||start+length>raw.Length) throw new InvalidDataException("entry "+i.ToString(CultureInfo.InvariantCulture)+" is outside the archive");
                byte[] data=new byte[length]; Buffer.BlockCopy(raw,(int)start,data,0,(int)length);
                a.Entries.Add(new ImgEntry{Name=name,Data=data,StreamingSectors=stream,ArchiveSectors=archive});
            }
            return a;
        }
        public bool Contains(string name){return Entries.Any(e=>e.Name.Equals(name,StringComparison.OrdinalIgnoreCase));}
        public void Upsert(string name,byte[] data)
        {
            // Capping names at 23 bytes leaves room for a terminating NUL in the 24-byte name
            // field.
            if(Encoding.ASCII.GetByteCount(name)>23) throw new InvalidDataException("IMG filename is longer than 23 characters: "+name);
            ImgEntry e=Entries.FirstOrDefault(x=>x.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
            // Rounds up, so 5000 bytes gives (5000+2047)/2048 = 3 sectors and a 6144-byte
            // zero-padded copy; empty data gives 0 and is rejected, and the 16-bit size field caps
            // it at 65535.
            int sectors=(data.Length+Sector-1)/Sector;
            if(sectors<=0||sectors>65535) throw new InvalidDataException("Asset is too large for IMG v2: "+name);
            byte[] padded=new byte[sectors*Sector]; Buffer.BlockCopy(data,0,padded,0,data.Length);
            if(e==null) Entries.Add(new ImgEntry{Name=name,Data=padded,StreamingSectors=(ushort)sectors,ArchiveSectors=0});
            else {e.Data=padded;e.StreamingSectors=(ushort)sectors;e.ArchiveSectors=0;}
        }
        public void WriteAtomic(string path)
        {
            string tmp=path+".bli.tmp";
            int headerBytes=8+Entries.Count*32;
            // At least two sectors are reserved even for small directories; 200 entries need 6408
            // bytes, which gives 4 sectors.
            int headerSectors=Math.Max(2,(headerBytes+Sector-1)/Sector);
            using(FileStream f=new FileStream(tmp,FileMode.Create,FileAccess.ReadWrite,FileShare.None))
            using(BinaryWriter w=new BinaryWriter(f,Encoding.ASCII))
            {
                w.Write(Encoding.ASCII.GetBytes("VER2")); w.Write(Entries.Count);
                int cursor=headerSectors;
                foreach(ImgEntry e in Entries)
                {
                    int sectors=e.Data.Length/Sector;
                    ushort s=e.StreamingSectors==0?(ushort)sectors:e.StreamingSectors;
                    // An archive size equal to the streaming size is written as 0.
                    ushort a=e.ArchiveSectors==s?(ushort)0:e.ArchiveSectors;
                    w.Write((uint)cursor); w.Write(s); w.Write(a);
                    byte[] n=new byte[24]; byte[] b=Encoding.ASCII.GetBytes(e.Name);
                    Buffer.BlockCopy(b,0,n,0,Math.Min(b.Length,23)); w.Write(n);
                    cursor+=sectors;
                }
                // Data starts at the first sector after the reserved header, matching the cursor
                // offsets written into the directory.
                f.Position=headerSectors*(long)Sector;
                foreach(ImgEntry e in Entries) w.Write(e.Data);
                f.Flush(true);
            }
            // If re-parsing throws, the target file is left untouched and the temporary file
            // remains on disk.
            Read(tmp); // validate before replacing the user's archive
            if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path);
        }
    }
}
