-- The WPT database: the tables that the web services read and write, and the grid view's procedure.
CREATE TABLE WPT_SiteSettings (ID int PRIMARY KEY, Name nvarchar(100), LastUploadedTime datetime);
CREATE TABLE WPT_Nodes (ID int, SiteID int, NodeName nvarchar(100));
CREATE TABLE WPT_Nodes2 (ID int, SiteID int, NodeName nvarchar(100));
CREATE TABLE WPT_FwdChannelData (OrginatorId int, SetTemp float, AmbientTemp float, Pressure float, BatteryStatus float, OverrideFlag int, CreatedTime datetime);
CREATE TABLE WPT_FwdChannelData2 (OrginatorId int, SetTemp float, AmbientTemp float, Pressure float, BatteryStatus float, OverrideFlag int, CreatedTime datetime);
CREATE TABLE WPT_NodeMonitor (ID int, SiteID int);
CREATE TABLE WPT_NodeMonitor2 (ID int, SiteID int);
CREATE TABLE WPT_Repeaters (ID int, SiteID int);
CREATE TABLE WPT_Repeaters2 (ID int, SiteID int);
CREATE TABLE WPT_BwdChannelData (NodeID int, SetTemp float, CreatedTime datetime);
CREATE TABLE WPT_BwdChannelData2 (NodeID int, SetTemp float, CreatedTime datetime);
CREATE TABLE WPT_NodeCurrentSetPoint (NodeID int, SetTemp float, CreatedTime datetime);
CREATE TABLE WPT_NodeCurrentSetPoint2 (NodeID int, SetTemp float, CreatedTime datetime);
CREATE TABLE WPT_FwdChannelRawdata (RawData nvarchar(200), CreatedTime datetime);
CREATE TABLE WPT_FwdChannelRawdata2 (RawData nvarchar(200), CreatedTime datetime);
CREATE TABLE WPT_FCDNetworkStatus (SiteID int, Status int, CreatedTime datetime);
CREATE TABLE WPT_FCDNetworkStatus2 (SiteID int, Status int, CreatedTime datetime);
GO
-- Each node with its latest forward channel reading.
CREATE PROCEDURE usp_GetGridViewData AS
SELECT n.ID AS NodeID, n.NodeName, f.SetTemp, f.AmbientTemp, f.Pressure, f.BatteryStatus, f.OverrideFlag, f.CreatedTime
FROM WPT_Nodes n
LEFT JOIN WPT_FwdChannelData f ON f.OrginatorId = n.ID
    AND f.CreatedTime = (SELECT MAX(CreatedTime) FROM WPT_FwdChannelData WHERE OrginatorId = n.ID)
GO
