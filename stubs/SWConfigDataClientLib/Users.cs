// Stand-in for SwyxWare's SWConfigDataClientLib (see LibManager.cs): users, global config items and feature profiles,
// on the PBX's data file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SWConfigDataClientLib.Proxies.Users
{
    public class UserEnum
    {
        private readonly LibManager libManager;

        internal UserEnum(LibManager libManager)
        {
            this.libManager = libManager;
            PrimaryCollection = new List<UserEntry>();
        }

        public List<UserEntry> PrimaryCollection { get; private set; }

        // Adds each new entry under the next free id and writes the data; a name that the PBX holds already is not added,
        // and that entry's UserID stays -1.
        public void Update()
        {
            PbxData data = libManager.Load();
            foreach (UserEntry entry in PrimaryCollection.Where(e => e.UserID == -1))
            {
                if (!data.Users.Any(u => string.Equals(u.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    entry.UserID = data.Users.Select(u => u.UserID).DefaultIfEmpty(0).Max() + 1;
                    data.Users.Add(entry);
                }
            }
            data.SaveUsers();
        }
    }

    public class UserEntry
    {
        public int UserID { get; set; }
        public string Name { get; set; }
        public string IpPbxPasswordDecrypted { get; set; }
        public string ShortName { get; set; }
        public string Comment { get; set; }
        public int LocationID { get; set; }
        public int AdminProfileID { get; set; }
        public int ProfileID { get; set; }
        public int FeatureProfileID { get; set; }
        public bool IpPbxLoginAllowed { get; set; }
        public bool AutoLogin { get; set; }
        public bool MobileExtensionEnabled { get; set; }
        public bool SIPLoginAllowed { get; set; }
        public bool WindowsLoginAllowed { get; set; }
        public bool H323LoginAllowed { get; set; }
        public bool Locked { get; set; }
        public bool CodecG729 { get; set; }
        public bool CodecT38 { get; set; }
        public bool CodecTransparent { get; set; }

        // A new entry has no id until Update() adds it.
        public void SetDefaultValues()
        {
            UserID = -1;
        }
    }
}

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    public class GlobalConfigItems
    {
        private readonly LibManager libManager;

        internal GlobalConfigItems(LibManager libManager) { this.libManager = libManager; }

        public int DefautLocationID { get { return libManager.Load().DefaultLocationID; } }

        public int ReadGlobalConfigIntItem(string section, string key, string name, int defaultValue)
        {
            GlobalConfigItem item = libManager.Load().GlobalConfigItems.FirstOrDefault(i => i.Section == section && i.Key == key && i.Name == name);
            return item == null ? defaultValue : item.Value;
        }
    }

    internal class GlobalConfigItem
    {
        public string Section { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Value { get; set; }
    }
}

namespace SWConfigDataClientLib.Proxies.FeatureProfiles
{
    public class FeatureProfileEnum
    {
        private readonly LibManager libManager;

        internal FeatureProfileEnum(LibManager libManager)
        {
            this.libManager = libManager;
            PrimaryCollection = new List<FeatureProfileEntry>();
        }

        public List<FeatureProfileEntry> PrimaryCollection { get; private set; }

        public void ExecuteAllFilter(SWConfigDataClientLib.Data.OrderByList orderBy)
        {
            PrimaryCollection = libManager.Load().FeatureProfiles;
        }
    }

    public class FeatureProfileEntry
    {
        public string Name { get; set; }
        public int FeatureProfileID { get; set; }
        public List<string> Features { get; set; }
    }
}
