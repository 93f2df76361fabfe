/*
 * Routes SQL Server informational messages, such as PRINT output, from every connection that EF
 * Core creates into the logger.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace Administration.Data.EFCore;

public class MessagesInterceptor : DbConnectionInterceptor
{
    private readonly ILogger _logger;

    public MessagesInterceptor(ILogger<MessagesInterceptor> logger)
    {
        _logger = logger;
    }

    
    /// <summary>
    /// Subscribes once per created connection. The cast requires a SqlConnection and throws for any
    /// other provider.
    /// </summary>
    public override DbConnection ConnectionCreated(
        ConnectionCreatedEventData eventData,
        DbConnection result)
    {
        //Default to information mode as mssql display all sql output as warnings for some reason
        ((SqlConnection)eventData.Connection).InfoMessage += (_, args) =>
        {
           // Event id 1 tags every forwarded message.
           _logger.LogInformation(1, args.Message); 
        };
        return result;
    }
}
