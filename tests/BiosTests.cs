/*
 * Tests of the BIOS verbs against the supervisorPassword, bootOrder and manufacturer fields of
 * machine.json and against the zallario-Bios* directory attributes. Answers come back through
 * Respond, which already asserts that the process exited with 0, so the ExitCode and StdOutput
 * checks here read fields of the response JSON.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class BiosTests : Agent
    {
        public BiosTests()
        {
            // Runs after Agent's constructor has reset machine.json, so every test begins with a
            // BIOS supervisor password of Current1234.
            SetMachine("supervisorPassword", "Current1234");
        }

        [Fact]
        public void CheckIfBiosHasPasswordAnswersTheSupervisorPasswordState()
        {
            Assert.Equal("True", (string)Respond("checkIfBiosHasPassword")["StdOutput"]);
            // An empty supervisor password is expected to count as no password.
            SetMachine("supervisorPassword", string.Empty);
            Assert.Equal("False", (string)Respond("checkIfBiosHasPassword")["StdOutput"]);
        }

        [Fact]
        public void CheckBiosPasswordValidatesTheDirectoryPassword()
        {
            SetAttributes("zallario-BiosPassword: Current1234");
            // StdOutput holds JSON as a string, so it is parsed a second time.
            JObject validation = JObject.Parse((string)Respond("checkBiosPassword")["StdOutput"]);
            Assert.True((bool)validation["HasPasswordInBios"]);
            Assert.True((bool)validation["IsValid"]);
            Assert.Equal("Current1234", (string)validation["AdPassword"]);

            SetAttributes("zallario-BiosPassword: Wrong1234");
            validation = JObject.Parse((string)Respond("checkBiosPassword")["StdOutput"]);
            Assert.True((bool)validation["HasPasswordInBios"]);
            Assert.False((bool)validation["IsValid"]);
        }

        [Fact]
        public void ChangeBootOrderAppliesTheDirectoryOrderWithTheRightPassword()
        {
            SetAttributes("zallario-BootOrder: PXEBOOT:NVMe0:USBHDD");
            // With the wrong password, the verb answers False and the boot order keeps its value
            // from machine.initial.json.
            JObject response = Respond("changeBootOrder -p Wrong1234");
            Assert.Equal("False", (string)response["StdOutput"]);
            Assert.Equal("NVMe0:USBHDD:PXEBOOT", (string)Machine["bootOrder"]);

            response = Respond("changeBootOrder -p Current1234");
            Assert.Equal(0, (int)response["ExitCode"]);
            Assert.Equal("True", (string)response["StdOutput"]);
            Assert.Equal("PXEBOOT:NVMe0:USBHDD", (string)Machine["bootOrder"]);
        }

        [Fact]
        public void ChangeBiosPasswordRotatesAnExpiredPassword()
        {
            // No expiration time is set here, and the test expects the password to rotate.
            SetAttributes("zallario-BiosPassword: Current1234", "zallario-BiosPasswordHistory: Older1234");
            JObject response = Respond("changeBiosPassword -p Current1234");
            Assert.Equal(0, (int)response["ExitCode"]);

            string password = Read("zallario-BiosPassword")[0];
            Assert.Matches("^[A-Za-z0-9]{12}$", password);
            Assert.Equal(password, (string)Machine["supervisorPassword"]);
            // The history keeps its older entry and appends the replaced password, in that order.
            Assert.Equal(new[] { "Older1234", "Current1234" }, Read("zallario-BiosPasswordHistory"));
            DateTime expires = DateTime.FromFileTimeUtc(long.Parse(Read("zallario-BiosPasswordExpirationTime")[0]));
            // The expiry is stored as FILETIME, and the test expects a value 30 days out, within a
            // minute.
            Assert.InRange(expires, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
            JObject validation = JObject.Parse((string)Respond("checkBiosPassword")["StdOutput"]);
            Assert.True((bool)validation["IsValid"]);
        }

        [Fact]
        public void RotationWaitsForExpiryAndFailsOnAWrongPassword()
        {
            // The password only expires tomorrow, so the verb answers True without changing either
            // password.
            SetAttributes("zallario-BiosPassword: Current1234", "zallario-BiosPasswordExpirationTime: " + DateTime.UtcNow.AddDays(1).ToFileTimeUtc());
            Assert.Equal("True", (string)Respond("changeBiosPassword -p Current1234")["StdOutput"]);
            Assert.Equal(new[] { "Current1234" }, Read("zallario-BiosPassword"));
            Assert.Equal("Current1234", (string)Machine["supervisorPassword"]);

            // An expiration time of 0 counts as expired, and the wrong -p value then makes the
            // rotation fail, leaving the BIOS untouched.
            SetAttributes("zallario-BiosPasswordExpirationTime: 0");
            Assert.Equal("False", (string)Respond("changeBiosPassword -p Wrong1234")["StdOutput"]);
            Assert.Equal("Current1234", (string)Machine["supervisorPassword"]);
        }

        [Fact]
        public void BiosVerbsAnswerFalseWhenTheBiosIsExcluded()
        {
            SetRegistry("ExcludeBios", "1");
            Assert.Equal("False", (string)Respond("checkBiosPassword")["StdOutput"]);

            SetRegistry("ExcludeBios", "0");
            // Exclusion is off, but with this manufacturer each verb reports exit code 1 inside
            // its response, while the process itself exits with 0.
            SetMachine("manufacturer", "Dell Inc.");
            foreach (string verb in new[] { "checkBiosPassword", "changeBootOrder -p Current1234", "changeBiosPassword -p Current1234" })
            {
                JObject response = Respond(verb);
                Assert.Equal(1, (int)response["ExitCode"]);
                Assert.Equal("False", (string)response["StdOutput"]);
            }
        }
    }
}
