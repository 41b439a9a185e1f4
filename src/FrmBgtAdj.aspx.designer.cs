namespace UI.Budget.Web
{
    public partial class FrmBgtAdj
    {
        protected global::System.Web.UI.WebControls.Label LBBudgetNo;
        protected global::System.Web.UI.WebControls.TextBox TBDate;
        protected global::System.Web.UI.WebControls.Button BTSave;
        protected global::System.Web.UI.WebControls.DataGrid DataGrid1;
        protected global::System.Web.UI.WebControls.DataGrid DataGrid2;
        protected global::System.Web.UI.WebControls.DataList DataList1;
    }
}
