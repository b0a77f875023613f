/*
 * Entity Framework Core migration that adds two tables, each keyed by a login of up to 20
 * characters: one tracks a required attempt count with an optional lock time, the other an
 * optional refresh token and its expiration. Down drops both tables again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flash.Entities.Migrations
{
    /// <inheritdoc />
    public partial class AddFlashUserLoginAttempts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Attempts is required, while LockUntil may be null, so a row can exist without any
            // lock time set.
            migrationBuilder.CreateTable(
                name: "FlashUserLoginAttempts",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LockUntil = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // With Login as the key, a second insert for the same login fails, so later
                    // attempts must update the existing row.
                    table.PrimaryKey("PK_FlashUserLoginAttempts", x => x.Login);
                });

            // One row per login here too, so each login holds at most one refresh token at a time.
            migrationBuilder.CreateTable(
                name: "FlashUserTokens",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    RefreshToken = table.Column<int>(type: "TEXT", maxLength: 40, nullable: true),
                    TokenExpiration = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlashUserTokens", x => x.Login);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored attempt count and lock time.
            migrationBuilder.DropTable(
                name: "FlashUserLoginAttempts");

            // Neither table references the other, so the drop order carries no constraint.
            migrationBuilder.DropTable(
                name: "FlashUserTokens");
        }
    }
}
