/*
 * Tests the licence library against one fixed licence file copied to the test output folder. With
 * builds variants of that file, so each case changes one field and the shared text stays the same.
 * The cases pin validation statuses, module and cloud counts, the cloud licence lookup,
 * LicenseFile queries, hardware code generation, expiry warnings and the input checks of the
 * download calls.
 */
using dmsl;
using dmsl.Extensions;
using dmsl.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static dmsl.LicenseLibrary;

namespace dmsl.Tests
{
    public class LicenseLibraryTests
    {
        // codes of this file are not signed by the maker: no module may come out valid
        private static readonly string content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "license.json"));

        /// <summary>
        /// Each call parses the shared content anew, so edits made for one variant never leak into
        /// content or into another variant.
        /// </summary>
        private static string With(Action<JObject> change)
        {
            JObject file = JObject.Parse(content);
            change(file);
            return file.ToString();
        }

        [Fact]
        public void GetFileModificationDateReturnsGeneratedTime()
        {
            // DateTime equality compares ticks only, so this checks the instant but not that the
            // returned Kind is Utc.
            Assert.Equal(new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc), GetFileModificationDate(content));
        }

        [Fact]
        public async Task ValidateLicenseReadsTheFileAndKeepsUnsignedModulesInvalid()
        {
            // The licence status comes out OK even though every module checked below is invalid,
            // so the file status and the module statuses are judged separately.
            LicenseType license = await ValidateLicenseAsync("LIC-1001", "HW-TEST", content);

            Assert.Equal(Statuses.OK, license.LicenseStatus);
            Assert.Equal("Example Drilling Ltd", license.Company);
            Assert.Equal("user@example.com", license.Email);
            Assert.Equal("Rig 7 device licence", license.LicenseName);
            Assert.Equal(new[] { "Basic", "Control" }, license.Packages);
            // Id must stay null even though a licence id was passed in.
            Assert.Null(license.Id);
            // Licence counts come from the file entries even though their codes fail verification,
            // so NumberOfLicenses is filled while IsValid stays false.
            Assert.Equal(3, license.Module(LicenseType.AppModules.DMS).NumberOfLicenses);
            Assert.Equal(2, license.Module(LicenseType.AppModules.ChartView).NumberOfLicenses);
            // Here the module is looked up by a string name instead of an AppModules value.
            Assert.Equal(1, license.Module("Reporting").NumberOfLicenses);
            Assert.All(new[] { license.Module(LicenseType.AppModules.DMS), license.Module(LicenseType.AppModules.ChartView), license.Module("Reporting") }, module =>
            {
                Assert.False(module.IsValid);
                Assert.Equal(Statuses.Null, module.Status);
            });
            Assert.False(license.AnyModuleValid);
            Assert.Equal("LIC-CLOUD", license.CloudLicenseID);
            Assert.Equal(Statuses.Null, license.CloudLicenseStatus);
        }

        [Fact]
        public async Task ValidateLicenseBranches()
        {
            // Empty content gives Statuses.Null rather than an error status, while a parsed file
            // with an empty licence_codes array gives NoValidLicense.
            Assert.Equal(Statuses.Null, (await ValidateLicenseAsync("LIC-1001", "HW-TEST", "")).LicenseStatus);
            Assert.Equal(Statuses.NoValidLicense, (await ValidateLicenseAsync("LIC-1001", "HW-TEST", With(file => file["license_codes"] = new JArray()))).LicenseStatus);
            // A generation time 13 hours after the current UTC time must be taken as a wrong
            // computer clock.
            Assert.Equal(Statuses.ComputerDateAndTimeInvalid, (await ValidateLicenseAsync("LIC-1001", "HW-TEST", With(file => file["generatedDtTm"] = DateTime.UtcNow.AddHours(13)))).LicenseStatus);

            // Appends a copy of the first module entry with an earlier start and 9 licences. The
            // DMS count must stay 3, so an entry that is listed later or starts earlier may not
            // replace the existing one.
            string twoEntries = With(file =>
            {
                JArray modules = (JArray)file["license_codes"][0]["dms_modules"];
                JToken earlier = modules[0].DeepClone();
                earlier["start_date_time"] = "2025-01-01T00:00:00Z";
                earlier["number_of_licenses"] = 9;
                modules.Add(earlier);
            });
            Assert.Equal(3, (await ValidateLicenseAsync("LIC-1001", "HW-TEST", twoEntries)).Module(LicenseType.AppModules.DMS).NumberOfLicenses);
        }

        [Fact]
        public async Task ValidateCloudLicense()
        {
            // An empty e-mail address is reported through CloudLicenseStatus, not LicenseStatus.
            Assert.Equal(Statuses.EmailAddressIsEmpty, (await ValidateCloudLicenseAsync("LIC-CLOUD", "", content)).CloudLicenseStatus);

            LicenseType license = await ValidateCloudLicenseAsync("LIC-CLOUD", "user@example.com", content);
            // The cloud server count of 5 is read although that module is not valid and the cloud
            // status remains Null.
            Assert.Equal(5, license.CloudModule(LicenseType.CloudModules.CloudServer).NumberOfLicenses);
            Assert.False(license.CloudServerModuleValid);
            Assert.Equal(Statuses.Null, license.CloudLicenseStatus);
        }

        [Fact]
        public void GetCloudLicenseIdFindsTheCloudLicense()
        {
            // The hardware code found here is the same string that
            // GenerateHardwareCodePublicServer must give for the licence e-mail address further
            // down.
            Assert.True(GetCloudLicenseID(content, out string licenseId, out string hardwareCode));
            Assert.Equal("LIC-CLOUD", licenseId);
            Assert.Equal("dXNlckBleGFtcGxlLmNvbQ==", hardwareCode);
            // After the second licence entry is removed, the lookup must fail, and its out id is
            // then an empty string rather than null.
            Assert.False(GetCloudLicenseID(With(file => ((JArray)file["license_codes"]).RemoveAt(1)), out licenseId, out _));
            Assert.Equal("", licenseId);
        }

        [Fact]
        public void LicenseFileQueries()
        {
            LicenseFile file = JsonConvert.DeserializeObject<LicenseFile>(content);

            Assert.Equal("Example Drilling Ltd", file.GetCompanyName());
            Assert.Equal(new[] { "LIC-1001", "LIC-CLOUD" }, file.GetLicenseIds());
            Assert.Equal(2, file.GetNumberOfLicensesByModuleName("LIC-1001", "ChartView"));
            // An unknown licence id and an unknown module name both yield 0 rather than throwing.
            Assert.Equal(0, file.GetNumberOfLicensesByModuleName("LIC-9999", "ChartView"));
            Assert.Equal(0, file.GetNumberOfLicensesByModuleName("LIC-1001", "Autorate"));
            Assert.Equal("HW-TEST", file.GetLicenseById("LIC-1001").HardwareCode);
        }

        [Fact]
        public void GenerateHardwareCodePublicServerEncodesTheEmail()
        {
            Assert.True(GenerateHardwareCodePublicServer("user@example.com", out string hardwareCode, out Statuses status));
            Assert.Equal("dXNlckBleGFtcGxlLmNvbQ==", hardwareCode);
            // An address of only whitespace counts as empty.
            Assert.False(GenerateHardwareCodePublicServer(" ", out _, out status));
            Assert.Equal(Statuses.EmailAddressIsEmpty, status);
        }

        [Fact]
        public void GenerateHardwareCodeIsStable()
        {
            Assert.True(GenerateHardwareCode(out string hardwareCode, out Statuses status));
            Assert.Equal(Statuses.OK, status);
            // The code must be 1 to 50 characters long, and a second call on the same machine must
            // give the same code.
            Assert.InRange(hardwareCode.Length, 1, 50);
            GenerateHardwareCode(out string again, out _);
            Assert.Equal(hardwareCode, again);
        }

        [Fact]
        public void ModuleWarnsInsideThirtyDays()
        {
            // Expiry and validity 10 days ahead must both warn, and 60 days ahead must raise
            // neither warning.
            ModuleType soon = new ModuleType { ExpirationDateTimeUtc = DateTime.UtcNow.AddDays(10), ValidityDateTimeUtc = DateTime.UtcNow.AddDays(10) };
            ModuleType later = new ModuleType { ExpirationDateTimeUtc = DateTime.UtcNow.AddDays(60), ValidityDateTimeUtc = DateTime.UtcNow.AddDays(60) };

            Assert.True(soon.ExpirationWarning);
            Assert.True(soon.ValidityWarning);
            Assert.False(later.ExpirationWarning);
            Assert.False(later.ValidityWarning);
        }

        [Fact]
        public async Task DownloadNeedsLicenseIdAndHardwareCode()
        {
            // This overload takes no device name; the next call uses the overload that takes one
            // before the version.
            Assert.False(DownloadLicenseFile("", "HW-TEST", "1.0", out _, out Statuses status));
            Assert.Equal(Statuses.LicenseIdIsEmpty, status);
            Assert.False(DownloadLicenseFile("LIC-1001", " ", "rig-7", "1.0", out _, out status));
            Assert.Equal(Statuses.HardwareCodeIsEmpty, status);
            // The async variant signals the same empty-input failures by returning null instead of
            // a status.
            Assert.Null(await DownloadLicenseFileAsync("", "HW-TEST", "1.0"));
            Assert.Null(await DownloadLicenseFileAsync("LIC-1001", "", "1.0"));
        }
    }
}
