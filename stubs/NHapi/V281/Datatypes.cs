/*
 * Stand-in for the NHapi V2.8.1 data type model (not the real library), written from the HL7 v2.8.1
 * standard. A composite's components are its IType properties in sequence order (Core's reader turns
 * the property names into component names); primitives have none.
 */
using NHapi.Base.Model;

namespace NHapi.Model.V281.Datatype;

/// <summary>
/// These primitives are empty markers; NHapi's primitives take the message in their constructor and
/// hold a string Value, while these hold nothing and serve only to be named as field and component
/// types.
/// </summary>
public sealed class ST : IType;
public sealed class ID : IType;
public sealed class IS : IType;
public sealed class NM : IType;
public sealed class SI : IType;
public sealed class SNM : IType;
public sealed class DT : IType;
public sealed class DTM : IType;
public sealed class TM : IType;
public sealed class TX : IType;
public sealed class FT : IType;
/// <summary>OBX-5: the type named by OBX-2.</summary>
public sealed class Varies : IType;

/// <summary>
/// These composites are plain auto-properties that hold no parsed data; NHapi's composites fill an
/// array of components in their constructor and expose each one through a getter, with no setter.
/// </summary>
public sealed class HD : IType { public IS NamespaceID { get; set; } public ST UniversalID { get; set; } public ID UniversalIDType { get; set; } }
public sealed class MSG : IType { public ID MessageCode { get; set; } public ID TriggerEvent { get; set; } public ID MessageStructure { get; set; } }
public sealed class PT : IType { public ID ProcessingID { get; set; } public ID ProcessingMode { get; set; } }
public sealed class VID : IType { public ID VersionID { get; set; } public CWE InternationalizationCode { get; set; } public CWE InternationalVersionID { get; set; } }
public sealed class EI : IType { public ST EntityIdentifier { get; set; } public IS NamespaceID { get; set; } public ST UniversalID { get; set; } public ID UniversalIDType { get; set; } }
public sealed class EIP : IType { public EI PlacerAssignedIdentifier { get; set; } public EI FillerAssignedIdentifier { get; set; } }
public sealed class DR : IType { public DTM RangeStartDateTime { get; set; } public DTM RangeEndDateTime { get; set; } }
public sealed class CQ : IType { public NM Quantity { get; set; } public CWE Units { get; set; } }
public sealed class MO : IType { public NM Quantity { get; set; } public ID Denomination { get; set; } }
public sealed class FC : IType { public CWE FinancialClassCode { get; set; } public DTM EffectiveDate { get; set; } }
public sealed class DLD : IType { public CWE DischargeToLocation { get; set; } public DTM EffectiveDate { get; set; } }
public sealed class SAD : IType { public ST StreetOrMailingAddress { get; set; } public ST StreetName { get; set; } public ST DwellingNumber { get; set; } }
public sealed class DLN : IType { public ST LicenseNumber { get; set; } public CWE IssuingStateProvinceCountry { get; set; } public DT ExpirationDate { get; set; } }
public sealed class OG : IType { public ST OriginalSubIdentifier { get; set; } public NM Group { get; set; } public NM Sequence { get; set; } public ST Identifier { get; set; } }
public sealed class JCC : IType { public CWE JobCode { get; set; } public CWE JobClass { get; set; } public TX JobDescriptionText { get; set; } }
public sealed class AUI : IType { public ST AuthorizationNumber { get; set; } public DT Date { get; set; } public ST Source { get; set; } }
public sealed class MOC : IType { public MO MonetaryAmount { get; set; } public CWE ChargeCode { get; set; } }
public sealed class RI : IType { public CWE RepeatPattern { get; set; } public ST ExplicitTimeInterval { get; set; } }
public sealed class PRL : IType { public CWE ParentObservationIdentifier { get; set; } public ST ParentObservationSubIdentifier { get; set; } public TX ParentObservationValueDescriptor { get; set; } }
public sealed class MOP : IType { public ID MoneyOrPercentageIndicator { get; set; } public NM MoneyOrPercentageQuantity { get; set; } public ID MonetaryDenomination { get; set; } }
public sealed class RMC : IType { public CWE RoomType { get; set; } public CWE AmountType { get; set; } public NM CoverageAmount { get; set; } public MOP MoneyOrPercentage { get; set; } }
public sealed class PTA : IType { public CWE PolicyType { get; set; } public CWE AmountClass { get; set; } public NM MoneyOrPercentageQuantity { get; set; } public MOP MoneyOrPercentage { get; set; } }
public sealed class DDI : IType { public NM DelayDays { get; set; } public MO MonetaryAmount { get; set; } public NM NumberOfDays { get; set; } }
public sealed class ELD : IType { public ST SegmentID { get; set; } public NM SegmentSequence { get; set; } public NM FieldPosition { get; set; } public CWE CodeIdentifyingError { get; set; } }

public sealed class CP : IType
{
    public MO Price { get; set; } public ID PriceType { get; set; } public NM FromValue { get; set; } public NM ToValue { get; set; }
    public CWE RangeUnits { get; set; } public ID RangeType { get; set; }
}

public sealed class ERL : IType
{
    public ST SegmentID { get; set; } public NM SegmentSequence { get; set; } public NM FieldPosition { get; set; }
    public NM FieldRepetition { get; set; } public NM ComponentNumber { get; set; } public NM SubComponentNumber { get; set; }
}

public sealed class CWE : IType
{
    public ST Identifier { get; set; } public ST Text { get; set; } public ID NameOfCodingSystem { get; set; }
    public ST AlternateIdentifier { get; set; } public ST AlternateText { get; set; } public ID NameOfAlternateCodingSystem { get; set; }
    public ST CodingSystemVersionID { get; set; } public ST AlternateCodingSystemVersionID { get; set; } public ST OriginalText { get; set; }
    public ST SecondAlternateIdentifier { get; set; } public ST SecondAlternateText { get; set; } public ID NameOfSecondAlternateCodingSystem { get; set; }
    public ST SecondAlternateCodingSystemVersionID { get; set; } public ST CodingSystemOID { get; set; } public ST ValueSetOID { get; set; }
    public DTM ValueSetVersionID { get; set; } public ST AlternateCodingSystemOID { get; set; } public ST AlternateValueSetOID { get; set; }
    public DTM AlternateValueSetVersionID { get; set; } public ST SecondAlternateCodingSystemOID { get; set; }
    public ST SecondAlternateValueSetOID { get; set; } public DTM SecondAlternateValueSetVersionID { get; set; }
}

public sealed class CNE : IType
{
    public ST Identifier { get; set; } public ST Text { get; set; } public ID NameOfCodingSystem { get; set; }
    public ST AlternateIdentifier { get; set; } public ST AlternateText { get; set; } public ID NameOfAlternateCodingSystem { get; set; }
    public ST CodingSystemVersionID { get; set; } public ST AlternateCodingSystemVersionID { get; set; } public ST OriginalText { get; set; }
    public ST SecondAlternateIdentifier { get; set; } public ST SecondAlternateText { get; set; } public ID NameOfSecondAlternateCodingSystem { get; set; }
    public ST SecondAlternateCodingSystemVersionID { get; set; } public ST CodingSystemOID { get; set; } public ST ValueSetOID { get; set; }
    public DTM ValueSetVersionID { get; set; } public ST AlternateCodingSystemOID { get; set; } public ST AlternateValueSetOID { get; set; }
    public DTM AlternateValueSetVersionID { get; set; } public ST SecondAlternateCodingSystemOID { get; set; }
    public ST SecondAlternateValueSetOID { get; set; } public DTM SecondAlternateValueSetVersionID { get; set; }
}

public sealed class CX : IType
{
    public ST IDNumber { get; set; } public ST IdentifierCheckDigit { get; set; } public ID CheckDigitScheme { get; set; }
    public HD AssigningAuthority { get; set; } public ID IdentifierTypeCode { get; set; } public HD AssigningFacility { get; set; }
    public DT EffectiveDate { get; set; } public DT ExpirationDate { get; set; } public CWE AssigningJurisdiction { get; set; }
    public CWE AssigningAgencyOrDepartment { get; set; } public ST SecurityCheck { get; set; } public ID SecurityCheckScheme { get; set; }
}

public sealed class FN : IType
{
    public ST Surname { get; set; } public ST OwnSurnamePrefix { get; set; } public ST OwnSurname { get; set; }
    public ST SurnamePrefixFromPartnerSpouse { get; set; } public ST SurnameFromPartnerSpouse { get; set; }
}

public sealed class XPN : IType
{
    public FN FamilyName { get; set; } public ST GivenName { get; set; } public ST SecondAndFurtherGivenNamesOrInitialsThereof { get; set; }
    public ST Suffix { get; set; } public ST Prefix { get; set; } public IS Degree { get; set; } public ID NameTypeCode { get; set; }
    public ID NameRepresentationCode { get; set; } public CWE NameContext { get; set; } public DR NameValidityRange { get; set; }
    public ID NameAssemblyOrder { get; set; } public DTM EffectiveDate { get; set; } public DTM ExpirationDate { get; set; }
    public ST ProfessionalSuffix { get; set; } public ST CalledBy { get; set; }
}

public sealed class XCN : IType
{
    public ST PersonIdentifier { get; set; } public FN FamilyName { get; set; } public ST GivenName { get; set; }
    public ST SecondAndFurtherGivenNamesOrInitialsThereof { get; set; } public ST Suffix { get; set; } public ST Prefix { get; set; }
    public IS Degree { get; set; } public CWE SourceTable { get; set; } public HD AssigningAuthority { get; set; }
    public ID NameTypeCode { get; set; } public ST IdentifierCheckDigit { get; set; } public ID CheckDigitScheme { get; set; }
    public ID IdentifierTypeCode { get; set; } public HD AssigningFacility { get; set; } public ID NameRepresentationCode { get; set; }
    public CWE NameContext { get; set; } public DR NameValidityRange { get; set; } public ID NameAssemblyOrder { get; set; }
    public DTM EffectiveDate { get; set; } public DTM ExpirationDate { get; set; } public ST ProfessionalSuffix { get; set; }
    public CWE AssigningJurisdiction { get; set; } public CWE AssigningAgencyOrDepartment { get; set; } public ST SecurityCheck { get; set; }
    public ID SecurityCheckScheme { get; set; }
}

public sealed class CNN : IType
{
    public ST IDNumber { get; set; } public ST FamilyName { get; set; } public ST GivenName { get; set; }
    public ST SecondAndFurtherGivenNamesOrInitialsThereof { get; set; } public ST Suffix { get; set; } public ST Prefix { get; set; }
    public IS Degree { get; set; } public IS SourceTable { get; set; } public IS AssigningAuthorityNamespaceID { get; set; }
    public ST AssigningAuthorityUniversalID { get; set; } public ID AssigningAuthorityUniversalIDType { get; set; }
}

public sealed class XON : IType
{
    public ST OrganizationName { get; set; } public CWE OrganizationNameTypeCode { get; set; } public NM IDNumber { get; set; }
    public NM IdentifierCheckDigit { get; set; } public ID CheckDigitScheme { get; set; } public HD AssigningAuthority { get; set; }
    public ID IdentifierTypeCode { get; set; } public HD AssigningFacility { get; set; } public ID NameRepresentationCode { get; set; }
    public ST OrganizationIdentifier { get; set; }
}

public sealed class XAD : IType
{
    public SAD StreetAddress { get; set; } public ST OtherDesignation { get; set; } public ST City { get; set; }
    public ST StateOrProvince { get; set; } public ST ZipOrPostalCode { get; set; } public ID Country { get; set; }
    public ID AddressType { get; set; } public ST OtherGeographicDesignation { get; set; } public CWE CountyParishCode { get; set; }
    public CWE CensusTract { get; set; } public ID AddressRepresentationCode { get; set; } public DR AddressValidityRange { get; set; }
    public DTM EffectiveDate { get; set; } public DTM ExpirationDate { get; set; } public CWE ExpirationReason { get; set; }
    public ID TemporaryIndicator { get; set; } public ID BadAddressIndicator { get; set; } public ID AddressUsage { get; set; }
    public ST Addressee { get; set; } public ST Comment { get; set; } public NM PreferenceOrder { get; set; }
    public CWE ProtectionCode { get; set; } public EI AddressIdentifier { get; set; }
}

public sealed class AD : IType
{
    public ST StreetAddress { get; set; } public ST OtherDesignation { get; set; } public ST City { get; set; }
    public ST StateOrProvince { get; set; } public ST ZipOrPostalCode { get; set; } public ID Country { get; set; }
    public ID AddressType { get; set; } public ST OtherGeographicDesignation { get; set; }
}

public sealed class XTN : IType
{
    public ST TelephoneNumber { get; set; } public ID TelecommunicationUseCode { get; set; } public ID TelecommunicationEquipmentType { get; set; }
    public ST CommunicationAddress { get; set; } public SNM CountryCode { get; set; } public SNM AreaCityCode { get; set; }
    public SNM LocalNumber { get; set; } public SNM Extension { get; set; } public ST AnyText { get; set; }
    public ST ExtensionPrefix { get; set; } public ST SpeedDialCode { get; set; } public ST UnformattedTelephoneNumber { get; set; }
    public DTM EffectiveStartDate { get; set; } public DTM ExpirationDate { get; set; } public CWE ExpirationReason { get; set; }
    public CWE ProtectionCode { get; set; } public EI SharedTelecommunicationIdentifier { get; set; } public NM PreferenceOrder { get; set; }
}

public sealed class PL : IType
{
    public HD PointOfCare { get; set; } public HD Room { get; set; } public HD Bed { get; set; } public HD Facility { get; set; }
    public IS LocationStatus { get; set; } public IS PersonLocationType { get; set; } public HD Building { get; set; } public HD Floor { get; set; }
    public ST LocationDescription { get; set; } public EI ComprehensiveLocationIdentifier { get; set; }
    public HD AssigningAuthorityForLocation { get; set; }
}

public sealed class NDL : IType
{
    public CNN Name { get; set; } public DTM StartDateTime { get; set; } public DTM EndDateTime { get; set; } public HD PointOfCare { get; set; }
    public HD Room { get; set; } public HD Bed { get; set; } public HD Facility { get; set; } public IS LocationStatus { get; set; }
    public IS PatientLocationType { get; set; } public HD Building { get; set; } public HD Floor { get; set; }
}

public sealed class LA1 : IType
{
    public HD PointOfCare { get; set; } public HD Room { get; set; } public HD Bed { get; set; } public HD Facility { get; set; }
    public IS LocationStatus { get; set; } public IS PatientLocationType { get; set; } public HD Building { get; set; } public HD Floor { get; set; }
    public AD Address { get; set; }
}

public sealed class LA2 : IType
{
    public HD PointOfCare { get; set; } public HD Room { get; set; } public HD Bed { get; set; } public HD Facility { get; set; }
    public IS LocationStatus { get; set; } public IS PatientLocationType { get; set; } public HD Building { get; set; } public HD Floor { get; set; }
    public ST StreetAddress { get; set; } public ST OtherDesignation { get; set; } public ST City { get; set; } public ST StateOrProvince { get; set; }
    public ST ZipOrPostalCode { get; set; } public ID Country { get; set; } public ID AddressType { get; set; }
    public ST OtherGeographicDesignation { get; set; }
}

public sealed class OSD : IType
{
    public ID SequenceResultsFlag { get; set; } public ST PlacerOrderNumberEntityIdentifier { get; set; }
    public IS PlacerOrderNumberNamespaceID { get; set; } public ST FillerOrderNumberEntityIdentifier { get; set; }
    public IS FillerOrderNumberNamespaceID { get; set; } public ST SequenceConditionValue { get; set; } public NM MaximumNumberOfRepeats { get; set; }
    public ST PlacerOrderNumberUniversalID { get; set; } public ID PlacerOrderNumberUniversalIDType { get; set; }
    public ST FillerOrderNumberUniversalID { get; set; } public ID FillerOrderNumberUniversalIDType { get; set; }
}

public sealed class TQ : IType
{
    public CQ Quantity { get; set; } public RI Interval { get; set; } public ST Duration { get; set; } public DTM StartDateTime { get; set; }
    public DTM EndDateTime { get; set; } public ST Priority { get; set; } public ST Condition { get; set; } public TX Text { get; set; }
    public ID Conjunction { get; set; } public OSD OrderSequencing { get; set; } public CWE OccurrenceDuration { get; set; }
    public NM TotalOccurrences { get; set; }
}

public sealed class SPS : IType
{
    public CWE SpecimenSourceNameOrCode { get; set; } public CWE Additives { get; set; } public TX SpecimenCollectionMethod { get; set; }
    public CWE BodySite { get; set; } public CWE SiteModifier { get; set; } public CWE CollectionMethodModifierCode { get; set; }
    public CWE SpecimenRole { get; set; }
}
