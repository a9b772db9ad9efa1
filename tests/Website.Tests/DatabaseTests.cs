/*
 * Tests of the licence user and of question 1 of get_licenses_glob. Each starts from TestBase's
 * fresh copy of the PBX data, the installer's registry values and empty svg_ta_globalsettings and
 * svg_ta_users tables. The tests check results against what lands in the PBX data file and in the
 * database.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class LicenceUserTests : TestBase
{
    [Fact]
    public void LicenceUserIsCreatedOnceAndItsCredentialsAreReadBack()
    {
        SignIn("Administrator", "swyx-admin");
        int userid = 0;
        Assert.True(create_swyxuser_and_swyxpassword(Module, ref userid));

        Dictionary<string, object> user = PbxUsers().Single(u => (string)u["Name"] == "VG_License_user");
        // The new entry's UserID must equal the id returned through ref userid. Its feature
        // profile must be 3, the id FeatureProfileTests expects for the reporting profile, and its
        // admin profile must be 2.
        Assert.Equal(new object[] { userid, 3, 2 }, new[] { user["UserID"], user["FeatureProfileID"], user["AdminProfileID"] });
        int swyxuserid = 0;
        string swyxusername = null, swyxpassword = null;
        Assert.True(get_swyxuserinfo(Module, ref swyxuserid, ref swyxusername, ref swyxpassword));
        // The password read back must equal the IpPbxPasswordDecrypted written into the data file
        // when the user was added.
        Assert.Equal(new object[] { userid, "VG_License_user", user["IpPbxPasswordDecrypted"] }, new object[] { swyxuserid, swyxusername, swyxpassword });

        // The user now exists, so a second call is expected to return false. In the stub, Update
        // skips a name the PBX already holds, compared without regard to case.
        Assert.False(create_swyxuser_and_swyxpassword(Module, ref userid));
    }

    [Fact]
    public void WrongAdministratorPasswordCreatesNoUser()
    {
        SignIn("Administrator", "wrong");
        int userid = 0;
        // With a wrong administrator password, the call is expected to return false and leave no
        // VG_License_user entry in the data file.
        Assert.False(create_swyxuser_and_swyxpassword(Module, ref userid));
        Assert.DoesNotContain(PbxUsers(), u => (string)u["Name"] == "VG_License_user");
    }

    [Fact]
    public void StoredCredentialsAreNotReadWhereASettingIsMissing()
    {
        // Only the id and name rows are inserted and no password row, so get_swyxuserinfo is
        // expected to return false.
        Sql("insert into svg_ta_globalsettings (settingname, settingvalue) values ('swyxuserid', '5')");
        Sql("insert into svg_ta_globalsettings (settingname, settingvalue) values ('swyxusername', 'VG_License_user')");
        int swyxuserid = 0;
        string swyxusername = null, swyxpassword = null;
        Assert.False(get_swyxuserinfo(Module, ref swyxuserid, ref swyxusername, ref swyxpassword));
    }

    [Fact]
    public void QuestionOneCountsTheFeaturesOfTheUsersPbxUser()
    {
        ChangePbxData(data =>
        {
            data["LicensedFeatures"] = new[] { "f8e5565a-4c00-11d3-80bc-00105a653379", "f8e55659-4c00-11d3-80bc-00105a653379" };
            AddPbxUser(data, 10, 2);
            AddPbxUser(data, 11, 3);
        });
        // Maps VisualGroups user 7 to PBX user 11, whose feature profile is 3. PBX user 10 on
        // profile 2 is not mapped, and the test expects only user 11 to count for question 1 with
        // userid 7.
        Sql("insert into svg_ta_users (userid, swyxuserid) values (7, 11)");

        bool enhanced = false;
        int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = -1;
        get_licenses_glob(Module, 1, 7, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);

        Assert.Equal(new object[] { true, 1, 0, 1 }, new object[] { enhanced, licensenumberenhanced, licensenumberstandard, licensesystem });
    }
}
