<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="FrmBgtAdj.aspx.cs" Inherits="UI.Budget.Web.FrmBgtAdj" %>
<html>
<head><meta charset="utf-8" /><title>預算調整</title></head>
<body>
<form id="form1" runat="server">
預算編號：<asp:Label ID="LBBudgetNo" runat="server" />
日期：<asp:TextBox ID="TBDate" runat="server" />
<asp:Button ID="BTSave" runat="server" Text="存檔" OnClick="BTSave_Click" />
<asp:DataGrid ID="DataGrid1" runat="server" AutoGenerateColumns="false" OnSelectedIndexChanged="DataGrid1_SelectedIndexChanged">
  <SelectedItemStyle BackColor="#FFFF99" />
  <Columns>
    <asp:ButtonColumn CommandName="Select" Text="選擇" />
    <asp:BoundColumn DataField="bgtYear" HeaderText="年度" />
  </Columns>
</asp:DataGrid>
<asp:DataGrid ID="DataGrid2" runat="server" AutoGenerateColumns="true">
  <Columns>
    <asp:TemplateColumn HeaderText="計畫">
      <ItemTemplate><asp:DropDownList ID="DDLdgPlan" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DDLdgPlan_SelectedIndexChanged"
        DataSource='<%# objPlanDT %>' DataTextField="bgtPlanName" DataValueField="bgtPlanCode" SelectedValue='<%# Eval("bgtPlanCode") %>' /></ItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn HeaderText="單位">
      <ItemTemplate><asp:DropDownList ID="DDLdgBgtDep" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DDLdgBgtDep_SelectedIndexChanged"
        DataSource='<%# objDepDT %>' DataTextField="bgtDepName" DataValueField="bgtDepCode" SelectedValue='<%# Eval("bgtDepCode") %>' /></ItemTemplate>
    </asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
<asp:DataList ID="DataList1" runat="server" RepeatColumns="6">
  <ItemTemplate><%# Eval("bgtNo") %>-<%# Eval("bgtmMonth") %>月
    <asp:TextBox ID="TBMoney" runat="server" Columns="8" Text='<%# Eval("bgtmMoney", "{0:0.##}") %>' /></ItemTemplate>
</asp:DataList>
</form>
</body>
</html>
