namespace HL7Insight.Core.Regression;

/// <summary>Whether a test case is applicable to the message and whether it holds.</summary>
public enum CaseOutcome
{
	NotApplicable = 0,
	Passed = 1,
	Failed = 2
}

/// <summary>The roll-up for one message over several cases.</summary>
public enum MessageVerdict
{
	NotApplicable = 0,
	Passed = 1,
	Failed = 2
}
