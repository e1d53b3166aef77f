/*
 * Holds the filters BuildQuery applies to feedback; the paging, sort and text-search values the
 * service reads come from the PaginationRequest base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FeedbackService.Busines.Models
{
    public class FeedbackQueryModel : PaginationRequest
    {
        public Guid? ParentId { get; set; }
        public string ObjectId { get; set; }
        public List<string> ObjectIds { get; set; }
        [StringLength(50)]
        public virtual string Username { get; set; }
        public string FeedbackType { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Cast to StatusEnum and merged into StatusObjs while the query is built.
        /// </summary>
        public int? Status { get; set; }
        public List<StatusEnum> StatusObjs { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// When both null flags are set, neither null filter applies.
        /// </summary>
        public bool IsCategoryNull { get; set; }
        public bool IsObjectIdNull { get; set; }
    }
}
