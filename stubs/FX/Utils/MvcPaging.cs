// Stands in for the FX framework's FX.Utils.MvcPaging (outside code that cannot be had): one page
// of a query's results together with the paging figures.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FX.Utils.MvcPaging
{
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalItemCount { get; }
        int PageCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <summary>Page pageIndex (from 0) of pageSize items of the source; the source is counted and read once each.</summary>
        public PagedList(IQueryable<T> source, int pageIndex, int pageSize)
        {
            if (pageIndex < 0) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            if (pageSize < 1) throw new ArgumentOutOfRangeException(nameof(pageSize));
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalItemCount = source.Count();
            AddRange(source.Skip(pageIndex * pageSize).Take(pageSize).ToList());
        }

        public int PageIndex { get; private set; }
        public int PageSize { get; private set; }
        public int TotalItemCount { get; private set; }
        public int PageCount { get { return (TotalItemCount + PageSize - 1) / PageSize; } }
    }

    public static class PagingExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            return new PagedList<T>(source, pageIndex, pageSize);
        }
    }
}
