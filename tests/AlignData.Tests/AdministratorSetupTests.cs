/*
 * Exercises AdministratorSetup.CompareServerNameAndMachineName against the shared StandIn server,
 * whose reported name the test can change. When the name already matches the machine, the log must
 * lack the mismatch message. When it names another PC, the server is expected to be renamed to the
 * local machine and the log must record the old PC name, the mismatch and an exception.
 */
using System;
using System.Data.SqlClient;
using Agilent.SAPhysics.AlignData;
using Xunit;

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class AdministratorSetupTests
    {
        readonly StandIn m_StandIn;

        public AdministratorSetupTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        static string ServerName(SqlConnection connection)
        {
            return (string)new SqlCommand("SELECT @@SERVERNAME", connection).ExecuteScalar();
        }

        [Fact]
        public void AServerNamedAfterAnotherMachineIsRenamedAndTheFailedRestartLogged()
        {
            string ownName = m_StandIn.Server.ServerName;
            using (var connection = m_StandIn.NewDatabase())
            {
                try
                {
                    AdministratorSetup.m_Log.Clear();
                    AdministratorSetup.CompareServerNameAndMachineName(connection);
                    Assert.Equal(Environment.MachineName + @"\SQLPHYSICS", ServerName(connection));
                    Assert.DoesNotContain("They don't match", AdministratorSetup.m_Log.ToString());

                    // The name is changed on the shared fixture, so every later step in this test
                    // sees a server that claims to belong to OLDPC.
                    m_StandIn.Server.ServerName = @"OLDPC\SQLPHYSICS";
                    AdministratorSetup.CompareServerNameAndMachineName(connection);
                    string log = AdministratorSetup.m_Log.ToString();
                    // Assert.Equal compares strings case-sensitively, so this pins the lowercase
                    // instance suffix the rename writes, unlike the uppercase one in the matching
                    // case above.
                    Assert.Equal(Environment.MachineName + @"\sqlphysics", ServerName(connection));
                    Assert.Contains("serverPCName = OLDPC", log);
                    Assert.Contains("They don't match", log);
                    Assert.Contains("Exception comparing server name with Machine Name", log);
                }
                finally
                {
                    // Restores the fixture's name even when an assertion fails, because other
                    // tests in the collection share the same server.
                    m_StandIn.Server.ServerName = ownName;
                }
            }
        }
    }
}
