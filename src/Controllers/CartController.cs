/*
 * Keeps a shopping cart in the web session under the "Cart" key, fills in display data from the
 * Prodotto table, and on FinalizeCart stores an Ordine with its Dettaglio rows for a user found or
 * created by email. FinalizeCart leaves the session keys "Id" and "OrdineId".
 * CreateCheckoutSession needs both, so it must run after FinalizeCart: it builds a Stripe Checkout
 * session, either a single payment or a monthly subscription, tagged with the order id. The order
 * is then marked paid by PaymentSuccess, or by the StripeWebhook handlers, which also count
 * subscription instalments and cancel the subscription at TotaleRate. Status emails are sent over
 * SMTP. Customer data cached in MemoryCache under the session's "ExternalKey" can prefill the cart
 * form and carry a referral code into the order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI.WebControls.WebParts;
using QuanoVex.Constants;
using QuanoVex.Dto;
using QuanoVex.Enums;
using QuanoVex.Models;
using Quanovex.Dto;
using Quanovex.Models;
using Microsoft.Ajax.Utilities;
using Microsoft.AspNet.Identity.EntityFramework;
using Stripe;
using Stripe.Checkout;

namespace QuanoVex.Controllers
{
	/// <summary>
	/// Each action reads the cart from the session and, if it changes it, recomputes Quantita and
	/// Totale from SelectedProducts and writes the cart back with SetObjectAsJson.
	/// </summary>
	public class CartController : Controller
	{
		/// <summary>
		/// One context per controller instance. It is created in the constructor and disposed in
		/// Dispose, so every query and SaveChanges in one request goes through the same change
		/// tracker.
		/// </summary>
		private readonly ApplicationDbContext _context;

		public CartController()
		{
			_context = new ApplicationDbContext();
		}

		/// <summary>
		/// Releases the database context when MVC disposes the controller at the end of the
		/// request.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_context.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Merges the posted items into the session cart. Items are appended and never merged by
		/// id, so adding the same product twice leaves two separate entries.
		/// </summary>
		[HttpPost]
		public ActionResult AddToCart([System.Web.Http.FromBody] OrdineDto dto)
		{
			var carrello = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			// Prezzo always comes from the database, never from the posted value. It is looked up
			// by AbbonamentoId when that is set, otherwise by ProdottoId, and becomes 0 when no
			// Prodotto row matches.
			foreach (var item in dto.SelectedProducts)
				item.Prezzo = _context.Prodotto.Find(item.AbbonamentoId ?? item.ProdottoId)?.Prezzo ?? 0;

			// With an empty cart the posted DTO replaces it whole, so its other fields come along
			// too, not just the products.
			if (!carrello.SelectedProducts.Any())
			{
				carrello = dto;
			}
			else
			{
				carrello.SelectedProducts.AddRange(dto.SelectedProducts);
			}

			// Example: items of 2 × 10 and 1 × 5.5 give Quantita 3 and Totale 25.5.
			carrello.Quantita = carrello.SelectedProducts.Sum(x => x.Quantita);
			carrello.Totale = carrello.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo));
			// Without this write the changes would not reach later requests.
			Session.SetObjectAsJson("Cart", carrello);

			return Json(new
			{
				succeded = true
			});
		}

		/// <summary>
		/// Builds the cart page. It fills each item's display fields, puts the total, a discount
		/// and an alert flag into ViewBag, and then picks the form model. Cached external data
		/// comes first, then the signed-in user's profile, otherwise an empty DTO. The enriched
		/// items are not written back to the session.
		/// </summary>
		public ActionResult GetCart()
		{
			var cart = HttpContext.Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			foreach (var item in cart.SelectedProducts)
			{
				// For a subscription item, the image and main name come from the AbbonamentoId
				// row, and the ProdottoId row's name goes to NomeDettaglioProdotto.
				if (item.AbbonamentoId != null)
				{
					var info = _context.Prodotto.Where(x => x.Id == item.AbbonamentoId.Value)
						.Select(x => new
						{
							Nome = x.Nome, 
							Immagine = x.Immagine,
						}).FirstOrDefault();

					item.Immagine = info?.Immagine;
					item.NomeProdotto = info?.Nome;
					item.NomeDettaglioProdotto = _context.Prodotto.FirstOrDefault(x => x.Id == item.ProdottoId)?.Nome;
				}
				else
				{
					var info = _context.Prodotto.Where(x => x.Id == item.ProdottoId)
						.Select(x => new
						{
							Nome = x.Nome,
							Immagine = x.Immagine,
						}).FirstOrDefault();

					item.Immagine = info?.Immagine;
					item.NomeProdotto = info?.Nome;
				}
			}

			ViewBag.Prodotti = cart;
			// The total is recomputed from the items instead of read from cart.Totale.
			ViewBag.Totale = cart.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo));

			// Picks the most expensive item that has an AbbonamentoId, since items are sorted by
			// Prezzo descending before the first subscription item is taken.
			var abbonamentoId = cart.SelectedProducts.OrderByDescending(x => x.Prezzo).FirstOrDefault(x => x.AbbonamentoId != null)?.AbbonamentoId;
			if (abbonamentoId != null)
			{
				var maxNumScelta = _context.Prodotto.Find(abbonamentoId.Value)?.NumeroConsegneAbbonamento;
				if (maxNumScelta != null)
				{
					// Discount tiers from NumeroConsegneAbbonamento: above 12 gives 0.15, above 6
					// up to 12 gives 0.10, anything lower gives n/100 (4 gives 0.04, 6 gives
					// 0.06). ViewBag.Sconto stays unset when there is no subscription item or the
					// value is null.
					var sconto = maxNumScelta > 12 ? 0.15m :
						maxNumScelta > 6 ? 0.1m :
						Convert.ToDecimal(maxNumScelta) / 100;
					ViewBag.Sconto = sconto;
				}
			}
			// The flag is "true" only for a non-empty cart in which every item's Categoria equals
			// Categoria.Altro. ToLower turns the bool text "True"/"False" into "true"/"false".
			ViewBag.Alert = (cart.SelectedProducts.Count > 0 && !cart.SelectedProducts.Any(x => x.Categoria != (int)Categoria.Altro)).ToString().ToLower();

			// The cache entry is found through the key stored in the session. A missing key, an
			// expired entry or an object of another type leaves the empty DTO in place.
			ExternalDataDto externalData = new ExternalDataDto();
			string externalKey = Session["ExternalKey"] as string;

			if (!string.IsNullOrEmpty(externalKey))
			{
				externalData = MemoryCache.Default.Get(externalKey) as ExternalDataDto ?? externalData;
			}

			var utente = User.Identity.IsAuthenticated
				? _context.Users.FirstOrDefault(x => x.UserName == User.Identity.Name)
				: null;

			// A non-blank IndirizzoConsegna in the cached data takes precedence over the signed-in
			// user's profile. The referral code reaches the view only in this branch.
			if (!externalData.IndirizzoConsegna.IsNullOrWhiteSpace())
			{
				var model = new ApplicationUserDto()
				{
					Nome = externalData.NomeUtente,
					Cognome = externalData.CognomeUtente,
					CodiceFiscale = externalData.CodiceFiscaleUtente,
					Indirizzo = externalData.IndirizzoUtente,
					Citta = externalData.CittaUtente,
					CAP = externalData.CAPUtente,
					Provincia = externalData.ProvinciaUtente,
					Email = externalData.EmailUtente,
					PhoneNumber = externalData.TelefonoUtente
				};

				ViewBag.Referral = externalData.CodiceReferral;

				return View(model);
			}

			// A signed-in user gets their stored profile, including the company fields that the
			// external data does not carry.
			if (utente != null)
			{
				var model = new ApplicationUserDto()
				{
					Nome = utente.Nome,
					Cognome = utente.Cognome,
					RagioneSociale = utente.RagioneSociale,
					PartitaIva = utente.PartitaIVA,
					SDI = utente.SDI,
					Azienda = utente.Azienda,
					CodiceFiscale = utente.CodiceFiscale,
					Indirizzo = utente.Indirizzo,
					Citta = utente.Città,
					CAP = utente.CAP,
					Provincia = utente.Provincia,
					Email = utente.Email,
					PhoneNumber = utente.PhoneNumber
				};

				return View(model);
			}

			return View(new ApplicationUserDto());
		}

		/// <summary>
		/// Turns the session cart into a persisted order. It resolves or creates the user by email,
		/// optionally adds a newsletter row, and builds the Ordine and its Dettaglio rows. A single
		/// SaveChanges at the end commits the user, newsletter, order and details together or not
		/// at all. Its session keys "Id" and "OrdineId" are what CreateCheckoutSession relies on.
		/// </summary>
		[HttpPost]
		public ActionResult FinalizeCart([System.Web.Http.FromBody] ApplicationUserDto dto)
		{
			var cart = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			if (cart.SelectedProducts.Count == 0)
			{
				TempData["Errore"] = "Il carrello è vuoto.";
				return RedirectToAction("GetCart");
			}

			if (!ModelState.IsValid)
			{
				TempData["Errore"] = "Errore durante la registrazione.";
				return RedirectToAction("GetCart");
			}

			// The customer is matched by the posted email alone, whether or not anyone is signed
			// in.
			var user = _context.Users.OfType<ApplicationUser>().FirstOrDefault(x => x.Email == dto.Email);

			if (user == null)
			{
				// The Id is assigned before the role is added because the IdentityUserRole needs
				// the UserId.
				user = new ApplicationUser();
				user.Id = Guid.NewGuid().ToString();
				user.UserName = dto.Email;
				user.Email = dto.Email;
				user.Roles.Add(new IdentityUserRole { UserId = user.Id, RoleId = RolesConstants.UserId.ToString() });
				_context.Users.Add(user);
			}

			// A registered customer's data change only when that customer is signed in.
			if (_context.Entry(user).State == System.Data.Entity.EntityState.Added || user.UserName == User.Identity.Name)
			{
				user.Nome = dto?.Nome;
				user.Cognome = dto?.Cognome;
				user.Indirizzo = dto.Indirizzo;
				user.CAP = dto.CAP;
				user.Città = dto.Citta;
				user.Provincia = dto.Provincia;
				user.CodiceFiscale = dto?.CodiceFiscale;
				user.PhoneNumber = dto.PhoneNumber;
				user.PartitaIVA = dto?.PartitaIva;
				user.SDI = dto?.SDI;
				user.RagioneSociale = dto?.RagioneSociale;
				user.Azienda = dto.Azienda;
			}

			// Set for both new and existing users. CreateOrGetStripeCustomer and
			// GetCustomerMetadata read this key to find the user.
			Session.SetString("Id", user.Id);

			if (dto.Newsletter)
			{
				var newsletter = new Newsletter
				{
					Id = Guid.NewGuid(),
					Email = dto.Email,
					DataIscrizione = DateTime.Now
				};

				_context.Newsletter.Add(newsletter);
			}


			// The same cached external data that prefilled the form decides whether the order
			// counts as coming from a partner.
			ExternalDataDto externalData = null;
			string externalKey = Session["ExternalKey"] as string;

			if (!string.IsNullOrEmpty(externalKey))
			{
				externalData = MemoryCache.Default.Get(externalKey) as ExternalDataDto;
			}

			// TotaleRate is the largest SelectedDates count across items, capped at 12, or 1 when
			// no item has dates. Counts 3 and 18 give 12; counts 0 and 5 give 5.
			var ordine = new Ordine
			{
				Id = Guid.NewGuid(),
				DataOrdine = DateTime.Now,
				Quantita = cart.Quantita,
				Totale = cart.Totale,
				ApplicationUserId = user.Id,
				DaPartner = externalData != null && !externalData.CodiceReferral.IsNullOrWhiteSpace(),
				ReferralCode = externalData?.CodiceReferral,
				TotaleRate = cart.SelectedProducts.Any(x => x.SelectedDates.Count > 0)
					? cart.SelectedProducts.Max(x => x.SelectedDates.Count) >= 12 ? 12 : cart.SelectedProducts.Max(x => x.SelectedDates.Count) 
					: 1
			};

			// The order id goes into the session so CreateCheckoutSession can put it into the
			// Stripe metadata. The webhook and PaymentSuccess later find the order through that
			// metadata.
			_context.Ordine.Add(ordine);
			Session.SetString("OrdineId", ordine.Id.ToString());

			foreach (var prodotto in cart.SelectedProducts)
			{
				// Prezzo here is the line total, unit price times quantity, so 2 × 15 is stored as
				// 30. An unparseable Colore string becomes default(Colore). A non-blank
				// MessaggioBiglietto from the form overrides every item's own message. Each
				// selected date becomes one DateAbbonamento row.
				var dettagli = new Dettaglio
				{
					Id = Guid.NewGuid(),
					ProdottoId = prodotto.ProdottoId,
					Abbonamento = prodotto.AbbonamentoId != null,
					AbbonamentoId = prodotto.AbbonamentoId,
					Quantita = prodotto.Quantita,
					Prezzo = prodotto.Prezzo * prodotto.Quantita,
					OrdineId = ordine.Id,
					CognomeDestinatario = prodotto.CognomeDestinatario,
					NomeDestinatario = prodotto.NomeDestinatario,
					Colore = Enum.TryParse<Colore>(prodotto.Colore, out var colore) ? colore : default(Colore),
					Indirizzo = prodotto.Indirizzo,
					Messaggio = !dto.MessaggioBiglietto.IsNullOrWhiteSpace() ? dto.MessaggioBiglietto : prodotto.Messaggio,
					NotaFiori = prodotto.NotaFiori,
					NotaConsegna = prodotto.NotaConsegna,
					Giorno = prodotto.SelectedWeekday,
					DataNascita = prodotto.DataNascita,
					DataMorte = prodotto.DataMorte,
					DateAbbonamento = prodotto.SelectedDates.Select(x => new DateAbbonamento
					{
						Id = Guid.NewGuid(),
						Data = x.Data,
					}).ToList(),
				};

				ordine.Dettaglio.Add(dettagli);
			}

			// The details are already in ordine.Dettaglio. They are also added to the set
			// explicitly before saving.
			_context.Dettaglio.AddRange(ordine.Dettaglio);

			// Nothing is written to the database before this point, so a failure here leaves no
			// partial order.
			_context.SaveChanges();

			return Json(new
			{
				succeded = true
			});
		}

		/// <summary>
		/// Same per-item enrichment as GetCart, returned as JSON with the items and their
		/// recomputed total. AllowGet is needed because MVC refuses JSON responses to GET requests
		/// by default.
		/// </summary>
		public ActionResult GetCartItems()
		{
			var cart = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			foreach (var item in cart.SelectedProducts)
			{
				if (item.AbbonamentoId != null)
				{
					var info = _context.Prodotto.Where(x => x.Id == item.AbbonamentoId.Value)
						.Select(x => new
						{
							Nome = x.Nome,
							Immagine = x.Immagine,
						}).FirstOrDefault();

					item.Immagine = info?.Immagine;
					item.NomeProdotto = info?.Nome;
					item.NomeDettaglioProdotto = _context.Prodotto.FirstOrDefault(x => x.Id == item.ProdottoId)?.Nome;
				}
				else
				{
					var info = _context.Prodotto.Where(x => x.Id == item.ProdottoId)
						.Select(x => new
						{
							Nome = x.Nome,
							Immagine = x.Immagine,
						}).FirstOrDefault();

					item.Immagine = info?.Immagine;
					item.NomeProdotto = info?.Nome;
				}
			}

			return Json(new
			{
				prodotti = cart.SelectedProducts,
				totale = cart.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo))
			}, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Removes one cart entry. isFormSubmit chooses between a redirect to the cart page and a
		/// JSON reply, both on success and on error.
		/// </summary>
		[HttpPost]
		public ActionResult RemoveItem(Guid id, [System.Web.Http.FromBody] bool isFormSubmit = false)
		{
			try
			{
				var carrello = HttpContext.Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

				// Only the first entry with this ProdottoId is removed. An id that matches nothing
				// still returns success without changing the cart.
				var prodotto = carrello.SelectedProducts?.FirstOrDefault(p => p.ProdottoId == id);

				if (prodotto != null)
				{
					carrello.SelectedProducts.Remove(prodotto);
					carrello.Totale = carrello.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo));
					carrello.Quantita = carrello.SelectedProducts.Sum(x => x.Quantita);
					HttpContext.Session.SetObjectAsJson("Cart", carrello);
				}

				if (isFormSubmit)
					return RedirectToAction("GetCart");

				return Json(new
				{
					succeded = true
				});
			}
			catch (Exception ex)
			{
				// A form post gets the error through TempData and a redirect. An AJAX caller gets
				// succeeded false with the exception message.
				if (isFormSubmit)
				{
					TempData["Errore"] = "Errore durante la rimozione del prodotto.";
					return RedirectToAction("GetCart");
				}

				return Json(new
				{
					succeded = false,
					error = ex.Message
				});
			}
		}

		/// <summary>
		/// Lowers the quantity of the first entry with this ProdottoId by one. An unknown id sets
		/// an error in TempData; both paths redirect to GetCart.
		/// </summary>
		public ActionResult Less(Guid id)
		{
			var carrello = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			var prodotto = carrello.SelectedProducts.FirstOrDefault(x => x.ProdottoId == id);

			if (prodotto != null)
			{
				// An entry that drops to 0 is removed, so a quantity of 1 becomes no entry at all
				// rather than a zero line.
				prodotto.Quantita -= 1;
				if (prodotto.Quantita <= 0)
				{
					carrello.SelectedProducts.Remove(prodotto);
				}
				carrello.Quantita = carrello.SelectedProducts.Sum(x => x.Quantita);
				carrello.Totale = carrello.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo));
				Session.SetObjectAsJson("Cart", carrello);
				return RedirectToAction("GetCart");
			}

			TempData["Errore"] = "Errore durante la modifica del prodotto.";
			return RedirectToAction("GetCart");
		}

		/// <summary>
		/// Raises the quantity of the first matching entry by one and recomputes the totals. It has
		/// the same error path as Less.
		/// </summary>
		public ActionResult More(Guid id)
		{
			var carrello = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();

			var prodotto = carrello.SelectedProducts.FirstOrDefault(x => x.ProdottoId == id);

			if (prodotto != null)
			{
				prodotto.Quantita += 1;
				carrello.Quantita = carrello.SelectedProducts.Sum(x => x.Quantita);
				carrello.Totale = carrello.SelectedProducts.Sum(x => (x.Quantita * x.Prezzo));
				Session.SetObjectAsJson("Cart", carrello);
				return RedirectToAction("GetCart");
			}

			TempData["Errore"] = "Errore durante la modifica del prodotto.";
			return RedirectToAction("GetCart");
		}

		/// <summary>
		/// Creates the Stripe Checkout session and returns its URL as JSON for the client to
		/// redirect to. hasRatealeProducts comes from the caller and alone chooses subscription
		/// mode over a single payment.
		/// </summary>
		[HttpPost]
		public ActionResult CreateCheckoutSession(bool hasRatealeProducts = false)
		{
			var cart = Session.GetObjectFromJson<OrdineDto>("Cart") ?? new OrdineDto();
			// Without a preceding FinalizeCart this is empty, and the order id in the Stripe
			// metadata is then an empty string.
			var ordineId = Session.GetString("OrdineId") ?? string.Empty;

			if (cart.SelectedProducts.Count == 0)
			{
				return new HttpStatusCodeResult(400, "Il carrello è vuoto.");
			}


			var total = cart.Totale;
			// Max throws on an empty list; the empty-cart check above prevents that. The
			// instalment count is not capped here; CreateRatealeCheckoutSession caps it at 12.
			var rate = cart.SelectedProducts.Max(x => x.SelectedDates.Count);

			// Needs the session "Id" from FinalizeCart to find the user whose Stripe customer is
			// reused or created.
			var customerId = CreateOrGetStripeCustomer();
			var productDescription = CreateProductDescription(cart.SelectedProducts);

			SessionCreateOptions session;

			if (hasRatealeProducts)
			{
				session = CreateRatealeCheckoutSession(customerId, total, productDescription, ordineId, rate);
			}
			else
			{
				session = CreateUnicoCheckoutSession(customerId, total, productDescription, ordineId);
			}

			var service = new SessionService();
			// This call goes to the Stripe API. Its failures are not caught here.
			var stripeSession = service.Create(session);

			return Json(new { url = stripeSession.Url });
		}

		/// <summary>
		/// Builds a monthly subscription that charges total divided by the instalment count. Stripe
		/// would keep billing indefinitely; HandleRatePaymentSucceeded cancels it once RataCorrente
		/// reaches TotaleRate. The order id is repeated in the product, session and subscription
		/// metadata. SuccessUrl uses doubled braces so the URL contains the literal
		/// {CHECKOUT_SESSION_ID}, which Stripe replaces with the session id when redirecting to
		/// PaymentSuccess.
		/// </summary>
		private SessionCreateOptions CreateRatealeCheckoutSession(string customerId, decimal total, string description, string ordineId, int rate)
		{
			// Caps the number of monthly charges at 12, the same cap FinalizeCart applies to
			// TotaleRate.
			int finalRate = rate >= 12 ? 12 : rate;
			// Example: a total of 100 over 3 instalments gives 33.333… per month, sent as 3333
			// cents.
			decimal ratePerMonth = total / finalRate;

			return new SessionCreateOptions
			{
				Customer = customerId,
				PaymentMethodTypes = new List<string> { "card" },
				LineItems = new List<SessionLineItemOptions>
				{
					new SessionLineItemOptions
					{
						// Stripe amounts are integer cents. Convert.ToInt64 rounds the decimal to
						// the nearest whole number, with ties going to the even value.
						PriceData = new SessionLineItemPriceDataOptions
						{
							UnitAmount = Convert.ToInt64(ratePerMonth * 100), 
							Currency = "eur",
							ProductData = new SessionLineItemPriceDataProductDataOptions
							{
								Name = $"Quanovex ({finalRate} rate)",
								Description = $"{description}\nPagamento rateale: {ratePerMonth:C} al mese per {finalRate} mesi",
								Metadata = new Dictionary<string, string>
								{
									{ "CF", GetCustomerMetadata("CF") },
									{ "P_IVA", GetCustomerMetadata("P_IVA") },
									{ "OrdineId", ordineId },
									{ "TotalAmount", total.ToString() },
									{ "PaymentType", "rateale" }
								}
							},
							Recurring = new SessionLineItemPriceDataRecurringOptions
							{
								Interval = "month",
								IntervalCount = 1,
							}
						},
						Quantity = 1,
					},
				},
				Mode = "subscription",
				SuccessUrl = $"{Request.Url.Scheme}://{Request.Url.Authority}/Cart/PaymentSuccess?sessionId={{CHECKOUT_SESSION_ID}}",
				CancelUrl = Url.Action("PaymentCancel", "Cart", null, Request.Url.Scheme),
				Metadata = new Dictionary<string, string>
				{
					{ "OrdineId", ordineId },
					{ "PaymentType", "rateale" }
				},
				SubscriptionData = new SessionSubscriptionDataOptions
				{
					Metadata = new Dictionary<string, string>
					{
						{ "CF", GetCustomerMetadata("CF") },
						{ "P_IVA", GetCustomerMetadata("P_IVA") },
						{ "OrdineId", ordineId },
						{ "TotalAmount", total.ToString() },
						{ "MaxRates", finalRate.ToString() }
					}
				}
			};
		}

		/// <summary>
		/// Builds a single-payment session for the full cart total, allowing card, PayPal and SEPA
		/// debit. The order id goes into both the session metadata and the PaymentIntent metadata,
		/// which HandlePaymentCompleted reads.
		/// </summary>
		private SessionCreateOptions CreateUnicoCheckoutSession(string customerId, decimal total, string description, string ordineId)
		{
			return new SessionCreateOptions
			{
				Customer = customerId,
				PaymentMethodTypes = new List<string> { "card", "paypal", "sepa_debit" },
				LineItems = new List<SessionLineItemOptions>
				{
					new SessionLineItemOptions
					{
						// The total in cents, so 25.50 becomes 2550.
						PriceData = new SessionLineItemPriceDataOptions
						{
							UnitAmount = Convert.ToInt64(total * 100),
							Currency = "eur",
							ProductData = new SessionLineItemPriceDataProductDataOptions
							{
								Name = "Acquisto Quanovex",
								Description = description,
								Metadata = new Dictionary<string, string>
								{
									{ "CF", GetCustomerMetadata("CF") },
									{ "P_IVA", GetCustomerMetadata("P_IVA") },
									{ "OrdineId", ordineId },
									{ "PaymentType", "unico" }
								}
							},
						},
						Quantity = 1,
					},
				},
				Mode = "payment",
				SuccessUrl = $"{Request.Url.Scheme}://{Request.Url.Authority}/Cart/PaymentSuccess?sessionId={{CHECKOUT_SESSION_ID}}",
				CancelUrl = Url.Action("PaymentCancel", "Cart", null, Request.Url.Scheme),
				Metadata = new Dictionary<string, string>
				{
					{ "OrdineId", ordineId },
					{ "PaymentType", "unico" }
				},
				PaymentIntentData = new SessionPaymentIntentDataOptions
				{
					Metadata = new Dictionary<string, string>
					{
						{ "CF", GetCustomerMetadata("CF") },
						{ "P_IVA", GetCustomerMetadata("P_IVA") },
						{ "SDI", GetCustomerMetadata("SDI") },
						{ "OrdineId", ordineId }
					}
				}
			};
		}

		/// <summary>
		/// Builds the multi-line text shown as the Stripe product description, one bullet line per
		/// cart entry with its name and quantity. It also overwrites NomeProdotto on the passed
		/// items.
		/// </summary>
		private string CreateProductDescription(List<DettaglioDto> selectedProducts)
		{
			if (selectedProducts == null || selectedProducts.Count == 0)
			{
				return "Nessun prodotto selezionato";
			}

			var builder = new StringBuilder("Prodotti acquistati:\n");
			// Loads the whole Prodotto table once and matches names in memory instead of querying
			// once per item.
			var prodotti = _context.Prodotto.ToList();

			foreach (var product in selectedProducts)
			{
				if (product.AbbonamentoId != null)
				{
					product.NomeProdotto = prodotti.FirstOrDefault(x => x.Id == product.AbbonamentoId.Value)?.Nome;
				}
				else
				{
					product.NomeProdotto = prodotti.FirstOrDefault(x => x.Id == product.ProdottoId)?.Nome;
				}

				// Subscription entries are named after the AbbonamentoId product, others after
				// ProdottoId. No match gives an empty name in the line.
				builder.AppendLine($"• {product.NomeProdotto} (Qtà: {product.Quantita})");
			}

			return builder.ToString();
		}
		/// <summary>
		/// Finds the Stripe customer for the user in the session "Id", or creates one. The search
		/// key is email plus CF metadata when CodiceFiscale is set, else email plus P_IVA when
		/// PartitaIVA is set, else email alone. The first match is reused. A new customer gets the
		/// profile address with country IT and CF, P_IVA and SDI metadata.
		/// </summary>
		private string CreateOrGetStripeCustomer()
		{
			var utenteId = Session.GetString("Id");
			var utente = _context.Users.OfType<ApplicationUser>().FirstOrDefault(x => x.Id == utenteId);
			var service = new CustomerService();

			// Values go between single quotes in Stripe's customer search syntax, which is why
			// each one is escaped first.
			string query = utente?.CodiceFiscale != null ? $"email:'{EscapeSearchValue(utente?.Email)}' AND metadata['CF']:'{EscapeSearchValue(utente?.CodiceFiscale)}'"
				: utente?.PartitaIVA != null ? $"email:'{EscapeSearchValue(utente?.Email)}' AND metadata['P_IVA']:'{EscapeSearchValue(utente?.PartitaIVA)}'" : $"email:'{EscapeSearchValue(utente?.Email)}'";

			var searchOptions = new CustomerSearchOptions
			{
				Query = query
			};

			// Stripe's search results may trail recent writes, so a customer created moments
			// earlier might not be found yet.
			var existingCustomers = service.Search(searchOptions);

			if (existingCustomers.Any())
			{
				return existingCustomers.First().Id;
			}

			var customerOptions = new CustomerCreateOptions
			{
				Email = utente?.Email,
				Name = utente?.Nome + " " + utente?.Cognome,
				Address = new AddressOptions
				{
					City = utente?.Città,
					Country = "IT",
					Line1 = utente?.Indirizzo,
					PostalCode = utente?.CAP,
					State = utente?.Provincia,
				},
				Phone = utente?.PhoneNumber,
				Metadata = new Dictionary<string, string>
				{
					{ "CF", utente?.CodiceFiscale },
					{ "P_IVA", utente?.PartitaIVA },
					{ "SDI", utente?.SDI }
				}
			};

			var customer = service.Create(customerOptions);
			return customer.Id;
		}

		/// <summary>
		/// Backslash-escapes single quotes so a value cannot end the quoted search term early: ab'c
		/// becomes ab\'c. Null stays null.
		/// </summary>
		private static string EscapeSearchValue(string value)
		{
			return value?.Replace("'", "\\'");
		}

		/// <summary>
		/// Reloads the user from the session "Id" on every call, so each metadata entry built above
		/// costs one query. No user yields null; an unknown key yields an empty string.
		/// </summary>
		private string GetCustomerMetadata(string key)
		{
			var utenteId = Session.GetString("Id");
			var utente = _context.Users.OfType<ApplicationUser>().FirstOrDefault(x => x.Id == utenteId);
			switch (key)
			{
				case "CF":
					return utente?.CodiceFiscale;
				case "P_IVA":
					return utente?.PartitaIVA;
				case "SDI":
					return utente?.SDI;
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Landing page after Stripe checkout. The session is fetched from Stripe by the id in the
		/// query string, and only a PaymentStatus of "paid" marks the order.
		/// </summary>
		public ActionResult PaymentSuccess(string sessionId)
		{
			var service = new SessionService();
			var session = service.Get(sessionId);

			if (session.PaymentStatus == "paid")
			{
				var ordineIdString = session.Metadata["OrdineId"];

				if (!string.IsNullOrEmpty(ordineIdString) && Guid.TryParse(ordineIdString, out var ordineGuid))
				{
					var ordine = _context.Ordine.FirstOrDefault(o => o.Id == ordineGuid);

					if (ordine != null)
					{
						ordine.Pagato = true;
						// Subscription mode means an instalment plan. The subscription id is
						// stored so HandleRatePaymentSucceeded can cancel it later, and the count
						// starts at 1 for the instalment just paid.
						ordine.PagamentoRateale = session.Mode == "subscription";

						if (session.Mode == "subscription")
						{
							ordine.StripeSubscriptionId = session.SubscriptionId;
							ordine.RataCorrente = 1;
						}

						_context.SaveChanges();

						// The cart keys are cleared only after a successful save. ExternalKey
						// stays so its redirect target can still be read below.
						Session.Remove("Id");
						Session.Remove("OrdineId");
						Session.Remove("Cart");

						TempData["Successo"] = "Pagamento effettuato con successo! Grazie per il tuo ordine.";

						ExternalDataDto externalData = null;
						string externalKey = Session["ExternalKey"] as string;

						if (!string.IsNullOrEmpty(externalKey))
						{
							externalData = MemoryCache.Default.Get(externalKey) as ExternalDataDto;
						}

						// TempData carries the partner's return address to the result view when
						// the cached data has one.
						if (externalData?.RedirectUrl != null)
						{
							TempData["ReturnUrl"] = externalData.RedirectUrl;
						}
						return View("PaymentResult");
					}
					else
					{
						TempData["Errore"] = "Errore: Ordine non trovato.";
					}
				}
				else
				{
					TempData["Errore"] = "Errore: ID ordine non valido.";
				}
			}
			else
			{
				TempData["Errore"] = "Errore: Il pagamento non è stato completato.";
			}

			return View("PaymentResult");
		}

		/// <summary>
		/// ViewBag is enough here because the view is rendered directly, with no redirect in
		/// between.
		/// </summary>
		public ActionResult PaymentCancel()
		{
			ViewBag.Errore = "Pagamento annullato.";
			return View("PaymentResult");
		}

		/// <summary>
		/// Webhook handler for a completed single payment. It reads OrdineId from the PaymentIntent
		/// metadata when that object is populated, otherwise from the session metadata;
		/// CreateUnicoCheckoutSession puts it in both. It marks the order paid, then emails the
		/// recap, plus the partner notice for DaPartner orders.
		/// </summary>
		private async Task HandlePaymentCompleted(Session session)
		{
			var ordineIdString = session?.PaymentIntent != null ? session.PaymentIntent.Metadata["OrdineId"] : session?.Metadata["OrdineId"];

			if (Guid.TryParse(ordineIdString, out var ordineId))
			{
				var ordine = await _context.Ordine.FindAsync(ordineId);
				if (ordine != null)
				{
					ordine.Pagato = true;
					ordine.PagamentoRateale = false;
					await _context.SaveChangesAsync();
					// These two senders catch no exceptions. A mail failure reaches StripeWebhook
					// as a 500 after the order is already saved.
					SendRecapEmail(ordine.Id);
					if (ordine.DaPartner) SendPartnerEmail(ordine.Id);
				}
			}
		}

		/// <summary>
		/// Webhook handler for the first paid instalment of a subscription checkout. It sets the
		/// same fields as PaymentSuccess and sends the same emails as HandlePaymentCompleted.
		/// </summary>
		private async Task HandleFirstRateCompleted(Session session)
		{
			var ordineIdString = session.Metadata["OrdineId"];

			if (Guid.TryParse(ordineIdString, out var ordineId))
			{
				var ordine = await _context.Ordine.FindAsync(ordineId);
				if (ordine != null)
				{
					ordine.Pagato = true;
					ordine.PagamentoRateale = true;
					ordine.StripeSubscriptionId = session.SubscriptionId;
					ordine.RataCorrente = 1;
					await _context.SaveChangesAsync();
					SendRecapEmail(ordine.Id);
					if (ordine.DaPartner) SendPartnerEmail(ordine.Id);
				}
			}
		}

		/// <summary>
		/// Counts each paid subscription invoice. The order is read from the invoice's OrdineId
		/// metadata and only matches if it has PagamentoRateale set. Example with TotaleRate 3:
		/// checkout completion sets RataCorrente to 1, the next invoice raises it to 2 and sends a
		/// confirmation, and the one after raises it to 3, cancels the subscription and sends the
		/// completion email.
		/// </summary>
		private async Task HandleRatePaymentSucceeded(Invoice invoice)
		{
			string ordineIdString = null;

			if (invoice.Metadata != null && invoice.Metadata.ContainsKey("OrdineId"))
			{
				ordineIdString = invoice.Metadata["OrdineId"];
			}
			if (!string.IsNullOrEmpty(ordineIdString) && Guid.TryParse(ordineIdString, out var ordineGuid))
			{
				var ordine = await _context.Ordine
					.FirstOrDefaultAsync(o => o.Id == ordineGuid && o.PagamentoRateale);

				if (ordine != null)
				{
					// The count is saved before the Stripe call below, so a failed cancellation
					// still leaves the instalment recorded.
					ordine.RataCorrente++;
					await _context.SaveChangesAsync();

					if (ordine.RataCorrente >= ordine.TotaleRate)
					{
						var subscriptionService = new SubscriptionService();
						// Cancels with no final invoice and no proration, so no further charge
						// follows the last instalment.
						await subscriptionService.CancelAsync(ordine.StripeSubscriptionId, new SubscriptionCancelOptions
						{
							InvoiceNow = false,
							Prorate = false
						});

						ordine.CompletamentePagato = true;
						await _context.SaveChangesAsync();

						SendPaymentCompletedEmail(ordine.Id);
					}
					else
					{
						SendRateConfirmationEmail(ordine.Id, ordine.RataCorrente);
					}
				}
			}
		}

		/// <summary>
		/// Only notifies the customer of a failed instalment. No order field changes.
		/// </summary>
		private async Task HandleRatePaymentFailed(Invoice invoice)
		{
			string ordineIdString = null;

			if (invoice.Metadata != null && invoice.Metadata.ContainsKey("OrdineId"))
			{
				ordineIdString = invoice.Metadata["OrdineId"];
			}
			if (!string.IsNullOrEmpty(ordineIdString) && Guid.TryParse(ordineIdString, out var ordineGuid))
			{
				var ordine = await _context.Ordine
					.FirstOrDefaultAsync(o => o.Id == ordineGuid && o.PagamentoRateale);

				if (ordine != null)
				{
					// The failed instalment is the one after the last counted, so with
					// RataCorrente 2 the email reports instalment 3.
					SendPaymentFailedEmail(ordine.Id, ordine.RataCorrente + 1);
				}
			}
		}

		/// <summary>
		/// Emails the customer once every instalment is paid. Every exception is swallowed, so a
		/// mail failure never changes the webhook response.
		/// </summary>
		private void SendPaymentCompletedEmail(Guid ordineId)
		{
			try
			{
				string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
				string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

				// ApplicationUser is included because the greeting and recipient read the
				// customer's name and email.
				var ordine = _context.Ordine
					.Include("ApplicationUser")
					.FirstOrDefault(x => x.Id == ordineId);

				if (ordine == null) return;

				// Host, sender and password come from AppSettings, with port 587 and SSL enabled
				// for the connection.
				SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"])
				{
					Port = 587,
					Credentials = new NetworkCredential(senderEmail, senderPassword),
					EnableSsl = true,
				};

				string logoUrl = "https://www.quanovex.example/Content/img/logo.png";
				string dataOggi = DateTime.Now.ToString("dd/MM/yyyy");

				string body = $@"
        <!DOCTYPE html>
        <html>
        <head>
            <meta charset='utf-8'>
            <title>Pagamento Completato</title>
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
                .success-box {{
                    background-color: #d4edda;
                    border: 1px solid #c3e6cb;
                    border-radius: 5px;
                    padding: 15px;
                    margin: 20px 0;
                    text-align: center;
                    color: #155724;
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
                    <h1>🎉 Pagamento Completato!</h1>
                </div>
                <div class='content'>
                    <p>Gentile <strong>{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}</strong>,</p>
                    
                    <div class='success-box'>
                        <h2>Congratulazioni!</h2>
                        <p>Hai completato con successo tutti i {ordine.TotaleRate} pagamenti rateali per il tuo ordine.</p>
                        <p><strong>Importo totale pagato: {ordine.Totale:C}</strong></p>
                    </div>
                    
                    <p>Il tuo abbonamento è ora completamente saldato. Continueremo a fornirti i nostri servizi come concordato.</p>
                    
                    <p>Grazie per la tua fiducia e fedeltà!</p>
                    
                    <p>Cordiali saluti,<br>Il Team QuanoVex</p>
                </div>
                <div class='footer'>
                    <p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
                    <p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
                </div>
            </div>
        </body>
        </html>";

				// The sender display name is fixed, and the subject repeats the instalment count.
				MailMessage mail = new MailMessage
				{
					From = new MailAddress(senderEmail, "QuanoVex"),
					Subject = $"🎉 Pagamento Completato - Tutti i {ordine.TotaleRate} pagamenti rateali effettuati!",
					IsBodyHtml = true,
					Body = body,
				};

				// The recipient is the order's customer, shown with their full name.
				mail.To.Add(new MailAddress(ordine.ApplicationUser.Email, $"{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}"));

				// Both the SMTP client and the message are disposed after the send, including when
				// it throws.
				using (smtp)
				using (mail)
					smtp.Send(mail);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Emails the customer after a non-final instalment, with a progress bar. Exceptions are
		/// swallowed as in SendPaymentCompletedEmail.
		/// </summary>
		private void SendRateConfirmationEmail(Guid ordineId, int rataCorrente)
		{
			try
			{
				string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
				string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

				var ordine = _context.Ordine
					.Include("ApplicationUser")
					.FirstOrDefault(x => x.Id == ordineId);

				if (ordine == null) return;

				SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"])
				{
					Port = 587,
					Credentials = new NetworkCredential(senderEmail, senderPassword),
					EnableSsl = true,
				};

				string logoUrl = "https://www.quanovex.example/Content/img/logo.png";
				string dataOggi = DateTime.Now.ToString("dd/MM/yyyy");
				// Example: Totale 100 over TotaleRate 3 gives 33.333…, which the :C format shows
				// rounded in the current culture's currency.
				decimal importoRata = ordine.Totale / ordine.TotaleRate;

				// The bar width uses integer division, so instalment 1 of 3 gives 33%. The text
				// below uses decimal division and shows 33.3. The next-charge line, one month from
				// today, appears only while instalments remain.
				string body = $@"
        <!DOCTYPE html>
        <html>
        <head>
            <meta charset='utf-8'>
            <title>Pagamento Rata Confermato</title>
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
                .payment-box {{
                    background-color: #e7f3ff;
                    border: 1px solid #b3d9ff;
                    border-radius: 5px;
                    padding: 15px;
                    margin: 20px 0;
                    text-align: center;
                }}
                .progress-bar {{
                    background-color: #e0e0e0;
                    border-radius: 10px;
                    padding: 3px;
                    margin: 15px 0;
                }}
                .progress-fill {{
                    background-color: #38679D;
                    height: 20px;
                    border-radius: 7px;
                    width: {(rataCorrente * 100 / ordine.TotaleRate)}%;
                    transition: width 0.3s ease;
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
                    <h1>✅ Pagamento Rata Confermato</h1>
                </div>
                <div class='content'>
                    <p>Gentile <strong>{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}</strong>,</p>
                    
                    <div class='payment-box'>
                        <h3>Rata {rataCorrente}/{ordine.TotaleRate} pagata con successo!</h3>
                        <p><strong>Importo rata: {importoRata:C}</strong></p>
                        <p>Data pagamento: {dataOggi}</p>
                    </div>
                    
                    <h4>Progresso pagamenti:</h4>
                    <div class='progress-bar'>
                        <div class='progress-fill'></div>
                    </div>
                    <p style='text-align: center;'>{rataCorrente} di {ordine.TotaleRate} rate completate ({(rataCorrente * 100m / ordine.TotaleRate):F1}%)</p>
                    
                    <p>Ti rimangono <strong>{ordine.TotaleRate - rataCorrente} rate</strong> per completare il pagamento.</p>
                    {(rataCorrente < ordine.TotaleRate ? $"<p>La prossima rata verrà addebitata automaticamente il {DateTime.Now.AddMonths(1):dd/MM/yyyy}.</p>" : "")}
                    
                    <p>Grazie per la tua puntualità nei pagamenti!</p>
                    
                    <p>Cordiali saluti,<br>Il Team QuanoVex</p>
                </div>
                <div class='footer'>
                    <p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
                    <p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
                </div>
            </div>
        </body>
        </html>";

				// The subject shows progress as current/total, for example 2/3.
				MailMessage mail = new MailMessage
				{
					From = new MailAddress(senderEmail, "QuanoVex"),
					Subject = $"✅ Rata {rataCorrente}/{ordine.TotaleRate} pagata con successo",
					IsBodyHtml = true,
					Body = body,
				};

				mail.To.Add(new MailAddress(ordine.ApplicationUser.Email, $"{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}"));

				using (smtp)
				using (mail)
					smtp.Send(mail);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Emails the customer about a failed instalment, reporting the number passed in by the
		/// caller. The amount is computed like the confirmation email's, and exceptions are
		/// swallowed.
		/// </summary>
		private void SendPaymentFailedEmail(Guid ordineId, int rataFallita)
		{
			try
			{
				string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
				string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

				var ordine = _context.Ordine
					.Include("ApplicationUser")
					.FirstOrDefault(x => x.Id == ordineId);

				if (ordine == null) return;

				SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"])
				{
					Port = 587,
					Credentials = new NetworkCredential(senderEmail, senderPassword),
					EnableSsl = true,
				};

				string logoUrl = "https://www.quanovex.example/Content/img/logo.png";
				string dataOggi = DateTime.Now.ToString("dd/MM/yyyy");
				// The amount shown is the nominal share Totale/TotaleRate, not the amount on the
				// failed invoice.
				decimal importoRata = ordine.Totale / ordine.TotaleRate;

				string body = $@"
        <!DOCTYPE html>
        <html>
        <head>
            <meta charset='utf-8'>
            <title>Problema con il Pagamento</title>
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
                .warning-box {{
                    background-color: #fff3cd;
                    border: 1px solid #ffeaa7;
                    border-radius: 5px;
                    padding: 15px;
                    margin: 20px 0;
                    text-align: center;
                    color: #856404;
                }}
                .action-box {{
                    background-color: #f8f9fa;
                    border: 1px solid #dee2e6;
                    border-radius: 5px;
                    padding: 15px;
                    margin: 20px 0;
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
                    <h1>⚠️ Problema con il Pagamento</h1>
                </div>
                <div class='content'>
                    <p>Gentile <strong>{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}</strong>,</p>
                    
                    <div class='warning-box'>
                        <h3>Il pagamento della rata {rataFallita}/{ordine.TotaleRate} non è andato a buon fine</h3>
                        <p><strong>Importo: {importoRata:C}</strong></p>
                        <p>Data tentativo: {dataOggi}</p>
                    </div>
                    
                    <p>Non siamo riusciti a elaborare il pagamento della tua rata mensile. Questo può accadere per diversi motivi:</p>
                    
                    <ul>
                        <li>Fondi insufficienti sulla carta</li>
                        <li>Carta scaduta o bloccata</li>
                        <li>Problemi temporanei del circuito bancario</li>
                    </ul>
                    
                    <div class='action-box'>
                        <h4>Cosa fare ora:</h4>
                        <p><strong>Non preoccuparti!</strong> Stripe riproverà automaticamente il pagamento nei prossimi giorni.</p>
                        <p>Se il problema persiste, ti consigliamo di:</p>
                        <ul>
                            <li>Verificare che la tua carta sia attiva e abbia fondi sufficienti</li>
                            <li>Contattare la tua banca per verificare eventuali blocchi</li>
                            <li>Contattarci per aggiornare il metodo di pagamento</li>
                        </ul>
                    </div>
                    
                    <p>Per qualsiasi dubbio o per aggiornare i tuoi dati di pagamento, non esitare a contattarci.</p>
                    
                    <p>Cordiali saluti,<br>Il Team QuanoVex</p>
                </div>
                <div class='footer'>
                    <p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
                    <p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
                </div>
            </div>
        </body>
        </html>";

				MailMessage mail = new MailMessage
				{
					From = new MailAddress(senderEmail, "QuanoVex"),
					Subject = $"⚠️ Problema con il pagamento della rata {rataFallita}/{ordine.TotaleRate}",
					IsBodyHtml = true,
					Body = body,
				};

				mail.To.Add(new MailAddress(ordine.ApplicationUser.Email, $"{ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}"));

				using (smtp)
				using (mail)
					smtp.Send(mail);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Stripe webhook endpoint. The event is built from the raw body and verified with the
		/// signature header and the WebhookKey setting, then sent to the matching handler. Any
		/// StripeException, including a bad signature, returns 400. Any other exception returns
		/// 500. Event types not handled here still return 200.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> StripeWebhook()
		{
			try
			{
				// Rewinds the request stream so the whole raw body is read even if something read
				// it earlier; the signature check needs the exact bytes.
				Request.InputStream.Position = 0;

				using (var reader = new StreamReader(Request.InputStream))
				{
					var json = await reader.ReadToEndAsync();

					// Allows up to 300 seconds between the event's signed timestamp and now. The
					// last argument makes an API version mismatch throw, which ends in 400.
					var stripeEvent = EventUtility.ConstructEvent(
						json,
						Request.Headers["Stripe-Signature"],
						ConfigurationManager.AppSettings["WebhookKey"],
						300,
						true);

					switch (stripeEvent.Type)
					{
						case "checkout.session.completed":
							var completedSession = stripeEvent.Data.Object as Session;

							// The checkout mode tells a single payment from the first instalment
							// of a subscription.
							if (completedSession.Mode == "payment") await HandlePaymentCompleted(completedSession);
							else if (completedSession.Mode == "subscription") await HandleFirstRateCompleted(completedSession);
							break;

						// A paid subscription invoice; HandleRatePaymentSucceeded ignores invoices
						// without a matching instalment order.
						case "invoice.payment_succeeded":
							var paidInvoice = stripeEvent.Data.Object as Invoice;

							await HandleRatePaymentSucceeded(paidInvoice);
							break;

						// A failed subscription invoice only triggers a notification email.
						case "invoice.payment_failed":
							var failedInvoice = stripeEvent.Data.Object as Invoice;

							await HandleRatePaymentFailed(failedInvoice);
							break;
					}
				}
			}
			catch (StripeException)
			{
				return new HttpStatusCodeResult(400);
			}
			catch (Exception)
			{
				return new HttpStatusCodeResult(500);
			}

			return new HttpStatusCodeResult(200);
		}

		/// <summary>
		/// Renders the shared result view directly; PaymentSuccess and PaymentCancel use the same
		/// view.
		/// </summary>
		public ActionResult PaymentResult()
		{
			return View();
		}

		#region Email Invio Ordini
		/// <summary>
		/// Sends an order summary to the sender's own address, not to the customer. It lists each
		/// detail's quantity and name, optional message, colour and notes, and recipient data. It
		/// has no try/catch, so failures propagate to the webhook handler that called it.
		/// </summary>
		private void SendRecapEmail(Guid ordineId)
		{
			string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
			string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

			SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"])
			{
				Port = 587,
				Credentials = new NetworkCredential(senderEmail, senderPassword),
				EnableSsl = true,
			};


			// The Dettaglio.Prodotto include lets each line read item.Prodotto.Nome without extra
			// queries.
			var ordine = _context.Ordine
				.Include("ApplicationUser")
				.Include("Dettaglio")
				.Include("Dettaglio.Prodotto")
				.FirstOrDefault(x => x.Id == ordineId);

			string logoUrl = "https://www.quanovex.example/Content/img/logo.png";
			string dataOggi = DateTime.Now.ToString("dd/MM/yyyy");

			string dettagliHtml = "";
			foreach (var item in ordine.Dettaglio)
			{
				// Subscription lines show the AbbonamentoId product's name, an arrow, then the
				// detail's own product name. Other lines show the product name only.
				string nomeProdottoDettagli = item.Abbonamento
					? _context.Prodotto.FirstOrDefault(x => x.Id == item.AbbonamentoId)?.Nome + " → " + item.Prodotto.Nome
					: item.Prodotto.Nome;

				dettagliHtml += $@"
					<div style='margin-bottom: 18px;'>
						<div style='font-size:16px;'><strong>{item.Quantita}x - {nomeProdottoDettagli}</strong></div>";
				if (!string.IsNullOrWhiteSpace(item.Messaggio)) dettagliHtml += "<div style='margin-left:10px;color:#666;'>• Messaggio: " + item.Messaggio + "</div>";
				// Colore.Nessuno means no colour, so that line is left out.
				if (item.Colore != Colore.Nessuno) dettagliHtml += $"<div style='margin-left:10px;color:#666;'>• Colore Fiori: {item.Colore}</div>";
				if (!string.IsNullOrWhiteSpace(item.NotaFiori)) dettagliHtml += "<div style='margin-left:10px;color:#666;'>• Nota Fiori: " + item.NotaFiori + "</div>";
				if (!string.IsNullOrWhiteSpace(item.NotaConsegna)) dettagliHtml += "<div style='margin-left:10px;color:#666;'>• Nota Consegna: " + item.NotaConsegna + "</div>";
				dettagliHtml += $@"
					<div style='margin-left:10px;color:#666;'>
						• Defunto: {item.NomeDestinatario} {item.CognomeDestinatario}<br>
						• Data Nascita: {(item.DataNascita?.ToString("dd/MM/yyyy") ?? "-")}; Data Morte: {(item.DataMorte?.ToString("dd/MM/yyyy") ?? "-")}<br>
						• Indirizzo: {item.Indirizzo}
					</div>
				</div>";
			}

			// The total is printed as the raw decimal followed by €, without currency formatting.
			string body = $@"
			<!DOCTYPE html>
			<html>
			<head>
				<meta charset='utf-8'>
				<title>Nuovo Ordine Ricevuto</title>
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
						background-color: #fff;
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
					.footer {{
						margin-top: 20px;
						padding-top: 20px;
						border-top: 1px solid #eeeeee;
						font-size: 12px;
						color: #777777;
						text-align: center;
					}}
					.totale {{
						font-size: 18px;
						font-weight: bold;
						color: #1a7f37;
						margin-top: 18px;
					}}
				</style>
			</head>
			<body>
				<div class='container'>
					<div class='header'>
						<img src='{logoUrl}' alt='QuanoVex Logo' class='logo'>
						<h1>Nuovo Ordine Ricevuto</h1>
					</div>
					<div class='content'>
						<p>Ricevuto un nuovo ordine in data {dataOggi}.</p>
						<p>
							<strong>Cliente:</strong> {ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}<br>
							<strong>Email:</strong> {ordine.ApplicationUser.Email}
						</p>
						<h3 style='margin-top:28px;'>Dettagli Ordine:</h3>
						{dettagliHtml}
						<div class='totale'>Totale ordine: {ordine.Totale} €</div>
					</div>
					<div class='footer'>
						<p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
						<p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
					</div>
				</div>
			</body>
			</html>";

			MailMessage mail = new MailMessage
			{
				From = new MailAddress(senderEmail, "QuanoVex"),
				Subject = "Nuovo Ordine Ricevuto",
				IsBodyHtml = true,
				Body = body,
			};

			// The notification goes to the configured sender address itself.
			mail.To.Add(senderEmail);

			using (smtp)
			using (mail)
				smtp.Send(mail);
		}

		/// <summary>
		/// Notifies the referral partner of a DaPartner order. Only details whose product Categoria
		/// is Lutto are listed, and no customer email is included. The recipient is the user linked
		/// to the Referral row with the order's ReferralCode.
		/// </summary>
		private void SendPartnerEmail(Guid ordineId)
		{
			string senderEmail = ConfigurationManager.AppSettings["EmailSender"];
			string senderPassword = ConfigurationManager.AppSettings["EmailPassword"];

			SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpArubaHost"])
			{
				Port = 587,
				Credentials = new NetworkCredential(senderEmail, senderPassword),
				EnableSsl = true,
			};

			var ordine = _context.Ordine
				.Include("ApplicationUser")
				.Include("Dettaglio")
				.Include("Dettaglio.Prodotto")
				.FirstOrDefault(x => x.Id == ordineId);

			string logoUrl = "https://www.quanovex.example/Content/img/logo.png";
			string dataOggi = DateTime.Now.ToString("dd/MM/yyyy");


			string dettagliHtml = "";
			decimal totaleOrdine = 0;

			// Details in other categories are left out of both the list and the total.
			var ordiniLutto = ordine.Dettaglio.Where(x => x.Prodotto.Categoria == Categoria.Lutto).ToList();

			foreach (var item in ordiniLutto)
			{
				string nomeProdottoDettagli = item.Abbonamento
					? _context.Prodotto.FirstOrDefault(x => x.Id == item.AbbonamentoId)?.Nome + " → " + item.Prodotto.Nome
					: item.Prodotto.Nome;

				dettagliHtml += $@"
					<div style='margin-bottom: 18px;'>
						<div style='font-size:16px;'><strong>{item.Quantita}x - {nomeProdottoDettagli}</strong></div>
					</div>";
				// Prezzo is already the line total, so lines of 30 and 20 give 50, whatever else
				// the order holds.
				totaleOrdine += item.Prezzo;
			}
			// The total printed here covers the listed lines only, not Ordine.Totale.
			string body = $@"
			<!DOCTYPE html>
			<html>
			<head>
				<meta charset='utf-8'>
				<title>Nuovo Ordine Ricevuto</title>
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
						background-color: #fff;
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
					.footer {{
						margin-top: 20px;
						padding-top: 20px;
						border-top: 1px solid #eeeeee;
						font-size: 12px;
						color: #777777;
						text-align: center;
					}}
					.totale {{
						font-size: 18px;
						font-weight: bold;
						color: #1a7f37;
						margin-top: 18px;
					}}
				</style>
			</head>
			<body>
				<div class='container'>
					<div class='header'>
						<img src='{logoUrl}' alt='QuanoVex Logo' class='logo'>
						<h1>Nuovo Ordine Ricevuto</h1>
					</div>
					<div class='content'>
						<p>Effettuato un nuovo ordine in data {dataOggi}.</p>
						<p>
							<strong>Cliente:</strong> {ordine.ApplicationUser.Nome} {ordine.ApplicationUser.Cognome}<br>
						</p>
						<h3 style='margin-top:28px;'>Dettagli Ordine:</h3>
						{dettagliHtml}
						<div class='totale'>Totale ordine: {totaleOrdine} €</div>
					</div>
					<div class='footer'>
						<p>Questa è un'email automatica, si prega di non rispondere direttamente a questo messaggio.</p>
						<p>&copy; {DateTime.Now.Year} - QuanoVex s.r.l. | Tutti i diritti riservati.</p>
					</div>
				</div>
			</body>
			</html>";

			MailMessage mail = new MailMessage
			{
				From = new MailAddress(senderEmail, "QuanoVex"),
				Subject = "Nuovo Ordine Cliente",
				IsBodyHtml = true,
				Body = body,
			};

			// Stripe's webhook carries no browser session: the partner is reached through the order's referral code.
			var partner = _context.Referral.FirstOrDefault(x => x.ReferralCode == ordine.ReferralCode)?.ApplicationUser;
			// A ReferralCode with no Referral row, or a Referral with no user, gives a null
			// address here.
			mail.To.Add(partner?.Email);

			using (smtp)
			using (mail)
				smtp.Send(mail);
		}
		#endregion
	}
}
