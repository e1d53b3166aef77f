/*
 * Reads and writes feedback records for one application at a time through an Entity Framework
 * context, and single-record lookups go through a cache. BuildQuery builds every filter from a
 * FeedbackQueryModel and feeds both ListAllAsync and the paged GetAllAsync. SaveAsync,
 * PatchUpdateAsync, DeleteAsync and DeleteManyAsync commit through the context and then call
 * InvalidCache, so the next FindAsync reloads from the database rather than returning a stale
 * entry. The single-item SaveAsync and PatchUpdateAsync overloads wrap their argument in a
 * one-element array and hand it to the list versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.ContentService.DB;
using GALREVAN.ContentService.Entities;
using GALREVAN.FeedbackService.Busines.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FeedbackService.Busines
{
    public class FeedbackService : IFeedbackService
    {
        /// <summary>
        /// Every cache key starts with this prefix: per-record keys append the id, and the master
        /// key appends an asterisk.
        /// </summary>
        private const string CachePrefix = "Feedback-";

        private readonly ContentServiceDbContext _dataContext;

        private readonly ICacheService _cacheService;

        public FeedbackService(ContentServiceDbContext dataContext,
            ICacheService cacheService)
        {
            _dataContext = dataContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Returns the composed query without running it; the database is hit only when the caller
        /// enumerates the result, so the context must still be alive then. With no Sort it comes
        /// back ordered newest CreatedOnDate first.
        /// </summary>
        public IEnumerable<FeedbackEntity> ListAllAsync(Guid applicationId, FeedbackQueryModel queryModel)
        {
            return BuildQuery(applicationId, queryModel);
        }

        public virtual async Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel queryModel)
        {
            // Missing paging values are written onto the caller's model itself: no PageSize
            // becomes 20 and no CurrentPage becomes 1, so the .Value reads below cannot fail.
            queryModel.PageSize = queryModel.PageSize.HasValue ? queryModel.PageSize.Value : 20;
            queryModel.CurrentPage = queryModel.CurrentPage.HasValue ? queryModel.CurrentPage.Value : 1;
            var query = BuildQuery(applicationId, queryModel);

            //By default is descending
            var sortBy = string.Empty;
            // With no Sort or the literal "-LastModifiedOnDate", this ordering takes over from the
            // CreatedOnDate ordering BuildQuery applied and sortBy stays empty; any other Sort
            // string is passed on to GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortBy = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortBy);
        }

        public virtual async Task<FeedbackEntity> FindAsync(Guid applicationId, Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            // Cached under the id alone, so the cached entry's ApplicationId is checked before it is
            // handed back; a null result from the database is passed to GetOrCreate as well.
            var feedback = await _cacheService.GetOrCreate(cacheKey, async () => await _dataContext.Feedbacks.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id));
            return feedback != null && feedback.ApplicationId == applicationId ? feedback : null;
        }

        /// <summary>
        /// Delegates to the list overload, which adds one result per input, and returns that single
        /// element.
        /// </summary>
        public virtual async Task<FeedbackEntity> SaveAsync(Guid applicationId, FeedbackEntity feedback, Guid actorId)
        {
            return (await SaveAsync(applicationId, new FeedbackEntity[] { feedback }, actorId)).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks, Guid actorId)
        {
            var res = new List<FeedbackEntity>();
            // Each item is looked up through FindAsync, so an id that is absent, or that belongs
            // to another application, takes the insert branch.
            foreach (var feedback in feedbacks)
            {
                var existing = await FindAsync(applicationId, feedback.Id);
                if (existing == null)
                {
                    // An empty id gets a fresh Guid; a caller-supplied id is kept and the row is
                    // inserted under it.
                    if (feedback.Id == Guid.Empty)
                    {
                        feedback.Id = Guid.NewGuid();
                    }
                    // A supplied CreatedOnDate is kept, while ApplicationId and both user ids are
                    // always overwritten on insert.
                    feedback.CreatedOnDate = feedback.CreatedOnDate == null ? DateTime.UtcNow : feedback.CreatedOnDate;
                    feedback.ApplicationId = applicationId;
                    feedback.CreatedByUserId = actorId;
                    feedback.LastModifiedByUserId = actorId;
                    feedback.LastModifiedOnDate = DateTime.UtcNow;
                    await _dataContext.Feedbacks.AddAsync(feedback);
                }
                else
                {
                    // Updates only stamp the modification fields; every other value, including
                    // ApplicationId and CreatedByUserId, is written exactly as the caller's entity
                    // carries it.
                    feedback.LastModifiedOnDate = DateTime.UtcNow;
                    feedback.LastModifiedByUserId = actorId;
                    _dataContext.Feedbacks.Update(feedback);
                }
                // Saving inside the loop commits each item on its own, so items before a failing
                // one stay saved.
                await _dataContext.SaveChangesAsync();

                res.Add(feedback);
                //Clear Cache
                InvalidCache(feedback.Id);
            }
            return res;
        }

        public virtual async Task<FeedbackEntity> PatchUpdateAsync(Guid applicationId, FeedbackPatchUpdateRequestModel patchRequestModel, Guid actorId)
        {
            return (await PatchUpdateAsync(applicationId, new FeedbackPatchUpdateRequestModel[] { patchRequestModel }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Ids not found for this application are skipped and left out of the result, so the result
        /// can be shorter than the input.
        /// </summary>
        public virtual async Task<IEnumerable<FeedbackEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FeedbackPatchUpdateRequestModel> patchRequestModels, Guid actorId)
        {
            var res = new List<FeedbackEntity>();
            foreach (var model in patchRequestModels)
            {
                var feedBackEntity = await FindAsync(applicationId, model.Id);
                if (feedBackEntity != null)
                {
                    // A string field is overwritten only when the model's value is non-blank, so a
                    // patch cannot clear a field to empty; the model's Username and
                    // MetaContentType are never copied.
                    if (!string.IsNullOrWhiteSpace(model.FeedbackName))
                    {
                        feedBackEntity.FeedbackName = model.FeedbackName;
                    }

                    if (!string.IsNullOrWhiteSpace(model.ObjectId))
                    {
                        feedBackEntity.ObjectId = model.ObjectId;
                    }

                    if (!string.IsNullOrWhiteSpace(model.ObjectCode))
                    {
                        feedBackEntity.ObjectCode = model.ObjectCode;
                    }

                    if (!string.IsNullOrWhiteSpace(model.ObjectIds))
                    {
                        feedBackEntity.ObjectIds = model.ObjectIds;
                    }

                    if (!string.IsNullOrWhiteSpace(model.Category))
                    {
                        feedBackEntity.Category = model.Category;
                    }

                    if (!string.IsNullOrWhiteSpace(model.Subject))
                    {
                        feedBackEntity.Subject = model.Subject;
                    }

                    if (!string.IsNullOrWhiteSpace(model.Content))
                    {
                        feedBackEntity.Content = model.Content;
                    }

                    if (!string.IsNullOrWhiteSpace(model.UserFullname))
                    {
                        feedBackEntity.UserFullname = model.UserFullname;
                    }

                    if (!string.IsNullOrWhiteSpace(model.ImageUrl))
                    {
                        feedBackEntity.ImageUrl = model.ImageUrl;
                    }

                    if (!string.IsNullOrWhiteSpace(model.MetadataContent))
                    {
                        feedBackEntity.MetadataContent = model.MetadataContent;
                    }

                    // Nullable and list fields follow the same rule, with null meaning leave
                    // unchanged; a non-null list, even an empty one, replaces the stored one.
                    if (model.StatusObj != null)
                    {
                        feedBackEntity.StatusObj = model.StatusObj.Value;
                    }

                    if (model.DueDate != null)
                    {
                        feedBackEntity.DueDate = model.DueDate.Value;
                    }

                    if (model.CreatedOnDate != null)
                    {
                        feedBackEntity.CreatedOnDate = model.CreatedOnDate.Value;
                    }

                    if (model.MetadataContentObjs != null)
                    {
                        feedBackEntity.MetadataContentObjs = model.MetadataContentObjs;
                    }

                    if (model.FeedbackProcesses != null)
                    {
                        feedBackEntity.FeedbackProcesses = model.FeedbackProcesses;
                    }

                    feedBackEntity.LastModifiedByUserId = actorId;
                    feedBackEntity.LastModifiedOnDate = DateTime.UtcNow;

                    // Only marks the entity as modified; nothing is written until the single
                    // SaveChangesAsync after the loop, which commits every patched record
                    // together.
                    _dataContext.Update(feedBackEntity);

                    res.Add(feedBackEntity);
                    //Clear Cache
                    InvalidCache(feedBackEntity.Id);
                }
            }
            await _dataContext.SaveChangesAsync();
            // Invalidating again after the save means no cached entry for a patched id predates
            // the commit.
            res.ForEach(x => InvalidCache(x.Id));

            return res;
        }

        /// <summary>
        /// Reads straight from the context rather than the cache. A missing id, or one belonging to
        /// another application, throws an ArgumentException that carries
        /// IFeedbackService.Message_FeedbackNotFound.
        /// </summary>
        public virtual async Task<FeedbackEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var feedbackEntity = await _dataContext.Feedbacks
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);

            if (feedbackEntity == null)
            {
                throw new ArgumentException(IFeedbackService.Message_FeedbackNotFound);
            }
            _dataContext.Feedbacks.Remove(feedbackEntity);

            await _dataContext.SaveChangesAsync();
            //Clear Cache
            InvalidCache(feedbackEntity.Id);
            return feedbackEntity;
        }

        public virtual async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            // All matching rows are removed in one transaction; if anything throws before Commit,
            // the transaction is disposed without committing and the deletes roll back.
            using (var transaction = _dataContext.Database.BeginTransaction())
            {
                try
                {
                    // Ids that do not exist or belong to another application are simply not
                    // matched, and no error is raised for them.
                    var entities = await _dataContext.Feedbacks.Where(x => x.ApplicationId == applicationId && deleteIds.Contains(x.Id)).ToListAsync();
                    _dataContext.Feedbacks.RemoveRange(entities);
                    await _dataContext.SaveChangesAsync();
                    transaction.Commit();
                    // Cache entries are cleared only for rows actually deleted, and only after the
                    // commit.
                    entities.ForEach(x => InvalidCache(x.Id));

                    // Returns the requested ids, including ones that did not exist.
                    return deleteIds;
                }
                catch (Exception ex)
                {
                    // Any failure, database errors included, reaches the caller as an
                    // ArgumentException carrying only the original message.
                    throw new ArgumentException(ex.Message);
                }
            }
        }

        #region Private methods
        /// <summary>
        /// Removes both the record's own key and the master key; each write path calls this once
        /// its change is saved.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            var cacheMasterKey = BuildCacheMasterKey();
            _cacheService.Remove(cacheKey);
            _cacheService.Remove(cacheMasterKey);
        }

        private string BuildCacheKey(Guid id)
        {
            // For example, an id d is cached under "Feedback-" followed by d in its default
            // hyphenated text form.
            return CachePrefix + id.ToString();
        }

        private string BuildCacheMasterKey()
        {
            return CachePrefix + "*";
        }

        /// <summary>
        /// Filters are ANDed in sequence and each is skipped when its model value is absent, so an
        /// empty model keeps only the application and default date-range conditions.
        /// </summary>
        private IQueryable<FeedbackEntity> BuildQuery(Guid applicationId, FeedbackQueryModel queryModel)
        {
            var query = _dataContext.Feedbacks.Where(q => q.ApplicationId == applicationId);

            if (queryModel.FullTextSearch != null && !string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchStr = queryModel.FullTextSearch;
                // The one search string must appear in any of Subject, Content, UserFullname or
                // Username.
                query = query.Where(q => q.Subject.Contains(searchStr)
                || q.Content.Contains(searchStr)
                || q.UserFullname.Contains(searchStr)
                || q.Username.Contains(searchStr));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Starting from an always-true predicate, each term is ANDed in, so every term
                // must match somewhere: with terms "a" and "b", a row needs "a" in one of the four
                // fields and "b" in one of them too.
                var conditions = PredicateBuilder.True<FeedbackEntity>();
                foreach (string searchStr in queryModel.ListTextSearch)
                {
                    conditions = conditions.And(q => q.Subject.Contains(searchStr)
                || q.Content.Contains(searchStr)
                || q.UserFullname.Contains(searchStr)
                || q.Username.Contains(searchStr));
                }
                query = query.Where(conditions);
            }

            if (!string.IsNullOrEmpty(queryModel.Username))
            {
                // Exact match against either the full name or the user name.
                query = query.Where(q => q.UserFullname.Equals(queryModel.Username)
                || q.Username.Equals(queryModel.Username));
            }

            // Without FromDate or ToDate the range falls back to fixed, far-apart bounds, so the
            // date condition is always applied.
            var fromDate = queryModel.FromDate != null ? queryModel.FromDate.GetValueOrDefault() : new DateTime(1983, 01, 01);
            var toDate = queryModel.ToDate != null ? queryModel.ToDate.GetValueOrDefault() : new DateTime(2050, 01, 01);
            // The upper bound is ToDate plus one day minus one millisecond: a ToDate at midnight
            // admits rows up to 23:59:59.999 of that day, which makes the end date inclusive.
            query = query.Where(p => p.CreatedOnDate >= fromDate && p.CreatedOnDate <= toDate.AddDays(1).AddMilliseconds(-1));

            // A non-empty ObjectIds list takes precedence. ObjectId is used only when no list is
            // given, and then it also matches as a substring of a row's ObjectIds text.
            if (queryModel.ObjectIds != null && queryModel.ObjectIds.Any())
            {
                query = query.Where(x => queryModel.ObjectIds.Contains(x.ObjectId));
            }
            else if (!string.IsNullOrWhiteSpace(queryModel.ObjectId))
            {
                query = query.Where(q => q.ObjectId.Equals(queryModel.ObjectId) || q.ObjectIds.Contains(queryModel.ObjectId));
            }
            // Rows with an empty ObjectId or the literal text "NULL" count as null; when
            // IsCategoryNull is also set, neither null filter is applied.
            if (queryModel.IsObjectIdNull && !queryModel.IsCategoryNull)
            {
                query = query.Where(q => string.IsNullOrEmpty(q.ObjectId) || q.ObjectId == "NULL");
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FeedbackType))
            {
                query = query.Where(q => q.FeedbackType.Equals(queryModel.FeedbackType));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Category))
            {
                // Category matches by substring, unlike FeedbackType, which must be equal.
                query = query.Where(q => q.Category.Contains(queryModel.Category));
            }

            if (queryModel.IsCategoryNull && !queryModel.IsObjectIdNull)
            {
                query = query.Where(q => string.IsNullOrEmpty(q.Category) || q.Category == "NULL");
            }

            if (queryModel.Status != null)
            {
                // The single Status number is cast to StatusEnum and merged into StatusObjs, and
                // the merged list is stored back on the caller's model.
                var statusObjs = new List<StatusEnum>() { (StatusEnum)queryModel.Status.Value };
                if (queryModel.StatusObjs != null && queryModel.StatusObjs.Any())
                {
                    queryModel.StatusObjs.AddRange(statusObjs);
                }
                else
                {
                    queryModel.StatusObjs = statusObjs;
                }
            }

            if (queryModel.StatusObjs != null && queryModel.StatusObjs.Any())
            {
                // Conditions are ORed: a row matches any one of the listed statuses, and each of
                // Waiting, Open, Close, Reject listed adds its range.
                var conditions = PredicateBuilder.False<FeedbackEntity>();
                if (queryModel.StatusObjs.Any(x => x == StatusEnum.Waiting))
                {
                    conditions = conditions.Or(x => x.Status >= (int)StatusEnum.Waiting && x.Status < (int)StatusEnum.SubWaiting);
                }
                if (queryModel.StatusObjs.Any(x => x == StatusEnum.Open))
                {
                    conditions = conditions.Or(x => x.Status == (int)StatusEnum.Open || x.Status == (int)StatusEnum.SubSendback_Open);
                }
                if (queryModel.StatusObjs.Any(x => x == StatusEnum.Close))
                {
                    conditions = conditions.Or(x => x.Status == (int)StatusEnum.Close || x.Status == (int)StatusEnum.SubClosed_Close);
                }
                if (queryModel.StatusObjs.Any(x => x == StatusEnum.Reject))
                {
                    conditions = conditions.Or(x => x.Status == (int)StatusEnum.Reject || x.Status == (int)StatusEnum.SubRejected_Reject);
                }
                // Each requested status also matches its own exact value, so statuses outside the
                // four grouped cases still filter.
                foreach (var status in queryModel.StatusObjs.Select(x => (int)x))
                {
                    conditions = conditions.Or(q => q.Status == status);
                }
                query = query.Where(conditions);
            }

            if (queryModel.ParentId != null && queryModel.ParentId != Guid.Empty)
            {
                // ParentId is matched as text inside the row's ObjectIds string.
                query = query.Where(x => x.ObjectIds.Contains(queryModel.ParentId.ToString()));
            }

            //By default is descending
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-CreatedOnDate"))
            {
                // Any other Sort leaves the query unordered here: GetAllAsync passes that Sort on,
                // and ListAllAsync returns the query as it is.
                query = query.OrderByDescending(x => x.CreatedOnDate);
            }

            return query;
        }
        #endregion

    }
}
