/*
 * Keeps the Data Protection key ring as XML rows in the database, creating a new context from the
 * factory on each call. Each stored element is added as a new row and is not updated afterwards.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Persists the Data Protection key ring in the shared MySQL database.</summary>
internal sealed class DatabaseKeyRepository : IXmlRepository
{
    private readonly IDbContextFactory<IxvotixDbContext> contexts;

    public DatabaseKeyRepository(IDbContextFactory<IxvotixDbContext> contexts)
    {
        this.contexts = contexts;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        using var db = this.contexts.CreateDbContext();
        // The query ends at ToList, so XElement.Parse runs in memory rather than in SQL. A row
        // whose Xml is not well-formed makes Parse throw, which fails the whole read.
        return [.. db.DataProtectionKey
            .AsNoTracking()
            .OrderBy(x => x.Id)
            .Select(x => x.Xml)
            .ToList()
            .Select(xml => XElement.Parse(xml))];
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var db = this.contexts.CreateDbContext();
        db.DataProtectionKey.Add(new DataProtectionKey
        {
            FriendlyName = friendlyName,
            Xml = element.ToString(SaveOptions.DisableFormatting),
            CreationDate = DateTime.UtcNow,
        });
        _ = db.SaveChanges();
    }
}
