/*
 * Extends the PackagesAcquisitionDetails table with six nullable datetimeoffset columns: a
 * started, completed and failed timestamp for each of two phases, package discovery and package
 * acquisition-and-processing. Up adds the columns and Down drops the same six, so applying and
 * then reverting the migration leaves the table shape as it was.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddMomentosToPackageAcquisition : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is nullable and has no default, so rows that already exist get NULL,
            // read as "no moment recorded", and the column can be added to a filled table without
            // backfilling.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "AcquireAndProcessPackagesCompleted",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "AcquireAndProcessPackagesFailed",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "AcquireAndProcessPackagesStarted",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);

            // The discovery-phase columns follow the same started, completed and failed pattern as
            // the acquisition columns above.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "PackageDescoveryCompleted",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "PackageDescoveryFailed",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "PackageDescoveryStarted",
                table: "PackagesAcquisitionDetails",
                type: "datetimeoffset",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops each column, and any timestamps stored in it are lost.
            migrationBuilder.DropColumn(
                name: "AcquireAndProcessPackagesCompleted",
                table: "PackagesAcquisitionDetails");

            migrationBuilder.DropColumn(
                name: "AcquireAndProcessPackagesFailed",
                table: "PackagesAcquisitionDetails");

            migrationBuilder.DropColumn(
                name: "AcquireAndProcessPackagesStarted",
                table: "PackagesAcquisitionDetails");

            // Names are matched as plain strings, so each drop must use exactly the spelling that
            // Up used, PackageDescovery included.
            migrationBuilder.DropColumn(
                name: "PackageDescoveryCompleted",
                table: "PackagesAcquisitionDetails");

            migrationBuilder.DropColumn(
                name: "PackageDescoveryFailed",
                table: "PackagesAcquisitionDetails");

            migrationBuilder.DropColumn(
                name: "PackageDescoveryStarted",
                table: "PackagesAcquisitionDetails");
        }
    }
}
