/*
 * Covers the partner intake API and an info page. Partner data posted as JSON answers a catalogue
 * link, which the tests open, and a payload missing the deceased's name is refused. PartnerData
 * and HandIn are shared with the shop and webhook tests.
 */
using System.Net;
using System.Text.Json;

namespace QuanoVex.Tests;

public class StartTests
{
    /// <summary>
    /// Builds the partner payload with fixed customer and delivery fields; only the deceased's
    /// first name, the partner email and the referral code vary.
    /// </summary>
    public static object PartnerData(string nomeDefunto, string partnerEmail = "agenzia@partner.example", string referral = "codice-assente") => new
    {
        NomeUtente = "Carla", CognomeUtente = "Bassi", EmailUtente = "carla.neri@cliente.example",
        IndirizzoUtente = "Via Roma 1", CittaUtente = "Roma", CAPUtente = "00100", ProvinciaUtente = "RM",
        NomeDefunto = nomeDefunto, CognomeDefunto = "Neri", DataNascita = "1940-03-02", DataMorte = "2026-12-01",
        IndirizzoConsegna = "Chiesa di San Marco, Roma", CodiceReferral = referral,
        RedirectUrl = "http://partner.example/grazie", EmailAziendaPartner = partnerEmail,
    };

    /// <summary>Hands the partner's data in and answers the catalogue link it gets back.</summary>
    public static async Task<string> HandIn(Browser browser, object data)
    {
        var response = await browser.PostJson("/api/ExternalData", data);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The answer body is a JSON string, so it is deserialized to drop its quotes and escapes.
        return JsonSerializer.Deserialize<string>(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PartnerIntakeGivesALinkToTheMourningCatalogueWithTheDeceasedsName()
    {
        var browser = new Browser();
        var link = await HandIn(browser, PartnerData("Ottavio"));

        Assert.StartsWith(Browser.SiteUrl + "/Home/Prodotti?section=Lutto&externalKey=", link);
        var page = await browser.Page(link);
        Assert.Contains("Lutto e Camera Ardente", page);
        Assert.Contains("In memoria di Ottavio Neri", page);
    }

    [Fact]
    public async Task PartnerIntakeWithoutTheDeceasedsNameAnswers400WithTheError()
    {
        // Turning the payload into a JsonObject lets one property be removed while the rest stays
        // valid.
        var data = JsonSerializer.SerializeToNode(PartnerData("x")).AsObject();
        data.Remove("NomeDefunto");

        var response = await new Browser().PostJson("/api/ExternalData", data);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error body is expected to name the missing field.
        Assert.Contains("NomeDefunto", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnInfoPageIsServedInTheLayout()
    {
        var page = await new Browser().Page("/Home/About");
        Assert.Contains("<h1>Chi siamo</h1>", page);
        // The cart link shows that the page is rendered inside the shared layout.
        Assert.Contains("/Cart/GetCart", page);
    }
}
