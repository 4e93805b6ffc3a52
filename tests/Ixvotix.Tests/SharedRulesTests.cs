/*
 * Unit tests of shared front-end rules, run without a server. WorkspaceNavigation derives its
 * flags from the role and tenant given by Set or Update and raises Changed on each call.
 * StorageAdapters picks visible fields by profile and current values, and StorageConfiguration
 * checks setups and splits secrets from settings. RuleFormat keeps each criterion's value kind
 * through parse, serialize and validation.
 */
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Tests;

public class SharedRulesTests
{
    [Fact]
    public void NavigationFlagsFollowTheSelectedTenantsRole()
    {
        var workspace = new WorkspaceNavigation();
        var changes = 0;
        // Counts Changed events; the four calls below must raise exactly four.
        workspace.Changed += () => changes++;
        TenantOption[] tenants = [new(1, "Familie"), new(2, "Verein")];

        workspace.Set(new(tenants, 1, Role: Roles.TenantAdmin, Version: "1.0"));
        // TenantAdmin on the selected tenant allows managing but gives no platform rights.
        Assert.True(workspace is { SignedIn: true, Selected: 1, CanManage: true, IsIxvotixAdmin: false, CanSeeEngines: false });

        // The dashboard switches the selection to tenant 2 with Viewer, which drops CanManage;
        // Version keeps the value from the previous Set.
        workspace.Update(new DashboardData("Anna", tenants, 2, 0, 0, 0, new(0, 0, 0, 0, 0, 0), [], [], [], [], [], Roles.Viewer));
        Assert.True(workspace is { Selected: 2, CanManage: false, Version: "1.0" });

        // A platform admin with no tenants sees the engines yet cannot manage, since nothing is
        // selected.
        workspace.Set(new([], null, true, Roles.IxvotixAdmin, true));
        Assert.True(workspace is { IsIxvotixAdmin: true, CanSeeEngines: true, CanManage: false });

        // Null signs out and clears the tenants and flags.
        workspace.Update(null);
        Assert.True(workspace is { SignedIn: false, Selected: null, IsIxvotixAdmin: false, Tenants.Count: 0 });
        Assert.Equal(4, changes);
    }

    [Fact]
    public void CatalogShowsTheFieldsOfTheProfileBackendAndChoice()
    {
        var ftp = StorageAdapters.Find("FTP")!;
        var dropbox = StorageAdapters.Find("Dropbox")!;
        var s3 = StorageAdapters.Find("S3")!;
        Dictionary<string, string> none = [];

        // FTP's own profile shows these five fields in this order when no values are set.
        Assert.Equal(["host", "user", "pass", "port", "explicit_tls"], StorageAdapters.Visible(ftp, ftp.Profile, none).Select(x => x.Key));
        // Under the Rclone profile Dropbox shows only a token field, while its native profile also
        // asks for a refresh token.
        Assert.Equal(["token"], StorageAdapters.Visible(dropbox, StorageProfile.Rclone, none).Select(x => x.Key));
        Assert.Contains("refresh_token", StorageAdapters.Visible(dropbox, dropbox.NativeProfile!.Value, none).Select(x => x.Key));
        Assert.Contains("region_name", StorageAdapters.Visible(s3, s3.Profile, none).Select(x => x.Key));
        // Visibility depends on the entered values: with provider "Other", S3 asks for an endpoint
        // URL instead of a region.
        var other = StorageAdapters.Visible(s3, s3.Profile, new Dictionary<string, string> { ["provider"] = "Other" }).Select(x => x.Key).ToList();
        Assert.Contains("endpoint_url", other);
        Assert.DoesNotContain("region_name", other);

        // Under Rclone an exclusive area is required for an output but not for a source.
        Assert.True(StorageAdapters.NeedsExclusiveArea(StorageProfile.Rclone, output: true));
        Assert.False(StorageAdapters.NeedsExclusiveArea(StorageProfile.Rclone, output: false));
        Assert.False(StorageAdapters.NeedsPath(StorageProfile.Smb, exclusive: false));
        // Both vocabularies name one profile: the file system's help section and text key.
        var local = StorageAdapters.Find("FileSystem")!.Profile;
        Assert.Equal("dateisystem-und-smb", HelpLinks.StorageSection(local, false));
        // String concatenation uses the profile's name, so the file-system profile is named Local.
        Assert.Equal("StorageHelp_Local", "StorageHelp_" + local);
    }

    [Fact]
    public void CheckNamesTheFirstProblemAndSplitsSecrets()
    {
        SetupSource Smb(string host) => new() { AdapterType = "SMB", Settings = new() { ["Host"] = host, ["Share"] = "fotos", ["Password"] = "geheim", ["Port"] = "445" } };

        // Check returns the result, the problem key and the field key; with only Host given, the
        // first missing required SMB field is Share.
        Assert.Equal((null, "StorageFieldRequired", "StorageField_Share"),
            StorageConfiguration.Check(new SetupSource { AdapterType = "SMB", Settings = new() { ["Host"] = "nas" } }, false));
        // A relative path is rejected as invalid.
        Assert.Equal((null, "StoragePathInvalid", null), StorageConfiguration.Check(new SetupSource { Path = "fotos/eingang" }, false));
        // With the flag set, a MEGA output without an exclusive area reports that area as missing.
        Assert.Equal((null, "StorageFieldRequired", "StorageExclusiveArea"),
            StorageConfiguration.Check(new SetupOutput { AdapterType = "MEGA", Settings = new() { ["user"] = "a", ["pass"] = "b" } }, true));
        var bad = Smb("nas");
        // 70000 is above the highest TCP port, 65535.
        bad.Settings["Port"] = "70000";
        Assert.Equal("StorageFieldInvalid", StorageConfiguration.Check(bad, false).Problem);

        var (first, _, _) = StorageConfiguration.Check(Smb("nas"), false);
        var (second, _, _) = StorageConfiguration.Check(Smb("nas2"), false);
        // Port comes back as the number 445, and Encrypt is set to true although the input never
        // named it.
        Assert.Equal(445, first!.Settings["Port"]);
        Assert.Equal(true, first.Settings["Encrypt"]);
        // The password leaves the settings and moves into Secret.
        Assert.False(first.Settings.ContainsKey("Password"));
        Assert.Equal("geheim", first.Secret!["Password"]);
        // Two sources differing only in host get the same AccessId.
        Assert.Equal(first.AccessId, second!.AccessId);

        var draft = new SetupDraft { Sources = [Smb("nas")], Outputs = [new() { Name = "Archiv", Path = "/srv/a" }, new() { Name = "archiv", Path = "/srv/b" }] };
        // With the flag set, output names are compared ignoring case, so Archiv and archiv clash;
        // without it they pass.
        Assert.Null(StorageConfiguration.Prepare(draft, false).Problem);
        Assert.Equal(new StorageProblem(true, 2, "StorageNameTaken", "OutputName"), StorageConfiguration.Prepare(draft, true).Problem);
    }

    [Fact]
    public void RuleValuesKeepTheirKindThroughParseAndSerialize()
    {
        const string json = """{"Rules":[{"Name":"Urlaub","Criteria":[{"Field":"Event.StartTime","Operator":"gte","Value":"2026-07-01"},{"Field":"Features.FaceCount","Operator":"gte","Value":2},{"Field":"Tags.Name","Operator":"in","Value":["A","B"]},{"Field":"Event.Name","Operator":"exists","Value":true},{"Field":"Tags.ID","Operator":"in","Value":[1,"x"]}],"PathMask":"${YEAR}/${Event.Name}"}]}""";
        var rules = RuleFormat.Parse(json, out var problem)!;

        Assert.Null(problem);
        // Kinds follow the values: a date string, a number, a list of strings, a boolean, and a
        // mixed list kept as raw JSON.
        Assert.Equal([RuleValueKind.Date, RuleValueKind.Number, RuleValueKind.List, RuleValueKind.Boolean, RuleValueKind.Json],
            rules[0].Criteria.Select(x => x.Kind));
        // Passing the output through JsonNode only normalizes spacing, so the serialized text must
        // match the input exactly.
        Assert.Equal(json, System.Text.Json.Nodes.JsonNode.Parse(RuleFormat.Serialize(rules))!.ToJsonString());

        rules[0].Criteria[1].Text = "zwei";
        // After a non-numeric text is put into the number criterion, validation reports it at
        // index 1.
        Assert.Contains(RuleFormat.Validate(rules), x => x.Key == "NumberInvalid" && x.Criterion == 1);
        Assert.Equal(RuleValueKind.List, RuleFormat.SuggestedKind("Persons.Name", "contains_all"));
    }
}
