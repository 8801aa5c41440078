/*
 * Extends GridView so that, when TableTitle is set and no DataSourceID is in view state, rows live
 * in a DataTable held in session state. That table is stored under a GUID key kept in view state,
 * rather than being edited through a data source control. The table has one column per title and
 * can be filled once from the IDataSource control named by DataSourceNextID, whose Select result
 * is copied in as strings; after that, IsBound stops further loads. Edit, update, delete, cancel
 * and Insert commands are cancelled for the base grid and applied to the session table instead:
 * edited cell values are first copied back by ExtractRows_Renew, then EditIndex changes and the
 * grid rebinds with the table as DataSource. A handler of the matching event can call
 * StopRenewAction to skip that built-in step for one command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace System.Web.UI.WebControls
{
    public class GridViewNext : GridView
    {
        //自定义属性[TableTitle]，多个标题用,号分开

        //可自定义属性的泛型对象
        List<string> TitleList = new List<string>();

        //停止提交/更新等现有GridView的常规动作
        bool ActionCancel = false;

        //绑定数据标记
        [Browsable(false)]
        public bool IsBound
        {
            // Kept in view state so that, once PerformNextDataBinding has run, later postbacks
            // reuse the session table instead of selecting from the data source control again.
            get
            {
                if (this.ViewState["IsBound"] != null)
                {
                    return (bool)(this.ViewState["IsBound"]);
                }
                return false;
            }

            set
            {
                this.ViewState["IsBound"] = value;
            }
        }

        #region 扩展的数据绑定方式

        //当设置 TableTitle 属性时，表示使用扩展的绑定方式
        private bool isBoundUsingTitleList
        {
            get
            {
                // True only when titles are set and no DataSourceID is stored in view state; every
                // handler checks it, so with a DataSourceID the grid behaves as a plain GridView.
                return this.ViewState["DataSourceID"] == null && TitleList.Count > 0;
            }
        }

        //自动插入
        [Bindable(true), Category("Data"), DefaultValue(false)]
        public bool AutoInsert
        {
            get
            {
                if (this.ViewState["AutoInsert"] != null)
                {
                    return (bool)(this.ViewState["AutoInsert"]);
                }
                return false;
            }

            set
            {
                this.ViewState["AutoInsert"] = value;
            }
        }

        //设置简单的DataView作为数据源(使用扩展的绑定方式时)
        //数据源对象，存储在session中，其使用特定的GUID来区分
        DataView DataView
        {
            get
            {
                // The table is created lazily on the first read in a session: an empty DataTable
                // with one column per trimmed title, columns left at their default type. For
                // titles "Name, Age" it gets columns Name and Age. Later reads return the same
                // session object, so changes made through Table persist across postbacks.
                if (this.Page.Session[GetDataViewGuid()] == null)
                {
                    DataView df = new DataView(new DataTable());

                    foreach (string s in TitleList)
                    {
                        DataColumn dc = new DataColumn();
                        dc.ColumnName = s.Trim();
                        df.Table.Columns.Add(dc);
                    }

                    this.Page.Session[GetDataViewGuid()] = df;
                }

                return (DataView)this.Page.Session[GetDataViewGuid()];
            }
            set
            {
                this.Page.Session[GetDataViewGuid()] = value;
            }
        }

        //定义一个GUID以区分DataView对象

        private string GetDataViewGuid()
        {
            // The first call stores a new GUID in view state, and later calls on postback return
            // that same value, so the control finds its session table again. A stored value that
            // does not parse as a GUID is replaced with a new one.
            if (this.ViewState["DataView"] == null)
            {
                Guid g = Guid.NewGuid();
                this.ViewState["DataView"] = g.ToString();
                return g.ToString();
            }
            else
            {
                try
                {
                    Guid g = new Guid(this.ViewState["DataView"].ToString());
                    return g.ToString();
                }
                catch
                {
                    Guid g = Guid.NewGuid();
                    this.ViewState["DataView"] = g.ToString();
                    return g.ToString();
                }

            }
        }

        //定义标题
        [Bindable(true), Category("Data"), DefaultValue("")]
        public string TableTitle
        {
            get
            {
                string t = "";

                // Rebuilds the text from the trimmed list, so setting " Name , Age" reads back as
                // "Name,Age".
                if (TitleList.Count > 0)
                {
                    for (int i = 0; i < TitleList.Count; i++)
                    {
                        t += TitleList[i].Trim();
                        if (i < TitleList.Count - 1)
                        {
                            t += ",";
                        }
                    }
                }

                return t;
            }
            set
            {
                // A null or empty value is ignored and the previous titles stay; any other value
                // replaces them all.
                if (value != "" && value != null)
                {
                    TitleList.Clear();
                    foreach (string s in value.Split(','))
                    {
                        TitleList.Add(s.Trim());
                    }
                }
            }
        }

        //操作数据表方法

        //添加行
        public void TableAddRow(System.Data.DataRow Row)
        {
            if (isBoundUsingTitleList)
            {
                // The row must come from TableNewRow so it belongs to this table; every call
                // rebinds the grid at once.
                DataView.Table.Rows.Add(Row);
                DataBind();
            }
        }

        //删除行
        public void TableDeleteRow(int ItemIndex)
        {
            if (isBoundUsingTitleList)
            {
                // ItemIndex is a table index; an index out of range makes RemoveAt throw.
                DataView.Table.Rows.RemoveAt(ItemIndex);
                DataBind();
            }
        }

        //表结构
        [Browsable(false)]
        public DataTable Table
        {
            get
            {
                if (isBoundUsingTitleList)
                {
                    return this.DataView.Table;
                }
                else
                {
                    // Outside the extended mode, DataSource must be a DataView or this cast
                    // throws.
                    return ((DataView)this.DataSource).Table;
                }
            }
        }

        //新建行
        [Browsable(false)]
        public DataRow TableNewRow
        {
            get
            {
                if (isBoundUsingTitleList)
                {
                    return this.DataView.Table.NewRow();
                }
                else
                {
                    return ((DataView)this.DataSource).Table.NewRow();
                }
            }
        }
        #endregion

        #region 数据绑定部分

        //动态的DataSourceID
        [Bindable(true), Category("Data"), DefaultValue("")]
        public string DataSourceNextID
        {
            get
            {
                if (this.ViewState["DataSourceNextID"] != null)
                {
                    return this.ViewState["DataSourceNextID"].ToString();
                }
                return "";
            }

            set
            {
                this.ViewState["DataSourceNextID"] = value;
            }
        }

        //要求数据绑定
        protected override void DataBind(bool raiseOnDataBinding)
        {
            // Loading from DataSourceNextID runs before base binding, so the first DataBind call
            // already sees the copied rows.
            ExtensionsLoad();
            base.DataBind(raiseOnDataBinding);
        }


        //以下代码实现扩展的数据绑定
        protected override void OnDataBinding(EventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                // Points DataSource at the session view on every binding, so in the extended mode
                // it overrides any DataSource the page set.
                this.DataSource = DataView;
            }
            base.OnDataBinding(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Also runs here so the table is filled even if the page never calls DataBind.
            ExtensionsLoad();
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // When the grid shows no rows, a blank row is added and opened for editing at index 0,
            // as if Insert had been clicked; InsertState lets Cancel remove it again. TableAddRow
            // already rebinds, and the second DataBind applies the new EditIndex.
            if (AutoInsert && isBoundUsingTitleList && this.Rows.Count == 0)
            {
                TableAddRow(TableNewRow);
                this.EditIndex = 0;
                InsertState = true;
                DataBind();
            }
            base.OnPreRender(e);
        }
        /// <summary>
        /// Fills the session table from the control named by DataSourceNextID, only while IsBound
        /// is false; it runs from OnLoad and before every DataBind.
        /// </summary>
        private void ExtensionsLoad()
        {
            //扩展的数据绑定
            if (isBoundUsingTitleList && !IsBound && DataSourceNextID != "")
            {
                System.Web.UI.Control c = DataBoundControlHelperFindControl(this, this.DataSourceNextID);
                if (c != null && c is IDataSource)
                {
                    IDataSource ids = (IDataSource)c;
                    // Reads the view named by DataMember and hands the result to
                    // PerformNextDataBinding as the Select callback. A found control that is not
                    // an IDataSource is ignored.
                    ids.GetView(this.DataMember).Select(DataSourceSelectArguments.Empty, PerformNextDataBinding);
                }
            }
        }

        private static System.Web.UI.Control DataBoundControlHelperFindControl(System.Web.UI.Control control, string controlID)
        {
            System.Web.UI.Control container = control;
            System.Web.UI.Control found = null;
            // From the page itself the page is searched directly. Otherwise the search climbs
            // naming containers one at a time, calling FindControl in each, until a match is found
            // or the page is reached; a null container ends the search with null.
            if (control == control.Page)
            {
                return control.FindControl(controlID);
            }
            while (found == null && container != control.Page)
            {
                container = container.NamingContainer;
                if (container == null)
                {
                    return null;
                }
                found = container.FindControl(controlID);
            }
            return found;
        }
        //行改变事件
        //1.
        protected override void OnRowCommand(GridViewCommandEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                //扩展的插入行操作（这里不使用重载OnRowInserting事件，但保留ROWINSERTING事件，方法兼容）
                string Method = e.CommandName;
                if (Method != null)
                {
                    if (Method == "Insert")
                    {
                        // Edits in the open row are saved first, because adding a row and
                        // rebinding rebuilds the edit controls.
                        ExtractRows_Renew();

                        //Raises the RowInserting event.
                        if (RowInserting != null)
                            RowInserting(this, new EventArgs());

                        if (!ActionCancel)
                        {
                            // The blank row goes at the end and is opened for editing: with 3 rows
                            // it becomes index 3, and EditIndex is set to 3.
                            TableAddRow(TableNewRow);
                            this.EditIndex = this.Table.Rows.Count - 1;
                            InsertState = true;
                            DataBind();

                        }
                        ActionCancel = false;

                    }

                }

            }

            // The base call runs for every command, so RowCommand is still raised after the
            // extended handling.
            base.OnRowCommand(e);
        }


        /// <summary>
        /// True while a row added by Insert or AutoInsert has not yet been updated; kept in view
        /// state across the postbacks between adding and saving.
        /// </summary>
        private bool InsertState
        {
            get
            {
                if (this.ViewState["InsertState"] != null)
                {
                    return (bool)(this.ViewState["InsertState"]);
                }
                return false;
            }

            set
            {
                this.ViewState["InsertState"] = value;
            }
        }
        //2.取消行
        protected override void OnRowCancelingEdit(GridViewCancelEditEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                // Setting Cancel stops GridView's own handling; the base call still raises
                // RowCancelingEdit, whose handlers may call StopRenewAction.
                e.Cancel = true;
            }
            base.OnRowCancelingEdit(e);
            // A row added by Insert or AutoInsert, always the last row, that is cancelled before
            // being updated is removed again, so abandoned blank rows do not pile up; a handler
            // that calls StopRenewAction keeps it.
            if (InsertState && !ActionCancel)
            {
                if (isBoundUsingTitleList)
                {
                    TableDeleteRow(this.Table.Rows.Count - 1);
                    InsertState = false;
                }
            }

            if (!ActionCancel)
            {
                if (isBoundUsingTitleList)
                {
                    // Closing edit mode and rebinding shows the rows as stored in the session
                    // table.
                    this.EditIndex = -1;
                    DataBind();
                }
            }
            ActionCancel = false;
        }

        //3.删除行
        protected override void OnRowDeleting(GridViewDeleteEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                // As with editing, the base delete is cancelled and the removal happens in the
                // session table instead.
                e.Cancel = true;
            }
            base.OnRowDeleting(e);
            if (!ActionCancel)
            {
                if (isBoundUsingTitleList)
                {
                    // Values are pulled while grid rows and table rows still line up by index;
                    // after the delete they would shift.
                    ExtractRows_Renew();
                    // Once the row added by Insert or AutoInsert, the last row, is deleted, Cancel
                    // has no added row left to remove.
                    InsertState = InsertState && e.RowIndex < this.Table.Rows.Count - 1;
                    // With 3 rows and InsertState set, deleting index 2 clears InsertState, while
                    // deleting index 0 keeps it because the added row is still last.
                    TableDeleteRow(e.RowIndex);
                }
            }
            ActionCancel = false;
        }

        //4.编辑行
        protected override void OnRowEditing(GridViewEditEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                e.Cancel = true;
            }
            base.OnRowEditing(e);

            if (!ActionCancel)
            {
                if (isBoundUsingTitleList)
                {
                    ExtractRows_Renew();
                    // Edits in the previously open row are saved before EditIndex moves to the new
                    // row.
                    this.EditIndex = e.NewEditIndex;
                    DataBind();
                }
            }
            ActionCancel = false;
        }

        //5.更新行
        protected override void OnRowUpdating(GridViewUpdateEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                e.Cancel = true;
            }
            base.OnRowUpdating(e);

            if (!ActionCancel)
            {
                if (isBoundUsingTitleList)
                {
                    // The open row's values are written to the session table only. Clearing
                    // InsertState keeps a newly inserted row from being removed by a later Cancel.
                    ExtractRows_Renew();
                    this.EditIndex = -1;
                    InsertState = false;
                    DataBind();
                }
            }
            ActionCancel = false;
        }

        //数据扩展的绑定方法
        protected void PerformNextDataBinding(System.Collections.IEnumerable data)
        {
            if (data != null)
            {
                // IsBound is set before rows are added because each TableAddRow rebinds and
                // re-enters ExtensionsLoad; with the flag set, that call does not select again.
                IsBound = true;
                if (data is DataView)
                {
                    // Existing rows are dropped, then each source row's title columns are copied
                    // as strings; a title missing from the source table makes the DataRow indexer
                    // throw. Data that is not a DataView still sets IsBound but copies nothing.
                    Table.Rows.Clear();
                    DataTable odt = ((DataView)data).Table;
                    for (int i = 0; i < odt.Rows.Count; i++)
                    {
                        DataRow dr = TableNewRow;
                        foreach (string s in TitleList)
                        {
                            dr[s] = odt.Rows[i][s].ToString();
                        }
                        TableAddRow(dr);
                    }
                }
            }

        }

        #endregion

        #region 取消GridView正常的动作及提交时的数据还原
        /// <summary>
        /// Call from a RowEditing, RowUpdating, RowDeleting, RowCancelingEdit or RowInserting
        /// handler to skip the extended step that follows; the flag lasts until the next of those
        /// handlers clears it.
        /// </summary>
        public void StopRenewAction()
        {
            ActionCancel = true;
        }


        public void ExtractRows_Renew()
        {
            // Grid row i is paired with table row i, so this.Rows[i] must exist for every table
            // row.
            for (int i = 0; i < this.Table.Rows.Count; i++)
            {
                OrderedDictionary newValues = ExtractRowValues(this.Columns, this.Rows[i]);

                foreach (string s in TitleList)
                {
                    // Only a row open for editing hands back values: a title absent from them is
                    // left as stored, so other rows and hidden or read-only columns keep their
                    // session value.
                    if (newValues[s] != null)
                    {
                        // Values are stored as strings and written only when the text differs.
                        if (this.Table.Rows[i][s].ToString() != newValues[s].ToString())
                        {
                            this.Table.Rows[i][s] = newValues[s].ToString();
                        }

                    }
                }

            }
        }

        OrderedDictionary ExtractRowValues(DataControlFieldCollection Columns, GridViewRow Row)
        {
            // Only visible declared Columns are read, with read-only values excluded, and cell i
            // is paired with column i. When two fields give the same key, the later value wins. A
            // key that is absent reads back as null from OrderedDictionary, which
            // ExtractRows_Renew relies on.
            OrderedDictionary newValues = new OrderedDictionary(Columns.Count);
            OrderedDictionary cellValues = new OrderedDictionary();

            for (int i = 0; i <= Columns.Count - 1; i++)
            {
                DataControlField field = Columns[i];
                if (field.Visible)
                {
                    cellValues.Clear();
                    field.ExtractValuesFromCell(cellValues, (DataControlFieldCell)Row.Cells[i], Row.RowState, false);
                    foreach (DictionaryEntry item in cellValues)
                    {
                        newValues[item.Key] = item.Value;
                    }
                }
            }
            return newValues;
        }

        #endregion

        //事件类型（兼容版本）1.1
        public delegate void OnRowInserting(object sender, EventArgs e);
        /// <summary>
        /// Raised only from OnRowCommand for an Insert command in the extended mode, before the
        /// blank row is added; a handler may call StopRenewAction to keep it from being added.
        /// </summary>
        public event OnRowInserting RowInserting;
    }
}
