/*
 * Nine categories of protected health information used by the de-identification code.
 */
namespace HL7Insight.Core.Deidentification;

public enum PhiCategory
{
    PatientName, Mrn, Dob, Address, Phone, Email, Ssn, AccountNumber, OtherId
}
