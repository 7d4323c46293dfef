using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// One database's installer deployed as its users deploy it: the built files in
    /// &lt;root&gt;/&lt;database&gt;/bin, its scripts beside them, run through the InstallUtil
    /// stand-in against a SQL Server stand-in of its own, logging on as nobody.
    /// </summary>
    internal class Deployment : IDisposable
    {
        /// <summary>
        /// Dispose releases only the server; Root stays on disk.
        /// </summary>
        public readonly SqlServerStandIn Server = new SqlServerStandIn();
        public readonly string Root = Mono.NewFolder();
        public string Database { get; }
        public string Folder => Path.Combine(Root, Database);
        public string DataDir => Path.Combine(Root, "data");
        private string BinDir => Path.Combine(Folder, "bin");
        /// <summary>
        /// Forward-slash paths under Folder, for callers to add to Run's arguments.
        /// </summary>
        public string Dirs => $"/DATADIR=\"{Folder}/Data\" /LOGDIR=\"{Folder}/Log\"";

        public Deployment(string database)
        {
            Database = database;
            Directory.CreateDirectory(BinDir);
            // Copies only top-level files with these extensions plus regedit; subfolders of the
            // build output are left out.
            foreach (var file in Directory.GetFiles(Mono.BinDir).Where(f => new[] { ".dll", ".exe", ".config", ".xsd", ".so" }.Contains(Path.GetExtension(f)) || Path.GetFileName(f) == "regedit"))
                File.Copy(file, Path.Combine(BinDir, Path.GetFileName(file)));
            // Credentials in the form domain:user:password, matching the switches Run passes;
            // NTLM_USER_FILE points the run at this file.
            File.WriteAllText(Path.Combine(Root, "ntlm_user"), "WORKGROUP:nobody:secret\n");
        }

        public string Script(string name, string sql)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Scripts"));
            File.WriteAllText(Path.Combine(Folder, "Scripts", name), sql);
            return Path.Combine(Folder, "Scripts", name);
        }

        /// <summary>
        /// Writes the sequence file; each activity's text holds its script elements.
        /// </summary>
        public string Sequence(string install, string upgrade = "", string uninstall = "")
        {
            // The version attributes are queries on the database's own DbVersion table, and each
            // activity's text is pasted in raw, so it must already be well-formed XML.
            return Script("sequence.xml", $@"<Installation_Sequence xmlns='Installation_Sequence_Schema'
                version='SELECT version FROM {Database}.dbo.DbVersion' previous_version='SELECT previous_version FROM {Database}.dbo.DbVersion'>
                <Setup_Install>{install}</Setup_Install><Setup_Upgrade>{upgrade}</Setup_Upgrade><Setup_Uninstall>{uninstall}</Setup_Uninstall>
                </Installation_Sequence>");
        }

        public (int ExitCode, string Output) Run(string arguments, bool credentials = true)
        {
            var common = $"/DATABASE={Database} /SQLSERVERINSTANCENAME=localhost /PORT={Server.Port} /INSTALLATIONSEQUENCEXMLFILE=\"{Path.Combine(Folder, "Scripts", "sequence.xml")}\"";
            // Without credentials none of the account switches is passed.
            if (credentials)
                common += " /USEVRNTSDK=false /DOMAIN=WORKGROUP /USER=nobody /PASSWORD=secret /APPLICATIONDOMAIN=WORKGROUP /APPLICATIONUSER=nobody";
            // Putting BinDir first on PATH and LD_LIBRARY_PATH lets the copied regedit and native
            // libraries be found before any others.
            return Mono.Run(Path.Combine(BinDir, "InstallUtil.exe"), $"{common} {arguments} \"{Path.Combine(BinDir, "InstallerDB.dll")}\"", new Dictionary<string, string>
            {
                ["IMPACT360DATADIR"] = DataDir,
                ["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry"),
                ["NTLM_USER_FILE"] = Path.Combine(Root, "ntlm_user"),
                ["PROCESSOR_ARCHITECTURE"] = "AMD64",
                ["LD_LIBRARY_PATH"] = BinDir,
                ["PATH"] = BinDir + ":" + Environment.GetEnvironmentVariable("PATH")
            });
        }

        /// <summary>
        /// A value under HKLM\SOFTWARE\&lt;key&gt; (by default the database's properties), read
        /// from the Mono registry's file; null when missing.
        /// </summary>
        public string Property(string name, string key = null)
        {
            // For a database named CentralApp the default key gives
            // registry/LocalMachine/software/…/databases/centralapp/values.xml under Root.
            var file = Path.Combine(Root, "registry", "LocalMachine", "software", key ?? $"syravex/databases/{Database.ToLowerInvariant()}", "values.xml");
            // Takes the first value element whose name attribute matches.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
        }

        public static void Chmod(string mode, string path)
        {
            // Waits for chmod but ignores its exit code.
            Process.Start("chmod", $"{mode} \"{path}\"").WaitForExit();
        }

        public object Query(string sql)
        {
            return Server.Execute(Database, sql);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
