/*
 * Declares the license tier levels and the named paid features.
 */
namespace HL7Insight.Core.Licensing;

public enum LicenseTier { Free, Trial, Paid }

public enum PaidFeature
{
    Compare, Analytics, SpecDiscovery, Documentation, Regression, Resubmit, Diagnosis, Mllp, Deidentify, Anomalies
}
