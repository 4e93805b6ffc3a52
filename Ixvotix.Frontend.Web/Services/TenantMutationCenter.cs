/*
 * Queues a request to learn a person for a tenant, either by referencing an existing person id or
 * by giving a new name. After the create-permission check, both paths store a small JSON body
 * through AddRequestAsync as LearnPerson and return Saved. Otherwise the result is Forbidden,
 * Invalid or a conflict message.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> LearnPersonAsync(
        ClaimsPrincipal principal,
        long tenant,
        PersonLearn learn,
        CancellationToken ct = default)
    {
        await using var ixvotix = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(ixvotix, principal, tenant, ct);
        // A null access result, or one without Create, fails this pattern, so the caller is
        // refused before any lookup.
        if (access is not (_, { Create: true }))
            return new("Forbidden");
        // With an explicit id the name fields are ignored, and the person must belong to this
        // tenant.
        if (learn.PersonId is { } exactPersonId)
        {
            var exists = await ixvotix.Person.AnyAsync(
                x => x.IdTenant == tenant && x.Id == exactPersonId,
                ct);
            if (!exists)
                return new("Invalid");
            var exactBody = JsonSerializer.Serialize(new { personId = exactPersonId });
            var exactSaved = await AddRequestAsync(
                ixvotix,
                tenant,
                access.Value.Item1,
                "LearnPerson",
                exactBody,
                ct);
            return new("Saved", exactSaved);
        }
        var name = learn.Name?.Trim() ?? "";
        // A blank display name falls back to the trimmed name: " ann " with no display name gives
        // "ann" for both.
        var display = string.IsNullOrWhiteSpace(learn.DisplayName)
            ? name
            : learn.DisplayName.Trim();
        // Checked after trimming: the name must be 1 to 50 characters and the display name at most
        // 200.
        if (name.Length is > 50 or 0 || display.Length > 200)
            return new("Invalid");
        var personConflict = await LearnProblemAsync(
            ixvotix,
            tenant,
            name,
            ct);
        // Any non-null text from LearnProblemAsync becomes the action's result.
        if (personConflict is not null)
            return new(personConflict);
        var body = JsonSerializer.Serialize(
            new { name, displayName = display });
        var saved = await AddRequestAsync(
            ixvotix,
            tenant,
            access.Value.Item1,
            "LearnPerson",
            body,
            ct);
        return new("Saved", saved);
    }
}
