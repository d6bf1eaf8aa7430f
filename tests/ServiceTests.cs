/*
 * The upload and query web services are driven through one SOAP proxy class, and what they stored
 * is read back with plain ADO.NET queries over the WPTConnectionString entry of the service's
 * Web.config. Nothing in the tests clears the database, so each test uses its own site and node
 * IDs and asserts only on those rows, except where it compares with a whole table read in the same
 * test. Parallel runs are switched off for the assembly, so no other test's upload can land
 * between such a read and the service call checked against it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Calls the two web services over SOAP as a client does, on the service that run.sh started, and reads the database through the SQL Server stand-in.
public class ServiceTests
{
    /// <summary>
    /// Page names are appended to this value with no separator, so WPT_URL has to end in a slash.
    /// </summary>
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("WPT_URL");
    /// <summary>
    /// Four levels up from the test binaries' folder; Web.config and the service's log under
    /// App_Data are both found from here, so a change in the output folder's depth breaks both.
    /// </summary>
    static readonly string Src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/");
    static readonly string ConnectionString = XDocument.Load(Src + "Web.config").Descendants("add")
        .First(e => (string)e.Attribute("name") == "WPTConnectionString").Attribute("connectionString").Value;

    readonly Client upload = new Client("UploadService.asmx");
    readonly Client service = new Client("Service.asmx");

    /// <summary>
    /// The binding namespace and each SoapAction have to equal the service's; method and parameter
    /// names matter too, because Invoke finds the method by the name Call passes and the parameter
    /// names become the request's element names.
    /// </summary>
    [WebServiceBinding(Namespace = "http://tempuri.org/")]
    public class Client : SoapHttpClientProtocol
    {
        public Client(string page)
        {
            Url = BaseUrl + page;
        }

        object Call(string method, params object[] arguments)
        {
            // Invoke returns the result followed by any out values, so element 0 is the
            // operation's return value that the methods below cast.
            return Invoke(method, arguments)[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetSiteID")]
        public int GetSiteID() { return (int)Call("GetSiteID"); }

        [SoapDocumentMethod("http://tempuri.org/Add")]
        public int Add(int a, int b) { return (int)Call("Add", a, b); }

        [SoapDocumentMethod("http://tempuri.org/UploadData")]
        public UploadOutputClass UploadData(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadData", objUploadInputClass); }

        [SoapDocumentMethod("http://tempuri.org/UploadDataVersion2")]
        public UploadOutputClass UploadDataVersion2(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadDataVersion2", objUploadInputClass); }

        [SoapDocumentMethod("http://tempuri.org/UploadDataVersion2_BackUp")]
        public UploadOutputClass UploadDataVersion2_BackUp(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadDataVersion2_BackUp", objUploadInputClass); }

        [SoapDocumentMethod("http://tempuri.org/GetNodeData")]
        public OutputClass GetNodeData(int NodeID) { return (OutputClass)Call("GetNodeData", NodeID); }

        [SoapDocumentMethod("http://tempuri.org/GetAllNodeData")]
        public OutputClass GetAllNodeData() { return (OutputClass)Call("GetAllNodeData"); }

        [SoapDocumentMethod("http://tempuri.org/GetWPTData")]
        public OutputClass GetWPTData() { return (OutputClass)Call("GetWPTData"); }

        [SoapDocumentMethod("http://tempuri.org/UpdateAduraData")]
        public OutputClass UpdateAduraData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp)
        {
            return (OutputClass)Call("UpdateAduraData", SensorName, kw, mAmps, RelayState, Status, TimeStamp);
        }
    }

    /// <summary>
    /// columns lists name:type pairs split on spaces: int gives Int32, float Double, date DateTime,
    /// anything else String; "ID:int Name:text" gives an int ID and a string Name, and each row's
    /// values follow that order.
    /// </summary>
    static DataTable Table(string name, string columns, params object[][] rows)
    {
        DataTable table = new DataTable(name);
        foreach (string column in columns.Split(' '))
        {
            string[] parts = column.Split(':');
            table.Columns.Add(parts[0], parts[1] == "int" ? typeof(int) : parts[1] == "float" ? typeof(double) : parts[1] == "date" ? typeof(DateTime) : typeof(string));
        }
        foreach (object[] row in rows)
        {
            table.Rows.Add(row);
        }
        return table;
    }

    // One upload of a site: its settings row, a node with one reading, and one node monitor, repeater, raw data and network status row.
    static UploadInputClass Site(int siteID, string name, int node, double setTemp, int monitor)
    {
        // The reading's time moves by setTemp hours, so a higher setTemp is a later reading: 23
        // gives 09:00 the next day and 21 gives 07:00, which the latest-reading tests rely on.
        DateTime time = new DateTime(2026, 3, 1, 10, 0, 0).AddHours(setTemp);
        return new UploadInputClass
        {
            SiteID = siteID,
            WPT_SiteSettings = Table("WPT_SiteSettings", "ID:int Name:text", new object[] { siteID, name }),
            WPT_Nodes = Table("WPT_Nodes", "ID:int SiteID:int NodeName:text", new object[] { node, siteID, "Node " + node }),
            WPT_FwdChannelData = Table("WPT_FwdChannelData", "OrginatorId:int SetTemp:float AmbientTemp:float Pressure:float BatteryStatus:float OverrideFlag:int CreatedTime:date",
                new object[] { node, setTemp, 20.5, 1.25, 3.5, 0, time }),
            WPT_BwdChannelData = Table("WPT_BwdChannelData", "NodeID:int SetTemp:float CreatedTime:date", new object[] { node, setTemp, time }),
            WPT_NodeCurrentSetPoint = Table("WPT_NodeCurrentSetPoint", "NodeID:int SetTemp:float CreatedTime:date", new object[] { node, setTemp, time }),
            WPT_NodeMonitor = Table("WPT_NodeMonitor", "ID:int SiteID:int", new object[] { monitor, siteID }),
            WPT_FwdChannelRawdata = Table("WPT_FwdChannelRawdata", "RawData:text CreatedTime:date", new object[] { "raw " + node, time }),
            WPT_Repeaters = Table("WPT_Repeaters", "ID:int SiteID:int", new object[] { monitor, siteID }),
            WPT_FCDNetworkStatus = Table("WPT_FCDNetworkStatus", "SiteID:int Status:int CreatedTime:date", new object[] { siteID, 1, time }),
        };
    }

    static DataTable Query(string sql, params object[] values)
    {
        using (SqlDataAdapter adapter = new SqlDataAdapter(sql, ConnectionString))
        {
            for (int i = 0; i < values.Length; i++)
            {
                adapter.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
            }
            DataTable table = new DataTable();
            adapter.Fill(table);
            return table;
        }
    }

    /// <summary>
    /// IDs come back sorted, so the array comparisons do not depend on row order; the cast needs ID
    /// to read back as a 32-bit int.
    /// </summary>
    static int[] Ids(string table, int siteID)
    {
        return Query("SELECT ID FROM " + table + " WHERE SiteID = @p0 ORDER BY ID", siteID).Rows.Cast<DataRow>().Select(r => (int)r["ID"]).ToArray();
    }

    /// <summary>
    /// The failing-upload test shows the other case: Status 1 with the exception in ErrorMessage.
    /// </summary>
    void AssertUploaded(UploadOutputClass result)
    {
        Assert.Equal("", result.ErrorMessage);
        Assert.Equal(0, result.Status);
    }

    /// <summary>
    /// Uploading first makes sure WPT_SiteSettings has a row, so MAX(ID) is not NULL; if 900 is the
    /// largest ID, GetSiteID must answer 901. Convert.ToInt32 takes whichever integer width the
    /// aggregate comes back as.
    /// </summary>
    [Fact]
    public void GetSiteIDAnswersOneMoreThanTheLargestSiteID()
    {
        AssertUploaded(upload.UploadData(Site(900, "Largest", 9001, 20, 1)));
        Assert.Equal(Convert.ToInt32(Query("SELECT MAX(ID) AS ID FROM WPT_SiteSettings").Rows[0]["ID"]) + 1, upload.GetSiteID());
    }

    [Fact]
    public void AddAnswersTheSum()
    {
        Assert.Equal(5, upload.Add(2, 3));
    }

    /// <summary>
    /// The second upload keeps site 101 and node 1011 but renames the site and brings node monitor
    /// 2: the site row and node list are updated, node monitor rows replaced, and each reading
    /// table gains a second row.
    /// </summary>
    [Fact]
    public void UploadDataStoresTheSiteAndASecondUploadRenamesItAndReplacesItsNodeMonitorRows()
    {
        AssertUploaded(upload.UploadData(Site(101, "North", 1011, 21, 1)));
        AssertUploaded(upload.UploadData(Site(101, "North wing", 1011, 22, 2)));

        DataRow site = Query("SELECT Name, LastUploadedTime FROM WPT_SiteSettings WHERE ID = @p0", 101).Rows[0];
        Assert.Equal("North wing", site["Name"]);
        Assert.IsType<DateTime>(site["LastUploadedTime"]);
        Assert.Equal(new[] { 1011 }, Ids("WPT_Nodes", 101));
        Assert.Equal(new[] { 2 }, Ids("WPT_NodeMonitor", 101));
        Assert.Equal(2, Query("SELECT SetTemp FROM WPT_FwdChannelData WHERE OrginatorId = @p0", 1011).Rows.Count);
        Assert.Equal(2, Query("SELECT SetTemp FROM WPT_BwdChannelData WHERE NodeID = @p0", 1011).Rows.Count);
        Assert.Equal(2, Query("SELECT SetTemp FROM WPT_NodeCurrentSetPoint WHERE NodeID = @p0", 1011).Rows.Count);
    }

    /// <summary>
    /// Site 201, uploaded through version 1 with node monitor 7, must stay untouched by version-2
    /// uploads; site 202's second upload swaps node 2021 for 2022, so only 2022 remains in
    /// WPT_Nodes2 while network status rows add up to two.
    /// </summary>
    [Fact]
    public void UploadDataVersion2ReplacesTheSitesVersion2NodesRepeatersAndNodeMonitorRows()
    {
        AssertUploaded(upload.UploadData(Site(201, "Version one", 2011, 21, 7)));
        AssertUploaded(upload.UploadDataVersion2(Site(202, "East", 2021, 21, 1)));
        AssertUploaded(upload.UploadDataVersion2(Site(202, "East wing", 2022, 22, 2)));

        Assert.Equal("East wing", Query("SELECT Name FROM WPT_SiteSettings WHERE ID = @p0", 202).Rows[0]["Name"]);
        Assert.Equal(new[] { 2022 }, Ids("WPT_Nodes2", 202));
        Assert.Equal(new[] { 2 }, Ids("WPT_Repeaters2", 202));
        Assert.Equal(new[] { 2 }, Ids("WPT_NodeMonitor2", 202));
        Assert.Equal(new[] { 7 }, Ids("WPT_NodeMonitor", 201));
        Assert.Empty(Ids("WPT_Nodes", 202));
        Assert.Equal(1, Query("SELECT SetTemp FROM WPT_FwdChannelData2 WHERE OrginatorId = @p0", 2022).Rows.Count);
        Assert.Equal(1, Query("SELECT RawData FROM WPT_FwdChannelRawdata2 WHERE RawData = @p0", "raw 2022").Rows.Count);
        Assert.Equal(2, Query("SELECT Status FROM WPT_FCDNetworkStatus2 WHERE SiteID = @p0", 202).Rows.Count);
    }

    /// <summary>
    /// Node monitors are replaced (only 2 remains), while repeaters, readings, raw data and network
    /// status rows accumulate, so repeaters 1 and 2 both stay.
    /// </summary>
    [Fact]
    public void UploadDataVersion2BackUpStoresTheSiteInTheVersion1Tables()
    {
        AssertUploaded(upload.UploadDataVersion2_BackUp(Site(301, "West", 3011, 21, 1)));
        AssertUploaded(upload.UploadDataVersion2_BackUp(Site(301, "West wing", 3011, 22, 2)));

        Assert.Equal("West wing", Query("SELECT Name FROM WPT_SiteSettings WHERE ID = @p0", 301).Rows[0]["Name"]);
        Assert.Equal(new[] { 3011 }, Ids("WPT_Nodes", 301));
        Assert.Equal(new[] { 2 }, Ids("WPT_NodeMonitor", 301));
        Assert.Equal(new[] { 1, 2 }, Ids("WPT_Repeaters", 301));
        Assert.Equal(2, Query("SELECT SetTemp FROM WPT_FwdChannelData WHERE OrginatorId = @p0", 3011).Rows.Count);
        Assert.Equal(2, Query("SELECT RawData FROM WPT_FwdChannelRawdata WHERE RawData = @p0", "raw 3011").Rows.Count);
        Assert.Equal(2, Query("SELECT Status FROM WPT_FCDNetworkStatus WHERE SiteID = @p0", 301).Rows.Count);
    }

    /// <summary>
    /// With no site settings row the service's read of row 0 throws; the answer carries Status 1
    /// with the exception text after "Exception:", and the failure is logged as Fatal in the log
    /// under src/App_Data.
    /// </summary>
    [Fact]
    public void AnUploadWithoutASiteSettingsRowAnswersStatus1WithTheExceptionsMessage()
    {
        UploadInputClass input = Site(401, "Broken", 4011, 21, 1);
        input.WPT_SiteSettings.Rows.Clear();

        UploadOutputClass result = upload.UploadData(input);

        Assert.Equal(1, result.Status);
        Assert.StartsWith("Exception:There is no row at position 0.", result.ErrorMessage);
        Assert.Contains("Fatal WPT_WebService : Error in UploadData.", File.ReadAllText(Src + "App_Data/WPT_WebService.log"));
    }

    /// <summary>
    /// The setTemp 23 upload comes first but its reading is two hours later (09:00 against 07:00),
    /// so the expected row is the latest CreatedTime, not the last upload.
    /// </summary>
    [Fact]
    public void GetNodeDataAnswersTheNodesLatestReading()
    {
        AssertUploaded(upload.UploadData(Site(501, "South", 5011, 23, 1)));
        AssertUploaded(upload.UploadData(Site(501, "South", 5011, 21, 1)));

        OutputClass result = service.GetNodeData(5011);

        Assert.Equal("", result.ErrorMessage);
        Assert.Equal(5011, result.Data.Rows.Cast<DataRow>().Single()["NodeID"]);
        Assert.Equal(23.0, result.Data.Rows[0]["SetTemp"]);
        Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0), result.Data.Rows[0]["CreatedTime"]);
    }

    /// <summary>
    /// No test uploads node 999999, so the answer is an empty table with no error.
    /// </summary>
    [Fact]
    public void GetNodeDataOfANodeWithNoReadingsAnswersAnEmptyTable()
    {
        OutputClass result = service.GetNodeData(999999);

        Assert.Equal("", result.ErrorMessage);
        Assert.Empty(result.Data.Rows);
    }

    /// <summary>
    /// The 50 latest reading times are read just before the call; the service must give the same
    /// times in the same order, with NodeID numbered 1 to the row count instead of real node IDs.
    /// </summary>
    [Fact]
    public void GetAllNodeDataAnswersTheLatestReadingsNumbered()
    {
        AssertUploaded(upload.UploadData(Site(601, "Centre", 6011, 21, 1)));
        DataTable latest = Query("SELECT TOP 50 CreatedTime FROM WPT_FwdChannelData ORDER BY CreatedTime DESC");

        OutputClass result = service.GetAllNodeData();

        Assert.Equal("", result.ErrorMessage);
        Assert.Equal(Enumerable.Range(1, latest.Rows.Count), result.Data.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["NodeID"])).OrderBy(n => n));
        Assert.Equal(latest.Rows.Cast<DataRow>().Select(r => r["CreatedTime"]), result.Data.Rows.Cast<DataRow>().Select(r => r["CreatedTime"]));
    }

    /// <summary>
    /// The second upload's setTemp 24 is the later reading, so 24 is expected, and there must be
    /// one row per WPT_Nodes row.
    /// </summary>
    [Fact]
    public void GetWPTDataAnswersEachNodeWithItsNameAndLatestReading()
    {
        AssertUploaded(upload.UploadData(Site(701, "Annex", 7011, 21, 1)));
        AssertUploaded(upload.UploadData(Site(701, "Annex", 7011, 24, 1)));

        OutputClass result = service.GetWPTData();

        Assert.Equal("", result.ErrorMessage);
        DataRow node = result.Data.Rows.Cast<DataRow>().Single(r => (int)r["NodeID"] == 7011);
        Assert.Equal("Node 7011", node["NodeName"]);
        Assert.Equal(24.0, node["SetTemp"]);
        Assert.Equal(Query("SELECT ID FROM WPT_Nodes").Rows.Count, result.Data.Rows.Count);
    }

    /// <summary>
    /// Single() throws if the second call inserts another row for the sensor; the expected values
    /// are the second call's, with mAmps and RelayState read back as doubles and Status as an int.
    /// </summary>
    [Fact]
    public void UpdateAduraDataUpdatesTheSensorsOneRowOnTheSecondCall()
    {
        Assert.Equal("", service.UpdateAduraData("Sensor 1", 1.5f, 200, 1, 3, new DateTime(2026, 4, 1, 8, 0, 0)).ErrorMessage);
        Assert.Equal("", service.UpdateAduraData("Sensor 1", 2.5f, 300, 0, 4, new DateTime(2026, 4, 1, 9, 0, 0)).ErrorMessage);

        DataRow row = Query("SELECT KW, mAmps, RelayState, Status, UpdatedTime FROM Adura_Lighting WHERE SensorName = @p0", "Sensor 1").Rows.Cast<DataRow>().Single();
        Assert.Equal(new object[] { 2.5, 300.0, 0.0, 4, new DateTime(2026, 4, 1, 9, 0, 0) }, row.ItemArray);
    }
}
