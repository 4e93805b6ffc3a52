using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
	public async Task<WorkspaceAction> CreateFaceNamingAsync(ClaimsPrincipal principal, long tenant, FaceNaming input, CancellationToken ct)
	{
		var name = input.Name?.Trim();
		var invalid = new WorkspaceAction("Invalid", null);
		if ((input.Cluster is null == input.FaceId is null) || input.PersonId is null == string.IsNullOrEmpty(name) || name?.Length > 50)
			return invalid;

		await using var db = await dbContextFactory.CreateDbContextAsync(ct);
		var access = await AccessForAsync(db, principal, tenant, ct);
		if (access is not { Item2.Create: true })
			return new WorkspaceAction("Forbidden", null);

		var matched = await db.MediaItemFace
			.Where(x => x.IdTenant == tenant &&
				x.IdPerson == null &&
				(input.Cluster != null
					? x.Cluster == input.Cluster
					: x.Id == input.FaceId))
			.ToListAsync(ct);
		if (matched.Count == 0)
			return invalid;
		Person person;
		if (input.PersonId is { } existing)
		{
			var current = await db.Person.SingleOrDefaultAsync(x => x.Id == existing && x.IdTenant == tenant, ct);
			if (current is null)
				return invalid;
			person = current;
		}
		else
		{
			var taken = await IxvotixText.WhereIgnoreCase(db.Person, db.Provider, x => x.IdTenant == tenant && x.Name == name).AnyAsync(ct);
			if (taken)
				return new WorkspaceAction("NameExists", null);
			var mean = MeanVector(matched.Select(x => x.Vector));
			if (mean is null)
				return new WorkspaceAction("NoFaceVector", null);
			person = new Person
			{
				IdTenant = tenant,
				Name = name!,
				DisplayName = name!,
				FaceVector = mean
			};
			db.Person.Add(person);
			await db.SaveChangesAsync(ct);
		}
		var linked = await db.PersonMediaItem
			.Where(x => x.IdTenant == tenant && x.IdPerson == person.Id)
			.Select(x => x.IdMediaItem)
			.ToListAsync(ct);
		foreach (var face in matched)
		{
			face.IdPerson = person.Id;
			face.Cluster = null;
			if (!linked.Contains(face.IdMediaItem))
			{
				db.PersonMediaItem.Add(new PersonMediaItem { IdTenant = tenant, IdMediaItem = face.IdMediaItem, IdPerson = person.Id });
				linked.Add(face.IdMediaItem);
			}
		}
		await db.SaveChangesAsync(ct);
		return new WorkspaceAction("FacesNamed", person.Id);
	}
}
