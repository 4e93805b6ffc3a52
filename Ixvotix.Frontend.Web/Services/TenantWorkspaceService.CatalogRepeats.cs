/*
 * Serves a tenant's catalog screens: a paged list of media items linked to one catalog entry,
 * deletion of a catalog entry, a paged list of rule sets, and one rule set loaded for editing.
 * Each method opens its own context from dbContextFactory, disposes it in a finally block, and
 * checks the caller's tenant membership before any read. Listings pass their query through
 * CatalogQuery.Apply, which yields null for a rejected query or a filtered query plus page limit;
 * the total is counted before ordering and paging. Deletion writes no catalog rows itself: after
 * reference and lock checks it queues a serialized PatchDocument as a PATCH_TENANT execution
 * request.
 */
using System.Security.Claims;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Read model and tenant actions for the signed-in member. Single-tenant actions bind
/// the tenant route value to a membership before read or queue work.
/// </summary>
internal sealed partial class TenantWorkspaceService
{

    /// <summary>
    /// Returns null when the principal has no membership in the tenant, Unknown for a kind outside
    /// TagKinds, and Invalid when CatalogQuery.Apply rejects the query; otherwise a page plus the
    /// unpaged total.
    /// </summary>
    public async Task<CatalogPage<MediaItemThumb>?> LinkedMediaItemsAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, ListQuery query, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            if (!TagKinds.Contains(kind))
            {
                return CatalogPage<MediaItemThumb>.Unknown;
            }

            var source = MediaItemsForLink(store, tenant, kind, id);

            var filtered = CatalogQuery.Apply(source, x => x.Name, x => x.Event, x => x.Location,
                x => x.Latitude, x => x.Longitude, x => x.CreationDate, query);
            if (filtered is null)
            {
                return CatalogPage<MediaItemThumb>.Invalid;
            }

            var (filter, limit) = filtered.Value;
            var total = await filter.CountAsync(ct);
            // A missing or negative Skip becomes 0, so Skip = -5 starts at the first item.
            var skip = Math.Max(0, query.Skip ?? 0);
            // ScanDir and Device links show each item's scan directory as its label; any other
            // kind shows the device id instead.
            var thumb = kind is "ScanDir" or "Device" ? ThumbKind.Identified : ThumbKind.Person;
            // Newest first, with Id breaking ties so paging stays stable when creation dates
            // match. Person ids are read only for images with at least one face, sorted, and
            // capped at MaxPersons + 1, so a count above MaxPersons can still be detected. The
            // thumbnail key joins mediaThumbVersion with the id in invariant culture, e.g. the
            // prefix followed by "42".
            var items = await filter
                .OrderByDescending(x => x.CreationDate).ThenBy(x => x.Id)
                .Skip(skip).Take(limit)
                .Select(x => new MediaItemThumb(
                    x.Id,
                    x.MediaType,
                    x.Name ?? (x.MediaType == "Image" ? "image" : "video"),
                    thumb == ThumbKind.Identified ? x.ScannedFromDir : x.IdDevice,
                    x.HasThumbnail,
                    x.HasThumbnail ? mediaThumbVersion + x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                    thumb,
                    x.Width,
                    x.Height,
                    x.Duration,
                    x.MediaType == "Image" && x.FaceCount > 0
                        ? x.Persons.Select(p => p.IdPerson)
                            .OrderBy(p => p).Take(MediaItemDetail.MaxPersons + 1)
                        : null))
                .ToListAsync(ct);
            // The header flag is set only when Headers reports true and the member is an admin.
            return CatalogPage<MediaItemThumb>.WithItems(
                items, total, limit, await Headers(store, tenant, ct) && access.Value.Item2.Admin);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns Forbidden without a user or without write access, NotFound for an unknown entry or
    /// unsupported kind, and Conflict while references or a pending tenant patch remain; Accepted
    /// only means the delete was queued.
    /// </summary>
    public async Task<WorkspaceAction> DeleteCatalogEntryAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, bool rebase, CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null)
        {
            return WorkspaceAction.Error(ActionStatus.Forbidden);
        }

        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessAsync(store, tenant, user.Value, ct);
            if (!access.Write)
            {
                return WorkspaceAction.Error(ActionStatus.Forbidden);
            }

            PatchOperation[]? operations;
            if (kind == "Event")
            {
                if (!await store.Event.AnyAsync(x => x.IdTenant == tenant && x.Id == id, ct))
                {
                    return WorkspaceAction.Error(ActionStatus.NotFound);
                }

                // An event still used by any media item in the tenant is refused rather than
                // unlinked.
                if (await store.MediaItem.AsNoTracking().AnyAsync(x => x.IdTenant == tenant && x.IdEvent == id, ct))
                {
                    return new WorkspaceAction(ActionStatus.Conflict,
                    Message: "Event is linked from media items.");
            }
                operations = [PatchOperation.Delete("event", id)];
            }
            else
            {
                // Each listed table is counted for references to this id in this tenant, and the
                // first table with a count above zero is named in the Conflict message.
                string[] sql;
                switch (kind)
                {
                    case "Tag" or "Attribute":
                        sql = ["media_item_tag", "media_item_attribute", "catalog_rule"];
                        break;
                    case "Device":
                        sql = ["media_item", "device_model_catalog"];
                        break;
                    default:
                        return WorkspaceAction.Error(ActionStatus.NotFound);
                }

                foreach (var table in sql)
                {
                    if (await CatalogSql.CountAsync(store.Database, table, tenant, id, ct) > 0)
                    {
                        return new WorkspaceAction(ActionStatus.Conflict,
                        Message: $"{kind} is linked from {table}.");
                }
                }

                // Tags and attributes pass their relation tables to ReferencedDeleteAsync together
                // with rebase; any non-null result ends the call as it is, while Device has no
                // relation list and skips this step.
                var relations = kind switch
                {
                    "Tag" => "entry_rule_to_tag,media_item_tag,rule_set_element_to_tag",
                    "Attribute" => "media_item_attribute,rule_set_element_to_attribute",
                    _ => null,
                };
                if (relations is not null && await ReferencedDeleteAsync(
                    store, tenant, kind, id, relations.Split(','), rebase, ct) is { } referenced)
                {
                    return referenced;
                }

                var table2 = kind switch
                {
                    "Device" => "device_model_catalog",
                    "Attribute" => "attribute",
                    _ => "tag",
                };
                // The table name comes only from the fixed switch above, while id and tenant go in
                // as parameters; FOR UPDATE locks the row, and zero rows means the entry is absent
                // from this tenant.
                if ((await store.Database.SqlQueryRaw<long>(
                    $"SELECT id AS Value FROM {table2} WHERE id={{0}} AND id_tenant={{1}} FOR UPDATE", id, tenant)
                    .ToListAsync(ct)).Count == 0)
                {
                    return WorkspaceAction.Error(ActionStatus.NotFound);
                }
                operations = [PatchOperation.Delete(kind, id)];
            }

            // Pending PATCH_TENANT rows in status NEU are locked first and then checked, so a new
            // delete is refused while another patch for the tenant still waits.
            await store.Database.ExecuteSqlAsync(
                $"SELECT id FROM execution_request WHERE id_tenant={tenant} AND execution_type='PATCH_TENANT' AND status='NEU' FOR UPDATE", ct);
            if (await store.ExecutionRequest.AnyAsync(
                x => x.IdTenant == tenant && x.ExecutionType == "PATCH_TENANT" && x.Status == "NEU", ct))
            {
                return WorkspaceAction.Error(ActionStatus.Conflict);
            }

            // The timestamp is UTC in round-trip "O" format; the table list and the operations
            // built above travel inside the document.
            var document = new PatchDocument(4, "catalog-delete", DateTime.UtcNow.ToString("O"),
            new PatchBase(tenant), user.Value, [],
                ["tag", "attribute", "device", "event", "media_item_tag", "media_item_attribute",
                 "catalog_rule", "device_model_catalog", "media_item", "event_log"],
                operations);
            // Queues the serialized document under the acting user; the delete itself happens when
            // the request is processed.
            await AddRequestAsync(store, tenant, user.Value, "PATCH_TENANT",
            document.Serialize(), ct);
            return WorkspaceAction.Accepted();
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns null without membership and Invalid for a rejected query.
    /// </summary>
    public async Task<CatalogPage<RuleSetItem>?> RuleSetsAsync(
        ClaimsPrincipal principal, long tenant, ListQuery query, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            var source = store.RuleSet.Where(x => x.IdTenant == tenant);
            // Rule sets filter on Name and on a status text derived from State, where "EN" reads
            // Active and anything else Disabled; the remaining filter fields are not offered.
            var filtered = CatalogQuery.Apply(
                source, x => x.Name, x => x.State == "EN" ? "Active" : "Disabled",
                null, null, null, null, null, query);
            if (filtered is null)
            {
                return CatalogPage<RuleSetItem>.Invalid;
            }

            var (filter, limit) = filtered.Value;
            var total = await filter.CountAsync(ct);
            var skip = Math.Max(0, query.Skip ?? 0);
            // Active sets come first, then each group is sorted by name.
            var items = await filter
                .OrderBy(x => x.State == "EN" ? 0 : 1).ThenBy(x => x.Name)
                .Skip(skip).Take(limit)
                .Select(x => new RuleSetItem(x.Id, x.Name, x.State == "EN"))
                .ToListAsync(ct);
            return CatalogPage<RuleSetItem>.WithItems(items, total, limit, await Headers(store, tenant, ct) && access.Value.Item2.Admin);
        }
        finally { await store.DisposeAsync(); }
    }

    /// <summary>
    /// Only admins get editor data; anyone else gets null.
    /// </summary>
    public async Task<RuleSetEditorData?> RuleSetAsync(
        ClaimsPrincipal principal, long tenant, long? id, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is not { Item2.Admin: true })
            {
                return null;
            }

            // A null id means a new rule set and counts as existing; an id not found in this
            // tenant returns the empty editor still carrying the device options.
            var exists = id is null || await store.RuleSet.AnyAsync(x => x.Id == id && x.IdTenant == tenant, ct);
            var devices = await store.DevicesAsync(ct);
            return exists ? new RuleSetEditorData(id, store.RuleSetEditorData(tenant, id, ct), devices) : RuleSetEditorData.Empty with { Options = devices };
        }
        finally { await store.DisposeAsync(); }
    }
}
