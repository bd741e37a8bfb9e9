/*
 * Creates the store's four tables: the audit log, profiles, profile users and rules. Users and
 * rules point to their profile and are deleted with it by cascade. The audit log has no foreign
 * key, so its entries outlive a deleted profile. Unique indexes keep profile names distinct, list
 * each user once per profile and allow only one rule per column. Down drops the tables in an order
 * where no table is dropped while another still references it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalmeBex.Store.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ProfileId here is nullable and has no foreign key, so an entry can refer to a
            // profile that has been deleted.
            migrationBuilder.CreateTable(
                name: "DbMasking_AuditLog",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Action = table.Column<string>(maxLength: 32, nullable: false),
                    ProfileId = table.Column<int>(nullable: true),
                    ProfileName = table.Column<string>(maxLength: 200, nullable: false),
                    ConnectionName = table.Column<string>(maxLength: 200, nullable: false),
                    PerformedBy = table.Column<string>(maxLength: 256, nullable: true),
                    Success = table.Column<bool>(nullable: false),
                    StatementsExecuted = table.Column<int>(nullable: false),
                    Script = table.Column<string>(nullable: true),
                    Error = table.Column<string>(nullable: true),
                    Timestamp = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DbMasking_AuditLog", x => x.Id);
                });

            // Provider, Scope and Status are stored as text of up to 32 characters.
            migrationBuilder.CreateTable(
                name: "DbMasking_Profiles",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(maxLength: 200, nullable: false),
                    Description = table.Column<string>(maxLength: 2000, nullable: true),
                    ConnectionName = table.Column<string>(maxLength: 200, nullable: false),
                    Provider = table.Column<string>(maxLength: 32, nullable: false),
                    Scope = table.Column<string>(maxLength: 32, nullable: false),
                    Status = table.Column<string>(maxLength: 32, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(nullable: false),
                    LastAppliedAt = table.Column<DateTimeOffset>(nullable: true),
                    UpdatedBy = table.Column<string>(maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DbMasking_Profiles", x => x.Id);
                });

            // Holds the user names listed in a profile, one row per name.
            migrationBuilder.CreateTable(
                name: "DbMasking_ProfileUsers",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(nullable: false),
                    UserName = table.Column<string>(maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DbMasking_ProfileUsers", x => x.Id);
                    // Deleting a profile row also deletes its users.
                    table.ForeignKey(
                        name: "FK_DbMasking_ProfileUsers_DbMasking_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "DbMasking_Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per masked column; Prefix, Padding, Suffix and the two random bounds are
            // stored on every rule whatever its function type.
            migrationBuilder.CreateTable(
                name: "DbMasking_Rules",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(nullable: false),
                    Schema = table.Column<string>(maxLength: 128, nullable: false),
                    Table = table.Column<string>(maxLength: 128, nullable: false),
                    Column = table.Column<string>(maxLength: 128, nullable: false),
                    DataType = table.Column<string>(maxLength: 128, nullable: true),
                    Category = table.Column<string>(maxLength: 32, nullable: false),
                    FunctionType = table.Column<string>(maxLength: 32, nullable: false),
                    Prefix = table.Column<int>(nullable: false),
                    Padding = table.Column<string>(maxLength: 100, nullable: false),
                    Suffix = table.Column<int>(nullable: false),
                    RandomStart = table.Column<decimal>(precision: 28, scale: 6, nullable: false),
                    RandomEnd = table.Column<decimal>(precision: 28, scale: 6, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DbMasking_Rules", x => x.Id);
                    // Deleting a profile row also deletes its rules.
                    table.ForeignKey(
                        name: "FK_DbMasking_Rules_DbMasking_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "DbMasking_Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Supports the audit query that filters by profile.
            migrationBuilder.CreateIndex(
                name: "IX_DbMasking_AuditLog_ProfileId",
                table: "DbMasking_AuditLog",
                column: "ProfileId");

            // The database itself rejects a second profile with the same name, even if a save gets
            // past the store's own check.
            migrationBuilder.CreateIndex(
                name: "IX_DbMasking_Profiles_Name",
                table: "DbMasking_Profiles",
                column: "Name",
                unique: true);

            // A profile whose user list holds the same name twice fails when it is saved.
            migrationBuilder.CreateIndex(
                name: "IX_DbMasking_ProfileUsers_ProfileId_UserName",
                table: "DbMasking_ProfileUsers",
                columns: new[] { "ProfileId", "UserName" },
                unique: true);

            // A profile can have at most one rule for each schema, table and column.
            migrationBuilder.CreateIndex(
                name: "IX_DbMasking_Rules_ProfileId_Schema_Table_Column",
                table: "DbMasking_Rules",
                columns: new[] { "ProfileId", "Schema", "Table", "Column" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The audit log has no relations, so it can go first.
            migrationBuilder.DropTable(
                name: "DbMasking_AuditLog");

            migrationBuilder.DropTable(
                name: "DbMasking_ProfileUsers");

            migrationBuilder.DropTable(
                name: "DbMasking_Rules");

            // Profiles go last, after the tables whose foreign keys point to it.
            migrationBuilder.DropTable(
                name: "DbMasking_Profiles");
        }
    }
}
