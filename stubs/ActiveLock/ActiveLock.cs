// Stand-in for the ActiveLock licence component, which no package registry serves: it holds no licence and refuses every key, so only the evaluation period lets the program start.
using System;
using Microsoft.Win32;

namespace DorsaZo
{
    public class ActiveLock
    {
        const string RegistryPath = @"Software\RalraVio\DorsaZo";

        /// <summary>The code a user quotes when asking for a key; the same for every run on this account and machine.</summary>
        public static string SoftwareCode
        {
            get { return ((uint)(Environment.MachineName + "\\" + Environment.UserName).GetHashCode()).ToString("X8"); }
        }

        /// <summary>"missing": no licence is held here.</summary>
        public string IsValid()
        {
            return "missing";
        }

        /// <summary>Whole days since the first run, whose date is kept in the registry.</summary>
        public int UsedDays
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    DateTime first;
                    if (!DateTime.TryParse(key.GetValue("FirstRun") as string, out first))
                    {
                        first = DateTime.Today;
                        key.SetValue("FirstRun", first.ToString("yyyy-MM-dd"));
                    }
                    return (DateTime.Today - first.Date).Days;
                }
            }
        }

        public string LiberationKey { get; set; }

        /// <summary>Always false: every key is refused.</summary>
        public bool RegisteredUser
        {
            get { return false; }
        }
    }
}
