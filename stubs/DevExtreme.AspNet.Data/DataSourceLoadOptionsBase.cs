// Stand-in for DevExtreme.AspNet.Data (not served): the grid's load options as the client sends them.
using System.Collections;

namespace DevExtreme.AspNet.Data;

public class DataSourceLoadOptionsBase
{
    public SortingInfo[] Sort { get; set; }

    /// <summary>The grid's filter: [selector, operation, value], or such filters joined by "and"/"or", or ["!", filter].</summary>
    public IList Filter { get; set; }

    public int Skip { get; set; }

    public int Take { get; set; }

    public bool RequireTotalCount { get; set; }
}

public class SortingInfo
{
    public string Selector { get; set; }
    public bool Desc { get; set; }
}
