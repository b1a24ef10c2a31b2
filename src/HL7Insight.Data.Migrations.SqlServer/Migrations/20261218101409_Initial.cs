/*
 * Creates the SQL Server schema for workspaces, imported messages, field statistics, anomaly
 * baselines and findings, comparison runs, regression suites, saved searches and resubmit runs;
 * Down removes it. Each table has a bigint identity Id, starting at 1 and stepping by 1, as its
 * primary key. Up creates each table that has a foreign key after the table it references, then
 * adds the indexes. Four cascading foreign keys tie baseline stats, regression cases, and resubmit
 * logs and problems to their parents; every other id column is a plain bigint the database does
 * not check.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HL7Insight.Data.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // WorkspaceId has no foreign key to Workspaces, so the database neither checks it nor
            // removes baselines when a workspace row is deleted; PeriodStart and PeriodEnd may
            // each be null.
            migrationBuilder.CreateTable(
                name: "AnomalyBaselines",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    WorkspaceId = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PeriodEnd = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Constraint names follow the EF Core PK_ convention; a later migration that
                    // alters a key must use these exact names.
                    table.PrimaryKey("PK_AnomalyBaselines", x => x.Id);
                });

            // BaselinePct, CurrentPct and ZScore are SQL float, an 8-byte double matching the .NET
            // doubles; BaselineId is indexed but has no foreign key, so deleting a baseline, which
            // cascades to its stats, leaves these rows.
            migrationBuilder.CreateTable(
                name: "AnomalyRunFindings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    BaselineId = table.Column<long>(type: "bigint", nullable: false),
                    RunAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FieldPath = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    BaselinePct = table.Column<double>(type: "float", nullable: false),
                    CurrentPct = table.Column<double>(type: "float", nullable: false),
                    ZScore = table.Column<double>(type: "float", nullable: false),
                    Severity = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnomalyRunFindings", x => x.Id);
                });

            // RunId points at ComparisonRuns without a foreign key; Kind and Severity are stored
            // as ints, and LeftValue and RightValue are the only nullable text columns here.
            migrationBuilder.CreateTable(
                name: "ComparisonDifferences",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunId = table.Column<long>(type: "bigint", nullable: false),
                    PairKey = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Location = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    Severity = table.Column<int>(type: "int", nullable: false),
                    LeftValue = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RightValue = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComparisonDifferences", x => x.Id);
                });

            // Summary of one comparison: PairingMode as an int and four bigint counts;
            // LeftWorkspaceId and RightWorkspaceId have neither an index nor a foreign key.
            migrationBuilder.CreateTable(
                name: "ComparisonRuns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LeftWorkspaceId = table.Column<long>(type: "bigint", nullable: false),
                    RightWorkspaceId = table.Column<long>(type: "bigint", nullable: false),
                    PairingMode = table.Column<int>(type: "int", nullable: false),
                    RunAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PairedCount = table.Column<long>(type: "bigint", nullable: false),
                    IdenticalCount = table.Column<long>(type: "bigint", nullable: false),
                    UnpairedLeftCount = table.Column<long>(type: "bigint", nullable: false),
                    UnpairedRightCount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComparisonRuns", x => x.Id);
                });

            // Per-workspace statistics for each message type and field path; TopValuesJson is text
            // the database does not interpret, and Overflowed is a bit flag.
            migrationBuilder.CreateTable(
                name: "FieldStatistics",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    WorkspaceId = table.Column<long>(type: "bigint", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FieldPath = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TotalCount = table.Column<long>(type: "bigint", nullable: false),
                    NullCount = table.Column<long>(type: "bigint", nullable: false),
                    DistinctCount = table.Column<long>(type: "bigint", nullable: false),
                    TopValuesJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Overflowed = table.Column<bool>(type: "bit", nullable: false),
                    ComputedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FieldStatistics", x => x.Id);
                });

            // Every string column is non-null nvarchar(max), so a missing header value must be
            // written as an empty string, not null; only MessageTimestamp may be null.
            migrationBuilder.CreateTable(
                name: "Messages",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    WorkspaceId = table.Column<long>(type: "bigint", nullable: false),
                    ControlId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TriggerEvent = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SendingApp = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SendingFacility = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReceivingApp = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReceivingFacility = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MessageTimestamp = table.Column<DateTime>(type: "datetime2", nullable: true),
                    SequenceInSource = table.Column<long>(type: "bigint", nullable: false),
                    SourceFile = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RawText = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Messages", x => x.Id);
                });

            // Deleting a suite row also deletes its cases through the cascade on RegressionCases.
            migrationBuilder.CreateTable(
                name: "RegressionSuites",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegressionSuites", x => x.Id);
                });

            // MaxAttempts, BaseDelayMs and ExponentialBackoff correspond to the three RetryPolicy
            // parameters, and NackHandling is an int; if it holds the NackHandling enum, Stop is
            // 0, Skip 1 and Retry 2, so reordering that enum would change the meaning of stored
            // rows. FinishedAt and StopReason are nullable, so a row can be written with no end
            // time or stop reason.
            migrationBuilder.CreateTable(
                name: "ResubmitRuns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    StartedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    SourceKind = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SourceDetail = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Host = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Port = table.Column<int>(type: "int", nullable: false),
                    UseTls = table.Column<bool>(type: "bit", nullable: false),
                    MaxAttempts = table.Column<int>(type: "int", nullable: false),
                    BaseDelayMs = table.Column<int>(type: "int", nullable: false),
                    ExponentialBackoff = table.Column<bool>(type: "bit", nullable: false),
                    NackHandling = table.Column<int>(type: "int", nullable: false),
                    Sent = table.Column<long>(type: "bigint", nullable: false),
                    Acked = table.Column<long>(type: "bigint", nullable: false),
                    Nacked = table.Column<long>(type: "bigint", nullable: false),
                    Failed = table.Column<long>(type: "bigint", nullable: false),
                    StopReason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MessageLogEnabled = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitRuns", x => x.Id);
                });

            // Name is nvarchar(256), unlike the other name columns, which lets it be the key of
            // the unique index at the end of Up; SQL Server cannot use nvarchar(max) as an index
            // key.
            migrationBuilder.CreateTable(
                name: "SavedSearches",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Expression = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SavedSearches", x => x.Id);
                });

            // No foreign key references Workspaces, so the database allows deleting a workspace
            // while Messages, FieldStatistics, AnomalyBaselines or ComparisonRuns rows still hold
            // its id.
            migrationBuilder.CreateTable(
                name: "Workspaces",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    MessageCount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Workspaces", x => x.Id);
                });

            // Created after AnomalyBaselines because its foreign key needs that table to exist;
            // holds counts and top values per message type and field for one baseline.
            migrationBuilder.CreateTable(
                name: "AnomalyBaselineStats",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    BaselineId = table.Column<long>(type: "bigint", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FieldPath = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TotalCount = table.Column<long>(type: "bigint", nullable: false),
                    NullCount = table.Column<long>(type: "bigint", nullable: false),
                    TopValuesJson = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnomalyBaselineStats", x => x.Id);
                    // Cascade: deleting a baseline row deletes all its stats rows in the same
                    // statement.
                    table.ForeignKey(
                        name: "FK_AnomalyBaselineStats_AnomalyBaselines_BaselineId",
                        column: x => x.BaselineId,
                        principalTable: "AnomalyBaselines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after RegressionSuites for its foreign key; LastResult is a nullable bit and
            // LastRunAt a nullable datetime2, so a case can be stored with no result or run time.
            migrationBuilder.CreateTable(
                name: "RegressionCases",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SuiteId = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InputMessage = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ExpectedExpression = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LastResult = table.Column<bool>(type: "bit", nullable: true),
                    LastRunAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegressionCases", x => x.Id);
                    // Cascade: deleting a suite deletes its cases.
                    table.ForeignKey(
                        name: "FK_RegressionCases_RegressionSuites_SuiteId",
                        column: x => x.SuiteId,
                        principalTable: "RegressionSuites",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after ResubmitRuns for its foreign key; SentBytes is varbinary(max), so raw
            // bytes rather than text are kept next to the Encoding name, and SourceMessageId is a
            // nullable bigint with no foreign key to Messages.
            migrationBuilder.CreateTable(
                name: "ResubmitMessageLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunId = table.Column<long>(type: "bigint", nullable: false),
                    Sequence = table.Column<long>(type: "bigint", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    Origin = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ControlId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    ElapsedMs = table.Column<long>(type: "bigint", nullable: false),
                    AckCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Encoding = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SentBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    SourceMessageId = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitMessageLogs", x => x.Id);
                    // Cascade: deleting a run deletes its message log rows; ResubmitProblems below
                    // cascades the same way.
                    table.ForeignKey(
                        name: "FK_ResubmitMessageLogs_ResubmitRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "ResubmitRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Identifying columns such as Sequence, Origin, Kind and Snippet are non-null, while
            // the ACK round trip, code, control id, text, error and attempt log may each be null.
            migrationBuilder.CreateTable(
                name: "ResubmitProblems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunId = table.Column<long>(type: "bigint", nullable: false),
                    Sequence = table.Column<long>(type: "bigint", nullable: false),
                    Origin = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    MessageType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ControlId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Snippet = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    ElapsedMs = table.Column<long>(type: "bigint", nullable: false),
                    AckRoundTripMs = table.Column<long>(type: "bigint", nullable: true),
                    AckCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AckControlId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AckText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Error = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AttemptLogJson = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResubmitProblems", x => x.Id);
                    // Because both child tables cascade, deleting one ResubmitRuns row clears its
                    // log and problem rows together.
                    table.ForeignKey(
                        name: "FK_ResubmitProblems_ResubmitRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "ResubmitRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A plain non-unique index, so looking up baselines by workspace needs no table scan;
            // it enforces nothing.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyBaselines_WorkspaceId",
                table: "AnomalyBaselines",
                column: "WorkspaceId");

            // SQL Server does not index foreign key columns by itself; without this index, each
            // cascade from AnomalyBaselines would scan the stats table.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyBaselineStats_BaselineId",
                table: "AnomalyBaselineStats",
                column: "BaselineId");

            // Indexed although no foreign key exists, which supports looking up findings by
            // baseline.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyRunFindings_BaselineId",
                table: "AnomalyRunFindings",
                column: "BaselineId");

            // RunId leads the composite key, so the index serves lookups by run alone or by run
            // and kind, but not by Kind alone.
            migrationBuilder.CreateIndex(
                name: "IX_ComparisonDifferences_RunId_Kind",
                table: "ComparisonDifferences",
                columns: new[] { "RunId", "Kind" });

            // Supports loading the statistics of one workspace.
            migrationBuilder.CreateIndex(
                name: "IX_FieldStatistics_WorkspaceId",
                table: "FieldStatistics",
                column: "WorkspaceId");

            // Supports listing the messages of one workspace without scanning every workspace's
            // rows.
            migrationBuilder.CreateIndex(
                name: "IX_Messages_WorkspaceId",
                table: "Messages",
                column: "WorkspaceId");

            // Serves the RegressionCases foreign key and its cascade from suites.
            migrationBuilder.CreateIndex(
                name: "IX_RegressionCases_SuiteId",
                table: "RegressionCases",
                column: "SuiteId");

            // Not unique, so the database accepts two rows with the same run and sequence; with
            // RunId leading it also serves the foreign key's cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ResubmitMessageLogs_RunId_Sequence",
                table: "ResubmitMessageLogs",
                columns: new[] { "RunId", "Sequence" });

            // Same shape as the message log index: non-unique, RunId first, then Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_ResubmitProblems_RunId_Sequence",
                table: "ResubmitProblems",
                columns: new[] { "RunId", "Sequence" });

            // Unique: inserting a saved search whose Name already exists fails; whether that
            // comparison ignores case depends on the column's collation.
            migrationBuilder.CreateIndex(
                name: "IX_SavedSearches_Name",
                table: "SavedSearches",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first: AnomalyBaselineStats must be gone before AnomalyBaselines can
            // be dropped, since its foreign key still references it; indexes are dropped with
            // their tables, so Down needs no DropIndex.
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

            // RegressionCases is dropped before RegressionSuites, for the same reason.
            migrationBuilder.DropTable(
                name: "RegressionCases");

            // Both child tables of ResubmitRuns are dropped here, before ResubmitRuns at the end.
            migrationBuilder.DropTable(
                name: "ResubmitMessageLogs");

            migrationBuilder.DropTable(
                name: "ResubmitProblems");

            migrationBuilder.DropTable(
                name: "SavedSearches");

            // Workspaces could be dropped at any point, since no foreign key references it.
            migrationBuilder.DropTable(
                name: "Workspaces");

            // The parent tables come last, once every table that references them is gone.
            migrationBuilder.DropTable(
                name: "AnomalyBaselines");

            migrationBuilder.DropTable(
                name: "RegressionSuites");

            migrationBuilder.DropTable(
                name: "ResubmitRuns");
        }
    }
}
