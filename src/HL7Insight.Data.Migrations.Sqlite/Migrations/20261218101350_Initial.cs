/*
 * Builds the first SQLite schema for the data layer in Up and removes it again in Down: fourteen
 * tables, four cascading foreign keys and ten indexes. Every table gets an auto-incrementing
 * INTEGER key, DateTime columns are stored as TEXT, bool as INTEGER and double as REAL. Up creates
 * the ten tables that reference no other table first, then the four child tables after their
 * parents, and Down drops children before parents. Most cross-table ids, such as WorkspaceId or
 * the RunId in ComparisonDifferences, are plain indexed columns with no foreign key, so the
 * database neither checks them nor removes dependent rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HL7Insight.Data.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // WorkspaceId has no foreign key to Workspaces, only the index created further down,
            // so a baseline row can outlive its workspace. PeriodStart and PeriodEnd may each be
            // NULL and no constraint orders them. Because the key uses AUTOINCREMENT, SQLite never
            // reuses an id: with rows 1 to 5 present, deleting row 5 and inserting again yields 6,
            // not 5, since the highest id ever issued is kept in sqlite_sequence.
            migrationBuilder.CreateTable(
                name: "AnomalyBaselines",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkspaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnomalyBaselines", x => x.Id);
                });

            // Unlike AnomalyBaselineStats, this table's BaselineId carries only an index and no
            // foreign key, so deleting a baseline cascades to its stats but leaves these findings
            // in place. BaselinePct, CurrentPct and ZScore are REAL columns, which SQLite stores
            // as 8-byte floating point.
            migrationBuilder.CreateTable(
                name: "AnomalyRunFindings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BaselineId = table.Column<long>(type: "INTEGER", nullable: false),
                    RunAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    FieldPath = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    BaselinePct = table.Column<double>(type: "REAL", nullable: false),
                    CurrentPct = table.Column<double>(type: "REAL", nullable: false),
                    ZScore = table.Column<double>(type: "REAL", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnomalyRunFindings", x => x.Id);
                });

            // Created before ComparisonRuns even though its RunId holds run ids; that order works
            // because RunId has no foreign key, which also means deleting a run does not remove
            // these rows. LeftValue and RightValue may be NULL while every other column is
            // required.
            migrationBuilder.CreateTable(
                name: "ComparisonDifferences",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RunId = table.Column<long>(type: "INTEGER", nullable: false),
                    PairKey = table.Column<string>(type: "TEXT", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    LeftValue = table.Column<string>(type: "TEXT", nullable: true),
                    RightValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComparisonDifferences", x => x.Id);
                });

            // PairedCount, IdenticalCount and the two unpaired counts are plain stored columns;
            // nothing in the schema keeps them in step with the rows in ComparisonDifferences.
            // LeftWorkspaceId and RightWorkspaceId are neither foreign keys nor indexed.
            migrationBuilder.CreateTable(
                name: "ComparisonRuns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LeftWorkspaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    RightWorkspaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    PairingMode = table.Column<int>(type: "INTEGER", nullable: false),
                    RunAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PairedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    IdenticalCount = table.Column<long>(type: "INTEGER", nullable: false),
                    UnpairedLeftCount = table.Column<long>(type: "INTEGER", nullable: false),
                    UnpairedRightCount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComparisonRuns", x => x.Id);
                });

            // TopValuesJson is an ordinary TEXT column, so SQLite stores whatever string it is
            // given without checking that it is valid JSON. Overflowed is a bool kept as INTEGER 0
            // or 1. Only WorkspaceId is indexed and no unique constraint covers WorkspaceId,
            // MessageType and FieldPath, so writing the same field twice gives two rows.
            migrationBuilder.CreateTable(
                name: "FieldStatistics",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkspaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    FieldPath = table.Column<string>(type: "TEXT", nullable: false),
                    TotalCount = table.Column<long>(type: "INTEGER", nullable: false),
                    NullCount = table.Column<long>(type: "INTEGER", nullable: false),
                    DistinctCount = table.Column<long>(type: "INTEGER", nullable: false),
                    TopValuesJson = table.Column<string>(type: "TEXT", nullable: false),
                    Overflowed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ComputedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FieldStatistics", x => x.Id);
                });

            // Target of the INSERT in SqliteBulkMessageWriter, whose column list must match these
            // names. Every text column is NOT NULL, so a NULL in any of them fails the insert;
            // MessageTimestamp is the only nullable column. ControlId has no unique constraint, so
            // repeated control ids are stored as separate rows.
            migrationBuilder.CreateTable(
                name: "Messages",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkspaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    ControlId = table.Column<string>(type: "TEXT", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    TriggerEvent = table.Column<string>(type: "TEXT", nullable: false),
                    SendingApp = table.Column<string>(type: "TEXT", nullable: false),
                    SendingFacility = table.Column<string>(type: "TEXT", nullable: false),
                    ReceivingApp = table.Column<string>(type: "TEXT", nullable: false),
                    ReceivingFacility = table.Column<string>(type: "TEXT", nullable: false),
                    MessageTimestamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SequenceInSource = table.Column<long>(type: "INTEGER", nullable: false),
                    SourceFile = table.Column<string>(type: "TEXT", nullable: false),
                    RawText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Messages", x => x.Id);
                });

            // Parent of RegressionCases: deleting a suite deletes its cases through the cascading
            // foreign key created below.
            migrationBuilder.CreateTable(
                name: "RegressionSuites",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegressionSuites", x => x.Id);
                });

            // Only FinishedAt and StopReason may be NULL; all settings and the Sent, Acked, Nacked
            // and Failed counters are required, so a row must carry values for them from its first
            // insert. Deleting a run cascades to both ResubmitMessageLogs and ResubmitProblems.
            migrationBuilder.CreateTable(
                name: "ResubmitRuns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SourceKind = table.Column<string>(type: "TEXT", nullable: false),
                    SourceDetail = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    UseTls = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    BaseDelayMs = table.Column<int>(type: "INTEGER", nullable: false),
                    ExponentialBackoff = table.Column<bool>(type: "INTEGER", nullable: false),
                    NackHandling = table.Column<int>(type: "INTEGER", nullable: false),
                    Sent = table.Column<long>(type: "INTEGER", nullable: false),
                    Acked = table.Column<long>(type: "INTEGER", nullable: false),
                    Nacked = table.Column<long>(type: "INTEGER", nullable: false),
                    Failed = table.Column<long>(type: "INTEGER", nullable: false),
                    StopReason = table.Column<string>(type: "TEXT", nullable: true),
                    MessageLogEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitRuns", x => x.Id);
                });

            // The maxLength of 256 on Name is only a declaration here: SQLite does not enforce
            // declared lengths on TEXT columns, so a longer value is still stored.
            migrationBuilder.CreateTable(
                name: "SavedSearches",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Expression = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SavedSearches", x => x.Id);
                });

            // No foreign key in this schema points at Workspaces, so deleting a workspace does not
            // touch Messages, FieldStatistics or AnomalyBaselines rows carrying its id.
            // MessageCount is a stored number, not derived from Messages.
            migrationBuilder.CreateTable(
                name: "Workspaces",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageCount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Workspaces", x => x.Id);
                });

            // The child tables start here, each created after the table its foreign key names.
            // This one mirrors FieldStatistics without DistinctCount, Overflowed or ComputedAt,
            // and its TopValuesJson is likewise unchecked text.
            migrationBuilder.CreateTable(
                name: "AnomalyBaselineStats",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BaselineId = table.Column<long>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    FieldPath = table.Column<string>(type: "TEXT", nullable: false),
                    TotalCount = table.Column<long>(type: "INTEGER", nullable: false),
                    NullCount = table.Column<long>(type: "INTEGER", nullable: false),
                    TopValuesJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnomalyBaselineStats", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AnomalyBaselineStats_AnomalyBaselines_BaselineId",
                        column: x => x.BaselineId,
                        principalTable: "AnomalyBaselines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LastResult is a nullable bool, so it can hold NULL as well as 0 or 1, and LastRunAt
            // is likewise nullable; InputMessage and ExpectedExpression are required text.
            migrationBuilder.CreateTable(
                name: "RegressionCases",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SuiteId = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    InputMessage = table.Column<string>(type: "TEXT", nullable: false),
                    ExpectedExpression = table.Column<string>(type: "TEXT", nullable: false),
                    LastResult = table.Column<bool>(type: "INTEGER", nullable: true),
                    LastRunAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegressionCases", x => x.Id);
                    // Deleting a suite deletes its cases; the SuiteId index created below lets
                    // SQLite find them without a full scan.
                    table.ForeignKey(
                        name: "FK_RegressionCases_RegressionSuites_SuiteId",
                        column: x => x.SuiteId,
                        principalTable: "RegressionSuites",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SentBytes keeps raw bytes as a BLOB and, like Encoding and AckCode, may be NULL.
            // SourceMessageId is nullable and has no foreign key to Messages, so a log row keeps
            // the id even after that message is deleted.
            migrationBuilder.CreateTable(
                name: "ResubmitMessageLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RunId = table.Column<long>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Origin = table.Column<string>(type: "TEXT", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    ControlId = table.Column<string>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ElapsedMs = table.Column<long>(type: "INTEGER", nullable: false),
                    AckCode = table.Column<string>(type: "TEXT", nullable: true),
                    Encoding = table.Column<string>(type: "TEXT", nullable: true),
                    SentBytes = table.Column<byte[]>(type: "BLOB", nullable: true),
                    SourceMessageId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitMessageLogs", x => x.Id);
                    // Deleting a run deletes its log rows; the (RunId, Sequence) index has RunId
                    // as its leading column, so it also serves this cascade lookup.
                    table.ForeignKey(
                        name: "FK_ResubmitMessageLogs_ResubmitRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "ResubmitRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Shares RunId, Sequence, Origin, Kind, MessageType, ControlId, Attempts and ElapsedMs
            // with ResubmitMessageLogs; the ack details, Error and AttemptLogJson are nullable,
            // while Snippet is required.
            migrationBuilder.CreateTable(
                name: "ResubmitProblems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RunId = table.Column<long>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Origin = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    ControlId = table.Column<string>(type: "TEXT", nullable: false),
                    Snippet = table.Column<string>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ElapsedMs = table.Column<long>(type: "INTEGER", nullable: false),
                    AckRoundTripMs = table.Column<long>(type: "INTEGER", nullable: true),
                    AckCode = table.Column<string>(type: "TEXT", nullable: true),
                    AckControlId = table.Column<string>(type: "TEXT", nullable: true),
                    AckText = table.Column<string>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    AttemptLogJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitProblems", x => x.Id);
                    // Deleting a run deletes its problem rows as well, subject to the same
                    // foreign_keys setting as the other cascades.
                    table.ForeignKey(
                        name: "FK_ResubmitProblems_ResubmitRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "ResubmitRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes on WorkspaceId columns and on AnomalyRunFindings.BaselineId speed up
            // filtering by those ids but, without a foreign key behind them, do not constrain
            // their values.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyBaselines_WorkspaceId",
                table: "AnomalyBaselines",
                column: "WorkspaceId");

            migrationBuilder.CreateIndex(
                name: "IX_AnomalyBaselineStats_BaselineId",
                table: "AnomalyBaselineStats",
                column: "BaselineId");

            migrationBuilder.CreateIndex(
                name: "IX_AnomalyRunFindings_BaselineId",
                table: "AnomalyRunFindings",
                column: "BaselineId");

            // SQLite can use this composite index for a filter on RunId alone or on RunId and Kind
            // together, but not on Kind alone, since only a leading prefix of the columns is
            // usable: WHERE RunId = 7 AND Kind = 2 seeks the index, WHERE Kind = 2 does not.
            migrationBuilder.CreateIndex(
                name: "IX_ComparisonDifferences_RunId_Kind",
                table: "ComparisonDifferences",
                columns: new[] { "RunId", "Kind" });

            migrationBuilder.CreateIndex(
                name: "IX_FieldStatistics_WorkspaceId",
                table: "FieldStatistics",
                column: "WorkspaceId");

            migrationBuilder.CreateIndex(
                name: "IX_Messages_WorkspaceId",
                table: "Messages",
                column: "WorkspaceId");

            migrationBuilder.CreateIndex(
                name: "IX_RegressionCases_SuiteId",
                table: "RegressionCases",
                column: "SuiteId");

            // With RunId first and Sequence second, the rows of one run can be read in Sequence
            // order straight from the index without a separate sort; ResubmitProblems gets the
            // same layout next.
            migrationBuilder.CreateIndex(
                name: "IX_ResubmitMessageLogs_RunId_Sequence",
                table: "ResubmitMessageLogs",
                columns: new[] { "RunId", "Sequence" });

            migrationBuilder.CreateIndex(
                name: "IX_ResubmitProblems_RunId_Sequence",
                table: "ResubmitProblems",
                columns: new[] { "RunId", "Sequence" });

            // Unique: inserting a second saved search with an existing Name fails with a
            // constraint error. SQLite compares TEXT with the BINARY collation by default, so
            // names that differ only in case, such as Daily and daily, are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_SavedSearches_Name",
                table: "SavedSearches",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each child table is dropped before the parent its foreign key names:
            // AnomalyBaselineStats before AnomalyBaselines, RegressionCases before
            // RegressionSuites, and both Resubmit child tables before ResubmitRuns. Dropping a
            // table also drops its indexes, so Down has no DropIndex calls.
            migrationBuilder.DropTable(
                name: "AnomalyBaselineStats");

            migrationBuilder.DropTable(
                name: "AnomalyRunFindings");

            migrationBuilder.DropTable(
                name: "ComparisonDifferences");

            migrationBuilder.DropTable(
                name: "ComparisonRuns");

            migrationBuilder.DropTable(
                name: "FieldStatistics");

            migrationBuilder.DropTable(
                name: "Messages");

            migrationBuilder.DropTable(
                name: "RegressionCases");

            migrationBuilder.DropTable(
                name: "ResubmitMessageLogs");

            migrationBuilder.DropTable(
                name: "ResubmitProblems");

            migrationBuilder.DropTable(
                name: "SavedSearches");

            migrationBuilder.DropTable(
                name: "Workspaces");

            // The three parent tables go last, once no table referencing them remains.
            migrationBuilder.DropTable(
                name: "AnomalyBaselines");

            migrationBuilder.DropTable(
                name: "RegressionSuites");

            migrationBuilder.DropTable(
                name: "ResubmitRuns");
        }
    }
}
