/*
 * Prepares the local SQL Server instance SQLPHYSICS for use by granting its local user group full
 * control of the instance's data directory, starting its Windows service, and re-registering its
 * server name after a machine rename. CheckPermissionOnDataDirectory finds the data folder in the
 * registry and calls SetPermissionsOnDirectory, which calls GetSQLUserName to find the group and
 * runs the external setacl tool. It goes on to the service only when a grant was made. The two
 * public entry points report progress and errors through the shared static m_Log instead of
 * throwing.
 */
using System;
using System.Text;
using System.ServiceProcess;
using Agilent.Physics;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Management;
using System.Data;
using System.Security.Principal;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Agilent.SAPhysics.AlignData
{
    public class AdministratorSetup
    {
        /// <summary>
        /// Shared process-wide buffer appended to by CheckPermissionOnDataDirectory and
        /// CompareServerNameAndMachineName; nothing in this class clears it, so text accumulates
        /// across calls.
        /// </summary>
        public static StringBuilder m_Log = new StringBuilder();

        public static string GetSQLUserName()
        {
            String strLocalSQLUserName = "";
            // WMI query over local groups whose names start with the SQL Server 2005 user-group
            // prefix and end with the instance name; the % is a LIKE wildcard for the
            // machine-specific part in between.
            ManagementObjectSearcher Searcher = new ManagementObjectSearcher("Select * from Win32_Group WHERE LocalAccount = True and NAME LIKE 'SQLServer2005MSSQLUser%SQLPHYSICS'");
            // If several groups match, the last one enumerated is returned.
            foreach (ManagementObject UserGroup in Searcher.Get())
            {
                strLocalSQLUserName = UserGroup["Name"].ToString();
            }
            // No matching group ends the lookup with an exception; SetPermissionsOnDirectory
            // catches it and returns false.
            if (string.IsNullOrEmpty(strLocalSQLUserName) == true)
            {
                throw new Exception("SQLServer2005MSSQLUser does not exist, Check the SQL Server configuration");
            }
            return strLocalSQLUserName;
        }

        /// <summary>
        /// Set Permissions on SQL Server directory if required and return true if
        /// permissions were changed since SQL Server need to restart
        /// </summary>
        /// <returns></returns>
        public static bool SetPermissionsOnDirectory(string path)
        {
            try
            {
                String userName = GetSQLUserName();
                //try setacl.exe in the source development tree first
                string strProcessName = PhysicsPath.Instance.Path + "..\\..\\ConvertXMLtoDatabase\\setacl.exe";
                // Lookup order is the development tree relative to PhysicsPath, then the current
                // working directory, then a bare file name left for process start-up to resolve.
                if (System.IO.File.Exists(strProcessName) == false)
                {
                    strProcessName = System.IO.Directory.GetCurrentDirectory() + "\\setacl.exe";
                    //Default to setacl.exe in our PATH
                    if (System.IO.File.Exists(strProcessName) == false)
                    {
                        strProcessName = "setACl.exe";
                    }
                }

                // The same ProcessStartInfo is used for both the list run and the grant run; only
                // Arguments changes between them.
                ProcessStartInfo startInfo = new ProcessStartInfo(strProcessName);
                startInfo.CreateNoWindow = false;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                Regex doubleBackSlash = new Regex(@"\\");
                path = doubleBackSlash.Replace(path, @"\");
                //If the path ends in a single backlash, it causes problems with setacl and textString.Replace, so remove it
                Regex BackSlashAtEnd = new Regex(@"\\$");
                // For example C:\Data\ becomes C:\Data, so no backslash sits directly before the
                // closing quote added to the argument string below.
                path = BackSlashAtEnd.Replace(path, "");

                // First run only lists the directory's access entries; standard output is read to
                // the end before WaitForExit so the child cannot block on a full pipe.
                startInfo.Arguments = "-on \"" + path + "\" -ot file -actn list";
                using Process listProcess = new Process();
                listProcess.StartInfo = startInfo;
                listProcess.StartInfo.UseShellExecute = false;
                listProcess.StartInfo.CreateNoWindow = true;
                listProcess.StartInfo.RedirectStandardOutput = true;
                listProcess.Start();
                String output = listProcess.StandardOutput.ReadToEnd();
                listProcess.WaitForExit();

                // A plain substring test: any occurrence of the group name in the listing counts
                // as already granted, so no grant is made and false is returned.
                if (output.Contains(userName) == false)
                {
                    // Adds an access entry giving the group full permission; the tool's output is
                    // discarded and its exit code is not checked, so true means a grant was run,
                    // not that it succeeded.
                    startInfo.Arguments = "-on \"" + path + "\" -ot file -actn ace -ace n:" + userName + ";p:full";
                    using Process grantProcess = new Process();
                    grantProcess.StartInfo = startInfo;
                    grantProcess.StartInfo.UseShellExecute = false;
                    grantProcess.StartInfo.CreateNoWindow = true;
                    grantProcess.StartInfo.RedirectStandardOutput = true;
                    grantProcess.Start();
                    grantProcess.StandardOutput.ReadToEnd();
                    grantProcess.WaitForExit();
                    return true;
                }

                return false;
            }
            catch
            {
                // Any failure, such as a missing group or a tool that cannot be started, is
                // reported the same as no change needed.
                return false;
            }
        }


        public static void CheckPermissionOnDataDirectory()
        {
            try
            {
                m_Log.Append("CheckPermissionOnDataDirectory" + Environment.NewLine);

                string strSQLPhysics;
                string physicsDatFilePath;
                const string regSQLLocation = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
                // On NT 6.1 and later the instance name is read from the 32-bit registry view and
                // the path built under Program Files (x86); earlier versions read through
                // RegistryAccess and use Program Files.
                if (Environment.OSVersion.Version.CompareTo(new Version(6, 1)) >= 0)
                {
                    using RegistryKey instance32 = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry32);
                    using RegistryKey instanceNames = instance32.OpenSubKey(regSQLLocation);
                    // If the key is absent, instanceNames is null and this call throws, which the
                    // outer handler logs.
                    strSQLPhysics = instanceNames.GetValue("SQLPhysics") as string;
                    // With an instance value of X this gives ...\Microsoft SQL
                    // Server\X\MSSQL\Data\ with a trailing backslash, which
                    // SetPermissionsOnDirectory strips.
                    physicsDatFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Microsoft SQL Server\\" + strSQLPhysics + "\\MSSQL\\Data\\";
                }
                else
                {
                    strSQLPhysics = RegistryAccess.Instance.GetRegistryValue(regSQLLocation, "SQLPhysics") as string;
                    physicsDatFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Microsoft SQL Server\\" + strSQLPhysics + "\\MSSQL\\Data\\";
                }
                
                // False covers both already granted and failed, and in either case the service is
                // left untouched.
                if (SetPermissionsOnDirectory(physicsDatFilePath) == false)
                {
                    return;
                }

                string serviceName = "MSSQL$SQLPHYSICS";
                m_Log.Append("Service: " + serviceName + Environment.NewLine);
                using ServiceController serviceController = new ServiceController(serviceName);

                try
                {
                    serviceController.Status.ToString(); //service exists, else exception thrown
                }
                catch (System.Exception exception)
                {
                    m_Log.Append("Service not found. It is probably not installed. [exception=" + exception.Message + "]" + Environment.NewLine);
                    return;
                }

                // Only a stopped or stopping service is started; a running service is not
                // restarted here even after a grant, and WaitForStatus has no timeout.
                if ((serviceController.Status.Equals(ServiceControllerStatus.Stopped) | serviceController.Status.Equals(ServiceControllerStatus.StopPending)))
                {
                    try
                    {
                        m_Log.Append("Starting the service..." + Environment.NewLine);
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running);
                        m_Log.Append("The service is now " + serviceController.Status.ToString() + Environment.NewLine);
                    }
                    catch (System.Exception exception) //start the server
                    {
                        m_Log.Append("Error in starting the service: " + exception.Message + Environment.NewLine);
                    }
                }
            } //try
            catch (System.Exception exception)
            {
                m_Log.Append(exception.ToString());
            }
        }


        //Compare SQL Server name with Machine Name
        /// <summary>
        /// if the name of the computer is changed and then SQL Server performs
        /// an operation on its database requiring it to check the server name (to print
        /// the name for example), it can lead to failure on the first time that you 
        /// use the database.
        /// </summary>
        /// <param name="conn"></param>
        public static void CompareServerNameAndMachineName(SqlConnection conn)
        {
            try
            {
                SqlCommand command = conn.CreateCommand();
                command.CommandText = "SELECT @@SERVERNAME AS 'Server Name'";
                // @@SERVERNAME such as OLDPC\SQLPHYSICS yields OLDPC; a null result throws in
                // Split and ends up in the catch below.
                string serverPCName = (command.ExecuteScalar() as string).Split('\\')[0];

                m_Log.Append("Check to see if the SQL Server name matches the PC Machine name" + Environment.NewLine);
                m_Log.Append("serverPCName = " + serverPCName + ", Environment.MachineName = " + Environment.MachineName + Environment.NewLine);

                // Case-insensitive, so MYPC and mypc are treated as the same machine.
                if (String.Compare(serverPCName, Environment.MachineName, true) != 0)
                {
                    m_Log.Append("They don't match so add and drop the server with the new MachineName" + Environment.NewLine);

                    SqlCommand serverCommand = conn.CreateCommand();
                    // The old name is dropped before the new one is registered as local, with the
                    // instance suffix appended to both names.
                    serverCommand.CommandText = "EXEC sp_dropserver @server";
                    serverCommand.Parameters.AddWithValue("@server", serverPCName + @"\sqlphysics");
                    serverCommand.ExecuteNonQuery();
                    serverCommand.Parameters.Clear();
                    serverCommand.CommandText = "EXEC sp_addserver @server, 'local'";
                    serverCommand.Parameters.AddWithValue("@server", Environment.MachineName + @"\sqlphysics");
                    serverCommand.ExecuteNonQuery();

                    //restart the service so that we don't have issues with existing connections
                    ServiceController serviceController = new ServiceController("MSSQL$SQLPHYSICS");
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running);
                }

            } //try
            catch (System.Exception exception)
            {
                // Only the message is logged and the method returns normally, so callers cannot
                // tell whether the rename or the restart happened.
                m_Log.Append("Exception comparing server name with Machine Name [exception=" + exception.Message + "]" + Environment.NewLine);
            }
        }

    }
}
