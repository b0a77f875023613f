/*
 * Removes the user, role and user-role tables in Up. Down rebuilds them with the same columns,
 * keys, cascading foreign keys and RoleId index as the starting schema, so rolling back leaves
 * empty tables and does not restore the rows dropped in Up.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Storages.Entities;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flash.Entities.Migrations
{
    /// <summary>
    /// The local users and roles left the database (the 20210619 target model no longer has them).
    /// </summary>
    [DbContext(typeof(FlashDbContext))]
    [Migration("20210520080000_DropIdentityTables")]
    [ExcludeFromCodeCoverage]
    public class DropIdentityTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The join table goes first because its foreign keys reference both FlashUsers and
            // Roles.
            migrationBuilder.DropTable(name: "FlashUserRoles");
            migrationBuilder.DropTable(name: "FlashUsers");
            migrationBuilder.DropTable(name: "Roles");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down recreates the referenced tables before the join table whose foreign keys need
            // them.
            migrationBuilder.CreateTable(
                name: "FlashUsers",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsForcePasswordChange = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    Password = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Surename = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_FlashUsers", x => x.Login));

            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Uuid = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    IsVisible = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Roles", x => x.Uuid));

            migrationBuilder.CreateTable(
                name: "FlashUserRoles",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlashUserRoles", x => new { x.Login, x.RoleId });
                    // The positional arguments here are name, column, principal table and
                    // principal column, giving the same links as the named form in the starting
                    // schema.
                    table.ForeignKey("FK_FlashUserRoles_FlashUsers_Login", x => x.Login, "FlashUsers", "Login",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey("FK_FlashUserRoles_Roles_RoleId", x => x.RoleId, "Roles", "Uuid",
                        onDelete: ReferentialAction.Cascade);
                });

            // Restores the index on RoleId. No separate index on Login is needed because the
            // composite primary key begins with it.
            migrationBuilder.CreateIndex(name: "IX_FlashUserRoles_RoleId", table: "FlashUserRoles", column: "RoleId");
        }
    }
}
