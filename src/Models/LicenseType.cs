/*
 * Models one license and its modules. LicenseType holds identity and status fields plus module
 * records in three dictionaries, keyed by app module, by cloud module and by string. It answers
 * lookups with a fresh default ModuleType when a key is missing, and summarises warnings across
 * its app modules. ModuleType holds one module's dates, validity, count and status. It derives its
 * warning flags from the current UTC time and static day thresholds, so the same object can change
 * from no warning to warning as time passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dmsl.Models
{
    public class LicenseType
    {
        public enum AppModules
        {
            DMS,
            ChartView,
            CloudExport,
            BHP,
            MultiPumpControl,
            MultiPumpControl_OtherPumps,
            ImpactControlModule,
            MPC3rdPartyControl_30,
            MPC3rdPartyControl_25,
            MPC3rdPartyControl_20,
            MPC3rdPartyControl_15,
            MPC3rdPartyControl_10,
            MPC3rdPartyControl_5,
            Autorate,
            Support,
        }
        public enum CloudModules
        {
            CloudServer = 0,
            API,
            API_Plus,
        }
        public string? Id { get; internal set; } = null;
        public string Company { get; internal set; } = string.Empty;
        public string Email { get; internal set; } = string.Empty;
        public LicenseLibrary.Statuses LicenseStatus { get; internal set; } = LicenseLibrary.Statuses.Null;
        public string LicenseId { get; internal set; } = string.Empty;
        public string HardwareCode { get; internal set; } = string.Empty;
        public string LicenseName { get; internal set; } = string.Empty;
        internal Dictionary<AppModules, ModuleType> LicenseModules { get; set; } = [];
        public LicenseLibrary.Statuses CloudLicenseStatus { get; internal set; } = LicenseLibrary.Statuses.Null;
        public string CloudLicenseID { get; internal set; } = string.Empty;
        public string CloudHardwareCode { get; internal set; } = string.Empty;
        internal Dictionary<CloudModules, ModuleType> CloudLicenseModules { get; set; } = [];
        /// <summary>
        /// Looked up only by Module(string), so a key matches only if it was stored as exactly that
        /// string.
        /// </summary>
        internal Dictionary<string, ModuleType> LicenseAndCloudModules { get; set; } = [];
        public DateTime ModificationDateUTC { get; internal set; } = new DateTime();
        public List<string> Packages { get; internal set; } = null!;
        public string State => Id!;
        /// <summary>
        /// These summaries read only LicenseModules, not the cloud modules, and a warning counts
        /// only on a module that is also valid.
        /// </summary>
        public bool AnyModuleValid => LicenseModules.Values.Any(module => module.IsValid);
        public bool AnyExpirationWarnings => LicenseModules.Values.Any(module => module.IsValid && module.ExpirationWarning);
        public bool AnyValidityWarnings => LicenseModules.Values.Any(module => module.IsValid && module.ValidityWarning);
        /// <summary>
        /// Enum keys become their names, for example AppModules.BHP becomes "BHP". The list is
        /// rebuilt on every read.
        /// </summary>
        public List<KeyValuePair<string, ModuleType>> ModulesWithExpirationWarning => LicenseModules.Where(module => module.Value.IsValid && module.Value.ExpirationWarning).Select(module => new KeyValuePair<string, ModuleType>(module.Key.ToString(), module.Value)).ToList();
        public List<KeyValuePair<string, ModuleType>> ModulesWithValidityWarning => LicenseModules.Where(module => module.Value.IsValid && module.Value.ValidityWarning).Select(module => new KeyValuePair<string, ModuleType>(module.Key.ToString(), module.Value)).ToList();
        /// <summary>
        /// Without a CloudServer entry, the default ModuleType has IsValid false, so this is false.
        /// </summary>
        public bool CloudServerModuleValid => CloudModule(CloudModules.CloudServer).IsValid;
        public ModuleType Module(string module)
        {
            // A missing key yields a new, unstored ModuleType with IsValid false, NumberOfLicenses
            // 0 and Status Null, instead of an exception.
            return LicenseAndCloudModules.ContainsKey(module) ? LicenseAndCloudModules[module] : new ModuleType();
        }
        public ModuleType Module(AppModules module)
        {
            return LicenseModules.ContainsKey(module) ? LicenseModules[module] : new ModuleType();
        }
        public ModuleType CloudModule(CloudModules module)
        {
            return CloudLicenseModules.ContainsKey(module) ? CloudLicenseModules[module] : new ModuleType();
        }
    }
    public class ModuleType
    {
        /// <summary>
        /// These thresholds are static and writable, so changing one alters the warnings of every
        /// module at once.
        /// </summary>
        public static int EXPIRATION_LEVEL_DAYS = 30;
        public static int VALIDITY_WARNING_LEVEL_DAYS = 30;
        public DateTime ExpirationDateTimeUtc { get; set; } = new DateTime();
        public DateTime ValidityDateTimeUtc { get; set; } = new DateTime();
        public DateTime SubscriptionDateTimeUtc { get; set; } = new DateTime();
        /// <summary>
        /// The warning is true when expiry falls within the next 30 days or has already passed. For
        /// example, expiry 20 days ahead gives true, and expiry 40 days ahead gives false. An unset
        /// date is DateTime.MinValue, so it always warns.
        /// </summary>
        public bool ExpirationWarning => DateTime.UtcNow.AddDays(EXPIRATION_LEVEL_DAYS) > ExpirationDateTimeUtc;
        public bool ValidityWarning => DateTime.UtcNow.AddDays(VALIDITY_WARNING_LEVEL_DAYS) > ValidityDateTimeUtc;
        public bool IsValid { get; set; } = false;
        public int NumberOfLicenses { get; set; } = 0;
        public LicenseLibrary.Statuses Status { get; set; } = LicenseLibrary.Statuses.Null;
    }
}
