/*
 * Migration that creates the SelridorSettings table and drops it again when rolled back. Up builds
 * the table with ID as its non-null primary key and ModificationDate as a required column. It also
 * adds nullable text columns for the agent data, capped at 255 characters for AgentName and 1024
 * for SecurePassword. BuildTargetModel describes the model this migration leaves behind, the same
 * one the snapshot holds, so later migrations can be diffed against it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace JalveBex.Core.Data.Migrations
{
    [DbContext(typeof(JalveBexContext))]
    [Migration("20171003091243_Update1")]
    public class Update1 : Migration
    {
        /// <summary>
        /// Runs when the migration is applied. Every column except ID and ModificationDate accepts
        /// null, matching the entity's nullable string properties.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
        name: "SelridorSettings",
        columns: table => new
        {
            ID = table.Column<string>(nullable: false),
            AgentGuid = table.Column<string>(nullable: true),
            AgentName = table.Column<string>(maxLength: 255, nullable: true),
            SelridorServer = table.Column<string>(nullable: true),
            ModificationDate = table.Column<DateTime>(nullable: false),
            SecurePassword = table.Column<string>(maxLength: 1024, nullable: true)
        },
        constraints: table =>
        {
            // Names the key constraint PK_SelridorSettings over ID, so two rows cannot share an
            // ID.
            table.PrimaryKey("PK_SelridorSettings", x => x.ID);
        });
        }        

        /// <summary>
        /// Reverses Up by dropping the whole table, which discards every stored settings row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SelridorSettings");
        }        

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.2");

            modelBuilder.Entity("JalveBex.Core.DTO.SelridorSettings", b =>
            {
                b.Property<string>("ID")
                    .ValueGeneratedOnAdd();

                b.Property<string>("AgentGuid");

                b.Property<string>("AgentName")
                    .HasMaxLength(255);

                b.Property<string>("SelridorServer");

                b.Property<DateTime>("ModificationDate");

                b.Property<string>("SecurePassword")
                    .HasMaxLength(1024);

                b.HasKey("ID");

                b.ToTable("SelridorSettings");
            });
        }
    }
}
