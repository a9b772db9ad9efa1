/*
 * Tests of the PBX login check and of licence numbers on a cloud-licensed PBX. Tracing is at level
 * 4 for each test, so any logged token would appear in the test's own log file.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class PbxApiTests : TestBase
{
    [Fact]
    public void UserLoginIsCheckedAgainstThePbx()
    {
        Assert.True(check_swyx_userlogin(Module, "Administrator", "swyx-admin"));
        Assert.False(check_swyx_userlogin(Module, "Administrator", "wrong"));
        // Even at trace level 4, the log must not contain the text AccessToken.
        Assert.DoesNotContain("AccessToken", File.ReadAllText(LogFile));
    }

    [Fact]
    public void UserLoginIsRefusedWhereThePbxCertificateDoesNotNameTheServer()
    {
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + VisualGroupsKey, "swyxserver", "127.0.0.1");
        Assert.False(check_swyx_userlogin(Module, "Administrator", "swyx-admin"));
    }

    [Fact]
    public void CloudLicensedPbxGivesTheTenantLicences()
    {
        SignIn("Administrator", "swyx-admin");
        int userid = 0;
        Assert.True(create_swyxuser_and_swyxpassword(Module, ref userid));
        ChangePbxData(data =>
        {
            data["ServerType"] = "CloudLicensed";
            // The second id is written in upper case, and its amount 6 is still expected as the
            // enhanced count. Ids are therefore expected to match without regard to case: amount 4
            // gives standard 4, and licensesystem is expected to be 2.
            data["TenantFeatureLicenses"] = new[]
            {
                new Dictionary<string, object> { { "FeatureId", "f8e55657-4c00-11d3-80bc-00105a653379" }, { "Amount", 4 } },
                new Dictionary<string, object> { { "FeatureId", "F8E55658-4C00-11D3-80BC-00105A653379" }, { "Amount", 6 } }
            };
        });

        bool enhanced = false;
        int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = -1;
        get_licenses_glob(Module, 2, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);

        Assert.Equal(new object[] { false, 6, 4, 2 }, new object[] { enhanced, licensenumberenhanced, licensenumberstandard, licensesystem });
    }
}
