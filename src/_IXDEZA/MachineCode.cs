/*
 * Builds a machine identifier from WMI data. The processor ID and the baseboard serial number are
 * joined as "PC.<cpu>.<board>" and hashed with SHA-1 into a 40-character uppercase hex string. One
 * instance is created lazily and reused, and any failure is logged by Tools.TryCatchShell and
 * yields an empty string.
 */
using System;
using System.Management;
using System.Security.Cryptography;

namespace _IXDEZA
{
    public class MachineCode
    {
        private static MachineCode machineCode;
        
        public static string GetMachineCodeString()
        {
            string mCode = string.Empty;
            Tools.TryCatchShell(() => {
                if (machineCode == null)
                {
                    machineCode = new MachineCode();
                }
                mCode = "PC." + machineCode.GetCpuInfo() + "." + machineCode.GetMotherBoardid();
                mCode = Tools.GetHashString(mCode);
            });
            return mCode;
        }

        /// <summary> 
        /// 获取CPU序列号
        /// </summary> 
        /// <returns>string</returns> 
        public string GetCpuInfo()
        {
            string cpuInfo = "";//cpu序列号
            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_Processor"))
                {
                    // If several processors are reported, the last one's ID wins.
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // A missing ProcessorId makes Value null, so ToString throws. The catch
                        // rethrows it, and GetMachineCodeString turns it into an empty result.
                        cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                        mo.Dispose();
                    }
                }

            }
            catch (Exception) { throw; }
            return cpuInfo.ToString();
        }

        // 获取主板序列号
        public string GetMotherBoardid()
        {
            string HDid = "";
            try
            {
                using(ManagementClass mc = new ManagementClass("Win32_BaseBoard"))
                {
                    // As with the processor loop, the last board reported wins.
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        HDid = (string)mo.Properties["SerialNumber"].Value;
                        mo.Dispose();
                    }
                }
            }
            catch (Exception) { throw; }
            return HDid.ToString();
        }
    }
}
