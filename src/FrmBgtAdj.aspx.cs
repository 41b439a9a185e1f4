/*
 * Lets a user edit the budget lines and month amounts of one budget set for one year, then writes
 * them back to bgtBudget and bgtMonth in a single transaction. The set number comes from the query
 * string and is kept in LBBudgetNo. The year comes from the row selected in DataGrid1. Both tables
 * live in ViewState between postbacks, and every edit is copied into them before a rebind. On
 * save, the rows for that set and year are deleted and then reinserted from ViewState. Budget
 * checks run inside the same transaction, and any exception they raise rolls the save back.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.VisualBasic;

namespace UI.Budget.Web
{
    public partial class FrmBgtAdj : System.Web.UI.Page
    {
        /// <summary>
        /// Refilled by every BindGrid2 call just before DataGrid2.DataBind, and left out of
        /// ViewState. They are protected, so the page markup can read them during binding.
        /// </summary>
        protected DataTable objPlanDT;
        protected DataTable objDepDT;

        // The year of the date in TBDate.
        private int intDefYear
        {
            // Convert.ToDateTime throws if TBDate holds text that does not parse as a date. Every
            // caller that falls back to this year then fails.
            get { return Convert.ToDateTime(TBDate.Text).Year; }
        }

        /// <summary>
        /// Postbacks skip this block, so the tables already in ViewState are kept and not reloaded
        /// over the user's edits.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {
                LBBudgetNo.Text = Request.QueryString["bgsNo"];
                TBDate.Text = System.DateTime.Today.ToString("yyyy/MM/dd");
                // The years come back newest first, and the year query passes 0 for the year
                // parameter, which it does not use.
                DataGrid1.DataSource = GetDataTable(" Select Distinct bgtYear From bgtBudget Where bgsNo=@parBgsNo Order By bgtYear Desc ", 0);
                DataGrid1.DataBind();
                // Selecting index 0 makes the newest year the default; LoadBudget checks the item
                // count before reading it.
                DataGrid1.SelectedIndex = 0;
                LoadBudget();
            }
        }

        /// <summary>
        /// The same two parameters are added to every query here. Queries that reference neither
        /// year nor set still run, because unused parameters are ignored.
        /// </summary>
        private DataTable GetDataTable(string parSql, object parYear)
        {
            SqlDataAdapter objDA = new SqlDataAdapter(parSql, System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]);
            objDA.SelectCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parBgsNo", System.Data.SqlDbType.Int));
            objDA.SelectCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtYear", System.Data.SqlDbType.SmallInt));
            // The label text must be numeric, because it is converted to the Int parameter when
            // the query runs.
            objDA.SelectCommand.Parameters["@parBgsNo"].Value = LBBudgetNo.Text;
            objDA.SelectCommand.Parameters["@parbgtYear"].Value = parYear;
            DataTable objDT = new DataTable("DT");
            objDA.Fill(objDT);
            return objDT;
        }

        // Loads the budget lines and month amounts of the year selected in DataGrid1 (intDefYear
        // when the set has no years) into ViewState and shows them.
        private void LoadBudget()
        {
            // Falls back to the date's year only when DataGrid1 has no rows. For example, a new
            // set with no bgtBudget rows and TBDate 2024/05/01 loads year 2024.
            object objYear = intDefYear;
            if (DataGrid1.Items.Count > 0)
            {
                // Cell 1 of the selected row is the year column; the trimmed text is converted to
                // SmallInt by the query.
                objYear = Strings.Trim(DataGrid1.Items[DataGrid1.SelectedIndex].Cells[1].Text);
            }
            ViewState["BudgetDT"] = GetDataTable(" Select * From bgtBudget Where bgsNo=@parBgsNo And bgtYear=@parbgtYear Order By bgtNo ", objYear);
            // Months are found through their budget line, because bgtMonth is joined on year and
            // bgtNo and has no set number of its own.
            ViewState["MonthDT"] = GetDataTable(" Select M.* From bgtMonth M Inner Join bgtBudget B On B.bgtYear = M.bgtYear And B.bgtNo = M.bgtNo "
                + " Where B.bgsNo=@parBgsNo And B.bgtYear=@parbgtYear Order By M.bgtNo, M.bgtmMonth ", objYear);
            BindGrid2();
            BindDataList();
        }

        private void BindGrid2()
        {
            objPlanDT = GetDataTable(" Select bgtPlanCode, bgtPlanName From bgtPlan Order By bgtPlanCode ", 0);
            objDepDT = GetDataTable(" Select bgtDepCode, bgtDepName From bgtDep Order By bgtDepCode ", 0);
            // The grid is bound straight to the ViewState table, so grid item i shows table row i.
            // SaveGrid2Data depends on that order.
            DataGrid2.DataSource = ViewState["BudgetDT"];
            DataGrid2.DataBind();
        }

        private void BindDataList()
        {
            DataList1.DataSource = ViewState["MonthDT"];
            DataList1.DataBind();
        }

        // The dropdown values of each DataGrid2 row go back into its BudgetDT row.
        private void SaveGrid2Data()
        {
            DataTable objBudgetDT = (DataTable)ViewState["BudgetDT"];
            // Writes by position, so the grid and BudgetDT must have the same row count and order.
            // Row 3 of the grid updates row 3 of the table.
            for (int intRow = 0; intRow <= DataGrid2.Items.Count - 1; intRow++)
            {
                objBudgetDT.Rows[intRow]["bgtPlanCode"] = ((DropDownList)DataGrid2.Items[intRow].FindControl("DDLdgPlan")).SelectedValue;
                objBudgetDT.Rows[intRow]["bgtDepCode"] = ((DropDownList)DataGrid2.Items[intRow].FindControl("DDLdgBgtDep")).SelectedValue;
            }
            // The rebind reloads the plan and department lists and shows the table values that
            // were just written.
            BindGrid2();
        }

        // The typed month amounts go back into MonthDT, one DataList item a row.
        private void SaveDataListData()
        {
            DataTable objMonthDT = (DataTable)ViewState["MonthDT"];
            for (int intRow = 0; intRow <= DataList1.Items.Count - 1; intRow++)
            {
                // Val reads only the leading number. "1500" gives 1500, "1,500" gives 1 because it
                // stops at the comma, and an empty box gives 0.
                objMonthDT.Rows[intRow]["bgtmMoney"] = Microsoft.VisualBasic.Conversion.Val(((TextBox)DataList1.Items[intRow].FindControl("TBMoney")).Text);
            }
            BindDataList();
        }

        protected void DataGrid1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            LoadBudget();
        }

        protected void BTSave_Click(object sender, System.EventArgs e)
        {
            // Copies the on-screen edits into ViewState first, since the writes below read only
            // the ViewState tables.
            SaveGrid2Data();
            SaveDataListData();
            System.Data.SqlClient.SqlConnection objSqlCn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]);
            objSqlCn.Open();
            // One command and one transaction are shared by all four writes and the checks. Any
            // exception undoes the deletes as well as the inserts.
            System.Data.SqlClient.SqlTransaction objSqlTrans = objSqlCn.BeginTransaction();
            System.Data.SqlClient.SqlCommand objSqlCm = new System.Data.SqlClient.SqlCommand("", objSqlCn, objSqlTrans);
            try
            {
                // Months are deleted before budget lines because their delete finds them by
                // joining bgtBudget on set and year. Once those budget rows were gone, the join
                // would match nothing.
                UpdateDeletegbgtMonth(objSqlCm);
                UpdateDeletegbgtBudget(objSqlCm);
                UpdateAddgbgtBudget(objSqlCm);
                UpdateAddgbgtMonth(objSqlCm);
                // Runs after the inserts so the checks inside the transaction see the new amounts.
                // The Copy keeps its normalising and plan-code cutting away from the ViewState
                // table.
                CheckOverBudgetAfterSave(((DataTable)ViewState["BudgetDT"]).Copy(), objSqlCn, objSqlTrans);
                objSqlTrans.Commit();
                MyWebTools.WebMsgBox.Show("存檔完成");
            }
            catch (Exception ex)
            {
                // Reached when any write fails or a check throws its message; nothing from this
                // save stays in the database.
                objSqlTrans.Rollback();
                MyWebTools.WebMsgBox.Show(ex.Message);
            }
            finally
            {
                objSqlCn.Close();
            }
        }

        private void UpdateAddgbgtBudget(System.Data.SqlClient.SqlCommand parSqlCm)
        {
            // The command is shared across steps, so parameters left over from the previous step
            // must be removed before this step's set is added.
            if (parSqlCm.Parameters.Count > 0)
            {
                parSqlCm.Parameters.Clear();
            }
            // Every budget column inserted has a matching "@par" parameter. A new column needs
            // both the SQL text and a parameter whose name after "@par" matches a BudgetDT column.
            parSqlCm.CommandText = " Insert Into bgtBudget ( bgtYear, bgtNo, bgsNo, bgtDepCode, bgtWorkUnitNo, bgtBgtSourceCode, bgtAccKind, bgtOutlayYear, bgtBizCode, bgtPlanCode, bgtOutlayCode, bgtKind, bgtMoney) "
                + "Values (@parbgtYear, @parbgtNo, @parbgsNo, @parbgtDepCode, @parbgtWorkUnitNo, @parbgtBgtSourceCode, @parbgtAccKind, @parbgtOutlayYear, @parbgtBizCode, @parbgtPlanCode, @parbgtOutlayCode, @parbgtKind, @parbgtMoney) ";
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtYear", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtNo", System.Data.SqlDbType.Int));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgsNo", System.Data.SqlDbType.Int));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtDepCode", System.Data.SqlDbType.VarChar, 10));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtWorkUnitNo", System.Data.SqlDbType.VarChar, 10));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtBgtSourceCode", System.Data.SqlDbType.VarChar, 10));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtAccKind", System.Data.SqlDbType.VarChar, 10));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtOutlayYear", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtBizCode", System.Data.SqlDbType.VarChar, 10));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtPlanCode", System.Data.SqlDbType.VarChar, 20));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtOutlayCode", System.Data.SqlDbType.VarChar, 20));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtKind", System.Data.SqlDbType.VarChar, 1));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtMoney", System.Data.SqlDbType.Money));

            DataTable objBudgetDT = (DataTable)ViewState["BudgetDT"];
            for (int intRow = 0; intRow <= objBudgetDT.Rows.Count - 1; intRow++)
            {
                // Each parameter takes the column named after "@par".
                foreach (System.Data.SqlClient.SqlParameter objParam in parSqlCm.Parameters)
                {
                    // Substring(4) strips "@par": "@parbgtMoney" reads column "bgtMoney", and
                    // "@parbgsNo" reads "bgsNo".
                    objParam.Value = objBudgetDT.Rows[intRow][objParam.ParameterName.Substring(4)];
                }
                parSqlCm.ExecuteNonQuery();
            }
            parSqlCm = null;
        }


        /// <summary>
        /// Removes every bgtBudget row of the current set and year. The year comes from the same
        /// DataGrid1 selection, or the date fallback, that LoadBudget used.
        /// </summary>
        private void UpdateDeletegbgtBudget(System.Data.SqlClient.SqlCommand parSqlCm, Int32 parYear=0, string parBgtNo=null, int parBgsNo=0)
        {
            if (parSqlCm.Parameters.Count >0)
            {
                parSqlCm.Parameters.Clear();
            }
            parSqlCm.CommandText = " Delete From  bgtBudget   " + " Where bgsNo=@parBgsNo and bgtYear =@parbgtYear ";
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parBgsNo", System.Data.SqlDbType.Int));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtYear", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters["@parbgsNo"].Value = LBBudgetNo.Text;
            // The same choice as in LoadBudget, so the rows deleted are the ones that were loaded.
            if (DataGrid1.Items.Count > 0)
            {
                parSqlCm.Parameters["@parbgtYear"].Value = Strings.Trim(DataGrid1.Items[DataGrid1.SelectedIndex].Cells[1].Text);
            }
            else
            {
                parSqlCm.Parameters["@parbgtYear"].Value = intDefYear;
            }
            parSqlCm.ExecuteNonQuery();
            parSqlCm = null;
        }
        private void UpdateAddgbgtMonth(System.Data.SqlClient.SqlCommand parSqlCm, Int32 parYear=0, string parBgtNo=null)
        {
            if (parSqlCm.Parameters.Count > 0)
            {
                parSqlCm.Parameters.Clear();
            }
            parSqlCm.CommandText = " Insert Into bgtMonth ( bgtYear, bgtNo, bgtmMonth, bgtmMoney) " + "Values (@parbgtYear, @parbgtNo, @parbgtmMonth, @parbgtmMoney) ";
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtYear", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtNo", System.Data.SqlDbType.Int));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtmMonth", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtmMoney", System.Data.SqlDbType.Money));

            DataTable objBudgetDT = (DataTable)ViewState["BudgetDT"];
            DataTable objMonthDT = (DataTable)ViewState["MonthDT"];
            // Holds the last row index; the loop below runs once for each budget line.
            int intRow = objBudgetDT.Rows.Count - 1;
            for (int intRow2 = 0; intRow2 <= intRow; intRow2++)
            {
                // Filters MonthDT to the months of one budget line. Month rows whose year and
                // bgtNo match no BudgetDT row are never inserted.
                objMonthDT.DefaultView.RowFilter = " bgtYear = "
                    + objBudgetDT.Rows[intRow2]["bgtYear"] + "  And bgtNo =" + objBudgetDT.Rows[intRow2]["bgtNo"] + "  ";
                // Each matching month row is written with the amount SaveDataListData took from
                // the page.
                for (int intMonthRow = 0; intMonthRow <= objMonthDT.DefaultView.Count - 1; intMonthRow++)
                {
                    parSqlCm.Parameters["@parbgtYear"].Value = objMonthDT.DefaultView[intMonthRow]["bgtYear"];
                    parSqlCm.Parameters["@parbgtNo"].Value = objMonthDT.DefaultView[intMonthRow]["bgtNo"];
                    parSqlCm.Parameters["@parbgtmMonth"].Value = objMonthDT.DefaultView[intMonthRow]["bgtmMonth"];
                    parSqlCm.Parameters["@parbgtmMoney"].Value = objMonthDT.DefaultView[intMonthRow]["bgtmMoney"];
                    parSqlCm.ExecuteNonQuery();
                }
            }
            parSqlCm = null;
        }

        /// <summary>
        /// Deletes the bgtMonth rows of the current set and year by way of their budget lines.
        /// </summary>
        private void UpdateDeletegbgtMonth(System.Data.SqlClient.SqlCommand parSqlCm, Int32 parYear=0, string parNo=null)
        {
            if (parSqlCm.Parameters.Count > 0)
            {
                parSqlCm.Parameters.Clear();
            }
            // Joining bgtBudget is what limits the delete to this set, since bgtMonth is matched
            // only on year and bgtNo.
            parSqlCm.CommandText = " DELETE bgtMonth FROM bgtMonth M " + " INNER JOIN bgtBudget B ON B.bgtYear = M.bgtYear AND B.bgtNo = M.bgtNo "
				+ " WHERE B.bgsNo = @parBgsNo And B.bgtYear =@parBgtyear";
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parbgtYear", System.Data.SqlDbType.SmallInt));
            parSqlCm.Parameters.Add(new System.Data.SqlClient.SqlParameter("@parBgsNo", System.Data.SqlDbType.Int));
            if (DataGrid1.Items.Count > 0)
            {
                parSqlCm.Parameters["@parbgtYear"].Value = Strings.Trim(DataGrid1.Items[DataGrid1.SelectedIndex].Cells[1].Text);
            }
            else
            {
                parSqlCm.Parameters["@parbgtYear"].Value = intDefYear;
            }
            parSqlCm.Parameters["@parBgsNo"].Value = LBBudgetNo.Text;
            parSqlCm.ExecuteNonQuery();
            parSqlCm = null;
        }
        /// <summary>
        /// Runs up to three checks against the saved data and decides whether the save may commit.
        /// Each check is switched on by its own appSettings key. The first two collect messages
        /// from FrieActCheckOverVisaBudget for each distinct key combination. Whether those
        /// messages only warn or stop the save is set by two save-flag keys. The third recomputes
        /// inflow and outflow totals per plan and outlay, and throws when they exceed set shares of
        /// the base budget.
        /// </summary>
        private void CheckOverBudgetAfterSave(System.Data.DataTable parDT, System.Data.SqlClient.SqlConnection parSqlCn, System.Data.SqlClient.SqlTransaction parSqlTrans)
        {
            DataTable objDT = null;
            DB.Base.BIZ.DataSetHelper objDataSet = new DB.Base.BIZ.DataSetHelper();
            string msg = "";
            string _flowMsg = "";
            string _msg1 = "";
            string _msg2 = "";
            // Adding "" turns a missing setting into an empty string, so an absent key just leaves
            // its check off.
            string XmlCheckOverBudget = System.Configuration.ConfigurationSettings.AppSettings["CheckOverBudget"] + "";
            string XmlCheckOverBudgetMonth = System.Configuration.ConfigurationSettings.AppSettings["CheckOverBudgetMonth"] + "";

            if (XmlCheckOverBudget == "1")
            {
                // Lines with the same eight key values are checked once. Five lines sharing one
                // plan, department and outlay make one call.
                objDT = objDataSet.SelectDistinct(parDT, new string[] { "bgtDepCode", "bgtWorkUnitNo", "bgtBgtSourceCode", "bgtAccKind", "bgtOutlayYear", "bgtBizCode", "bgtPlanCode", "bgtOutlayCode" });
                int intRow = objDT.Rows.Count - 1;

                for (int i = 0; i <= intRow; i++)
                {
                    // Passes the open connection and transaction, so the check reads the rows
                    // inserted above and not yet committed.
                    _flowMsg = DB.LSBAct.DAT.CheckBudget.FrieActCheckOverVisaBudget(null, TBDate.Text, -1, System.DateTime.Today.Month, intDefYear, null, 
                        Convert.ToString(objDT.Rows[i]["bgtPlanCode"] + ""), (int)Math.Round(Microsoft.VisualBasic.Conversion.Val(objDT.Rows[i]["bgtOutlayYear"] + "")), 
                        Convert.ToString(objDT.Rows[i]["bgtOutlayCode"] + ""), "", Convert.ToString(objDT.Rows[i]["bgtBgtSourceCode"] + ""), Convert.ToString(objDT.Rows[i]["bgtAccKind"] + ""), Convert.ToString(objDT.Rows[i]["bgtDepCode"] + ""), null, 0, false, false, parSqlCn, null, null, 0, parSqlTrans);

                    // An empty or "OK" result counts as a pass. Any other text is treated as a
                    // failure message.
                    if (!string.IsNullOrEmpty(_flowMsg) && _flowMsg != "OK")
                    {
                        if (_msg1 != "")
                        {
                            _msg1 = _msg1 + "\r\n";
                        }
                        _msg1 = _msg1 + _flowMsg;
                    }
                    _flowMsg = "";
                }
            }

            // This check replaces the outlay codes and nulls before grouping, so its groups can be
            // coarser than those of the first check.
            if (XmlCheckOverBudgetMonth == "1")
            {
                int intRow = parDT.Rows.Count - 1;
                for (int i = 0; i <= intRow; i++)
                {
                    // Each outlay code is replaced by what GetLevel1OulCode returns for that row's
                    // outlay year and code.
                    parDT.Rows[i]["bgtOutlayCode"] = DB.LSBAct.DAT.CheckBudget.GetLevel1OulCode((int)Math.Round(Microsoft.VisualBasic.Conversion.Val(parDT.Rows[i]["bgtOutlayYear"] + "")), parDT.Rows[i]["bgtOutlayCode"].ToString());

                    // DBNull + "" gives "", so a null column is set to an empty string. Null and
                    // empty values then fall into the same distinct group.
                    if (parDT.Rows[i]["bgtDepCode"] + "" == "")
                        parDT.Rows[i]["bgtDepCode"] = "";
                    if (parDT.Rows[i]["bgtWorkUnitNo"] + "" == "")
                        parDT.Rows[i]["bgtWorkUnitNo"] = "";
                    if (parDT.Rows[i]["bgtBgtSourceCode"] + "" == "")
                        parDT.Rows[i]["bgtBgtSourceCode"] = "";
                    if (parDT.Rows[i]["bgtAccKind"] + "" == "")
                        parDT.Rows[i]["bgtAccKind"] = "";
                    // Null, blank or non-numeric outlay years all become 0 for the same grouping
                    // reason.
                    if (Microsoft.VisualBasic.Conversion.Val(parDT.Rows[i]["bgtOutlayYear"] + "") == 0)
                        parDT.Rows[i]["bgtOutlayYear"] = 0;
                    if (parDT.Rows[i]["bgtBizCode"] + "" == "")
                        parDT.Rows[i]["bgtBizCode"] = "";
                    if (parDT.Rows[i]["bgtPlanCode"] + "" == "")
                        parDT.Rows[i]["bgtPlanCode"] = "";
                    if (parDT.Rows[i]["bgtOutlayCode"] + "" == "")
                        parDT.Rows[i]["bgtOutlayCode"] = "";
                }

                // The level-1 check runs over the distinct keys of the normalised rows.
                objDT = objDataSet.SelectDistinct(parDT, new string[] { "bgtDepCode", "bgtWorkUnitNo", "bgtBgtSourceCode", "bgtAccKind", "bgtOutlayYear", "bgtBizCode", "bgtPlanCode", "bgtOutlayCode" });
                intRow = objDT.Rows.Count - 1;

                for (int i = 0; i <= intRow; i++)
                {
                    // The same call as in the first check, except an empty string there is null
                    // here.
                    _flowMsg = DB.LSBAct.DAT.CheckBudget.FrieActCheckOverVisaBudget(null, TBDate.Text, -1, System.DateTime.Today.Month, intDefYear, null, 
                        Convert.ToString(objDT.Rows[i][ "bgtPlanCode"] + ""), (int)Math.Round(Microsoft.VisualBasic.Conversion.Val(objDT.Rows[i][ "bgtOutlayYear"] + "")), 
                        Convert.ToString(objDT.Rows[i][ "bgtOutlayCode"] + ""), null, Convert.ToString(objDT.Rows[i][ "bgtBgtSourceCode"] + ""), Convert.ToString(objDT.Rows[i][ "bgtAccKind"] + ""), Convert.ToString(objDT.Rows[i][ "bgtDepCode"] + ""), null, 0, false, false, parSqlCn, null, null, 0, parSqlTrans);

                    if (!string.IsNullOrEmpty(_flowMsg) && _flowMsg != "OK")
                    {
                        if (_msg2 != "")
                        {
                            _msg2 = _msg2 + "\r\n";
                        }
                        _msg2 = _msg2 + _flowMsg;
                    }
                    _flowMsg = "";

                }

            }


            // Val then ToString maps a missing or non-numeric flag to "0", so absent flags make
            // failed checks stop the save.
            string OverBudgetSaveFlag = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.Conversion.Val(System.Configuration.ConfigurationSettings.AppSettings["OverBudgetSaveFlag"] + ""));
            string OverBudgetMonthSaveFlag = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.Conversion.Val(System.Configuration.ConfigurationSettings.AppSettings["OverBudgetMonthSaveFlag"] + ""));

            msg = _msg1;
            if (_msg2 != "")
            {
                msg = msg + "\r\n" + _msg2;
            }

            // A flag of "0" with messages from its own check throws and rolls back. Any other flag
            // value shows all messages and lets the save continue.
            if ((OverBudgetSaveFlag == "0" && _msg1 != "") || (OverBudgetMonthSaveFlag == "0" && _msg2 != ""))
            {
                // 不存檔
                if (msg != "")
                    throw new Exception(msg);
            }
            else
            {
                // 存檔
                if (msg != "")
                    MyWebTools.WebMsgBox.Show(msg);
                msg = "";
            }

            bool OverVisaBgtAfterSave = true;
            string ChkBgtFlowRule = System.Configuration.ConfigurationSettings.AppSettings["ChkBgtFlowRule"] + "";
            // Only the exact value "1" turns on the flow check; a missing key turns it off.
            if (ChkBgtFlowRule == "1")
            {
                OverVisaBgtAfterSave = true;
            }
            else
            {
                OverVisaBgtAfterSave = false;
            }

            if (OverVisaBgtAfterSave)
            {
                // Cuts plan codes to their first five characters, so "ABCDEFG" and "ABCDEXY" both
                // become "ABCDE" and are totalled together.
                int intRow3 = parDT.Rows.Count - 1;
                for (int i = 0; i <= intRow3; i++)
                    parDT.Rows[i]["bgtPlanCode"] = Strings.Left(Convert.ToString(parDT.Rows[i]["bgtPlanCode"] + ""), 5);

                objDT = objDataSet.SelectDistinct(parDT, new string[] { "bgtBgtSourceCode", "bgtAccKind", "bgtOutlayYear", "bgtPlanCode", "bgtOutlayCode" });
                // The first two columns use the same sum: money from the listed source codes whose
                // kind is not 1, 2 or 4. The next three total kind-4 money overall, positive only
                // and negative only. The last column is a constant 0.
                string Sel = "     IsNull(SUM(CASE WHEN bgtBgtSourceCode IN ('0','3','4','7','10','80','90') " + " AND ISNULL(bgtKind,'0') NOT IN ('1','2','4') " + "THEN bgtMoney ELSE 0 END), 0) AS 原預算  " + "\r\n"
                    + "   , IsNull(SUM(CASE WHEN bgtBgtSourceCode  IN ('0','3','4','7','10','80','90') " + " AND ISNULL(bgtKind,'0') NOT IN ('1','2','4') " + "THEN bgtMoney ELSE 0 END), 0) as 預備金或追加減預算金額  " + "\r\n"
                    + "   , IsNull(SUM(CASE WHEN bgtKind='4' THEN bgtMoney ELSE 0 END),0)  as 流入流出金額    " + "\r\n"
                    + "   , IsNull(SUM(CASE WHEN bgtKind='4' And IsNull(bgtMoney,0) > 0 THEN bgtMoney ELSE 0 END),0) " + "As 流入金額  " + "\r\n"
                    + "   , IsNull(SUM(CASE WHEN bgtKind='4' And IsNull(bgtMoney,0) < 0 THEN bgtMoney ELSE 0 END),0) As 流出金額  " + "\r\n";
                Sel += "   , 0 AS 分配數  " + "\r\n";

                double _bgtMoney = 0;
                double _bgtSumMoney = 0;
                double _bgtMoney1 = 0;
                double _bgtOutMoney = 0;
                double _bgtInMoney = 0;
                double _bgt4Money = 0;

                int intRow4 = objDT.Rows.Count - 1;
                for (int i = 0; i <= intRow4; i++)
                {
                    string strSql = null;
                    System.Data.IDataParameterCollection objParams = null;
                    DataTable objDT2 = DB.LSBAct.DAT.ReportFun.GetBudgetDT(parSqlTrans, TBDate.Text, null, -1, -1, intDefYear, 
                        null, (int)Math.Round(Microsoft.VisualBasic.Conversion.Val(objDT.Rows[i]["bgtOutlayYear"] + "")), 
                        Convert.ToString(objDT.Rows[i]["bgtBgtSourceCode"] + ""), Convert.ToString(objDT.Rows[i]["bgtAccKind"] + ""), 
                        null, null, null, Convert.ToString(objDT.Rows[i]["bgtPlanCode"] + ""), Convert.ToString(objDT.Rows[i]["bgtOutlayCode"] + ""), Sel, false, null, 
                        ref strSql, ref objParams, 0, 0, 0, 0, ref parSqlCn);
                    if (objDT2.Rows.Count > 0)
                    {
                        // Only the first row of the returned totals is read; an empty result skips
                        // this plan and outlay.
                        _bgtMoney = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0]["原預算"] + "") + 
                            Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0]["預備金或追加減預算金額"] + "") + Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0]["流入流出金額"] + "");
                        _bgtSumMoney = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0][ "分配數"] + "");
                        _bgtMoney1 = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0][ "原預算"] + "");
                        _bgtOutMoney = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0][ "流出金額"] + "");
                        _bgtInMoney = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0][ "流入金額"] + "");
                        _bgt4Money = Microsoft.VisualBasic.Conversion.Val(objDT2.Rows[0][ "流入流出金額"] + "");

                        // The limits are shares of the first column. With 1,000,000 there, val20
                        // is 200,000 and val30 is 300,000.
                        var val30 = _bgtMoney1 * 30 / 100;
                        var val20 = _bgtMoney1 * 20 / 100;

                        // Checks the net kind-4 total against the 20% limit. A net inflow of
                        // 250,000 against a 200,000 limit adds a message.
                        if (_bgt4Money >= 0 && _bgt4Money > val20)
                        {
                            msg = msg + "計畫代碼：" + objDT.Rows[i]["bgtPlanCode"] + "用途別：" + objDT.Rows[i]["bgtOutlayCode"] + "：淨流入總金額($" + Strings.Format(_bgt4Money, "#,0") + ")已超過原預算的20%($" + Strings.Format(val20, "#,0") + ")" + "\r\n" + "\r\n";
                        }

                        // A net outflow is compared by its size. -350,000 becomes 350,000, which
                        // exceeds a 300,000 limit and adds a message.
                        if (_bgt4Money < 0 && _bgt4Money * -1 > val30)
                        {
                            msg = msg + "計畫代碼：" + objDT.Rows[i]["bgtPlanCode"] + "用途別：" + objDT.Rows[i]["bgtOutlayCode"] + "：淨流出總金額($" + Strings.Format(_bgt4Money, "#,0") + ")已超過原預算的30%" + Strings.Format(val30, "#,0") + ")" + "\r\n" + "\r\n";
                        }
                    }
                }
            }

            // A warning shown above was cleared, so only the flow-rule text ends in an exception here.
            if (msg != "")
                throw new Exception(msg);
        }

        /// <summary>
        /// Copies the grid and month edits into ViewState as soon as a dropdown changes, so a later
        /// rebind does not lose them.
        /// </summary>
        public void DDLdgPlan_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            SaveGrid2Data();
            SaveDataListData();
        }

        /// <summary>
        /// Does the same as the plan dropdown handler, for the department dropdown.
        /// </summary>
        public void DDLdgBgtDep_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            SaveGrid2Data();
            SaveDataListData();
        }
    }
}
