using Quanovex.Models;
using Stripe;
using System.Configuration;
using System.Data.Entity;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;

namespace QuanoVex
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // The database is created from App_Data/schema.sql; EF6 migrations are not run.
            Database.SetInitializer<ApplicationDbContext>(null);
            if (!System.IO.File.Exists(HostingEnvironment.MapPath("~/App_Data/quanovex.db")))
                using (var db = new ApplicationDbContext())
                    db.Database.ExecuteSqlCommand(System.IO.File.ReadAllText(HostingEnvironment.MapPath("~/App_Data/schema.sql")));

            GlobalConfiguration.Configure(config =>
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional }));

            GlobalFilters.Filters.Add(new RestoreHttpContextFilter());
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            // Under Mono the first ticket that FormsAuthentication encrypts does not decrypt later: one is spent here.
            FormsAuthentication.Encrypt(new FormsAuthenticationTicket("start", false, 1));

            StripeConfiguration.StripeClient = new StripeClient(
                ConfigurationManager.AppSettings["StripeSecretKey"],
                apiBase: ConfigurationManager.AppSettings["StripeApiBase"]);
        }

        /// <summary>
        /// Puts the role names kept in the sign-in ticket on the request's user.
        /// </summary>
        protected void Application_PostAuthenticateRequest()
        {
            if (Context.User?.Identity is FormsIdentity identity)
                Context.User = new GenericPrincipal(identity, identity.Ticket.UserData.Split(','));
        }
    }

    /// <summary>
    /// Under Mono, HttpContext.Current is lost after an await in an async action, and the view is
    /// then "not found" (mono/mono#15287): it is put back before the result runs.
    /// </summary>
    public class RestoreHttpContextFilter : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            if (HttpContext.Current == null)
                HttpContext.Current = filterContext.HttpContext.ApplicationInstance.Context;
        }
    }
}
