/*
 * Tests the admin's partner pages: creating a partner with a referral code, the AgencyPartner role
 * and a mail, editing the commission, switching the partner off and on, listing the orders bought
 * with its code, and mailing the code again. AdminOrdersTests covers the dashboard, the handled
 * flag of an order, the statistics and the user pages. Paid orders come from WebhookTests helpers
 * followed by a checkout.session.completed event.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuanoVex.Tests;

public class AdminPartnerTests
{
    /// <summary>
    /// Creates a partner with a 10 percent commission and reads its id and code through
    /// Referrals.ApplicationUser_Id; Single fails unless exactly one row matches.
    /// </summary>
    private static async Task<(string Id, string Email, string Code)> NewPartner(Browser admin)
    {
        var email = $"agenzia{Guid.NewGuid():N}@partner.example";
        var page = await admin.PostForm("/Admin/NewPartner", "/Admin/NewPartner", ("Nome", "Rita"), ("Cognome", "Neri"), ("Email", email),
            ("RagioneSociale", "Onoranze Neri"), ("PartitaIva", "09876543210"), ("PercentualeReferral", "10"));
        Assert.Contains("Partner aggiunto con successo!", page);
        var row = Db.Rows("SELECT u.Id, r.ReferralCode FROM AspNetUsers u JOIN Referrals r ON r.ApplicationUser_Id = u.Id WHERE u.Email = $e", ("$e", email)).Single();
        return ((string)row["Id"], email, (string)row["ReferralCode"]);
    }

    /// <summary>
    /// Builds a one-off order (rateale false) in category 3, Lutto in the Categoria enum,
    /// optionally with a referral code, then sends the completed-checkout event so that the order
    /// counts as paid.
    /// </summary>
    internal static async Task<(string Ordine, string Email)> Paid(string referral = null)
    {
        var (ordine, session, email) = await WebhookTests.PaidOrder(rateale: false, referral: referral, categoria: 3);
        await WebhookTests.Send("checkout.session.completed", session);
        return (ordine, email);
    }

    [Fact]
    public async Task NewPartnerIsListedWithItsCodeAndMailedItAndTheSameEmailIsRefused()
    {
        var admin = await Browser.SignedIn();

        var (id, email, code) = await NewPartner(admin);

        Assert.Contains(code, await admin.Page("/Admin/PartnerList"));
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM AspNetUserRoles ur JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE ur.UserId = $id AND r.Name = 'AgencyPartner'", ("$id", id)));
        // Exactly one mail must reach the partner, and it must hold the code.
        Assert.Contains(code, Assert.Single(Mailbox.To(email)).Body);

        var page = await admin.PostForm("/Admin/NewPartner", "/Admin/NewPartner", ("Nome", "Altra"), ("Cognome", "Agenzia"), ("Email", email));
        // The text matches the duplicate user-name message of UserValidator, and no second row is
        // written.
        Assert.Contains($"{email} is already taken.", page);
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM AspNetUsers WHERE Email = $e", ("$e", email)));
    }

    [Fact]
    public async Task EditPartnerChangesTheCommission()
    {
        var admin = await Browser.SignedIn();
        var (id, _, _) = await NewPartner(admin);

        // The commission is posted with a comma as the decimal mark, and "12,5" must be stored as
        // 12.5.
        var page = await admin.PostForm($"/Admin/EditPartner/{id}", "/Admin/EditPartner", ("Id", id), ("RagioneSociale", "Onoranze Neri e Figli"), ("Nome", "Rita"), ("Cognome", "Neri"), ("PercentualeReferral", "12,5"));

        Assert.Contains("Partner aggiornato con successo!", page);
        Assert.Equal(12.5, Convert.ToDouble(Db.Scalar("SELECT PercentualeReferral FROM AspNetUsers WHERE Id = $id", ("$id", id))));
        Assert.Contains("Onoranze Neri e Figli", page);
    }

    [Fact]
    public async Task DeletePartnerSwitchesThePartnerAndItsCodeOffAndOnAgain()
    {
        var admin = await Browser.SignedIn();
        var (id, _, code) = await NewPartner(admin);
        // Reads both IsAttivo flags as "user/referral", for example "1/1".
        string State() => $"{Db.Scalar("SELECT IsAttivo FROM AspNetUsers WHERE Id = $id", ("$id", id))}/{Db.Scalar("SELECT IsAttivo FROM Referrals WHERE ReferralCode = $c", ("$c", code))}";
        var before = State();

        // A GET on the delete action gives 404 and changes neither flag; only a POST switches
        // them.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Get($"/Admin/DeletePartner/{id}")).StatusCode);
        Assert.Equal(before, State());
        // Posting the same delete twice goes from 1/1 to 0/0 and back to 1/1.
        var off = await admin.PostForm("/Admin/PartnerList", $"/Admin/DeletePartner/{id}");
        var switched = State();
        var on = await admin.PostForm("/Admin/PartnerList", $"/Admin/DeletePartner/{id}");

        Assert.Equal("1/1", before);
        Assert.Equal("0/0", switched);
        Assert.Contains("Partner disattivato con successo!", off);
        Assert.Equal("1/1", State());
        Assert.Contains("Partner riattivato con successo", on);
    }

    [Fact]
    public async Task PartnerDetailListsTheOrdersBoughtThroughThePartnersCode()
    {
        var admin = await Browser.SignedIn();
        var (id, _, code) = await NewPartner(admin);
        var (ordine, _) = await Paid(referral: code);
        var prodotto = (string)Db.Scalar("SELECT p.Nome FROM Dettaglios d JOIN Prodottoes p ON p.Id = d.ProdottoId WHERE d.OrdineId = $o", ("$o", ordine));

        var page = await admin.Page($"/Admin/PartnerDetail/{id}");

        Assert.Contains(code, page);
        Assert.Contains(prodotto, page);
        // An unknown partner id gives the error page.
        Assert.Contains("<h1>Si è verificato un errore</h1>", WebUtility.HtmlDecode(await admin.Page($"/Admin/PartnerDetail/{Guid.NewGuid()}")));
    }

    [Fact]
    public async Task ResendReferralCodeMailsTheCodeAndRefusesMissingParameters()
    {
        var admin = await Browser.SignedIn();
        var email = $"reinvio{Guid.NewGuid():N}@partner.example";

        // Posts the same email as both the recipient and the partner email with a fixed code, so
        // only the company name varies.
        FormUrlEncodedContent Form(string ragione) => new(new Dictionary<string, string> { ["ragioneSociale"] = ragione, ["email"] = email, ["emailPartner"] = email, ["code"] = "CODICE-42" });
        async Task<JsonElement> Resend(string ragione) => JsonDocument.Parse(await (await admin.Post("/Admin/ResendReferralCode", Form(ragione))).Content.ReadAsStringAsync()).RootElement;

        // An empty company name makes the action fail, and no mail is sent.
        Assert.False((await Resend("")).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Post("/Admin/SendReferralCode", Form("Onoranze Reinvio"))).StatusCode);
        Assert.Empty(Mailbox.To(email));
        Assert.True((await Resend("Onoranze Reinvio & Figli")).GetProperty("success").GetBoolean());
        var body = Assert.Single(Mailbox.To(email)).Body;
        Assert.Contains("CODICE-42", body);
        // The ampersand of the company name reaches the mail body HTML-escaped.
        Assert.Contains("Onoranze Reinvio &amp; Figli", body);
    }
}

public class AdminOrdersTests
{
    [Fact]
    public async Task DashboardListsAPaidOrderAndGestisciOrdineSwitchesIt()
    {
        var admin = await Browser.SignedIn();
        var (ordine, email) = await AdminPartnerTests.Paid();

        Assert.Contains(email, await admin.Page("/Admin/Dashboard"));

        // Each POST flips Gestito, from 0 to 1 and then back to 0; an unknown id answers "Ordine
        // non trovato!".
        var answer = await (await admin.Post($"/Admin/GestisciOrdine/{ordine}", new StringContent(""))).Content.ReadAsStringAsync();
        Assert.Contains("\"success\":true", answer);
        Assert.Equal(1L, Db.Scalar("SELECT Gestito FROM Ordines WHERE Id = $id", ("$id", ordine)));
        await admin.Post($"/Admin/GestisciOrdine/{ordine}", new StringContent(""));
        Assert.Equal(0L, Db.Scalar("SELECT Gestito FROM Ordines WHERE Id = $id", ("$id", ordine)));
        Assert.Contains("Ordine non trovato!", await (await admin.Post($"/Admin/GestisciOrdine/{Guid.NewGuid()}", new StringContent(""))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StatisticsShowsTheCountAndRevenueOfThePaidOrdersAndEachProduct()
    {
        var admin = await Browser.SignedIn();
        var (ordine, _) = await AdminPartnerTests.Paid();
        var prodotto = (string)Db.Scalar("SELECT p.Nome FROM Dettaglios d JOIN Prodottoes p ON p.Id = d.ProdottoId WHERE d.OrdineId = $o", ("$o", ordine));

        var page = Regex.Replace(await admin.Page("/Admin/Statistics"), @"\s+", " ");

        // The expected figures come from all paid orders in the database, because other tests add
        // paid orders too.
        var paid = Db.Rows("SELECT COUNT(*) AS N, SUM(Totale) AS T FROM Ordines WHERE Pagato = 1").Single();
        Assert.Contains($"<strong class=\"ordini\">{paid["N"]}</strong>", page);
        // Swaps commas and points in the N2 text, so 1,234.50 becomes 1.234,50.
        Assert.Contains($"<strong class=\"incasso\">€ {Convert.ToDecimal(paid["T"]):N2}</strong>".Replace(",", "X").Replace(".", ",").Replace("X", "."), page);
        Assert.Contains($"<tr><td>{prodotto}</td><td>2</td><td>€ 120,00</td></tr>", page);
    }

    [Fact]
    public async Task UserListAndUserProfileShowACustomerInRoleUser()
    {
        var admin = await Browser.SignedIn();
        var (ordine, email) = await AdminPartnerTests.Paid();
        var id = (string)Db.Scalar("SELECT Id FROM AspNetUsers WHERE Email = $e", ("$e", email));

        var list = await admin.Page("/Admin/UserList");
        Assert.Contains(email, list);
        Assert.Contains((string)Db.Scalar("SELECT p.Nome FROM Dettaglios d JOIN Prodottoes p ON p.Id = d.ProdottoId WHERE d.OrdineId = $o", ("$o", ordine)), list);
        Assert.Contains($"/Admin/UserProfile/{id}", list);
        Assert.Contains(email, await admin.Page($"/Admin/UserProfile/{id}"));
        // Without an id the profile action gives the error page, which shows a Request ID.
        Assert.Contains("Request ID", await admin.Page("/Admin/UserProfile"));
    }
}
