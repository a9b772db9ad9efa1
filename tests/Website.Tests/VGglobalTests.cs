/*
 * Tests of trace logging, registry lookups, feature-profile ids and licence counts. Each test
 * changes registry values or the PBX data copy after TestBase's reset, then checks VGglobal's
 * results and, where secrets are involved, the test's own log file.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class LoggingTests : TestBase
{
    [Fact]
    public void LogLineReachesTracingFileAtOrBelowItsLevelOnly()
    {
        // At trace level 2, a line at level 2 must be written and a line at level 3 must not. The
        // position argument is expected to appear as "from position 11".
        SetTracing(Module, 2);
        global_log_to_file(Module, "at the level", 11, 2);
        global_log_to_file(Module, "above the level", 12, 3);

        string log = File.ReadAllText(LogFile);
        Assert.Contains("at the level from position 11", log);
        Assert.DoesNotContain("above the level", log);
    }
}

public class RegistryTests : TestBase
{
    [Fact]
    public void PbxAddressComesFromCurrentUserBeforeMachineAndIsLocalhostWithoutEither()
    {
        using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(VisualGroupsKey))
        using (RegistryKey user = Registry.CurrentUser.CreateSubKey(VisualGroupsKey))
        {
            machine.SetValue("swyxserver", "pbx-of-machine");
            // With only the machine value set, that value is used.
            Assert.Equal("pbx-of-machine", get_registry_swyxadmin(Module));

            user.SetValue("swyxserver", "pbx-of-user");
            Assert.Equal("pbx-of-user", get_swyxserver_registry_cu(Module));
            // A current-user value is expected to win over the machine value.
            Assert.Equal("pbx-of-user", get_registry_swyxadmin(Module));

            user.DeleteValue("swyxserver");
            machine.DeleteValue("swyxserver");
            // With neither value present, localhost is expected.
            Assert.Equal("localhost", get_registry_swyxadmin(Module));
        }
    }

    [Fact]
    public void ConnectionStringComesFromProtectedSqlPasswordBeforeQueueGeneralCon()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VisualGroupsKey))
        {
            key.SetValue("datasource", "dbhost");
            key.SetValue("database", "visualgroups");
            key.SetValue("sqluser", "vguser");
            // The surrounding spaces are expected to be trimmed. The password is expected in
            // single quotes with its inner quote doubled: " it's secret " becomes 'it''s secret'.
            key.SetValue("sqlpassword", Protect(" it's secret "));
            key.SetValue("queuegeneralcon", "Data Source=other;");
        }

        // The stored sqlpassword is expected to take priority over queuegeneralcon, even though
        // queuegeneralcon is set.
        Assert.Equal("Data Source=dbhost;Initial Catalog=visualgroups;User Id=vguser;Password='it''s secret';", get_registry_generalconnectionstring(Module));
        // The decrypted password must not reach the log.
        Assert.DoesNotContain("secret", File.ReadAllText(LogFile));
    }

    [Fact]
    public void ConnectionStringComesFromQueueGeneralConWithoutSqlPassword()
    {
        const string queuegeneralcon = "Data Source=dbhost;Initial Catalog=visualgroups;User Id=vguser;Password=hidden;";
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VisualGroupsKey))
        {
            // Removes the sqlpassword written by the constructor. The other values are then
            // expected to be ignored and queuegeneralcon returned unchanged.
            key.DeleteValue("sqlpassword");
            key.SetValue("datasource", "other");
            key.SetValue("database", "other");
            key.SetValue("sqluser", "other");
            key.SetValue("queuegeneralcon", queuegeneralcon);
        }

        Assert.Equal(queuegeneralcon, get_registry_generalconnectionstring(Module));
        string log = File.ReadAllText(LogFile);
        // The logged connection string is expected to show its password masked as eight asterisks.
        Assert.Contains("Password=********", log);
        Assert.DoesNotContain("hidden", log);
    }
}

public class FeatureProfileTests : TestBase
{
    [Fact]
    public void FeatureProfileIdsAreFoundByName()
    {
        int queue = 0, reporting = 0, deactivated = 0;
        string error = string.Empty;
        // A new LibManager has the first AuthenticationMode value, not Current, so the stub's Load
        // makes no name and password check here.
        using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
        {
            // A result of 0 is expected. The ids come from the profile names in the shipped
            // pbx.json.
            Assert.Equal(0, GetSmartGroupFeatureProfileIDs_static(Module, libManager, ref queue, ref reporting, ref deactivated, ref error));
        }

        Assert.Equal(2, queue);
        Assert.Equal(3, reporting);
        Assert.Equal(4, deactivated);
    }
}

public class LicenceTests : TestBase
{
    /// <summary>
    /// Edits the LicenseSummary totals, which the stub returns from GetTotalLicenseSummary14.
    /// </summary>
    private static void SetLicenceTotals(int enhanced, int standard)
    {
        ChangePbxData(data =>
        {
            Dictionary<string, object> totals = (Dictionary<string, object>)data["LicenseSummary"];
            totals["EffectiveTotalSwyxPlusVisualGroupsEnhanced"] = enhanced;
            totals["EffectiveTotalSwyxPlusVisualGroupsStandard"] = standard;
        });
    }

    [Fact]
    public void UnlicensedPbxGivesQuestionZeroUnlimitedEnhanced()
    {
        bool enhanced = false;
        int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = -1;
        // On the shipped data, question 0 is expected to give 999999 enhanced licences and licence
        // system 1.
        get_licenses_glob(Module, 0, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);

        Assert.Equal(999999, licensenumberenhanced);
        Assert.Equal(1, licensesystem);
    }

    [Fact]
    public void LicenceTotalsGiveTheEnhancedOrTheStandardCount()
    {
        bool enhanced = false;
        int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = -1;
        SetLicenceTotals(5, 3);
        get_licenses_glob(Module, 1, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);
        // With totals 5 enhanced and 3 standard, the expected result is enhanced, with 8 (5 + 3)
        // enhanced licences and 0 standard.
        Assert.Equal(new object[] { true, 8, 0, 0 }, new object[] { enhanced, licensenumberenhanced, licensenumberstandard, licensesystem });

        SetLicenceTotals(0, 4);
        // The refs still hold the first call's results, so the expected values also show that they
        // are overwritten. With no enhanced total, the 4 standard licences are expected as
        // standard.
        get_licenses_glob(Module, 1, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);
        Assert.Equal(new object[] { false, 0, 4, 0 }, new object[] { enhanced, licensenumberenhanced, licensenumberstandard, licensesystem });
    }

    [Fact]
    public void QuestionThreeCountsTheEnhancedAndTheStandardUsersAndAStandardUserMakesItStandard()
    {
        ChangePbxData(data =>
        {
            data["LicensedFeatures"] = new[] { "f8e5565a-4c00-11d3-80bc-00105a653379", "f8e55659-4c00-11d3-80bc-00105a653379" };
            AddPbxUser(data, 10, 3);
            AddPbxUser(data, 11, 3);
            // Users 10 and 11 are on profile 3 and user 12 is on profile 2. Question 3 is expected
            // to count 2 enhanced users and 1 standard user. The one standard user is expected to
            // make the result not enhanced, with licence system 1.
            AddPbxUser(data, 12, 2);
        });

        bool enhanced = false;
        int licensenumberenhanced = 0, licensenumberstandard = 0, licensesystem = -1;
        get_licenses_glob(Module, 3, 0, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);

        Assert.Equal(new object[] { false, 2, 1, 1 }, new object[] { enhanced, licensenumberenhanced, licensenumberstandard, licensesystem });
    }
}
