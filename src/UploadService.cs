/*
 * Receives site uploads as SOAP calls and writes them into the database through DBComponent in a
 * fixed order. First the site row is inserted or updated. Then old rows are deleted where needed
 * and each payload table is bulk-copied, and finally the last-upload time is stamped. The three
 * upload methods differ in which tables they clear first and in their destination tables. Each
 * step commits on its own connection, so an exception part way through keeps the earlier steps.
 * The outcome is reported through UploadOutputClass.Status, where 0 means success and 1 means
 * failure, with details in ErrorMessage.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;



/// <summary>
/// The upload methods set only Status and ErrorMessage, so SiteID stays 0 in every response.
/// </summary>
public class UploadOutputClass
{
    private int intSiteID;
    private int intStatusID;
    DataTable dtFwdData = new DataTable();
    private string strErrorMessage = "";

    public UploadOutputClass()
	{
       
	}

    public int SiteID
    {
        get
        {
            return intSiteID;
        }
        set
        {
            intSiteID = value;
        }
    }

    public string ErrorMessage
    {
        get
        {
            return strErrorMessage;
        }
        set
        {
            strErrorMessage = value;
        }
    }
    public int Status
    {
        get
        {
            return intStatusID;
        }
        set
        {
            intStatusID = value;
        }
    }

}

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class UploadService : System.Web.Services.WebService {
   
    

    public UploadService () {
        
    }

    [WebMethod]
    public int GetSiteID()
    {
        DBComponent objDBComponent = new DBComponent();
        // Returns the highest stored site ID plus one, or 1 when no site exists yet; two callers
        // can get the same number, because nothing is inserted.
        return objDBComponent.GetMaxSiteID();
    }
    [WebMethod]
    public UploadOutputClass UploadData(UploadInputClass objUploadInputClass)
    {
        DBComponent objDBComponent = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        // Reading SiteID here, before the try, means a null payload throws outside the handler and
        // reaches the client as a SOAP fault.
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());
        int intRowCount;
        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");
            // The check uses the payload's SiteID, but the insert or update takes ID and Name from
            // WPT_SiteSettings row 0. A missing row 0 throws and ends in Status 1, and the bool
            // results of insert and update are ignored.
            if (!objDBComponent.IsSiteExist(objUploadInputClass.SiteID))
            {

                objDBComponent.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDBComponent.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());

            }
            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");

            objCommon.DebugLog("Start Uploading WPT_Nodes");
            // Node rows are copied only while the site has no nodes yet, so node tables in later
            // uploads for the same site are skipped entirely.
            if (!objDBComponent.IsNodeExistForSite(objUploadInputClass.SiteID))
            {

                objDBComponent.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes");
                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }

            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");
            // The forward, backward and set-point tables are appended with no delete beforehand,
            // so each upload adds its rows to those already stored.
            objDBComponent.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint");
            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");
            // Deleting first makes WPT_NodeMonitor hold only the latest upload for the site; if
            // the copy below fails, the site is left with no monitor rows.
            intRowCount = objDBComponent.DeleteOldData(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows deleted from tmpWPT_NodeMonitor");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor");
            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");
            // Stamped only after every copy above succeeded, since an exception skips straight to
            // the catch.
            intRowCount = objDBComponent.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows updated with last uploaded time");
            objOutputClass.Status = 0;
        }
        catch (Exception ex)
        {
            objOutputClass.Status = 1;
            // InnerException is concatenated through its ToString, and a null inner exception adds
            // nothing. The full stack trace goes back to the client as well as to the fatal log.
            objOutputClass.ErrorMessage = "Exception:" + ex.Message + ". Inner Exception:" + ex.InnerException + ". Stack Trace:" + ex.StackTrace;
            objCommon.FatalLog("Error in UploadData.", ex);
        }
        return objOutputClass;
    }
    [WebMethod]
    public int Add(int a, int b)
    {
        return a + b;
    }
    [WebMethod]
    public UploadOutputClass UploadDataVersion2(UploadInputClass objUploadInputClass)
    {
        DBComponent objDBComponent = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());
        int intRowCount;
        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");
            if (!objDBComponent.IsSiteExist(objUploadInputClass.SiteID))
            {

                objDBComponent.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDBComponent.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());

            }
            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");

            objCommon.DebugLog("Deleting the old node/repeater/nodemonitor data");
            // Clearing repeaters and monitor rows here makes those tables hold only this upload's
            // rows for the site.
            intRowCount = objDBComponent.DeleteOldData2(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows deleted from node/repeater/nodemonitor");

            objCommon.DebugLog("Start Uploading WPT_Nodes");
            // The existence check queries WPT_Nodes, not the WPT_Nodes2 table just cleared, so
            // nodes are copied into WPT_Nodes2 only while WPT_Nodes has no rows for this site.
            if (!objDBComponent.IsNodeExistForSite(objUploadInputClass.SiteID))
            {

                objDBComponent.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes2"); 
                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }

            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");            
            objDBComponent.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData2");            
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");            
            objDBComponent.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData2");            
            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint2");            
            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");
            // No delete runs at this point; the monitor rows were already removed by
            // DeleteOldData2 above.
            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor2");            
            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");
            // The timestamp is set before the last three copies, so a failure in raw data,
            // repeaters or network status still leaves the site marked as uploaded, with Status 1.
            intRowCount = objDBComponent.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows updated with last uploaded time");

            objCommon.DebugLog("Start Uploading WPT_FwdChannelRawdata");
            // Raw data and network status are appended with no prior delete, while repeaters land
            // in the table cleared at the start.
            objDBComponent.BulkUpload(objUploadInputClass.WPT_FwdChannelRawdata, "WPT_FwdChannelRawdata2");            
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelRawdata");

            objCommon.DebugLog("Start Uploading WPT_Repeaters");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_Repeaters, "WPT_Repeaters2");            
            objCommon.DebugLog("Completed Uploading WPT_Repeaters");

            objCommon.DebugLog("Start Uploading WPT_FCDNetworkStatus");
            objDBComponent.BulkUpload(objUploadInputClass.WPT_FCDNetworkStatus, "WPT_FCDNetworkStatus2");            
            objCommon.DebugLog("Completed Uploading WPT_FCDNetworkStatus");

            objOutputClass.Status = 0;
        }
        catch (Exception ex)
        {
            objOutputClass.Status = 1;            
            objOutputClass.ErrorMessage = "Exception:" + ex.Message + ". Inner Exception:" + ex.InnerException + ". Stack Trace:" + ex.StackTrace;
            objCommon.FatalLog("Error in UploadData.", ex);
        }
        return objOutputClass;
    }
    [WebMethod]
    public UploadOutputClass UploadDataVersion2_BackUp(UploadInputClass objUploadInputClass)
    {
        DBComponent objDBComponent = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());
        int intRowCount;
        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");
            if (!objDBComponent.IsSiteExist(objUploadInputClass.SiteID))
            {

                objDBComponent.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDBComponent.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());

            }
            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");

            objCommon.DebugLog("Deleting the old node/repeater/nodemonitor data");
            intRowCount = objDBComponent.DeleteOldData(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows deleted from node/repeater/nodemonitor");

            objCommon.DebugLog("Start Uploading WPT_Nodes");
            // Checks WPT_Nodes, the same table it copies into, so nodes are loaded only on a
            // site's first upload that carries any.
            if (!objDBComponent.IsNodeExistForSite(objUploadInputClass.SiteID))
            {

                objDBComponent.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes");

                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }
           


            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData");

            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");


            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData");

            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");


            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor");

            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");
            // As in UploadDataVersion2, the time is stamped before the raw data, repeaters and
            // network status are copied.
            intRowCount = objDBComponent.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intRowCount.ToString() + " Rows updated with last uploaded time");

            objCommon.DebugLog("Start Uploading WPT_FwdChannelRawdata");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_FwdChannelRawdata, "WPT_FwdChannelRawdata");

            objCommon.DebugLog("Completed Uploading WPT_FwdChannelRawdata");

            objCommon.DebugLog("Start Uploading WPT_Repeaters");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_Repeaters, "WPT_Repeaters");

            objCommon.DebugLog("Completed Uploading WPT_Repeaters");
            objCommon.DebugLog("Start Uploading WPT_FCDNetworkStatus");

            objDBComponent.BulkUpload(objUploadInputClass.WPT_FCDNetworkStatus, "WPT_FCDNetworkStatus");

            objCommon.DebugLog("Completed Uploading WPT_FCDNetworkStatus");



            objOutputClass.Status = 0;
        }
        catch (Exception ex)
        {
            objOutputClass.Status = 1;
            objOutputClass.ErrorMessage = "Exception:" + ex.Message + ". Inner Exception:" + ex.InnerException + ". Stack Trace:" + ex.StackTrace;
            objCommon.FatalLog("Error in UploadData.", ex);
        }
        return objOutputClass;
    }

}
