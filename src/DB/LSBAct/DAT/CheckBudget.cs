using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.VisualBasic;

namespace DB.LSBAct.DAT
{
    public class CheckBudget
    {
        /// <summary>
        /// For one budget-line key, compares the signed (visa) amount up to parMonth with the
        /// budget in bgtBudget, both read on the caller's connection and transaction. Plan and
        /// outlay codes match by prefix. Returns "OK" within budget, else the message.
        /// </summary>
        public static string FrieActCheckOverVisaBudget(object parPage, string parDate, int parMonthFrom, int parMonth, int parYear, string parWorkUnitNo,
            string parPlanCode, int parOutlayYear, string parOutlayCode, string parBizCode, string parBgtSourceCode, string parAccKind, string parDepCode,
            string parBgtNo, int parBgsNo, bool parArg16, bool parArg17, SqlConnection parSqlCn, string parArg19, string parArg20, int parArg21, SqlTransaction parSqlTrans)
        {
            string strSql = null;
            IDataParameterCollection objParams = null;
            DataTable objDT = ReportFun.GetBudgetDT(parSqlTrans, parDate, null, -1, -1, parYear, null, parOutlayYear, parBgtSourceCode, parAccKind,
                parDepCode, null, null, parPlanCode, parOutlayCode, "IsNull(SUM(bgtMoney),0) AS bgtMoney", false, null, ref strSql, ref objParams, 0, 0, 0, 0, ref parSqlCn);
            // bgtVisa has the key columns of bgtBudget, so the same filter reads the visa amounts.
            SqlCommand objSqlCm = new SqlCommand(strSql.Replace(" FROM bgtBudget", " FROM bgtVisa") + " AND bgtvMonth <= @bgtvMonth", parSqlCn, parSqlTrans);
            foreach (ICloneable objParam in objParams)
                objSqlCm.Parameters.Add(objParam.Clone());
            objSqlCm.Parameters.Add(new SqlParameter("@bgtvMonth", SqlDbType.SmallInt)).Value = parMonth;
            double dblBudget = Conversion.Val(objDT.Rows[0]["bgtMoney"] + "");
            double dblVisa = Conversion.Val(objSqlCm.ExecuteScalar() + "");
            if (dblVisa <= dblBudget)
                return "OK";
            return "計畫代碼：" + parPlanCode + "用途別：" + parOutlayCode + "：已簽證金額($" + Strings.Format(dblVisa, "#,0") + ")已超過預算($" + Strings.Format(dblBudget, "#,0") + ")";
        }

        /// <summary>The level-1 outlay code above parOutlayCode in that year's outlay codes.</summary>
        public static string GetLevel1OulCode(int parOutlayYear, string parOutlayCode)
        {
            SqlDataAdapter objDA = new SqlDataAdapter(" Select bgtOutlayCode From bgtOutlay Where bgtOutlayYear = @parbgtOutlayYear And bgtOutlayLevel = 1 ",
                System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]);
            objDA.SelectCommand.Parameters.Add(new SqlParameter("@parbgtOutlayYear", SqlDbType.SmallInt)).Value = parOutlayYear;
            DataTable objDT = new DataTable("bgtOutlay");
            objDA.Fill(objDT);
            foreach (DataRow objRow in objDT.Rows)
            {
                if (parOutlayCode.StartsWith(objRow["bgtOutlayCode"] + ""))
                    return objRow["bgtOutlayCode"] + "";
            }
            return parOutlayCode;
        }
    }
}
