/*
 * Derives an identifier tied to both the user and the machine: the domain name (or machine name
 * when the domain is empty), the user name and the first BIOS serial number reported by WMI are
 * joined and hashed with SHA-256 into lowercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Management;

public class UserIdGenerator
{
    public static string GetPcSerialNumber()
    {
        string serialNumber = "";

        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
        foreach (ManagementObject obj in searcher.Get())
        {
            // Takes the first WMI result only; with no results the serial stays empty and the hash
            // still covers the other parts.
            serialNumber = obj["SerialNumber"].ToString();
            break;
        }

        return serialNumber;
    }

    public static string GenerateUserId()
    {
        string username = Environment.UserName;
        string domain = Environment.UserDomainName;
        string machineName = Environment.MachineName;
        string pcSerial = GetPcSerialNumber();
        string domainOrMachine = !string.IsNullOrEmpty(domain) ? domain : machineName;
        string concatData = $"{domainOrMachine}\\{username}@{pcSerial}";

        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(concatData));
            // The 32 hash bytes print as dash-separated pairs; removing the dashes and lowercasing
            // leaves 64 hex characters.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
