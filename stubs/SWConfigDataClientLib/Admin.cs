// Stand-in for SwyxWare's SWConfigDataClientLib (see LibManager.cs): the admin facade, on the PBX's data file.
using System;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataClientLib.Proxies.FeatureProfiles;
using SWConfigDataClientLib.Proxies.Users;

namespace SWConfigDataClientLib.Proxies.Admin
{
    public class AdminFacade
    {
        private readonly LibManager libManager;

        internal AdminFacade(LibManager libManager) { this.libManager = libManager; }

        public SCl14TotalLicenseSummary GetTotalLicenseSummary14(out int result)
        {
            result = 0;
            return libManager.Load().LicenseSummary;
        }

        public UserAdminView1PrimaryCollection GetUserAdminView1(bool withDevices, out UserDeviceSmallMap devicemap)
        {
            devicemap = new UserDeviceSmallMap();
            UserAdminView1PrimaryCollection users = new UserAdminView1PrimaryCollection();
            users.AddRange(libManager.Load().Users.Select(u => new UserAdminView1Entry { UserID = u.UserID }));
            return users;
        }

        // Sets each listed feature's Enabled from the user's feature profile and Licensed from the PBX's licensed features.
        public void CheckFeatureList(int userId, FeatureList featureList)
        {
            PbxData data = libManager.Load();
            UserEntry user = data.Users.FirstOrDefault(u => u.UserID == userId);
            if (user == null)
            {
                throw new ArgumentException(string.Format("No user with id {0}", userId));
            }
            FeatureProfileEntry profile = data.FeatureProfiles.FirstOrDefault(p => p.FeatureProfileID == user.FeatureProfileID);
            foreach (SWConfigDataSharedLib.Config.Feature feature in featureList.Values)
            {
                feature.Enabled = profile != null && profile.Features.Any(f => new Guid(f) == feature.FeatureID);
                feature.Licensed = data.LicensedFeatures.Any(f => new Guid(f) == feature.FeatureID);
            }
        }

        public AdminProfilePrimaryCollection GetAdminProfilesView()
        {
            AdminProfilePrimaryCollection profiles = new AdminProfilePrimaryCollection();
            profiles.AddRange(libManager.Load().AdminProfiles);
            return profiles;
        }
    }

    public class SCl14TotalLicenseSummary
    {
        public int EffectiveTotalChannels { get; set; }
        public int EffectiveTotalUsers { get; set; }
        public int EffectiveTotalSwyxPlusVisualGroupsEnhanced { get; set; }
        public int EffectiveTotalSwyxPlusVisualGroupsStandard { get; set; }
    }

    public class UserDeviceSmallMap
    {
    }

    public class UserAdminView1PrimaryCollection : List<UserAdminView1Entry>
    {
    }

    public class UserAdminView1Entry
    {
        public int UserID { get; set; }
    }

    public class AdminProfilePrimaryCollection : List<AdminProfileEntry>
    {
    }

    public class AdminProfileEntry
    {
        public string Name { get; set; }
        public int AdminProfileID { get; set; }
    }
}
