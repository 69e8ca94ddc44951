/*
 * Signs users in and out with a forms-authentication cookie. The POST Login looks the email up as
 * the user name through an Identity UserManager built on the controller's own
 * ApplicationDbContext. On success it writes an encrypted ticket whose user data is the user's
 * role names joined by commas, which Global.asax splits back onto each request's user. A failed
 * sign-in shows the form again with the same return URL and an error message.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Quanovex.Models;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace QuanoVex.Controllers
{
    public class AccountController : Controller
    {
        private readonly ApplicationDbContext _context;

        public AccountController()
        {
            _context = new ApplicationDbContext();
        }

        public ActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Login(string email, string password, string returnUrl)
        {
            var manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(_context));
            var user = manager.Find(email, password);
            if (user == null)
            {
                ViewBag.ReturnUrl = returnUrl;
                TempData["Errore"] = "Email o password non validi.";
                return View();
            }

            // The role names travel in the ticket and are put on each request in Global.asax.
            var ticket = new FormsAuthenticationTicket(1, user.UserName, DateTime.Now,
                DateTime.Now.Add(FormsAuthentication.Timeout), false, string.Join(",", manager.GetRoles(user.Id)));
            // The ticket is not persistent and expires after FormsAuthentication.Timeout; the
            // cookie is HttpOnly, so page scripts cannot read it.
            Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true });

            // Only a local return URL is followed; an empty one, or one naming another host, leads
            // to Home/Index.
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Index", "Home");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult LogOff()
        {
            FormsAuthentication.SignOut();
            return RedirectToAction("Index", "Home");
        }
    }
}
