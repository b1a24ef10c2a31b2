namespace HL7Insight.Data.Entities;

/// <summary>The scope a regression suite / run belongs to.</summary>
public enum RegressionScope
{
    /// <summary>Scratch data, excluded from every baseline and RI suite; retention-swept.</summary>
    Sandbox,

    /// <summary>The deliberate shared set.</summary>
    Workspace,
}
