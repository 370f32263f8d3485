/*
 * Entity Framework Core context built from injected options; its model hook adds nothing beyond
 * the base configuration.
 */
using Microsoft.EntityFrameworkCore;

namespace DairyPro.API.Data
{
    public class DairyProDbContext : DbContext
    {
        public DairyProDbContext(DbContextOptions<DairyProDbContext> options)
            : base(options) { }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

        }
    }
}
