using System;

namespace Ixvotix.Data.Models;

// One row per applied upgrade script - the current version is the highest Version.
// Version 0 (assumed when the table is empty) means "pre-versioning schema", so the
// first upgrade scripts are numbered 1 and onwards.
public sealed partial class SchemaVersion
{
    /// <summary>
    /// Example: rows 1, 2 and 3 mean version 3; an empty table means 0.
    /// </summary>
    public int Version { get; set; }

    public DateTime AppliedAt { get; set; }
}
