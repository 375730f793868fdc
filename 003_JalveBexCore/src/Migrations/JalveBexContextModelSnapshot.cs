/*
 * Records the EF Core model for JalveBexContext as the snapshot the tooling compares against when
 * adding the next migration. It describes a single entity mapped to the SelridorSettings table,
 * and it matches the target model of Update1.
 */
using JalveBex.Core.DataModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;

namespace JalveBex.Core.Migrations
{
	[DbContext(typeof(JalveBexContext))]
	class JalveBexContextModelSnapshot : ModelSnapshot
	{
		protected override void BuildModel(ModelBuilder modelBuilder)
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
