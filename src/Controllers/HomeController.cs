/*
 * Serves the public site pages: a home page that combines place reviews fetched over HTTP with the
 * first active promo product, a set of static pages, a blog with newsletter sign-up, a product
 * catalogue grouped into price bands, and a product detail page that fills in names and images for
 * the session cart. Each controller instance owns one database context, which Dispose releases,
 * while a single static HttpClient is shared by all instances. The contact and agency forms send
 * HTML emails over SMTP using settings from app configuration, and user values are HTML-encoded
 * before they go into the body. External data passed by key is only read from the default memory
 * cache here, never written.
 */
using Quanovex.Dto;
using Quanovex.Models;
using QuanoVex.Api.Controllers;
using QuanoVex.Dto;
using QuanoVex.Enums;
using QuanoVex.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace QuanoVex.Controllers
{
	public class HomeController : Controller
    {
		private readonly ApplicationDbContext _context;
		/// <summary>
		/// Static so every controller instance, created per request, reuses one client and its
		/// connections instead of opening new ones each time.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient();
		public HomeController()
        {
			// One context per controller instance; Dispose below releases it when the framework
			// disposes the controller.
			_context = new ApplicationDbContext();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_context.Dispose();
			}
			base.Dispose(disposing);
		}

		public async Task<ActionResult> Index()
        {
			var placeId = ConfigurationManager.AppSettings["PlaceId"];
			var apiKey = ConfigurationManager.AppSettings["PlacesApiKey"];

			// Asks only for the reviews field, in Italian; the base URL, place id and key all come
			// from app settings.
			var url = $"{ConfigurationManager.AppSettings["PlacesApiUrl"]}?placeid={placeId}&fields=reviews&language=it&key={apiKey}";

			var response = await _httpClient.GetAsync(url);
			var json = await response.Content.ReadAsStringAsync();

			var data = JsonConvert.DeserializeObject<GooglePlaceResponse>(json);

			// A missing response body or result yields null here, which the next assignment turns
			// into an empty list so the view always gets a list.
			var reviews = data?.result?.reviews.Select(r => new ReviewDto
			{
				AuthorName = r.author_name,
				Text = r.text,
				ProfilePhotoUrl = r.profile_photo_url,
				Rating = r.rating
			}).ToList();

			ViewBag.Reviews = reviews ?? new List<ReviewDto>();

			// Only the first active promo product is shown. Its description is cut to 280
			// characters plus an ellipsis, so 300 characters become 283. The change is made on the
			// loaded entity, and this action does not call SaveChanges.
			var promo = _context.Prodotto.FirstOrDefault(x => x.Promo && x.Attivo);
			if (promo != null)
				promo.Descrizione = promo.Descrizione.Length > 280
					? promo.Descrizione.Substring(0, 280) + "..."
					: promo.Descrizione;

			ViewBag.Promo = promo;
			return View();
		}

		public ActionResult About()
        {
			return View();
		}

		public ActionResult FAQ()
		{
			return View();
		}

		public ActionResult Blog()
        {
			// Newest articles first; the empty Newsletter model feeds the sign-up form that posts
			// to Subscribe.
			ViewBag.Articoli = _context.ArticoloBlog.OrderByDescending(x => x.DataCreazione).ToList();
			ViewBag.Promo = _context.Prodotto.Where(x => x.Promo && x.Attivo).ToList();
			return View(new Newsletter());
		}

		public ActionResult Contact()
		{
			return View();
		}

		[HttpPost]
		public ActionResult Contact(ModuloContattoDto model)
		{
			// Valid input is mailed and then redirected, so a browser refresh does not resend it;
			// invalid input returns the same view with its ModelState errors and a TempData error.
			if (ModelState.IsValid)
			{
				string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
				string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

				// Port 587 with SSL enabled; the host and the sender's credentials are read from
				// app settings.
				SmtpClient smtpClient = new SmtpClient(ConfigurationManager.AppSettings["SmtpGmailHost"])
				{
					Port = 587,
					Credentials = new NetworkCredential(senderEmail, senderPassword),
					EnableSsl = true,
				};

				MailMessage mailMessage = new MailMessage
				{
					From = new MailAddress(senderEmail, "QuanoVex"),
					Subject = "Nuova Richiesta Contatto",
					IsBodyHtml = true,
				};

				mailMessage.Body = $@"
			<div style='max-width: 600px; margin: 0 auto; background-color: #ffffff; padding: 20px;'>
				<header style='text-align: center;'>
					<img style='width: 100px; height: auto; max-width: 100%;' src='https://cdn.example/logo.png' alt='logo'>
				</header>

				<main style='margin-top: 20px;'>
					<p style='color: #333333; font-size: 16px;'>Hai un nuovo messaggio:</p>

					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Utente: {HttpUtility.HtmlEncode(model.NomeCompleto)}
					</p>
			
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Email: {HttpUtility.HtmlEncode(model.Email)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Telefono: {HttpUtility.HtmlEncode(model.Telefono)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Messaggio: {HttpUtility.HtmlEncode(model.Messaggio)}
					</p>
				</main>
            
				<footer style='margin-top: 20px; text-align: center;'>
					<p style='color: #888888; font-size: 12px;'>&copy; {DateTime.Now.Year} QuanoVex. Tutti i diritti riservati.</p>
				</footer>
			</div>";

				// The recipient is the sender account itself, so the message arrives in the site's
				// own mailbox.
				mailMessage.To.Add(senderEmail);
				// Both objects are disposed after the synchronous Send; if Send throws, the
				// exception propagates and no redirect happens.
				using (smtpClient)
				using (mailMessage)
					smtpClient.Send(mailMessage);

				TempData["Message"] = $"Grazie per averci contattato!";
				return RedirectToAction("Contact");
			}
			
            TempData["Errore"] = $"Errore durante l'invio del messaggio!";
            return View();
		}

		public ActionResult Call()
        {
			return View();
		}

		public ActionResult Investor()
        {
			return View();
		}

		public ActionResult Partner()
		{
			return View();
		}

		public ActionResult Agency()
		{
			return View();
		}

		public ActionResult Prodotti(Categoria? section = null, string externalKey = null)
        {
			// Title, description and cached external data are set only when a section is given.
			if (section != null)
            {
				ViewBag.Title = section.Value.GetDisplayName();
				ViewBag.Descrizione = section.Value.GetDescription();
				ViewBag.ExternalKey = externalKey;
				ExternalDataDto dati = null;
				if (!string.IsNullOrEmpty(externalKey))
					dati = MemoryCache.Default.Get(externalKey) as ExternalDataDto;
				ViewBag.DatiEsterni = dati;
			}

			var products = _context.Prodotto.Where(x => x.Categoria == section && x.Attivo).ToList();

            // Abbonamento and Carnet are listed by price alone. Every other section, including no
            // section, is regrouped into bands in the order mid (over 30 and under 100), low (30
            // or less), then high (100 or more), each sorted by price. For prices 20, 150 and 50,
            // the result is 50, 20, 150.
            if (section != Categoria.Abbonamento && section != Categoria.Carnet)
            {
				var fasciaPremium = products
				.Where(x => x.Prezzo < 100 && x.Prezzo > 30 && x.Attivo)
				.OrderBy(x => x.Prezzo)
				.ToList();

				var fasciaEconomica = products
					.Where(x => x.Prezzo <= 30 && x.Attivo)
					.OrderBy(x => x.Prezzo)
					.ToList();

				var fasciaLusso = products
					.Where(x => x.Prezzo >= 100 && x.Attivo)
					.OrderBy(x => x.Prezzo)
					.ToList();

				var productsByFasceDiPrezzo = new List<Prodotto>();
				productsByFasceDiPrezzo.AddRange(fasciaPremium);
				productsByFasceDiPrezzo.AddRange(fasciaEconomica);
				productsByFasceDiPrezzo.AddRange(fasciaLusso);

				return View(productsByFasceDiPrezzo);
			}

            return View(products.OrderBy(x => x.Prezzo).ToList());
		}

		public ActionResult Dettaglio(Guid id, string externalKey = null)
        {
			// A missing product leaves product null, and that null is still passed to the view.
			var product = _context.Prodotto.FirstOrDefault(x => x.Id == id);
			// Adds an HTML line break after each full stop, so "A. B." becomes "A.<br/> B.<br/>";
			// this is for display only and is not saved here.
			if (product != null)
				product.Descrizione = product.Descrizione.Replace(".", ".<br/>");
			// Related items are all Altro products; ViewBag.Abbonamento receives the Bouquet
			// products.
			ViewBag.Related = _context.Prodotto.Where(x => x.Categoria == Categoria.Altro).ToList();

			var bouquetFiori = _context.Prodotto.Where(x => x.Categoria == Categoria.Bouquet).ToList();
			ViewBag.Abbonamento = bouquetFiori;

			// The cart is stored in the session as JSON; if none is stored, an empty order is
			// used.
			var cart = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();
			foreach (var item in cart.SelectedProducts)
			{
				// A subscription line takes its image and name from the subscription product, and
				// its detail name from the chosen product, costing two queries per line.
				if (item.AbbonamentoId != null)
				{
					var result = _context.Prodotto
					.Where(x => x.Id == item.AbbonamentoId.Value)
					.Select(x => new { x.Nome, x.Immagine })
					.FirstOrDefault();

					item.Immagine = result?.Immagine;
					item.NomeProdotto = result?.Nome;
					item.NomeDettaglioProdotto = _context.Prodotto.FirstOrDefault(x => x.Id == item.ProdottoId)?.Nome;
				}
				else
				{
					// A plain line takes its image and name from its own product, costing one
					// query.
					var result = _context.Prodotto
						.Where(x => x.Id == item.ProdottoId)
						.Select(x => new { x.Nome, x.Immagine })
						.FirstOrDefault();

					item.Immagine = result?.Immagine;
					item.NomeProdotto = result?.Nome;
				}

			}
			// Accessory lines (Altro) are left out of the cart shown on this page.
			ViewBag.Carrello = cart.SelectedProducts.Where(x => x.Categoria != (int)Categoria.Altro).ToList();

			ExternalDataDto dati = null;
			if (!string.IsNullOrEmpty(externalKey))
				dati = MemoryCache.Default.Get(externalKey) as ExternalDataDto;
			// The view always gets a non-null external data object, even when the key is missing
			// or the cache entry has expired.
			ViewBag.DatiEsterni = dati ?? new ExternalDataDto();
			// Stored even when null, which overwrites any key saved by an earlier visit.
			Session["ExternalKey"] = externalKey;

			return View(product);
		}

		[HttpPost]
		public ActionResult Subscribe(Newsletter model)
        {
            if (ModelState.IsValid)
            {
				// Exact-match lookup on the email; a duplicate is sent back to Blog with an error,
				// and nothing is saved.
				var exists = _context.Newsletter.FirstOrDefault(x => x.Email == model.Email)?.Email;
				if (exists != null)
				{
					TempData["Errore"] = $"Email già registrata!";
					return RedirectToAction("Blog");
				}

                // Id and sign-up date are assigned on the server, replacing any posted values.
                model.Id = Guid.NewGuid();
                model.DataIscrizione = DateTime.Now;
				_context.Newsletter.Add(model);
				_context.SaveChanges();

				TempData["Message"] = $"Grazie per esserti iscritto alla newsletter!";
				return RedirectToAction("Blog");
			}

			TempData["Errore"] = $"Errore durante la registrazione!";
			return RedirectToAction("Blog");
		}

		/// <summary>
		/// Builds a company account, flagged Azienda, that uses the email as its username; this
		/// action sets no password.
		/// </summary>
		public ActionResult NewAgency(ApplicationUserDto model)
        {
			if (ModelState.IsValid)
            {
                var user = new ApplicationUser
                {
                    Nome = model.Nome,
                    Cognome = model.Cognome,
                    CodiceFiscale = model.CodiceFiscale,
                    RagioneSociale = model.RagioneSociale,
                    PartitaIVA = model.PartitaIva,
                    SDI = model.SDI,
                    Email = model.Email,
                    PhoneNumber = model.PhoneNumber,
                    Città = model.Citta,
                    Indirizzo = model.Indirizzo,
                    CAP = model.CAP,
                    Provincia = model.Provincia,
                    Azienda = true,
                    UserName = model.Email
				};

                _context.Users.Add(user);
                // The user is saved before the email is sent, so if SendRecapEmail throws, the row
                // stays and the request fails.
                _context.SaveChanges();

				SendRecapEmail(user);

				TempData["Message"] = $"Grazie per aver compilato il form!";
				// Tells the Agency view to offer the PDF served by DownloadFile.
				TempData["DownloadFile"] = true;
				return RedirectToAction("Agency");
			}

            TempData["Errore"] = $"Errore durante la registrazione!";
            return RedirectToAction("Agency");
		}

		public ActionResult DownloadFile()
		{
			// A fixed file under the site root, returned as a download with a fixed name.
			string filePath = Server.MapPath("~/Content/documents/Collaborazione_Agenzie_Funebri.pdf");
			string fileName = "Collaborazione_Agenzie_Funebri.pdf";
			string contentType = "application/pdf";

			return File(filePath, contentType, fileName);
		}

		public ActionResult Article(Guid id)
        {
			
			// Looks up the article by primary key; if it is not found, ViewBag.Articolo stays
			// unset and the view still renders.
			var article = _context.ArticoloBlog.Find(id);
            if (article != null)
            {
				ViewBag.Articolo = article;
            }

			ViewBag.Promo = _context.Prodotto.Where(x => x.Promo && x.Attivo).ToList();

			return View(new Newsletter());
		}

		/// <summary>
		/// Mails the agency's details to the sender account with the same SMTP setup as the contact
		/// form; every user value is HTML-encoded.
		/// </summary>
		private void SendRecapEmail(ApplicationUser user)
        {
			string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
			string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

			SmtpClient smtpClient = new SmtpClient(ConfigurationManager.AppSettings["SmtpGmailHost"])
			{
				Port = 587,
				Credentials = new NetworkCredential(senderEmail, senderPassword),
				EnableSsl = true,
			};

			MailMessage mailMessage = new MailMessage
			{
				From = new MailAddress(senderEmail, "QuanoVex"),
				Subject = "Nuovo Ordine",
				IsBodyHtml = true,
			};

			mailMessage.Body = $@"
			<div style='max-width: 600px; margin: 0 auto; background-color: #ffffff; padding: 20px;'>
				<header style='text-align: center;'>
					<img style='width: 100px; height: auto; max-width: 100%;' src='https://cdn.example/logo.png' alt='logo'>
				</header>

				<main style='margin-top: 20px;'>
					<p style='color: #333333; font-size: 16px;'>Nuovo richiesta agenzia:</p>

					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Agenzia: {HttpUtility.HtmlEncode(user.RagioneSociale)} - P.Iva: {HttpUtility.HtmlEncode(user.PartitaIVA)} - SDI: {HttpUtility.HtmlEncode(user.SDI)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Rappresentante: {HttpUtility.HtmlEncode(user.Nome)} {HttpUtility.HtmlEncode(user.Cognome)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Telefono: {HttpUtility.HtmlEncode(user.PhoneNumber)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Mail: {HttpUtility.HtmlEncode(user.Email)}
					</p>
					<p style='margin-top: 10px; color: #666666; font-size: 14px;'>
						Indirizzo: {HttpUtility.HtmlEncode(user.Indirizzo)}, {HttpUtility.HtmlEncode(user.CAP)}, {HttpUtility.HtmlEncode(user.Città)} ({HttpUtility.HtmlEncode(user.Provincia)})
					</p>
				</main>
            
				<footer style='margin-top: 20px; text-align: center;'>
					<p style='color: #888888; font-size: 12px;'>&copy; {DateTime.Now.Year} QuanoVex. Tutti i diritti riservati.</p>
				</footer>
			</div>";

			mailMessage.To.Add(senderEmail);
			using (smtpClient)
			using (mailMessage)
				smtpClient.Send(mailMessage);
		}

		/// <summary>
		/// Disables output caching everywhere; the RequestId is a fresh GUID on each call and is
		/// not linked to any request data.
		/// </summary>
		[OutputCache(Duration = 0, Location = OutputCacheLocation.None, NoStore = true)]
		public ActionResult Error()
		{
			return View(new ErrorViewModel
			{
				RequestId = Guid.NewGuid().ToString()
			});
		}
	}
}
