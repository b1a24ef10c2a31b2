/*
 * Stores named regression suites, each owning a list of cases that pair an input message with an
 * expected expression and keep the latest run's outcome.
 */
using System;
using System.Collections.Generic;

namespace HL7Insight.Data.Entities;

public class RegressionSuite
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<RegressionCase> Cases { get; set; } = new();
}

public class RegressionCase
{
    public long Id { get; set; }
    public long SuiteId { get; set; }
    public required string Name { get; set; }
    public required string InputMessage { get; set; }
    public required string ExpectedExpression { get; set; }
    // null until a run has happened.
    public bool? LastResult { get; set; }
    public DateTime? LastRunAt { get; set; }
}
