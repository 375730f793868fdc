/*
 * Records the model as the migrations tooling last saw it. It has one entity, SelridorSettings,
 * keyed by a string ID, with limits of 255 characters on AgentName and 1024 on SecurePassword. New
 * migrations are worked out by comparing the current model against this snapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace JalveBex.Core.Data.Migrations
{
    [DbContext(typeof(JalveBexContext))]
    internal class JalveBexContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.2");

            modelBuilder.Entity("JalveBex.Core.DTO.SelridorSettings", b =>
            {
                // Marks ID as generated on insert, while BaseEntity already fills it with a new
                // GUID on construction.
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
