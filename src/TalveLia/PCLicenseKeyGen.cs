#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EventLogManaged;
using System.Threading;

namespace TalveLia
{
    #region ORIGINAL FILE LOCATION: PalS_V0_0_0_0/PALS_Storage/SerialNumberRelated/JNISerialNumber/pcLicenseKeyGen.cs
    /// <summary>
    /// This file has been modified for use with PALSS-PC Leveraged Version 6.0 Release
    /// PalCommon.dll is considered a signed file and should not be altered.  Therefore, this
    /// file exists in the PALSS-PC project with a different namespace.
    ///
    /// Some additional modifications were made in this file after PALSS-PC Leveraged 6.0 Release:
    ///     SerialNumberByteSwapIssue() method of this class was modified.
    /// </summary>
    #endregion

    internal partial class PCLicenseKeyGen
    {
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString")]
        public static extern void OutputDebugString(string lpOutputString);

        public static void DebugString(string OutputString)
        {
        }

        #region Resolve SN issue [ added 03 Mar 2016]        
        static private string m_DiskSerialNumber = null;
        static private string m_DiskDeviceId = null;        

        public static string GetAllDiskModelNumber()
        {
            string str = null;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject obj in searcher.Get())
            {
                string model;
                if (obj["Model"] == null)
                    model = "---";
                else
                {
                    model = obj["Model"].ToString();
                    string idx = obj["Index"].ToString();

                    // Drives without a Model are left out of the list. If no drive has one, the
                    // result is null rather than an empty string.
                    str = str + "PHYSICALDRIVE" + idx + ": " + model.Trim() + "\n";
                }
            }
            return str;
        }

        public static string GetAllDiskSerialNumber()
        {
            string str = null;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            foreach (ManagementObject obj in searcher.Get())
            {
                string serial;
                if (obj["SerialNumber"] == null)
                    serial = "---";
                else
                    serial = obj["SerialNumber"].ToString();

                // Tag is assumed to be present. A null Tag throws out of the method.
                string tag = obj["Tag"].ToString();

                // Each line has the form "Tag: serial". Instances without a serial show "---".
                str = str + tag + ": " + serial.Trim() + "\n";
            }
            return str;
        }


        /// <summary>
        /// This will fetch the Serial Number, according to the tag [Default: "Tag", "SerialNumber"]
        /// </summary>
        /// <param name="wmiClass"></param>
        /// <param name="wmiProperty"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetBIOSSerialNumber(string wmiClass, string wmiProperty)
        {
            string result = "";
            int iCnt = 0;
            int iMaxAttempt = 10;

            // There are up to 10 attempts 5 seconds apart. The last failure is logged as "Give Up"
            // and rethrown, so the caller sees the WMI error.
            while (iCnt < iMaxAttempt)
            {
                try
                {
                    // Search in BIOS class
                    ManagementClass mc = new
                        ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                // Only the instance flagged PrimaryBIOS is used. Instances missing
                                // either property are skipped by the inner catch.
                                if (mo["PrimaryBIOS"].ToString() == "True")
                                {
                                    result = mo[wmiProperty].ToString();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // No SMBIOS Version.
                            }
                        }
                    }
                    // A successful query returns at once, even when no instance matched, in which
                    // case the result is empty. Only exceptions lead to a retry.
                    return result;
                }
                catch (Exception ea)
                {
                    EventLogHelper.WriteEntry("PAL attempt recovery from issue 105: " + ea.Message);

                    if (iCnt == iMaxAttempt - 1)
                    {
                        EventLogHelper.WriteEntry("PAL attempt recovery from issue 105: " + "Give Up");
                        throw;
                    }
                    System.Threading.Thread.Sleep(5000);
                }
                iCnt = iCnt + 1;
            }
            return result;
        }

        /// <summary>
        /// This will fetch the model name of our Index 0 drive Index 0 drive
        /// </summary>
        /// <returns>Model Name is contained in Win32_DiskDrive</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
         Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskModelNumber()
        {
            // While the registry value "P1" is set to anything other than "0", the model always
            // comes from the Index 0 disk.
            if (UseOldAlgorithm())
            {
                DebugString("PALSS: UseOldAlgorithm TRUE, using previous");
                return GetDiskModelNumberNew("Win32_DiskDrive", "Model");
            }

            string snToReadNum = m_DiskSerialNumber;
            DebugString(string.Format("PALSS: SN [{0}] m_DiskSerialNumber, ", snToReadNum));

            string deviceNum = GetSerialNumberProperty("Win32_PhysicalMedia", "SerialNumber",
                             snToReadNum, "Tag");

            // With no Tag matching the remembered serial, the model comes from the Index 0 disk
            // instead.
            if (string.IsNullOrEmpty(deviceNum) == true)
            {
                DebugString(string.Format("PALSS: SN [{0}] Tag NULL, calling older way, ", snToReadNum));
                return GetDiskModelNumberNew("Win32_DiskDrive", "Model");
            }
            // The DeviceID is kept so GetKeyID reads the signature from the same disk.
            m_DiskDeviceId = deviceNum;
            DebugString(string.Format("PALSS: Saving DeviceID m_DiskDeviceId [{0}] for later", m_DiskDeviceId));

            DebugString(string.Format("PALSS: SN [{0}] Tag [{1}], ", snToReadNum, deviceNum));

            string toRet = GetDiskModelNumberNew("Win32_DiskDrive", "Model", deviceNum);
            // If the matched DeviceID gives no usable model ("---" is not empty), this fallback
            // does not run. It only runs on an empty result.
            if (string.IsNullOrEmpty(toRet) == true)
            {
                DebugString(string.Format("PALSS: SN [{0}] Model NULL, calling older way, ", snToReadNum));
                toRet = GetDiskModelNumberNew("Win32_DiskDrive", "Model");
            }
            return toRet;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskModelNumberNew(string wmiClass, string wmiProperty, string deviceID)
        {
            string result = "";
            DebugString(string.Format("PALSS: GetDiskModelNumberNew [{0}]", wmiProperty));

            bool TimedOut = false;
            // There are up to 500 attempts 200 ms apart, about 100 seconds, before "---" is
            // returned.
            for (int ii = 0; ii < 500; ii++)
            {
                try
                {
                    ManagementClass mc = new
                        ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();

                    DebugString(string.Format("PALSS: moc.count [{0}]", moc.Count));

                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                if (mo["DeviceID"].ToString().Trim().Equals(deviceID))
                                {
                                    result = mo[wmiProperty].ToString().Trim();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        throw new System.Exception("Empty String");
                    }

                    foreach (char c in result)
                    {
                        //ascii characters less then space and greater then ~ are not valid.
                        if (c < ' ' || c > '~')
                        {
                            result = "";
                            throw new System.Exception("Invalid ASCII char");
                        }
                    }
                    break;
                }
                catch (Exception ea)
                {
                    // This throttles the event log to the first failure and every 50th attempt
                    // after it.
                    if ((ii == 0) || ((ii + 1) % 50 == 0))
                    {
                        EventLogHelper.WriteEntry("PAL attempt recovery from issue 101: " + ea.Message);
                    }
                    if (ii == (500 - 1))
                    {
                        TimedOut = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }
            if (string.IsNullOrEmpty(result))
                result = "---";

            if (TimedOut)
            {
                EventLogHelper.WriteEntry("PAL Timed out, returning : " + result);
            }
            return result;
        }

        /// <summary>
        /// This will fetch the model name of our Index 0 drive Index 0 drive
        /// </summary>
        /// <returns>Model Name is contained in Win32_DiskDrive</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskModelNumberNew(string wmiClass, string wmiProperty)
        {
            string result = "";
            DebugString(string.Format("PALSS: GetDiskModelNumberNew [{0}]", wmiProperty));

            bool TimedOut = false;
            // Same retry scheme as the overload that takes a DeviceID, but this one selects the
            // disk with Index "0".
            for (int ii = 0; ii < 500; ii++)
            {
                try
                {
                    ManagementClass mc = new
                        ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();

                    DebugString(string.Format("PALSS: moc.count [{0}]", moc.Count));

                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                if (mo["Index"].ToString() == "0")
                                {
                                    result = mo[wmiProperty].ToString().Trim();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        throw new System.Exception("Empty String");
                    }

                    foreach (char c in result)
                    {
                        //ascii characters less then space and greater then ~ are not valid.
                        if (c < ' ' || c > '~')
                        {
                            result = "";
                            throw new System.Exception("Invalid ASCII char");
                        }
                    }
                    break;
                }
                catch (Exception ea)
                {
                    if ((ii == 0) || ((ii + 1) % 50 == 0))
                    {
                        EventLogHelper.WriteEntry("PAL attempt recovery from issue 101: " + ea.Message);
                    }
                    if (ii == (500 - 1))
                    {
                        TimedOut = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }
            if (string.IsNullOrEmpty(result))
                result = "---";

            if (TimedOut)
            {
                EventLogHelper.WriteEntry("PAL Timed out, returning : " + result);
            }
            return result;
        }

        /// <summary>
        /// This will fetch the Serial Number at "Tag": "Physical Media"
        /// </summary>
        /// <returns>Index 0's DiskDrive Serial Number traveling through the "Tag"</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskSerialNumber()
        {
            string value = GetDiskSerialNumberNew("Win32_PhysicalMedia", "SerialNumber");
            // The raw serial is reconciled with the stored preferred one before it is saved in
            // m_DiskSerialNumber, so later lookups search for the reconciled form.
            value = SerialNumberByteSwapIssue(value);

            DebugString(string.Format("PALSS: SN [{0}] saved for later", value));
            m_DiskSerialNumber = value;
            return value;
        }

        public static string Right(string strParam, int iLen)
        {
            // The caller must pass iLen no greater than the string length, otherwise Substring
            // throws. A zero or negative iLen returns the whole string.
            if (iLen > 0)
                return strParam.Substring(strParam.Length - iLen, iLen);
            return strParam;
        }

        private static bool IsWow64()
        {
            string wow6432NodeKeyName = @"SOFTWARE\Wow6432Node";
            RegistryKey localMachine = Registry.LocalMachine;

            // on 64-bit machines the Wow6432Node is mirrored. The following operation is always successful and it is the official method 
            // to distinguish between 32-bit and 64-bit mode: http://msdn.microsoft.com/en-us/library/ms724429.aspx.
            RegistryKey tmpKey = localMachine.OpenSubKey(wow6432NodeKeyName);
            // The key exists only on 64-bit Windows, so its presence alone decides which registry
            // branch is used.
            if (tmpKey == null)
            {
                return false;
            }

            tmpKey.Close();
            return true;
        }

        /// <summary>
        /// While writing to Registry, we will convert it to make is expensive for hacker to edit this value.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        static private string PreferredSNBitEncypt(string serialNumber)
        {
            StringBuilder strSerial = new StringBuilder(serialNumber);    // use this

            for (int jj = 0; jj < strSerial.Length; jj++)
            {
                // XOR with 0x0F is its own inverse, so one function both encodes before
                // writing and decodes after reading. Example: 'A' (0x41) becomes 'N' (0x4E),
                // and 'N' becomes 'A' again.
                strSerial[jj] = (char)(sbyte)(strSerial[jj] ^ 0x0F);
            }
            return strSerial.ToString();
        }

        private static bool UseOldAlgorithm()
        {
            try
            {
                string value;

                // On a 64-bit system the value is read through the Wow6432Node path, so 32-bit and
                // 64-bit builds look at the same key.
                if (IsWow64() == true)
                {
                    value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Agilent\\PAL",
                         "P1", null);
                }
                else
                {
                    value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Agilent\\PAL",
                        "P1", null);
                }
                // A missing, empty or "0" value selects the current algorithm. Any registry error
                // also does.
                if (string.IsNullOrEmpty(value) == true)
                {
                    return false;
                }
                if (value.Equals("0") == true)
                {
                    return false;
                }
                EventLogHelper.WriteEntry("P1 active ");
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Get Serial number from internal storage, returns blank if failed.
        /// </summary>
        /// <returns></returns>        
        static private string PreferredSN_Get()
        {
            try
            {
                string value;

                if (IsWow64() == true)
                {
                    value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Agilent\\PAL",
                         "Hint", null);
                }
                else
                {
                    value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Agilent\\PAL",
                        "Hint", null);
                }
                // An empty stored value is treated the same as a missing one, which is what
                // PreferredSN_Remove leaves behind.
                if (string.IsNullOrEmpty(value) == false)
                {
                    return PreferredSNBitEncypt(value);
                }
            }
            catch (Exception) { }
            // Every path that fails to read a value ends here, so an empty result means "no
            // preferred serial".
            EventLogHelper.WriteEntry("PreferredSN_Get: returning empty");
            return "";
        }

        /// <summary>
        /// Set the Serial number in the Internal Storage.
        /// </summary>
        /// <param name="newSerialNumber"></param>
        static private void PreferredSN_Set(string newSerialNumber)
        {
            // The value is encoded before it is written, so PreferredSN_Get must run the same
            // transform to get the plain serial back.
            newSerialNumber = PreferredSNBitEncypt(newSerialNumber);
            EventLogHelper.WriteEntry(string.Format("Hint Set: [{0}] ", newSerialNumber));

            try
            {
                if (IsWow64() == true)
                {
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Agilent\\PAL",
                        "Hint", newSerialNumber, Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Agilent\\PAL",
                         "Hint", newSerialNumber, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ea)
            {
                EventLogHelper.WriteEntry(string.Format("PreferredSN_Set: FAILED [{0}]", ea.Message));
            }
        }

        /// <summary>
        /// Removes location where info is stored used for debug via Registery Edit.
        /// </summary>
        static private void PreferredSN_Remove()
        {
            EventLogHelper.WriteEntry(string.Format("PreferredSN_Remove: Called"));
            try
            {
                if (IsWow64() == true)
                {
                    // Removing writes an empty string instead of deleting the value, and
                    // PreferredSN_Get treats empty as unset.
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Agilent\\PAL",
                         "Hint", "", Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Agilent\\PAL",
                         "Hint", "", Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ea)
            {
                EventLogHelper.WriteEntry("PreferredSN_Remove: FAILED" + ea.Message);
            }
        }

        /// <summary>
        /// Version 1 Works : Upto 14 Byte[s] Working. Odd Even Cases Not considered, Length Not respected
        ///                 : Error can occur if (!((SN.Length / 2) > (rtSN.length - 1)))
        /// Version 2 works with above issues fixed.
        /// Version 3: Adds and removes space and swaps. This one only checks for issues. if Right Most has space, we swap it
        /// to the left, else we leave it as is. GUI will trim it off.5 3bytes.
        /// </summary>
        static private string SerialNumberToSwapped(string sn, int iCase)
        {
            // The input is trimmed first, so padding that WMI leaves around the serial does not
            // change the pairing.
            sn = sn.Trim();
            int hasSpaces = (sn.IndexOf(" ") == -1) ? 0 : 1;
            // Odd-length input is padded with one space, on the left for case 1 and on the right
            // for case 2, so that every character has a partner to swap with.
            if (sn.Length % 2 != 0)  // Odd Case
            {
                if (iCase == 1)
                {
                    // We Add Space to the left.
                    sn = " " + sn;
                }
                else if (iCase == 2)
                {
                    sn = sn + " ";
                }
            }
            else
            {
                // Even input without spaces is wrapped in a space on each side for case 2. The
                // pairs then straddle the original ones and produce a second candidate. Case 1
                // swaps the even string as it is.
                if ((hasSpaces != 1) && (iCase == 2))   // iCase 1 just swaps, since even, we dont do anyhting.
                {
                    sn = " " + sn + " ";
                }
            }

            System.Text.StringBuilder strSerial = new System.Text.StringBuilder(sn);    // use this

            for (int i = 0; i < sn.Length; i += 2)
            {
                // Each pass swaps one pair of characters, so the loop needs an even length.
                // The padding above gives that for cases 1 and 2. Examples: "ABCD" case 1
                // gives "BADC". "ABC" case 1 becomes " ABC" and then "A CB". "ABC" case 2
                // becomes "ABC " and then "BA C". "ABCD" case 2 becomes " ABCD " and then,
                // after trimming, "A CB D".
                char swapped = (char)(sbyte)strSerial[i + 1];
                strSerial[i + 1] = sn[i];
                strSerial[i] = swapped;
            }

            string finalSN = strSerial.ToString();
            return finalSN.Trim();
        }

        /// <summary>
        /// Checks sn1 and sn2, if either one of them is swapped, it returns true
        /// </summary>
        /// <param name="sn1"></param>
        /// <param name="sn2"></param>
        /// <returns></returns>
        static private bool CompareSN(string sn1, string sn2)
        {
            // Both swap variants of sn2 are compared against sn1. sn1 itself is never swapped, so
            // the argument order matters.
            if ((sn1.Trim() == SerialNumberToSwapped(sn2, 1).Trim()) || (sn1.Trim() == SerialNumberToSwapped(sn2, 2).Trim()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return's all possible disk serial numbers.
        /// </summary>
        /// <returns></returns>
        static private List<string> GetAllValidPossibleDiskSerialNumber()
        {
            // Duplicates are not removed. Only membership is tested later.
            List<string> SNs = new List<string>();
            string str = null;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            foreach (ManagementObject obj in searcher.Get())
            {
                if (obj["SerialNumber"] == null)
                    str = "---";
                else
                {
                    str = obj["SerialNumber"].ToString();
                    // Only serials longer than 3 characters count. Each one adds three entries:
                    // the plain serial and both swapped variants.
                    if (str.Trim().Length > 3)
                    {
                        SNs.Add(str.Trim());

                        SNs.Add(SerialNumberToSwapped(str.Trim(), 1).Trim());
                        SNs.Add(SerialNumberToSwapped(str.Trim(), 2).Trim());

                    }
                }
            }
            return SNs;
        }

        /// <summary>
        /// If SN is same as preffered and preferred was saved properly, Serial number is returned,
        /// If not preferred before it will be set.
        /// If preferred is set and new SN is not found in all other disks, it will become preferred.
        /// 
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private static string SerialNumberByteSwapIssue(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber) == true)
            {
                return serialNumber;
            }
            // Serials shorter than 8 characters, or empty ones, are returned unchanged and never
            // touch the registry.
            if (serialNumber.Length < 8)
            {
                return serialNumber;
            }
            // The stored preferred serial keeps the fingerprint stable when WMI returns the same
            // disk serial with each byte pair swapped.
            string prefSN = PreferredSN_Get();
            // If no preferred serial is stored yet, the current one is stored and returned.
            if (string.IsNullOrEmpty(prefSN) == true)
            {
                // not set before , so set it.
                DebugString(string.Format("PALSS: No preferred found, becomes preferred [{0}]", serialNumber));
                PreferredSN_Set(serialNumber);
            }
            else
            {
                if (serialNumber == prefSN)
                {
                    // do nothing, same as preffered
                    DebugString(string.Format("PALSS: Same, do nothing[{0}]", serialNumber));
                }
                else
                {
                    // The two values differ only in surrounding spaces, so the stored form is
                    // returned to keep the exact string that was fingerprinted earlier.
                    if (serialNumber.Trim() == prefSN.Trim())
                    {
                        DebugString(string.Format("PALSS: serialNumber == PreferredSN [{0}]", serialNumber));
                        // no need to do anything, blank space is there
                        serialNumber = prefSN;
                    }
                    else
                    {
                        // prefered is different then newly calculated. We check if prefered is in system, if not we make new SN as
                        // preffered.
                        if (CompareSN(prefSN, serialNumber) == true)
                        {
                            DebugString(string.Format("PALSS: Same if byte swapped, return the preferred. Pref. [{0}] [{1}]", prefSN,
                                    serialNumber));
                            EventLogHelper.WriteEntry(String.Format("Preferred SN [{0}] byte swapped version of [{1}] ", prefSN, serialNumber));
                            serialNumber = prefSN;
                        }
                        else
                        {
                            // prefered is different like completly different then newly calculated. We check if
                            // prefered is in system, if not we make new SN as preffered.
                            List<string> SNs = GetAllValidPossibleDiskSerialNumber();
                            int ii = 0;
                            DebugString(string.Format("PALSS: All Possible SNs [{0}]", SNs.Count));
                            foreach (string sn in SNs)
                            {
                                ii = ii + 1;
                                DebugString(string.Format("PALSS: SN [{0}]:[{1}]", ii, sn));
                            }
                            // The stored serial is kept while any disk on the machine still
                            // reports it, directly or in a swapped form. Only when no disk matches
                            // does the current serial replace it.
                            if (SNs.Contains(prefSN.Trim()))
                            {
                                EventLogHelper.WriteEntry(
                                    String.Format("Preferred SN [{0}] Found from other disks on system. ", prefSN));
                                DebugString(string.Format("PALSS: Preferred SN [{0}] Found from other disks on system.", prefSN));
                                serialNumber = prefSN;
                            }
                            else
                            {
                                EventLogHelper.WriteEntry(String.Format("Preferred SN [{0}] is DIFFERENT [{1}] ,Updating Preferred.", prefSN, serialNumber));
                                DebugString(string.Format("PALSS: Preferred SN [{0}] is DIFFERENT [{1}] ,Updating Preferred.", prefSN, serialNumber));

                                // set and use the new SN
                                PreferredSN_Set(serialNumber);
                            }
                        }
                    }
                }
            }
            DebugString(string.Format("PALSS: Returning [{0}]", serialNumber));
            return serialNumber;
        }


        /// <summary>
        /// This will find the property, e.g, property = SerialNumber, value = "value" , will give DeviceID
        /// where e.g., DeviceID = value.
        /// </summary>
        /// <param name="wmiQueryClass"></param>
        /// <param name="wmiQueryProperty"></param>
        /// <param name="SerialNumber"></param>
        /// <param name="findProperty"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static private string GetSerialNumberProperty(string wmiQueryClass, string wmiQueryProperty, string SerialNumber, string findProperty)
        {
            string result = "";
            ManagementClass mc = new
                ManagementClass(wmiQueryClass);
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (mo[wmiQueryProperty] != null)
                {
                    string str = mo[wmiQueryProperty].ToString();
                    if (string.IsNullOrEmpty(str) == false)
                    {
                        str = str.Trim();
                        string swapped1 = SerialNumberToSwapped(str, 1).Trim();
                        string swapped2 = SerialNumberToSwapped(str, 2).Trim();

                        // The caller's serial is matched against the trimmed raw value and both
                        // swapped variants. If several instances match, the last one wins.
                        if ((SerialNumber.Equals(str)) || (SerialNumber.Equals(swapped1)) || (SerialNumber.Equals(swapped2)))
                        {
                            result = mo[findProperty].ToString();
                        }
                    }
                }
            }
            DebugString(string.Format("PALSS: GetSerialNumProp [{0}] for SN[{1}] is [{2}]", findProperty, SerialNumber, result));
            return result;
        }


        /// <summary>
        /// This will fetch the Serial Number at "Tag": "Physical Media", where string "0" is
        /// found at the and. "0000"
        /// </summary>
        /// <returns>Index 0's DiskDrive Serial Number traveling through the "Tag" ending with string "0"</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskSerialNumberNew(string wmiClass, string wmiProperty)
        {
            string result = "";
            DebugString("PALSS: GetDiskSerialNumberNew");

            bool TimedOut = false;

            // There are up to 500 attempts 200 ms apart, roughly 100 seconds in total. The event
            // log is written on the first attempt and on every 50th (ii = 0, 49, 99, and so on),
            // which gives at most 11 entries.
            for (int ii = 0; ii < 500; ii++)
            {
                try
                {
                    ManagementClass mc = new ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();
                    DebugString(string.Format("PALSS: moc.count [{0}]", moc.Count));
                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                // This picks the first instance whose Tag ends in the character
                                // "0". Right throws when Tag is empty, and the inner catch skips
                                // such an instance.
                                if (Right(mo["Tag"].ToString(), 1) == "0")
                                {
                                    result = mo[wmiProperty].ToString().Trim();
                                    DebugString(string.Format("PALSS: result [{0}]", result));

                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        throw new System.Exception("Empty String");
                    }

                    // Only printable ASCII (0x20 to 0x7E) is accepted. Anything else clears the
                    // result and counts as a failed attempt, so the query is retried.
                    foreach (char c in result)
                    {
                        //ascii characters less then space and greater then ~ are  not valid.
                        if (c < ' ' || c > '~')
                        {
                            result = "";
                            throw new System.Exception("Invalid Range");
                        }
                    }
                    break;
                }
                catch (Exception ea)
                {
                    if ((ii == 0) || ((ii + 1) % 50 == 0))
                    {
                        EventLogHelper.WriteEntry("PAL attempt recovery from issue 102: " + ea.Message);
                    }
                    if (ii == (500 - 1))
                    {
                        TimedOut = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }
            // "---" is returned when no usable value was read, so callers never receive null or an
            // empty string from this method.
            if (string.IsNullOrEmpty(result))
                result = "---";
            if (TimedOut)
            {
                EventLogHelper.WriteEntry("PAL Timed out, returning : " + result);
            }
            return result;
        }



        /// <summary>
        /// Signature is no longer in Win32_DiskDrive class. Though, this is an energy saving
        /// register in HDD, on virtual systems, it works correctly. Signature is generated
        /// at the time HDD is partitioned.
        /// </summary>
        /// <param name="wmiClass"></param>
        /// <param name="wmiProperty"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
         Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskSignature(string wmiClass, string wmiProperty, string deviceID)
        {
            string result = "";
            DebugString(string.Format("PALSS: GetDiskSignature [{0}] deviceID[{1}]", wmiProperty, deviceID));
            // There are up to 5 attempts 5 seconds apart. The last exception is rethrown rather
            // than turned into a default value.
            for (int ii = 0; ii < 5; ii++)
            {
                try
                {
                    ManagementClass mc = new ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();

                    DebugString(string.Format("PALSS: moc.count [{0}]", moc.Count));
                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                if (mo["DeviceID"].ToString().Trim().Equals(deviceID))
                                {
                                    result = mo[wmiProperty].ToString();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // This returns after the first query that does not throw, even if no disk
                    // matched the DeviceID.
                    return result;
                }
                catch (Exception ea)
                {
                    EventLogHelper.WriteEntry("PAL attempt recovery from issue 103: " + ea.Message);

                    if (ii == (5 - 1))
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(5000);
                }
            }
            return result;
        }


        /// <summary>
        /// Version used before PAL upgrade due to energy saver.
        /// Signature is no longer in Win32_DiskDrive class. Though, this is an energy saving
        /// register in HDD, on virtual systems, it works correctly. Signature is generated
        /// at the time HDD is partitioned.
        /// </summary>
        /// <param name="wmiClass"></param>
        /// <param name="wmiProperty"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
         Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetDiskSignature(string wmiClass, string wmiProperty)
        {
            string result = "";
            DebugString(string.Format("PALSS: GetDiskSignature [{0}]", wmiProperty));
            for (int ii = 0; ii < 5; ii++)
            {
                try
                {
                    ManagementClass mc = new ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();

                    DebugString(string.Format("PALSS: moc.count [{0}]", moc.Count));
                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                // This selects the disk with Index "0". If that disk has no
                                // Signature, the result stays empty.
                                if (mo["Index"].ToString() == "0")
                                {
                                    result = mo[wmiProperty].ToString();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    return result;
                }
                catch (Exception ea)
                {
                    EventLogHelper.WriteEntry("PAL attempt recovery from issue 103: " + ea.Message);

                    if (ii == (5 - 1))
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(5000);
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches a unique Key ID using 3 [four] fields... Returns "0" if failed.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetKeyID()
        {
            // This keyID will never change, unless we do partition again.
            string strBiosSerialNumber = GetBIOSSerialNumber("Win32_BIOS", "SerialNumber");
            string strMotherboardSN = GetMotherBoardSerialNumber("Win32_BaseBoard", "SerialNumber");
            string strSignature;
            if (UseOldAlgorithm() == true)
            {
                DebugString("PALSS: UseOldAlgorithm , using previous");
                strSignature = GetDiskSignature("Win32_DiskDrive", "Signature");
            }
            else
            {
                // m_DiskDeviceId is only set once GetDiskModelNumber has found a Tag for the
                // remembered serial. Without it, the Index 0 disk is used.
                if (string.IsNullOrEmpty(m_DiskDeviceId) == false)
                {
                    DebugString(string.Format("PALSS: GetDiskSignature m_DiskDeviceId  [{0}]", m_DiskDeviceId));
                    strSignature = GetDiskSignature("Win32_DiskDrive", "Signature", m_DiskDeviceId);
                }
                else
                {
                    // No DeviceID, no 22.x version
                    DebugString("PALSS: m_DiskDeviceId NULL , using previous");
                    strSignature = GetDiskSignature("Win32_DiskDrive", "Signature");
                }

                DebugString(string.Format("PALSS: BIOS_SN [{0}] BB_SN [{1}] Sig [{2}]", strBiosSerialNumber, strMotherboardSN, strSignature));
            }
            // The key has the form "BIOS-BaseBoard-Signature". An empty part still leaves its
            // hyphen in place.
            return strBiosSerialNumber + "-" + strMotherboardSN + "-" + strSignature;
        }

        /// <summary>
        /// Not used. MAC Address depends on configuration and network adapter.
        /// </summary>
        /// <returns></returns>
        static public string GetMACAddress()
        {
            return "---";
        }

        /// <summary>
        /// Uses a WMI query to find the serial number of the base board.
        /// The query loops through all of the instances that the WMI
        /// provider has recorded until the one tagged "Base Board" is found.
        /// </summary>
        /// <returns>Requested property of the first "Base Board" instance that can be read from the WMI provider.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "Use of WMI classes make it difficult to avoid this. See Class Remarks section.")]
        static public string GetMotherBoardSerialNumber(string wmiClass, string wmiProperty)
        {
            string result = "";
            int ii = 0;
            int iMaxAttempt = 10;
            // There are up to 10 attempts 5 seconds apart, and the final failure is rethrown.
            while (ii < iMaxAttempt)
            {
                try
                {
                    ManagementClass mc = new
                        ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                // Only the instance tagged exactly "Base Board" is read. If none
                                // matches, an empty string is returned without retrying.
                                if (mo["Tag"].ToString() == "Base Board")
                                {
                                    result = mo[wmiProperty].ToString();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    return result;
                }
                catch (Exception ea)
                {
                    EventLogHelper.WriteEntry("PAL attempt recovery from issue 104: " + ea.Message);

                    if (ii == (iMaxAttempt - 1))
                    {
                        EventLogHelper.WriteEntry("PAL attempt recovery from issue 104: " + "Give Up");
                        throw;
                    }
                    System.Threading.Thread.Sleep(5000);
                }
                ii = ii + 1;
            }
            return result;
        }
        public static string GetSerialNumber(byte[] HashKey, byte[] HashIV)
        {
            // A non-elevated process under active UAC returns "0" without querying WMI or touching
            // the registry.
            if (BlockedByUac)
            {
                return "0";
            }
            string testNumber = "---";

            // The arguments are evaluated left to right, and that order matters.
            // GetDiskSerialNumber stores m_DiskSerialNumber, which GetDiskModelNumber reads to
            // find the disk's Tag. GetDiskModelNumber stores m_DiskDeviceId, which GetKeyID reads
            // to pick the signature of that same disk. Reordering these calls would make the later
            // ones fall back to the Index 0 disk.
            return GenerateSerialNumber(
                    GetDiskSerialNumber(),
                    GetDiskModelNumber(),
                    GetKeyID(),
                    testNumber,
                    "12345678",
                    HashKey, HashIV);
        }

        static readonly byte[] s_eraseKey = new byte[32];
        static readonly byte[] s_eraseIV = new byte[16];

        static private bool BlockedByUac
        {
            get
            {
                // The UAC check runs once per process and the result is cached in blockedByUac.
                if (blockedByUac == null)
                {

                    // IsEnabled returns null when EnableLUA is missing or unreadable. Because null
                    // != false, an unknown setting counts as enabled, and the process is blocked
                    // unless elevated.
                    if (UacTools.SupportsUacReally() && (UacTools.IsEnabled() != false) && (UacTools.IsElevated() == false))
                        blockedByUac = true;
                    else blockedByUac = false;
                }

                return blockedByUac.Value;
            }
        }
        /// <summary>
        /// null means not yet evaluated. A change in elevation later in the same process is not
        /// seen.
        /// </summary>
        private static bool? blockedByUac = null;

        #region Classes for UAC testing / determination.
        // No documentation provided by Microsoft; if additional information is needed look at the ShellEx C++ code provided with Win7 SDK

        internal static class UacTools
        {
            public enum TOKEN_INFORMATION_CLASS
            {
                TokenUser = 1,
                TokenGroups = 2,
                TokenPrivileges = 3,
                TokenOwner = 4,
                TokenPrimaryGroup = 5,
                TokenDefaultDacl = 6,
                TokenSource = 7,
                TokenType = 8,
                TokenImpersonationLevel = 9,
                TokenStatistics = 10,
                TokenRestrictedSids = 11,
                TokenSessionId = 12,
                TokenGroupsAndPrivileges = 13,
                TokenSessionReference = 14,
                TokenSandBoxInert = 15,
                TokenAuditPolicy = 16,
                TokenOrigin = 17,
                TokenElevationType = 18,
                TokenLinkedToken = 19,
                TokenElevation = 20,
                TokenHasRestrictions = 21,
                TokenAccessInformation = 22,
                TokenVirtualizationAllowed = 23,
                TokenVirtualizationEnabled = 24,
                TokenIntegrityLevel = 25,
                TokenUIAccess = 26,
                TokenMandatoryPolicy = 27,
                TokenLogonSid = 28,
                MaxTokenInfoClass = 29, // MaxTokenInfoClass should always be the last enum
            }

            public enum UacToolsElevationType
            {
                TokenElevationTypeDefault = 1,
                TokenElevationTypeFull,
                TokenElevationTypeLimited
            }
            public struct TOKEN_ELEVATION
            {
                public uint TokenIsElevated;
            }

            public static UacToolsElevationType GetElevationType()
            {
                return GetProcessTokenInformation<UacToolsElevationType>(TOKEN_INFORMATION_CLASS.TokenElevationType);
            }

            static T GetProcessTokenInformation<T>(TOKEN_INFORMATION_CLASS informationClass)
            {
                // Token elevation classes only exist where UAC does, so the query is refused on
                // older systems.
                if (!SupportsUacReally())
                {
                    throw new InvalidOperationException("Function requires Vista or higher");
                }
                // The handle stays IntPtr.Zero until OpenProcessToken fills it, and it is closed
                // in the outer finally only after a successful open.
                IntPtr tokenHandle = System.IntPtr.Zero; // we only need the TOKEN_QUERY flag so we don't need an enum
                if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), 0x0008, out tokenHandle))
                {
                    throw new System.ComponentModel.WarningException("Error opening process token.", new System.ComponentModel.Win32Exception());
                }

                T result;

                try
                {
                    Type requestedType = typeof(T);
                    if (requestedType.IsEnum)
                    {
                        requestedType = Enum.GetUnderlyingType(requestedType);
                    }

                    // For enum types the size of the underlying integer is used, because
                    // Marshal.SizeOf needs a blittable type.
                    int tokenInfoLength = Marshal.SizeOf(requestedType);
                    IntPtr tokenInformation = Marshal.AllocHGlobal(tokenInfoLength);
                    try
                    {
                        int returnLength;
                        bool success = NativeMethods.GetTokenInformation(tokenHandle, informationClass,
                               tokenInformation, tokenInfoLength, out returnLength);

                        // The call must succeed and fill exactly the requested size. A shorter or
                        // longer answer is treated as an error, not read partially.
                        if (success && (tokenInfoLength == returnLength))
                        {
                            // success , tokenInfoLength == returnLength
                            result = (T)Marshal.PtrToStructure(tokenInformation, requestedType);
                        }
                        else
                        {
                            throw new System.ComponentModel.WarningException("Error getting token information", new System.ComponentModel.Win32Exception());
                        }
                    }
                    finally
                    {
                        // The buffer is freed before the handle is closed. The inner finally runs
                        // even when PtrToStructure or the length check throws.
                        Marshal.FreeHGlobal(tokenInformation);
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(tokenHandle);
                }

                return result;
            }


            public static bool IsElevated()
            {
                TOKEN_ELEVATION elevation = GetProcessTokenInformation<TOKEN_ELEVATION>(TOKEN_INFORMATION_CLASS.TokenElevation);
                // Any nonzero value means the token is elevated.
                return elevation.TokenIsElevated != 0;
            }


            public static bool? IsEnabled()
            {
                bool? result = null;
                try
                {
                    // A DWORD registry value arrives boxed as int, so the cast to int? works. A
                    // value of another type would throw InvalidCastException, which is not among
                    // the exceptions caught below.
                    int? EnableLUA = (int?)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System",
                                                                             "EnableLUA", null);
                    if (EnableLUA == null)
                    {
                        result = null;

                    }
                    else
                    {
                        // 0 means UAC is turned off. Any other number counts as on.
                        result = EnableLUA.Value != 0;

                    }
                }
                catch (System.Security.SecurityException) { }
                catch (System.IO.IOException) { }

                return result;
            }

            private static class NativeMethods
            {
                [DllImport("kernel32.dll", SetLastError = true)]
                [return: MarshalAs(UnmanagedType.Bool)]
                static public extern bool CloseHandle(IntPtr hObject);

                [DllImport("kernel32.dll", SetLastError = true)]
                [return: MarshalAs(UnmanagedType.Bool)]
                static public extern bool FreeLibrary(IntPtr hModule);

                [DllImport("kernel32.dll", SetLastError = true)]
                static public extern IntPtr GetCurrentProcess();

                [DllImport("kernel32.dll")]
                [return: MarshalAs(UnmanagedType.SysInt)]
                static public extern IntPtr GetProcAddress(IntPtr hmodule, string procName);

                [DllImport("advapi32.dll", SetLastError = true)]
                [return: MarshalAs(UnmanagedType.Bool)]
                static public extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
                    IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

                [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
                static public extern IntPtr LoadLibraryPC(string lpFileName);

                [DllImport("advapi32.dll", SetLastError = true)]
                [return: MarshalAs(UnmanagedType.Bool)]
                static public extern bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);
            }

            public static bool SupportsUacReally()
            {
                // Just for completeness - vista, windows 2008 server, s7 support it
                IntPtr lib = NativeMethods.LoadLibraryPC("kernel32");
                if (lib != System.IntPtr.Zero)
                {
                    // The presence of the CreateThreadpoolWait export in kernel32 serves as the
                    // test for a system that supports UAC. The library is freed before the pointer
                    // is checked, and only the null test is used.
                    IntPtr proc = NativeMethods.GetProcAddress(lib, "CreateThreadpoolWait");
                    NativeMethods.FreeLibrary(lib);
                    if (proc != IntPtr.Zero)
                        return true;
                }
                return false;
            }
        }
        #endregion
    }
    #endregion
}
