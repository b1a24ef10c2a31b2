/*
 * Stand-in for the NHapi V2.8.1 segment model (not the real library). Every segment class builds its
 * items from its rows in SegmentDefinitions, written from the HL7 v2.8.1 standard: one row per field,
 * "type optionality repetitions(* = unbounded) length(0 = none) table(- = none) name".
 * The segments are those Core ranks (SegmentOrder.Preferred).
 */
using NHapi.Base.Model;
using NHapi.Base.Parser;

namespace NHapi.Model.V281.Segment;

public abstract class V281Segment : AbstractSegment
{
    protected V281Segment(IGroup parent, IModelClassFactory factory) : base(parent, factory)
    {
        var (name, rows) = SegmentDefinitions.All[GetType().Name];
        SetStructureName(name);
        foreach (var row in rows.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var p = row.Split(' ', 6);
            // Each field's data type is looked up at run time through the factory, by the type
            // name in the row and the parent's version, and a name the factory cannot resolve
            // throws here. NHapi's own segment classes instead name each field's type directly in
            // their constructors, so they do not depend on this lookup.
            var type = factory.GetTypeClass(p[0], parent.Version)
                ?? throw new InvalidOperationException($"{GetType().Name}: no data type {p[0]}.");
            Add(type, p[1] == "R", p[2] == "*" ? -1 : int.Parse(p[2]), int.Parse(p[3]),
                p[4] == "-" ? [] : [int.Parse(p[4])], p[5]);
        }
    }
}

/// <summary>
/// These segment classes add nothing beyond the constructor, unlike NHapi, whose segment classes
/// also expose one typed property per field, such as the field separator on MSH. Callers here get
/// no such named property for any field.
/// </summary>
public sealed class MSH(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class EVN(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class PID(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class PD1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class NK1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class PV1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class PV2(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class ORC(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class OBR(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class OBX(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class NTE(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class AL1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class DG1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class PR1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class GT1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class IN1(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class IN2(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class SCH(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class RXA(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class RXE(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class MSA(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class ERR(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);
public sealed class SPM(IGroup parent, IModelClassFactory factory) : V281Segment(parent, factory);

internal static class SegmentDefinitions
{
    public static readonly Dictionary<string, (string Name, string Rows)> All = new()
    {
        ["MSH"] = ("Message Header", """
            ST R 1 1 - Field Separator
            ST R 1 5 - Encoding Characters
            HD O 1 0 0361 Sending Application
            HD O 1 0 0362 Sending Facility
            HD O 1 0 0361 Receiving Application
            HD O 1 0 0362 Receiving Facility
            DTM R 1 0 - Date/Time of Message
            ST O 1 40 - Security
            MSG R 1 0 - Message Type
            ST R 1 199 - Message Control ID
            PT R 1 0 - Processing ID
            VID R 1 0 - Version ID
            NM O 1 15 - Sequence Number
            ST O 1 180 - Continuation Pointer
            ID O 1 2 0155 Accept Acknowledgment Type
            ID O 1 2 0155 Application Acknowledgment Type
            ID O 1 3 0399 Country Code
            ID O * 15 0211 Character Set
            CWE O 1 0 0609 Principal Language of Message
            ID O 1 20 0356 Alternate Character Set Handling Scheme
            EI O * 0 - Message Profile Identifier
            XON O 1 0 - Sending Responsible Organization
            XON O 1 0 - Receiving Responsible Organization
            HD O 1 0 - Sending Network Address
            HD O 1 0 - Receiving Network Address
            """),
        ["EVN"] = ("Event Type", """
            ID W 1 3 0003 Event Type Code
            DTM R 1 0 - Recorded Date/Time
            DTM O 1 0 - Date/Time Planned Event
            CWE O 1 0 0062 Event Reason Code
            XCN O * 0 0188 Operator ID
            DTM O 1 0 - Event Occurred
            HD O 1 0 - Event Facility
            """),
        ["PID"] = ("Patient Identification", """
            SI O 1 4 - Set ID - PID
            CX W 1 0 - Patient ID
            CX R * 0 - Patient Identifier List
            CX W * 0 - Alternate Patient ID - PID
            XPN R * 0 - Patient Name
            XPN O * 0 - Mother's Maiden Name
            DTM O 1 0 - Date/Time of Birth
            CWE O 1 0 0001 Administrative Sex
            XPN W * 0 - Patient Alias
            CWE O * 0 0005 Race
            XAD O * 0 - Patient Address
            IS W 1 4 0289 County Code
            XTN O * 0 - Phone Number - Home
            XTN O * 0 - Phone Number - Business
            CWE O 1 0 0296 Primary Language
            CWE O 1 0 0002 Marital Status
            CWE O 1 0 0006 Religion
            CX O 1 0 - Patient Account Number
            ST W 1 16 - SSN Number - Patient
            DLN W 1 0 - Driver's License Number - Patient
            CX O * 0 - Mother's Identifier
            CWE O * 0 0189 Ethnic Group
            ST O 1 250 - Birth Place
            ID O 1 1 0136 Multiple Birth Indicator
            NM O 1 2 - Birth Order
            CWE O * 0 0171 Citizenship
            CWE O 1 0 0172 Veterans Military Status
            CWE W 1 0 0212 Nationality
            DTM O 1 0 - Patient Death Date and Time
            ID O 1 1 0136 Patient Death Indicator
            ID O 1 1 0136 Identity Unknown Indicator
            CWE O * 0 0445 Identity Reliability Code
            DTM O 1 0 - Last Update Date/Time
            HD O 1 0 - Last Update Facility
            CWE O 1 0 0446 Taxonomic Classification Code
            CWE O 1 0 0447 Breed Code
            ST O 1 80 - Strain
            CWE O 2 0 0429 Production Class Code
            CWE O * 0 0171 Tribal Citizenship
            XTN O * 0 - Patient Telecommunication Information
            """),
        ["PD1"] = ("Patient Additional Demographic", """
            CWE O * 0 0223 Living Dependency
            CWE O 1 0 0220 Living Arrangement
            XON O * 0 - Patient Primary Facility
            XCN W * 0 - Patient Primary Care Provider Name & ID No.
            CWE O 1 0 0231 Student Indicator
            CWE O 1 0 0295 Handicap
            CWE O 1 0 0315 Living Will Code
            CWE O 1 0 0316 Organ Donor Code
            ID O 1 1 0136 Separate Bill
            CX O * 0 - Duplicate Patient
            CWE O 1 0 0215 Publicity Code
            ID O 1 1 0136 Protection Indicator
            DT O 1 0 - Protection Indicator Effective Date
            XON O * 0 - Place of Worship
            CWE O * 0 0435 Advance Directive Code
            CWE O 1 0 0441 Immunization Registry Status
            DT O 1 0 - Immunization Registry Status Effective Date
            DT O 1 0 - Publicity Code Effective Date
            CWE O 1 0 0140 Military Branch
            CWE O 1 0 0141 Military Rank/Grade
            CWE O 1 0 0142 Military Status
            DT O 1 0 - Advance Directive Last Verified Date
            """),
        ["NK1"] = ("Next of Kin / Associated Parties", """
            SI R 1 4 - Set ID - NK1
            XPN O * 0 - Name
            CWE O 1 0 0063 Relationship
            XAD O * 0 - Address
            XTN O * 0 - Phone Number
            XTN O * 0 - Business Phone Number
            CWE O 1 0 0131 Contact Role
            DT O 1 0 - Start Date
            DT O 1 0 - End Date
            ST O 1 60 - Next of Kin / Associated Parties Job Title
            JCC O 1 0 - Next of Kin / Associated Parties Job Code/Class
            CX O 1 0 - Next of Kin / Associated Parties Employee Number
            XON O * 0 - Organization Name - NK1
            CWE O 1 0 0002 Marital Status
            CWE O 1 0 0001 Administrative Sex
            DTM O 1 0 - Date/Time of Birth
            CWE O * 0 0223 Living Dependency
            CWE O * 0 0009 Ambulatory Status
            CWE O * 0 0171 Citizenship
            CWE O 1 0 0296 Primary Language
            CWE O 1 0 0220 Living Arrangement
            CWE O 1 0 0215 Publicity Code
            ID O 1 1 0136 Protection Indicator
            CWE O 1 0 0231 Student Indicator
            CWE O 1 0 0006 Religion
            XPN O * 0 - Mother's Maiden Name
            CWE O 1 0 0212 Nationality
            CWE O * 0 0189 Ethnic Group
            CWE O * 0 0222 Contact Reason
            XPN O * 0 - Contact Person's Name
            XTN O * 0 - Contact Person's Telephone Number
            XAD O * 0 - Contact Person's Address
            CX O * 0 - Next of Kin/Associated Party's Identifiers
            CWE O 1 0 0311 Job Status
            CWE O * 0 0005 Race
            CWE O 1 0 0295 Handicap
            ST O 1 16 - Contact Person Social Security Number
            ST O 1 250 - Next of Kin Birth Place
            CWE O 1 0 0099 VIP Indicator
            XTN O 1 0 - Next of Kin Telecommunication Information
            XTN O 1 0 - Contact Person's Telecommunication Information
            """),
        ["PV1"] = ("Patient Visit", """
            SI O 1 4 - Set ID - PV1
            CWE R 1 0 0004 Patient Class
            PL O 1 0 - Assigned Patient Location
            CWE O 1 0 0007 Admission Type
            CX O 1 0 - Preadmit Number
            PL O 1 0 - Prior Patient Location
            XCN O * 0 0010 Attending Doctor
            XCN O * 0 0010 Referring Doctor
            XCN W * 0 0010 Consulting Doctor
            CWE O 1 0 0069 Hospital Service
            PL O 1 0 - Temporary Location
            CWE O 1 0 0087 Preadmit Test Indicator
            CWE O 1 0 0092 Re-admission Indicator
            CWE O 1 0 0023 Admit Source
            CWE O * 0 0009 Ambulatory Status
            CWE O 1 0 0099 VIP Indicator
            XCN O * 0 0010 Admitting Doctor
            CWE O 1 0 0018 Patient Type
            CX O 1 0 - Visit Number
            FC O * 0 0064 Financial Class
            CWE O 1 0 0032 Charge Price Indicator
            CWE O 1 0 0045 Courtesy Code
            CWE O 1 0 0046 Credit Rating
            CWE O * 0 0044 Contract Code
            DT O * 0 - Contract Effective Date
            NM O * 12 - Contract Amount
            NM O * 3 - Contract Period
            CWE O 1 0 0073 Interest Code
            CWE O 1 0 0110 Transfer to Bad Debt Code
            DT O 1 0 - Transfer to Bad Debt Date
            CWE O 1 0 0021 Bad Debt Agency Code
            NM O 1 12 - Bad Debt Transfer Amount
            NM O 1 12 - Bad Debt Recovery Amount
            CWE O 1 0 0111 Delete Account Indicator
            DT O 1 0 - Delete Account Date
            CWE O 1 0 0112 Discharge Disposition
            DLD O 1 0 0113 Discharged to Location
            CWE O 1 0 0114 Diet Type
            CWE O 1 0 0115 Servicing Facility
            IS W 1 1 0116 Bed Status
            CWE O 1 0 0117 Account Status
            PL O 1 0 - Pending Location
            PL O 1 0 - Prior Temporary Location
            DTM O 1 0 - Admit Date/Time
            DTM O 1 0 - Discharge Date/Time
            NM O 1 12 - Current Patient Balance
            NM O 1 12 - Total Charges
            NM O 1 12 - Total Adjustments
            NM O 1 12 - Total Payments
            CX O * 0 0203 Alternate Visit ID
            CWE O 1 0 0326 Visit Indicator
            XCN W * 0 0010 Other Healthcare Provider
            ST O 1 0 - Service Episode Description
            CX O 1 0 - Service Episode Identifier
            """),
        ["PV2"] = ("Patient Visit - Additional Information", """
            PL C 1 0 - Prior Pending Location
            CWE O 1 0 0129 Accommodation Code
            CWE O 1 0 - Admit Reason
            CWE O 1 0 - Transfer Reason
            ST O * 25 - Patient Valuables
            ST O 1 25 - Patient Valuables Location
            CWE O * 0 0130 Visit User Code
            DTM O 1 0 - Expected Admit Date/Time
            DTM O 1 0 - Expected Discharge Date/Time
            NM O 1 3 - Estimated Length of Inpatient Stay
            NM O 1 3 - Actual Length of Inpatient Stay
            ST O 1 50 - Visit Description
            XCN O * 0 - Referral Source Code
            DT O 1 0 - Previous Service Date
            ID O 1 1 0136 Employment Illness Related Indicator
            CWE O 1 0 0213 Purge Status Code
            DT O 1 0 - Purge Status Date
            CWE O 1 0 0214 Special Program Code
            ID O 1 1 0136 Retention Indicator
            NM O 1 1 - Expected Number of Insurance Plans
            CWE O 1 0 0215 Visit Publicity Code
            ID O 1 1 0136 Visit Protection Indicator
            XON O * 0 - Clinic Organization Name
            CWE O 1 0 0216 Patient Status Code
            CWE O 1 0 0217 Visit Priority Code
            DT O 1 0 - Previous Treatment Date
            CWE O 1 0 0112 Expected Discharge Disposition
            DT O 1 0 - Signature on File Date
            DT O 1 0 - First Similar Illness Date
            CWE O 1 0 0218 Patient Charge Adjustment Code
            CWE O 1 0 0219 Recurring Service Code
            ID O 1 1 0136 Billing Media Code
            DTM O 1 0 - Expected Surgery Date and Time
            ID O 1 1 0136 Military Partnership Code
            ID O 1 1 0136 Military Non-Availability Code
            ID O 1 1 0136 Newborn Baby Indicator
            ID O 1 1 0136 Baby Detained Indicator
            CWE O 1 0 0430 Mode of Arrival Code
            CWE O * 0 0431 Recreational Drug Use Code
            CWE O 1 0 0432 Admission Level of Care Code
            CWE O * 0 0433 Precaution Code
            CWE O 1 0 0434 Patient Condition Code
            CWE O 1 0 0315 Living Will Code
            CWE O 1 0 0316 Organ Donor Code
            CWE O * 0 0435 Advance Directive Code
            DT O 1 0 - Patient Status Effective Date
            DTM O 1 0 - Expected LOA Return Date/Time
            DTM O 1 0 - Expected Pre-admission Testing Date/Time
            CWE O * 0 0534 Notify Clergy Code
            DT O 1 0 - Advance Directive Last Verified Date
            """),
        ["ORC"] = ("Common Order", """
            ID R 1 2 0119 Order Control
            EI C 1 0 - Placer Order Number
            EI C 1 0 - Filler Order Number
            EIP O 1 0 - Placer Order Group Number
            ID O 1 2 0038 Order Status
            ID O 1 1 0121 Response Flag
            TQ W * 0 - Quantity/Timing
            EIP O 1 0 - Parent Order
            DTM O 1 0 - Date/Time of Transaction
            XCN O * 0 - Entered By
            XCN O * 0 - Verified By
            XCN O * 0 - Ordering Provider
            PL O 1 0 - Enterer's Location
            XTN O 2 0 - Call Back Phone Number
            DTM O 1 0 - Order Effective Date/Time
            CWE O 1 0 - Order Control Code Reason
            CWE O 1 0 - Entering Organization
            CWE O 1 0 - Entering Device
            XCN O * 0 - Action By
            CWE O 1 0 0339 Advanced Beneficiary Notice Code
            XON O * 0 - Ordering Facility Name
            XAD O * 0 - Ordering Facility Address
            XTN O * 0 - Ordering Facility Phone Number
            XAD O * 0 - Ordering Provider Address
            CWE O 1 0 - Order Status Modifier
            CWE C 1 0 0552 Advanced Beneficiary Notice Override Reason
            DTM O 1 0 - Filler's Expected Availability Date/Time
            CWE O 1 0 0177 Confidentiality Code
            CWE O 1 0 0482 Order Type
            CNE O 1 0 0483 Enterer Authorization Mode
            CWE O 1 0 - Parent Universal Service Identifier
            DT O 1 0 - Advanced Beneficiary Notice Date
            CX O * 0 - Alternate Placer Order Number
            """),
        ["OBR"] = ("Observation Request", """
            SI O 1 4 - Set ID - OBR
            EI C 1 0 - Placer Order Number
            EI C 1 0 - Filler Order Number
            CWE R 1 0 - Universal Service Identifier
            ID W 1 2 - Priority - OBR
            DTM W 1 0 - Requested Date/Time
            DTM C 1 0 - Observation Date/Time
            DTM O 1 0 - Observation End Date/Time
            CQ O 1 0 - Collection Volume
            XCN O * 0 - Collector Identifier
            ID O 1 1 0065 Specimen Action Code
            CWE O 1 0 - Danger Code
            CWE O * 0 0916 Relevant Clinical Information
            DTM W 1 0 - Specimen Received Date/Time
            SPS W 1 0 - Specimen Source
            XCN O * 0 - Ordering Provider
            XTN O 2 0 - Order Callback Phone Number
            ST O 1 199 - Placer Field 1
            ST O 1 199 - Placer Field 2
            ST O 1 199 - Filler Field 1
            ST O 1 199 - Filler Field 2
            DTM C 1 0 - Results Rpt/Status Chng - Date/Time
            MOC O 1 0 - Charge to Practice
            ID O 1 3 0074 Diagnostic Serv Sect ID
            ID C 1 1 0123 Result Status
            PRL O 1 0 - Parent Result
            TQ W * 0 - Quantity/Timing
            XCN O * 0 - Result Copies To
            EIP O 1 0 - Parent Results Observation Identifier
            ID O 1 4 0124 Transportation Mode
            CWE O * 0 - Reason for Study
            NDL O 1 0 - Principal Result Interpreter
            NDL O * 0 - Assistant Result Interpreter
            NDL O * 0 - Technician
            NDL O * 0 - Transcriptionist
            DTM O 1 0 - Scheduled Date/Time
            NM O 1 16 - Number of Sample Containers
            CWE O * 0 - Transport Logistics of Collected Sample
            CWE O * 0 - Collector's Comment
            CWE O 1 0 - Transport Arrangement Responsibility
            ID O 1 30 0224 Transport Arranged
            ID O 1 1 0225 Escort Required
            CWE O * 0 - Planned Patient Transport Comment
            CWE O 1 0 0088 Procedure Code
            CWE O * 0 0340 Procedure Code Modifier
            CWE O * 0 0411 Placer Supplemental Service Information
            CWE O * 0 0411 Filler Supplemental Service Information
            CWE C 1 0 0476 Medically Necessary Duplicate Procedure Reason
            CWE O 1 0 0507 Result Handling
            CWE W 1 0 - Parent Universal Service Identifier
            EI O 1 0 - Observation Group ID
            EI O 1 0 - Parent Observation Group ID
            CX O * 0 - Alternate Placer Order Number
            """),
        ["OBX"] = ("Observation/Result", """
            SI O 1 4 - Set ID - OBX
            ID C 1 3 0125 Value Type
            CWE R 1 0 - Observation Identifier
            OG C 1 0 - Observation Sub-ID
            Varies C * 0 - Observation Value
            CWE O 1 0 - Units
            ST O 1 60 - References Range
            CWE O * 0 0078 Interpretation Codes
            NM O 1 5 - Probability
            ID O * 2 0080 Nature of Abnormal Test
            ID R 1 1 0085 Observation Result Status
            DTM O 1 0 - Effective Date of Reference Range
            ST O 1 20 - User Defined Access Checks
            DTM O 1 0 - Date/Time of the Observation
            CWE O 1 0 - Producer's ID
            XCN O * 0 - Responsible Observer
            CWE O * 0 - Observation Method
            EI O * 0 - Equipment Instance Identifier
            DTM O 1 0 - Date/Time of the Analysis
            CWE O * 0 0163 Observation Site
            EI O 1 0 - Observation Instance Identifier
            CNE C 1 0 0725 Mood Code
            XON O 1 0 - Performing Organization Name
            XAD O 1 0 - Performing Organization Address
            XCN O 1 0 - Performing Organization Medical Director
            ID O 1 10 0909 Patient Results Release Category
            CWE O 1 0 0914 Root Cause
            CWE O * 0 0915 Local Process Control
            """),
        ["NTE"] = ("Notes and Comments", """
            SI O 1 4 - Set ID - NTE
            ID O 1 8 0105 Source of Comment
            FT O * 0 - Comment
            CWE O 1 0 0364 Comment Type
            XCN O 1 0 - Entered By
            DTM O 1 0 - Entered Date/Time
            DTM O 1 0 - Effective Start Date
            DTM O 1 0 - Expiration Date
            """),
        ["AL1"] = ("Patient Allergy Information", """
            SI R 1 4 - Set ID - AL1
            CWE O 1 0 0127 Allergen Type Code
            CWE R 1 0 - Allergen Code/Mnemonic/Description
            CWE O 1 0 0128 Allergy Severity Code
            ST O * 15 - Allergy Reaction Code
            DT W 1 0 - Identification Date
            """),
        ["DG1"] = ("Diagnosis", """
            SI R 1 4 - Set ID - DG1
            ID W 1 2 0053 Diagnosis Coding Method
            CWE R 1 0 0051 Diagnosis Code - DG1
            ST W 1 40 - Diagnosis Description
            DTM O 1 0 - Diagnosis Date/Time
            CWE R 1 0 0052 Diagnosis Type
            CWE W 1 0 0118 Major Diagnostic Category
            CWE W 1 0 0055 Diagnostic Related Group
            ID W 1 1 0136 DRG Approval Indicator
            CWE W 1 0 0056 DRG Grouper Review Code
            CWE W 1 0 0083 Outlier Type
            NM W 1 3 - Outlier Days
            CP W 1 0 - Outlier Cost
            ST W 1 4 - Grouper Version And Type
            NM O 1 2 - Diagnosis Priority
            XCN O * 0 - Diagnosing Clinician
            CWE O 1 0 0228 Diagnosis Classification
            ID O 1 1 0136 Confidential Indicator
            DTM O 1 0 - Attestation Date/Time
            EI C 1 0 - Diagnosis Identifier
            ID C 1 1 0206 Diagnosis Action Code
            EI O 1 0 - Parent Diagnosis
            CWE O 1 0 0728 DRG CCL Value Code
            ID O 1 1 0136 DRG Grouping Usage
            CWE O 1 0 0731 DRG Diagnosis Determination Status
            CWE O 1 0 0895 Present On Admission (POA) Indicator
            """),
        ["PR1"] = ("Procedures", """
            SI R 1 4 - Set ID - PR1
            ST W 1 0 - Procedure Coding Method
            CNE R 1 0 0088 Procedure Code
            ST W 1 40 - Procedure Description
            DTM R 1 0 - Procedure Date/Time
            CWE O 1 0 0230 Procedure Functional Type
            NM O 1 12 - Procedure Minutes
            XCN W * 0 - Anesthesiologist
            CWE O 1 0 0019 Anesthesia Code
            NM O 1 4 - Anesthesia Minutes
            XCN W * 0 - Surgeon
            XCN W * 0 - Procedure Practitioner
            CWE O 1 0 0059 Consent Code
            NM O 1 2 - Procedure Priority
            CWE O 1 0 0051 Associated Diagnosis Code
            CNE O * 0 0340 Procedure Code Modifier
            CWE O 1 0 0416 Procedure DRG Type
            CWE O * 0 0417 Tissue Type Code
            EI C 1 0 - Procedure Identifier
            ID C 1 1 0206 Procedure Action Code
            CWE O 1 0 0761 DRG Procedure Determination Status
            CWE O 1 0 0763 DRG Procedure Relevance
            PL O * 0 - Treating Organizational Unit
            ID O 1 1 0136 Respiratory Within Surgery
            EI O 1 0 - Parent Procedure ID
            """),
        ["GT1"] = ("Guarantor", """
            SI R 1 4 - Set ID - GT1
            CX O * 0 - Guarantor Number
            XPN R * 0 - Guarantor Name
            XPN O * 0 - Guarantor Spouse Name
            XAD O * 0 - Guarantor Address
            XTN O * 0 - Guarantor Ph Num - Home
            XTN O * 0 - Guarantor Ph Num - Business
            DTM O 1 0 - Guarantor Date/Time Of Birth
            CWE O 1 0 0001 Guarantor Administrative Sex
            CWE O 1 0 0068 Guarantor Type
            CWE O 1 0 0063 Guarantor Relationship
            ST O 1 11 - Guarantor SSN
            DT O 1 0 - Guarantor Date - Begin
            DT O 1 0 - Guarantor Date - End
            NM O 1 2 - Guarantor Priority
            XPN O * 0 - Guarantor Employer Name
            XAD O * 0 - Guarantor Employer Address
            XTN O * 0 - Guarantor Employer Phone Number
            CX O * 0 - Guarantor Employee ID Number
            CWE O 1 0 0066 Guarantor Employment Status
            XON O * 0 - Guarantor Organization Name
            ID O 1 1 0136 Guarantor Billing Hold Flag
            CWE O 1 0 0341 Guarantor Credit Rating Code
            DTM O 1 0 - Guarantor Death Date And Time
            ID O 1 1 0136 Guarantor Death Flag
            CWE O 1 0 0218 Guarantor Charge Adjustment Code
            CP O 1 0 - Guarantor Household Annual Income
            NM O 1 3 - Guarantor Household Size
            CX O * 0 - Guarantor Employer ID Number
            CWE O 1 0 0002 Guarantor Marital Status Code
            DT O 1 0 - Guarantor Hire Effective Date
            DT O 1 0 - Employment Stop Date
            CWE O 1 0 0223 Living Dependency
            CWE O * 0 0009 Ambulatory Status
            CWE O * 0 0171 Citizenship
            CWE O 1 0 0296 Primary Language
            CWE O 1 0 0220 Living Arrangement
            CWE O 1 0 0215 Publicity Code
            ID O 1 1 0136 Protection Indicator
            CWE O 1 0 0231 Student Indicator
            CWE O 1 0 0006 Religion
            XPN O * 0 - Mother's Maiden Name
            CWE O 1 0 0212 Nationality
            CWE O * 0 0189 Ethnic Group
            XPN O * 0 - Contact Person's Name
            XTN O * 0 - Contact Person's Telephone Number
            CWE O 1 0 0222 Contact Reason
            CWE O 1 0 0063 Contact Relationship
            ST O 1 20 - Job Title
            JCC O 1 0 - Job Code/Class
            XON O * 0 - Guarantor Employer's Organization Name
            CWE O 1 0 0295 Handicap
            CWE O 1 0 0311 Job Status
            FC O 1 0 0064 Guarantor Financial Class
            CWE O * 0 0005 Guarantor Race
            ST O 1 250 - Guarantor Birth Place
            CWE O 1 0 0099 VIP Indicator
            """),
        ["IN1"] = ("Insurance", """
            SI R 1 4 - Set ID - IN1
            CWE R 1 0 0072 Health Plan ID
            CX R * 0 - Insurance Company ID
            XON O * 0 - Insurance Company Name
            XAD O * 0 - Insurance Company Address
            XPN O * 0 - Insurance Co Contact Person
            XTN O * 0 - Insurance Co Phone Number
            ST O 1 12 - Group Number
            XON O * 0 - Group Name
            CX O * 0 - Insured's Group Emp ID
            XON O * 0 - Insured's Group Emp Name
            DT O 1 0 - Plan Effective Date
            DT O 1 0 - Plan Expiration Date
            AUI O 1 0 - Authorization Information
            CWE O 1 0 0086 Plan Type
            XPN O * 0 - Name Of Insured
            CWE O 1 0 0063 Insured's Relationship To Patient
            DTM O 1 0 - Insured's Date Of Birth
            XAD O * 0 - Insured's Address
            CWE O 1 0 0135 Assignment Of Benefits
            CWE O 1 0 0173 Coordination Of Benefits
            ST O 1 2 - Coord Of Ben. Priority
            ID O 1 1 0136 Notice Of Admission Flag
            DT O 1 0 - Notice Of Admission Date
            ID O 1 1 0136 Report Of Eligibility Flag
            DT O 1 0 - Report Of Eligibility Date
            CWE O 1 0 0093 Release Information Code
            ST O 1 15 - Pre-Admit Cert (PAC)
            DTM O 1 0 - Verification Date/Time
            XCN O * 0 - Verification By
            CWE O 1 0 0098 Type Of Agreement Code
            CWE O 1 0 0022 Billing Status
            NM O 1 4 - Lifetime Reserve Days
            NM O 1 4 - Delay Before L.R. Day
            CWE O 1 0 0042 Company Plan Code
            ST O 1 15 - Policy Number
            CP O 1 0 - Policy Deductible
            CP W 1 0 - Policy Limit - Amount
            NM O 1 4 - Policy Limit - Days
            CP W 1 0 - Room Rate - Semi-Private
            CP W 1 0 - Room Rate - Private
            CWE O 1 0 0066 Insured's Employment Status
            CWE O 1 0 0001 Insured's Administrative Sex
            XAD O * 0 - Insured's Employer's Address
            ST O 1 2 - Verification Status
            CWE O 1 0 0072 Prior Insurance Plan ID
            CWE O 1 0 0309 Coverage Type
            CWE O 1 0 0295 Handicap
            CX O * 0 - Insured's ID Number
            CWE O 1 0 0535 Signature Code
            DT O 1 0 - Signature Code Date
            ST O 1 250 - Insured's Birth Place
            CWE O 1 0 0099 VIP Indicator
            CX O * 0 - External Health Plan Identifiers
            CWE O 1 0 0947 Insurance Action Code
            """),
        ["IN2"] = ("Insurance Additional Information", """
            CX O * 0 - Insured's Employee ID
            ST O 1 11 - Insured's Social Security Number
            XCN O * 0 - Insured's Employer's Name and ID
            CWE O 1 0 0139 Employer Information Data
            CWE O * 0 0137 Mail Claim Party
            ST O 1 15 - Medicare Health Ins Card Number
            XPN O * 0 - Medicaid Case Name
            ST O 1 15 - Medicaid Case Number
            XPN O * 0 - Military Sponsor Name
            ST O 1 20 - Military ID Number
            CWE O 1 0 0342 Dependent Of Military Recipient
            ST O 1 25 - Military Organization
            ST O 1 25 - Military Station
            CWE O 1 0 0140 Military Service
            CWE O 1 0 0141 Military Rank/Grade
            CWE O 1 0 0142 Military Status
            DT O 1 0 - Military Retire Date
            ID O 1 1 0136 Military Non-Avail Cert On File
            ID O 1 1 0136 Baby Coverage
            ID O 1 1 0136 Combine Baby Bill
            ST O 1 1 - Blood Deductible
            XPN O * 0 - Special Coverage Approval Name
            ST O 1 30 - Special Coverage Approval Title
            CWE O * 0 0143 Non-Covered Insurance Code
            CX O * 0 - Payor ID
            CX O * 0 - Payor Subscriber ID
            CWE O 1 0 0144 Eligibility Source
            RMC O * 0 - Room Coverage Type/Amount
            PTA O * 0 - Policy Type/Amount
            DDI O 1 0 - Daily Deductible
            CWE O 1 0 0223 Living Dependency
            CWE O * 0 0009 Ambulatory Status
            CWE O * 0 0171 Citizenship
            CWE O 1 0 0296 Primary Language
            CWE O 1 0 0220 Living Arrangement
            CWE O 1 0 0215 Publicity Code
            ID O 1 1 0136 Protection Indicator
            CWE O 1 0 0231 Student Indicator
            CWE O 1 0 0006 Religion
            XPN O * 0 - Mother's Maiden Name
            CWE O 1 0 0212 Nationality
            CWE O * 0 0189 Ethnic Group
            CWE O * 0 0002 Marital Status
            DT O 1 0 - Insured's Employment Start Date
            DT O 1 0 - Employment Stop Date
            ST O 1 20 - Job Title
            JCC O 1 0 - Job Code/Class
            CWE O 1 0 0311 Job Status
            XPN O * 0 - Employer Contact Person Name
            XTN O * 0 - Employer Contact Person Phone Number
            CWE O 1 0 0222 Employer Contact Reason
            XPN O * 0 - Insured's Contact Person's Name
            XTN O * 0 - Insured's Contact Person Phone Number
            CWE O * 0 0222 Insured's Contact Person Reason
            DT O 1 0 - Relationship to the Patient Start Date
            DT O * 0 - Relationship to the Patient Stop Date
            CWE O 1 0 0232 Insurance Co Contact Reason
            XTN O * 0 - Insurance Co Contact Phone Number
            CWE O 1 0 0312 Policy Scope
            CWE O 1 0 0313 Policy Source
            CX O 1 0 - Patient Member Number
            CWE O 1 0 0063 Guarantor's Relationship to Insured
            XTN O * 0 - Insured's Phone Number - Home
            XTN O * 0 - Insured's Employer Phone Number
            CWE O 1 0 0343 Military Handicapped Program
            ID O 1 1 0136 Suspend Flag
            ID O 1 1 0136 Copay Limit Flag
            ID O 1 1 0136 Stoploss Limit Flag
            XON O * 0 - Insured Organization Name and ID
            XON O * 0 - Insured Employer Organization Name and ID
            CWE O * 0 0005 Race
            CWE O 1 0 0344 Patient's Relationship to Insured
            """),
        ["SCH"] = ("Scheduling Activity Information", """
            EI C 1 0 - Placer Appointment ID
            EI C 1 0 - Filler Appointment ID
            NM C 1 5 - Occurrence Number
            EI O 1 0 - Placer Group Number
            CWE O 1 0 - Schedule ID
            CWE R 1 0 - Event Reason
            CWE O 1 0 0276 Appointment Reason
            CWE O 1 0 0277 Appointment Type
            NM W 1 20 - Appointment Duration
            CNE W 1 0 - Appointment Duration Units
            TQ W * 0 - Appointment Timing Quantity
            XCN O * 0 - Placer Contact Person
            XTN O 1 0 - Placer Contact Phone Number
            XAD O * 0 - Placer Contact Address
            PL O 1 0 - Placer Contact Location
            XCN R * 0 - Filler Contact Person
            XTN O 1 0 - Filler Contact Phone Number
            XAD O * 0 - Filler Contact Address
            PL O 1 0 - Filler Contact Location
            XCN R * 0 - Entered By Person
            XTN O * 0 - Entered By Phone Number
            PL O 1 0 - Entered By Location
            EI O 1 0 - Parent Placer Appointment ID
            EI C 1 0 - Parent Filler Appointment ID
            CWE O 1 0 0278 Filler Status Code
            EI C * 0 - Placer Order Number
            EI C * 0 - Filler Order Number
            """),
        ["RXA"] = ("Pharmacy/Treatment Administration", """
            NM R 1 4 - Give Sub-ID Counter
            NM R 1 4 - Administration Sub-ID Counter
            DTM R 1 0 - Date/Time Start of Administration
            DTM R 1 0 - Date/Time End of Administration
            CWE R 1 0 0292 Administered Code
            NM R 1 20 - Administered Amount
            CWE C 1 0 - Administered Units
            CWE O 1 0 - Administered Dosage Form
            CWE O * 0 - Administration Notes
            XCN O * 0 - Administering Provider
            LA2 W 1 0 - Administered-at Location
            ST C 1 20 - Administered Per (Time Unit)
            NM O 1 20 - Administered Strength
            CWE O 1 0 - Administered Strength Units
            ST O * 20 - Substance Lot Number
            DTM O * 0 - Substance Expiration Date
            CWE O * 0 0227 Substance Manufacturer Name
            CWE O * 0 - Substance/Treatment Refusal Reason
            CWE O * 0 - Indication
            ID O 1 2 0322 Completion Status
            ID O 1 1 0206 Action Code - RXA
            DTM O 1 0 - System Entry Date/Time
            NM O 1 5 - Administered Drug Strength Volume
            CWE O 1 0 - Administered Drug Strength Volume Units
            CWE O 1 0 - Administered Barcode Identifier
            ID O 1 1 0480 Pharmacy Order Type
            PL O 1 0 - Administer-at
            XAD O 1 0 - Administered-at Address
            """),
        ["RXE"] = ("Pharmacy/Treatment Encoded Order", """
            TQ W 1 0 - Quantity/Timing
            CWE R 1 0 0292 Give Code
            NM C 1 20 - Give Amount - Minimum
            NM O 1 20 - Give Amount - Maximum
            CWE C 1 0 - Give Units
            CWE O 1 0 - Give Dosage Form
            CWE O * 0 - Provider's Administration Instructions
            LA1 W 1 0 - Deliver-To Location
            ID O 1 1 0167 Substitution Status
            NM C 1 20 - Dispense Amount
            CWE C 1 0 - Dispense Units
            NM O 1 3 - Number Of Refills
            XCN C * 0 - Ordering Provider's DEA Number
            XCN O * 0 - Pharmacist/Treatment Supplier's Verifier ID
            ST C 1 20 - Prescription Number
            NM C 1 20 - Number of Refills Remaining
            NM C 1 20 - Number of Refills/Doses Dispensed
            DTM C 1 0 - D/T of Most Recent Refill or Dose Dispensed
            CQ C 1 0 - Total Daily Dose
            ID O 1 1 0136 Needs Human Review
            CWE O * 0 - Special Dispensing Instructions
            ST C 1 20 - Give Per (Time Unit)
            ST O 1 6 - Give Rate Amount
            CWE O 1 0 - Give Rate Units
            NM O 1 20 - Give Strength
            CWE O 1 0 - Give Strength Units
            CWE O * 0 - Give Indication
            NM O 1 20 - Dispense Package Size
            CWE O 1 0 - Dispense Package Size Unit
            ID O 1 2 0321 Dispense Package Method
            CWE O * 0 - Supplementary Code
            DTM O 1 0 - Original Order Date/Time
            NM O 1 5 - Give Drug Strength Volume
            CWE O 1 0 - Give Drug Strength Volume Units
            CWE O 1 0 0477 Controlled Substance Schedule
            ID O 1 1 0478 Formulary Status
            CWE O * 0 - Pharmaceutical Substance Alternative
            CWE O 1 0 - Pharmacy of Most Recent Fill
            NM O 1 250 - Initial Dispense Amount
            CWE O 1 0 - Dispensing Pharmacy
            XAD O 1 0 - Dispensing Pharmacy Address
            PL O 1 0 - Deliver-to Patient Location
            XAD O 1 0 - Deliver-to Address
            ID O 1 1 0480 Pharmacy Order Type
            """),
        ["MSA"] = ("Message Acknowledgment", """
            ID R 1 2 0008 Acknowledgment Code
            ST R 1 199 - Message Control ID
            ST W 1 80 - Text Message
            NM O 1 15 - Expected Sequence Number
            ID W 1 1 - Delayed Acknowledgment Type
            CWE W 1 0 - Error Condition
            NM O 1 5 - Message Waiting Number
            ID O 1 1 0520 Message Waiting Priority
            """),
        ["ERR"] = ("Error", """
            ELD W * 0 - Error Code and Location
            ERL O * 0 - Error Location
            CWE R 1 0 0357 HL7 Error Code
            ID R 1 2 0516 Severity
            CWE O 1 0 0533 Application Error Code
            ST O 10 80 - Application Error Parameter
            TX O 1 2048 - Diagnostic Information
            TX O 1 250 - User Message
            CWE O * 0 0517 Inform Person Indicator
            CWE O 1 0 0518 Override Type
            CWE O * 0 0519 Override Reason Code
            XTN O * 0 - Help Desk Contact Point
            """),
        ["SPM"] = ("Specimen", """
            SI O 1 4 - Set ID - SPM
            EIP O 1 0 - Specimen Identifier
            EIP O * 0 - Specimen Parent IDs
            CWE R 1 0 0487 Specimen Type
            CWE O * 0 0541 Specimen Type Modifier
            CWE O * 0 0371 Specimen Additives
            CWE O 1 0 0488 Specimen Collection Method
            CWE O 1 0 - Specimen Source Site
            CWE O * 0 - Specimen Source Site Modifier
            CWE O 1 0 - Specimen Collection Site
            CWE O * 0 0369 Specimen Role
            CQ O 1 0 - Specimen Collection Amount
            NM C 1 6 - Grouped Specimen Count
            ST O * 250 - Specimen Description
            CWE O * 0 0376 Specimen Handling Code
            CWE O * 0 0489 Specimen Risk Code
            DR O 1 0 - Specimen Collection Date/Time
            DTM O 1 0 - Specimen Received Date/Time
            DTM O 1 0 - Specimen Expiration Date/Time
            ID O 1 1 0136 Specimen Availability
            CWE O * 0 0490 Specimen Reject Reason
            CWE O 1 0 0491 Specimen Quality
            CWE O 1 0 0492 Specimen Appropriateness
            CWE O * 0 0493 Specimen Condition
            CQ O 1 0 - Specimen Current Quantity
            NM O 1 4 - Number of Specimen Containers
            CWE O 1 0 - Container Type
            CWE O 1 0 0544 Container Condition
            CWE O 1 0 0494 Specimen Child Role
            CX O * 0 - Accession ID
            CX O * 0 - Other Specimen ID
            EI O 1 0 - Shipment ID
            """),
    };
}
