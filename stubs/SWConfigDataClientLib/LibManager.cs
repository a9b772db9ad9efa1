// Stand-in for SwyxWare's config-data client library (SWConfigDataClientLib), written from VGglobal's calls; not Swyx's code.
// It holds only the members that VGglobal calls and does the PBX's work on the PBX's data: one JSON file, named by the
// environment variable VG_PBX_DATA, else pbx.json beside this library (stubs/pbx.json as shipped), read at each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.FeatureProfiles;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.Users;

namespace SWConfigDataClientLib
{
    public class SProxyObject
    {
        public enum AuthenticationMode { ImpersonationThreadImpersonationLevel, Current }
    }

    public class LibManager : IDisposable
    {
        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }
        public string WSBaseUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public AdminFacade GetAdminFacade() { return new AdminFacade(this); }
        public GlobalConfigItems GetGlobalConfigItems() { return new GlobalConfigItems(this); }
        public UserEnum GetUserEnum() { return new UserEnum(this); }
        public FeatureProfileEnum GetFeatureProfileEnum() { return new FeatureProfileEnum(this); }
        public void Dispose() { }

        // Reads the PBX's data. With AuthenticationMode Current and a Username, only an administrator's name and password pass.
        internal PbxData Load()
        {
            PbxData data = new JavaScriptSerializer().Deserialize<PbxData>(File.ReadAllText(PbxData.Path));
            if (AuthenticationMode == SProxyObject.AuthenticationMode.Current && !string.IsNullOrEmpty(Username) &&
                !data.Users.Any(u => string.Equals(u.Name, Username, StringComparison.OrdinalIgnoreCase) && u.IpPbxPasswordDecrypted == Password &&
                                     data.AdminProfiles.Any(p => p.AdminProfileID == u.AdminProfileID)))
            {
                throw new UnauthorizedAccessException(string.Format("Login of {0} at {1} refused", Username, WSBaseUrl));
            }
            return data;
        }
    }

    internal class PbxData
    {
        internal static string Path
        {
            get { return Environment.GetEnvironmentVariable("VG_PBX_DATA") ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx.json"); }
        }

        public List<UserEntry> Users { get; set; }
        public List<AdminProfileEntry> AdminProfiles { get; set; }
        public List<FeatureProfileEntry> FeatureProfiles { get; set; }
        public SCl14TotalLicenseSummary LicenseSummary { get; set; }
        public List<string> LicensedFeatures { get; set; }
        public int DefaultLocationID { get; set; }
        public List<GlobalConfigItem> GlobalConfigItems { get; set; }

        // Writes the users back, keeping the rest of the file as it is.
        internal void SaveUsers()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> raw = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(Path));
            raw["Users"] = Users;
            File.WriteAllText(Path, serializer.Serialize(raw));
        }
    }
}

namespace SWConfigDataClientLib.Data
{
    public class OrderByList
    {
    }
}

namespace SWConfigDataClientLib.Proxies
{
    public class FeatureList : Dictionary<Guid, SWConfigDataSharedLib.Config.Feature>
    {
    }
}

namespace SWConfigDataSharedLib.Config
{
    public class Feature
    {
        public Feature(Guid featureId) { FeatureID = featureId; }

        internal Guid FeatureID { get; private set; }
        public bool Enabled { get; set; }
        public bool Licensed { get; set; }
    }
}
