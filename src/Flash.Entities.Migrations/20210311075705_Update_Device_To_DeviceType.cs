/*
 * An EF Core migration that rebuilds the FirmwareUpdateInfo table. Up and Down each drop the table
 * and create it again with the same five columns, so applying or reverting it leaves the same
 * schema and an empty table.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flash.Entities.Migrations
{
    [ExcludeFromCodeCoverage]
    public partial class Update_Device_To_DeviceType : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop comes first because CreateTable would fail while a table of that name still
            // exists, and any rows stored there are discarded.
            migrationBuilder.DropTable("FirmwareUpdateInfo");

            // FirmwareUpdateSuccessful is the only nullable column, so a row can exist before any
            // outcome is recorded.
            migrationBuilder.CreateTable(
                name: "FirmwareUpdateInfo",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceType = table.Column<ushort>(nullable: false),
                    FirmwareVersion = table.Column<string>(nullable: false),
                    FirmwareUpdateRequired = table.Column<bool>(nullable: false),
                    FirmwareUpdateSuccessful = table.Column<bool>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the primary key, and the Sqlite:Autoincrement annotation has SQLite
                    // assign its value on insert.
                    table.PrimaryKey("PK_FirmwareUpdateInfo", x => x.Id);
                });
        }

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Mirrors Down step for step, so migrating in either direction yields the same table.
            migrationBuilder.DropTable("FirmwareUpdateInfo");

            migrationBuilder.CreateTable(
                name: "FirmwareUpdateInfo",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceType = table.Column<ushort>(nullable: false),
                    FirmwareVersion = table.Column<string>(nullable: false),
                    FirmwareUpdateRequired = table.Column<bool>(nullable: false),
                    FirmwareUpdateSuccessful = table.Column<bool>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FirmwareUpdateInfo", x => x.Id);
                });
        }
    }
}
