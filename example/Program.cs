// Example: VGglobal as the VisualGroups site uses it. It does its host's part only: it writes the registry values that
// the installer writes for this machine (the PBX at localhost, the database on the SQL Server stand-in of stubs/run),
// signs the administrator in to an ASP.NET session as the site does, then calls the jobs in their order of use.
// Run as root under stubs/run: Example.exe ADMINISTRATOR PASSWORD USER PASSWORD
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Microsoft.Win32;

public class Example : VGglobal
{
    private const string Module = "example";

    public static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: Example.exe ADMINISTRATOR PASSWORD USER PASSWORD");
            return 2;
        }

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Swyx\VisualGroups"))
        {
            key.SetValue("swyxserver", "localhost");
            key.SetValue("datasource", "localhost");
            key.SetValue("database", "visualgroups");
            key.SetValue("sqluser", Environment.GetEnvironmentVariable("VG_SQL_USER"));
            byte[] sqlpassword = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("VG_SQL_PASSWORD"));
            key.SetValue("sqlpassword", ProtectedData.Protect(sqlpassword, sql_entropy, DataProtectionScope.LocalMachine));
        }
        string logfile = Path.Combine(Environment.GetEnvironmentVariable("VG_STUB_DIR"), "example.log");
        foreach (string module in new[] { Module, "admin", "wallboard" })
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(string.Format(@"Software\Swyx\VisualGroups\{0}\CurrentVersion\Tracing", module)))
            {
                key.SetValue("logfile", logfile);
                key.SetValue(module, "4");
            }
        }

        // The site's sign-in keeps the administrator in the session; ASP.NET's hosting gives the app domain its paths.
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(Console.Out));
        SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("example", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        context.Session["username"] = args[0];
        context.Session["password"] = args[1];
        HttpContext.Current = context;

        int userid = 0;
        Console.WriteLine("licence user created: {0} (id {1})", create_swyxuser_and_swyxpassword(Module, ref userid), userid);
        int swyxuserid = 0;
        string swyxusername = string.Empty, swyxpassword = string.Empty;
        bool stored = get_swyxuserinfo(Module, ref swyxuserid, ref swyxusername, ref swyxpassword);
        Console.WriteLine("licence user stored: {0} (id {1}, name {2})", stored, swyxuserid, swyxusername);
        Console.WriteLine("login of {0}: {1}", args[2], check_swyx_userlogin(Module, args[2], args[3]));
        for (int question = 0; question <= 3; question++)
        {
            bool enhanced = false;
            int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = 0;
            get_licenses_glob(Module, question, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);
            Console.WriteLine("licences, question {0}: enhanced {1}, enhanced licences {2}, standard licences {3}, licence system {4}",
                question, enhanced, licensenumberenhanced, licensenumberstandard, licensesystem);
        }
        Console.WriteLine("log: {0}", logfile);
        return 0;
    }
}
