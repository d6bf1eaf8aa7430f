/*
 * Holds the SQL Server access for the web services. Reads and single-row writes go through the
 * Enterprise Library Data block's default database. Bulk loads use SqlBulkCopy on the raw
 * "WPTConnectionString" that the constructor reads. Site IDs are formatted straight into the SQL
 * text as integers, and free text is passed as parameters. Every call opens its own command with
 * no shared transaction, so a caller that chains several calls gets each one committed on its own.
 * Failures surface as exceptions, and the bool results only report how many rows were affected.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data.SqlClient;

public class DBComponent
{
    /// <summary>
    /// Used only by the SqlBulkCopy methods; the query methods resolve their database through
    /// DatabaseFactory instead.
    /// </summary>
    string connectionString = "";
    Common objCommon = new Common();
	public DBComponent()
	{
        // If the config has no "WPTConnectionString" entry, the indexer returns null and ToString
        // throws, so constructing the component fails before any query runs.
        connectionString =  System.Configuration.ConfigurationManager.ConnectionStrings["WPTConnectionString"].ToString();
        objCommon.DebugLog("Connection String loaded.");

	}
    public DataSet GetFwdChannelData()
    {
        // Uses the named connection "WPTConnectionString1" rather than the default database that
        // the other methods use.
        Database db = DatabaseFactory.CreateDatabase("WPTConnectionString1");
        string strSQLString = string.Format("SELECT top 10 * from WPT_FwdChannelData");
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        DataSet ds = null;
        ds = db.ExecuteDataSet(objDbCommand);
        return ds;
    }
    public DataSet GetWPTFwdChannelData()
    {
        Database db = DatabaseFactory.CreateDatabase();
        // The always-false filter returns the table's column schema with zero rows.
        string strSQLString = string.Format("SELECT * from WPT_test WHERE 1=0");
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        DataSet ds = null;
        ds = db.ExecuteDataSet(objDbCommand);
        return ds;
    }
    public DataTable GetWPTNodeData(int NodeID)
    {
        Database db = DatabaseFactory.CreateDatabase();
        // Returns at most the single newest row for the given originator, with OrginatorId renamed
        // to NodeID. A node with no rows yields an empty table rather than an exception.
        string strSQLString = string.Format("SELECT TOP 1 OrginatorId as 'NodeID',SetTemp,AmbientTemp,Pressure,BatteryStatus,OverrideFlag,CreatedTime from WPT_FwdChannelData WHERE OrginatorID={0} Order By CreatedTime DESC",NodeID);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        DataSet ds = null;
        ds = db.ExecuteDataSet(objDbCommand);
        return ds.Tables[0];
    }
    public DataTable GetWPTNodeData()
    {
        Database db = DatabaseFactory.CreateDatabase();
        // NodeID here is a row number, not an originator id: the 50 newest rows are numbered 1 to
        // 50 from newest to oldest, so the newest row always has NodeID 1.
        string strSQLString = "SELECT TOP 50 ROW_NUMBER() OVER(ORDER BY CreatedTime DESC) as 'NodeID',SetTemp,AmbientTemp,Pressure,BatteryStatus,OverrideFlag,CreatedTime from WPT_FwdChannelData Order By CreatedTime DESC";
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        DataSet ds = null;
        ds = db.ExecuteDataSet(objDbCommand);
        return ds.Tables[0];
    }
    /// <summary>
    /// Bulk-copies every row of the input into WPT_Test and returns true; any copy failure throws
    /// instead of returning false.
    /// </summary>
    public bool Merge(DataTable dtFwdChanneldata)
    {
        DataSet dsWPTFWdData = GetWPTFwdChannelData();
        Database db = DatabaseFactory.CreateDatabase();
        using (SqlBulkCopy objBulkCopy= new SqlBulkCopy(this.connectionString))
        {
            objBulkCopy.DestinationTableName = "WPT_Test";
            objBulkCopy.WriteToServer(dtFwdChanneldata);
        }
       
        return true;
    }
    /// <summary>
    /// Columns are matched by position, because no column mappings are set. The input table's
    /// column order must therefore line up with the destination table, or the copy throws or puts
    /// values in the wrong columns.
    /// </summary>
    public bool BulkUpload(DataTable dtInput,string strTableName)
    {
        using (SqlBulkCopy objBulkCopy = new SqlBulkCopy(this.connectionString))
        {
            objCommon.DebugLog("Entered in Bulkupload.");
            objBulkCopy.DestinationTableName = strTableName;
            objBulkCopy.WriteToServer(dtInput);
        }
        return true;
    }
    public bool IsSiteExist(int SiteID)
    {
        
        bool blnExist;
        // Finds a site by its ID in WPT_SiteSettings; the integer is safe to format into the SQL
        // text directly.
        string strSQLString = string.Format("SELECT ID from WPT_SiteSettings WHERE ID={0}",SiteID);
        objCommon.DebugLog("IS Site Exist Query" + strSQLString);        
        blnExist=isRecordExist(strSQLString);
        
        
        return blnExist;
    }
    public bool IsNodeExistForSite(int SiteID)
    {
        bool blnExist;
        // True as soon as at least one WPT_Nodes row carries this SiteID; the row count beyond
        // that is ignored.
        string strSQLString = string.Format("SELECT ID from WPT_Nodes WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("IS Node Exist Query" + strSQLString);
        blnExist = isRecordExist(strSQLString);
        return blnExist;
    }
    public bool InsertSiteInfo(int SiteID,string SiteName)
    {
        Database db = DatabaseFactory.CreateDatabase();
        // The ID goes into the SQL text, while the name is bound as @Name, so quotes in the name
        // need no escaping.
        string strSQLString = string.Format("Insert Into WPT_SiteSettings (ID,Name)Values({0},@Name)",SiteID);
        objCommon.DebugLog("Insert Site Info Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        db.AddInParameter(objDbCommand, "@Name", DbType.String, SiteName);
        int returnCode = db.ExecuteNonQuery(objDbCommand);
        // True only when exactly one row was inserted.
        if (returnCode == 1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public bool UpdateSiteInfo(int SiteID, string SiteName)
    {
        Database db = DatabaseFactory.CreateDatabase();
        // Returns false when no row has the given ID, because the update then affects zero rows.
        string strSQLString = string.Format("UPDATE WPT_SiteSettings SET [Name]=@Name WHERE ID={0}", SiteID);
        objCommon.DebugLog("Update Site Info Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        db.AddInParameter(objDbCommand, "@Name", DbType.String, SiteName);
        int returnCode = db.ExecuteNonQuery(objDbCommand);
        if (returnCode == 1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public int GetMaxSiteID()
    {
        Database db = DatabaseFactory.CreateDatabase();
        // MAX over an empty table still returns one row whose ID is NULL, so the IsNull check
        // below leaves SiteID at 0.
        string strSQLString = string.Format("Select Max(ID) as 'ID' from WPT_SiteSettings");
        objCommon.DebugLog("Select max Site Info Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        DataSet ds = db.ExecuteDataSet(objDbCommand);
        int SiteID = 0;
        if (!ds.Tables[0].Rows[0].IsNull("ID"))
        {
            SiteID = Int32.Parse(ds.Tables[0].Rows[0]["ID"].ToString());
        }
        // The next free ID comes from the highest existing one: a maximum of 7 returns 8, and an
        // empty table returns 1. Nothing is inserted, so the number is not reserved.
        SiteID = SiteID + 1;
        return SiteID;

    }
    public int DeleteOldData2(int SiteID)
    {
        Database db = DatabaseFactory.CreateDatabase();
        // Three deletes run as one batch, clearing the site's rows from the nodes, repeaters and
        // node-monitor tables with the "2" suffix.
        string strSQLString = string.Format("DELETE FROM WPT_Nodes2 WHERE SiteID={0};DELETE FROM WPT_Repeaters2 WHERE SiteID={0};DELETE FROM WPT_NodeMonitor2 WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("DELETE Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        // The count that comes back is the combined number of rows removed across all three
        // statements.
        int returnCode = db.ExecuteNonQuery(objDbCommand);
        return returnCode;
    }
    public int DeleteOldData(int SiteID)
    {
        
        Database db = DatabaseFactory.CreateDatabase();
        // Clears only this site's WPT_NodeMonitor rows, so that a following bulk copy leaves just
        // the latest snapshot.
        string strSQLString = string.Format("DELETE FROM WPT_NodeMonitor WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("DELETE Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        int returnCode = db.ExecuteNonQuery(objDbCommand);
        return returnCode;
    }
    public int UpdateLastUploadedTime(int SiteID)
    {
        Database db = DatabaseFactory.CreateDatabase();
        // getdate() stamps the database server's clock, not the web server's.
        string strSQLString = string.Format("UPDATE WPT_SiteSettings SET LastUploadedTime=getdate() WHERE ID={0}", SiteID);
        objCommon.DebugLog("Update Upload Time Query" + strSQLString);
        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        int returnCode = db.ExecuteNonQuery(objDbCommand);
        return returnCode;
    }
    /// <summary>
    /// Runs any query and reports whether it returned a row; only the first result table is
    /// inspected.
    /// </summary>
    private bool isRecordExist(string sqlCommand)
    {
        Database db = DatabaseFactory.CreateDatabase();
        DbCommand objDbCommand = db.GetSqlStringCommand(sqlCommand);
        DataSet ds = null;
        ds = db.ExecuteDataSet(objDbCommand);
        objCommon.DebugLog("Record Count:" + ds.Tables[0].Rows.Count.ToString());
        if (ds.Tables[0].Rows.Count > 0)
            return true;
        else
            return false;
    }

    public bool UpdateAduraNodeData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp)
    {
        Database db = DatabaseFactory.CreateDatabase();
       
        // The batch first creates the lighting table when it is missing, then upserts by
        // SensorName. Since SensorName is the primary key, the update touches at most one row, and
        // BACnetStatus is written as the same constant in both branches.
        string strSQLString = @"
                if Not Exists(select * from sys.tables where Name = N'Adura_Lighting' and Object_ID = Object_ID(N'Adura_Lighting'))
                    CREATE TABLE [dbo].[Adura_Lighting](
                        [ID] [int] IDENTITY(1,1) NOT NULL,
                        [SensorName] [varchar](200) NOT NULL,
                        [KW] [float] NULL,
                        [mAmps] [float] NULL,
                        [RelayState] [float] NULL,
                        [Status] [int] NULL,
                        [BACnetStatus] [int] NULL,
                        [UpdatedTime] [datetime] NULL,
                     CONSTRAINT [PK_Adura_Lighting] PRIMARY KEY CLUSTERED 
                    (
                        [SensorName] ASC
                    )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                    ) ON [PRIMARY] "
           + @"
                if Exists (select ID from [dbo].[Adura_Lighting] where SensorName = @SensorName)
                    update [dbo].[Adura_Lighting] set KW = @KW, mAmps = @mAmps, RelayState = @RelayState, [Status] = @Status, [BACnetStatus] = 2520, UpdatedTime = @UpdatedTime 
	                    where SensorName = @SensorName
                else
	                INSERT INTO [dbo].[Adura_Lighting]([SensorName],[KW],[mAmps],[RelayState],[Status],[BACnetStatus],[UpdatedTime])
	                VALUES (@SensorName, @KW, @mAmps, @RelayState, @Status, 2520, @UpdatedTime)";

        DbCommand objDbCommand = db.GetSqlStringCommand(strSQLString);
        // A null sensor name becomes an empty string, because the SensorName column is NOT NULL
        // and is the key.
        db.AddInParameter(objDbCommand, "@SensorName", DbType.String, SensorName ?? "");
        db.AddInParameter(objDbCommand, "@KW", DbType.Single, kw);
        db.AddInParameter(objDbCommand, "@mAmps", DbType.Single, mAmps);
        db.AddInParameter(objDbCommand, "@RelayState", DbType.Single, RelayState);
        db.AddInParameter(objDbCommand, "@Status", DbType.Int32, Status);
        db.AddInParameter(objDbCommand, "@UpdatedTime", DbType.DateTime, TimeStamp);
     
        int returnCode = db.ExecuteNonQuery(objDbCommand); 
        // The table check and CREATE report no row count, so an update or insert of one row makes
        // the result 1.
        if (returnCode == 1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public DataTable GetWPTGridData()
    {
        Database db = DatabaseFactory.CreateDatabase();
        // The stored procedure's first result set supplies the grid rows.
        DbCommand objDbCommand = db.GetStoredProcCommand("usp_GetGridViewData");
        DataSet ds = db.ExecuteDataSet(objDbCommand);

        DataView dv = ds.Tables[0].AsDataView();
        string[] distinctColumns = new string[] {"NodeID", "NodeName", "SetTemp", "AmbientTemp", "Pressure", "BatteryStatus", "OverrideFlag", "CreatedTime"};
        // With distinct set to false, every row is kept and only the listed columns are projected,
        // in this order. If the procedure result lacks any of these columns, ToTable throws.
        DataTable WPT_Data = dv.ToTable(false, distinctColumns);
        
        return WPT_Data;
    }
}
