/*
 * Takes a SQL Server .bak file, restores it on an instance under a free database name, writes an
 * uncompressed copy with BACKUP DATABASE next to it, then drops that database and deletes its data
 * and log files. Main parses the argument and, when the drive looks short of space, copies the
 * file to a folder under CommonApplicationData. It then uses either the given server or each
 * detected non-Express instance in turn. TryWindowsAuthentication and TrySqlAuthentication open a
 * connection and hand it to PerformRestore, which verifies, restores, backs up and cleans up in
 * that order. One status string, passed by ref through all three, ends as the new backup's path or
 * a code such as CORRUPTED, and Main writes it to the console.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using log4net;

namespace DecompressBackupApplication
{
    /// <summary>
    /// All members are static and run on one thread; results flow back through return values and
    /// the shared ref string rather than fields.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Every message in this class, progress included, is written at Error level through this
        /// logger. Its settings come from the XmlConfigurator call at the start of Main.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Returns 0 on every path, so the outcome is carried only by the single console line each
        /// path writes, such as a file path, NO, File Not Exist or a status code.
        /// </summary>
        static int Main(string[] args)
        {
            // Must run before the first log call; until it does, the logger has no configured
            // output.
            log4net.Config.XmlConfigurator.Configure();

            // Shared by ref with the Try methods and PerformRestore. It stays null until one of
            // them sets it, which is why the console writes fall back to fixed texts with ??.
            string finalResult = null;

            try
            {
                // A missing or blank first argument ends the run at once with NO; no instance is
                // contacted.
                if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
                {
                    log.Error("No backup file path provided.");
                    Console.WriteLine("NO");
                    return 0;
                }

                // The argument has the form path|server|user|password, optionally wrapped in
                // quotes. For example "C:\b\X.bak|SRV\I1|sa|pw" gives filePath C:\b\X.bak, server
                // SRV\I1, username sa, password pw. Missing trailing fields become empty strings.
                string raw = args[0].Trim('"');
                string[] parts = raw.Split('|');

                string filePath = parts.Length > 0 ? parts[0] : "";
                string server = parts.Length > 1 ? parts[1] : "";
                string username = parts.Length > 2 ? parts[2] : "";
                string password = parts.Length > 3 ? parts[3] : "";

                // A relative path is tested against the process's current directory, the same base
                // GetFullPath uses just below.
                if (!System.IO.File.Exists(filePath))
                {
                    log.Error("Bak file does not exist.");
                    Console.WriteLine("File Not Exist");
                    return 0;
                }

                // A bare or relative name is made full here; the server would resolve it against its
                // own folder.
                filePath = System.IO.Path.GetFullPath(filePath);
                // bakFolder receives the restored data and log files and the new uncompressed
                // backup. The current directory is used only when GetDirectoryName returns null,
                // as for a bare root path.
                string bakFolder = System.IO.Path.GetDirectoryName(filePath) ?? System.IO.Directory.GetCurrentDirectory();
                // Used only for the log line below; PerformRestore derives its own name from the
                // path it is given.
                string backupDBName = System.IO.Path.GetFileNameWithoutExtension(filePath);

                log.Error($"Database Name: {backupDBName}");
                log.Error($"Backup Folder: {bakFolder}");

                // --- Space check & move to ProgramData if insufficient ---
                try
                {
                    var bakInfo = new System.IO.FileInfo(filePath);
                    long bakSize = bakInfo.Length;
                    // The factor of 8 leaves room on the same drive for the restored data and log
                    // files plus the uncompressed backup. For example, a 1 GB .bak needs 8 GB free
                    // or the file is copied elsewhere.
                    long requiredSpace = bakSize * 8L; // estimate
                    string driveRoot = System.IO.Path.GetPathRoot(filePath);
                    var drive = new System.IO.DriveInfo(driveRoot);
                    long freeSpace = drive.AvailableFreeSpace;
                    log.Error($"BAK size: {bakSize / (1024 * 1024)} MB, Required: {requiredSpace / (1024 * 1024)} MB, Free: {freeSpace / (1024 * 1024)} MB");

                    // When space is short, the original file stays in place and a copy is used
                    // from then on.
                    if (freeSpace < requiredSpace)
                    {
                        log.Error("Not enough space on original drive. Moving .bak to C:\\ProgramData...");
                        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        string altFolder = System.IO.Path.Combine(programData, "DecompressBackup_Files");
                        System.IO.Directory.CreateDirectory(altFolder);

                        string newBakPath = System.IO.Path.Combine(altFolder, bakInfo.Name);
                        // A file of the same name left there by an earlier run is overwritten; only the
                        // given file itself, when it already lies in that folder, is reused.
                        if (filePath != newBakPath)
                        {
                            System.IO.File.Copy(filePath, newBakPath, true);
                            log.Error($"Copied .bak to {newBakPath}");
                        }
                        else
                        {
                            log.Error($"File already exists at {newBakPath}, reusing existing copy.");
                        }

                        // point to new location
                        filePath = newBakPath;
                        bakFolder = altFolder;
                    }
                }
                catch (Exception exSpace)
                {
                    // A failure anywhere in the check is only logged. The run continues with
                    // filePath and bakFolder as they stood, which are the original values unless
                    // the copy had already finished.
                    log.Error("Space check failed: " + exSpace);
                }

                // enumerate instances
                DataTable instances = null;
                try
                {
                    // The true argument limits enumeration to local instances. The table is needed
                    // only when no server was given in the argument.
                    instances = SmoApplication.EnumAvailableSqlServers(true);
                    log.Error($"Detected {instances.Rows.Count} SQL instances.");
                }
                catch (Exception ex)
                {
                    // On failure instances stays null, which later leads to ServerNotDetected if
                    // no server was given.
                    log.Error("Error enumerating SQL instances: " + ex);
                }

                bool success = false;

                // An explicit server skips the instance loop entirely. An empty username selects
                // Windows authentication; otherwise SQL authentication is used with the given
                // password.
                if (!string.IsNullOrEmpty(server))
                {
                    log.Error($"Credentials detected from arguments: Server={server}, User={(string.IsNullOrEmpty(username) ? "(windows auth)" : username)}");

                    if (string.IsNullOrEmpty(username))
                        success = TryWindowsAuthentication(server, filePath, bakFolder, ref finalResult);
                    else
                        success = TrySqlAuthentication(server, username, password, filePath, bakFolder, ref finalResult);


                    if (success)
                    {
                        log.Error(" In Final output 1: " + finalResult);
                        // On success finalResult holds the path of the new uncompressed backup,
                        // which is what the caller reads from the console.
                        Console.WriteLine(finalResult ?? "SUCCESS");
                    }
                    else
                    {
                        log.Error(" In Final output 2: " + finalResult);
                        Console.WriteLine(finalResult ?? "AuthenticationFailed");
                    }

                    // Each exit path waits 5 seconds before returning.
                    System.Threading.Thread.Sleep(5000);
                    return 0;
                }

                // No server — try detected instances
                if (instances == null || instances.Rows.Count == 0)
                {
                    log.Error("No SQL instances detected.");
                    log.Error(" In No SQL Server Detected: " + finalResult);
                    Console.WriteLine("ServerNotDetected");

                    System.Threading.Thread.Sleep(5000);
                    return 0;
                }

                // Instances are tried in table order, with Windows authentication only. The first
                // one that produces the backup ends the loop.
                foreach (DataRow row in instances.Rows)
                {
                    string sqlName = row["Name"].ToString();

                    // Express editions are recognised only by the substring EXPRESS in the
                    // instance name, ignoring case.
                    if (sqlName.IndexOf("EXPRESS", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Error($"Skipping SQL Express instance: {sqlName}");
                        continue;
                    }

                    log.Error($"========== Trying SQL Instance Detected by SMO: {sqlName} ==========");

                    // finalResult carries over between iterations. A CORRUPTED, INCOMPATIBLE or
                    // AccessDenied code left by an earlier instance survives a later instance's
                    // non-network connection failure, because the catch in
                    // TryWindowsAuthentication keeps those three.
                    if (TryWindowsAuthentication(sqlName, filePath, bakFolder, ref finalResult))
                    {
                        success = true;
                        break;
                    }

                    // These two codes come from the backup file itself, not from the instance.
                    // Trying another instance would give the same outcome, so the loop stops
                    // early. AccessDenied depends on the instance's service account, so the next
                    // instance is still tried.
                    if (finalResult == "CORRUPTED" || finalResult == "INCOMPATIBLE")
                        break;
                }

                // After a failed loop the printed code is the one left by the last instance tried,
                // or ConnectionFailed if none set one.
                if (success)
                {
                    log.Error(" In Final output 1: " + finalResult);
                    Console.WriteLine(finalResult ?? "SUCCESS");
                }
                else
                {
                    log.Error("  In Final output 2: " + finalResult);
                    Console.WriteLine(finalResult ?? "ConnectionFailed");
                }

                System.Threading.Thread.Sleep(5000);
                return 0;
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the inner handlers; the Try methods and
                // PerformRestore catch their own.
                log.Error("Top-level exception: " + ex);

                // Only the top exception's Message is matched here, not inner exceptions. The
                // first group that matches decides the code, so a message containing both corrupt
                // and login failed prints CORRUPTED.
                string msg = ex.Message.ToLowerInvariant();

                if (msg.Contains("corrupt") || msg.Contains("incorrectly formed") || msg.Contains("damaged") || msg.Contains("3183") || msg.Contains("3241"))
                    Console.WriteLine("CORRUPTED");
                else if (msg.Contains("different version") || msg.Contains("too recent") || msg.Contains("3169") || msg.Contains("3013"))
                    Console.WriteLine("INCOMPATIBLE");
                else if (msg.Contains("login failed") || msg.Contains("authentication"))
                    Console.WriteLine("AuthenticationFailed");
                else if (msg.Contains("network-related") || msg.Contains("instance-specific") || msg.Contains("not reachable") || msg.Contains("timeout"))
                    Console.WriteLine("NetworkError");
                else
                    Console.WriteLine("ConnectionFailed");

                System.Threading.Thread.Sleep(5000);
                return 0;
            }
        }

        /// <summary>
        /// Connects with the current Windows identity and runs PerformRestore; returns its result
        /// or false on a connection error, with result set to a status code.
        /// </summary>
        static bool TryWindowsAuthentication(string serverName, string bakFilePath, string bakFolder, ref string result)
        {
            try
            {
                // StatementTimeout is in seconds. PerformRestore lowers it to 300 before
                // verifying.
                var connection = new ServerConnection(serverName)
                {
                    StatementTimeout = 600
                };
                var server = new Server(connection);
                // Connect throws on an unreachable instance or a rejected login, which the catch
                // below turns into a status code.
                server.ConnectionContext.Connect();

                log.Error($"[Instance: {serverName}] Connected via Windows Authentication.");

                // PerformRestore handles its own exceptions, so the catch below is reached by
                // failures in building or opening the connection.
                bool ok = PerformRestore(server, bakFilePath, bakFolder, serverName, ref result);

                log.Error($"Instance: {serverName} In TryWindowsAuthentication 1: " + result);
                return ok;
            }
            catch (Exception ex)
            {
                log.Error($"[Instance: {serverName}] Windows authentication failed: {ex}");

                // Network-related phrases map to ServerNotDetected. Any other failure becomes
                // AuthenticationFailed, unless result already holds CORRUPTED, INCOMPATIBLE or
                // AccessDenied from an earlier instance, which is kept.
                string msg = ex.Message.ToLowerInvariant();

                if (msg.Contains("network-related") || msg.Contains("instance-specific") || msg.Contains("not reachable") ||
                    msg.Contains("sql server does not exist") || msg.Contains("provider: named pipes provider") || msg.Contains("could not open a connection") ||
                    msg.Contains("error locating server") || msg.Contains("server was not found"))

                    result = "ServerNotDetected";
                else if (string.IsNullOrEmpty(result) || (result != "CORRUPTED" && result != "INCOMPATIBLE" && result != "AccessDenied"))
                    result = "AuthenticationFailed";

                log.Error($"Instance: {serverName} In TryWindowsAuthentication 2: " + result);
                return false;
            }
        }

        /// <summary>
        /// Same flow as TryWindowsAuthentication but with a SQL login. Here the catch always
        /// overwrites result, so no earlier code is kept.
        /// </summary>
        static bool TrySqlAuthentication(string serverName, string username, string password, string bakFilePath, string bakFolder, ref string result)
        {
            try
            {
                var connection = new ServerConnection(serverName, username, password)
                {
                    StatementTimeout = 600
                };
                var server = new Server(connection);
                server.ConnectionContext.Connect();

                // The password is never written to the log; only the username appears.
                log.Error($"[Instance: {serverName}] Connected via SQL Authentication ({username}).");

                bool ok = PerformRestore(server, bakFilePath, bakFolder, serverName, ref result);

                log.Error($"Instance: {serverName} In TrySqlAuthentication 1: " + result);
                return ok;
            }
            catch (Exception ex)
            {
                log.Error($"[Instance: {serverName}] SQL authentication failed for {username}: {ex}");

                string msg = ex.Message.ToLowerInvariant();

                // Phrases are tested in order: network problems give ServerNotDetected, login or
                // password wording gives AuthenticationFailed, and every other message, timeouts
                // included, gives ConnectionFailed.
                if (msg.Contains("network-related") || msg.Contains("instance-specific") || msg.Contains("the server was not found") ||
                    msg.Contains("sql server does not exist") || msg.Contains("provider: named pipes provider") || msg.Contains("error: 40") ||
                    msg.Contains("could not open a connection") || msg.Contains("error locating server") || msg.Contains("the network path was not found") ||
                    msg.Contains("no such host") || msg.Contains("failed to connect to server") || msg.Contains("not accessible") || msg.Contains("server not found"))

                    result = "ServerNotDetected";
                else if (msg.Contains("login failed") || msg.Contains("authentication") || msg.Contains("password"))
                    result = "AuthenticationFailed";
                else if (msg.Contains("timeout") || msg.Contains("transport-level error") || msg.Contains("establishing a connection"))
                    result = "ConnectionFailed";
                else
                    result = "ConnectionFailed";

                log.Error($"Instance: {serverName} In TrySqlAuthentication 2: " + result);
                return false;
            }
        }

        /// <summary>
        /// Runs verify, name choice, file relocation, restore, uncompressed backup, drop and file
        /// deletion in that order on one connection. Returns true only when the new backup file
        /// exists at the end. Every exit disconnects the server in the finally block.
        /// </summary>
        static bool PerformRestore(Server server, string bakFilePath, string bakFolder, string serverName, ref string result)
        {
            // The name comes from the path actually used, which may be the copy made by the space
            // check in Main.
            string bakName = System.IO.Path.GetFileNameWithoutExtension(bakFilePath);
            string newDBName = bakName;
            // Data and log files are both placed in the backup's folder, so that folder must be
            // writable by the SQL Server service account.
            string backupMDFPath = bakFolder;
            string backupLDFPath = bakFolder;

            // Collects each physical path handed to the restore. It prevents two files from
            // getting the same path, and step 7 deletes everything in it.
            var tempFiles = new System.Collections.Generic.List<string>();

            try
            {
                // --- Ensure connection open before any SMO calls ---
                try
                {
                    // Connect is called only when no open connection exists, so a connection
                    // already opened by the caller is reused.
                    if (server.ConnectionContext.SqlConnectionObject == null ||
                        server.ConnectionContext.SqlConnectionObject.State != ConnectionState.Open)
                    {
                        log.Error($"[Instance: {serverName}] Opening connection (for SMO operations)...");
                        server.ConnectionContext.Connect();
                    }
                }
                catch (Exception exConn)
                {
                    log.Error($"[Instance: {serverName}] Could not ensure SMO connection: {exConn}");
                    result = "ConnectionFailed";
                    log.Error($"[Instance: {serverName}] In Perform Restore 7: " + result);
                    return false;
                }

                // 1) VERIFYONLY via T-SQL
                log.Error($"[Instance: {serverName}] Running RESTORE VERIFYONLY...");
                // Single quotes are doubled to embed the path in an N'...' literal; for example
                // O'Neil.bak becomes N'...O''Neil.bak'.
                string verifySql = "RESTORE VERIFYONLY FROM DISK = N'" + bakFilePath.Replace("'", "''") + "'";
                try
                {
                    // This timeout, in seconds, stays set on the connection for the later
                    // statements sent through ExecuteNonQuery, including the BACKUP.
                    server.ConnectionContext.StatementTimeout = 300;
                    server.ConnectionContext.ExecuteNonQuery(verifySql);
                    log.Error($"[Instance: {serverName}] VERIFYONLY succeeded.");
                }
                catch (Exception exVerify)
                {
                    log.Error($"[Instance: {serverName}] VERIFYONLY failed: {exVerify}");
                    // ToString includes inner exceptions, so SQL error text wrapped by SMO is
                    // matched too. Groups are tested in order, so corruption wording wins over
                    // version or access wording. Listed error numbers are matched as plain text.
                    string msg = exVerify.ToString().ToLowerInvariant();
                    if (msg.Contains("corrupt") || msg.Contains("incorrectly formed") || msg.Contains("damaged") ||
                        msg.Contains("3183") || msg.Contains("3241"))
                        result = "CORRUPTED";
                    else if (msg.Contains("different version") || msg.Contains("too recent") || msg.Contains("incompatible with this server") ||
                             msg.Contains("backed up on a server running version") || msg.Contains("3169") || msg.Contains("3013"))
                        result = "INCOMPATIBLE";
                    else if (msg.Contains("operating system error 5") || msg.Contains("access is denied") || msg.Contains("cannot open backup device") ||
                             msg.Contains("failed to open the file") || msg.Contains("permission denied") || msg.Contains("the system cannot find the file specified") ||
                             msg.Contains("failed to access"))
                        result = "AccessDenied";
                    else
                        result = "VerifyFailed";

                    log.Error($"[Instance: {serverName}] In Perform Restore 6: " + result);
                    return false;
                }

                // ensure connection still open after Verify
                try
                {
                    // Checked again because a failed or long statement can leave the connection
                    // closed before the SMO calls that follow.
                    if (server.ConnectionContext.SqlConnectionObject == null ||
                        server.ConnectionContext.SqlConnectionObject.State != ConnectionState.Open)
                    {
                        log.Error($"[Instance: {serverName}] Re-opening connection after VERIFYONLY...");
                        server.ConnectionContext.Connect();
                    }
                }
                catch (Exception exConn2)
                {
                    log.Error($"[Instance: {serverName}] Could not reopen connection after VERIFYONLY: {exConn2}");
                    result = "ConnectionFailed";
                    log.Error($"[Instance: {serverName}] In Perform Restore 5: " + result);
                    return false;
                }

                // 2) Keep an existing DB with the same name: restore under a free name
                try
                {
                    // A database with the same name as the .bak file on the target instance is
                    // left alone; the backup is restored under the first free name with a numeric
                    // suffix, for example X_1, which steps 6 and 7 then drop and delete.
                    for (int dbIdx = 1; server.Databases.Contains(newDBName); dbIdx++)
                    {
                        log.Error($"[Instance: {serverName}] Database {newDBName} exists — restoring under another name.");
                        newDBName = $"{bakName}_{dbIdx}";
                    }
                }
                catch (Exception exCheck)
                {
                    // If the lookup fails, the restore goes ahead with the name reached so far.
                    log.Error($"[Instance: {serverName}] Failed to check for existing DB {newDBName}: {exCheck}");
                }

                // 3) Prepare restore
                var restore = new Restore
                {
                    Database = newDBName,
                    Action = RestoreActionType.Database,
                    ReplaceDatabase = true
                };
                // The backup file is the single device; ReplaceDatabase lets the restore proceed
                // without a tail-log backup check on the chosen name.
                restore.Devices.AddDevice(bakFilePath, DeviceType.File);

                // Read file list & relocate
                try
                {
                    // Yields one row per file stored in the backup, each with a logical name and a
                    // Type column.
                    DataTable fileList = restore.ReadFileList(server);
                    foreach (DataRow row in fileList.Rows)
                    {
                        string logicalName = row["LogicalName"].ToString();
                        string fileType = row["Type"].ToString();
                        // Data files (any Type other than "L") map to the .mdf path and log files
                        // to the _log.ldf path. A path taken by an earlier file of this backup, or
                        // by a file already in the folder, gets the next free numeric suffix, for
                        // example X_1.mdf.
                        string physicalPath = fileType == "L"
                            ? System.IO.Path.Combine(backupLDFPath, newDBName + "_log.ldf")
                            : System.IO.Path.Combine(backupMDFPath, newDBName + ".mdf");
                        // The suffix counter restarts for each file, and the suffix replaces the
                        // whole base name. For example, if X_log.ldf is taken, a log file gets
                        // X_1.ldf; if X.mdf is taken by the first data file, a second one gets
                        // X_1.mdf.
                        for (int fileIdx = 1; tempFiles.Contains(physicalPath) || System.IO.File.Exists(physicalPath); fileIdx++)
                            physicalPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(physicalPath), $"{newDBName}_{fileIdx}{System.IO.Path.GetExtension(physicalPath)}");

                        // Each logical file in the backup is redirected to the chosen path, so the
                        // restore never writes to the locations recorded in the backup.
                        restore.RelocateFiles.Add(new RelocateFile(logicalName, physicalPath));
                        tempFiles.Add(physicalPath);

                        log.Error($"[Instance: {serverName}] Relocate: {logicalName} → {physicalPath}");
                    }
                }
                catch (Exception exReadFile)
                {
                    log.Error($"[Instance: {serverName}] Could not read file list from backup: {exReadFile}");
                    result = "ReadFileListFailed";
                    log.Error($"[Instance: {serverName}] In Perform Restore 4: " + result);
                    return false;
                }

                // 4) Perform restore
                try
                {
                    log.Error($"[Instance: {serverName}] Executing SqlRestore...");
                    // A restore failure does not return here. It sets result and falls through, so
                    // the drop and file cleanup still run. The BACKUP below then fails but keeps a
                    // CORRUPTED or INCOMPATIBLE code.
                    restore.SqlRestore(server);
                    log.Error($"[Instance: {serverName}] Restore completed successfully.");
                }
                catch (Exception exRestore)
                {
                    log.Error($"[Instance: {serverName}] SqlRestore failed: {exRestore}");
                    // The first two groups repeat the verify step's matching. Any other restore
                    // failure is recorded as ConnectionFailed, and later steps can overwrite that
                    // code.
                    string msg = exRestore.ToString().ToLowerInvariant();
                    if (msg.Contains("corrupt") || msg.Contains("incorrectly formed") || msg.Contains("damaged") || msg.Contains("3183") || msg.Contains("3241"))
                        result = "CORRUPTED";
                    else if (msg.Contains("different version") || msg.Contains("too recent") || msg.Contains("3169") || msg.Contains("3013"))
                        result = "INCOMPATIBLE";
                    else
                        result = "ConnectionFailed";
                    // still continue to cleanup and attempt backup to detect final failure
                }

                // 5) BACKUP DATABASE to produce decompressed .bak (WITH INIT, CHECKSUM)
                // ensure connection open before backup
                try
                {
                    // A failure here returns at once, skipping the drop and file deletion steps
                    // below; only the disconnect in finally still runs.
                    if (server.ConnectionContext.SqlConnectionObject == null ||
                        server.ConnectionContext.SqlConnectionObject.State != ConnectionState.Open)
                        server.ConnectionContext.Connect();
                }
                catch (Exception exConn3)
                {
                    log.Error($"[Instance: {serverName}] Could not ensure connection before BACKUP: {exConn3}");
                    result = "ConnectionFailed";
                    log.Error($"[Instance: {serverName}] In Perform Restore 3: " + result);
                    return false;
                }

                // The output is named after the source file, not the database. If
                // X_Decompressed.bak exists, X_Decompressed_1.bak, then _2 and so on are tried
                // until a free name is found.
                string decompressedBakPath = System.IO.Path.Combine(bakFolder, bakName + "_Decompressed.bak");
                // ensure unique name
                string uniqueBak = decompressedBakPath;
                int idx = 1;
                while (System.IO.File.Exists(uniqueBak))
                {
                    uniqueBak = System.IO.Path.Combine(bakFolder, $"{bakName}_Decompressed_{idx}.bak");
                    idx++;
                }

                // Closing brackets in the name are doubled for the bracketed identifier and quotes
                // in the path for the literal. NO_COMPRESSION makes the output uncompressed and
                // CHECKSUM adds page checksums. INIT overwrites any media at that path, which the
                // loop above has already made unused.
                string backupSql = $"BACKUP DATABASE [{newDBName.Replace("]", "]]")}] TO DISK = N'{uniqueBak.Replace("'", "''")}' WITH INIT, CHECKSUM, NO_COMPRESSION;";
                log.Error($"[Instance: {serverName}] Running BACKUP DATABASE to create decompressed backup...");
                try
                {
                    server.ConnectionContext.ExecuteNonQuery(backupSql);
                    log.Error($"[Instance: {serverName}] Decompressed backup created: {uniqueBak}");
                }
                catch (Exception exBackup)
                {
                    log.Error($"[Instance: {serverName}] Backup creation failed: {exBackup}");
                    // A file-level code from the restore is kept so the caller learns the cause
                    // rather than the BACKUP failure that followed it.
                    if (result != "CORRUPTED" && result != "INCOMPATIBLE")
                        result = "BackupFailed";
                    // continue to cleanup
                }

                // 6) Drop restored DB (cleanup)
                try
                {
                    // KillAllProcesses ends sessions using the database so that Drop is not
                    // blocked by them.
                    if (server.Databases.Contains(newDBName))
                    {
                        server.KillAllProcesses(newDBName);
                        server.Databases[newDBName].Drop();
                        log.Error($"[Instance: {serverName}] Dropped restored DB after backup.");
                    }
                }
                catch (Exception exDrop)
                {
                    log.Error($"[Instance: {serverName}] Failed to drop restored DB after backup: {exDrop}");
                }

                // 7) Delete temporary relocated files
                foreach (var f in tempFiles)
                {
                    // Each deletion is tried on its own, so one locked file does not stop the
                    // others from being removed. The existence check and delete run on this
                    // machine's view of the path.
                    try
                    {
                        if (System.IO.File.Exists(f))
                        {
                            System.IO.File.Delete(f);
                            log.Error($"[Instance: {serverName}] Deleted file: {f}");
                        }
                    }
                    catch (Exception exDel)
                    {
                        log.Error($"[Instance: {serverName}] Failed to delete file {f}: {exDel}");
                    }
                }

                // Result: return created decompressed path in result
                if (!string.IsNullOrEmpty(uniqueBak) && System.IO.File.Exists(uniqueBak))
                {
                    // A path in result means success; Main prints it as is, so callers tell
                    // success from failure by whether the line is a file path.
                    result = uniqueBak;
                    log.Error($"[Instance: {serverName}] In Perform Restore 2: " + result);
                    return true;
                }

                // if nothing set
                if (string.IsNullOrEmpty(result)) result = "ConnectionFailed";
                // Reached when no backup file was produced; result holds the code from the failed
                // step, or ConnectionFailed if none was set.
                log.Error($"[Instance: {serverName}] In Perform Restore 1: " + result);
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"[Instance: {serverName}] PerformRestore failed: {ex}");

                // Handles failures outside the step-level handlers, such as building the Restore
                // object, with the same matching as after SqlRestore.
                string msg = ex.ToString().ToLowerInvariant();
                if (msg.Contains("corrupt") || msg.Contains("incorrectly formed") || msg.Contains("damaged") || msg.Contains("3183") || msg.Contains("3241"))
                    result = "CORRUPTED";
                else if (msg.Contains("different version") || msg.Contains("too recent") || msg.Contains("3169") || msg.Contains("3013"))
                    result = "INCOMPATIBLE";
                else
                    result = "ConnectionFailed";

                log.Error($"[Instance: {serverName}] In Perform Restore At End: " + result);
                return false;
            }
            finally
            {
                // ensure connection closed
                try
                {
                    // Runs on every return, early ones included. An error while disconnecting is
                    // only logged so it cannot replace the method's return value.
                    server.ConnectionContext.Disconnect();
                    log.Error($"[Instance: {serverName}] Connection disconnected (cleanup).");
                }
                catch (Exception exDis)
                {
                    log.Error($"[Instance: {serverName}] Error disconnecting connection: {exDis}");
                }
            }
        }
    }
}
