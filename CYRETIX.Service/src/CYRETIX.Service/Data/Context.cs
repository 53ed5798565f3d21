/*
 * Entity Framework Core context that maps the service's tables: installation history, install
 * packages, machines, products and their versions and releases, registered entities, version
 * management rules, the licensing entities and a schema table. Each DbSet exposes one table.
 * OnModelCreating sets the table names, the composite keys and the relationships, and every
 * relationship configured there uses NoAction on delete, so the database never cascades a delete.
 * ConfigureConventions makes every Version property map to a text column through the converter
 * below.
 */
using CYRETIX.Service.Data.Tables;
using CYRETIX.Service.Data.Tables.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Attribute = CYRETIX.Service.Data.Tables.Licensing.Attribute;

namespace CYRETIX.Service.Data
{
	public class CyretixDbContext : DbContext
	{
		/// <summary>
		/// Receives already-built options (provider, connection string) and hands them to
		/// DbContext. No configuration of its own happens here.
		/// </summary>
		public CyretixDbContext(DbContextOptions<CyretixDbContext> options)
			: base(options)
		{
		}

        public virtual DbSet<DynamicConfig> DynamicConfigs { get; set; }
        public virtual DbSet<InstallationHistory> InstallationHistories { get; set; }
		public virtual DbSet<InstallPackageInformation> InstallPackages { get; set; }
        public virtual DbSet<MachineInformation> Machines { get; set; }
		public virtual DbSet<Product> Products { get; set; }
		public virtual DbSet<ProductApplicationData> ProductApplicationData { get; set; }
        public virtual DbSet<ProductFamily> ProductFamilies { get; set; }
		public virtual DbSet<ProductVersion> ProductVersions { get; set; }
        public virtual DbSet<ProductVersionRelease> ProductVersionReleases { get; set; }
        public virtual DbSet<RegisteredEntity> RegisteredEntities { get; set; }
		/// <summary>
		/// The set name differs from both the entity and the table name "ProductVersionManagement"
		/// set in OnModelCreating.
		/// </summary>
		public virtual DbSet<ProductVersionManagement> ManagementRules { get; set; }

		#region Licensing Entities

		public virtual DbSet<Attribute> Attributes { get; set; }
		public virtual DbSet<ProductLicenseAttribute> ProductLicenseAttributes { get; set; }
		public virtual DbSet<Feature> Features { get; set; }
		public virtual DbSet<ProductFeature> ProductFeatures { get; set; }
		public virtual DbSet<ProductLicense> ProductLicenses { get; set; }
		public virtual DbSet<LicenseValidationMap> LicenseValidationMaps { get; set; }
		public virtual DbSet<ProductLicenseExtension> ProductLicenseExtensions { get; set; }

		#endregion
		public virtual DbSet<Schema> Schemata { get; set; }

		/// <summary>
		/// Stores <see cref="Version"/> properties as text (e.g. "1.2.3.4"). Text does not order as versions do (1.10 &lt; 1.9),
		/// so versions are compared in memory, not in queries.
		/// </summary>
		protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
			=> configurationBuilder.Properties<Version>().HaveConversion<VersionToStringConverter>();

		/// <summary>
		/// The string side is Version.ToString(), which writes only the components that were set
		/// (new Version(1, 2) becomes "1.2"). On read, Version.Parse throws if a stored value is
		/// not a valid version string, so such a row cannot be loaded.
		/// </summary>
		private sealed class VersionToStringConverter() : ValueConverter<Version, string>(v => v.ToString(), s => Version.Parse(s));
		
		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.Entity<DynamicConfig>(entity =>
			{
				entity.ToTable("DynamicConfig");
			});

			modelBuilder.Entity<InstallationHistory>(entity =>
			{
				entity.ToTable("InstallationHistory");
				// One history row per machine, product and install time. A second install of the
				// same product on the same machine with an identical timestamp would violate this
				// key.
				entity.HasKey(ih => new
				{
					ih.MachineInformationId,
					ih.ProductId,
					ih.InstallDateTimeUtc

				});

				 // With NoAction, deleting a machine, product or package that history rows still
				 // reference fails in the database. The referencing history rows must be removed
				 // first.
				 entity.HasOne(ih => ih.MachineInformation)
					 .WithMany(mi => mi.InstallationHistories)
					 .HasForeignKey(ih => ih.MachineInformationId)
					 .OnDelete(DeleteBehavior.NoAction);

				 entity.HasOne(ih => ih.Product)
					 .WithMany(p => p.InstallationHistories)
					 .HasForeignKey(ih => ih.ProductId)
					 .OnDelete(DeleteBehavior.NoAction);

				 entity.HasOne(ih => ih.InstallPackageInformation)
					 .WithMany(ipi => ipi.InstallationHistories)
					 .HasForeignKey(ih => ih.InstallPackageInformationId)
					 .OnDelete(DeleteBehavior.NoAction);
			});

			modelBuilder.Entity<InstallPackageInformation>(entity =>
			{
				entity.ToTable("InstallPackageInformation");

				entity.HasOne(ipi => ipi.Product)
					.WithMany(p => p.InstallPackages)
					.HasForeignKey(ipi => ipi.ProductId)
					.OnDelete(DeleteBehavior.NoAction);
			});

			modelBuilder.Entity<MachineInformation>(entity =>
            {
	            entity.ToTable("MachineInformation");
            });

			modelBuilder.Entity<Product>(entity =>
			{
				entity.ToTable("Product");

				entity.HasOne(p => p.ProductFamily)
					.WithMany(pf => pf.Products)
					.HasForeignKey(p => p.ProductFamilyId)
					.OnDelete(DeleteBehavior.NoAction);

		    });

			modelBuilder.Entity<ProductApplicationData>(entity =>
			{
				entity.ToTable("ProductApplicationData");
				// Same pattern as installation history: a machine reports for a product once per
				// ReportDateTimeUtc value.
				entity.HasKey(pad => new
				{
					pad.MachineInformationId,
					pad.ProductId,
					pad.ReportDateTimeUtc
				});
				entity.HasOne(pad => pad.MachineInformation)
					.WithMany(mp => mp.ProductApplicationData)
					.HasForeignKey(pad => pad.MachineInformationId)
					.OnDelete(DeleteBehavior.NoAction);

				entity.HasOne(pad => pad.Product)
					.WithMany(p => p.ProductApplicationData)
					.HasForeignKey(pad => pad.ProductId)
					.OnDelete(DeleteBehavior.NoAction);
			});

			modelBuilder.Entity<ProductFamily>(entity =>
			{
				entity.ToTable("ProductFamily");
			});

			modelBuilder.Entity<ProductVersion>(entity =>
			{
				entity.ToTable("ProductVersion");

				// ProductVersion's Id is both its primary key and the foreign key to Product. That
				// makes this a one-to-one where a version row can only exist with the Id of an
				// existing product.
				entity.HasOne(pv => pv.Product)
					.WithOne(p => p.ProductVersion)
					.HasForeignKey<ProductVersion>(pv => pv.Id)
					.OnDelete(DeleteBehavior.NoAction);
            });

            modelBuilder.Entity<ProductVersionRelease>(entity =>
            {
	            entity.ToTable("ProductVersionRelease");

	            // A product can have many releases, while each release points back to one product
	            // through ProductId.
	            entity.HasOne(pvr => pvr.Product)
		            .WithMany(p => p.Releases)
		            .HasForeignKey(pvr => pvr.ProductId)
		            .OnDelete(DeleteBehavior.NoAction);

				// The foreign key lives on the release, and in a one-to-one EF Core makes
				// InstallPackageInformationId unique. A package can therefore be tied to at most
				// one release.
				entity.HasOne(pvr => pvr.InstallPackageInformation)
					.WithOne(ipi => ipi.Release)
					.HasForeignKey<ProductVersionRelease>(pvr => pvr.InstallPackageInformationId)
					.OnDelete(DeleteBehavior.NoAction);
			});

            modelBuilder.Entity<RegisteredEntity>(entity =>
            {
	            entity.ToTable("RegisteredEntity");
	            // GlobalId alone is the key. The anonymous type with a single member is equivalent
	            // to keying on the property directly.
	            entity.HasKey(re => new { re.GlobalId });
            });

            #region Licensing

            modelBuilder.Entity<ProductLicense>(entity =>
			{
				entity.ToTable("ProductLicense");
				// At most one license per entity per product. This composite key is what the
				// attribute and feature join tables reference.
				entity.HasKey(pl => new 
				{
					pl.EntityId,
					pl.ProductId
				}); 
			});

			modelBuilder.Entity<Attribute>(entity =>
			{
				entity.ToTable("Attribute");
				entity.HasKey(pa => pa.Id); //Explicitly state that Id is the primary key for this entity (not required when the key is Id)
				//NOTE:  In a many to many relationship, the relationship can be defined only on one side, so it is defined on the dependent entity (the entity with the foreign key)
			});

			modelBuilder.Entity<Feature>(entity =>
			{
				entity.ToTable("Feature");
				entity.HasKey(pf => pf.Id);
			});

			// Join table between a license and its attributes. The composite foreign key below
			// lists EntityId then ProductId, matching the order of ProductLicense's key.
			modelBuilder.Entity<ProductLicenseAttribute>(entity =>
			{
				entity.ToTable("ProductLicenseAttribute");
				entity.HasKey(pla =>
				new
				{
					pla.EntityId,
					pla.ProductId,
					pla.AttributeId
				}); //When you have a many to many relationship, you need to define a composite primary key... Here is the explicit definition of that composite key, 

				//Establish the 'foreign key'
				entity.HasOne(pla => pla.ProductLicense).WithMany(pl => pl.ProductLicenseAttributes).HasForeignKey(pla => new
				{
					pla.EntityId,
					pla.ProductId
				}).OnDelete(DeleteBehavior.NoAction);

				// Each attribute can appear in many license rows. NoAction means an attribute
				// still in use cannot be deleted.
				entity.HasOne(pla => pla.Attribute).WithMany(pa => pa.ProductLicenseAttributes).HasForeignKey(pla => pla.AttributeId).OnDelete(DeleteBehavior.NoAction);
			});

			// Same structure as ProductLicenseAttribute, with features in place of attributes, so
			// the same key order and delete rules apply.
			modelBuilder.Entity<ProductFeature>(entity =>
			{
				entity.ToTable("ProductFeature");
				entity.HasKey(plf =>
				new
				{
					plf.EntityId,
					plf.ProductId,
					plf.FeatureId
				}); //When you have a many to many relationship, you need to define a composite primary key... Here is the explicit definition of that composite key, 

				//Establish the 'foreign key'
				entity.HasOne(plf => plf.ProductLicense).WithMany(pl => pl.ProductFeatures).HasForeignKey(plf => new
				{
					plf.EntityId,
					plf.ProductId
				}).OnDelete(DeleteBehavior.NoAction);

				entity.HasOne(plf => plf.Feature).WithMany(pf => pf.ProductFeatures).HasForeignKey(plf => plf.FeatureId).OnDelete(DeleteBehavior.NoAction);
			});

			modelBuilder.Entity<LicenseValidationMap>(entity =>
			{
				entity.ToTable("LicenseValidationMap");
				// Keyed by ProductId only, so each product has at most one validation map.
				entity.HasKey(lvm => lvm.ProductId);
			});

			modelBuilder.Entity<ProductVersionManagement>(entity =>
            {
                entity.ToTable("ProductVersionManagement");
                // One management rule per client and product pair.
                entity.HasKey(pvm => new
                {
                    pvm.ClientGlobalId,
                    pvm.ProductId
                });
            });

			modelBuilder.Entity<ProductLicenseExtension>(entity =>
			{
				entity.ToTable("ProductLicenseExtension");
				// Several extensions per product are allowed, told apart only by their creation
				// time.
				entity.HasKey(ple => new
				{
					ple.ProductId,
					ple.CreateDateTimeUtc
				});
			});

            #endregion

            // Only the table name is set here, so the key comes from EF Core conventions.
            modelBuilder.Entity<Schema>(entity =>
            {
                entity.ToTable("Schema");
            });
        }
	}
}
