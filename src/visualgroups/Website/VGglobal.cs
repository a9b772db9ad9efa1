/*
 * Provides static helpers for the web site. They read the PBX server address and the database
 * connection settings from the registry, write leveled trace messages to per-module log files, and
 * work out how many standard and enhanced licenses exist. They also create a service account on
 * the PBX and store it in the database. Nearly every method takes a callingmodule string, which is
 * passed on to global_log_to_file to pick that module's trace settings and file.
 * get_registry_generalconnectionstring supplies the SQL connection used by write_swyx_userinfo and
 * get_swyxuserinfo, which keep the service account in svg_ta_globalsettings.
 * create_swyxuser_and_swyxpassword has to store that account before do_mrr_sdc_check can log in
 * over REST with it, and get_licenses_glob falls back to that check. Failures are mostly caught,
 * logged at level 0 and turned into default values or a false result.
 */
using Microsoft.Win32;
using SWConfigDataClientLib.Proxies.Users;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;



/// <summary>
/// Everything in the class is static, so all callers share the entropy arrays and the helper
/// methods, and no instance is ever needed.
/// </summary>
public class VGglobal
{
    /// <summary>
    /// Each array is passed as optional entropy to ProtectedData. Bytes protected with one array
    /// can only be unprotected with the same array and the same LocalMachine scope. sql_entropy is
    /// used both for the SQL password in the registry and for the service account password kept in
    /// the database.
    /// </summary>
    protected static byte[] sql_entropy = Encoding.UTF8.GetBytes("SQL_ENTROPY_PLACEHOLDER");
    public static byte[] cds_entropy = Encoding.UTF8.GetBytes("CDS_ENTROPY_PLACEHOLDER");
    public static byte[] smtp_entropy = Encoding.UTF8.GetBytes("SMTP_ENTROPY_PLACEHOLDER");
    public static byte[] ldap_entropy = Encoding.UTF8.GetBytes("LDAP_ENTROPY_PLACEHOLDER");


    /// <summary>
    /// Target type for JavaScriptSerializer when it parses the login response. Properties are
    /// filled by matching JSON member names. Only AccessToken is read afterwards, as the bearer
    /// token for the license request.
    /// </summary>
    public class Licenseinfo
    {
        public string AccessToken { get; set; }
        public int UserId { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Fills the ref outputs in one of three ways. It uses the total license summary from the admin
    /// facade when any of its counts is positive, a fixed large value when question is 0, or
    /// do_mrr_sdc_check followed by per-user feature checks chosen by question. Counters are
    /// incremented rather than assigned in the per-user paths, so callers must pass them in at
    /// their starting values. On any exception the outputs keep whatever was written before the
    /// failure.
    /// </summary>
    public static void get_licenses_glob(string callingmodule, int question, int userid, ref bool enhanced, ref int licensenumberenhanced, ref int licensenumberstandard, ref int licensesystem)
    {
        int questionmisc = 1;
        global_log_to_file(callingmodule, string.Format("Checking licenses for question {0} ", question), 0, 4);
        try
        {
            using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
            {
                libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.ImpersonationThreadImpersonationLevel;

                // The admin web service base URL comes from the current-user registry value first,
                // then from the machine value, and finally defaults to localhost.
                libManager.WSBaseUrl = get_registry_swyxadmin(callingmodule);
                SWConfigDataClientLib.Proxies.Admin.AdminFacade adminFacade = libManager.GetAdminFacade();
                SWConfigDataClientLib.Proxies.Admin.SCl14TotalLicenseSummary cc = adminFacade.GetTotalLicenseSummary14(out questionmisc);
                global_log_to_file(callingmodule, string.Format("Effective total channels: {0} cc.EffectiveTotalUsers {1} EffectiveTotalSwyxPlusVisualGroupsEnhanced {2} EffectiveTotalSwyxPlusVisualGroupsEnhanced {3} EffectiveTotalUsers {4}", cc.EffectiveTotalChannels, cc.EffectiveTotalUsers, cc.EffectiveTotalSwyxPlusVisualGroupsEnhanced, cc.EffectiveTotalSwyxPlusVisualGroupsStandard, cc.EffectiveTotalUsers), 5555, 4);

                // A positive value in any of these four summary totals selects summary-based
                // licensing and sets licensesystem to 0. The VisualGroups totals are then reported
                // as one combined number.
                if (cc.EffectiveTotalChannels > 0 || cc.EffectiveTotalUsers > 0 || cc.EffectiveTotalSwyxPlusVisualGroupsEnhanced > 0 || cc.EffectiveTotalSwyxPlusVisualGroupsStandard > 0)
                { 
                    licensesystem = 0;
                    if (cc.EffectiveTotalSwyxPlusVisualGroupsEnhanced > 0)
                    {
                        enhanced = true;
                        // Both totals are added and reported as enhanced. For example, enhanced 5
                        // and standard 3 give licensenumberenhanced 8, licensenumberstandard 0 and
                        // enhanced true. With enhanced 0 and standard 3, the else branch gives
                        // standard 3 and enhanced false.
                        licensenumberenhanced = (int)(cc.EffectiveTotalSwyxPlusVisualGroupsEnhanced + cc.EffectiveTotalSwyxPlusVisualGroupsStandard);
                        licensenumberstandard = 0;
                    }
                    else 
                    {
                        enhanced = false;
                        licensenumberenhanced = 0;
                        licensenumberstandard = (int)(cc.EffectiveTotalSwyxPlusVisualGroupsEnhanced + cc.EffectiveTotalSwyxPlusVisualGroupsStandard);
                    }
                }
                else if (question == 0)
                {
                    licensenumberenhanced = 999999;
                    licensesystem = 1;
                }
                else
                {
                    // This sets licensesystem to 1 first and changes it to 2 only when the REST
                    // license info reports a cloud-licensed server. Only in the value-1 case do
                    // the per-user feature checks below run.
                    do_mrr_sdc_check(callingmodule, ref enhanced, ref licensenumberstandard, ref licensenumberenhanced, ref licensesystem);
                    if (licensesystem == 1)
                    {
                        // Question 2 stops at the first user whose enhanced feature is both
                        // enabled and licensed. It sets enhanced and adds exactly one to
                        // licensenumberenhanced. If no user qualifies, the outputs stay as they
                        // were.
                        if (question == 2)
                        {
                            global_log_to_file(callingmodule, string.Format("Checking licenses for question {0}, should never occur!!!!! ", question), 0, 0);
                            Guid enhancedfeatureid = Guid.Parse("f8e5565a-4c00-11d3-80bc-00105a653379");
                            SWConfigDataClientLib.Proxies.FeatureList featurelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature enhancedfeature = new SWConfigDataSharedLib.Config.Feature(enhancedfeatureid);
                            featurelist.Add(enhancedfeatureid, enhancedfeature);
                            SWConfigDataClientLib.Proxies.Admin.UserDeviceSmallMap devicemap;
                            // The users collection is fetched once, and each entry's UserID is
                            // checked against the same feature list. The Feature objects are
                            // reused, and their Enabled and Licensed flags are read right after
                            // each CheckFeatureList call.
                            SWConfigDataClientLib.Proxies.Admin.UserAdminView1PrimaryCollection users = adminFacade.GetUserAdminView1(false, out devicemap);
                            foreach (SWConfigDataClientLib.Proxies.Admin.UserAdminView1Entry uEntry in users)
                            {
                                adminFacade.CheckFeatureList(uEntry.UserID, featurelist);
                                if (enhancedfeature.Enabled && enhancedfeature.Licensed)
                                {
                                    enhanced = true;
                                    licensenumberenhanced++;
                                    break;
                                }
                            }
                        }

                        if (question == 3)
                        {
                            Guid enhancedfeatureid = Guid.Parse("f8e5565a-4c00-11d3-80bc-00105a653379");
                            Guid standardfeatureid = Guid.Parse("f8e55659-4c00-11d3-80bc-00105a653379");
                            SWConfigDataClientLib.Proxies.FeatureList featurelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature enhancedfeature = new SWConfigDataSharedLib.Config.Feature(enhancedfeatureid);
                            SWConfigDataSharedLib.Config.Feature standardfeature = new SWConfigDataSharedLib.Config.Feature(standardfeatureid);
                            featurelist.Add(enhancedfeatureid, enhancedfeature);
                            featurelist.Add(standardfeatureid, standardfeature);
                            SWConfigDataClientLib.Proxies.Admin.UserDeviceSmallMap devicemap;
                            SWConfigDataClientLib.Proxies.Admin.UserAdminView1PrimaryCollection users = adminFacade.GetUserAdminView1(false, out devicemap);
                            // Question 3 counts every user. The enhanced output starts true and
                            // turns false as soon as one user has only the standard feature, and
                            // it also turns false when no enhanced user was found. For example,
                            // two enhanced users and one standard-only user give enhanced false,
                            // licensenumberenhanced 2 and licensenumberstandard 1. Because of the
                            // else-if, a user with both features is counted only as enhanced.
                            enhanced = true;
                            foreach (SWConfigDataClientLib.Proxies.Admin.UserAdminView1Entry uEntry in users)
                            {
                                adminFacade.CheckFeatureList(uEntry.UserID, featurelist);
                                if (enhancedfeature.Enabled && enhancedfeature.Licensed)
                                {
                                    licensenumberenhanced++;
                                }
                                else if (standardfeature.Enabled && standardfeature.Licensed)
                                {
                                    enhanced = false;
                                    licensenumberstandard++;
                                }
                            }
                            if (licensenumberenhanced == 0)
                            {
                                enhanced = false;
                            }
                        }

                        // Question 1 checks a single user. The application's userid is mapped to
                        // the PBX user id through svg_ta_users, and both features are checked for
                        // that one account, so each counter rises by at most one.
                        if (question == 1)
                        {
                            Guid enhancedfeatureid = Guid.Parse("f8e5565a-4c00-11d3-80bc-00105a653379");
                            Guid standardfeatureid = Guid.Parse("f8e55659-4c00-11d3-80bc-00105a653379");
                            SWConfigDataClientLib.Proxies.FeatureList featurelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature enhancedfeature = new SWConfigDataSharedLib.Config.Feature(enhancedfeatureid);
                            SWConfigDataSharedLib.Config.Feature standardfeature = new SWConfigDataSharedLib.Config.Feature(standardfeatureid);
                            featurelist.Add(enhancedfeatureid, enhancedfeature);
                            featurelist.Add(standardfeatureid, standardfeature);
                            int swyxuserid = 0;
                            string ggc = get_registry_generalconnectionstring(callingmodule);
                            using (SqlConnection sqlCon = new SqlConnection(ggc))
                            {
                                sqlCon.Open();
                                string query = string.Format("select swyxuserid from svg_ta_users where userid = {0}", userid);
                                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                                {
                                    // If no row matches, ExecuteScalar yields null and the
                                    // unboxing cast throws. The outer catch then logs it, and the
                                    // counters are left unchanged.
                                    swyxuserid = (int)cmdz.ExecuteScalar();
                                }
                            }
                            adminFacade.CheckFeatureList(swyxuserid, featurelist);
                            if (enhancedfeature.Enabled && enhancedfeature.Licensed)
                            {
                                enhanced = true;
                                licensenumberenhanced++;
                            }
                            if (standardfeature.Enabled && standardfeature.Licensed)
                            {
                                licensenumberstandard++;
                            }
                        }
                    }
                }
            }

            // Logged at level 4, so this summary only appears when the module's trace level is 4
            // or higher.
            global_log_to_file(callingmodule, string.Format("Licenses check product {0} advanced {1} normal {2} system {3} userid {4}", enhanced?"enhanced":"standard", licensenumberenhanced, licensenumberstandard, licensesystem, userid), 0, 4);
        }
        catch (Exception e)
        {
            global_log_to_file(callingmodule, string.Format("Error in checklicense {0}", e.Message), 0, 0);
        }

    }

    /// <summary>
    /// Returns the PBX server host name. A non-empty current-user value wins. Otherwise the
    /// local-machine value is read, with localhost as the default. position records the last step
    /// reached, so the error log shows where reading failed.
    /// </summary>
    public static string get_registry_swyxadmin(string callingmodule)
    {
        string errormessage;
        long position = 0;
        string swyxserver = string.Empty;

        swyxserver = get_swyxserver_registry_cu(callingmodule);

        if (swyxserver != string.Empty)
        {
            return swyxserver;
        }

        try
        {
            position = 1;
            RegistryKey rkey = Registry.LocalMachine;
            position = 2;
            // OpenSubKey returns null when the key does not exist. The following GetValue then
            // throws, and the catch falls back to localhost.
            RegistryKey rregkey = rkey.OpenSubKey(@"SOFTWARE\Swyx\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            position = 3;
            object objKeyValue = rregkey.GetValue("swyxserver", "localhost");
            position = 4;
            swyxserver = objKeyValue.ToString();
            position = 5;
            rregkey.Close();
            position = 6;
            rkey.Close();
            position = 7;
        }
        catch (Exception Err2)
        {
            errormessage = string.Format("Error in getting registryvalue swyxserverstring pos {0} error {1}", position, Err2.Message);
            global_log_to_file(callingmodule, errormessage, 1039, 0);
            swyxserver = "localhost";
        }
        return swyxserver;
    }

    /// <summary>
    /// Reads the same server value from the current user's hive. It returns an empty string when
    /// the key or value is missing, and the caller treats that as "not set". The failure is logged
    /// only at level 4.
    /// </summary>
    public static string get_swyxserver_registry_cu(string callingmodule)
    {
        string strresult = string.Empty;
        try
        {
            RegistryKey rkey = Registry.CurrentUser;
            RegistryKey rregkey = rkey.OpenSubKey(@"SOFTWARE\Swyx\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            object objKeyValue = rregkey.GetValue("swyxserver", "");
            strresult = objKeyValue.ToString();

            rregkey.Close();
            rkey.Close();

        }
        catch (Exception e)
        {
            global_log_to_file(callingmodule, string.Format("Error in get_language {0}", e.Message), 576, 4);
        }
        return strresult;
    }

    /// <summary>
    /// Appends one timestamped line to the module's log file when messageloglevel is less than or
    /// equal to the configured level. The file is opened and closed on every call. All exceptions
    /// are swallowed, so logging never breaks the caller, and a failure to log is silent.
    /// </summary>
    public static void global_log_to_file(string callingmodule, string message, int pos, long messageloglevel)
    {
        try
        {
            string logfile = string.Empty;
            long loglevel = 0;
            get_log_environment(callingmodule, ref logfile, ref loglevel, messageloglevel);

            if (messageloglevel <= loglevel)
            {
                System.DateTime dt = System.DateTime.Now;
                StreamWriter sw = System.IO.File.AppendText(logfile);
                // The line holds the local time, the milliseconds, the message and the
                // caller-supplied position number. For example, a message logged from position 773
                // ends with "from position 773".
                sw.WriteLine("{0}.{1} {2} from position {3}", dt, dt.Millisecond ,message, pos);

                sw.Close();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Resolves the log file path and trace level for a module from its Tracing registry key. If
    /// the key or its logfile value is unusable, it falls back to a file under
    /// CommonApplicationData. File names carry a yyMMdd-hhmmss stamp, and get_logfiletime lets
    /// later calls on the same day keep appending to the existing file instead of starting a new
    /// one.
    /// </summary>
    private static void get_log_environment(string callingmodule, ref string logfile, ref long loglevel, long messageloglevel)
    {
        logfile = string.Empty;
        string map;
        int posi = 0;
        string modulname = string.Empty;
        System.DateTime dt = System.DateTime.Now;
        try
        {
            RegistryKey rkey = Registry.LocalMachine;
            // Each module has its own key, so different callingmodule values can use different
            // files and levels.
            RegistryKey rregkey = rkey.OpenSubKey(string.Format(@"Software\Swyx\VisualGroups\{0}\CurrentVersion\Tracing", callingmodule), RegistryKeyPermissionCheck.ReadSubTree);
            try
            {
                object objKeyValue = rregkey.GetValue("logfile", string.Empty);
                logfile = objKeyValue.ToString();
            }
            catch (Exception)
            {
            }
            try
            {
                object objKeyValue2 = rregkey.GetValue(callingmodule, string.Empty);
                // A missing or non-numeric level leaves loglevel at 0, so only level-0 messages
                // are written. If the key itself is missing, the inner reads fail, and the Close
                // on the null key sends control to the outer catch, which leads to the default
                // path.
                loglevel = System.Convert.ToInt32(objKeyValue2.ToString());
            }
            catch (Exception )
            {
            }
            rregkey.Close();
            rkey.Close();

            // Returning early skips the file-name work when the message will not be written
            // anyway. global_log_to_file repeats the same comparison before writing.
            if (messageloglevel > loglevel)
            {
                return;
            }


            // A configured path is used only if it ends in .log and contains a backslash. A value
            // without .log is discarded so the default location is used. A value with no backslash
            // is kept as it stands.
            if (logfile.Length > 4 && logfile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!(logfile.IndexOf(@"\") < 0))
                {

                    map = string.Empty;
                    try
                    {
                        posi = logfile.LastIndexOf(@"\");
                        // Takes the bare file name without ".log". For "C:\logs\web.log" (length
                        // 15), posi is 7, and Substring(8, 15-5-7=3) gives "web", while map
                        // becomes "C:\logs".
                        modulname = logfile.Substring(posi + 1, logfile.Length - 5 - posi);
                        map = logfile.Substring(0, logfile.LastIndexOf(@"\"));
                        System.IO.Directory.CreateDirectory(map);
                    }
                    catch (Exception z)
                    {
                        logfile = string.Format("Error creating map {0}, {1}", logfile.Substring(0, logfile.LastIndexOf(@"\")), z);
                    }

                    // Get current File name with dt.

                    get_logfiletime(map, modulname, ref dt);

                    // Rebuilds the path as folder\name-yyMMdd-hhmmss.log, for example
                    // C:\logs\web-<yyMMdd>-090503.log for a start time of 09:05:03. dt comes from
                    // an existing same-day file when get_logfiletime finds one.
                    logfile = logfile.Substring(0, posi) + string.Format(@"\{6}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", dt.Year % 100, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, modulname);

                }
            }
            else
            {
                logfile = string.Empty;
            }
        }
        catch (Exception)
        {
            // call not possible
        }

        try
        {
            // Default location under CommonApplicationData. An alternate vendor Traces folder is
            // used only if it already exists. Otherwise the standard Traces folder is created when
            // missing.
            if (logfile == string.Empty)
            {
                bool isTelecomlog = false;

                map = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\T-Com\Traces";
                if (Directory.Exists(map))
                {
                    isTelecomlog = true;
                }
                else
                {
                    map = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Swyx\Traces";
                    try
                    {
                        System.IO.Directory.CreateDirectory(map);
                    }
                    catch (Exception z)
                    {
                        logfile = string.Format("Error creating map {0}, {1}", map, z);
                    }
                }
                get_logfiletime(map, callingmodule, ref dt);
                // The default name has the form visualgroups_<module>-yyMMdd-hhmmss.log.
                // get_logfiletime still finds it, because it searches for "<module>-yyMMdd-"
                // anywhere in the path.
                logfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + string.Format(@"\{6}\Traces\visualgroups_{7}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", dt.Year % 100, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, isTelecomlog?"T-Com":"Swyx", callingmodule);
            }
        }
        catch (Exception )
        {
        }
    }

    /// <summary>
    /// Sets filetim to now, unless the folder already holds a .log file from today whose name
    /// contains the module prefix and which is under 20,000,000 bytes. In that case its hh, mm and
    /// ss are taken from the name, so the caller rebuilds the same file name and appends to it.
    /// When several files qualify, the last one enumerated wins.
    /// </summary>
    private static void get_logfiletime(string map, string modulename, ref System.DateTime filetim)
    {
        System.DateTime dt = System.DateTime.Now;
        filetim = dt;
        int hh;
        int mm;
        int ss;
        // The match pattern is the module name followed by today's date. For module "web" it looks
        // like "web-<yyMMdd>-", which matches both custom and default names.
        string filematch = modulename + string.Format("-{0:00}{1:00}{2:00}-", dt.Year % 100, dt.Month, dt.Day);
        try
        {
            foreach (string fn in System.IO.Directory.EnumerateFiles(map))
            {
                if (fn.IndexOf(filematch, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    if (fn.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            System.IO.FileInfo finfo = new System.IO.FileInfo(fn);
                            // A file of 20,000,000 bytes or more is skipped, so once it grows past
                            // that size the next call gets the current time and starts a new file.
                            if (finfo.Length < 20000000)
                            {
                                // The time digits sit just before ".log". For a name ending in
                                // "-090503.log", Length-10, -8 and -6 select "09", "05" and "03".
                                // A name that does not parse is skipped by the inner catch.
                                hh = System.Convert.ToInt32(fn.Substring(fn.Length - 10, 2));
                                mm = System.Convert.ToInt32(fn.Substring(fn.Length - 8, 2));
                                ss = System.Convert.ToInt32(fn.Substring(fn.Length - 6, 2));
                                filetim = new System.DateTime(dt.Year, dt.Month, dt.Day, hh, mm, ss);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any failure while enumerating the folder, such as a missing directory, falls back to
            // the current time.
            filetim = DateTime.Now;
        }
    }

    /// <summary>
    /// Builds the SQL connection string. It first tries the separate registry values
    /// (DPAPI-protected password bytes, user, database and datasource). If that yields nothing, it
    /// uses the plain queuegeneralcon string. Only a masked copy is logged, and an empty string is
    /// returned when neither source works.
    /// </summary>
    public static string get_registry_generalconnectionstring(string callingmodule)
    {
        string errormessage;
        long position = 0;
        string strresult = string.Empty;
        string logmask = string.Empty;
        try
        {
            position = 1;
            RegistryKey rkey = Registry.LocalMachine;
            position = 2;
            RegistryKey rregkey = rkey.OpenSubKey(@"SOFTWARE\Swyx\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            position = 3;
            // sqlpassword must be stored as a binary value; any other type makes the cast throw,
            // which lands in the catch and then the fallback.
            byte[] objKeyValue = (byte[])rregkey.GetValue("sqlpassword");
            string sqluser = (string)rregkey.GetValue("sqluser");
            string database = (string)rregkey.GetValue("database");

            if (objKeyValue != null && sqluser != null && database != null)
            {
                object objSqlserver = rregkey.GetValue("datasource");
                if (objSqlserver != null)
                {
                    // Decrypts with sql_entropy under machine scope, so only code on the same
                    // machine that uses the same entropy bytes can read it.
                    byte[] sqlpasswordbytes = ProtectedData.Unprotect(objKeyValue, sql_entropy, DataProtectionScope.LocalMachine);
                    string sqlpassword = Encoding.UTF8.GetString(sqlpasswordbytes);
                    // Quotes inside the password are doubled because it is wrapped in single
                    // quotes in the connection string. For example, ab'c becomes Password='ab''c'.
                    sqlpassword = sqlpassword.Trim().Replace("'", "''");
                    string sqlserver = objSqlserver.ToString();
                    strresult = string.Format("Data Source={0};Initial Catalog={3};User Id={1};Password='{2}';", sqlserver, sqluser, sqlpassword, database);
                    logmask = string.Format("Data Source={0};Initial Catalog={3};User Id={1};Password='{2}';", sqlserver, sqluser, "********", database);
                }
            }
            position = 4;
            position = 5;
            rregkey.Close();
            position = 6;
            rkey.Close();
            position = 7;
        }
        catch (Exception Err1)
        {
            errormessage = string.Format("Error in getting registryvalue sql password pos {0} error {1}", position, Err1.Message);
            global_log_to_file(callingmodule, errormessage, 1039, 0);

        }

        // The fallback also runs when all four separate values were present but decryption or
        // another step threw, because strresult is still empty then.
        if (strresult == string.Empty)
        {
            try
            {
                position = 1;
                RegistryKey rkey = Registry.LocalMachine;
                position = 2;
                RegistryKey rregkey = rkey.OpenSubKey(@"SOFTWARE\Swyx\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
                position = 3;
                object objKeyValue = rregkey.GetValue("queuegeneralcon", string.Empty);
                position = 4;
                strresult = objKeyValue.ToString();
                // Masks the password part of the raw string before logging.
                // "Server=x;Password=secret;" becomes "Server=x;Password=********;", and a quoted
                // 'a;b' value is masked as a whole.
                logmask = Regex.Replace(objKeyValue.ToString(), @"(Password|Pwd)\s*=\s*('[^']*'|[^;]*)", "$1=********", RegexOptions.IgnoreCase);
                position = 5;
                rregkey.Close();
                position = 6;
                rkey.Close();
                position = 7;
            }
            catch (Exception Err2)
            {
                errormessage = string.Format("Error in getting registryvalue queuegeneralcon pos {0} error {1}", position, Err2.Message);
                global_log_to_file(callingmodule, errormessage, 1039, 0);

            }

        }
        // Logged at level 4, so the masked connection string appears in the trace on every call at
        // that level.
        global_log_to_file(callingmodule, logmask, 1369, 4);
        return strresult;
    }

    /// <summary>
    /// Creates a PBX user with a random password, using the admin credentials held in the current
    /// web session. It stores the new user id, name and password through write_swyx_userinfo and
    /// passes the new id back in userid. It returns true only when the user was created and no
    /// exception occurred. questionmisc tracks the last step reached so the error log can show it.
    /// </summary>
    public static bool create_swyxuser_and_swyxpassword(string callingmodule, ref int userid)
    {
        bool success = false;
        int questionmisc = 1000;
        string errormessage = string.Empty;
        int resultstate = 0;

        string licenseusername = "VG_License_user";

        userid = 0;

        SWConfigDataClientLib.LibManager adminlibmanager = new SWConfigDataClientLib.LibManager();
        try
        {
            // First get the adminid

            questionmisc = 1001;

            // Get the Admin

            questionmisc = 1002;
            adminlibmanager = new SWConfigDataClientLib.LibManager();

            questionmisc = 1003;
            // Authentication uses explicit credentials taken from the session, so it needs an
            // HttpContext with username and password session entries. Convert.ToString turns a
            // missing entry into an empty string.
            adminlibmanager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Current;

            questionmisc = 1004;
            adminlibmanager.WSBaseUrl = VGglobal.get_registry_swyxadmin("admin");


            questionmisc = 1005;
            adminlibmanager.Username = Convert.ToString(HttpContext.Current.Session["username"]);
            questionmisc = 1006;
            adminlibmanager.Password = Convert.ToString(HttpContext.Current.Session["password"]);

            questionmisc = 1007;
            // The admin profile id stays 0 if no profile is named "User Administrator", compared
            // case-insensitively.
            SWConfigDataClientLib.Proxies.Admin.AdminProfilePrimaryCollection ap = adminlibmanager.GetAdminFacade().GetAdminProfilesView();
            int admprofileid = 0;
            foreach (SWConfigDataClientLib.Proxies.Admin.AdminProfileEntry aEntry in ap)
            {
                if (string.Compare(aEntry.Name, "User Administrator", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    admprofileid = aEntry.AdminProfileID;
                    break;
                }
            }

            questionmisc = 1008;
            SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems globcfgitems = adminlibmanager.GetGlobalConfigItems();
            questionmisc = 1009;
            SWConfigDataClientLib.Proxies.Users.UserEnum useren = adminlibmanager.GetUserEnum();


            questionmisc = 1010;
            SWConfigDataClientLib.Proxies.Users.UserEntry newuserentry = new SWConfigDataClientLib.Proxies.Users.UserEntry();

            questionmisc = 1011;
            newuserentry.SetDefaultValues();
            questionmisc = 1012;
            newuserentry.Name = licenseusername;

            // Twelve cryptographically random bytes give three unsigned 32-bit numbers, which are
            // placed into a fixed text pattern to form the account password.
            byte[] randombytes = new byte[12];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(randombytes);
            }
            string licenseuserpassword = string.Format("{0}_PK{2}yZZ!@!_{1}_ruy", BitConverter.ToUInt32(randombytes, 0), BitConverter.ToUInt32(randombytes, 4), BitConverter.ToUInt32(randombytes, 8));
            newuserentry.IpPbxPasswordDecrypted = licenseuserpassword;

            questionmisc = 1013;
            newuserentry.ShortName = "visgroup";
            questionmisc = 1014;
            newuserentry.LocationID = globcfgitems.DefautLocationID;
            questionmisc = 1015;
            newuserentry.AdminProfileID = admprofileid;
            questionmisc = 1016;
            // The profile id comes from the global config item, with -1 when the item is absent.
            newuserentry.ProfileID = globcfgitems.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);


            questionmisc = 1017;
            int smartgroupqueue = 0;
            questionmisc = 1018;
            int smartgroupreporting = 0;
            questionmisc = 1019;
            int smartgroupdeactivated = 0;

            // Get the Featureprofiles


            if (GetSmartGroupFeatureProfileIDs_static(callingmodule, adminlibmanager, ref smartgroupqueue, ref smartgroupreporting, ref smartgroupdeactivated, ref errormessage) < 0)
            {
                global_log_to_file(callingmodule, string.Format(@"GetSmartGroupFeatureProfileIDs for queuename {0} returned {1}", licenseusername, errormessage), 72, 0);

                return false;
            }

            questionmisc = 1020;
            if (smartgroupqueue == 0 && smartgroupreporting == 0 && smartgroupdeactivated == 0)
            {
                questionmisc = 1080;
                errormessage = string.Format(@"Featureprofiles not found (""VisualGroups Standard"" or ""VisualGroups Enhanced"" or ""Deactivated""");
                questionmisc = 1081;
                VGglobal.global_log_to_file("admin", string.Format("Featureprofiles not found (\"VisualGroups Standard\" or \"VisualGroups Enhanced\" or \"Deactivated\" for queuename {0}", licenseusername), 72, 0);
                questionmisc = 1082;
                return false;
            }
            // Preference order is the enhanced profile, then the standard one, then Deactivated.
            // For example, ids 7, 0 and 3 for enhanced, standard and Deactivated give
            // FeatureProfileID 7.
            if (smartgroupreporting != 0)
            {
                questionmisc = 1083;
                newuserentry.FeatureProfileID = smartgroupreporting;
                questionmisc = 1084;
            }
            else if (smartgroupqueue != 0)
            {
                questionmisc = 1085;
                newuserentry.FeatureProfileID = smartgroupqueue;
            }
            else
            {
                questionmisc = 1085;
                newuserentry.FeatureProfileID = smartgroupdeactivated;
            }
            questionmisc = 1021;
            newuserentry.IpPbxLoginAllowed = true;
            questionmisc = 1022;
            newuserentry.AutoLogin = false;
            questionmisc = 1023;
            newuserentry.MobileExtensionEnabled = false;
            questionmisc = 1024;
            newuserentry.SIPLoginAllowed = false;
            questionmisc = 1025;
            newuserentry.WindowsLoginAllowed = false;
            questionmisc = 1026;
            newuserentry.H323LoginAllowed = false;
            questionmisc = 10260;
            newuserentry.Locked = false;
            questionmisc = 10261;
            newuserentry.CodecG729 = true;

            questionmisc = 1027;
            newuserentry.CodecT38 = false;
            questionmisc = 1028;
            newuserentry.CodecTransparent = true;

            questionmisc = 1029;
            newuserentry.Comment = "Automatically created VisualGroups account";

            // The entry is added to the enumeration's collection and committed by Update. The
            // server-assigned UserID is read afterwards.
            useren.PrimaryCollection.Add(newuserentry);

            questionmisc = 1030;
            useren.Update();
            questionmisc = 1031;

            // A UserID of -1 after Update is treated as a rejected creation, logged as an existing
            // user. resultstate becomes -4, so the method returns false and userid stays 0.
            if (newuserentry.UserID == -1)
            {
                questionmisc = 1032;
                global_log_to_file(callingmodule, string.Format("Error creating user {0}, already existing, -1.", licenseusername), 81, 0);
                resultstate = -4;

                questionmisc = 1033;
                int swyxuserid = -1;
                string swyxusername = string.Empty;
                string swyxpassword = string.Empty;
                // Reads back whatever credentials are already stored, only to log them. Their
                // values do not change the result.
                VGglobal.get_swyxuserinfo(callingmodule, ref swyxuserid, ref swyxusername, ref swyxpassword);

                global_log_to_file(callingmodule, string.Format("checking swyxuserid {0}  swyxusername {1}  password ****  ", swyxuserid, swyxusername, swyxpassword), 81, 4);
            }
            else
            {
                questionmisc = 1034;
                userid = newuserentry.UserID;
                questionmisc = 1035;
                global_log_to_file(callingmodule, string.Format("User created {0}, new userid: {1}. Before writing registry", licenseusername, userid), 81, 4);
                // Stores the new account before the read-back. The bool result is not checked, so
                // a storage failure still returns true.
                write_swyx_userinfo(callingmodule, userid, licenseusername, licenseuserpassword);

                int swyxuserid = -1;
                string swyxusername = string.Empty;
                string swyxpassword = string.Empty;
                VGglobal.get_swyxuserinfo(callingmodule, ref swyxuserid, ref swyxusername, ref swyxpassword);

                global_log_to_file(callingmodule, string.Format("checking swyxuserid {0} {1} swyxusername {2} {3} password **** **** ",userid, swyxuserid, licenseusername, swyxusername, licenseuserpassword, swyxpassword), 81, 4);


                resultstate = 0;


            }
        }
        catch (Exception e)
        {
            errormessage = string.Format("Error in create_swyx_queueuser {0}.", e.Message);
            global_log_to_file(callingmodule, string.Format("{2} Error in create user {1}: {0}", e.Message, licenseusername, questionmisc), 82, 0);

            resultstate = -6;
        }
        global_log_to_file(callingmodule, string.Format("Returning from create_swyx_queueuser: {0}", resultstate), 83, 4);
        // Only the negative states -4 and -6 map to false. The early returns before this point
        // also return false.
        if (resultstate < 0)
            success = false;
        else
            success = true;

        return success;
    }

    /// <summary>
    /// Scans all feature profiles and stores the ids for the standard, enhanced and Deactivated
    /// names, each matched case-insensitively with or without the space. Ids not found keep the
    /// caller's values, which create_swyxuser_and_swyxpassword sets to 0. It returns 0, or -2 with
    /// errormessage set if the enumeration throws. A later duplicate name overwrites an earlier id.
    /// </summary>
    static public int GetSmartGroupFeatureProfileIDs_static(string callingmodule, SWConfigDataClientLib.LibManager libManager, ref int smartgroupQueueFeatureProfileID, ref int smartgroupReportingFeatureProfileID, ref int smartgroupDeactivatedFeatureProfileID, ref string errormessage)
    {
        int fResult = 0;

        try
        {
            SWConfigDataClientLib.Proxies.FeatureProfiles.FeatureProfileEnum featureprofileenum = libManager.GetFeatureProfileEnum();
            // Executes the filter with an empty ordering list so that PrimaryCollection is filled
            // with every profile before the loop.
            featureprofileenum.ExecuteAllFilter(new SWConfigDataClientLib.Data.OrderByList());

            VGglobal.global_log_to_file("admin", "getting all features", 7761, 4);

            foreach (SWConfigDataClientLib.Proxies.FeatureProfiles.FeatureProfileEntry aEntry in featureprofileenum.PrimaryCollection)
            {
                VGglobal.global_log_to_file("admin", aEntry.Name, 7762, 4);
                if (string.Compare(aEntry.Name, "VisualGroups Standard", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    string.Compare(aEntry.Name, "VisualGroupsStandard", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupQueueFeatureProfileID = aEntry.FeatureProfileID;
                }

                if (string.Compare(aEntry.Name, "VisualGroups Enhanced", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    string.Compare(aEntry.Name, "VisualGroupsEnhanced", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupReportingFeatureProfileID = aEntry.FeatureProfileID;
                }
                if (string.Compare(aEntry.Name, "Deactivated", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupDeactivatedFeatureProfileID = aEntry.FeatureProfileID;
                }
            }
            VGglobal.global_log_to_file("admin", "end getting all features", 7763, 4);
        }
        catch (Exception e)
        {
            errormessage = e.Message;
            VGglobal.global_log_to_file("admin", string.Format("Error in GetSmartGroupFeatureProfileIDs {0}", e.Message), 109, 0);

            fResult = -2;
        }
        return fResult;
    }


    /// <summary>
    /// Upserts three rows in svg_ta_globalsettings: the user id as text, the user name through a
    /// parameter, and the DPAPI-protected password bytes in settingbinvalue. Each row is first
    /// counted, then inserted when absent or updated otherwise. It returns false and logs when any
    /// step throws, and rows written before the failure stay written.
    /// </summary>
    private static bool write_swyx_userinfo(string callingmodule, int swyxuserid, string swyxusername, string swyxpassword)
    {
        bool success = true;
        try
        {
            // encrypt the password
            byte[] passwordbytes = Encoding.UTF8.GetBytes(swyxpassword);
            // Uses sql_entropy with machine scope, matching the Unprotect call in
            // get_swyxuserinfo. The bytes can only be decrypted on this machine.
            passwordbytes = ProtectedData.Protect(passwordbytes, VGglobal.sql_entropy, DataProtectionScope.LocalMachine);


            string ggc = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection sqlCon = new SqlConnection(ggc))
            {
                sqlCon.Open();
                string queryz;
                queryz = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxuserid'");
                int anz = 0;
                using (SqlCommand cmSel = new SqlCommand(queryz, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, queryz, 344, 4);
                    anz = (int)cmSel.ExecuteScalar();
                }

                if (anz == 0)
                {
                    // The id is stored in the text column settingvalue, which is why
                    // get_swyxuserinfo converts it back from a string.
                    queryz = string.Format(@"Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('swyxuserid', '{0}')", swyxuserid);
                }
                else
                {
                    queryz = string.Format(@"update svg_ta_globalsettings set [settingvalue] = '{0}' where  [settingname] = 'swyxuserid'", swyxuserid);
                }


                using (SqlCommand cmdz = new SqlCommand(queryz, sqlCon))
                {
                    cmdz.ExecuteNonQuery();
                }


                queryz = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxusername'");
                using (SqlCommand cmSel = new SqlCommand(queryz, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, queryz, 344, 4);
                    anz = (int)cmSel.ExecuteScalar();
                }
                if (anz == 0)
                {
                    queryz = @"Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('swyxusername', @parname)";
                }
                else
                {
                    queryz = @"update svg_ta_globalsettings set [settingvalue] = @parname where  [settingname] = 'swyxusername'";
                }

                using (SqlCommand cmdz = new SqlCommand(queryz, sqlCon))
                {
                    // A null name is stored as DBNull, because AddWithValue cannot infer a type
                    // from a null reference.
                    cmdz.Parameters.AddWithValue("@parname", (object)swyxusername ?? DBNull.Value);
                    cmdz.ExecuteNonQuery();
                }


                queryz = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxpassword'");
                using (SqlCommand cmSel = new SqlCommand(queryz, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, queryz, 344, 4);
                    anz = (int)cmSel.ExecuteScalar();
                }

                if (anz == 0)
                {
                    queryz = string.Format(@"Insert into svg_ta_globalsettings ([settingname], [settingbinvalue]) values ('swyxpassword', @parpw)");
                }
                else
                {
                    queryz = string.Format(@"update svg_ta_globalsettings set [settingbinvalue] = @parpw where  [settingname] = 'swyxpassword'");
                }

                using (SqlCommand cmdz = new SqlCommand(queryz, sqlCon))
                {
                    cmdz.CommandType = CommandType.Text;
                    // The byte array is bound as binary data for the settingbinvalue column.
                    cmdz.Parameters.AddWithValue("@parpw", passwordbytes);
                    cmdz.ExecuteNonQuery();
                }
            }
        }


        catch (Exception e)
        {
            string errormessage = string.Format("Error in setting in svg_ta_globalsettings swyxuser {0}", e.Message);
            global_log_to_file(callingmodule, errormessage, 443, 0);
            success = false;
        }
        return success;
    }

    /// <summary>
    /// Reads the stored service account. It returns false without logging or changing the ref
    /// values when any of the three rows is missing. After decrypting, it returns true with all
    /// three ref values set. Exceptions, such as a failed decryption or a non-numeric id, are
    /// logged and give false.
    /// </summary>
    public static bool get_swyxuserinfo(string callingmodule, ref int swyxuserid, ref string swyxusername, ref string swyxpassword)
    {
        bool success = true;
        int anz;
        try
        {
            string ggc = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection sqlCon = new SqlConnection(ggc))
            {
                sqlCon.Open();
                string query;

                query = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxuserid'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, query, 344, 4);
                    anz = (int)cmdz.ExecuteScalar();
                }
                // All three rows are checked before any is read, so a partly written account
                // yields false instead of partial output.
                if (anz == 0)
                {
                    return false;
                }
                
                query = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxusername'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, query, 344, 4);
                    anz = (int)cmdz.ExecuteScalar();
                }
                if (anz == 0)
                {
                    return false;
                }

                query = string.Format("select count(*) from svg_ta_globalsettings where settingname = 'swyxpassword'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, query, 344, 4);
                    anz = (int)cmdz.ExecuteScalar();
                }

                if (anz == 0)
                {
                    return false;
                }

                query = string.Format("select settingvalue from svg_ta_globalsettings where settingname = 'swyxuserid'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    // The text settingvalue is converted to int. A stored value such as "42" gives
                    // 42, and non-numeric text throws into the catch.
                    swyxuserid = Convert.ToInt32((string)cmdz.ExecuteScalar());
                }

                query = string.Format("select settingvalue from svg_ta_globalsettings where settingname = 'swyxusername'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    VGglobal.global_log_to_file(callingmodule, query, 344, 4);
                    swyxusername = (string)cmdz.ExecuteScalar();
                }
                // Get the password

                byte[] passwordbytes;
                query = string.Format("select settingbinvalue from svg_ta_globalsettings where settingname = 'swyxpassword'");
                using (SqlCommand cmdz = new SqlCommand(query, sqlCon))
                {
                    // The binary column is cast straight to byte[] and then unprotected with the
                    // same entropy and scope as write_swyx_userinfo.
                    passwordbytes = (byte[])cmdz.ExecuteScalar();
                }

                // Decrypt the password
                passwordbytes = ProtectedData.Unprotect(passwordbytes, VGglobal.sql_entropy, DataProtectionScope.LocalMachine);
                swyxpassword = Encoding.UTF8.GetString(passwordbytes);

                global_log_to_file(callingmodule, string.Format("get_swyxuserinfo id {0} name {1} password {2}", swyxuserid, swyxusername, "****"), 4299, 4);
                success = true;


            }
        }


        catch (Exception e)
        {
            string errormessage = string.Format("Error in getting swyxinfo from  svg_ta_globalsettings {0}.", e.Message);
            global_log_to_file(callingmodule, errormessage, 443, 0);
            success = false;
        }
        return success;
    }


    /// <summary>
    /// Sets licensesysteminfo to 1, then logs in to the REST API with the stored service account
    /// and fetches the tenant license info. When the server type is CloudLicensed, it sets
    /// licensesysteminfo to 2 and copies the amounts for the two known feature ids. Any failure,
    /// such as a rejected login, bad JSON or no stored account, is logged and leaves the value 1
    /// with the counts untouched.
    /// </summary>
    private static void do_mrr_sdc_check(string callingmodule, ref bool enhanced, ref int licensenumberstandard, ref int licensenumberenhanced, ref int licensesysteminfo)
    {
        int userid = -1;
        Licenseinfo sdc = new Licenseinfo();
        string swyxuser = string.Empty;
        string swyxpass = string.Empty;

        licensesysteminfo = 1;                         // assume onprem server
        try
        {
            // The result is ignored. With no stored account, swyxuser and swyxpass stay empty and
            // are posted that way, which normally makes the login fail into the catch.
            get_swyxuserinfo(callingmodule, ref userid, ref swyxuser, ref swyxpass);

            var jsonSerializer = new JavaScriptSerializer();
            // The host comes from get_registry_swyxadmin, called with "wallboard" as the module,
            // so that registry call logs under the wallboard trace settings.
            string myurl = string.Format(@"https://{0}:9201/ippbx/api/v1.0/login", get_registry_swyxadmin("wallboard"));

            VGglobal.global_log_to_file(callingmodule, string.Format(@"do_mrr_sdc_check with {0}", myurl), 772, 4);


            var httpWebRequest = (HttpWebRequest)WebRequest.Create(myurl);
            httpWebRequest.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                return true;
            };
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = jsonSerializer.Serialize(new
               {
                   Username = swyxuser,
                   Password = swyxpass
               });

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }

            // GetResponse throws a WebException for error status codes, so a rejected login goes
            // straight to the catch.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            string result;
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                result = streamReader.ReadToEnd();
                // Populates Licenseinfo from the login JSON. AccessToken stays null if the
                // response has no such member.
                sdc = new JavaScriptSerializer().Deserialize<Licenseinfo>(result);
            }

            VGglobal.global_log_to_file(callingmodule, string.Format("Response is {0} and json = {1}", httpResponse.StatusCode, result), 773, 4);


            // we retrieved an admin token?

            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {

                // we use the token to get the info on licenses

                var httpWebRequest2 = (HttpWebRequest)WebRequest.Create(@"https://127.0.0.1:9201/ippbx/api/v1.0/tenants/1/license/info");
                httpWebRequest2.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return true;
                };
                httpWebRequest2.ContentType = "application/json";
                httpWebRequest2.Method = "GET";

                // The token from the login is sent as a bearer header. This license request always
                // goes to the loopback address on port 9201, whatever host the login used.
                httpWebRequest2.Headers.Add(string.Format("Authorization: bearer {0}", sdc.AccessToken));

                var httpResponse2 = (HttpWebResponse)httpWebRequest2.GetResponse();
                using (var streamReader = new StreamReader(httpResponse2.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                    VGglobal.global_log_to_file(callingmodule, result, 1001, 4);
                }

                // The JavaScriptSerializer parses the object into Dictionary<string, object>, so
                // foo is indexed by member name. A missing ServerType key throws and is logged by
                // the catch.
                dynamic foo = jsonSerializer.Deserialize<object>(result);
                string servertype = foo["ServerType"];
                VGglobal.global_log_to_file(callingmodule, string.Format("Environment = {0}", servertype), 200, 4);

                // Any other server type leaves licensesysteminfo at 1, so get_licenses_glob goes
                // on to its per-user feature checks.
                if (servertype == "CloudLicensed")
                {
                    licensesysteminfo = 2;
                    foreach (dynamic license in foo["TenantFeatureLicenses"])
                    {
                        // Each license entry is a dictionary; FeatureId and Amount are picked out
                        // by key. A non-numeric Amount leaves amount at 0.
                        var lics = license as Dictionary<string, object>;

                        string featureid = "";
                        int amount = 0;

                        foreach (var lic in lics)
                        {
                            if (lic.Key == "FeatureId")
                            {
                                featureid = Convert.ToString(lic.Value);
                            }

                            if (lic.Key == "Amount")
                            {

                                try
                                {
                                    amount = Convert.ToInt32(lic.Value);
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        // Only the two feature ids compared here change the counts, each with a
                        // case-insensitive comparison. Entries with other ids leave both counts
                        // unchanged.
                        if (string.Compare(featureid, "f8e55657-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            licensenumberstandard = amount;
                        }
                        if (string.Compare(featureid, "f8e55658-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            licensenumberenhanced = amount;
                        }

                        // enhanced is recomputed after every entry from the counts so far, so the
                        // final value reflects all entries. For example, enhanced 4 and standard 0
                        // give true, while enhanced 4 and standard 2 give false.
                        if (licensenumberenhanced > 0 && licensenumberstandard <= 0)
                        {
                            enhanced = true;
                        }
                        else
                        {
                            enhanced = false;
                        }
                    }
                    VGglobal.global_log_to_file(callingmodule, string.Format("Cloudlicensed enhanced {0} normal {1} enhanced status {2}", licensenumberenhanced, licensenumberstandard, enhanced), 208, 4);


                }

            }

        }

        catch (Exception hubb)
        {
            // Logged at level 0, so a failed check is always written, unless the trace level is
            // configured below 0.
            VGglobal.global_log_to_file(callingmodule, string.Format("Error in do_mrr_sdc_check {0} ", hubb.Message), 502, 0);
        }

    }


    /// <summary>
    /// Checks a user's credentials by posting them to the REST login endpoint on the configured
    /// server. It returns true only for a 200 or 202 response. Rejected credentials raise a
    /// WebException from GetResponse, which is logged and gives false, as does any network failure.
    /// </summary>
    public static bool check_swyx_userlogin(string callingmodule, string username, string password)
    {
        bool login_ok = false;

        try
        {
            var jsonSerializer = new JavaScriptSerializer();
            string myurl = string.Format(@"https://{0}:9201/ippbx/api/v1.0/login", get_registry_swyxadmin(callingmodule));

            VGglobal.global_log_to_file(callingmodule, string.Format(@"check_swyx_userlogin with {0}", myurl), 772, 4);


            var httpWebRequest = (HttpWebRequest)WebRequest.Create(myurl);
            httpWebRequest.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                // Only server certificates without any SSL policy error are accepted. A name
                // mismatch or an untrusted chain fails the request, which leads to false.
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = jsonSerializer.Serialize(new
                {
                    Username = username,
                    Password = password
                });

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                var result = streamReader.ReadToEnd();
                VGglobal.global_log_to_file(callingmodule, string.Format("Response is {0}", httpResponse.StatusCode), 773, 4);

                // we retrieved an admin token?

                if (httpResponse.StatusCode == HttpStatusCode.OK || httpResponse.StatusCode == HttpStatusCode.Accepted)
                {
                    // The response body is read but not parsed; the status code alone decides the
                    // result.
                    login_ok = true;
                }

            }


        }
        catch (Exception e)
        {
            // The error is logged at level 0 and login_ok stays false.
            VGglobal.global_log_to_file(callingmodule, string.Format("Error in check_swyx_userlogin: {0}", e.Message), 9773, 0);
        }
        return login_ok;

    }
}
