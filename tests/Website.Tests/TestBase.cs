/*
 * Shared setup for every test class. It derives from VGglobal so that tests call its members
 * directly. Parallel runs are switched off because all tests share one registry key, one PBX data
 * file and one database. xUnit builds a new instance for each test, so the constructor resets all
 * three before every test. Each instance gets its own log file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from the shipped PBX data and the registry values that the installer writes, with tracing on.
public abstract class TestBase : VGglobal
{
    /// <summary>
    /// Module name passed to every VGglobal call; it also names one of the tracing keys.
    /// </summary>
    protected const string Module = "test";
    protected const string VisualGroupsKey = @"SOFTWARE\Swyx\VisualGroups";
    /// <summary>
    /// A new Guid for each instance gives each test its own log file, so log assertions see only
    /// that test's lines.
    /// </summary>
    protected readonly string LogFile = Path.Combine(Environment.GetEnvironmentVariable("VG_STUB_DIR"), string.Format("test-{0}.log", Guid.NewGuid()));
    /// <summary>
    /// The same variable that the stub LibManager reads for its data path, so the stub works on
    /// this copy.
    /// </summary>
    protected static readonly string PbxData = Environment.GetEnvironmentVariable("VG_PBX_DATA");

    protected TestBase()
    {
        // Overwrites the copy with the shipped pbx.json, undoing any change an earlier test made.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx.json"), PbxData, true);
        // Passing false means a key that does not exist throws nothing. This also clears
        // current-user values that RegistryTests sets.
        Registry.CurrentUser.DeleteSubKeyTree(VisualGroupsKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(VisualGroupsKey, false);
        foreach (string module in new[] { Module, "admin", "wallboard" })
        {
            // Level 4 for all three modules, all logging to this test's file.
            SetTracing(module, 4);
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VisualGroupsKey))
        {
            key.SetValue("swyxserver", "localhost");
            key.SetValue("datasource", "localhost");
            key.SetValue("database", "visualgroups");
            key.SetValue("sqluser", Environment.GetEnvironmentVariable("VG_SQL_USER"));
            // Encrypted with sql_entropy at machine scope, the same way the example program stores
            // it.
            key.SetValue("sqlpassword", Protect(Environment.GetEnvironmentVariable("VG_SQL_PASSWORD")));
        }
        // Empties both tables so rows from an earlier test cannot change a result.
        Sql("delete from svg_ta_globalsettings");
        Sql("delete from svg_ta_users");
    }

    // Runs a statement on the VisualGroups database.
    protected static void Sql(string statement)
    {
        // The connection string comes from the registry values the constructor wrote, so this
        // works only after that setup.
        using (SqlConnection connection = new SqlConnection(get_registry_generalconnectionstring(Module)))
        using (SqlCommand command = new SqlCommand(statement, connection))
        {
            connection.Open();
            command.ExecuteNonQuery();
        }
    }

    // Puts an administrator's name and password into the ASP.NET session, as the site's sign-in does, in an app domain
    // that holds the site's paths as ASP.NET's hosting sets them (System.Web's configuration reads them).
    protected static void SignIn(string username, string password)
    {
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        // The response writes to a StringWriter, so nothing reaches the console. Setting
        // HttpContext.Current makes the session visible to code on this thread.
        HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        context.Session["username"] = username;
        context.Session["password"] = password;
        HttpContext.Current = context;
    }

    protected void SetTracing(string module, int level)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(string.Format(@"Software\Swyx\VisualGroups\{0}\CurrentVersion\Tracing", module)))
        {
            key.SetValue("logfile", LogFile);
            // The level is stored as a string, for example "4".
            key.SetValue(module, level.ToString());
        }
    }

    protected static byte[] Protect(string sqlpassword)
    {
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(sqlpassword), sql_entropy, DataProtectionScope.LocalMachine);
    }

    // Changes the test's own copy of the PBX data.
    protected static void ChangePbxData(Action<Dictionary<string, object>> change)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Round-trips through untyped dictionaries, so keys the stub's typed PbxData lacks, such
        // as ServerType or TenantFeatureLicenses, survive the rewrite.
        Dictionary<string, object> data = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(PbxData));
        change(data);
        File.WriteAllText(PbxData, serializer.Serialize(data));
    }

    protected static List<Dictionary<string, object>> PbxUsers()
    {
        Dictionary<string, object> data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PbxData));
        return ((IEnumerable)data["Users"]).Cast<Dictionary<string, object>>().ToList();
    }

    protected static void AddPbxUser(Dictionary<string, object> data, int userId, int featureProfileId)
    {
        // JavaScriptSerializer returns JSON arrays as object[], so a new list is built to append
        // to. The added user has only an id, a name and a feature profile. For example,
        // AddPbxUser(data, 10, 2) adds user10 on profile 2, and its other fields get default
        // values when the stub reads it.
        data["Users"] = new List<object>(((IEnumerable)data["Users"]).Cast<object>())
        {
            new Dictionary<string, object> { { "UserID", userId }, { "Name", "user" + userId }, { "FeatureProfileID", featureProfileId } }
        };
    }
}
