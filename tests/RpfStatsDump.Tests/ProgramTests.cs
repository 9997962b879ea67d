/*
 * Runs the RpfStatsDump program end to end on RPF7 packfiles built byte by byte in a temporary
 * folder, then checks the CSV it writes and the lines it logs to the console. Each test lays out
 * folders with Folder and packfiles with WriteRpf, calls Run with command-line arguments, and
 * reads the output file back. xUnit makes a new instance for each test, so each test gets its own
 * root, which Dispose deletes along with everything under it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace RpfStatsDump.Tests
{
    // One class, so that the runs, which swap the console, go one after another.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Entry type values as the test tables store them: directories carry one fixed value,
        /// resources have the top bit set, and plain files use zero.
        /// </summary>
        private const uint DirectoryType = 0x7FFFFF00;
        private const uint ResourceType = 0x80000000;
        private const uint BinaryType = 0;
        private const uint OpenEncryption = 0x4E45504F;
        /// <summary>
        /// This value is neither zero nor the open value, and the expected output counts a file
        /// that carries it as unreadable.
        /// </summary>
        private const uint AesEncryption = 0x0FFFFFF9;

        private String root = Directory.CreateTempSubdirectory("rpfstats").FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void StatsJobCountsEachRpfAndGivesUnreadableOnesZeros()
        {
            // vehicles.rpf lies one level below the folder named on the command line, so its
            // expected row requires the search to go into subfolders.
            String first = Folder("first", "sub");
            String second = Folder("second");
            // Expected row 4,5,1,1,1,1: the four resources plus readme.txt make five files, .ydr,
            // .yft, .ytd and .ydd give one each, and the two directory entries count in neither
            // total.
            String vehicles = WriteRpf(Path.Combine(first, "vehicles.rpf"), 0, ("", DirectoryType),
                ("car.ydr", ResourceType), ("car.ytd", ResourceType), ("wheel.yft", ResourceType),
                ("peds.ydd", ResourceType), ("readme.txt", BinaryType), ("models", DirectoryType));
            // BIG.WDR is expected to count as a drawable despite its case and extension, while
            // car.ydr.bak counts only as a file, giving the row 1,2,1,0,0,0.
            String props = WriteRpf(Path.Combine(second, "props.rpf"), OpenEncryption, ("", DirectoryType),
                ("BIG.WDR", ResourceType), ("car.ydr.bak", BinaryType));
            String encrypted = WriteRpf(Path.Combine(second, "encrypted.rpf"), AesEncryption, ("", DirectoryType),
                ("car.ydr", ResourceType));
            byte[] bytes = File.ReadAllBytes(vehicles);
            String truncated = Path.Combine(second, "truncated.rpf");
            // The first 40 bytes hold the header but not the 112-byte table it announces (7
            // entries of 16 bytes), so the file is too short.
            File.WriteAllBytes(truncated, bytes.Take(40).ToArray());
            String rpf6 = Path.Combine(second, "rpf6.rpf");
            // Changes the low byte of the magic number, so the header no longer matches.
            bytes[0] = (byte)'6';
            File.WriteAllBytes(rpf6, bytes);
            String text = Path.Combine(second, "text.rpf");
            // Ten bytes, shorter than the 16-byte header.
            File.WriteAllText(text, "not an RPF");
            String csv = Path.Combine(root, "stats.csv");

            // --output is passed as a separate argument here and as --output= in the compare test,
            // so both forms are exercised.
            String log = Run("--output", csv, Path.Combine(root, "first"), second);

            String[] unreadable = new String[] { encrypted, truncated, rpf6, text };
            foreach (String filename in unreadable)
                Assert.Contains("Failed to load RPF: " + filename, log);
            String[] lines = File.ReadAllLines(csv);
            Assert.Equal("Filename,Resources,Files,Drawables,Fragments,TXD,DrawDict", lines[0]);
            String[] expected = unreadable.Select(filename => filename + ",0,0,0,0,0,0")
                .Append(vehicles + ",4,5,1,1,1,1").Append(props + ",1,2,1,0,0,0").ToArray();
            // Both sides are sorted, so the order in which the program writes its rows does not
            // matter.
            Assert.Equal(expected.OrderBy(line => line), lines.Skip(1).OrderBy(line => line));
        }

        [Fact]
        public void CompareJobListsWhatTheSecondFoldersTwinAdds()
        {
            String first = Folder("a");
            String twin = WriteRpf(Path.Combine(Folder("b", "deep"), "x.rpf"), 0, ("", DirectoryType),
                ("a.ydr", ResourceType), ("c.yft", ResourceType), ("d.txt", BinaryType));
            // Only x.rpf has a twin in the second folder, and that twin is matched by file name
            // though it lies deeper; lonely.rpf has none and is expected to give no row.
            WriteRpf(Path.Combine(first, "x.rpf"), 0, ("", DirectoryType), ("a.ydr", ResourceType), ("b.ytd", ResourceType));
            WriteRpf(Path.Combine(first, "lonely.rpf"), 0, ("", DirectoryType), ("e.ydr", ResourceType));
            String csv = Path.Combine(root, "compare.csv");
            // The run must replace this stale content, not append to it.
            File.WriteAllText(csv, "left over from an earlier run\n");

            Run("--compare", "--directory1", first, "--directory2", Path.Combine(root, "b"), "--output=" + csv);

            // The twin adds c.yft and d.txt. a.ydr and the empty root name are in both files, and
            // b.ytd, found only in the first folder, is not listed.
            Assert.Equal("RPF Name,Unique Files" + Environment.NewLine + twin + ",2,c.yft,d.txt\n",
                File.ReadAllText(csv));
        }

        [Fact]
        public void CompareWithOneFolderWritesNothing()
        {
            String csv = Path.Combine(root, "compare.csv");

            String log = Run("--compare", "--directory1", root, "--output", csv);

            Assert.Contains("Directory1 and Directory2 must both be specified for compare to work", log);
            // With only --directory1 given, the run must stop before it creates the output file.
            Assert.False(File.Exists(csv));
        }

        private String Folder(params String[] names)
        {
            // Folder("b", "deep") creates root/b/deep, with any missing parents, and returns its
            // full path.
            return Directory.CreateDirectory(Path.Combine(names.Prepend(root).ToArray())).FullName;
        }

        // Runs the program as its users do and returns what it logged to the console.
        private static String Run(params String[] args)
        {
            // Invoke wraps any exception from Main, and the finally block still puts the console
            // back, so later tests log normally.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is looked up as a non-public static method and receives all the arguments
                // as one string array.
                Assembly.Load("RpfStatsDump").GetType("RpfStatsDump.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // RPF7: header, 16-byte entries (name offset, type), then the zero-terminated names.
        private static String WriteRpf(String path, uint encryption, params (String Name, uint Type)[] entries)
        {
            // Each name is followed by a zero byte, and ASCII gives one byte per character: for ""
            // then "car.ydr", the offsets are 0 and 1, and the next name starts at 9.
            byte[] names = Encoding.ASCII.GetBytes(String.Concat(entries.Select(entry => entry.Name + "\0")));
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x52504637u);
                writer.Write(entries.Length);
                writer.Write(names.Length);
                writer.Write(encryption);
                int nameOffset = 0;
                foreach ((String Name, uint Type) entry in entries)
                {
                    // Each entry is a 2-byte name offset, 2 zero bytes, a 4-byte type and 8 zero
                    // bytes, 16 bytes in all; offsets must stay below 65536 to survive the ushort
                    // cast.
                    writer.Write((ushort)nameOffset);
                    writer.Write((ushort)0);
                    writer.Write(entry.Type);
                    writer.Write(0L);
                    nameOffset += entry.Name.Length + 1;
                }
                writer.Write(names);
            }
            return path;
        }
    }
}
