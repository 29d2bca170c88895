// dotnet run --project example -- <licence id> [licence file]
using dmsl;
using dmsl.Models;
using System;
using System.IO;
using System.Linq;

// The licence id is the first argument, so running without arguments throws
// IndexOutOfRangeException here.
string licenseId = args[0];
Console.WriteLine("Online licence manager answers: " + await LicenseLibrary.CheckIfOLMAvailableAsync());
LicenseLibrary.GenerateHardwareCode(out string hardwareCode, out LicenseLibrary.Statuses status);
Console.WriteLine("Hardware code: " + hardwareCode);

string content;
// A second argument is read as a licence file from disk, which skips the download and needs no
// server.
if (args.Length > 1)
{
    content = File.ReadAllText(args[1]);
}
else if (!LicenseLibrary.DownloadLicenseFile(licenseId, hardwareCode, "1.0", out content, out status))
{
    // status now holds the reason the download returned false, replacing the value it got from
    // hardware code generation.
    Console.WriteLine("Download failed: " + status);
    return;
}

LicenseType license = await LicenseLibrary.ValidateLicenseAsync(licenseId, hardwareCode, content);
Console.WriteLine($"Licence status: {license.LicenseStatus}, company: {license.Company}, e-mail: {license.Email}, licence name: {license.LicenseName}");
foreach (string name in Enum.GetNames<LicenseType.AppModules>().Concat(Enum.GetNames<LicenseType.CloudModules>()))
{
    ModuleType module = license.Module(name);
    // The u format prints the date as yyyy-MM-dd HH:mm:ssZ without first converting it to UTC.
    Console.WriteLine($"  {name}: valid {module.IsValid}, status {module.Status}, licences {module.NumberOfLicenses}, expires {module.ExpirationDateTimeUtc:u}");
}
Console.WriteLine($"Cloud licence: {license.CloudLicenseID}, status {license.CloudLicenseStatus}");
