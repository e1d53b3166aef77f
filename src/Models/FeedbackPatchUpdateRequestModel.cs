/*
 * Carries a partial update for one feedback record, identified by Id. PatchUpdateAsync copies a
 * string only when it is non-blank and a nullable or list value only when it is non-null, so unset
 * members leave the stored field unchanged.
 */
using System;
using System.Collections.Generic;
using GALREVAN.ContentService.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FeedbackService.Busines.Models
{
    public class FeedbackPatchUpdateRequestModel : IMetadataContent, IIdEntity, IImageEntity, IMetadataContentObjs
    {
        public virtual Guid Id { get; set; }
        public virtual string FeedbackName { get; set; }
        public virtual string ObjectId { get; set; }
        public virtual string ObjectCode { get; set; }
        public virtual string ObjectIds { get; set; }
        public virtual string Category { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Content { get; set; }
        public virtual string ImageUrl { get; set; }
        public virtual string UserFullname { get; set; }
        /// <summary>
        /// Username and MetaContentType are accepted here, but PatchUpdateAsync does not apply
        /// them.
        /// </summary>
        public virtual string Username { get; set; }
        public virtual string MetadataContent { get; set; }
        public virtual string MetaContentType { get; set; }
        public virtual StatusEnum? StatusObj { get; set; }
        public virtual DateTime? DueDate { get; set; }
        public virtual DateTime? CreatedOnDate { get; set; }

        public List<MetadataValue> MetadataContentObjs { get; set; }
        public List<FeedbackProcess> FeedbackProcesses { get; set; }
    }
}
