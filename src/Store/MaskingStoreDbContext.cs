/*
 * Maps the masking store onto four tables whose names start with DbMasking_: profiles, rules,
 * profile users and the audit log. Rules and user assignments belong to a profile through
 * ProfileId and are deleted with it. Every enum column is stored as text of at most 32 characters,
 * and the unique indexes keep names and per-profile entries from repeating.
 */
using Microsoft.EntityFrameworkCore;
using DalmeBex.Models;

namespace DalmeBex.Store
{
    /// <summary>Default, library-owned EF Core store for masking profiles and rules.</summary>
    public class MaskingStoreDbContext : DbContext
    {
        /// <summary>Physical table prefix used by the library-owned migrations and quoted SQL.</summary>
        public const string TablePrefix = "DbMasking_";

        /// <summary>Initializes the context.</summary>
        public MaskingStoreDbContext(DbContextOptions<MaskingStoreDbContext> options) : base(options)
        {
        }

        /// <summary>Masking profiles.</summary>
        public DbSet<MaskingProfile> Profiles => Set<MaskingProfile>();

        /// <summary>Profile rules.</summary>
        public DbSet<MaskingRule> Rules => Set<MaskingRule>();

        /// <summary>Profile user assignments.</summary>
        public DbSet<MaskingProfileUser> ProfileUsers => Set<MaskingProfileUser>();

        /// <summary>Audit history.</summary>
        public DbSet<MaskingAuditEntry> AuditEntries => Set<MaskingAuditEntry>();

        /// <inheritdoc />
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MaskingProfile>(entity =>
            {
                entity.ToTable($"{TablePrefix}Profiles");
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Name).HasMaxLength(200).IsRequired();
                // Profile names are unique across the whole store, not just within one connection.
                entity.HasIndex(x => x.Name).IsUnique();
                entity.Property(x => x.Description).HasMaxLength(2000);
                entity.Property(x => x.ConnectionName).HasMaxLength(200).IsRequired();
                entity.Property(x => x.UpdatedBy).HasMaxLength(256);
                // Enum values are stored as their member names. Renaming an enum member changes
                // the stored text, so existing rows stop mapping to it.
                entity.Property(x => x.Provider).HasConversion<string>().HasMaxLength(32);
                entity.Property(x => x.Scope).HasConversion<string>().HasMaxLength(32);
                entity.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
                // The rule and user relationships have no back-navigation on the child side.
                // Cascade delete means removing a profile removes its rules and user assignments
                // in the database.
                entity.HasMany(x => x.Rules).WithOne().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade);
                entity.HasMany(x => x.Users).WithOne().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<MaskingRule>(entity =>
            {
                entity.ToTable($"{TablePrefix}Rules");
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Schema).HasMaxLength(128);
                entity.Property(x => x.Table).HasMaxLength(128).IsRequired();
                entity.Property(x => x.Column).HasMaxLength(128).IsRequired();
                entity.Property(x => x.DataType).HasMaxLength(128);
                entity.Property(x => x.Padding).HasMaxLength(100);
                entity.Property(x => x.Category).HasConversion<string>().HasMaxLength(32);
                entity.Property(x => x.FunctionType).HasConversion<string>().HasMaxLength(32);
                // The random range bounds are stored with 28 digits in total and 6 of them after
                // the decimal point.
                entity.Property(x => x.RandomStart).HasPrecision(28, 6);
                entity.Property(x => x.RandomEnd).HasPrecision(28, 6);
                // Allows at most one rule per column of a given schema and table within a profile.
                entity.HasIndex(x => new { x.ProfileId, x.Schema, x.Table, x.Column }).IsUnique();
                // Key is not mapped, so it has no column and cannot be used in database queries.
                entity.Ignore(x => x.Key);
            });
            modelBuilder.Entity<MaskingProfileUser>(entity =>
            {
                entity.ToTable($"{TablePrefix}ProfileUsers");
                entity.HasKey(x => x.Id);
                entity.Property(x => x.UserName).HasMaxLength(256).IsRequired();
                // Each user name can be assigned only once per profile.
                entity.HasIndex(x => new { x.ProfileId, x.UserName }).IsUnique();
            });
            modelBuilder.Entity<MaskingAuditEntry>(entity =>
            {
                entity.ToTable($"{TablePrefix}AuditLog");
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Action).HasConversion<string>().HasMaxLength(32);
                entity.Property(x => x.ProfileName).HasMaxLength(200);
                entity.Property(x => x.ConnectionName).HasMaxLength(200);
                entity.Property(x => x.PerformedBy).HasMaxLength(256);
                // Audit rows are looked up by ProfileId. This configuration sets no foreign key or
                // delete behaviour for that column.
                entity.HasIndex(x => x.ProfileId);
            });
        }
    }
}
