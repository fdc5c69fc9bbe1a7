/*
 * Builds SQL text through the connection's query builder, with identifiers escaped by the builder
 * or SqlCommandHelper and values formatted with the connection culture. GetQueryGetToken reads
 * back tokens written by InsertToken, keeping only those whose ExpiresOn has not yet passed. The
 * other two queries read batch info for one TORDENIA_ITRI key and every column of a view for one
 * item code. Each method only returns the query string; running it is left to the caller.
 */
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.SqlClient;

namespace Fensanix.Sbo.Logex.Solvitix
{
    public static class SboCommands
    {        
        /// <summary>
        /// SELECT "TORDENIA_NOV_MOTO"."Token" 
        /// FROM "TORDENIA_NOV_MOTO"
        /// WHERE "TORDENIA_NOV_MOTO"."ExpiresOn" >= CURRENT_TIMESTAMP
        /// </summary>
        public static string GetQueryGetToken(TordeniaDbConnection dbConn)
        {
            // The filter compares against the database's CURRENT_TIMESTAMP, not the client clock.
            // Several unexpired rows can be returned, in no set order.
            DbQueryBuilder dbQueryBuilder = dbConn.DbTool.GetQueryBuilder();
            dbQueryBuilder.Select.EscTableColumnName("TORDENIA_NOV_MOTO", "Token").CRLF
                .From.EscTableName("TORDENIA_NOV_MOTO").CRLF
                .Where.EscTableColumnName("TORDENIA_NOV_MOTO", "ExpiresOn").GtEq.Append(" CURRENT_TIMESTAMP "); 

            return dbQueryBuilder.ToString();
        }

        /// <summary>
        /// Query get non-serial item batch info
        /// </summary>
        /// <param name="itriKey">TORDENIA_ITRIKey</param>
        /// <returns>Query string</returns>
        /// <example>                
        /// <code>
        /// SELECT "OITM"."ItemCode",
        ///        "OITM"."CodeBars",
        ///        "TORDENIA_ITRI"."BatchNumber",
        ///        "TORDENIA_ITRI"."BestBeforeDate"
        /// FROM
        /// "TORDENIA_ITRI"
        /// JOIN "OITM"
        /// ON "OITM"."ItemCode" = "TORDENIA_ITRI"."ItemCode"
        /// WHERE "TORDENIA_ITRI"."InternalKey" = {itriKey}
        /// </code>        
        /// </example>
        public static string GetQueryGetBatchInfo(int itriKey, TordeniaDbConnection dbConn)
        {
            DbQueryBuilder dbQueryBuilder = dbConn.DbTool.GetQueryBuilder();
            dbQueryBuilder.Select.EscTableColumnName("OITM", "ItemCode").Comma
                .EscTableColumnName("OITM", "CodeBars").Comma
                .EscTableColumnName("TORDENIA_ITRI", "BatchNumber").Comma
                .EscTableColumnName("TORDENIA_ITRI", "BestBeforeDate").
                    From.EscTableName("TORDENIA_ITRI").CRLF
                    .Join.EscTableName("OITM").On.EscTableColumnName("OITM", "ItemCode")
                        .Eq.EscTableColumnName("TORDENIA_ITRI", "ItemCode").CRLF
                    .Where.EscTableColumnName("TORDENIA_ITRI", "InternalKey").Eq
                        .Append(SqlCommandHelper.FormatAndEscapeColumnValue(itriKey, dbConn.DbTool.CultureInfo));

            return dbQueryBuilder.ToString();
        }
        
        /// <summary>
        /// Query get items
        /// </summary>
        /// <param name="viewName">View with items</param>
        /// <param name="itemCode">Item code</param>
        /// <returns>Query string</returns>
        /// <example>                
        /// <code>
        /// SELECT * FROM {viewName}
        /// WHERE "ItemCode" = '{itemCode}'
        /// </code>        
        /// </example>
        /// <remarks>
        /// {viewName} - view name
        /// {itemCode} - item code
        /// </remarks>
        public static string GetQueryGetItems(string viewName, string itemCode, TordeniaDbConnection dbConn)
        {
            DbQueryBuilder dbQueryBuilder = dbConn.DbTool.GetQueryBuilder();
            // The view name is appended as given, so the caller must pass a valid object name.
            // Only the item code goes through value escaping.
            dbQueryBuilder.Select.Append(" * ").
                From.Append(viewName).
                    Where.EscColumnName("ItemCode")
                        .Eq.Append(SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, dbConn.DbTool.CultureInfo));

            return dbQueryBuilder.ToString();
        }


        /// <summary>
        /// Inserts token into TORDENIA_NOV_MOTO table
        /// </summary>
        internal static string InsertToken(string token, string requestedOn, int expiresInMinutes, DbTool dbTool)
        {
            DbQueryBuilder dbQueryBuilder = dbTool.GetQueryBuilder();

            // ExpiresOn is computed in SQL as requestedOn plus expiresInMinutes * 60 seconds; 30
            // minutes adds 1800 seconds. Version is fixed at 1. InternalKey is the table's current
            // maximum plus 1, or 1 when the table is empty. CreateDateTime uses the server time,
            // while the expiry counts from the requestedOn text supplied by the caller.
            dbQueryBuilder.InsertInto.EscTableName("TORDENIA_NOV_MOTO").CRLF.AppendFormat("({0},{1},{2},{3},{4},{5},{6})",
                   SqlCommandHelper.EscapeColumnName("CreateDateTime"),
                   SqlCommandHelper.EscapeColumnName("Token"),
                   SqlCommandHelper.EscapeColumnName("RequestedOn"),
                   SqlCommandHelper.EscapeColumnName("ExpiresInMinutes"),
                   SqlCommandHelper.EscapeColumnName("ExpiresOn"),
                   SqlCommandHelper.EscapeColumnName("Version"),
                   SqlCommandHelper.EscapeColumnName("InternalKey")).Values.AppendFormat("({0},{1},{2},{3},ADD_SECONDS({4}, {5} * 60),1, (SELECT IFNULL(MAX({6}),0) + 1 FROM TORDENIA_NOV_MOTO) )",
                   " CURRENT_TIMESTAMP ",
                   SqlCommandHelper.FormatAndEscapeColumnValue(token, dbTool.CultureInfo),
                   SqlCommandHelper.FormatAndEscapeColumnValue(requestedOn, dbTool.CultureInfo),
                   SqlCommandHelper.FormatAndEscapeColumnValue(expiresInMinutes, dbTool.CultureInfo),
                   SqlCommandHelper.FormatAndEscapeColumnValue(requestedOn, dbTool.CultureInfo),
                   SqlCommandHelper.FormatAndEscapeColumnValue(expiresInMinutes, dbTool.CultureInfo),
                   SqlCommandHelper.EscapeColumnName("InternalKey"));

            return dbQueryBuilder.ToString();
        }

        

    }
}
