using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DMSHelper
{
    /// <summary>
    /// Reads the signed codes of a licence file. A code is the Base64 of a UTF-8 JSON payload and the Base64 of
    /// its RSA signature (SHA-256, PKCS#1 v1.5), joined by a dot.
    /// </summary>
    public class ModuleReader
    {
        public class Module
        {
            [JsonProperty("license_id")]
            public string Id { get; set; }

            [JsonProperty("hardware_code")]
            public string HardwareCode { get; set; }

            [JsonProperty("dms_module")]
            public string DmsModule { get; set; }

            [JsonProperty("start_date_time")]
            public DateTime StartDateTime { get; set; }
        }

        public class ModuleList : List<Module>
        {
        }

        /// <summary>
        /// Client codes are checked with the instance key, module codes with the licence key.
        /// </summary>
        private readonly RSA instanceKey = RSA.Create();
        private readonly RSA licenseKey = RSA.Create();
        private readonly string licenseId;
        private readonly string hardwareCode;

        /// <summary>
        /// Both files must hold PEM keys; a missing file throws here.
        /// </summary>
        public ModuleReader(string instanceKeyFile, string licenseKeyFile, string licenseId, string hardwareCode)
        {
            instanceKey.ImportFromPem(File.ReadAllText(instanceKeyFile));
            licenseKey.ImportFromPem(File.ReadAllText(licenseKeyFile));
            this.licenseId = licenseId;
            this.hardwareCode = hardwareCode;
        }

        /// <summary>
        /// One entry per module code of the licence file: null where the code is missing, unreadable or not verified;
        /// verified codes of another licence id or hardware code than the reader's are left out
        /// </summary>
        public ModuleList CodesFromContent(string content, ref ClientDetails clientDetails)
        {
            JObject licenseFile = JObject.Parse(content);
            // A missing client entry, or one that fails verification, leaves clientDetails as
            // passed in.
            ClientDetails? client = ReadCode<ClientDetails?>(instanceKey, (string)licenseFile["client"]?["code"]);
            if (client != null) clientDetails = client.Value;

            ModuleList moduleList = new ModuleList();
            // Missing license_codes or dms_modules arrays are treated as empty.
            foreach (JToken license in licenseFile["license_codes"] ?? new JArray())
            {
                foreach (JToken dmsModule in license["dms_modules"] ?? new JArray())
                {
                    Module module = ReadCode<Module>(licenseKey, (string)dmsModule["code"]);
                    // Null entries are kept in the list; an empty licence id or hardware code on
                    // the reader skips that check.
                    if (module != null && ((!string.IsNullOrEmpty(licenseId) && module.Id != licenseId) || (!string.IsNullOrEmpty(hardwareCode) && module.HardwareCode != hardwareCode))) continue;
                    moduleList.Add(module);
                }
            }
            return moduleList;
        }

        private static T ReadCode<T>(RSA key, string code)
        {
            string[] parts = code?.Split('.');
            // Exactly one dot is required; a null code or any other number of parts gives default,
            // which is null for these types.
            if (parts == null || parts.Length != 2) return default;
            try
            {
                byte[] payload = Convert.FromBase64String(parts[0]);
                if (!key.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return default;
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(payload));
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
