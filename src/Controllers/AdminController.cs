/*
 * Admin back office for an ASP.NET MVC site on Entity Framework 6. It lists paid orders and
 * products, edits products and blog articles with uploaded images, lists customers and agency
 * partners, creates partner accounts through ASP.NET Identity, and emails partners their referral
 * code. Every action shares one ApplicationDbContext that is created with the controller and
 * disposed with it, so entities loaded in an action stay tracked by that context until
 * SaveChanges. Form posts that change data set a TempData message and redirect to a list action,
 * while the AJAX posts return JSON objects with success and message.
 */
using Quanovex.Models;
using QuanoVex.Constants;
using QuanoVex.Dto;
using QuanoVex.Models;
using Microsoft.Ajax.Utilities;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;

namespace QuanoVex.Controllers
{
    /// <summary>
    /// Every action needs a signed-in user. All of them except Error also carry Roles = "Admin", so
    /// Error is the only action an account without that role can reach.
    /// </summary>
    [Authorize]
    public class AdminController : Controller
    {
        /// <summary>
        /// One context per controller instance. MVC builds a controller for each request, so each
        /// request gets its own change tracker, and the Dispose override below releases it.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public AdminController()
        {
            _context = new ApplicationDbContext();
        }

        /// <summary>
        /// Disposes the context only when disposing is true, then lets the base Controller release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _context.Dispose();
            }
            base.Dispose(disposing);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult Dashboard()
        {
            // Loads only orders whose Pagato flag is set. The buyer and the order details are
            // included eagerly, so the view can read them without further queries.
            var OrdiniPagati = _context.Ordine
                .Include(x => x.ApplicationUser)
                .Include(x => x.Dettaglio)
                .Where(x => x.Pagato).ToList();
            // The whole product table goes to the view in ViewBag.Prodotti, with no filter based
            // on the orders.
            ViewBag.Prodotti = _context.Prodotto.ToList();
            return View(OrdiniPagati);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult Statistics()
        {
            // Loads the same data as Dashboard, paid orders with user and details plus every
            // product; only the rendered view differs.
            var OrdiniPagati = _context.Ordine
                .Include(x => x.ApplicationUser)
                .Include(x => x.Dettaglio)
                .Where(x => x.Pagato).ToList();
            ViewBag.Prodotti = _context.Prodotto.ToList();
            return View(OrdiniPagati);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult ProductList()
        {
            // Sorts by Categoria first, then by Prezzo within each category, both ascending.
            return View(_context.Prodotto
                .OrderBy(x => x.Categoria)
                .ThenBy(x => x.Prezzo)
                .ToList());
        }

        [Authorize(Roles = "Admin")]
        public ActionResult AddProdotto()
        {
            return View();
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        public ActionResult AddProdotto(Prodotto model)
        {
            // Request.Files holds every file input of the post. Only the one named Immagine is
            // checked as required.
            var files = Request.Files;
            var imageFile = files["Immagine"];
            // A missing field and an empty file (ContentLength 0) both count as no image.
            if (imageFile == null || imageFile.ContentLength == 0)
            {
                ModelState.AddModelError("Immagine", "Il campo Immagine è obbligatorio.");
            }

            // Validation runs before any file is written, so a rejected form leaves nothing on
            // disk.
            if (!ModelState.IsValid)
            {
                return View(model);
            }
            // Salva le immagini caricate
            List<string> immaginiSalvate = new List<string>();
            // MapPath turns the app-relative folder into a physical path. CreateDirectory does
            // nothing when the folder already exists.
            string caricamenti = Server.MapPath("~/Content/caricamenti");
            Directory.CreateDirectory(caricamenti);
            // Walks the files in collection order and keeps the site-relative path of each
            // non-empty one.
            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                if (file != null && file.ContentLength > 0)
                {
                    // The GUID prefix keeps stored names unique, so two uploads called foto.jpg
                    // become <guid1>_foto.jpg and <guid2>_foto.jpg. GetFileName drops any
                    // directory part sent with the client's file name.
                    string fileName = $"{Guid.NewGuid()}_{Path.GetFileName(file.FileName)}";
                    string path = Path.Combine(caricamenti, fileName);
                    file.SaveAs(path);
                    // The entity stores this site-relative URL, not the physical path that SaveAs
                    // used.
                    immaginiSalvate.Add("/Content/caricamenti/" + fileName);
                }
            }

            // A new Id is generated here rather than taken from the model. Only the first four
            // saved paths are mapped, to Immagine through Immagine3 in order. With two uploads,
            // Immagine and Immagine1 get paths and Immagine2 and Immagine3 stay null.
            var prodotto = new Prodotto
            {
                Id = Guid.NewGuid(),
                Nome = model.Nome,
                Descrizione = model.Descrizione,
                Prezzo = model.Prezzo,
                Categoria = model.Categoria,
                Immagine = immaginiSalvate.Count > 0 ? immaginiSalvate[0] : null,
                Immagine1 = immaginiSalvate.Count > 1 ? immaginiSalvate[1] : null,
                Immagine2 = immaginiSalvate.Count > 2 ? immaginiSalvate[2] : null,
                Immagine3 = immaginiSalvate.Count > 3 ? immaginiSalvate[3] : null,
                Promo = model.Promo,
                Attivo = model.Attivo,
                NumeroConsegneAbbonamento = model.NumeroConsegneAbbonamento
            };

            _context.Prodotto.Add(prodotto);
            _context.SaveChanges();

            // TempData survives the redirect, so ProductList can show the message once.
            TempData["Successo"] = "Prodotto aggiunto con successo!";

            return RedirectToAction("ProductList");
        }

        [Authorize(Roles = "Admin")]
        public ActionResult EditProdotto(Guid id)
        {
            // Find returns null for an unknown id, and the view then receives a null model.
            return View(_context.Prodotto.Find(id));
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        public ActionResult EditProdotto(Prodotto model)
        {
            // On invalid input the form is shown again without touching the stored product or
            // writing any upload.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var prodotto = _context.Prodotto.Find(model.Id);
            // When the product does not exist, the form is shown again within this request, and
            // that view can still read the TempData entry.
            if (prodotto == null)
            {
                TempData["Errore"] = "Errore durante la modifica!";
                return View(model);
            }

            // Maps each file input name to a setter on the tracked entity, so one loop can fill
            // any of the four image slots. A slot without a new upload keeps its current path, and
            // the image values in the posted model are never read.
            var immagini = new Dictionary<string, Action<string>>
            {
                { "Immagine", value => prodotto.Immagine = value },
                { "Immagine1", value => prodotto.Immagine1 = value },
                { "Immagine2", value => prodotto.Immagine2 = value },
                { "Immagine3", value => prodotto.Immagine3 = value },
            };

            string caricamenti = Server.MapPath("~/Content/caricamenti");
            Directory.CreateDirectory(caricamenti);

            foreach (var immagine in immagini)
            {
                // Looking up a field name that the form did not send yields null, which skips that
                // slot.
                var file = Request.Files[immagine.Key];
                if (file != null && file.ContentLength > 0)
                {
                    string fileName = $"{Guid.NewGuid()}_{Path.GetFileName(file.FileName)}";
                    string path = Path.Combine(caricamenti, fileName);
                    file.SaveAs(path);
                    // Runs the setter for this slot only; for example, a new file in Immagine2
                    // changes only prodotto.Immagine2.
                    immagine.Value("/Content/caricamenti/" + fileName);
                }
            }

            // aggiornamento campi base
            prodotto.Nome = model.Nome;
            prodotto.Descrizione = model.Descrizione;
            prodotto.Prezzo = model.Prezzo;
            prodotto.Categoria = model.Categoria;
            prodotto.Promo = model.Promo;
            prodotto.Attivo = model.Attivo;
            prodotto.NumeroConsegneAbbonamento = model.NumeroConsegneAbbonamento;
            // Marking the entity Modified makes EF6 write every column of the row, not only the
            // ones assigned above.
            _context.Entry(prodotto).State = System.Data.Entity.EntityState.Modified;
            _context.SaveChanges();

            TempData["Successo"] = "Prodotto modificato con successo!";

            return RedirectToAction("ProductList");
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        public ActionResult DeleteProdotto(Guid id)
        {
            // Only the database row is removed. This method does not touch the image files saved
            // for the product.
            var prodotto = _context.Prodotto.Find(id);
            if (prodotto != null)
            {
                _context.Prodotto.Remove(prodotto);
                _context.SaveChanges();
                TempData["Successo"] = "Prodotto eliminato con successo!";
            }
            else
            {
                TempData["Errore"] = "Errore durante l'eliminazione!";
            }
            return RedirectToAction("ProductList");
        }

        [Authorize(Roles = "Admin")]
        public ActionResult ArticleList()
        {
            // Returns all articles, in whatever order the database gives them.
            return View(_context.ArticoloBlog.ToList());
        }

        [Authorize(Roles = "Admin")]
        public ActionResult AddArticle()
        {
            return View();
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        [ValidateInput(false)] // under Mono [AllowHtml] on Testo has no effect
        public ActionResult AddArticle(ArticoloBlog model)
        {
            // An article has exactly one image, read from the Immagine input, and that image is
            // required when the article is created.
            var imageFile = Request.Files["Immagine"];
            if (imageFile == null || imageFile.ContentLength == 0)
            {
                ModelState.AddModelError("Immagine", "Il campo Immagine è obbligatorio.");
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // Uses the same upload scheme as products: a GUID-prefixed name under
            // ~/Content/caricamenti, stored as a site-relative path.
            string caricamenti = Server.MapPath("~/Content/caricamenti");
            Directory.CreateDirectory(caricamenti);
            string fileName = $"{Guid.NewGuid()}_{Path.GetFileName(imageFile.FileName)}";
            string filePath = Path.Combine(caricamenti, fileName);
            imageFile.SaveAs(filePath);

            // The Id is new and DataCreazione comes from the server's local clock, so neither
            // value is taken from the posted form.
            var articolo = new ArticoloBlog
            {
                Id = Guid.NewGuid(),
                Titolo = model.Titolo,
                Testo = model.Testo,
                DataCreazione = DateTime.Now,
                Immagine = "/Content/caricamenti/" + fileName
            };

            _context.ArticoloBlog.Add(articolo);
            _context.SaveChanges();

            TempData["Successo"] = "Articolo aggiunto con successo!";
            return RedirectToAction("ArticleList");
        }

        [Authorize(Roles = "Admin")]
        public ActionResult EditArticle(Guid id)
        {
            // Passes a null model when no article has this id.
            return View(_context.ArticoloBlog.Find(id));
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        [ValidateInput(false)] // under Mono [AllowHtml] on Testo has no effect
        public ActionResult EditArticle(ArticoloBlog model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The posted model only supplies values. The changes are applied to the entity loaded
            // here, so that EF tracks them.
            var articolo = _context.ArticoloBlog.Find(model.Id);
            if (articolo == null)
            {
                TempData["Errore"] = "Errore durante la modifica!";
                return View(model);
            }

            // Takes the first uploaded file, whatever its input name. With no file, or an empty
            // one, the current image stays.
            var file = Request.Files.Count > 0 ? Request.Files[0] : null;
            if (file != null && file.ContentLength > 0)
            {
                string caricamenti = Server.MapPath("~/Content/caricamenti");
                Directory.CreateDirectory(caricamenti);
                string fileName = $"{Guid.NewGuid()}_{Path.GetFileName(file.FileName)}";
                string fullPath = Path.Combine(caricamenti, fileName);
                file.SaveAs(fullPath);
                articolo.Immagine = "/Content/caricamenti/" + fileName;
            }

            // Only Titolo, Testo and possibly Immagine change; DataCreazione keeps its stored
            // value.
            articolo.Titolo = model.Titolo;
            articolo.Testo = model.Testo;

            _context.Entry(articolo).State = System.Data.Entity.EntityState.Modified;
            _context.SaveChanges();

            TempData["Successo"] = "Articolo modificato con successo!";

            return RedirectToAction("ArticleList");
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        public ActionResult DeleteArticle(Guid id)
        {
            // An unknown id only sets an error message. In both cases the user lands back on
            // ArticleList.
            var articolo = _context.ArticoloBlog.Find(id);
            if (articolo != null)
            {
                _context.ArticoloBlog.Remove(articolo);
                _context.SaveChanges();
                TempData["Successo"] = "Articolo eliminato con successo!";
            }
            else
            {
                TempData["Errore"] = "Errore durante l'eliminazione!";
            }
            return RedirectToAction("ArticleList");
        }

        [Authorize(Roles = "Admin")]
        public ActionResult UserProfile(string id)
        {
            // IsNullOrWhiteSpace here is the string extension from the Microsoft.Ajax.Utilities
            // import. A blank or null id goes to the Error action without any lookup.
            if (id.IsNullOrWhiteSpace())
            {
                return RedirectToAction("Error");
            }

            return View(_context.Users.Find(id));
        }

        [Authorize(Roles = "Admin")]
        public ActionResult UserList()
        {
            // Keeps only users holding the role whose id is RolesConstants.UserId, and pairs each
            // with its paid orders in one SQL query. After AsEnumerable the rest runs in memory,
            // where each user's Ordine collection is replaced by that paid-only list. Nothing in
            // this action calls SaveChanges afterwards.
            var list = _context.Users
                .Where(u => u.Roles.Any(r => r.RoleId == RolesConstants.UserId.ToString()))
                .Select(u => new
                {
                    User = u,
                    OrdiniPagati = u.Ordine.Where(o => o.Pagato) // Usa la navigation property
                })
                .AsEnumerable() // Passa al client per modificare la collection
                .Select(x =>
                {
                    x.User.Ordine = x.OrdiniPagati.ToList(); // Sostituisce la collection
                    return x.User;
                })
                .ToList();

            ViewBag.Prodotti = _context.Prodotto.ToList();
            return View(list);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult PartnerList()
        {
            // Loads the partners, meaning users holding the role whose id is
            // RolesConstants.AgencyPartnerId, in a single query.
            var list = _context.Users
                .Where(u => u.Roles.Any(r => r.RoleId == RolesConstants.AgencyPartnerId.ToString()))
                .ToList();

            // Then runs two more queries per partner, one for the referral and one for paid
            // orders, so ten partners mean 1 + 20 = 21 round trips. FirstOrDefault leaves Referral
            // null for a partner who has none.
            foreach (var user in list)
            {
                user.Referral = _context.Referral.FirstOrDefault(r => r.ApplicationUserId == user.Id);
                user.Ordine = _context.Ordine
                    .Where(o => o.ApplicationUserId == user.Id && o.Pagato)
                    .ToList();
            }

            return View(list);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult PartnerDetail(Guid id)
        {
            // Guid.Empty is rejected before any query runs.
            if (id == Guid.Empty)
            {
                return RedirectToAction("Error");
            }

            // User ids are strings, so the Guid is compared through its ToString form, which must
            // match the stored Id text exactly. The referral is included because its code is
            // needed below.
            var user = _context.Users
                .Include(x => x.Referral)
                .FirstOrDefault(u => u.Id == id.ToString());

            // A missing user and a user without a referral both go to Error, since the order
            // lookup depends on the referral code.
            if (user?.Referral == null)
            {
                return RedirectToAction("Error");
            }

            // Orders are matched by the referral code written on the order, not by who placed
            // them. Each order's details are loaded together with their products.
            ViewBag.Ordini = _context.Ordine
                .Where(o => o.Pagato && o.ReferralCode == user.Referral.ReferralCode)
                .Include(o => o.Dettaglio.Select(d => d.Prodotto))
                .ToList();

            ViewBag.Prodotti = _context.Prodotto.ToList();
            return View(user);
        }

        [Authorize(Roles = "Admin")]
        public ActionResult NewPartner()
        {
            return View();
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult NewPartner(ApplicationUserDto model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The generated password is used only to create the account. This action neither shows
            // it nor emails it.
            var password = GenerateRandomPassword();

            // The email doubles as UserName. The account starts active, with the email confirmed,
            // and the phone counts as confirmed only when a non-blank number was given. Azienda is
            // true for every partner created here.
            var user = new ApplicationUser
            {
                Nome = model.Nome,
                Cognome = model.Cognome,
                Email = model.Email,
                UserName = model.Email,
                Azienda = true,
                IsAttivo = true,
                CAP = model.CAP,
                CodiceFiscale = model.CodiceFiscale,
                Città = model.Citta,
                Indirizzo = model.Indirizzo,
                Provincia = model.Provincia,
                PartitaIVA = model.PartitaIva,
                RagioneSociale = model.RagioneSociale,
                SDI = model.SDI,
                PhoneNumber = model.PhoneNumber,
                PhoneNumberConfirmed = !model.PhoneNumber.IsNullOrWhiteSpace(),
                EmailConfirmed = true,
                LockoutEnabled = true,
                PercentualeReferral = model.PercentualeReferral
            };

            // UserManager works on the controller's own context, so the user it saves and the
            // referral added below share one change tracker.
            var manager = new UserManager<ApplicationUser>(
                new UserStore<ApplicationUser>(_context));
            // User names here are email addresses, which contain characters such as @ and the dot,
            // so alphanumeric-only names are switched off. RequireUniqueEmail makes Create fail
            // when another account already uses the address.
            manager.UserValidator = new UserValidator<ApplicationUser>(manager)
            {
                AllowOnlyAlphanumericUserNames = false,
                RequireUniqueEmail = true
            };

            var result = manager.Create(user, password);

            // Only the first Identity error is added to ModelState, as a model-level error.
            if (!result.Succeeded)
            {
                ModelState.AddModelError("", result.Errors.FirstOrDefault());
                return View(model);
            }

            // Creates the AgencyPartner role on first use, so the role exists before AddToRole
            // runs.
            var roleManager = new RoleManager<IdentityRole>(
                new RoleStore<IdentityRole>(_context));
            if (!roleManager.RoleExists("AgencyPartner"))
            {
                roleManager.Create(new IdentityRole("AgencyPartner"));
            }
            manager.AddToRole(user.Id, "AgencyPartner");

            // The referral gets two separate GUIDs: ReferralId as its key, and ReferralCode as the
            // text that orders carry. Both the navigation property and the foreign key point at
            // the new user.
            var referral = new Referral
            {
                ReferralId = Guid.NewGuid(),
                ReferralCode = Guid.NewGuid().ToString(),
                IsAttivo = true,
                ApplicationUser = user,
                ApplicationUserId = user.Id
            };

            user.Referral = referral;
            _context.Referral.Add(referral);
            // This SaveChanges stores the referral; Create has already written the user row.
            _context.SaveChanges();

            // The mail is sent only after the data is saved. SendReferralCode catches its own
            // errors, so a failed send keeps the partner, still redirects with the success
            // message, and leaves the error in TempData["Errore"].
            SendReferralCode(user.RagioneSociale, user.Email, referral.ReferralCode);

            TempData["Successo"] = "Partner aggiunto con successo!";
            return RedirectToAction("PartnerList");
        }

        [Authorize(Roles = "Admin")]
        public ActionResult EditPartner(string id)
        {
            // Passes a null model when no user has this id.
            return View(_context.Users.Find(id));
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditPartner(ApplicationUser model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // Loads the user by the posted Id. Only the fields copied below change, so email, user
            // name, phone, password and roles stay as stored.
            var user = _context.Users.Find(model.Id);

            if (user != null)
            {
                user.Nome = model.Nome;
                user.Cognome = model.Cognome;
                user.Indirizzo = model.Indirizzo;
                user.Città = model.Città;
                user.CAP = model.CAP;
                user.Provincia = model.Provincia;
                user.PartitaIVA = model.PartitaIVA;
                user.SDI = model.SDI;
                user.RagioneSociale = model.RagioneSociale;
                user.PercentualeReferral = model.PercentualeReferral;

                _context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                _context.SaveChanges();

                TempData["Successo"] = "Partner aggiornato con successo!";

                return RedirectToAction("PartnerList");
            }

            TempData["Errore"] = "Errore durante la modifica!";

            return View(model);
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeletePartner(string id)
        {
            if (id.IsNullOrWhiteSpace())
            {
                return RedirectToAction("Error");
            }

            // Nothing is deleted here. The partner's IsAttivo flag is flipped, so a second call
            // reactivates the account.
            var partner = _context.Users.Find(id);
            if (partner != null)
            {
                // Inverte lo stato di attività dell'utente
                partner.IsAttivo = !partner.IsAttivo;

                // If the partner has a referral, its IsAttivo is flipped as well and saved
                // together with the user.
                var referral = _context.Referral.FirstOrDefault(x => x.ApplicationUserId == id);
                if (referral != null)
                {
                    referral.IsAttivo = !referral.IsAttivo;
                }

                _context.SaveChanges();

                // The message follows the new state: IsAttivo true after the flip means the
                // partner was reactivated.
                TempData["Successo"] = partner.IsAttivo ? "Partner riattivato con successo" : "Partner disattivato con successo!";
            }
            else
            {
                TempData["Errore"] = "Errure durante la procedura.";
            }

            return RedirectToAction("PartnerList");
        }

        /// <summary>
        /// Builds a 12-character password from 72 allowed characters (26 upper-case letters, 26
        /// lower-case letters, 10 digits and 10 symbols). At least one character is always a
        /// symbol.
        /// </summary>
        private string GenerateRandomPassword()
        {
            const string validChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()";
            using (var random = new RNGCryptoServiceProvider())
            {
                // next(max) draws four random bytes, reads them as an unsigned 32-bit number and
                // takes it modulo max, giving 0 to max - 1. For max 10, a draw of 4000000003 gives
                // 3.
                Func<int, int> next = max =>
                {
                    var bytes = new byte[4];
                    random.GetBytes(bytes);
                    return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
                };
                var passwordChars = new List<char>();

                // Assicura che la password contenga almeno un carattere speciale
                passwordChars.Add("!@#$%^&*()"[next("!@#$%^&*()".Length)]);

                // Completa con caratteri casuali
                for (int i = 1; i < 12; i++)
                {
                    // Eleven more characters (i from 1 to 11) come from the full set, so the total
                    // is 1 + 11 = 12.
                    passwordChars.Add(validChars[next(validChars.Length)]);
                }

                // Shuffles the characters by sorting on a random key per character, so the
                // guaranteed symbol is not always first. ToArray runs the deferred OrderBy before
                // the using block disposes the generator that next captures.
                return new string(passwordChars.OrderBy(x => next(int.MaxValue)).ToArray());
            }
        }

        /// <summary>
        /// Sends the referral-code email over SMTP, with the sender address, password and host read
        /// from appSettings. Any exception is caught and stored in TempData["Errore"], so callers
        /// learn of a failure only by checking that entry.
        /// </summary>
        private void SendReferralCode(string ragioneSociale, string emailPartner, string code)
        {
            string mittente = ConfigurationManager.AppSettings["EmailSender"];
            string password = ConfigurationManager.AppSettings["EmailPassword"];

            try
            {
                using (SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"]))
                {
                    // With port 587 and EnableSsl set to true, SmtpClient upgrades the connection
                    // with STARTTLS before it sends the credentials.
                    smtp.Port = 587;
                    smtp.Credentials = new NetworkCredential(mittente, password);
                    smtp.EnableSsl = true;

                    using (MailMessage mail = new MailMessage())
                    {
                        // The sender's display name is fixed in code. The recipient is addressed
                        // under the partner's business name.
                        mail.From = new MailAddress(mittente, "QuanoVex");
                        mail.To.Add(new MailAddress(emailPartner, ragioneSociale));
                        mail.Subject = "Codice Referral QuanoVex";
                        mail.IsBodyHtml = true;

                        // URL del logo
                        string logoUrl = "https://www.quanovex.example/Content/img/logo.png";

                        // Data corrente formattata
                        string currentDate = DateTime.Now.ToString("dd/MM/yyyy");

                        // Corpo email HTML completo
                        string body = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <meta charset='utf-8'>
                    <title>Il tuo codice referral</title>
                    <style>
                        body {{
                            font-family: Arial, sans-serif;
                            line-height: 1.6;
                            color: #333333;
                        }}
                        .container {{
                            max-width: 600px;
                            margin: 0 auto;
                            padding: 20px;
                            border: 1px solid #dddddd;
                            border-radius: 5px;
                        }}
                        .header {{
                            text-align: center;
                            padding-bottom: 20px;
                            border-bottom: 1px solid #eeeeee;
                        }}
                        .logo {{
                            max-height: 80px;
                        }}
                        .content {{
                            padding: 20px 0;
                        }}
                        .code-box {{
                            background-color: #f8f8f8;
                            border: 1px solid #dddddd;
                            border-radius: 5px;
                            padding: 15px;
                            margin: 20px 0;
                            text-align: center;
                            font-size: 24px;
                            font-weight: bold;
                            letter-spacing: 2px;
                        }}
                        .footer {{
                            margin-top: 20px;
                            padding-top: 20px;
                            border-top: 1px solid #eeeeee;
                            font-size: 12px;
                            color: #777777;
                            text-align: center;
                        }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <img src='{logoUrl}' alt='QuanoVex Logo' class='logo'>
                            <h1>Codice Referral Partner</h1>
                        </div>
                        <div class='content'>
                            <p>Gentile <strong>{HttpUtility.HtmlEncode(ragioneSociale)}</strong>,</p>
                            <p>Grazie per aver aderito al nostro programma di partnership. Di seguito trovi il codice referral che potrai utilizzare per tutte le attività concordate.</p>
                            
                            <div class='code-box'>{HttpUtility.HtmlEncode(code)}</div>
                            
                            <p>Il codice è attivo da oggi, {currentDate}.</p>
                            <p>Per qualsiasi domanda o assistenza, non esitare a contattarci.</p>
                            <p>Cordiali saluti,<br>Il Team QuanoVex</p>
                        </div>
                        <div class='footer'>
                            <p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
                            <p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
                        </div>
                    </div>
                </body>
                </html>";

                        // The body is a verbatim interpolated string, so the CSS braces are
                        // doubled to stay literal. The business name and the code are HTML-encoded
                        // before insertion, and the date uses the dd/MM/yyyy format from the
                        // server's local clock.
                        mail.Body = body;
                        // Send blocks until the server accepts or rejects the message, and any
                        // error it raises goes to the catch below.
                        smtp.Send(mail);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended after the business name, so the stored message
                // reads as the fixed prefix, the name, a colon and the error message.
                TempData["Errore"] = "Errore nell'invio del codice referral a " + ragioneSociale + ": " + ex.Message;
            }
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        public ActionResult ResendReferralCode(string ragioneSociale, string email, string code)
        {
            try
            {
                // All three values come straight from the post and must be non-empty. If any is
                // missing, the action returns success false without sending anything.
                if (string.IsNullOrEmpty(ragioneSociale) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code))
                {
                    return Json(new { success = false, message = "Parametri mancanti" });
                }
                SendReferralCode(ragioneSociale, email, code);
                // SendReferralCode reports failure only through TempData["Errore"], so the
                // presence of that entry decides the reply. Reading it here also marks it for
                // removal at the end of the request.
                if (TempData["Errore"] != null)
                {
                    return Json(new { success = false, message = TempData["Errore"] });
                }
                return Json(new { success = true, message = "Codice referral inviato con successo!" });
            }
            catch (Exception)
            {
                // Any other exception becomes a generic message with no details.
                return Json(new { success = false, message = "Si è verificato un errore." });
            }
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        public ActionResult GestisciOrdine(Guid id)
        {
            try
            {
                // Gestito is toggled, so the same call also turns a handled order back into an
                // unhandled one.
                var ordine = _context.Ordine.Find(id);
                if (ordine != null)
                {
                    ordine.Gestito = !ordine.Gestito;
                    _context.Entry(ordine).State = System.Data.Entity.EntityState.Modified;
                    _context.SaveChanges();
                    // The reply reports success for both directions of the toggle.
                    return Json(new { success = true, message = "Ordine gestito con successo!" });
                }
                else
                {
                    return Json(new { success = false, message = "Ordine non trovato!" });
                }
            }
            catch (Exception)
            {
                return Json(new { success = false, message = "Errore durante l'aggiornamento!" });
            }
        }

        /// <summary>
        /// Caching is turned off, so every error page gets a fresh RequestId. This action requires
        /// only a signed-in user.
        /// </summary>
        [OutputCache(Duration = 0, Location = System.Web.UI.OutputCacheLocation.None, NoStore = true)]
        public ActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Guid.NewGuid().ToString() });
        }
    }
}
