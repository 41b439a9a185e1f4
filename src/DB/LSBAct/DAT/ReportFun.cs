/*
 * Reads budget rows from bgtBudget on the caller's connection and transaction, and hands back the
 * query's SQL and parameters so another query can reuse the same filter. GetBudgetDT always
 * filters on year. It calls AddWhere for each optional filter, which adds the WHERE clause and its
 * parameter together so the two stay in step.
 */
using System.Data;
using System.Data.SqlClient;

namespace DB.LSBAct.DAT
{
    public class ReportFun
    {
        /// <summary>
        /// Runs "SELECT " + parSelect + " FROM bgtBudget WHERE ..." on the caller's connection and
        /// transaction, filtered by the arguments that are given; plan and outlay codes match by
        /// prefix. The SQL and its parameters are handed back through parSql and parParams.
        /// </summary>
        public static DataTable GetBudgetDT(SqlTransaction parSqlTrans, string parDate, object parBgsNo, int parMonthFrom, int parMonthTo,
            int parYear, string parWorkUnitNo, int parOutlayYear, string parBgtSourceCode, string parAccKind,
            string parDepCode, string parBizCode, string parKind, string parPlanCode, string parOutlayCode, string parSelect, bool parGroup, string parOrder,
            ref string parSql, ref System.Data.IDataParameterCollection parParams, int parArg21, int parArg22, int parArg23, int parArg24, ref SqlConnection parSqlCn)
        {
            SqlCommand objSqlCm = new SqlCommand("", parSqlCn, parSqlTrans);
            string strWhere = " WHERE bgtYear = @bgtYear";
            objSqlCm.Parameters.Add(new SqlParameter("@bgtYear", SqlDbType.SmallInt)).Value = parYear;
            // An outlay year of zero or less becomes null, which AddWhere skips, so no outlay-year
            // filter is added.
            AddWhere(objSqlCm, ref strWhere, "bgtOutlayYear", parOutlayYear > 0 ? (object)parOutlayYear : null, "");
            AddWhere(objSqlCm, ref strWhere, "bgtBgtSourceCode", parBgtSourceCode, "");
            AddWhere(objSqlCm, ref strWhere, "bgtAccKind", parAccKind, "");
            AddWhere(objSqlCm, ref strWhere, "bgtDepCode", parDepCode, "");
            AddWhere(objSqlCm, ref strWhere, "bgtPlanCode", parPlanCode, "%");
            AddWhere(objSqlCm, ref strWhere, "bgtOutlayCode", parOutlayCode, "%");
            objSqlCm.CommandText = "SELECT " + parSelect + " FROM bgtBudget" + strWhere;
            DataTable objDT = new DataTable("bgtBudget");
            new SqlDataAdapter(objSqlCm).Fill(objDT);
            parSql = objSqlCm.CommandText;
            // This is the command's own collection, so a caller reusing it in another command must
            // clone each parameter first.
            parParams = objSqlCm.Parameters;
            return objDT;
        }

        private static void AddWhere(SqlCommand parSqlCm, ref string parWhere, string parColumn, object parValue, string parLike)
        {
            // Null and empty values both give "" here, so they add no clause.
            if (parValue + "" == "")
                return;
            // A non-empty parLike turns the test into a prefix match, for example plan code "A1"
            // becomes "bgtPlanCode LIKE @bgtPlanCode" with the value "A1%".
            parWhere += " AND " + parColumn + (parLike == "" ? " = @" : " LIKE @") + parColumn;
            parSqlCm.Parameters.AddWithValue("@" + parColumn, parLike == "" ? parValue : parValue + parLike);
        }
    }
}
