using System;
using System.IO;
using System.Text;

namespace BranoZa
{
    internal sealed class TestGame : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "branoza-" + Guid.NewGuid().ToString("N"));
        public readonly string Game;

        public TestGame()
        {
            Game = Path.Combine(Root, "gta");
            Write("gta/gta_sa.exe", Encoding.ASCII.GetBytes("test game"));
            Write("gta/SAMP/custom.img", Encoding.ASCII.GetBytes("VER2\0\0\0\0"));
            Write("gta/SAMP/SAMP.ide", Encoding.ASCII.GetBytes("objs\nend\n"));
            Write("gta/SAMP/CUSTOM.ide", Encoding.ASCII.GetBytes("objs\nend\n"));
            Write("gta/SAMP/SAMP.ipl", Encoding.ASCII.GetBytes("inst\nend\n"));
            Write("gta/data/maps/test.ide", Encoding.ASCII.GetBytes("objs\n8661, floor_big, floor_txd, 150, 0\n14387, floor_small, floor_txd, 100, 0\nend\n"));
        }

        public string Samp(string name)
        {
            return Path.Combine(Game, "SAMP", name);
        }

        public string Write(string relative, byte[] data)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        public string WriteText(string relative, string text)
        {
            return Write(relative, Encoding.ASCII.GetBytes(text));
        }

        public static byte[] Chunk(uint id)
        {
            byte[] data = new byte[20];
            BitConverter.GetBytes(id).CopyTo(data, 0);
            BitConverter.GetBytes(8).CopyTo(data, 4);
            BitConverter.GetBytes(0x1803FFFF).CopyTo(data, 8);
            return data;
        }

        public static byte[] Col(string name)
        {
            byte[] data = new byte[48];
            Encoding.ASCII.GetBytes("COL3").CopyTo(data, 0);
            BitConverter.GetBytes(data.Length - 8).CopyTo(data, 4);
            Encoding.ASCII.GetBytes(name).CopyTo(data, 8);
            return data;
        }

        public ImportSettings Settings()
        {
            return new ImportSettings
            {
                GamePath = Game,
                DffPath = Write("assets/my_floor.dff", Chunk(0x10)),
                TxdPath = Write("assets/my_floor.txd", Chunk(0x16)),
                ColPath = Write("assets/my_floor.col", Col("source_name")),
                ModelName = "my_floor",
                ModelId = 15065,
                X = 1,
                Y = 2,
                Z = 3,
                RotZ = 90,
                DrawDistance = 300,
                AddStaticPlacement = true
            };
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
