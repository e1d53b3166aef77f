/*
 * Declares the feedback operations the rest of the program depends on, each scoped to one
 * application id, with paired single-item and list overloads for saving and patching.
 * ServiceCollectionExtensions binds it to FeedbackService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.ContentService.Entities;
using GALREVAN.FeedbackService.Busines.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FeedbackService.Busines
{
    public interface IFeedbackService
    {
        /// <summary>
        /// Message of the ArgumentException that FeedbackService.DeleteAsync throws when the record
        /// is not found for the application.
        /// </summary>
        public const string Message_FeedbackNotFound = "FeedbackNotFound";
        Task<FeedbackEntity> FindAsync(Guid applicationId, Guid id);
        IEnumerable<FeedbackEntity> ListAllAsync(Guid applicationId, FeedbackQueryModel queryModel);
        Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel queryModel);
        Task<FeedbackEntity> SaveAsync(Guid applicationId, FeedbackEntity feedback, Guid userId);
        Task<IEnumerable<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks, Guid actorId);
        Task<FeedbackEntity> PatchUpdateAsync(Guid applicationId, FeedbackPatchUpdateRequestModel patchRequestModel, Guid actorId);
        Task<IEnumerable<FeedbackEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FeedbackPatchUpdateRequestModel> patchRequestModels, Guid actorId);
        Task<FeedbackEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
    }
}
