/*
 * Integration tests for the tenant workspace service, run against a MariaDB-backed site. Each test
 * builds a fresh Workspace holding one tenant with a writer and a viewer account, two media items,
 * a tag and an output folder. The tests then drive the service with one principal or the other and
 * check the returned codes. Some steps write rows straight through a context to stage state that
 * the service itself does not create, such as persons, problems, runs and jobs. The tests then
 * read that state back through the service or through RequestsAsync.
 */
using System.Security.Claims;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// One tenant on MariaDB: "wera" administers it, "rolf" only views it; two media items, a tag and an output folder.
internal sealed record Workspace(Site Site, TenantWorkspaceService Service, long Tenant, ClaimsPrincipal Writer, ClaimsPrincipal Reader,
    long[] Media, long Tag, long Folder)
{
    /// <summary>
    /// Builds the site, two users and the tenant graph, then signs both users in. The returned
    /// record carries every id the tests need, so no test has to query for them.
    /// </summary>
    public static async Task<Workspace> CreateAsync()
    {
        var site = await Site.CreateAsync(IxvotixDatabaseProvider.MySql);
        long[] users = [await site.UserAsync("wera"), await site.UserAsync("rolf")];
        await using var db = await site.Contexts.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var tenant = new Tenant { Name = "Familie", CreationDate = now };
        db.Tenant.Add(tenant);
        // The tenant is saved on its own first so its generated Id exists. The Config (whose Id is
        // the tenant's Id), the roles, the folder, the tag and the media rows all point at it.
        await db.SaveChangesAsync();
        db.Config.Add(new Config { Id = tenant.Id, TimeZone = "Europe/Berlin" });
        db.TenantRole.Add(new TenantRole { IdUser = users[0], IdTenant = tenant.Id, Role = TenantRole.TenantAdmin, CreationDate = now });
        db.TenantRole.Add(new TenantRole { IdUser = users[1], IdTenant = tenant.Id, Role = TenantRole.Viewer, CreationDate = now });
        var folder = new BaseOutputFolder { IdConfig = tenant.Id, Name = "Ablage", PersistenceAdapterType = "FileSystem", PersistenceAdapterConfig = "{}" };
        var tag = new Tag { IdTenant = tenant.Id, Name = "Urlaub", Color = "#00aa00" };
        // Strand.jpg gets CreationDate now and Berg.jpg one day earlier, from now.AddDays(-i) with
        // i = 0 and 1.
        MediaItem[] media = [.. new[] { "Strand.jpg", "Berg.jpg" }.Select((name, i) => new MediaItem
            { IdTenant = tenant.Id, Name = name, RelativeLocation = name, MediaType = "Image", CreationDate = now.AddDays(-i) })];
        db.AddRange(folder, tag);
        db.MediaItem.AddRange(media);
        await db.SaveChangesAsync();
        // Five dependencies are passed as null!, so these tests only hold while the calls they
        // make do not reach those dependencies.
        var service = new TenantWorkspaceService(site.Contexts, site.Queries, null!, null!, null!, null!, null!,
            new EngineConnection(site.Contexts, NullLogger<EngineConnection>.Instance), site.Protection);
        return new(site, service, tenant.Id, await site.SignInAsync("wera"), await site.SignInAsync("rolf"),
            [.. media.Select(x => x.Id)], tag.Id, folder.Id);
    }

    /// <summary>
    /// Reads this tenant's execution requests in Id order through a separate no-tracking context.
    /// This lets a test see rows the service wrote in its own contexts, without stale tracked
    /// copies.
    /// </summary>
    public async Task<List<ExecutionRequest>> RequestsAsync()
    {
        await using var db = await Site.Contexts.CreateDbContextAsync();
        return await db.ExecutionRequest.AsNoTracking().Where(x => x.IdTenant == Tenant).OrderBy(x => x.Id).ToListAsync();
    }
}

/// <summary>
/// xUnit does not run tests in the same collection in parallel with each other.
/// </summary>
[Collection("Accounts")]
public class WorkspaceTests
{
    [Fact]
    public async Task CatalogEntriesAreSavedAndReadBackUnderTheirRules()
    {
        var w = await Workspace.CreateAsync();
        var start = new DateTime(2026, 7, 1);
        // The first event spans start to start+9 days. The second spans days 5 to 12 and overlaps
        // it on days 5–9, so it is rejected.
        Assert.Equal("Saved", (await w.Service.SaveEventAsync(w.Writer, w.Tenant, null, new("Sommer", "Sommer 2026", start, start.AddDays(9)))).Code);
        Assert.Equal("EventOverlap", (await w.Service.SaveEventAsync(w.Writer, w.Tenant, null, new("Reise", "", start.AddDays(5), start.AddDays(12)))).Code);
        // Only the first event exists, and it is listed by its display name, the second
        // constructor value.
        Assert.Equal("Sommer 2026", Assert.Single((await w.Service.EventsAsync(w.Writer, w.Tenant, new()))!.Items).DisplayName);

        Assert.Equal("Saved", (await w.Service.SaveTagAsync(w.Writer, w.Tenant, null, new("Garten", "draußen", "#123456"))).Code);
        // "urlaub" collides with the seeded "Urlaub", so the name check ignores case. A blank name
        // gives Invalid, and the viewer gets Forbidden.
        Assert.Equal("NameExists", (await w.Service.SaveTagAsync(w.Writer, w.Tenant, null, new("urlaub", "", "#123456"))).Code);
        Assert.Equal("Invalid", (await w.Service.SaveTagAsync(w.Writer, w.Tenant, null, new(" ", "", "#123456"))).Code);
        Assert.Equal("Forbidden", (await w.Service.SaveTagAsync(w.Reader, w.Tenant, null, new("Wald", "", "#123456"))).Code);
        // The viewer may read tags. With two tags stored (Urlaub and Garten), Total is 2, the
        // single returned item is Urlaub, and CanEdit is false for a viewer.
        var page = (await w.Service.TagsAsync(w.Reader, w.Tenant, new(1, 1)))!;
        Assert.Equal((2, "Urlaub", false), (page.Total, Assert.Single(page.Items).Name, page.CanEdit));

        long person;
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            // A person with an empty DisplayName is what PersonsAsync counts as unnamed, giving
            // Unnamed = 1 below.
            var row = new Person { IdTenant = w.Tenant, DisplayName = "" };
            db.Person.Add(row);
            await db.SaveChangesAsync();
            person = row.Id;
        }
        Assert.Equal(1, (await w.Service.PersonsAsync(w.Writer, w.Tenant, new()))!.Unnamed);
        Assert.Equal("Saved", (await w.Service.SavePersonAsync(w.Writer, w.Tenant, person, new("Oma", "Oma Erna"))).Code);
        // The lowercase search "oma" finds the display name "Oma Erna".
        Assert.Equal("Oma Erna", Assert.Single((await w.Service.PersonsAsync(w.Writer, w.Tenant, new(Search: "oma")))!.Items).DisplayName);

        // Rule JSON with exactly one rule, so the listed rule set reports Rules = 1.
        var rules = """{"Rules":[{"Name":"Strand","PathMask":"${YEAR}","Criteria":[{"Field":"MediaItem.Name","Operator":"contains","Value":"Strand"}]}]}""";
        var saved = await w.Service.SaveRuleSetAsync(w.Writer, w.Tenant, null, new("Ferien", true, w.Folder, [w.Tag], rules));
        Assert.Equal("Saved", saved.Code);
        var set = Assert.Single((await w.Service.RuleSetsAsync(w.Writer, w.Tenant, new(), default))!.Items);
        Assert.Equal(("Ferien", 1, "Urlaub"), (set.Name, set.Rules, Assert.Single(set.Tags)));
        // The tag ids passed when saving come back unchanged from RuleSetAsync.
        Assert.Equal([w.Tag], (await w.Service.RuleSetAsync(w.Writer, w.Tenant, saved.Id))!.TagIds);
        Assert.Equal("Forbidden", (await w.Service.SaveRuleSetAsync(w.Reader, w.Tenant, saved.Id, new("Ferien", false, w.Folder, [], rules))).Code);
    }

    [Fact]
    public async Task TaggingAndDeletingCatalogEntries()
    {
        var w = await Workspace.CreateAsync();
        // The action's Id carries the number of newly tagged items: 2 on the first call. Tagging
        // an already tagged item again yields 0, and a negative media id is Invalid.
        Assert.Equal(new WorkspaceAction("Tagged", 2), await w.Service.TagMediaItemsAsync(w.Writer, w.Tenant, new(w.Media, w.Tag)));
        Assert.Equal(0, (await w.Service.TagMediaItemsAsync(w.Writer, w.Tenant, new([w.Media[0]], w.Tag))).Id);
        Assert.Equal("Invalid", (await w.Service.TagMediaItemsAsync(w.Writer, w.Tenant, new([-5], w.Tag))).Code);
        // The viewer can list the media linked to the tag, and both items are now linked to it.
        Assert.Equal(2, (await w.Service.LinkedMediaItemsAsync(w.Reader, w.Tenant, "tags", w.Tag, new()))!.Total);

        // The rule set references the tag, so deleting the tag without the last flag returns InUse
        // and names the rule set.
        await w.Service.SaveRuleSetAsync(w.Writer, w.Tenant, null, new("Ferien", true, w.Folder, [w.Tag], ""));
        var inUse = await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "tags", w.Tag, false);
        Assert.Equal("InUse", inUse.Code);
        Assert.Equal("Ferien", Assert.Single(inUse.Usages!).RuleSet);
        // The viewer is refused a delete whatever the entry id.
        Assert.Equal("Forbidden", (await w.Service.DeleteCatalogEntryAsync(w.Reader, w.Tenant, "rulesets", 1, false)).Code);

        var start = new DateTime(2026, 7, 1);
        var first = (await w.Service.SaveEventAsync(w.Writer, w.Tenant, null, new("A", "A", start, start))).Id!.Value;
        var second = (await w.Service.SaveEventAsync(w.Writer, w.Tenant, null, new("B", "B", start.AddDays(2), start.AddDays(2)))).Id!.Value;
        // A delete with the flag false leaves no execution request. With true, it answers
        // RebaseStarted and queues exactly one Rebase request. Both events end up gone.
        Assert.Equal("Saved", (await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "events", first, false)).Code);
        Assert.Empty(await w.RequestsAsync());
        var rebase = await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "events", second, true);
        Assert.Equal(("RebaseStarted", "Rebase"), (rebase.Code, Assert.Single(await w.RequestsAsync()).ExecutionType));
        Assert.Equal(0, (await w.Service.EventsAsync(w.Writer, w.Tenant, new()))!.Total);

        // A person whose teaching run has finished can be deleted; a pending teach request, by id or by name, blocks it.
        var person = new Person { IdTenant = w.Tenant, Name = "Oma", DisplayName = "Oma" };
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            db.Person.Add(person);
            await db.SaveChangesAsync();
        }
        // A pending LearnPerson request naming "oma" already blocks deletion of the person named
        // "Oma", so the name match ignores case. A request by the person's id blocks it as well.
        var named = await w.Service.CreateAsync(w.Writer, w.Tenant, new("LearnPerson", "oma"));
        Assert.Equal("LearnPending", (await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "persons", person.Id, false)).Code);
        var learn = await w.Service.LearnPersonAsync(w.Writer, w.Tenant, new("", "", person.Id));
        Assert.Equal("LearnPending", (await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "persons", person.Id, false)).Code);
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            // Stages a finished run for the id-based request. The request is marked STARTED and
            // linked to that run, and the name-based request is marked Completed, after which
            // deletion succeeds.
            var run = new Execution { IdTenant = w.Tenant, IdExecutionRequest = learn.Id!.Value, ExecutionType = "LearnPerson", StartTime = DateTime.UtcNow,
                EndTime = DateTime.UtcNow, RecoveryState = "Completed", OwnerToken = "test", RuleSnapshot = "[]" };
            db.Execution.Add(run);
            await db.SaveChangesAsync();
            await db.ExecutionRequest.Where(x => x.Id == learn.Id).ExecuteUpdateAsync(x => x.SetProperty(r => r.Status, "STARTED").SetProperty(r => r.IdExecution, run.Id));
            await db.ExecutionRequest.Where(x => x.Id == named.Id).ExecuteUpdateAsync(x => x.SetProperty(r => r.Status, "Completed"));
        }
        Assert.Equal("Saved", (await w.Service.DeleteCatalogEntryAsync(w.Writer, w.Tenant, "persons", person.Id, false)).Code);
    }

    [Fact]
    public async Task ProblemsAreAcknowledgedAndTheirMediaDeleted()
    {
        var w = await Workspace.CreateAsync();
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            // Problems are stored under the code "unscharf", which the service reports and
            // searches as Blurry.
            db.MediaItemProblem.AddRange(w.Media.Select(x => new MediaItemProblem { IdTenant = w.Tenant, IdMediaItem = x, Code = "unscharf" }));
            await db.SaveChangesAsync();
        }
        var page = (await w.Service.ProblemsAsync(w.Writer, w.Tenant, 0))!;
        Assert.Equal((2, "Blurry"), (page.Total, page.MediaItems[0].Problems.Single()));
        Assert.Equal(2, (await w.Service.SearchAsync(w.Reader, w.Tenant, "problem:blurry", default))!.Total);
        Assert.Equal("Blurry", (await w.Service.MediaItemDetailsAsync(w.Reader, w.Tenant, w.Media[0], default))!.Problems.Single().Code);
        // The viewer may not acknowledge, while the writer may.
        Assert.Equal("Forbidden", (await w.Service.AcknowledgeProblemsAsync(w.Reader, w.Tenant, new([w.Media[0]]))).Code);
        Assert.Equal("Saved", (await w.Service.AcknowledgeProblemsAsync(w.Writer, w.Tenant, new([w.Media[0]]))).Code);

        // The first delete of Media[1] succeeds and queues one DeleteMediaItems request. A repeat
        // answers NotFound.
        Assert.Equal("Saved", (await w.Service.DeleteMediaItemsAsync(w.Writer, w.Tenant, new([w.Media[1]]))).Code);
        Assert.Equal("NotFound", (await w.Service.DeleteMediaItemsAsync(w.Writer, w.Tenant, new([w.Media[1]]))).Code);
        Assert.Equal("DeleteMediaItems", Assert.Single(await w.RequestsAsync()).ExecutionType);
        // The acknowledged Media[0] no longer appears. The deleted Media[1] still does, flagged
        // Deleting, as the only item on page 0, and page 1 is empty.
        var left = Assert.Single((await w.Service.ProblemsAsync(w.Writer, w.Tenant, 0))!.MediaItems);
        Assert.Equal((w.Media[1], true), (left.Id, left.Deleting));
        Assert.Empty((await w.Service.ProblemsAsync(w.Writer, w.Tenant, 1))!.MediaItems);
    }

    [Fact]
    public async Task ExecutionRequestsAreCreatedCancelledAndShownWithTheirRun()
    {
        var w = await Workspace.CreateAsync();
        Assert.Equal("Forbidden", (await w.Service.CreateAsync(w.Reader, w.Tenant, new("Analyze"))).Code);
        // A negative media id makes the request Invalid before anything is stored. The valid
        // Analyze request is then cancelled, and its row reads Cancelled.
        Assert.Equal("Invalid", (await w.Service.CreateAsync(w.Writer, w.Tenant, new("Analyze", MediaItemIds: [-1]))).Code);
        var created = await w.Service.CreateAsync(w.Writer, w.Tenant, new("Analyze", Scope: "Intensive", MediaItemIds: [w.Media[0]]));
        Assert.Equal("Saved", created.Code);
        Assert.Equal("Saved", (await w.Service.CancelAsync(w.Writer, w.Tenant, created.Id!.Value, default)).Code);
        Assert.Equal("Cancelled", Assert.Single(await w.RequestsAsync()).Status);

        var work = await w.Service.CreateAsync(w.Writer, w.Tenant, new("Work"));
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            // Stages a running execution for the Work request, with two jobs that the activity
            // view counts as one done and one failed.
            var run = new Execution { IdTenant = w.Tenant, IdExecutionRequest = work.Id!.Value, ExecutionType = "Work", StartTime = DateTime.UtcNow,
                RecoveryState = "Processing", OwnerToken = "test", RuleSnapshot = "[]" };
            db.Execution.Add(run);
            await db.SaveChangesAsync();
            db.Job.AddRange(new Job { IdTenant = w.Tenant, IdExecution = run.Id, Status = 4, SubjectLocation = "a.jpg", LastChangeTime = DateTime.UtcNow, StartTime = DateTime.UtcNow },
                new Job { IdTenant = w.Tenant, IdExecution = run.Id, Status = 5, SubjectLocation = "b.jpg", LastChangeTime = DateTime.UtcNow, StartTime = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Seen by the viewer, both requests are listed, with neither creating nor cancelling
        // allowed. The run shows Total 2, Done 1, Failed 1, its Processing state, and both jobs.
        var activity = (await w.Service.ActivityAsync(w.Reader, w.Tenant, work.Id, null))!;
        Assert.Equal((2, false, false), (activity.Requests.Count, activity.CanCreate, activity.Requests[0].CanCancel));
        Assert.Equal((2, 1, 1, "Processing", 2), (activity.Run!.Total, activity.Run.Done, activity.Run.Failed, activity.Run.State, activity.Run.Jobs.Count));
    }

    [Fact]
    public async Task StandardSearchFindsByNameAndByTerms()
    {
        var w = await Workspace.CreateAsync();
        // Only Berg.jpg is tagged, so tag:Urlaub matches it alone, while the plain term "strand"
        // matches Strand.jpg by name.
        await w.Service.TagMediaItemsAsync(w.Writer, w.Tenant, new([w.Media[1]], w.Tag));
        var byName = (await w.Service.SearchAsync(w.Reader, w.Tenant, "strand", default))!;
        Assert.Equal(("Ok", "Strand.jpg"), (byName.Code, Assert.Single(byName.Matches).Name));
        Assert.Equal("Berg.jpg", Assert.Single((await w.Service.SearchAsync(w.Reader, w.Tenant, "tag:Urlaub", default))!.Matches).Name);
        // Total stays 2 even with limit:1 in the query. An unknown key such as unbekannt: makes
        // the search Invalid.
        Assert.Equal(2, (await w.Service.SearchAsync(w.Reader, w.Tenant, "typ:Image limit:1", default))!.Total);
        Assert.Equal("Invalid", (await w.Service.SearchAsync(w.Reader, w.Tenant, "unbekannt:x", default))!.Code);

        // Every example of the search guide, German and English, is a query the standard search takes.
        await using var db = await w.Site.Contexts.CreateDbContextAsync();
        // Every German and English SearchExample_ text, apart from the Ai and Semantic ones, must
        // parse in ApplyFilters with no Error.
        Assert.All(TextResourceTests.Texts("Strings.resx").Concat(TextResourceTests.Texts("Strings.en.resx"))
                .Where(x => x.Key.StartsWith("SearchExample_") && x.Key is not ("SearchExample_Ai" or "SearchExample_Semantic")),
            x => Assert.Null(TenantWorkspaceService.ApplyFilters(db, db.MediaItem, x.Value, true).Error));
    }
}
