/*
 * Carries one site's upload payload for the upload web methods: a site id plus one DataTable per
 * destination table. Every table starts as an empty instance, so a payload that leaves one out
 * bulk-copies zero rows. The upload methods read row 0 of WPT_SiteSettings for the site's ID and
 * Name. They copy the other tables by column position into database tables of the same or suffixed
 * names.
 */
using System.Web;
using System.Web.Services;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;



public class UploadInputClass
{
    private int intSiteID;
    private DataTable dtFwdChannel = new DataTable();
    private DataTable dtBwdChannel = new DataTable();
    private DataTable dtCurrentSetPoint = new DataTable();
    private DataTable dtNodes = new DataTable();
    /// <summary>
    /// Only the ID and Name columns of the first row are read; any further rows are ignored.
    /// </summary>
    private DataTable dtSiteSettings = new DataTable();
    private DataTable dtWPT_NodeMonitor = new DataTable();
    private DataTable dtFwdChannelRawData = new DataTable();
    private DataTable dtRepeaters = new DataTable();
    private DataTable dtFCDNetworkStatus = new DataTable();

    public UploadInputClass()
	{
       
	}

    /// <summary>
    /// SiteID drives the existence checks, the deletes and the upload timestamp. The site row that
    /// is inserted or updated takes its ID from WPT_SiteSettings row 0, and the two values are
    /// never compared.
    /// </summary>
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
    public DataTable WPT_FwdChannelData
    {
        get
        {
            return dtFwdChannel;
        }
        set
        {
            dtFwdChannel = value;
        }
    }
    public DataTable WPT_BwdChannelData
    {
        get
        {
            return dtBwdChannel;
        }
        set
        {
            dtBwdChannel = value;
        }
    }
    public DataTable WPT_NodeCurrentSetPoint
    {
        get
        {
            return dtCurrentSetPoint;
        }
        set
        {
            dtCurrentSetPoint = value;
        }
    }

    public DataTable WPT_Nodes
    {
        get
        {
            return dtNodes;
        }
        set
        {
            dtNodes = value;
        }
    }
    public DataTable WPT_SiteSettings
    {
        get
        {
            return dtSiteSettings;
        }
        set
        {
            dtSiteSettings = value;
        }
    }
    public DataTable WPT_NodeMonitor
    {
        get
        {
            return dtWPT_NodeMonitor;
        }
        set
        {
            dtWPT_NodeMonitor = value;
        }
    }
    public DataTable WPT_FwdChannelRawdata
    {
        get
        {
            return dtFwdChannelRawData;
        }
        set
        {
            dtFwdChannelRawData = value;
        }
    }
    public DataTable WPT_Repeaters
    {
        get
        {
            return dtRepeaters;
        }
        set
        {
            dtRepeaters = value;
        }
    }
    public DataTable WPT_FCDNetworkStatus
    {
        get
        {
            return dtFCDNetworkStatus;
        }
        set
        {
            dtFCDNetworkStatus = value;
        }
    }


}
