using System;
using System.IO;
using Microsoft.Win32;
using TalveLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test shares one registry key and the process-wide WMI_DATA variable, which is why test
/// parallelization is disabled.
/// </summary>
public class PCLicenseKeyGenTests : IDisposable
{
    private const string c_registryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Agilent\\PAL";

    public PCLicenseKeyGenTests()
    {
        // Clears values left over from an earlier run that stopped before Dispose ran.
        Dispose();
    }

    // Each test starts, and leaves the machine, with no "Hint" or "P1" value.
    public void Dispose()
    {
        // CreateSubKey makes sure the key exists. Passing false to DeleteValue means a missing
        // value does not throw. Writing under LocalMachine needs administrator rights.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Agilent\\PAL"))
        {
            key.DeleteValue("Hint", false);
            key.DeleteValue("P1", false);
        }
    }

    // Writes a two-disk machine for the WMI stand-in and points WMI_DATA at it; a null serial
    // leaves that disk's media without one.
    private static void UseMachine(string disk0Serial, string disk1Serial)
    {
        string path = Path.Combine(Path.GetTempPath(), "security-tests.wmi");
        File.WriteAllText(path,
            "[Win32_BIOS]\nPrimaryBIOS=True\nSerialNumber=BIOS1234\n" +
            "[Win32_BaseBoard]\nTag=Base Board\nSerialNumber=BOARD5678\n" +
            "[Win32_DiskDrive]\nIndex=0\nDeviceID=\\\\.\\PHYSICALDRIVE0\nModel=Model Zero\nSignature=1000\n" +
            "[Win32_DiskDrive]\nIndex=1\nDeviceID=\\\\.\\PHYSICALDRIVE1\nModel=Model One\nSignature=1001\n" +
            "[Win32_PhysicalMedia]\nTag=\\\\.\\PHYSICALDRIVE0\n" + (disk0Serial == null ? "" : "SerialNumber=" + disk0Serial + "\n") +
            "[Win32_PhysicalMedia]\nTag=\\\\.\\PHYSICALDRIVE1\n" + (disk1Serial == null ? "" : "SerialNumber=" + disk1Serial + "\n"));
        // Process-wide. Every later lookup reads this file until the next call.
        Environment.SetEnvironmentVariable("WMI_DATA", path);
    }

    // The disk first seen on drive 0 is now drive 1, while drive 0 is a new disk.
    private static string MovePreferredDiskToDrive1()
    {
        UseMachine("DISKAAAA1111", null);
        // This first lookup records drive 0's serial as the preferred one.
        PCLicenseKeyGen.GetDiskSerialNumber();
        UseMachine("DISKCCCC3333", "DISKAAAA1111");
        return PCLicenseKeyGen.GetDiskSerialNumber();
    }

    [Fact]
    public void SameMachineGivesSameSerialAndAnotherDiskAnother()
    {
        PCSecureStorage crypto = GlobalObjects.GetPCSecureStorageStream(1);
        UseMachine("  DISKAAAA1111", "DISKBBBB2222");
        // Id 1 is the Crypto stream, whose hash key and IV seed the serial. The leading spaces are
        // trimmed, and the result is 16 bytes written as 32 hex digits.
        string serial = PCLicenseKeyGen.GetSerialNumber(crypto.HashKey, crypto.HashIV);

        Assert.Matches("^[0-9A-F]{32}$", serial);
        Assert.Equal(serial, PCLicenseKeyGen.GetSerialNumber(crypto.HashKey, crypto.HashIV));

        UseMachine("DISKCCCC3333", "DISKBBBB2222");
        Assert.NotEqual(serial, PCLicenseKeyGen.GetSerialNumber(crypto.HashKey, crypto.HashIV));
    }

    [Fact]
    public void KeyIdIsOfTheDiskWhoseSerialWasFound()
    {
        Assert.Equal("DISKAAAA1111", MovePreferredDiskToDrive1());
        Assert.Equal("Model One", PCLicenseKeyGen.GetDiskModelNumber());
        // BIOS serial, board serial and the signature of the drive where the preferred serial was
        // found. Here that is drive 1, with signature 1001.
        Assert.Equal("BIOS1234-BOARD5678-1001", PCLicenseKeyGen.GetKeyID());
    }

    [Fact]
    public void DiskListsShowEveryDisk()
    {
        UseMachine("  DISKAAAA1111", null);

        Assert.Equal("PHYSICALDRIVE0: Model Zero\nPHYSICALDRIVE1: Model One\n", PCLicenseKeyGen.GetAllDiskModelNumber());
        // The model list drops the "\\.\" prefix. A drive without a serial shows "---".
        Assert.Equal("\\\\.\\PHYSICALDRIVE0: DISKAAAA1111\n\\\\.\\PHYSICALDRIVE1: ---\n", PCLicenseKeyGen.GetAllDiskSerialNumber());
    }

    [Fact]
    public void PreferredSerialIsStoredAndKeptAcrossByteSwaps()
    {
        UseMachine("DISKAAAA1111", "DISKBBBB2222");
        Assert.Equal("DISKAAAA1111", PCLicenseKeyGen.GetDiskSerialNumber());
        string hint = (string)Registry.GetValue(c_registryKey, "Hint", null);
        Assert.False(string.IsNullOrEmpty(hint));
        // The stored hint is not the plain serial.
        Assert.NotEqual("DISKAAAA1111", hint);

        UseMachine("IDKSAAAA1111", "DISKBBBB2222");
        // Swapping each character pair of the stored serial still matches it.
        Assert.Equal("DISKAAAA1111", PCLicenseKeyGen.GetDiskSerialNumber());

        UseMachine("DISKCCCC3333", "DISKBBBB2222");
        Assert.Equal("DISKCCCC3333", PCLicenseKeyGen.GetDiskSerialNumber());
        string replaced = (string)Registry.GetValue(c_registryKey, "Hint", null);
        Assert.NotEqual(hint, replaced);

        // A six-character serial is returned but leaves the stored hint unchanged.
        UseMachine("SHORT0", "DISKBBBB2222");
        Assert.Equal("SHORT0", PCLicenseKeyGen.GetDiskSerialNumber());
        Assert.Equal(replaced, Registry.GetValue(c_registryKey, "Hint", null));
    }

    [Fact]
    public void P1GivesTheModelOfDrive0()
    {
        MovePreferredDiskToDrive1();
        // With P1 set to "1", the model comes from drive 0 wherever the preferred serial was
        // found.
        Registry.SetValue(c_registryKey, "P1", "1");

        Assert.Equal("Model Zero", PCLicenseKeyGen.GetDiskModelNumber());
    }
}
