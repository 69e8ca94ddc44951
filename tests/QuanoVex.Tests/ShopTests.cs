/*
 * Drives the cart and the checkout. Lines go in as JSON through AddToCart, and the cart is read
 * back as JSON or as the rendered page. FinalizeCart stores the customer and the order, and
 * CreateCheckoutSession opens a session on the Stripe-compatible server at STRIPE_URL, which the
 * tests query and mark paid directly. Each Browser's session cookie is what ties a cart to its
 * later finalize and checkout calls. Line, Add, Customer, Finalize, Checkout and Stripe are shared
 * with WebhookTests.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuanoVex.Tests;

public class ShopTests
{
    /// <summary>
    /// Builds one AddToCart line. With consegne above zero it also sets a weekday and one selected
    /// date per delivery, each seven days after the previous one from a fixed start, and each
    /// tagged with the product id.
    /// </summary>
    public static object Line(string prodottoId, decimal prezzo, int quantita, int categoria, string abbonamentoId = null, int consegne = 0, string colore = "") => new
    {
        ProdottoId = prodottoId, AbbonamentoId = abbonamentoId, Prezzo = prezzo, Quantita = quantita, Categoria = categoria,
        Colore = colore, SelectedWeekday = consegne > 0 ? "Lunedì" : "", NomeDestinatario = "Ada", CognomeDestinatario = "Gialli",
        Indirizzo = "Via Verdi 3", Messaggio = "Con affetto",
        SelectedDates = Enumerable.Range(0, consegne).Select(i => new { ProdottoId = prodottoId, Data = new DateTime(2027, 1, 4).AddDays(7 * i).ToString("yyyy-MM-dd") }),
    };

    /// <summary>
    /// Posts the lines under SelectedProducts and fails unless the JSON answer reports success.
    /// </summary>
    public static async Task Add(Browser browser, params object[] lines)
    {
        var response = await browser.PostJson("/Cart/AddToCart", new { SelectedProducts = lines });
        Assert.Contains("\"succeded\":true", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Checkout data for FinalizeCart; Newsletter set to true is why the finalize test finds a
    /// newsletter row for this email.
    /// </summary>
    public static object Customer(string email, string nome = "Luca") => new
    {
        Nome = nome, Cognome = "Blu", Email = email, CodiceFiscale = "BLULCU80A01H501X", Indirizzo = "Via Po 2",
        Citta = "Torino", CAP = "10100", Provincia = "TO", PhoneNumber = "0111234567", Newsletter = true, MessaggioBiglietto = "",
    };

    /// <summary>
    /// Finalizes this browser's cart and answers the newest order, by DataOrdine, of the user with
    /// that email, so repeat orders for one email return the latest.
    /// </summary>
    public static async Task<string> Finalize(Browser browser, string email)
    {
        var response = await browser.PostJson("/Cart/FinalizeCart", Customer(email));
        Assert.Contains("\"succeded\":true", await response.Content.ReadAsStringAsync());
        return (string)Db.Scalar("SELECT o.Id FROM Ordines o JOIN AspNetUsers u ON u.Id = o.ApplicationUserId WHERE u.Email = $e ORDER BY o.DataOrdine DESC", ("$e", email));
    }

    /// <summary>Creates the checkout session and answers it as the Stripe stand-in keeps it.</summary>
    public static async Task<JsonElement> Checkout(Browser browser, bool rateale)
    {
        // The flag goes as a form field holding True or False, as bool.ToString writes it.
        var response = await browser.Post("/Cart/CreateCheckoutSession", new FormUrlEncodedContent(new Dictionary<string, string> { ["hasRatealeProducts"] = rateale.ToString() }));
        var url = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("url").GetString();
        // The session id is taken from the last path segment of the returned url. The session is
        // then read back from the payment server, so the assertions see what was actually charged.
        return await Stripe("GET", "/v1/checkout/sessions/" + url.Split('/').Last());
    }

    /// <summary>
    /// Creates a new client on each call with a fixed test bearer key. The body is parsed whatever
    /// the status, so an answer that is not JSON throws in Parse.
    /// </summary>
    public static async Task<JsonElement> Stripe(string method, string path)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STRIPE_URL") ?? "http://127.0.0.1:8092") };
        http.DefaultRequestHeaders.Add("Authorization", "Bearer sk_test_local");
        var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Keeps the page from the cart heading on and collapses each whitespace run to one space, so
    /// assertions can match markup split over lines. Without that heading, IndexOf gives -1 and the
    /// slice throws.
    /// </summary>
    private static string Cart(string page) => Regex.Replace(page[page.IndexOf("<h1>Carrello", StringComparison.Ordinal)..], @"\s+", " ");

    [Fact]
    public async Task ProductPageShowsTheDescriptionByLinesTheAccessoriesAndTheCartLines()
    {
        var bouquet = HomeTests.AddProduct("Bouquet Sole", 40m, 0, descrizione: "Girasoli. Margherite.");
        HomeTests.AddProduct("Lumino votivo", 8m, 4);
        var browser = new Browser();
        // The bouquet goes into the cart first so that the product page's cart summary has a line
        // to show.
        await Add(browser, Line(bouquet, 40m, 1, 0));

        var page = await browser.Page($"/Home/Dettaglio/{bouquet}");

        // Each sentence of the description is expected on its own line, ending with a break tag.
        Assert.Contains("Girasoli.<br/> Margherite.<br/>", page);
        // The category-4 product is expected on the page among the accessories.
        Assert.Contains("Lumino votivo", page);
        Assert.Contains("<li>1 x Bouquet Sole", page);
    }

    [Fact]
    public async Task CartCountsABouquetAndASubscriptionWithDatesAndShowsTheDiscountOfItsDeliveries()
    {
        var bouquet = HomeTests.AddProduct("Bouquet Rosa", 40m, 0);
        var mensile = HomeTests.AddProduct("Abbonamento Otto", 30m, 2, consegne: 8);
        var browser = new Browser();

        // Both lines send a price of 1, yet the expected total is 110. Two bouquets at the stored
        // 40 make 80, and the subscription line is priced at the subscription product's stored 30,
        // so the cart takes its prices from the database rather than from the request.
        await Add(browser, Line(bouquet, 1m, 2, 0, colore: "Rosso"));
        // Category 2 together with an AbbonamentoId makes this a subscription line for the
        // bouquet, with two delivery dates.
        await Add(browser, Line(bouquet, 1m, 1, 2, mensile, consegne: 2));

        var items = JsonDocument.Parse(await (await browser.Get("/Cart/GetCartItems")).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(110m, items.GetProperty("totale").GetDecimal());
        Assert.Equal(2, items.GetProperty("prodotti").GetArrayLength());
        var cart = Cart(await browser.Page("/Cart/GetCart"));
        Assert.Contains("Abbonamento Otto <span>- Bouquet Rosa</span>", cart);
        Assert.Contains("€ 110,00", cart);
        // Eight deliveries give 10%; the loop below checks that 13 deliveries give 15% and 4 give
        // 4%.
        Assert.Contains("Sconto abbonamento: 10%", cart);

        foreach (var (consegne, sconto) in new[] { (13, "15%"), (4, "4%") })
        {
            // A fresh Browser starts with an empty cart, so each discount is shown for one
            // subscription alone.
            var other = new Browser();
            await Add(other, Line(bouquet, 30m, 1, 2, HomeTests.AddProduct($"Abbonamento {consegne}", 30m, 2, consegne: consegne), consegne: 1));
            Assert.Contains($"Sconto abbonamento: {sconto}", Cart(await other.Page("/Cart/GetCart")));
        }
    }

    [Fact]
    public async Task OnlyAccessoriesInTheCartRaiseTheAlert()
    {
        var browser = new Browser();
        // The only line is a single category-4 product, so the cart holds accessories alone.
        await Add(browser, Line(HomeTests.AddProduct("Biglietto", 3m, 4), 3m, 1, 4));

        Assert.Contains("Il carrello contiene solo accessori", await browser.Page("/Cart/GetCart"));
    }

    [Fact]
    public async Task LessToZeroRemovesTheLineMoreAddsOneAndRemoveItemRemovesIt()
    {
        var primo = HomeTests.AddProduct("Bouquet Uno", 20m, 0);
        var secondo = HomeTests.AddProduct("Bouquet Due", 25m, 0);
        var browser = new Browser();
        await Add(browser, Line(primo, 20m, 1, 0), Line(secondo, 25m, 1, 0));

        // More adds one: 2 x 20 + 25 = 65.
        var cart = Cart(await browser.Page($"/Cart/More/{primo}"));
        Assert.Contains("€ 65,00", cart);

        // Two Less calls take the line from 2 to 0, which drops it and leaves 25.
        await browser.Page($"/Cart/Less/{primo}");
        cart = Cart(await browser.Page($"/Cart/Less/{primo}"));
        Assert.DoesNotContain("Bouquet Uno", cart);
        Assert.Contains("€ 25,00", cart);

        // RemoveItem is posted without a token, with isFormSubmit set, and the page it answers
        // shows the cart.
        cart = Cart(await browser.PostForm(null, $"/Cart/RemoveItem/{secondo}", ("isFormSubmit", "true")));
        Assert.DoesNotContain("Bouquet Due", cart);

        // Changing a product that is no longer in the cart answers a page carrying the error
        // rather than a failure status.
        Assert.Contains("Errore durante la modifica del prodotto.", WebUtility.HtmlDecode(await browser.Page($"/Cart/More/{primo}")));
    }

    [Fact]
    public async Task FinalizeCartStoresTheCustomerTheOrderItsLinesAndDeliveryDatesWithAtMostTwelveRates()
    {
        var bouquet = HomeTests.AddProduct("Bouquet Tredici", 20m, 0);
        var annuale = HomeTests.AddProduct("Abbonamento Annuale", 260m, 2, consegne: 13);
        var browser = new Browser();
        var email = $"cliente{Guid.NewGuid():N}@example.com";
        // The cart gets one plain bouquet at 20 in Giallo and one yearly subscription at 260 with
        // 13 deliveries.
        await Add(browser, Line(bouquet, 20m, 1, 0, colore: "Giallo"), Line(bouquet, 260m, 1, 2, annuale, consegne: 13));

        var ordine = await Finalize(browser, email);

        var order = Db.Rows("SELECT Quantita, Totale, TotaleRate, Pagato, DaPartner FROM Ordines WHERE Id = $id", ("$id", ordine)).Single();
        Assert.Equal((2L, 280.0, 12L, 0L, 0L), ((long)order["Quantita"], Convert.ToDouble(order["Totale"]), (long)order["TotaleRate"], (long)order["Pagato"], (long)order["DaPartner"]));
        // Ordering by price puts the bouquet line at 20 first and the subscription line at 260
        // second. The subquery counts each line's stored delivery dates.
        var lines = Db.Rows("SELECT d.Colore, d.AbbonamentoId, d.Giorno, (SELECT COUNT(*) FROM DateAbbonamentoes x WHERE x.DettaglioId = d.Id) AS Date FROM Dettaglios d WHERE d.OrdineId = $id ORDER BY d.Prezzo", ("$id", ordine));
        // The colour is stored as an integer: the test expects 4 for the colour sent on the
        // bouquet and 0 for the empty one on the subscription line.
        Assert.Equal(4L, lines[0]["Colore"]);
        Assert.Equal(0L, lines[1]["Colore"]);
        Assert.Equal(annuale, lines[1]["AbbonamentoId"]);
        Assert.Equal(13L, lines[1]["Date"]);
        Assert.Equal("Luca", Db.Scalar("SELECT Nome FROM AspNetUsers WHERE Email = $e", ("$e", email)));
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM Newsletters WHERE Email = $e", ("$e", email)));

        // A second order for the same email under a different name must not overwrite the customer
        // already stored.
        var other = new Browser();
        await Add(other, Line(bouquet, 20m, 1, 0));
        Assert.Contains("\"succeded\":true", await (await other.PostJson("/Cart/FinalizeCart", Customer(email, "Mario"))).Content.ReadAsStringAsync());
        Assert.Equal("Luca", Db.Scalar("SELECT Nome FROM AspNetUsers WHERE Email = $e", ("$e", email)));
    }

    [Fact]
    public async Task CheckoutChargesTheWholeAmountOnceOrTheAmountDividedByTheRates()
    {
        var bouquet = HomeTests.AddProduct("Bouquet Rate", 20m, 0);
        var mensile = HomeTests.AddProduct("Abbonamento Quattro", 100m, 2, consegne: 4);
        var browser = new Browser();
        // 20 + 100 = 120, with a subscription of 4 deliveries.
        await Add(browser, Line(bouquet, 20m, 1, 0), Line(bouquet, 100m, 1, 2, mensile, consegne: 4));
        var ordine = await Finalize(browser, $"rate{Guid.NewGuid():N}@example.com");

        var unico = await Checkout(browser, rateale: false);
        Assert.Equal("payment", unico.GetProperty("mode").GetString());
        // When paid at once, the full 120 is charged as 12000 cents.
        Assert.Equal(12000, unico.GetProperty("amount_total").GetInt32());
        Assert.Equal(ordine, unico.GetProperty("metadata").GetProperty("OrdineId").GetString());

        var rateale = await Checkout(browser, rateale: true);
        Assert.Equal("subscription", rateale.GetProperty("mode").GetString());
        // When paid in instalments, 12000 / 4 rates = 3000 cents, charged as a recurring monthly
        // price.
        Assert.Equal(3000, rateale.GetProperty("amount_total").GetInt32());
        Assert.Equal("month", rateale.GetProperty("line_items").GetProperty("data")[0].GetProperty("price").GetProperty("recurring").GetProperty("interval").GetString());
    }

    [Fact]
    public async Task PaymentSuccessMarksTheOrderPaidOnlyOnceTheSessionIsPaid()
    {
        var browser = new Browser();
        await Add(browser, Line(HomeTests.AddProduct("Bouquet Pagato", 50m, 0), 50m, 1, 0));
        var ordine = await Finalize(browser, $"paga{Guid.NewGuid():N}@example.com");
        var session = (await Checkout(browser, rateale: false)).GetProperty("id").GetString();

        // Before the session is paid, the success page reports the error and leaves Pagato at 0.
        var page = WebUtility.HtmlDecode(await browser.Page($"/Cart/PaymentSuccess?sessionId={session}"));
        Assert.Contains("Errore: Il pagamento non è stato completato.", page);
        Assert.Equal(0L, Db.Scalar("SELECT Pagato FROM Ordines WHERE Id = $id", ("$id", ordine)));

        // The payment server's test endpoint marks the session paid. After that, the same success
        // URL marks the order paid and empties the cart.
        await Stripe("POST", $"/_test/checkout/sessions/{session}/pay");
        page = await browser.Page($"/Cart/PaymentSuccess?sessionId={session}");
        Assert.Contains("Pagamento effettuato con successo!", page);
        Assert.Equal(1L, Db.Scalar("SELECT Pagato FROM Ordines WHERE Id = $id", ("$id", ordine)));
        Assert.Contains("\"prodotti\":[]", await (await browser.Get("/Cart/GetCartItems")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnEmptyCartIsSentBackWithTheErrorAndCannotBeCheckedOut()
    {
        var browser = new Browser();

        // With nothing in the cart, FinalizeCart redirects to the cart page. The client follows
        // the redirect, so the final request URI and the decoded page show where it ended.
        var response = await browser.PostJson("/Cart/FinalizeCart", Customer("vuoto@example.com"));
        Assert.Contains("Il carrello è vuoto.", WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
        Assert.EndsWith("/Cart/GetCart", response.RequestMessage.RequestUri.AbsolutePath);

        // An empty body with an empty cart must be refused with 400.
        var checkout = await browser.Post("/Cart/CreateCheckoutSession", new StringContent(""));
        Assert.Equal(HttpStatusCode.BadRequest, checkout.StatusCode);
    }

    [Fact]
    public async Task APartnersCustomerFindsTheirDataInTheCartAndIsSentBackToThePartnerAfterPaying()
    {
        var browser = new Browser();
        var corona = HomeTests.AddProduct("Corona di rose", 150m, 3);
        // The catalogue page's product links carry the externalKey, and this browser follows one
        // of them. After that, the pages below are expected to show the handed-in customer data.
        var link = await StartTests.HandIn(browser, StartTests.PartnerData("Ernesto", referral: "codice-cart"));
        var catalogue = await browser.Page(link);
        // \w+ captures the key appended to this product's link in the partner catalogue.
        var dettaglio = Regex.Match(catalogue, $"/Home/Dettaglio/{corona}\\?externalKey=\\w+").Value;

        var page = await browser.Page(dettaglio);
        Assert.Contains("id=\"nome\" value=\"Ernesto\"", page);
        await Add(browser, Line(corona, 150m, 1, 3));
        var cart = await browser.Page("/Cart/GetCart");
        Assert.Contains("Codice partner: codice-cart", cart);
        Assert.Contains("name=\"Cognome\" type=\"text\" value=\"Bassi\"", cart);
        Assert.Contains("value=\"carla.neri@cliente.example\"", cart);

        // The order uses the handed-in customer email and is expected to be flagged DaPartner and
        // to carry the referral code.
        var ordine = await Finalize(browser, "carla.neri@cliente.example");
        Assert.Equal("codice-cart", Db.Scalar("SELECT ReferralCode FROM Ordines WHERE Id = $id AND DaPartner = 1", ("$id", ordine)));
        var session = (await Checkout(browser, rateale: false)).GetProperty("id").GetString();
        await Stripe("POST", $"/_test/checkout/sessions/{session}/pay");
        // After payment, the success page links back to the partner's RedirectUrl.
        Assert.Contains("href=\"http://partner.example/grazie\"", await browser.Page($"/Cart/PaymentSuccess?sessionId={session}"));

        var expired = new Browser();
        // An unknown externalKey must not break the visit: the cart still renders for this fresh
        // browser.
        await expired.Page($"/Home/Dettaglio/{corona}?externalKey=scaduta");
        Assert.Contains("<h1>Carrello", await expired.Page("/Cart/GetCart"));
    }
}
