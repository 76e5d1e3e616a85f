// Stand-in for SQL Server and SQL Server Management Objects (SMO), not the real library. It has
// only the members that DecompressBackupApplication calls and does their work on this machine's
// folders: the folder named by SQLSERVER_STANDIN_DIR holds one sub-folder per instance, with an
// optional logins.txt (lines "user:password"); a backup file is a zip archive with one entry per
// database file, named by its logical name plus extension (".ldf" for a log file); and an instance
// records each database it holds in "<name>.database" in its folder, a line per file: logical
// name, type and physical path, separated by tabs.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Management.Common
{
    public class StandInConnection
    {
        public ConnectionState State { get; internal set; }
    }

    public class ServerConnection
    {
        private readonly string serverName;
        private readonly string login;
        private readonly string password;

        public ServerConnection(string serverInstance) : this(serverInstance, null, null)
        {
        }

        public ServerConnection(string serverInstance, string userName, string password)
        {
            serverName = serverInstance;
            login = userName;
            this.password = password;
        }

        /// <summary>
        /// StatementTimeout is stored but never applied here; in SMO it sets the timeout for the
        /// statements the connection runs.
        /// </summary>
        public int StatementTimeout { get; set; }

        public StandInConnection SqlConnectionObject { get; } = new StandInConnection();

        internal string InstanceFolder
        {
            get
            {
                if (!StandIn.InstanceNames().Contains(serverName))
                    throw new Exception($"Failed to connect to server {serverName}. The server was not found or was not accessible.");
                return Path.Combine(StandIn.Root, serverName);
            }
        }

        /// <summary>
        /// Failures here raise a plain Exception, whereas SMO's Connect raises
        /// ConnectionFailureException.
        /// </summary>
        public void Connect()
        {
            string logins = Path.Combine(InstanceFolder, "logins.txt");
            if (!string.IsNullOrEmpty(login) && !(File.Exists(logins) && File.ReadAllLines(logins).Contains(login + ":" + password)))
                throw new Exception($"Login failed for user '{login}'.");
            SqlConnectionObject.State = ConnectionState.Open;
        }

        public void Disconnect()
        {
            SqlConnectionObject.State = ConnectionState.Closed;
        }

        public int ExecuteNonQuery(string sqlCommand)
        {
            var verify = Regex.Match(sqlCommand, @"^RESTORE VERIFYONLY FROM DISK = N'((?:[^']|'')*)'$");
            var backup = Regex.Match(sqlCommand, @"^BACKUP DATABASE \[((?:[^\]]|\]\])*)\] TO DISK = N'((?:[^']|'')*)' WITH INIT, CHECKSUM(, NO_COMPRESSION)?;$");
            if (verify.Success)
                Verify(verify.Groups[1].Value.Replace("''", "'"));
            else if (backup.Success)
                Backup(backup.Groups[1].Value.Replace("]]", "]"), backup.Groups[2].Value.Replace("''", "'"),
                    backup.Groups[3].Success ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            else
                throw new Exception("The stand-in runs only RESTORE VERIFYONLY and BACKUP DATABASE: " + sqlCommand);
            return 0;
        }

        private static void Verify(string path)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(path))
                    foreach (var entry in archive.Entries)
                        using (var stream = entry.Open())
                            stream.CopyTo(Stream.Null);
            }
            catch (InvalidDataException ex)
            {
                throw new Exception($"The backup set on file '{path}' is damaged: {ex.Message}", ex);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Exception($"Cannot open backup device '{path}': {ex.Message}", ex);
            }
        }

        private void Backup(string databaseName, string path, CompressionLevel level)
        {
            string record = StandIn.RecordPath(InstanceFolder, databaseName);
            if (!File.Exists(record))
                throw new Exception($"Database '{databaseName}' does not exist.");
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (string[] file in File.ReadAllLines(record).Select(line => line.Split('\t')))
                    archive.CreateEntryFromFile(file[2], file[0] + Path.GetExtension(file[2]), level);
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    internal static class StandIn
    {
        internal static string Root => Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");

        internal static IEnumerable<string> InstanceNames()
        {
            return string.IsNullOrEmpty(Root) || !Directory.Exists(Root)
                ? Enumerable.Empty<string>()
                : Directory.GetDirectories(Root).Select(Path.GetFileName);
        }

        internal static string RecordPath(string instanceFolder, string databaseName)
        {
            return Path.Combine(instanceFolder, databaseName + ".database");
        }

        internal static string FileType(ZipArchiveEntry entry)
        {
            return Path.GetExtension(entry.Name).Equals(".ldf", StringComparison.OrdinalIgnoreCase) ? "L" : "D";
        }
    }

    public static class SmoApplication
    {
        /// <summary>
        /// localOnly is ignored here, and the table has only a Name column, while SMO's table also
        /// carries columns such as Server, Instance and Version.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            foreach (string name in StandIn.InstanceNames())
                table.Rows.Add(name);
            return table;
        }
    }

    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
            Databases = new DatabaseCollection(serverConnection);
        }

        public ServerConnection ConnectionContext { get; }

        public DatabaseCollection Databases { get; }

        public void KillAllProcesses(string databaseName)
        {
            // The stand-in has no sessions to end.
        }
    }

    public class DatabaseCollection
    {
        private readonly ServerConnection connection;

        internal DatabaseCollection(ServerConnection connection)
        {
            this.connection = connection;
        }

        public bool Contains(string name)
        {
            return File.Exists(StandIn.RecordPath(connection.InstanceFolder, name));
        }

        public Database this[string name] => Contains(name) ? new Database(StandIn.RecordPath(connection.InstanceFolder, name)) : null;
    }

    public class Database
    {
        private readonly string recordPath;

        internal Database(string recordPath)
        {
            this.recordPath = recordPath;
        }

        public void Drop()
        {
            foreach (string line in File.ReadAllLines(recordPath))
                File.Delete(line.Split('\t')[2]);
            File.Delete(recordPath);
        }
    }

    public enum RestoreActionType
    {
        Database
    }

    public enum DeviceType
    {
        File
    }

    public class RelocateFile
    {
        public RelocateFile(string logicalFileName, string physicalFileName)
        {
            LogicalFileName = logicalFileName;
            PhysicalFileName = physicalFileName;
        }

        public string LogicalFileName { get; }

        public string PhysicalFileName { get; }
    }

    public class BackupDeviceList : List<string>
    {
        /// <summary>
        /// deviceType is ignored and only the name is kept, whereas SMO's BackupDeviceList holds
        /// BackupDeviceItem objects.
        /// </summary>
        public void AddDevice(string name, DeviceType deviceType)
        {
            Add(name);
        }
    }

    public class Restore
    {
        public string Database { get; set; }

        public RestoreActionType Action { get; set; }

        public bool ReplaceDatabase { get; set; }

        public BackupDeviceList Devices { get; } = new BackupDeviceList();

        public List<RelocateFile> RelocateFiles { get; } = new List<RelocateFile>();

        /// <summary>
        /// The table has only LogicalName and Type, while SQL Server's file list also reports
        /// physical names, sizes and more.
        /// </summary>
        public DataTable ReadFileList(Server srv)
        {
            var table = new DataTable();
            table.Columns.Add("LogicalName");
            table.Columns.Add("Type");
            using (var archive = ZipFile.OpenRead(Devices[0]))
                foreach (var entry in archive.Entries)
                    table.Rows.Add(Path.GetFileNameWithoutExtension(entry.Name), StandIn.FileType(entry));
            return table;
        }

        public void SqlRestore(Server srv)
        {
            if (srv.Databases.Contains(Database))
            {
                if (!ReplaceDatabase)
                    throw new Exception($"The database '{Database}' already exists.");
                srv.Databases[Database].Drop();
            }
            string folder = srv.ConnectionContext.InstanceFolder;
            var lines = new List<string>();
            using (var archive = ZipFile.OpenRead(Devices[0]))
                foreach (var entry in archive.Entries)
                {
                    string logicalName = Path.GetFileNameWithoutExtension(entry.Name);
                    string path = RelocateFiles.FirstOrDefault(r => r.LogicalFileName == logicalName)?.PhysicalFileName
                        ?? Path.Combine(folder, entry.Name);
                    entry.ExtractToFile(path, true);
                    lines.Add(string.Join("\t", logicalName, StandIn.FileType(entry), path));
                }
            File.WriteAllLines(StandIn.RecordPath(folder, Database), lines);
        }
    }
}
