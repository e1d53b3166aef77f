/*
 * Entity Framework Core context for the feedback table. Queries run without change tracking, and
 * the two list properties of a feedback are stored as JSON text columns.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using GALREVAN.ContentService.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.ContentService.DB
{
    public class ContentServiceDbContext : DbContext
    {
        public ContentServiceDbContext(DbContextOptions<ContentServiceDbContext> options)
            : base(options)
        {
            // Queried entities come back detached, so edits to them reach the database only when
            // they are attached again, for example through Update.
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        public DbSet<FeedbackEntity> Feedbacks { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var feedback = modelBuilder.Entity<FeedbackEntity>();
            feedback.Property(x => x.MetadataContentObjs).HasConversion(JsonColumn<MetadataValue>());
            feedback.Property(x => x.FeedbackProcesses).HasConversion(JsonColumn<FeedbackProcess>());
        }

        /// <summary>
        /// Uses default System.Text.Json settings, so a list holding one value with Name k and
        /// Value v becomes the text [{"Name":"k","Value":"v"}].
        /// </summary>
        private static ValueConverter<List<T>, string> JsonColumn<T>()
        {
            return new ValueConverter<List<T>, string>(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                v => JsonSerializer.Deserialize<List<T>>(v, (JsonSerializerOptions)null));
        }
    }
}
