/*
 * Adjusts one restored database so new rows do not reuse identifiers that related databases
 * already hold. Main prepares a log file under a folder taken from an environment variable, checks
 * the five arguments, and builds four Windows-authenticated connection strings, one per fixed
 * database on its given server. It then dispatches on the upper-cased database name. Only the
 * LOCALCONTACT and CENTRALAPP cases touch SQL Server: they read current maximum ids with NOLOCK
 * queries and then move an identity seed or a sequence past the largest one. The helpers log and
 * rethrow their errors, and Main's catch turns them into the failure exit code.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace DatabasePostRecovery
{
    class Program
    {
        /// <summary>
        /// Expects five arguments in this order: database name, then the LocalContact,
        /// CentralContact, CentralApp and CentralDWH servers. Exceptions are logged here and not
        /// rethrown. A wrong argument count or an exception sets the exit code -1.
        /// </summary>
        static void Main(string[] args)
        {
            string v_DatabaseName = "";
            string v_Server_LC = "";
            string v_Server_CC = "";
            string v_Server_CA = "";
            string v_Server_DWH = "";

            try
            {
                // If the variable is undefined, ExpandEnvironmentVariables leaves the %...% text
                // in place, so the folder path is built from that literal text.
                DirectoryInfo job360DataLogs = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%IMPACT360DATADIR%\\Logs\\CommonDB"));

                if (job360DataLogs.Exists == false)
                {
                    // This runs before setLogPath, so the message appears on the console only.
                    Logger.Instance.addLine("Creating folder: " + job360DataLogs.FullName);
                    job360DataLogs.Create();
                }

                // Every later addLine also goes to this file, which is recreated empty on each
                // run.
                Logger.Instance.setLogPath(Path.Combine(job360DataLogs.FullName, "DatabasePostRecovery.log"));

                // The argument check comes after log setup so that the error message also lands in
                // the file; the return still runs the finally block that closes the log.
                if (args.Length != 5)
                {
                    Logger.Instance.addLine("There should be 5 arguments: Recovery Database Name, LocalContact, CentralContact, CentralApp, CentralDWH.");
                    Environment.ExitCode = -1;
                    return;
                }
                else
                {
                    // Upper-casing makes the switch case-insensitive, e.g. "centralApp" becomes
                    // "CENTRALAPP"; server names are passed on unchanged.
                    v_DatabaseName = args[0].ToUpper();

                    v_Server_LC = args[1];
                    v_Server_CC = args[2];
                    v_Server_CA = args[3];
                    v_Server_DWH = args[4];
                }

                Logger.Instance.addLine(">> Post Recovery Database Process started. ");
                Logger.Instance.addLine("Post Recovery Database = " + v_DatabaseName);

                // All four builders are filled even though each case uses at most four and some
                // none; each points at a fixed catalog on the server from its argument and uses
                // the process's Windows account.
                SqlConnectionStringBuilder SCS = new SqlConnectionStringBuilder();
                SCS.InitialCatalog = "CentralApp";
                SCS.ApplicationName = "DatabasePostRecovery";
                SCS.DataSource = v_Server_CA;
                SCS.IntegratedSecurity = true;

                SqlConnectionStringBuilder SDW = new SqlConnectionStringBuilder();
                SDW.InitialCatalog = "CentralDWH";
                SDW.ApplicationName = "DatabasePostRecovery";
                SDW.DataSource = v_Server_DWH;
                SDW.IntegratedSecurity = true;

                SqlConnectionStringBuilder SLCSB = new SqlConnectionStringBuilder();
                SLCSB.InitialCatalog = "LocalContact";
                SLCSB.ApplicationName = "DatabasePostRecovery";
                SLCSB.DataSource = v_Server_LC;
                SLCSB.IntegratedSecurity = true;

                SqlConnectionStringBuilder SCCSB = new SqlConnectionStringBuilder();
                SCCSB.InitialCatalog = "CentralContact";
                SCCSB.ApplicationName = "DatabasePostRecovery";
                SCCSB.DataSource = v_Server_CC;
                SCCSB.IntegratedSecurity = true;

                // For an unrecognised name the default case only logs, and the exit code is left
                // as it is rather than set to -1.
                switch (v_DatabaseName)
                {
                    case "LOCALCONTACT":
                        Logger.Instance.addLine("Contact OLTP Database Details = " + v_Server_LC);
                        Logger.Instance.addLine("Contact Database Details = " + v_Server_CC);
                        Logger.Instance.addLine("QM Database Details = " + v_Server_CA);
                        Logger.Instance.addLine("Data Warehouse Database Details = " + v_Server_DWH);
                        RecoverLocalContactDatabase(SLCSB, SCCSB, SCS, SDW);
                        break;

                    case "CENTRALCONTACT":
                        RecoverCentralContactDatabase();
                        break;

                    case "CENTRALAPP":
                        Logger.Instance.addLine("QM Database Details = " + v_Server_CA);
                        Logger.Instance.addLine("Data Warehouse Database Details = " + v_Server_DWH);
                        RecoverCentralAppDatabase(SCS, SDW);
                        break;

                    case "CENTRALDWH":
                        RecoverDataWarehouseDatabase();
                        break;

                    default:
                        Logger.Instance.addLine("Post Recovery process is not defined for requested database: = " + v_DatabaseName);
                        
                        break;
                }

            }
            catch (Exception ex)
            {
                if (Logger.Instance != null)
                {
                    Logger.Instance.addLine(": " + ex.ToString());
                }
                Environment.ExitCode = -1;
            }
            finally
            {
                // The finally block also runs after the early return for a bad argument count, so
                // the log file is closed on every path.
                if (Logger.Instance != null)
                {
                    Logger.Instance.close();
                }
            }
        }

        /// <summary>
        /// Finds the highest eval_id in the two warehouse tables and, if it is positive and above
        /// the highest score_id in MOverallScore, reseeds that table's identity to it so newly
        /// generated score_id values continue past the warehouse ids. Both connections are opened
        /// first; any failure is logged and rethrown to Main.
        /// </summary>
        private static void RecoverCentralAppDatabase(SqlConnectionStringBuilder CA, SqlConnectionStringBuilder DWH)
        {
            // Holds the larger of the two warehouse maxima and is the only value used for the
            // reseed decision.
            long iMaxEvalID = 0;
            SqlConnection CentralAppConnection = new SqlConnection(CA.ToString());
            SqlConnection CentralDWHConnection = new SqlConnection(DWH.ToString());
            SqlCommand CentralAppCommandConnection = new SqlCommand();
            SqlCommand CentralDWH_CommandConnection = new SqlCommand();
            try
            {
                Logger.Instance.addLine("Start OpenConnection to QM Database.");
                CentralAppConnection.Open();
                Logger.Instance.addLine("Start CommandConnection on QM Database.");
                CentralAppCommandConnection.Connection = CentralAppConnection;

                Logger.Instance.addLine("Start OpenConnection to Data Warehouse database.");
                CentralDWHConnection.Open();
                Logger.Instance.addLine("Start CommandConnection on Data Warehouse database.");
                CentralDWH_CommandConnection.Connection = CentralDWHConnection;

                // ISNULL(MAX(...),0) returns 0 for an empty table, so ExecuteScalar never hands
                // DBNull to Convert.ToInt64; NOLOCK reads without waiting on locks and can see
                // uncommitted rows.
                CentralDWH_CommandConnection.CommandText = "SELECT ISNULL(MAX(eval_id),0) AS maxEvalID_EOF FROM centralDWH.dbo.Evals_on_form with(nolock);";
                Logger.Instance.addLine("Start Max eval_id of centralDWH.dbo.Evals_on_form table retieval. ");
                Int64 MaxEvalIDEOF = Convert.ToInt64(CentralDWH_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max eval_id of centralDWH.dbo.Evals_on_form table : " + MaxEvalIDEOF.ToString());

                CentralDWH_CommandConnection.CommandText = "SELECT ISNULL(MAX(eval_id),0) FROM centralDWH.dbo.Flags_on_eval with(nolock);";
                Logger.Instance.addLine("Start Max eval_id of centralDWH.dbo.Flags_on_eval table retieval. ");
                Int64 MaxEvalIDFOE = Convert.ToInt64(CentralDWH_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max eval_id of centralDWH.dbo.Flags_on_eval table : " + MaxEvalIDFOE.ToString());
                                
                // Ties fall to the Flags_on_eval branch, which gives the same value; e.g. 500 and
                // 480 yield 500, while 480 and 500 yield 500 from the other branch.
                if (MaxEvalIDEOF > MaxEvalIDFOE)
                {
                    iMaxEvalID = MaxEvalIDEOF;
                    Logger.Instance.addLine("Max eval_id (" + MaxEvalIDEOF.ToString() + ") of centralDWH.dbo.Evals_on_form table used as MAX eval_id.");
                }
                else
                {
                    iMaxEvalID = MaxEvalIDFOE;
                    Logger.Instance.addLine("Max eval_id of centralDWH.dbo.Flags_on_eval table used as Max eval_id.");
                }
                
                CentralAppCommandConnection.CommandText = "SELECT ISNULL(MAX(score_id),0) FROM Centralapp.dbo.MOverallScore with(nolock);";
                Logger.Instance.addLine("Start Max score_id of Centralapp.dbo.MOverallScore table retieval. ");
                Int64 MaxscoreId = Convert.ToInt64(CentralAppCommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max score_id of Centralapp.dbo.MOverallScore table : " + MaxscoreId.ToString());
                

                // Example: score_id max 450 and eval_id max 500 reseeds to 500; score_id max 600
                // skips the reseed. The iMaxEvalID > 0 test keeps empty warehouse tables from
                // reseeding to 0.
                if (MaxscoreId < iMaxEvalID && iMaxEvalID > 0)
                {
                    // The unqualified table name resolves in the connection's CentralApp catalog,
                    // and the seed is a formatted long, so only digits reach the statement text.
                    CentralAppCommandConnection.CommandText = "DBCC CHECKIDENT('moverallscore', RESEED, " + iMaxEvalID.ToString() + ") WITH NO_INFOMSGS";


                    Logger.Instance.addLine("Start reseed Centralapp.dbo.MOverallScore table. ");
                    CentralAppCommandConnection.ExecuteNonQuery();
                    Logger.Instance.addLine("Finish reseed.Max eval_id " + iMaxEvalID.ToString() + " used to reseed Centralapp.dbo.MOverallScore table ");
                }
                else
                {
                    Logger.Instance.addLine("Reseed is not performed. Max eval_id less then max score_id from Centralapp.dbo.MOverallScore.  " + iMaxEvalID.ToString() + " used to reseed Centralapp.dbo.MOverallScore table ");
                }

                Logger.Instance.addLine(">>Post Recovery Database Process finished successfully .");

            }
            catch (Exception ex)
            {
                Logger.Instance.addLine("Error: " + ex.ToString());

                // A bare throw keeps the original stack trace for Main's log entry.
                throw;
            }
            finally
            {
                // The state check skips a connection whose Open threw, so only opened connections
                // are closed.
                if (CentralAppConnection != null && CentralAppConnection.State == System.Data.ConnectionState.Open)
                {
                    CentralAppConnection.Close();
                }
                if (CentralDWHConnection != null && CentralDWHConnection.State == System.Data.ConnectionState.Open)
                {
                    CentralDWHConnection.Close();
                }
            }
        }

        /// <summary>
        /// Restores two id counters in LocalContact. First it takes the running maximum sid across
        /// the Sessions tables of LocalContact, CentralContact and CentralApp and the
        /// Sessions_booked table of CentralDWH, and reseeds LocalContact's Sessions identity to it.
        /// Then it compares the current value of the Sessions_redactions sequence with the highest
        /// id in CentralContact's Sessions_redactions, and restarts the sequence 100 above the
        /// larger. Errors are logged and rethrown.
        /// </summary>
        private static void RecoverLocalContactDatabase(SqlConnectionStringBuilder LC, SqlConnectionStringBuilder CC, SqlConnectionStringBuilder CA, SqlConnectionStringBuilder DWH)
        {
            long iMaxSID = 0;

            Logger.Instance.addLine("Start Connection Definition to Contact OLTP database.");
            // Constructing the connections only parses the strings; the network work starts at
            // Open inside the try block.
            SqlConnection LocalContactConnection = new SqlConnection(LC.ToString());
            Logger.Instance.addLine("Start Connection Definition to Contact database.");
            SqlConnection CentralContactConnection = new SqlConnection(CC.ToString());
            Logger.Instance.addLine("Start Connection Definition to QM database.");
            SqlConnection CentralAppConnection = new SqlConnection(CA.ToString());
            Logger.Instance.addLine("Start Connection Definition to Data Warehouse database.");
            SqlConnection CentralDWHConnection = new SqlConnection(DWH.ToString());

            SqlCommand LC_CommandConnection = new SqlCommand();
            SqlCommand CC_CommandConnection = new SqlCommand();
            SqlCommand CA_CommandConnection = new SqlCommand();
            SqlCommand CentralDWH_CommandConnection = new SqlCommand();

            try
            {
                // Connections open in sequence, so a failure on a later one leaves the earlier
                // ones open until the finally block closes them.
                Logger.Instance.addLine("Start OpenConnection to Contact OLTP database.");
                LocalContactConnection.Open();
                LC_CommandConnection.Connection = LocalContactConnection;

                Logger.Instance.addLine("Start OpenConnection to Contact database.");
                CentralContactConnection.Open();
                CC_CommandConnection.Connection = CentralContactConnection;

                Logger.Instance.addLine("Start OpenConnection to QM database.");
                CentralAppConnection.Open();
                CA_CommandConnection.Connection = CentralAppConnection;

                Logger.Instance.addLine("Start OpenConnection to Data Warehouse database.");
                CentralDWHConnection.Open();
                CentralDWH_CommandConnection.Connection = CentralDWHConnection;

                Logger.Instance.addLine("Start Max LocalContact sid (Sessions table) retrieval.");
                LC_CommandConnection.CommandText = "SELECT ISNULL(MAX(sid), 0) FROM LocalContact.dbo.Sessions WITH(NOLOCK);";
                Int64 iMAXSid_LC = Convert.ToInt64(LC_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max LocalContact sid (Sessions table) = " + iMAXSid_LC.ToString());
                // The LocalContact value seeds the running maximum, and each later database
                // replaces it only when strictly larger.
                iMaxSID = iMAXSid_LC;
                Logger.Instance.addLine("Max sid = " + iMaxSID.ToString() + " after LocalContact database connection.");

                Logger.Instance.addLine("Start Max CentralContact sid (Sessions tables) retieval. ");
                CC_CommandConnection.CommandText = "SELECT ISNULL(MAX(sid),0) FROM CentralContact.dbo.Sessions WITH(NOLOCK);";
                Int64 iMAXSid_CC = Convert.ToInt64(CC_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max CentralContact sid (Sessions tables) = " + iMAXSid_CC.ToString());
                if (iMAXSid_CC > iMaxSID) { iMaxSID = iMAXSid_CC; }
                Logger.Instance.addLine("Max sid = " + iMaxSID.ToString() + " after CentralContact database connection.");

                Logger.Instance.addLine("Start Max CentralApp sid (Sessions table) retrieval. ");
                CA_CommandConnection.CommandText = "SELECT ISNULL(MAX(sid),0) FROM CentralApp.dbo.Sessions WITH(NOLOCK);";
                Int64 iMAXSid_CA = Convert.ToInt64(CA_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max CentralApp sid (Sessions table) = " + iMAXSid_CA.ToString());
                if (iMAXSid_CA > iMaxSID) { iMaxSID = iMAXSid_CA; }
                Logger.Instance.addLine("Max sid = " + iMaxSID.ToString() + " after CentralApp database connection.");

                Logger.Instance.addLine("Start Max CentralDWH sid (Sessions_booked tables) retrieval. ");
                CentralDWH_CommandConnection.CommandText = "SELECT ISNULL(MAX(sid),0) FROM CentralDWH.dbo.Sessions_booked WITH(NOLOCK);";
                Int64 iMAXSid_CADW = Convert.ToInt64(CentralDWH_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max CentralDWH sid (Sessions_booked tables) = " + iMAXSid_CADW.ToString());
                // Example: sids 100, 250, 180 and 240 leave iMaxSID at 250, the value used for the
                // reseed.
                if (iMAXSid_CADW > iMaxSID) { iMaxSID = iMAXSid_CADW; }
                Logger.Instance.addLine("Max sid = " + iMaxSID.ToString() + " after CentralDWH database connection.");

                // A maximum of 0 means all four tables were empty, since ISNULL turns an empty MAX
                // into 0, and no reseed is issued.
                if (iMaxSID > 0)
                {

                    Logger.Instance.addLine("Start reseeding of LocalContact database Sessions table.");
                    // The unqualified 'Sessions' resolves in the LocalContact catalog of this
                    // connection.
                    LC_CommandConnection.CommandText = "DBCC CHECKIDENT('Sessions', RESEED, " + iMaxSID.ToString() + ") WITH NO_INFOMSGS";
                    LC_CommandConnection.ExecuteNonQuery();
                    Logger.Instance.addLine("Finish reseeding of LocalContact database Sessions table . New reseed value = " + iMaxSID.ToString());
                }
                else
                {
                    Logger.Instance.addLine("Reseed not performed, because LocalContact database Sessions table is empty. The reseed value = " + iMaxSID.ToString());
                }

                Logger.Instance.addLine("Calculating last id for Sessions_redactions. ");

                Logger.Instance.addLine("Start Max LocalContact id (Sessions_redactions table) retrieval.");
                // If no sequence has this name, ExecuteScalar returns null and Convert.ToInt64
                // turns it into 0.
                LC_CommandConnection.CommandText = "SELECT CAST([current_value] AS BIGINT) FROM [sys].[sequences] WHERE [name] = N'SEQ_Sessions_redactions__id';";
                Int64 iMAXId_LC = Convert.ToInt64(LC_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max LocalContact id (Sessions_redactions table) = " + iMAXId_LC.ToString());
                long iCalculateLatestId_LcSessionsRedactions = iMAXId_LC;
                Logger.Instance.addLine("Max id = " + iCalculateLatestId_LcSessionsRedactions.ToString() + " after LocalContact database connection.");

                Logger.Instance.addLine("Start Max CentralContact id (Sessions_redactions tables) retieval. ");
                // Returns -1 when the table does not exist, which cannot raise a non-negative
                // sequence value taken from LocalContact.
                CC_CommandConnection.CommandText = "IF OBJECT_ID(N'[dbo].[Sessions_redactions]', N'U') IS NOT NULL SELECT ISNULL(MAX([id]), 0) FROM [CentralContact].[dbo].[Sessions_redactions] WITH (NOLOCK); ELSE SELECT -1;";
                Int64 iMAXId_CC = Convert.ToInt64(CC_CommandConnection.ExecuteScalar());
                Logger.Instance.addLine("Max CentralContact id (Sessions_redactions tables) = " + iMAXId_CC.ToString());
                if (iMAXId_CC > iCalculateLatestId_LcSessionsRedactions) { iCalculateLatestId_LcSessionsRedactions = iMAXId_CC; }
                Logger.Instance.addLine("Max sid = " + iCalculateLatestId_LcSessionsRedactions.ToString() + " after CentralContact database connection.");

                // Example: sequence at 1000 and CentralContact max 1200 restart the sequence at
                // 1300; if both values are 0 or less, nothing is altered.
                if (iCalculateLatestId_LcSessionsRedactions > 0)
                {
                    Logger.Instance.addLine("Start ALTER SEQUENCE of LocalContact database Sessions_redactions table.");
                    // RESTART WITH sets the next value the sequence hands out, so the +100 leaves
                    // a gap above the larger existing id.
                    LC_CommandConnection.CommandText = "ALTER SEQUENCE [dbo].[SEQ_Sessions_redactions__id] RESTART WITH " + (iCalculateLatestId_LcSessionsRedactions + 100).ToString() + ";";
                    LC_CommandConnection.ExecuteNonQuery();
                    Logger.Instance.addLine("Finish ALTER SEQUENCE of LocalContact database Sessions_redactions table . New value = " + ( iCalculateLatestId_LcSessionsRedactions + 100).ToString());
                }
                else
                {
                    Logger.Instance.addLine("ALTER SEQUENCE not performed, because LocalContact database Sessions_redactions table is empty. The reseed value = " + iCalculateLatestId_LcSessionsRedactions.ToString());
                }

                Logger.Instance.addLine(">>Post Recovery Database Process finished successfully. ");
            }
            catch (Exception ex)
            {
                Logger.Instance.addLine("Error: " + ex.ToString());
                
                // The error text is already logged here; Main logs it again and sets the failure
                // exit code.
                throw;
            }
            finally
            {
                // Each connection is closed only if it reached the Open state, which covers a
                // failure partway through the opening sequence.
                if (LocalContactConnection != null && LocalContactConnection.State == System.Data.ConnectionState.Open)
                {
                    LocalContactConnection.Close();
                }
                if (CentralContactConnection != null && CentralContactConnection.State == System.Data.ConnectionState.Open)
                {
                    CentralContactConnection.Close();
                }
                if (CentralAppConnection != null && CentralAppConnection.State == System.Data.ConnectionState.Open)
                {
                    CentralAppConnection.Close();
                }
                if (CentralDWHConnection != null && CentralDWHConnection.State == System.Data.ConnectionState.Open)
                {
                    CentralDWHConnection.Close();
                }

            }
        }

        /// <summary>
        /// Performs no database work for CentralContact; it only writes the two log lines so the
        /// run still reports completion.
        /// </summary>
        private static void RecoverCentralContactDatabase()
        {
            Logger.Instance.addLine("No action is defined.");
            Logger.Instance.addLine(">>Post Recovery Database Process finished successfully.");
        }

        /// <summary>
        /// Performs no database work for the data warehouse; like the CentralContact case it only
        /// logs and completes.
        /// </summary>
        private static void RecoverDataWarehouseDatabase()
        {
            Logger.Instance.addLine("No action is defined.");
            Logger.Instance.addLine(">>Post Recovery Database Process finished successfully.");
        }
    }

}
