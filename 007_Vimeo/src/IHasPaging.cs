/*
 * Shapes of paged API results: item list, page counters, and navigation links to the next,
 * previous, first and last pages.
 */
using System.Collections.Generic;

namespace Vimeo
{
  public interface IHasPaging<T>
  {
    int total { get; set; }
    int page { get; set; }
    int per_page { get; set; }
    Paging paging { get; set; }
    List<T> data { get; set; }
  }

  public interface IPaging
  {
    string next { get; set; }
    string previous { get; set; }
    string first { get; set; }
    string last { get; set; }
  }

}
