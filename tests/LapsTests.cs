/*
 * Tests of the LAPS password rotation: rotation happens when the stored expiry is past or when -e
 * is given. The new password must land both in ms-Mcs-AdmPwd and in the Administrator account of
 * machine.json, and failures of the directory or of the account must give exit code 1.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class LapsTests : Agent
    {
        [Fact]
        public void ChangeUserPasswordRotatesAnExpiredPassword()
        {
            // The expiry was yesterday, as a FILETIME.
            SetAttributes("ms-Mcs-AdmPwd: Old-Pwd-12345", "ms-Mcs-AdmPwdExpirationTime: " + DateTime.UtcNow.AddDays(-1).ToFileTimeUtc());
            JObject response = Respond("changeUserPassword --verbose");
            Assert.Equal(0, (int)response["ExitCode"]);

            string password = Read("ms-Mcs-AdmPwd")[0];
            Assert.Equal(14, password.Length);
            Assert.NotEqual("Old-Pwd-12345", password);
            // The account in machine.json must hold the same password that was written to the
            // directory.
            Assert.Equal(password, (string)Machine["accounts"]["Administrator"]);
            DateTime expires = DateTime.FromFileTimeUtc(long.Parse(Read("ms-Mcs-AdmPwdExpirationTime")[0]));
            Assert.InRange(expires, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
        }

        [Fact]
        public void RotatesOnlyWhenExpiredOrForced()
        {
            // The result of the first call is not checked; it leaves a stored password for the
            // comparisons below.
            Respond("changeUserPassword");
            string password = Read("ms-Mcs-AdmPwd")[0];

            Assert.Equal(0, (int)Respond("changeUserPassword")["ExitCode"]);
            Assert.Equal(password, Read("ms-Mcs-AdmPwd")[0]);

            // -e forces a rotation even though the password set just before has not expired.
            Assert.Equal(0, (int)Respond("changeUserPassword -e")["ExitCode"]);
            Assert.NotEqual(password, Read("ms-Mcs-AdmPwd")[0]);
            Assert.Equal(Read("ms-Mcs-AdmPwd")[0], (string)Machine["accounts"]["Administrator"]);
        }

        [Fact]
        public void FailsWhenTheDirectoryOrTheAccountFails()
        {
            SetMachine("domain", "unreachable.test");
            JObject response = Respond("changeUserPassword -e");
            Assert.Equal(1, (int)response["ExitCode"]);
            Assert.Equal("False", (string)response["StdOutput"]);

            SetMachine("domain", "zallario.test");
            // With no Administrator account left, the rotation is expected to fail.
            SetMachine("accounts", new JObject());
            Assert.Equal(1, (int)Respond("changeUserPassword -e")["ExitCode"]);
        }
    }
}
