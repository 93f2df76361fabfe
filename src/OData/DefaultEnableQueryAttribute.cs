/*
 * Fills in OData query options that a request leaves out, then hands the request to the standard
 * OData query filter. The constructor stores default $select, $orderby, $expand and $filter text.
 * Before the action runs, the query string is parsed, each missing option is appended, and the
 * rewritten string replaces the original. The base filter therefore reads the completed options.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.WebUtilities;

namespace Administration.Data.OData
{
    public class DefaultEnableQueryAttribute : EnableQueryAttribute
    {
        private readonly string _defaultSelectProperties;
        private readonly string _defaultOrderBy;
        private readonly string _defaultExpand;
        private readonly string _defaultFilter;

        public DefaultEnableQueryAttribute(string defaultSelectProperties, string defaultOrderBy, string defaultExpand, string defaultFilter)
        {
            _defaultSelectProperties = defaultSelectProperties;
            _defaultOrderBy = defaultOrderBy;
            _defaultExpand = defaultExpand;
            _defaultFilter = defaultFilter;
        }

        public override void OnActionExecuting(ActionExecutingContext actionExecutingContext)
        {
            // A null or empty default select turns off the whole rewrite, including $count and the
            // other defaults, and leaves the query string untouched.
            if (!string.IsNullOrEmpty(_defaultSelectProperties))
            {
                var queryData = QueryHelpers.ParseQuery(actionExecutingContext.HttpContext.Request.QueryString.Value);
                var queryBuilder = new QueryBuilder(queryData);

                if (!queryData.Keys.Contains("$select"))
                {
                    queryBuilder.Add("$select", _defaultSelectProperties);
                }
                if (!queryData.Keys.Contains("$count"))
                {
                    queryBuilder.Add("$count", "true");
                }
                if (!queryData.Keys.Contains("$orderby"))
                {
                    queryBuilder.Add("$orderby", _defaultOrderBy);
                }
                if (!queryData.Keys.Contains("$filter"))
                {
                    queryBuilder.Add("$filter", _defaultFilter);
                }
                if (!queryData.Keys.Contains("$expand"))
                {
                    queryBuilder.Add("$expand", _defaultExpand);
                }
                // With defaults "Id,Name" for select and "Name" for order, a request of
                // ?$top=5&$orderby=Id keeps its own $orderby and gains $select=Id,Name and
                // $count=true, plus the filter and expand defaults.
                actionExecutingContext.HttpContext.Request.QueryString = queryBuilder.ToQueryString();
            }
            // The rewrite has to come before this call so that the base filter sees the added
            // options.
            base.OnActionExecuting(actionExecutingContext);
        }
    }
}
