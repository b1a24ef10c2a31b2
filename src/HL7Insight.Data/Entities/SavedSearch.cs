/*
 * Persists a named search expression together with its creation time.
 */
using System;

namespace HL7Insight.Data.Entities;

public class SavedSearch
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public required string Expression { get; set; }
    public DateTime CreatedAt { get; set; }
}
