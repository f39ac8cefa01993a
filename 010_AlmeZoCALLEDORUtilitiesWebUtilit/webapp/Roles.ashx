<%@ WebHandler Language="C#" Class="RolesHandler" %>
using System.Web;
using System.Web.Security;

// Makes one call of ASP.NET's Roles API (the roleManager provider named in Web.Config):
// Roles.ashx?op=<method>&user=<name[,name]>&role=<name[,name]>; the answer is one value a line.
public class RolesHandler : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        string user = context.Request["user"] ?? "";
        string role = context.Request["role"] ?? "";
        object result;
        switch (context.Request["op"])
        {
            case "GetAllRoles": result = Roles.GetAllRoles(); break;
            case "GetRolesForUser": result = Roles.GetRolesForUser(user); break;
            case "GetUsersInRole": result = Roles.GetUsersInRole(role); break;
            case "IsUserInRole": result = Roles.IsUserInRole(user, role); break;
            case "FindUsersInRole": result = Roles.FindUsersInRole(role, user); break;
            case "RoleExists": result = Roles.RoleExists(role); break;
            case "AddUsersToRoles": Roles.AddUsersToRoles(user.Split(','), role.Split(',')); result = "done"; break;
            case "RemoveUsersFromRoles": Roles.RemoveUsersFromRoles(user.Split(','), role.Split(',')); result = "done"; break;
            default: context.Response.StatusCode = 400; result = "unknown op"; break;
        }
        context.Response.ContentType = "text/plain";
        string[] list = result as string[];
        context.Response.Write(list != null ? string.Join("\n", list) : result.ToString());
    }
}
