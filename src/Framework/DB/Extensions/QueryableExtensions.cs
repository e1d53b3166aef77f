/*
 * Pages an EF Core query: it counts all matching rows, optionally sorts them by a property name,
 * and then takes one 1-based page.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryableExtensions
    {
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sort)
        {
            var totalRecords = await query.CountAsync();
            if (!string.IsNullOrEmpty(sort))
            {
                var name = sort.TrimStart('-');
                // A leading '-' sorts descending, so "-Subject" orders by Subject from highest to
                // lowest; EF.Property resolves the name when the query runs.
                query = sort.StartsWith('-')
                    ? query.OrderByDescending(x => EF.Property<object>(x, name))
                    : query.OrderBy(x => EF.Property<object>(x, name));
            }
            // Page 2 with size 2 skips 2 rows and takes the next 2.
            var content = await query.Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync();
            return new Pagination<T>
            {
                Content = content,
                CurrentPage = currentPage,
                PageSize = pageSize,
                TotalRecords = totalRecords
            };
        }
    }
}
