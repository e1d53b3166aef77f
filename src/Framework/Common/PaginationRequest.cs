/*
 * Paging, sorting and text-search input; Sort names a property, with a leading '-' for descending
 * order.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
        public string Sort { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
    }
}
