/*
 * xUnit tests that run the registered feedback service against an in-memory SQLite database,
 * checking how it saves, finds, patches, filters, pages and deletes. xUnit builds a new instance
 * for each test, so each test gets its own connection, container, application id and empty schema.
 * Every call goes through Call in a fresh scope, so contexts are never shared, while the singleton
 * memory cache is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.ContentService.DB;
using GALREVAN.ContentService.Entities;
using GALREVAN.FeedbackService.Busines;
using GALREVAN.FeedbackService.Busines.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using Xunit;

namespace GALREVAN.FeedbackService.Busines.Tests
{
    public class FeedbackServiceTests : IDisposable
    {
        private readonly Guid _applicationId = Guid.NewGuid();

        private readonly Guid _actorId = Guid.NewGuid();

        private readonly SqliteConnection _connection;

        private readonly ServiceProvider _provider;

        public FeedbackServiceTests()
        {
            // An in-memory SQLite database exists only while a connection to it is open; handing
            // this one open connection to every context keeps the data alive across scopes until
            // Dispose.
            _connection = new SqliteConnection("Data Source=:memory:");
            _connection.Open();
            var services = new ServiceCollection();
            services.AddDbContext<ContentServiceDbContext>(options => options.UseSqlite(_connection));
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, MemoryCacheService>();
            // An empty configuration, so the registration receives no settings.
            services.RegisterFeedbackServiceComponents(new ConfigurationBuilder().Build());
            _provider = services.BuildServiceProvider();
            using var scope = _provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<ContentServiceDbContext>().Database.EnsureCreated();
        }

        /// <summary>
        /// The provider is disposed first, releasing its contexts before the connection closes, and
        /// closing the connection drops the in-memory database.
        /// </summary>
        public void Dispose()
        {
            _provider.Dispose();
            _connection.Dispose();
        }

        private async Task<T> Call<T>(Func<IFeedbackService, Task<T>> call)
        {
            using var scope = _provider.CreateScope();
            return await call(scope.ServiceProvider.GetRequiredService<IFeedbackService>());
        }

        private async Task<List<FeedbackEntity>> Save(params FeedbackEntity[] feedbacks)
        {
            return (await Call(s => s.SaveAsync(_applicationId, feedbacks, _actorId))).ToList();
        }

        private async Task<List<string>> Subjects(FeedbackQueryModel queryModel)
        {
            // Sorted by subject so the assertions do not depend on storage order; ToList runs
            // inside the scope, before the context is disposed.
            return await Call(s => Task.FromResult(s.ListAllAsync(_applicationId, queryModel).Select(x => x.Subject).OrderBy(x => x).ToList()));
        }

        [Fact]
        public async Task Register_ResolvesFeedbackService()
        {
            // Passing Task.FromResult as the call hands back the resolved service itself, so its
            // concrete type can be checked.
            Assert.IsType<FeedbackService>(await Call(Task.FromResult));
        }

        [Fact]
        public async Task Save_StampsNewEntries_SavesEachOfBatch_OverwritesExisting()
        {
            var saved = await Call(s => s.SaveAsync(_applicationId, new FeedbackEntity { Subject = "one" }, _actorId));
            // A new entry with no id is expected to get a non-empty Id, the given application id,
            // a creation date and the actor as its creator.
            Assert.NotEqual(Guid.Empty, saved.Id);
            Assert.Equal(_applicationId, saved.ApplicationId);
            Assert.NotNull(saved.CreatedOnDate);
            Assert.Equal(_actorId, saved.CreatedByUserId);

            await Save(new FeedbackEntity { Subject = "two" }, new FeedbackEntity { Subject = "three" });
            // Both entries of the batch are stored, giving three subjects in all, sorted
            // alphabetically.
            Assert.Equal(new[] { "one", "three", "two" }, await Subjects(new FeedbackQueryModel()));

            saved.Subject = "changed";
            // Saving an entity that already has an id replaces the stored row instead of adding
            // one, so Find returns the new subject.
            await Call(s => s.SaveAsync(_applicationId, saved, _actorId));
            Assert.Equal("changed", (await Call(s => s.FindAsync(_applicationId, saved.Id))).Subject);
        }

        [Fact]
        public async Task Find_GivesOwnApplicationsEntryOnly()
        {
            var saved = (await Save(new FeedbackEntity { Subject = "one" }))[0];
            // The id of another application finds nothing. The same lookup is repeated after a
            // hit, so a result cached by that hit would show up here if it were shared across
            // applications.
            Assert.Null(await Call(s => s.FindAsync(Guid.NewGuid(), saved.Id)));
            Assert.Equal("one", (await Call(s => s.FindAsync(_applicationId, saved.Id))).Subject);
            Assert.Null(await Call(s => s.FindAsync(Guid.NewGuid(), saved.Id)));
        }

        [Fact]
        public async Task Patch_ChangesGivenFields_KeepsBlankOnes_SkipsUnknownIds()
        {
            var saved = (await Save(new FeedbackEntity { Subject = "one", Content = "text" }))[0];
            // One known id and one unknown id are sent; the unknown one is skipped, leaving a
            // single patched result.
            var patched = await Call(s => s.PatchUpdateAsync(_applicationId, new[]
            {
                new FeedbackPatchUpdateRequestModel
                {
                    // Subject is replaced, the whitespace-only Content leaves the stored "text"
                    // alone, and the status and both lists are overwritten.
                    Id = saved.Id,
                    Subject = "patched",
                    Content = " ",
                    StatusObj = StatusEnum.Close,
                    MetadataContentObjs = new List<MetadataValue> { new MetadataValue { Name = "key", Value = "value" } },
                    FeedbackProcesses = new List<FeedbackProcess> { new FeedbackProcess { Content = "step" } }
                },
                new FeedbackPatchUpdateRequestModel { Id = Guid.NewGuid(), Subject = "unknown" }
            }, _actorId));
            Assert.Single(patched);

            var found = await Call(s => s.FindAsync(_applicationId, saved.Id));
            Assert.Equal("patched", found.Subject);
            Assert.Equal("text", found.Content);
            Assert.Equal(StatusEnum.Close, found.StatusObj);
            Assert.Equal("value", found.MetadataContentObjs.Single().Value);
            Assert.Equal("step", found.FeedbackProcesses.Single().Content);
        }

        [Fact]
        public async Task List_FiltersByText()
        {
            // "apple" appears in the content of a and c, and "red" in a and b; "ann" is the
            // Username of a but the UserFullname of b.
            await Save(new FeedbackEntity { Subject = "a", Content = "red apple", Username = "ann" },
                new FeedbackEntity { Subject = "b", Content = "red pear", UserFullname = "ann" },
                new FeedbackEntity { Subject = "c", Content = "green apple", Username = "bob" });

            Assert.Equal(new[] { "a", "c" }, await Subjects(new FeedbackQueryModel { FullTextSearch = "apple" }));
            // All search terms must match: only a holds both "red" and "apple".
            Assert.Equal(new[] { "a" }, await Subjects(new FeedbackQueryModel { ListTextSearch = new List<string> { "red", "apple" } }));
            // The Username filter also matches UserFullname, so b is found alongside a.
            Assert.Equal(new[] { "a", "b" }, await Subjects(new FeedbackQueryModel { Username = "ann" }));
        }

        [Fact]
        public async Task List_FiltersByObjectCategoryDateParentAndType()
        {
            var parentId = Guid.NewGuid();
            // a and b carry explicit creation dates an hour apart across midnight; c gets whatever
            // date saving assigns it.
            await Save(new FeedbackEntity { Subject = "a", ObjectId = "x", Category = "bug", FeedbackType = "t1", CreatedOnDate = new DateTime(2024, 3, 5, 23, 0, 0) },
                new FeedbackEntity { Subject = "b", ObjectId = "y", ObjectIds = parentId.ToString(), CreatedOnDate = new DateTime(2024, 3, 6, 1, 0, 0) },
                new FeedbackEntity { Subject = "c", ObjectIds = "x", Category = "NULL", FeedbackType = "t2" });

            // When an ObjectIds list is given, only b, whose ObjectId is "y", is expected; a's
            // ObjectId "x" no longer counts.
            Assert.Equal(new[] { "b" }, await Subjects(new FeedbackQueryModel { ObjectId = "x", ObjectIds = new List<string> { "y" } }));
            // ObjectId "x" matches a's ObjectId and also c, which holds "x" only in ObjectIds.
            Assert.Equal(new[] { "a", "c" }, await Subjects(new FeedbackQueryModel { ObjectId = "x" }));
            Assert.Equal(new[] { "c" }, await Subjects(new FeedbackQueryModel { IsObjectIdNull = true }));
            // A real null (b) and the literal text "NULL" (c) both count as a missing category.
            Assert.Equal(new[] { "b", "c" }, await Subjects(new FeedbackQueryModel { IsCategoryNull = true }));
            // With both flags set, all three rows are expected, including a, which matches neither
            // flag on its own.
            Assert.Equal(3, (await Subjects(new FeedbackQueryModel { IsObjectIdNull = true, IsCategoryNull = true })).Count);
            // a, at 23:00 on the ToDate day, is included, so ToDate reaches the end of that day;
            // b, an hour past that midnight, is not.
            Assert.Equal(new[] { "a" }, await Subjects(new FeedbackQueryModel { FromDate = new DateTime(2024, 3, 1), ToDate = new DateTime(2024, 3, 5) }));
            Assert.Equal(new[] { "b" }, await Subjects(new FeedbackQueryModel { ParentId = parentId }));
            Assert.Equal(new[] { "c" }, await Subjects(new FeedbackQueryModel { FeedbackType = "t2" }));
            // Category matches by part: "bu" finds "bug".
            Assert.Equal(new[] { "a" }, await Subjects(new FeedbackQueryModel { Category = "bu" }));
        }

        [Fact]
        public async Task List_FiltersByStatus()
        {
            await Save(new FeedbackEntity { Subject = "a", StatusObj = StatusEnum.Waiting },
                new FeedbackEntity { Subject = "b", StatusObj = StatusEnum.Open },
                new FeedbackEntity { Subject = "c", StatusObj = StatusEnum.SubSendback_Open },
                new FeedbackEntity { Subject = "d", StatusObj = StatusEnum.SubWaiting });

            // Waiting matches a alone and not d in SubWaiting, while Open below also takes in c,
            // which is in SubSendback_Open.
            Assert.Equal(new[] { "a" }, await Subjects(new FeedbackQueryModel { StatusObjs = new List<StatusEnum> { StatusEnum.Waiting } }));
            Assert.Equal(new[] { "b", "c" }, await Subjects(new FeedbackQueryModel { StatusObjs = new List<StatusEnum> { StatusEnum.Open } }));
            Assert.Equal(new[] { "a", "b", "c" }, await Subjects(new FeedbackQueryModel { StatusObjs = new List<StatusEnum> { StatusEnum.Waiting, StatusEnum.Open } }));
            // The single Status value is merged into StatusObjs. The query finds rows in
            // SubWaiting or Open (with SubSendback_Open), and the caller's list is left holding
            // Open appended after SubWaiting.
            var queryModel = new FeedbackQueryModel { Status = (int)StatusEnum.Open, StatusObjs = new List<StatusEnum> { StatusEnum.SubWaiting } };
            Assert.Equal(new[] { "b", "c", "d" }, await Subjects(queryModel));
            Assert.Equal(new[] { StatusEnum.SubWaiting, StatusEnum.Open }, queryModel.StatusObjs);
        }

        [Fact]
        public async Task List_MatchesAnyOfSeveralSubStatuses()
        {
            await Save(new FeedbackEntity { Subject = "a", StatusObj = StatusEnum.SubWaiting },
                new FeedbackEntity { Subject = "b", StatusObj = StatusEnum.SubSendback_Open },
                new FeedbackEntity { Subject = "c", StatusObj = StatusEnum.Close });

            // Two sub-statuses in one filter match a row in either of them, giving 2 of the 3
            // rows.
            var page = await Call(s => s.GetAllAsync(_applicationId, new FeedbackQueryModel { StatusObjs = new List<StatusEnum> { StatusEnum.SubWaiting, StatusEnum.SubSendback_Open } }));
            Assert.Equal(2, page.TotalRecords);
        }

        [Fact]
        public async Task Page_DefaultsPaging_CountsAll_Sorts()
        {
            await Save(new FeedbackEntity { Subject = "b" });
            await Save(new FeedbackEntity { Subject = "c" });
            await Save(new FeedbackEntity { Subject = "a" });

            var queryModel = new FeedbackQueryModel();
            // The three rows were saved one at a time as b, c, a. An empty model is filled in with
            // page 1 and size 20, and with no sort the rows come back in the reverse of save
            // order.
            var page = await Call(s => s.GetAllAsync(_applicationId, queryModel));
            Assert.Equal(1, queryModel.CurrentPage);
            Assert.Equal(20, queryModel.PageSize);
            Assert.Equal(3, page.TotalRecords);
            Assert.Equal(new[] { "a", "c", "b" }, page.Content.Select(x => x.Subject));

            // Sorted by Subject, page 2 of size 2 skips a and b and holds only c, while the total
            // still counts all 3.
            page = await Call(s => s.GetAllAsync(_applicationId, new FeedbackQueryModel { Sort = "Subject", PageSize = 2, CurrentPage = 2 }));
            Assert.Equal(3, page.TotalRecords);
            Assert.Equal(new[] { "c" }, page.Content.Select(x => x.Subject));
        }

        [Fact]
        public async Task Delete_RemovesEntry_MissingOneThrows()
        {
            var saved = (await Save(new FeedbackEntity { Subject = "a" }))[0];
            // This lookup can leave the entry cached; the Find after the delete must still return
            // null.
            await Call(s => s.FindAsync(_applicationId, saved.Id));
            Assert.Equal(saved.Id, (await Call(s => s.DeleteAsync(_applicationId, saved.Id))).Id);
            Assert.Null(await Call(s => s.FindAsync(_applicationId, saved.Id)));

            // A second delete of the same id is expected to throw rather than return null.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.DeleteAsync(_applicationId, saved.Id)));
            Assert.Equal("FeedbackNotFound", error.Message);
        }

        [Fact]
        public async Task DeleteMany_RemovesOwnApplicationsRows_ReturnsIdsAsked()
        {
            var own = (await Save(new FeedbackEntity { Subject = "a" }))[0];
            var other = await Call(s => s.SaveAsync(Guid.NewGuid(), new FeedbackEntity { Subject = "b" }, _actorId));
            // One id of this application, one of another application and one that was never saved.
            var ids = new[] { own.Id, other.Id, Guid.NewGuid() };

            // All requested ids come back in the order given, even those not deleted here; only
            // this application's row is removed, and the other application's row survives.
            Assert.Equal(ids, await Call(s => s.DeleteManyAsync(_applicationId, ids)));
            Assert.Empty(await Subjects(new FeedbackQueryModel()));
            Assert.NotNull(await Call(s => s.FindAsync(other.ApplicationId, other.Id)));
        }

        [Fact]
        public async Task DeleteMany_ClearsCachedEntry()
        {
            var saved = (await Save(new FeedbackEntity { Subject = "a" }))[0];
            // This Find can leave the entry cached; the later Find must return null, so DeleteMany
            // is expected to clear that cached copy.
            Assert.NotNull(await Call(s => s.FindAsync(_applicationId, saved.Id)));
            await Call(s => s.DeleteManyAsync(_applicationId, new[] { saved.Id }));
            Assert.Null(await Call(s => s.FindAsync(_applicationId, saved.Id)));
        }
    }
}
