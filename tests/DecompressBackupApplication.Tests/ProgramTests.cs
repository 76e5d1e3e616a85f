using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DecompressBackupApplication.Tests
{
    // Each test runs the built program as a user does, against the SQL Server stand-in in
    // stubs/Smo, whose instances are the sub-folders of SQLSERVER_STANDIN_DIR.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The three payloads differ in length and content, so a swapped, truncated or recompressed
        /// entry fails the byte comparisons; the byte cast wraps modulo 256, e.g. i = 40 gives 280,
        /// stored as 24.
        /// </summary>
        private static readonly byte[] DataBytes = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
        private static readonly byte[] ArchiveBytes = Enumerable.Range(0, 30000).Select(i => (byte)(i * 3)).ToArray();
        private static readonly byte[] LogBytes = Enumerable.Repeat((byte)'L', 20000).ToArray();

        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test gets its own
        /// temporary folder, created before the test body runs.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("decompress").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Instances(params string[] names)
        {
            string root = Path.Combine(dir, "instances");
            foreach (string name in names)
                Directory.CreateDirectory(Path.Combine(root, name));
            return root;
        }

        private string Backup(string name)
        {
            string path = Path.Combine(dir, name + ".bak");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var stream = archive.CreateEntry(name + ".mdf", CompressionLevel.Optimal).Open())
                    stream.Write(DataBytes);
                using (var stream = archive.CreateEntry("Archive.mdf", CompressionLevel.Optimal).Open())
                    stream.Write(ArchiveBytes);
                using (var stream = archive.CreateEntry(name + "_log.ldf", CompressionLevel.Optimal).Open())
                    stream.Write(LogBytes);
            }
            return path;
        }

        private static string Run(string instancesDir, params string[] args)
        {
            // Only standard output is redirected; it is read to the end before WaitForExit, so a
            // full pipe cannot stall the child, and trimming drops trailing newlines before
            // comparison.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DecompressBackupApplication.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["SQLSERVER_STANDIN_DIR"] = instancesDir;
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        private static byte[] Content(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void MissingArgumentOrFileIsReported()
        {
            string instances = Instances("MAIN");
            // With no argument the program prints "NO"; with a backup path that does not exist it
            // prints "File Not Exist".
            Assert.Equal("NO", Run(instances));
            Assert.Equal("File Not Exist", Run(instances, Path.Combine(dir, "Missing.bak") + "|MAIN||"));
        }

        [Fact]
        public void WindowsAuthenticationWritesUncompressedCopyAndCleansUp()
        {
            string instances = Instances("MAIN");
            string bak = Backup("Sales");
            string existingFile = Path.Combine(dir, "Sales.mdf");
            File.WriteAllText(existingFile, "existing");
            string existingRecord = Path.Combine(instances, "MAIN", "Sales.database");
            File.WriteAllText(existingRecord, "Sales\tD\t" + existingFile);

            string output = Run(instances, bak + "|MAIN||");

            Assert.Equal(Path.Combine(dir, "Sales_Decompressed.bak"), output);
            using (var archive = ZipFile.OpenRead(output))
            {
                Assert.All(archive.Entries, entry => Assert.Equal(entry.Length, entry.CompressedLength));
                Assert.Equal(DataBytes, Content(archive.GetEntry("Sales.mdf")));
                Assert.Equal(ArchiveBytes, Content(archive.GetEntry("Archive.mdf")));
                Assert.Equal(LogBytes, Content(archive.GetEntry("Sales_log.ldf")));
            }
            // The database already on the instance under the backup's name is kept, and the
            // restored copy's files are gone.
            Assert.Equal("Sales\tD\t" + existingFile, File.ReadAllText(existingRecord));
            Assert.Equal("existing", File.ReadAllText(existingFile));
            // Ordinal order puts "Sales.bak" before "Sales.mdf" before "Sales_Decompressed.bak",
            // because '.' (0x2E) sorts below '_' (0x5F); any extra file left in the folder would
            // break this match.
            Assert.Equal(new[] { bak, existingFile, output }, Directory.GetFiles(dir).Order(StringComparer.Ordinal));
            // Only "Sales.database" should be left in MAIN, since no logins.txt was written there.
            Assert.Single(Directory.GetFiles(Path.Combine(instances, "MAIN")));

            // The first output file is still present, so the second run must pick a new name with
            // a "_1" suffix.
            Assert.Equal(Path.Combine(dir, "Sales_Decompressed_1.bak"), Run(instances, bak + "|MAIN||"));
        }

        [Fact]
        public void SqlAuthenticationChecksTheLogin()
        {
            string instances = Instances("MAIN");
            File.WriteAllText(Path.Combine(instances, "MAIN", "logins.txt"), "sa:secret\n");
            string bak = Backup("Sales");

            Assert.Equal(Path.Combine(dir, "Sales_Decompressed.bak"), Run(instances, bak + "|MAIN|sa|secret"));
            Assert.Equal("AuthenticationFailed", Run(instances, bak + "|MAIN|sa|wrong"));
        }

        [Fact]
        public void NamedServerThatIsNotThereIsNotDetected()
        {
            Assert.Equal("ServerNotDetected", Run(Instances("MAIN"), Backup("Sales") + "|GONE||"));
        }

        [Fact]
        public void DiscoveryUsesInstancesOtherThanExpress()
        {
            string bak = Backup("Sales");
            string root = Instances("SQLEXPRESS", "MAIN");
            // Without a server part the program finds an instance itself: with MAIN present it
            // succeeds, with only SQLEXPRESS left it prints "ConnectionFailed", and with no
            // instances it prints "ServerNotDetected".
            Assert.Equal(Path.Combine(dir, "Sales_Decompressed.bak"), Run(root, bak));

            Directory.Delete(Path.Combine(root, "MAIN"));
            Assert.Equal("ConnectionFailed", Run(root, bak));

            Directory.Delete(Path.Combine(root, "SQLEXPRESS"));
            Assert.Equal("ServerNotDetected", Run(root, bak));
        }

        [Fact]
        public void DamagedBackupIsCorrupted()
        {
            string bak = Path.Combine(dir, "Damaged.bak");
            File.WriteAllBytes(bak, Enumerable.Repeat((byte)0x55, 1000).ToArray());
            Assert.Equal("CORRUPTED", Run(Instances("MAIN"), bak + "|MAIN||"));
        }
    }
}
