/*
 * One step in a feedback's process list, saved inside its JSON column.
 */
using System;

namespace GALREVAN.ContentService.Entities
{
    public class FeedbackProcess
    {
        public string Content { get; set; }
        public int Status { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }
}
