using System;
using System.IO;
using System.Text;
using TalveLia;

// Prints the machine's serial number, key ID and disks, and what the Cal stream holds; given an
// argument, stores that text in the Cal stream in place of what it held.
internal class Program
{
    private static void Main(string[] args)
    {
        PCSecureStorage crypto = GlobalObjects.GetPCSecureStorageStream(1);
        Console.WriteLine("Serial number: " + PCLicenseKeyGen.GetSerialNumber(crypto.HashKey, crypto.HashIV));
        Console.WriteLine("Key ID: " + PCLicenseKeyGen.GetKeyID());
        Console.Write("Disk models:\n" + PCLicenseKeyGen.GetAllDiskModelNumber());
        Console.Write("Disk serial numbers:\n" + PCLicenseKeyGen.GetAllDiskSerialNumber());

        PCSecureStorage cal = GlobalObjects.GetPCSecureStorageStream(2);
        byte[] stored = new byte[cal.Length];
        cal.Seek(0, SeekOrigin.Begin);
        cal.Read(stored, 0, stored.Length);
        Console.WriteLine("Cal stream: " + Encoding.UTF8.GetString(stored));

        if (args.Length > 0)
        {
            byte[] text = Encoding.UTF8.GetBytes(args[0]);
            cal.Clear();
            cal.Write(text, 0, text.Length);
            Console.WriteLine("Cal stream now holds: " + args[0]);
        }
    }
}
