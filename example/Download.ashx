<%@ WebHandler Language="C#" Class="Download" %>

using System.IO;
using System.Web;

/// <summary>
/// Sends back a file that SendEmail uploaded: ?file=ReportExport\name
/// </summary>
public class Download : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        string FileName = Path.GetFileName(context.Request.QueryString["file"].Replace('\\', '/'));
        string FilePath = context.Request.PhysicalApplicationPath + "ReportExport\\" + FileName;

        context.Response.ContentType = "application/octet-stream";
        context.Response.AddHeader("Content-Disposition", "attachment; filename=" + FileName);
        context.Response.WriteFile(FilePath);
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
