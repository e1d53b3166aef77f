/*
 * Row shape of one feedback item, scoped by ApplicationId. The integer Status is the stored value,
 * and the two lists live in JSON columns that the context sets up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.ContentService.Entities
{
    public class FeedbackEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string FeedbackName { get; set; }
        public string FeedbackType { get; set; }
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string ObjectIds { get; set; }
        public string Category { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
        public string ImageUrl { get; set; }
        public string UserFullname { get; set; }
        public string Username { get; set; }
        public string MetadataContent { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Not mapped to a column: StatusObj only casts Status to and from StatusEnum, so Open
        /// reads and writes the number 2.
        /// </summary>
        [NotMapped]
        public StatusEnum StatusObj
        {
            get { return (StatusEnum)Status; }
            set { Status = (int)value; }
        }
        public DateTime? DueDate { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public Guid CreatedByUserId { get; set; }
        public Guid LastModifiedByUserId { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; }
        public List<FeedbackProcess> FeedbackProcesses { get; set; }
    }
}
