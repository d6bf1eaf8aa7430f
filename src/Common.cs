/*
 * Wraps a shared logging utility so each message carries the same prefix at a fixed level, and
 * turns hexadecimal text into an integer.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Diagnostics;
using IXROTIX.CommonComponent;


public class Common
{
    private LogUtility AppLog = new LogUtility();
    public string LogPrefix = "WPT_WebService : ";
	public Common()
	{
	}
    public int HextoDecimal(string HexNumber)
    {
        int intReturn = 0;
        // Takes bare hex digits with no "0x" prefix: "1A" gives 26 and "FFFFFFFF" gives -1,
        // because the 32 bits are read as a signed value; non-hex text or a value needing more
        // than 32 bits throws.
        intReturn = Int32.Parse(HexNumber, System.Globalization.NumberStyles.HexNumber);
        return intReturn;
    }
    public void DebugLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Debug);
    }
    public void InfoLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Info);
    }
    public void ErrorLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Error);
    }
    public void FatalLog(string Message, Exception ex)
    {
        // Fatal entries also hand over the exception, so its details reach the log next to the
        // message.
        LogUtility.LogException(LogPrefix, Message, LogUtility.LogLevel.Fatal, ex, null);
    }
}
