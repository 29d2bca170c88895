/*
 * Turns a JSON license file into per-module validity results and fetches such files from a license
 * server. ParseAndValidateLicenseFile deserializes the content into the nested LicenseFile,
 * ClientProperties, LicenseProperties and ModuleProperties classes and drops superseded module
 * entries. It then cross-checks each module against the list that ModuleReader reads from the same
 * content with the two key files, and stamps every module with IsValid and a Statuses value.
 * ValidateLicenseAsync runs that pass for the device license and, when GetCloudLicenseID finds
 * one, again for the cloud license, copying results into a Models.LicenseType whose
 * LicenseAndCloudModules shares ModuleType objects with LicenseModules and CloudLicenseModules.
 * Hardware codes come from hashing BIOS serial and processor id, or from base64-encoding an email
 * address, and the cloud license is recognised by a hardware code equal to the client's encoded
 * email.
 */
using DMSHelper;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;


namespace dmsl
{
    /// <summary>
    /// Apart from the nested data classes, all members are static, and shared state is limited to
    /// the logger, the download timeout, the key file paths and the environment-read URL.
    /// </summary>
    public class LicenseLibrary
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Expression-bodied, so the environment variable is read again on each access; when it is
        /// unset the built-in default address is used. The downloads and CheckIfOLMAvailableAsync
        /// both post to it.
        /// </summary>
        private static string urlLicFiles => Environment.GetEnvironmentVariable("DMSL_LICENSE_FILES_URL") ?? "https://licenses.example/api/license-files-v2/";
        /// <summary>
        /// Passed to the DMSLibrary constructor by both download variants.
        /// </summary>
        private static int downloadFileTimeout = 3000;

        /// <summary>
        /// Result codes used both for a whole file (LicenseStatus, CloudLicenseStatus) and for
        /// single modules (ModuleProperties.Status).
        /// </summary>
        public enum Statuses
        {
            /// <summary>
            /// Default value; ParseAndValidateLicenseFile also assigns it to modules the reader's
            /// list does not confirm, so on a module it can mean either never checked or not
            /// confirmed.
            /// </summary>
            Null = 0,
            OK,
            ValidityTimeExpired,
            DmsFolderDoesNotExist,
            FileWithLicenseIdDoesNotExist,
            LicenseIdIsEmpty,
            LisenseFileDoesNotExists,
            LisenseFileEmpty,
            HardwareCodeIsEmpty,
            GenerateHardwareCodeError,
            InvalidHardwareCode,
            EmailAddressIsEmpty,
            DownloadLicenseFileError,
            InvalidLicenseFile,
            InvalidSoftwareVersion,
            ParseLicenseFileError,
            EmailAddressMatchingError,
            NoValidLicense,
            InvalidLicense,
            ExpirationTimeExpired,
            ComputerDateAndTimeInvalid,
            Error,
            LicenseValidatorError
        }

        /// <summary>
        /// Key files are looked up in a Keys folder beside the application binaries; ModuleReader
        /// is built with the instance key first and the license key second.
        /// </summary>
        private static string publicLicenseKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "LicPubKey.pem");
        private static string publicInstanceKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "InstPubKey.pem");

        /// <summary>
        /// The Generation date and time of the file in UTC format
        /// </summary>
        public static DateTime? GetFileModificationDate(string licenseFileContent)
        {
            // JsonConvert throws on malformed JSON; null comes back when the content deserializes
            // to nothing, such as the literal null. No validation happens here, so the date is
            // whatever the file states.
            LicenseFile appLicense = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);
            if (appLicense != null)
            {
                return appLicense.GeneratedTimeUtc;
            }
            return null;
        }

        /// <summary>
        /// Root of the deserialized license JSON: one client record plus the list of license codes,
        /// each with its own modules. ParseAndValidateLicenseFile edits this object in place,
        /// removing superseded modules, setting IsValid and Status, and overwriting Client.Id.
        /// </summary>
        public class LicenseFile
        {
            [JsonProperty("client")]
            public ClientProperties Client { get; set; }

            [JsonProperty("license_codes")]
            public List<LicenseProperties> Licenses { get; set; }

            [JsonProperty("generatedDtTm")]
            public DateTime GeneratedTimeUtc { get; set; }

            public LicenseProperties GetLicenseById(string licenseID)
            {
                // Returns the first license with that id, or null when none matches; throws if
                // Licenses is null, which happens when the JSON has no license_codes key.
                return Licenses.Find(x => x.LicenseId == licenseID);
            }

            /// <summary>
            /// Picks the first license whose hardware code equals the client's still-encoded email
            /// and that carries a CloudServer module. GenerateHardwareCodePublicServer builds cloud
            /// hardware codes by base64-encoding the email, so both sides are compared in encoded
            /// form and the comparison is case-sensitive.
            /// </summary>
            public bool GetCloudLicenseID(out string licenseID, out string hardwareCode)
            {
                // Outputs are empty strings, not null, when no cloud license is found.
                licenseID = "";
                hardwareCode = "";
                foreach (LicenseProperties lic in Licenses)
                {
                    ModuleProperties module = lic.GetModuleByName(Models.LicenseType.CloudModules.CloudServer.ToString());
                    if (Client.EmailAddressEncoded == lic.HardwareCode && module != null)
                    {
                        licenseID = lic.LicenseId;
                        hardwareCode = lic.HardwareCode;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The properties ending in Encoded hold the raw JSON values; their plain-named
        /// counterparts decode them on every read.
        /// </summary>
        public class ClientProperties
        {
            /// <summary>
            /// Has no JsonProperty attribute, so Newtonsoft matches it by name;
            /// ParseAndValidateLicenseFile replaces it with the id reported by ModuleReader.
            /// </summary>
            public string Id { get; set; }

            [JsonProperty("email")]
            public string EmailAddressEncoded { get; set; }
            /// <summary>
            /// Decoded through PrivateDataDecode: a value that is not valid base64 is returned
            /// unchanged, and null stays null.
            /// </summary>
            public string EmailAddress { get { return PrivateDataDecode(EmailAddressEncoded); } }

            [JsonProperty("company_name")]
            public string CompanyName { get; set; }

            [JsonProperty("username")]
            public string UsernameEncoded { get; set; }
            public string Username { get { return PrivateDataDecode(UsernameEncoded); } }
        }

        /// <summary>
        /// LicenseId plus HardwareCode identify this entry during validation, and Modules is pruned
        /// to the latest-starting entry per module name before checks run (entries with equal start
        /// times are all kept).
        /// </summary>
        public class LicenseProperties
        {
            [JsonProperty("license_id")]
            public string LicenseId { get; set; }

            [JsonProperty("license_name")]
            public string DescriptionEncoded { get; set; }

            public string Description { get { return PrivateDataDecode(DescriptionEncoded); } }

            [JsonProperty("hardware_code")]
            public string HardwareCode { get; set; }

            [JsonProperty("packages")]
            public List<string> Packages { get; set; }

            [JsonProperty("dms_modules")]
            public List<ModuleProperties> Modules { get; set; }

            public ModuleProperties GetModuleByName(string moduleName)
            {
                // First module with that exact, case-sensitive name, or null; throws when Modules
                // is null.
                return Modules.Find(x => x.Name == moduleName);
            }
        }

        /// <summary>
        /// The four date fields are compared against DateTime.UtcNow during validation, and
        /// MaintenanceDtTmUtc also against the caller's software release date.
        /// </summary>
        public class ModuleProperties
        {
            [JsonProperty("dms_module")]
            public string Name { get; set; }

            [JsonProperty("start_date_time")]
            public DateTime StartDtTmUtc { get; set; }

            [JsonProperty("validity_date_time")]
            public DateTime ValidityDtTmUtc { get; set; }

            [JsonProperty("expiration_date_time")]
            public DateTime ExpirationDtTmUtc { get; set; }

            [JsonProperty("maintenance_date_time")]
            public DateTime MaintenanceDtTmUtc { get; set; }

            [JsonProperty("number_of_licenses")]
            public int NumberOfLicenses { get; set; }

            /// <summary>
            /// No attribute maps these; the validation loop assigns both fields for every module of
            /// every license, overwriting anything deserialized, unless it aborts first.
            /// </summary>
            public bool IsValid { get; set; }
            public Statuses Status { get; set; }
        }

        /// <summary>
        /// Runs ParseAndValidateLicenseFile for the device license on a worker thread and copies
        /// its outcome into a new LicenseType, then repeats this for a cloud license if the file
        /// contains one. softwareVersionDateUtc defaults to DateTime.MinValue, which never exceeds
        /// a maintenance date, so omitting it skips the software-version check. Empty content
        /// returns a LicenseType with nothing set by this method.
        /// </summary>
        public static async Task<Models.LicenseType> ValidateLicenseAsync(string appLicenseId, string appHardwareCode, string licenseFileContent, DateTime softwareVersionDateUtc = new DateTime())
        {
            Models.LicenseType license = new Models.LicenseType();
            if (string.IsNullOrEmpty(licenseFileContent)) return license;

            license.LicenseId = appLicenseId;
            license.HardwareCode = appHardwareCode;

            Statuses status = Statuses.Null;
            LicenseFile appLicense = null;
            // The lambda captures the locals appLicense and status and passes them as out
            // arguments; they hold the results once the awaited task finishes.
            await Task.Run(() => ParseAndValidateLicenseFile(appLicenseId, appHardwareCode, licenseFileContent, softwareVersionDateUtc, out appLicense, out status));
            license.LicenseStatus = status;
            // appLicense is set as soon as parsing passes the empty-list checks, so this block
            // also runs when the status is ComputerDateAndTimeInvalid or LicenseValidatorError;
            // module IsValid and Status then hold whatever validation had reached.
            if (appLicense != null)
            {
                license.ModificationDateUTC = appLicense.GeneratedTimeUtc;
                license.Company = appLicense.Client.CompanyName;
                license.Email = appLicense.Client.EmailAddress;
                license.Id = appLicense.Client.Id;
                // Every AppModules value gets an entry even if the file lacks that module, so
                // LicenseModules can be indexed by any enum value. The same ModuleType object goes
                // into LicenseAndCloudModules under the enum name, so later writes show in both
                // dictionaries.
                foreach (Models.LicenseType.AppModules module in Enum.GetValues(typeof(Models.LicenseType.AppModules)))
                {
                    Models.ModuleType moduleProperties = new Models.ModuleType();
                    license.LicenseModules.Add(module, moduleProperties);
                    license.LicenseAndCloudModules.Add(module.ToString(), moduleProperties);

                    if (appLicense.Licenses != null)
                    {
                        foreach (LicenseProperties lic in appLicense.Licenses)
                        {
                            // Only licenses matching both the requested id and hardware code feed
                            // these entries; if several match, the last one's description,
                            // packages and module values win.
                            if (lic.LicenseId == appLicenseId && lic.HardwareCode == appHardwareCode)
                            {
                                license.LicenseName = lic.Description;
                                license.Packages = lic.Packages;
                                if (lic.Modules != null)
                                {
                                    foreach (ModuleProperties mod in lic.Modules)
                                    {
                                        // Matching is by exact enum name; file modules with other
                                        // names are added later by the passes over
                                        // LicenseAndCloudModules.
                                        if (mod.Name == module.ToString())
                                        {
                                            moduleProperties.IsValid = mod.IsValid;
                                            moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                            moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                            moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                            moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                            moduleProperties.Status = mod.Status;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //now process any cloud license that might exist
            LicenseFile cloudLicense = null;
            // GetCloudLicenseID deserializes the content again on its own. The cloud pass reuses
            // the status local and passes DateTime.MinValue, so the software-version check never
            // fails for cloud modules.
            if (GetCloudLicenseID(licenseFileContent, out string cloudLicenseId, out string cloudHardwareCode))
            {
                license.CloudLicenseID = cloudLicenseId;
                license.CloudHardwareCode = cloudHardwareCode;
                await Task.Run(() => ParseAndValidateLicenseFile(cloudLicenseId, cloudHardwareCode, licenseFileContent, new DateTime(), out cloudLicense, out status));
                license.CloudLicenseStatus = status;
                // Example: the file parses fine but the CloudServer module's expiration date has
                // passed, so CloudLicenseStatus goes from OK to ExpirationTimeExpired below. The
                // CloudServer indexer cannot miss because the loop adds every CloudModules value.
                if (cloudLicense != null)
                {
                    // Dictionary.Add throws on an existing key, so LicenseAndCloudModules relies
                    // on no CloudModules name equalling an AppModules name.
                    foreach (Models.LicenseType.CloudModules module in Enum.GetValues(typeof(Models.LicenseType.CloudModules)))
                    {
                        Models.ModuleType moduleProperties = new Models.ModuleType();
                        license.CloudLicenseModules.Add(module, moduleProperties);
                        license.LicenseAndCloudModules.Add(module.ToString(), moduleProperties);

                        if (cloudLicense.Licenses != null)
                        {
                            foreach (LicenseProperties lic in cloudLicense.Licenses)
                            {
                                // Cloud licenses are matched by id alone; the hardware code given
                                // to validation was taken from this same license.
                                if (lic.LicenseId == cloudLicenseId)
                                {
                                    if (lic.Modules != null)
                                    {
                                        foreach (ModuleProperties mod in lic.Modules)
                                        {
                                            if (mod.Name == module.ToString())
                                            {
                                                moduleProperties.IsValid = mod.IsValid;
                                                moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                                moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                                moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                                moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                                moduleProperties.Status = mod.Status;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //if cloud license invalid use the status of the cloud server module
                    if (!license.CloudLicenseModules[Models.LicenseType.CloudModules.CloudServer].IsValid)
                        license.CloudLicenseStatus = license.CloudLicenseModules[Models.LicenseType.CloudModules.CloudServer].Status;
                }
            }

            // Adds device-license modules whose names are not AppModules or CloudModules values,
            // keyed by raw name; ContainsKey keeps Add from throwing, so the first entry for a
            // name wins.
            if (appLicense != null)
            {
                if (appLicense.Licenses != null)
                {
                    foreach (LicenseProperties lic in appLicense.Licenses)
                    {
                        if (lic.LicenseId == appLicenseId && lic.HardwareCode == appHardwareCode)
                        {
                            foreach (ModuleProperties mod in lic.Modules)
                            {
                                if (!license.LicenseAndCloudModules.ContainsKey(mod.Name))
                                {
                                    Models.ModuleType moduleProperties = new Models.ModuleType();
                                    moduleProperties.IsValid = mod.IsValid;
                                    moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                    moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                    moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                    moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                    moduleProperties.Status = mod.Status;
                                    license.LicenseAndCloudModules.Add(mod.Name, moduleProperties);
                                }
                            }
                        }
                    }
                }
            }
            // Same for extra cloud modules; because the device pass ran first, a name present in
            // both licenses keeps the device module's values.
            if (cloudLicense != null && cloudLicense.Licenses != null)
            {
                foreach (LicenseProperties lic in cloudLicense.Licenses)
                {
                    if (lic.LicenseId == cloudLicenseId)
                    {
                        if (lic.Modules != null)
                        {
                            foreach (ModuleProperties mod in lic.Modules)
                            {
                                if (!license.LicenseAndCloudModules.ContainsKey(mod.Name))
                                {
                                    Models.ModuleType moduleProperties = new Models.ModuleType();
                                    moduleProperties.IsValid = mod.IsValid;
                                    moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                    moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                    moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                    moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                    moduleProperties.Status = mod.Status;
                                    license.LicenseAndCloudModules.Add(mod.Name, moduleProperties);
                                }
                            }
                        }
                    }
                }
            }
            return license;
        }

        /// <summary>
        /// Validates a cloud license from an email alone: the hardware code is the base64 of the
        /// email exactly as passed, so it must match the stored code byte for byte, while the later
        /// email check ignores case. Module entries are filled only when the file-level status is
        /// OK, and LicenseAndCloudModules is not touched.
        /// </summary>
        public static async Task<Models.LicenseType> ValidateCloudLicenseAsync(string cloudLicenseId, string emailAddress, string licenseFileContent)
        {
            Models.LicenseType license = new Models.LicenseType();
            if (string.IsNullOrEmpty(licenseFileContent)) return license;

            Statuses status = Statuses.Null;
            // A blank email stops here with EmailAddressIsEmpty before any parsing.
            if (!GenerateHardwareCodePublicServer(emailAddress, out string cloudHardwareCode, out status))
            {
                license.CloudLicenseStatus = status;
                return license;
            }

            license.CloudLicenseID = cloudLicenseId;
            license.CloudHardwareCode = cloudHardwareCode;
            LicenseFile cloudLicense = null;
            await Task.Run(() => ParseAndValidateLicenseFile(cloudLicenseId, cloudHardwareCode, licenseFileContent, new DateTime(), out cloudLicense, out status));
            license.CloudLicenseStatus = status;
            if (cloudLicense != null && license.CloudLicenseStatus == Statuses.OK)
            {
                foreach (Models.LicenseType.CloudModules module in Enum.GetValues(typeof(Models.LicenseType.CloudModules)))
                {
                    Models.ModuleType moduleProperties = new Models.ModuleType();
                    license.CloudLicenseModules.Add(module, moduleProperties);

                    if (cloudLicense.Licenses != null)
                    {
                        foreach (LicenseProperties lic in cloudLicense.Licenses)
                        {
                            if (lic.LicenseId == cloudLicenseId)
                            {
                                if (lic.Modules != null)
                                {
                                    foreach (ModuleProperties mod in lic.Modules)
                                    {
                                        if (mod.Name == module.ToString())
                                        {
                                            moduleProperties.IsValid = mod.IsValid;
                                            moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                            moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                            moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                            moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                            moduleProperties.Status = mod.Status;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //if cloud license invalid use the status of the cloud server module
                if (!license.CloudLicenseModules[Models.LicenseType.CloudModules.CloudServer].IsValid)
                    license.CloudLicenseStatus = license.CloudLicenseModules[Models.LicenseType.CloudModules.CloudServer].Status;
            }
            return license;
        }

        /// <summary>
        /// Check shared by both Validate methods. Returns true with OK once every module has been
        /// judged, even if all are invalid; false means the status explains why judging did not
        /// complete. validatedLicenseFile is the parsed object, edited in place, and is non-null
        /// whenever parsing got past the license-count checks.
        /// </summary>
        private static bool ParseAndValidateLicenseFile(string licenseId, string hardwareCode, string licenseFileContent, DateTime softwareVersionDateUtc, out LicenseFile validatedLicenseFile, out Statuses status)
        {
            // Filled by ModuleReader.CodesFromContent through ref; its Id later replaces
            // Client.Id.
            ClientDetails clientDetails = default;
            validatedLicenseFile = null;
            if (string.IsNullOrWhiteSpace(licenseFileContent))
            {
                status = Statuses.LisenseFileEmpty;
                return false;
            }

            // Malformed JSON makes JsonConvert throw here, outside the try block below, so the
            // exception reaches the caller.
            LicenseFile parsedLicenseFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);
            // A missing license_codes key and an empty list both report NoValidLicense.
            if (parsedLicenseFile.Licenses == null)
            {
                status = Statuses.NoValidLicense;
                return false;
            }
            if (parsedLicenseFile.Licenses.Count == 0)
            {
                status = Statuses.NoValidLicense;
                return false;
            }

            // Drops superseded entries: walking backwards, an entry is removed when another with
            // the same name starts later. Example A(t1), B, A(t3) with t1 < t3: i=2 keeps A(t3),
            // i=1 keeps B, i=0 finds A(t3) later and removes A(t1), leaving B, A(t3). Walking from
            // the end keeps lower indices valid after RemoveAt.
            foreach (LicenseProperties license in parsedLicenseFile.Licenses)
            {
                for (int i = license.Modules.Count - 1; i >= 0; i--)
                {
                    for (int a = 0; a < license.Modules.Count; a++)
                    {
                        if (i != a)
                        {
                            if (license.Modules[i].Name == license.Modules[a].Name && license.Modules[i].StartDtTmUtc < license.Modules[a].StartDtTmUtc)
                            {
                                license.Modules.RemoveAt(i);
                                // After RemoveAt, index i refers to a different entry, so the
                                // inner loop must stop rather than keep comparing.
                                break;
                            }
                        }
                    }
                }
            }

            // Assigned before the clock check and the try block so callers still receive the
            // parsed data when those fail.
            validatedLicenseFile = parsedLicenseFile;

            // Rejects a file generated more than 12 hours after the local UTC clock. Example:
            // generated at 20:00 UTC while UtcNow reads 07:00 the same day gives a limit of 19:00,
            // so it is rejected; at 09:00 the limit is 21:00 and it passes.
            if (validatedLicenseFile.GeneratedTimeUtc > DateTime.UtcNow.AddHours(12))
            {
                logger.Error($"License validation error: Computer time invalid. License creation time UTC: {validatedLicenseFile.GeneratedTimeUtc}, DateTime.UtcNow: {DateTime.UtcNow}");
                status = Statuses.ComputerDateAndTimeInvalid;
                return false;
            }

            try
            {
                // The reader is built from the two key files and the requested license id and
                // reads its own module list from the same raw content; each JSON module must match
                // one of its entries to be accepted.
                ModuleReader licenseReader = new ModuleReader(publicInstanceKey, publicLicenseKey, licenseId, "");
                ModuleReader.ModuleList moduleList = licenseReader.CodesFromContent(licenseFileContent, ref clientDetails);
                // Null entries are removed backwards so RemoveAt does not shift unvisited indices.
                // A null list is not handled here: the foreach below then throws and the catch
                // reports LicenseValidatorError.
                if (moduleList != null)
                {
                    if (moduleList.Count > 0)
                    {
                        for (int i = moduleList.Count - 1; i >= 0; i--)
                        {
                            if (moduleList[i] == null) moduleList.RemoveAt(i);
                        }
                    }
                }

                // find the license with the latest start time
                ModuleReader.ModuleList moduleListLatest = new ModuleReader.ModuleList();
                // A file without a client record throws here and ends as LicenseValidatorError.
                validatedLicenseFile.Client.Id = clientDetails.Id;
                // Keeps one reader entry per (Id, DmsModule) pair, the one with the latest
                // StartDateTime; on equal start times the first seen is kept.
                foreach (ModuleReader.Module al in moduleList)
                {
                    int res = moduleListLatest.FindIndex(x => x.Id == al.Id && x.DmsModule == al.DmsModule);
                    if (res == -1) moduleListLatest.Add(al);
                    else
                    {
                        if (al.StartDateTime > moduleListLatest[res].StartDateTime)
                            moduleListLatest[res] = al;
                    }
                }

                // Judges every module of every license in the file, not only the requested one.
                foreach (LicenseProperties license in validatedLicenseFile.Licenses)
                {
                    // Checks run in a fixed order and the first failing one sets the status:
                    // reader confirmation, hardware code (requested license only), start time,
                    // software version against maintenance date, email for CloudServer modules,
                    // expiration date, then validity date. A module passing all of them is valid
                    // with OK.
                    for (int i = 0; i < license.Modules.Count; i++)
                    {
                        if (moduleListLatest == null)
                        {
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.Null;
                        }
                        else if (!moduleListLatest.Exists(x => x.Id == license.LicenseId && x.HardwareCode == license.HardwareCode && x.DmsModule == license.Modules[i].Name && x.StartDateTime == license.Modules[i].StartDtTmUtc))
                        {
                            // No reader entry matches this module's license id, hardware code,
                            // name and exact start time; this also rejects entries the reader's
                            // latest-per-module list superseded.
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.Null;
                        }
                        else if (license.LicenseId == licenseId && (string.IsNullOrWhiteSpace(hardwareCode) || license.HardwareCode != hardwareCode))
                        {
                            //this is for device and instance licenses (cloud licenses have their own hardware code and the hardware codes do not match)
                            license.Modules[i].IsValid = false;
                            // Both ifs can run. With a blank hardwareCode and a non-blank stored
                            // code, the first sets HardwareCodeIsEmpty and the second overwrites
                            // it with InvalidHardwareCode; HardwareCodeIsEmpty stays only when the
                            // stored code equals the blank value.
                            if (string.IsNullOrWhiteSpace(hardwareCode))
                            {
                                logger.Warn("Invalid license: hardware code empty. LicenseID: " + license.LicenseId);
                                license.Modules[i].Status = Statuses.HardwareCodeIsEmpty;
                            }
                            if (license.HardwareCode != hardwareCode)
                            {
                                logger.Warn($"Invalid license: hardware code doesn't match. {license.LicenseId}/{license.Modules[i].Name}. {license.HardwareCode} / {hardwareCode}");
                                license.Modules[i].Status = Statuses.InvalidHardwareCode;
                            }
                        }
                        else if (DateTime.UtcNow < license.Modules[i].StartDtTmUtc)
                        {
                            // A start time still in the future makes the module InvalidLicense,
                            // ahead of the expiry checks.
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.InvalidLicense;
                        }
                        else if (softwareVersionDateUtc > license.Modules[i].MaintenanceDtTmUtc)
                        {
                            // Reached only when softwareVersionDateUtc is later than the
                            // maintenance date; the default DateTime.MinValue never is.
                            logger.Warn($"Invalid license: subscription expired. Software release date: {softwareVersionDateUtc}, subscription expired: {license.Modules[i].MaintenanceDtTmUtc}");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.InvalidSoftwareVersion;
                        }

                        else if (license.Modules[i].Name == Models.LicenseType.CloudModules.CloudServer.ToString() && PrivateDataDecode(hardwareCode).ToLower() != validatedLicenseFile.Client.EmailAddress.ToLower())
                        {
                            // Applies to CloudServer modules of any license in the file.
                            // hardwareCode is decoded first, so it matches when the caller passed
                            // the base64-encoded email, as the cloud passes do; both sides are
                            // lowercased, so case differences are ignored.
                            logger.Warn("Invalid license. Email address doesn't match");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.EmailAddressMatchingError;
                        }
                        else if (DateTime.UtcNow > license.Modules[i].ExpirationDtTmUtc)
                        {
                            // Expiration is tested before validity, so a module past both dates
                            // reports ExpirationTimeExpired.
                            logger.Warn("Invalid license: expiration date expired");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.ExpirationTimeExpired;
                        }
                        else if (DateTime.UtcNow > license.Modules[i].ValidityDtTmUtc)
                        {
                            logger.Warn("Invalid license: validity date expired");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.ValidityTimeExpired;
                        }
                        else
                        {
                            license.Modules[i].IsValid = true;
                            license.Modules[i].Status = Statuses.OK;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the reader or the checks goes only to debug output; modules
                // judged before the throw keep their results in validatedLicenseFile.
                Debug.WriteLine(ex.Message);
                status = Statuses.LicenseValidatorError;
                return false;
            }

            status = Statuses.OK;
            return true;
        }

        /// <summary>
        /// Uses the machine name as device name.
        /// </summary>
        public static bool DownloadLicenseFile(string licenseId, string hardwareCode, string versionNumber, out string licenseFileContent, out Statuses status, bool onlyOneLicenseAndCloud = false)
        {
            return DownloadLicenseFile(licenseId, hardwareCode, Environment.MachineName, versionNumber, out licenseFileContent, out status, onlyOneLicenseAndCloud);
        }
        /// <summary>
        /// A blank id or hardware code fails before any network call. The content comes back
        /// through the ref argument of DMSLibrary.GetLicenseFile, and onlyOneLicenseAndCloud is
        /// passed for both of its last two arguments.
        /// </summary>
        public static bool DownloadLicenseFile(string licenseId, string hardwareCode, string deviceName, string versionNumber, out string licenseFileContent, out Statuses status, bool onlyOneLicenseAndCloud = false)
        {
            licenseFileContent = string.Empty;
            if (string.IsNullOrWhiteSpace(licenseId))
            {
                status = Statuses.LicenseIdIsEmpty;
                return false;
            }
            if (string.IsNullOrWhiteSpace(hardwareCode))
            {
                status = Statuses.HardwareCodeIsEmpty;
                return false;
            }

            DMSLibrary dl = new DMSLibrary(downloadFileTimeout);
            if (!dl.GetLicenseFile(urlLicFiles, licenseId, hardwareCode, ref licenseFileContent, deviceName, versionNumber, onlyOneLicenseAndCloud, onlyOneLicenseAndCloud))
            {
                status = Statuses.DownloadLicenseFileError;
                return false;
            }

            status = Statuses.OK;
            return true;
        }

        public static async Task<string> DownloadLicenseFileAsync(string licenseId, string hardwareCode, string versionNumber, bool onlyOneLicenseAndCloud = false)
        {
            return await DownloadLicenseFileAsync(licenseId, hardwareCode, Environment.MachineName, versionNumber, onlyOneLicenseAndCloud);
        }

        /// <summary>
        /// Returns the content, or null for a blank id, a blank hardware code or a failed download,
        /// in place of an out status.
        /// </summary>
        public static async Task<string> DownloadLicenseFileAsync(string licenseId, string hardwareCode, string deviceName, string versionNumber, bool onlyOneLicenseAndCloud = false)
        {
            string licenseFileContent = string.Empty;
            if (string.IsNullOrWhiteSpace(licenseId))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(hardwareCode))
            {
                return null;
            }

            DMSLibrary dl = new DMSLibrary(downloadFileTimeout);
            // The lambda captures licenseFileContent, so the ref argument writes to the captured
            // variable and the content is visible after the await.
            bool getLicenseFileResult = await Task.Run(() => dl.GetLicenseFile(urlLicFiles, licenseId, hardwareCode, ref licenseFileContent, deviceName, versionNumber, onlyOneLicenseAndCloud, onlyOneLicenseAndCloud));
            if (!getLicenseFileResult)
            {
                return null;
            }

            return licenseFileContent;
        }

        /// <summary>
        /// Deserializes the content on its own and delegates to LicenseFile.GetCloudLicenseID;
        /// returns false with empty outputs when the JSON is null or no license qualifies.
        /// </summary>
        public static bool GetCloudLicenseID(string licenseFileContent, out string cloudLicenseId, out string cloudHardwareCode)
        {
            cloudLicenseId = "";
            cloudHardwareCode = "";
            LicenseFile parsedLicenseFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);
            if (parsedLicenseFile != null)
            {
                if (parsedLicenseFile.GetCloudLicenseID(out string licenseID, out string hardwareCode))
                {
                    cloudLicenseId = licenseID;
                    cloudHardwareCode = hardwareCode;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Posts a placeholder license_id/hardware_code pair to the license files URL. Only a
        /// NotFound response yields true; any other status code, and any exception such as an
        /// unreachable host, yields false.
        /// </summary>
        public static async Task<bool> CheckIfOLMAvailableAsync()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var values = new Dictionary<string, string> { { "license_id", "X" }, { "hardware_code", "X" } };
                    var content = new FormUrlEncodedContent(values);

                    var response = await client.PostAsync(urlLicFiles, content);

                    if (response.StatusCode != System.Net.HttpStatusCode.NotFound) { return false; }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The result is plain base64 of the UTF-8 email, reversible by PrivateDataDecode, and is
        /// what GetCloudLicenseID compares against the client's encoded email.
        /// </summary>
        public static bool GenerateHardwareCodePublicServer(string emailAddress, out string hardwareCode, out Statuses status)
        {
            hardwareCode = string.Empty;
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                status = Statuses.EmailAddressIsEmpty;
                return false;
            }

            hardwareCode = PrivateDataEncode(emailAddress);

            status = Statuses.OK;
            return true;
        }

        /// <summary>
        /// Builds a device code from the BIOS serial and processor id read over WMI, hashed by
        /// Encode. One missing value still yields a code; it fails only when both are blank. A WMI
        /// error in either reader throws out of this method, since neither call is wrapped here.
        /// </summary>
        public static bool GenerateHardwareCode(out string hardwareCode, out Statuses status)
        {
            hardwareCode = string.Empty;
            var x = GDN();
            var y = GPN();
            if (string.IsNullOrWhiteSpace(x) && string.IsNullOrWhiteSpace(y))
            {
                status = Statuses.GenerateHardwareCodeError;
                return false;
            }

            // Any change to the prefix or to the order of the parts changes every hardware code
            // this method produces.
            string key = ("---" + x + y);
            hardwareCode = Encode(key);
            status = Statuses.OK;
            return true;
        }
        private static string Encode(string inputString)
        {
            // Encoding.ASCII turns non-ASCII characters into '?' before hashing.
            byte[] inputBytes = Encoding.ASCII.GetBytes(inputString);
            var crypto = SHA256.Create();
            inputBytes = crypto.ComputeHash(inputBytes);
            var result = Convert.ToBase64String(inputBytes);
            // SHA-256 yields 32 bytes, which base64-encode to 44 characters (11 groups of 4, the
            // last padded), so this cut never applies to this input.
            if (result.Length > 50) result = result.Remove(50);
            return result;
        }
        //return BIOS serial number
        private static string GDN()
        {
            // Returns the serial of the first Win32_BIOS instance, or empty when WMI lists none.
            // Any error, including a null SerialNumber, is logged and rethrown as
            // NotImplementedException with the original as inner exception.
            try
            {
                var search = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                // TimeSpan(1, 1, 5) is hours, minutes, seconds: one hour, one minute and five
                // seconds.
                search.Options.Timeout = new TimeSpan(1, 1, 5);
                var drives = search.Get();
                foreach (var o in drives)
                {
                    var m = (ManagementObject)o;
                    return m["SerialNumber"].ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Read GDN error");
                throw new NotImplementedException("Read BSN error!" + Environment.NewLine + e.Message, e);
            }
            return string.Empty;
        }
        //return processor seerial number
        private static string GPN()
        {
            // Same pattern as GDN for the first Win32_Processor's ProcessorID, but without a query
            // timeout.
            try
            {
                var search = new ManagementObjectSearcher("SELECT ProcessorID FROM Win32_Processor");
                var s = search.Get();
                foreach (var o1 in s)
                {
                    var m1 = (ManagementObject)o1;
                    return m1["ProcessorID"].ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Read GPN error");
                throw new NotImplementedException("Read PSN error!" + Environment.NewLine + e.Message, e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reversible base64 of the UTF-8 bytes; produces the public-server hardware code.
        /// </summary>
        private static string PrivateDataEncode(string dataToEncode)
        {
            var bytes = Encoding.UTF8.GetBytes(dataToEncode);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Inverse of PrivateDataEncode. Any failure, such as non-base64 text or a null argument,
        /// returns the input unchanged, so plain-text fields pass through; bytes that are not valid
        /// UTF-8 decode with replacement characters rather than failing.
        /// </summary>
        private static string PrivateDataDecode(string dataToDecode)
        {
            try
            {
                var bytes = Convert.FromBase64String(dataToDecode);
                var output = Encoding.UTF8.GetString(bytes);

                return output;
            }
            catch
            {
                return dataToDecode;
            }
        }
    }
}
