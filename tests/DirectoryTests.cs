/*
 * Tests of the directory verbs: validation of the stored computer record, reporting of machine
 * details, and reading back the stored passwords and password history. Attributes are set and read
 * through the LDAP helpers of Agent, and answers are checked through the ExitCode and StdOutput
 * fields of the response.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class DirectoryTests : Agent
    {
        [Fact]
        public void IsAdInfoValidAnswersValidAndStampsTheExecution()
        {
            JObject response = Respond("isAdInfoValid");
            Assert.Equal(0, (int)response["ExitCode"]);
            Assert.Equal("Active Directory information is valid.", (string)response["StdOutput"]);
            // The stamp is a FILETIME in a string, and it must fall within the last minute.
            long stamp = long.Parse(Read("zallario-LastExecution")[0]);
            Assert.InRange(DateTime.FromFileTimeUtc(stamp), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public void ValidityFollowsTheSerialNumberAndTheDirectory()
        {
            // A serial number other than the machine's makes validation fail with 1, and the test
            // expects no execution stamp to be written.
            SetAttributes("zallario-SerialNumber: OTHER001");
            JObject response = Respond("isAdInfoValid");
            Assert.Equal(1, (int)response["ExitCode"]);
            Assert.Equal("Active Directory information is outdated or invalid.", (string)response["StdOutput"]);
            Assert.Empty(Read("zallario-LastExecution"));

            // PF1ZAL01 is the serial that reportDetailsToAd writes, so setting it makes the record
            // valid again.
            SetAttributes("zallario-SerialNumber: PF1ZAL01");
            Assert.Equal(0, (int)Respond("isAdInfoValid")["ExitCode"]);

            // An unreachable domain gives the third outcome, exit code 2, distinct from an invalid
            // record.
            SetMachine("domain", "unreachable.test");
            response = Respond("isAdInfoValid");
            Assert.Equal(2, (int)response["ExitCode"]);
            Assert.Equal("Error connecting to Active Directory.", (string)response["StdOutput"]);
        }

        [Fact]
        public void ReportDetailsToAdWritesTheDetails()
        {
            JObject response = Respond("reportDetailsToAd --agentVersion 1.2.3");
            Assert.Equal(0, (int)response["ExitCode"]);
            Assert.Equal("True", (string)response["StdOutput"]);
            Assert.Equal(new[] { "1.2.3" }, Read("zallario-AgentVersion"));
            Assert.Equal(new[] { "LENOVO" }, Read("zallario-Manufacturer"));
            Assert.Equal(new[] { "20L5CTO1WW" }, Read("zallario-Model"));
            Assert.Equal(new[] { "PF1ZAL01" }, Read("zallario-SerialNumber"));
            Assert.Equal(new[] { "N24ET63W" }, Read("zallario-BiosVersion"));
        }

        [Fact]
        public void GetCurrentAdInformationAnswersTheStoredRecords()
        {
            // Sets the stored password, its expiry and the boot order that getCurrentAdInformation
            // is expected to echo in its nested JSON.
            SetAttributes("ms-Mcs-AdmPwd: Stored-Pwd1", "ms-Mcs-AdmPwdExpirationTime: 0", "zallario-BootOrder: PXEBOOT:NVMe0");
            JObject response = Respond("getCurrentAdInformation");
            Assert.Equal(0, (int)response["ExitCode"]);
            JObject information = JObject.Parse((string)response["StdOutput"]);
            Assert.Equal("Stored-Pwd1", (string)information["User"]["Password"]);
            Assert.Equal("0", (string)information["User"]["PasswordExpires"]);
            Assert.Equal(Environment.MachineName, (string)information["Computer"]["Name"]);
            Assert.Equal("PXEBOOT:NVMe0", (string)information["Computer"]["BootOrder"]);
        }

        [Fact]
        public void GetBiosPasswordHistoryAnswersTheStoredHistory()
        {
            // Without the history attribute, the answer is the empty JSON array as a string.
            Assert.Equal("[]", (string)Respond("getBiosPasswordHistory")["StdOutput"]);

            // SetAttributes merges both lines into one replace, so the attribute holds two values,
            // which are expected back in this order.
            SetAttributes("zallario-BiosPasswordHistory: First111", "zallario-BiosPasswordHistory: Second22");
            JObject response = Respond("getBiosPasswordHistory");
            Assert.Equal(0, (int)response["ExitCode"]);
            Assert.Equal(new[] { "First111", "Second22" }, JArray.Parse((string)response["StdOutput"]).ToObject<string[]>());
        }
    }
}
