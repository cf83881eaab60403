/*
 * Looks up this computer's object in the directory of the domain that wmic reports, and writes
 * attributes back to it. GetUserAndComputerInfo finds the domain, builds an LDAP root from its DNS
 * labels, searches for a computer whose cn matches, and maps the single result into a LAPS user
 * record and a computer record. GetUserInfo and GetComputerInfo each run that whole read and keep
 * one half. The read stores the domain in _domain, and UpdateComputerAttributes joins it with the
 * computer's DistinguishedName, so an update needs an earlier read and goes to the domain that
 * read found.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Reads and writes this computer's object in the domain's directory, bound with the
    /// machine's default credentials. A read returns null when the domain or its directory can't
    /// be reached, and throws when the directory answers but holds no such computer.
    /// </summary>
    public class ActiveDirectoryUtils
    {
        private Logging _logging;
        private CommandExecutor _commandExecutor;
        /// <summary>
        /// Written by each GetUserAndComputerInfo call and read by UpdateComputerAttributes.
        /// </summary>
        private string _domain;

        public ActiveDirectoryUtils(Logging logging)
        {
            _logging = logging;
            _commandExecutor = new CommandExecutor();
        }

        public AdUser GetUserInfo(string computerName)
        {
            // A null tuple, meaning no domain or an unreachable directory, gives null here.
            return GetUserAndComputerInfo(computerName)?.Item1;
        }

        public AdComputer GetComputerInfo(string computerName)
        {
            return GetUserAndComputerInfo(computerName)?.Item2;
        }

        /// <summary>
        /// One directory read that gives the LAPS record (Item1) and the computer record (Item2).
        /// </summary>
        public Tuple<AdUser, AdComputer> GetUserAndComputerInfo(string computerName)
        {
            // Empty when wmic exits with a nonzero code or prints no value line.
            _domain = _commandExecutor.GetWmicValue("computersystem get domain");
            if (string.IsNullOrEmpty(_domain))
            {
                _logging.Info("\tThis computer has no domain");
                return null;
            }

            SearchResult result;
            using (DirectoryEntry root = new DirectoryEntry(GetLdapPath(_domain, string.Join(",", _domain.Split('.').Select(part => "DC=" + part)))))
            using (DirectorySearcher searcher = new DirectorySearcher(root, $"(&(objectClass=computer)(cn={computerName}))"))
            {
                try
                {
                    // FindOne gives the first match or null. A bind or connection failure throws
                    // here and is turned into a null return.
                    result = searcher.FindOne();
                }
                catch (Exception ex)
                {
                    _logging.Info($"\tActive Directory of {_domain} can't be reached: {ex.Message}");
                    return null;
                }
            }
            // The directory answered but has no such computer, which is reported by throwing
            // rather than returning null.
            if (result == null)
            {
                throw new Exception($"Computer {computerName} not found in Active Directory of {_domain}");
            }

            var user = new AdUser
            {
                UserName = "Administrator",
                Password = GetValue(result, "ms-Mcs-AdmPwd"),
                PasswordExpires = GetValue(result, "ms-Mcs-AdmPwdExpirationTime")
            };
            var computer = new AdComputer
            {
                Name = GetValue(result, "cn"),
                DistinguishedName = result.Path.Substring(GetLdapPath(_domain, string.Empty).Length),
                SerialNumber = GetValue(result, "zallario-SerialNumber"),
                Manufacturer = GetValue(result, "zallario-Manufacturer"),
                Model = GetValue(result, "zallario-Model"),
                BiosVersion = GetValue(result, "zallario-BiosVersion"),
                AgentVersion = GetValue(result, "zallario-AgentVersion"),
                LastExecution = GetValue(result, "zallario-LastExecution"),
                BootOrder = GetValue(result, "zallario-BootOrder"),
                BiosPassword = GetValue(result, "zallario-BiosPassword"),
                BiosPasswordExpires = GetValue(result, "zallario-BiosPasswordExpirationTime"),
                BiosPasswordHistory = GetValues(result, "zallario-BiosPasswordHistory")
            };
            return new Tuple<AdUser, AdComputer>(user, computer);
        }

        /// <summary>
        /// Sets the given attributes of a computer that was read last, in the domain that it was
        /// read from, and commits them: a null value clears the attribute, a list replaces all of
        /// its values.
        /// </summary>
        public void UpdateComputerAttributes(AdComputer computer, IDictionary<string, object> attributes)
        {
            using (DirectoryEntry entry = new DirectoryEntry(GetLdapPath(_domain, computer.DistinguishedName)))
            {
                foreach (var attribute in attributes)
                {
                    PropertyValueCollection property = entry.Properties[attribute.Key];
                    // A string is not an IEnumerable<string>, so a single string takes the last
                    // branch, while a List<string> matches here.
                    if (attribute.Value is IEnumerable<string> values)
                    {
                        // Clearing first makes the list replace all old values, and an empty list
                        // just clears the attribute.
                        property.Clear();
                        foreach (var value in values)
                        {
                            property.Add(value);
                        }
                    }
                    else if (attribute.Value == null)
                    {
                        property.Clear();
                    }
                    else
                    {
                        property.Value = attribute.Value;
                    }
                }
                // Nothing is written before this one commit for all the attributes.
                entry.CommitChanges();
            }
        }

        private static string GetLdapPath(string domain, string distinguishedName)
        {
            return $"LDAP://{domain}/{distinguishedName}";
        }

        private static List<string> GetValues(SearchResult result, string name)
        {
            // Search results name their attributes in lower case.
            ResultPropertyValueCollection values = result.Properties[name.ToLowerInvariant()];
            // Each value, whatever its type, becomes its ToString text, and a missing attribute
            // gives an empty list.
            return values == null ? new List<string>() : values.Cast<object>().Select(value => value.ToString()).ToList();
        }

        private static string GetValue(SearchResult result, string name)
        {
            // Multi-valued attributes keep only their first value here.
            return GetValues(result, name).FirstOrDefault() ?? string.Empty;
        }
    }
}
