/*
 * Renders the Problems page and the ScheduleEditor with bUnit over a proxy client, so each test
 * decides what every client method returns from its name and arguments. Context sets up bUnit with
 * loose JS interop and registers the client as a singleton. The first test checks that two clicks
 * on load-more during a pending load add one page, and that select-all skips one item. The second
 * checks that switching tenants clears an engine chosen under the previous tenant.
 */
using System.Reflection;
using Bunit;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Pages;
using Ixvotix.Frontend.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvotix.Tests;

// Page logic that the API routes do not reach, rendered with bUnit over a client whose answers each test gives.
public class ComponentTests
{
    /// <summary>An IIxvotixClient that answers every call through <see cref="Answer"/>.</summary>
    public class Client : DispatchProxy
    {
        public Func<string, object?[], object?> Answer { get; set; } = (_, _) => null;

        /// <summary>
        /// Every interface call lands here and goes to Answer with the method name and arguments,
        /// so overloads sharing a name are not told apart.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => Answer(method!.Name, args!);

        public static IIxvotixClient Create(Func<string, object?[], object?> answer)
        {
            // DispatchProxy.Create returns a Client instance that implements the interface, which
            // is why the cast to Client can set its answer function.
            var client = DispatchProxy.Create<IIxvotixClient, Client>();
            ((Client)client).Answer = answer;
            return client;
        }
    }

    private static BunitContext Context(IIxvotixClient client)
    {
        var context = new BunitContext();
        // Loose mode returns default values for JS calls the components make, instead of failing
        // on calls that were not set up.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton(client);
        return context;
    }

    /// <summary>
    /// Only item 1 has the last flag true; select-all later selects 69 of 70 cards and leaves that
    /// item out.
    /// </summary>
    private static ProblemMediaItem Item(long id) => new(id, $"{id}.jpg", DateTime.UtcNow, "", ["Blurry"], null, id == 1);

    [Fact]
    public async Task ProblemsLoadMoreOnceAndSelectAllAroundADeletingItem()
    {
        var more = new TaskCompletionSource<ProblemPage?>();
        // The first load (second argument 0) returns 60 of 70 items; every later load waits on
        // more, so both clicks happen while that load is pending.
        await using var context = Context(Client.Create((name, args) => name switch
        {
            "LoadProblemsAsync" when (int)args[1]! == 0 => Task.FromResult<ProblemPage?>(
                new(true, true, 70, [.. Enumerable.Range(1, 60).Select(x => Item(x))])),
            "LoadProblemsAsync" => more.Task,
            _ => null,
        }));
        var page = context.Render<Problems>(p => p.AddCascadingValue(new Appearance()).AddCascadingValue("SelectedTenant", (long?)1));

        var first = page.Find(".problem-grid ~ .dashboard-actions button").ClickAsync(new());
        var second = page.Find(".problem-grid ~ .dashboard-actions button").ClickAsync(new());
        // Completing the pending load after both clicks yields 70 cards, not 80, so the second
        // click did not load again.
        more.SetResult(new(true, true, 70, [.. Enumerable.Range(61, 10).Select(x => Item(x))]));
        await Task.WhenAll(first, second);
        Assert.Equal(70, page.FindAll(".problem-card").Count);

        page.Find(".problem-select-all input").Change(true);
        Assert.Equal(69, page.FindAll(".problem-card.selected").Count);
        page.Find(".problem-select-all input").Change(false);
        Assert.Empty(page.FindAll(".problem-card.selected"));
    }

    [Fact]
    public void ANewScheduleOfAnotherTenantIsNotPinnedToThePreviousTenantsEngine()
    {
        ScheduleInput? saved = null;
        Task<WorkspaceAction> Save(ScheduleInput input)
        {
            saved = input;
            return Task.FromResult(new WorkspaceAction("Saved"));
        }

        using var context = Context(Client.Create((name, args) => name switch
        {
            "LoadSchedulesAsync" => Task.FromResult<SchedulePage?>(new([],
                (long)args[0]! == 1 ? [new(1, "alle", true), new(2, "nur-1", true)] : [new(1, "alle", true)])),
            "SaveScheduleAsync" => Save((ScheduleInput)args[2]!),
            _ => null,
        }));
        var editor = context.Render<ScheduleEditor>(p => p.Add(x => x.Tenant, 1).AddCascadingValue(new Appearance()));

        // Engine 2 is picked under tenant 1, then the editor is rendered again for tenant 2 and
        // submitted.
        editor.Find("select:has(option[value='2'])").Change("2");
        editor.Render(p => p.Add(x => x.Tenant, 2));
        editor.Find("form").Submit();

        // The saved input has no engine, so engine 2 from tenant 1 was not carried over.
        Assert.Null(saved!.EngineId);
    }
}
