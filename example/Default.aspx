<%@ Page Language="C#" %>
<script runat="server">
    protected void Grid_RowInserting(object sender, EventArgs e)
    {
        // No new row while the last one still has no name.
        System.Data.DataTable table = Grid.Table;
        if (table.Rows.Count > 0 && table.Rows[table.Rows.Count - 1][0].ToString() == "")
        {
            Grid.StopRenewAction();
        }
    }

    protected void Grid_RowUpdating(object sender, GridViewUpdateEventArgs e)
    {
        // A row without a name stays open.
        if (String.IsNullOrEmpty((string)e.NewValues["Name"]))
        {
            Grid.StopRenewAction();
        }
    }

    // Mono's GridView throws for these events when the page attaches no handler.
    protected void Grid_Action(object sender, EventArgs e)
    {
    }
</script>
<html>
<head><title>GridViewNext</title></head>
<body>
    <form id="Form" runat="server">
        <asp:ObjectDataSource ID="PeopleSource" runat="server" TypeName="People" SelectMethod="Select" />
        <asp:GridViewNext ID="Grid" runat="server" TableTitle="Name, City" AutoInsert="true"
            DataSourceNextID="PeopleSource" AutoGenerateColumns="false"
            OnRowInserting="Grid_RowInserting" OnRowUpdating="Grid_RowUpdating"
            OnRowEditing="Grid_Action" OnRowDeleting="Grid_Action" OnRowCancelingEdit="Grid_Action">
            <Columns>
                <asp:BoundField DataField="Name" HeaderText="Name" />
                <asp:BoundField DataField="City" HeaderText="City" />
                <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
                <asp:ButtonField CommandName="Insert" Text="Insert" />
            </Columns>
        </asp:GridViewNext>
    </form>
</body>
</html>
