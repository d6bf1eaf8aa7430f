/*
 * Exposes node queries and one sensor upsert as SOAP web methods. Each method builds a fresh
 * DBComponent and OutputClass, then assigns the query result to Data. Inside the try block, any
 * exception is caught: Data keeps its empty default and the message goes into ErrorMessage.
 * Callers therefore check ErrorMessage instead of catching a SOAP fault. InputClass pairs a site
 * id with a table of rows.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Data;

public class InputClass
{
    private int intSiteID;
    private DataTable dtFwdData = new DataTable();
    public InputClass()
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
    public DataTable Data
    {
        get
        {
            return dtFwdData;
        }
        set
        {
            dtFwdData = value;
        }
    }
}

public class OutputClass
{
    private string strErrorMessage = "";
    /// <summary>
    /// The table is named so that the response can still be serialized to XML when no query result
    /// replaces it, as after an exception.
    /// </summary>
    private DataTable dtFwdData = new DataTable("NodeData");
    public OutputClass()
    {
       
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
    public DataTable Data
    {
        get
        {
            return dtFwdData;
        }
        set
        {
            dtFwdData = value;
        }
    }
}

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : System.Web.Services.WebService {

    public Service () {

       
    }

    [WebMethod]
    public OutputClass GetNodeData(int NodeID)
    {
        // Construction sits outside the try, so a missing connection string reaches the caller as
        // a SOAP fault rather than as ErrorMessage.
        DBComponent objDBComponent = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            objOutputClass.Data = objDBComponent.GetWPTNodeData(NodeID);
        }
        catch (Exception ex)
        {


            // Only the exception message is returned, with no stack trace; the failure is not
            // logged here.
            objOutputClass.ErrorMessage = "Internal Error. " + ex.Message.ToString();

        }
        return objOutputClass;
    }
    [WebMethod]
    public OutputClass GetAllNodeData()
    {
        DBComponent objDBComponent = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            // Data's NodeID column holds row numbers 1 to 50, with the newest row first.
            objOutputClass.Data = objDBComponent.GetWPTNodeData();
        }
        catch (Exception ex)
        {


            objOutputClass.ErrorMessage = "Internal Error. " + ex.Message.ToString();

        }
        return objOutputClass;
    }

    [WebMethod]
    public OutputClass UpdateAduraData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp)
    {
        DBComponent objDBComponent = new DBComponent();
        OutputClass objOutputClass = new OutputClass();

        try
        {
            // The bool result is not checked, so an upsert that affects no row still comes back
            // with an empty ErrorMessage and the empty NodeData table.
            objDBComponent.UpdateAduraNodeData(SensorName, kw, mAmps, RelayState, Status, TimeStamp);
        }
        catch (Exception ex)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + ex.Message.ToString();
        }

        return objOutputClass;
    }

    [WebMethod]
    public OutputClass GetWPTData()
    {
        DBComponent objDBComponent = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            // Returns the stored-procedure rows narrowed to the eight grid columns.
            objOutputClass.Data = objDBComponent.GetWPTGridData();
        }
        catch (Exception ex)
        {


            objOutputClass.ErrorMessage = "Internal Error. " + ex.Message.ToString();

        }
        return objOutputClass;

    }

}
