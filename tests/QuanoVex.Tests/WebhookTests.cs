/*
 * Sends payment events to the site's webhook and checks the order rows and the mail they cause.
 * PaidOrder buys an order through the cart and pays its session on the Stripe-compatible server,
 * returning that session so it can be replayed as a checkout.session.completed event. Send wraps
 * each payload in an event envelope and signs it with the webhook key, or with another key to test
 * refusal. The instalment tests then send invoice events that carry the order id in their
 * metadata.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuanoVex.Tests;

public class WebhookTests
{
    /// <summary>
    /// Signed events are expected to be accepted only with this key.
    /// </summary>
    private const string Secret = "whsec_local_secret";
    private const string ApiVersion = "2026-02-25.clover"; // StripeConfiguration.ApiVersion of Stripe.net 50.4.0

    /// <summary>Posts an event to the webhook, signed as Stripe signs it (or with a wrong signature).</summary>
    internal static async Task Send(string type, JsonNode data, bool signed = true)
    {
        // The envelope gets a fresh event id and holds the payload under data.object. A JsonNode
        // can have only one parent, so a node passed here cannot be sent a second time.
        var json = new JsonObject
        {
            ["id"] = "evt_" + Guid.NewGuid().ToString("N"), ["object"] = "event", ["api_version"] = ApiVersion,
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["livemode"] = false, ["pending_webhooks"] = 1,
            ["request"] = new JsonObject { ["id"] = null, ["idempotency_key"] = null },
            ["type"] = type, ["data"] = new JsonObject { ["object"] = data },
        }.ToJsonString();
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var key = Encoding.UTF8.GetBytes(signed ? Secret : "whsec_other");
        // Follows Stripe's signature scheme: an HMAC-SHA256 over the timestamp, a dot and the
        // exact body, written as lowercase hex. The same json string is then sent unchanged, since
        // any change to it would break the match.
        var v1 = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{t}.{json}"))).ToLowerInvariant();
        var request = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Add("Stripe-Signature", $"t={t},v1={v1}");
        var response = await new Browser().Post("/Cart/StripeWebhook", request);
        // Signed events must answer 200 and wrongly signed ones 400.
        Assert.Equal(signed ? HttpStatusCode.OK : HttpStatusCode.BadRequest, response.StatusCode);
    }

    /// <summary>An order bought through the cart, with its checkout session paid on the Stripe stand-in.</summary>
    internal static async Task<(string Ordine, JsonNode Session, string Email)> PaidOrder(bool rateale, int consegne = 0, string referral = null, int categoria = 0)
    {
        var browser = new Browser();
        var email = $"webhook{Guid.NewGuid():N}@example.com";
        // Creates a uniquely named product at 60 in the given category; two of them make the 120
        // that the mails show.
        var fiori = HomeTests.AddProduct($"Composizione {Guid.NewGuid():N}", 60m, categoria);
        if (referral != null)
        {
            // With a referral code, the partner data is handed in and the product page is opened
            // with its key. The key is the text after the last = in the link, so the order is
            // placed as a partner order.
            var link = await StartTests.HandIn(browser, StartTests.PartnerData("Ernesto", referral: referral));
            await browser.Page($"/Home/Dettaglio/{fiori}?externalKey={link.Split('=').Last()}");
        }
        // A subscription product at 90 is added only when deliveries are asked for; its delivery
        // count becomes the number of rates.
        var extra = consegne > 0 ? HomeTests.AddProduct("Abbonamento Webhook", 90m, 2, consegne: consegne) : null;
        await ShopTests.Add(browser, ShopTests.Line(fiori, 60m, 2, categoria, colore: "Bianco"));
        if (extra != null)
            await ShopTests.Add(browser, ShopTests.Line(fiori, 90m, 1, 2, extra, consegne: consegne));
        var ordine = await ShopTests.Finalize(browser, email);
        // Checks out in instalments when rateale is set, then pays the session on the server. The
        // paid session is returned as a JsonNode so that Send can embed it.
        var session = (await ShopTests.Checkout(browser, rateale)).GetProperty("id").GetString();
        var paid = await ShopTests.Stripe("POST", $"/_test/checkout/sessions/{session}/pay");
        return (ordine, JsonNode.Parse(paid.GetRawText()), email);
    }

    /// <summary>
    /// Single throws unless exactly one order has that id.
    /// </summary>
    private static Dictionary<string, object> Order(string id) =>
        Db.Rows("SELECT Pagato, PagamentoRateale, RataCorrente, TotaleRate, CompletamentePagato, StripeSubscriptionId FROM Ordines WHERE Id = $id", ("$id", id)).Single();

    /// <summary>
    /// Builds a minimal invoice with a new id each time, carrying the order id in its metadata.
    /// </summary>
    private static JsonNode Invoice(string ordine) => new JsonObject
    {
        ["id"] = "in_" + Guid.NewGuid().ToString("N"), ["object"] = "invoice", ["metadata"] = new JsonObject { ["OrdineId"] = ordine },
    };

    [Fact]
    public async Task PaymentCompletedMarksTheOrderPaidAndMailsStaffAndThePartnerItsMourningLines()
    {
        var partnerEmail = $"partner{Guid.NewGuid():N}@agenzia.example";
        var code = Guid.NewGuid().ToString();
        var partnerId = Guid.NewGuid().ToString();
        // Creates a partner company user and an active referral code owned by it, so the order
        // below is tied to this partner and the mail sent to it can be checked.
        Db.Rows("INSERT INTO AspNetUsers (Id, UserName, Email, RagioneSociale, Azienda, IsAttivo) VALUES ($id, $e, $e, 'Onoranze Webhook', 1, 1)", ("$id", partnerId), ("$e", partnerEmail));
        Db.Rows("INSERT INTO Referrals (ReferralId, ReferralCode, IsAttivo, ApplicationUserId, ApplicationUser_Id) VALUES ($r, $c, 1, $id, $id)",
            ("$r", Guid.NewGuid().ToString()), ("$c", code), ("$id", partnerId));
        var (ordine, session, email) = await PaidOrder(rateale: false, referral: code, categoria: 3);
        // This is visited in a fresh browser before the event, so the order is already marked paid
        // when the event arrives.
        await new Browser().Page($"/Cart/PaymentSuccess?sessionId={session["id"]}");

        await Send("checkout.session.completed", session);

        Assert.Equal(1L, Order(ordine)["Pagato"]);
        var recap = Mailbox.To("ordini@quanovex.example").Last(m => m.Body.Contains(email));
        Assert.Contains("2x - Composizione", recap.Body);
        Assert.Contains("Colore Fiori: Bianco", recap.Body);
        Assert.Contains("Defunto: Ada Gialli", recap.Body);
        Assert.Contains("Indirizzo: Via Verdi 3", recap.Body);
        // 2 x 60 = 120.
        Assert.Contains("Totale ordine: 120", recap.Body);
        var partner = Assert.Single(Mailbox.To(partnerEmail));
        Assert.Contains("2x - Composizione", partner.Body);
        Assert.Contains("Totale ordine: 120", partner.Body);
    }

    [Fact]
    public async Task FirstInstalmentMarksTheOrderPaidInInstalmentsWithItsSubscription()
    {
        var (ordine, session, email) = await PaidOrder(rateale: true, consegne: 3);

        await Send("checkout.session.completed", session);

        var order = Order(ordine);
        // Three deliveries give three rates, with the first counted as paid.
        Assert.Equal((1L, 1L, 1L, 3L), ((long)order["Pagato"], (long)order["PagamentoRateale"], (long)order["RataCorrente"], (long)order["TotaleRate"]));
        Assert.Equal(session["subscription"].GetValue<string>(), order["StripeSubscriptionId"]);
        Assert.Contains(Mailbox.To("ordini@quanovex.example"), m => m.Body.Contains(email));
    }

    [Fact]
    public async Task EachPaidInstalmentIsConfirmedAndTheLastOneCancelsTheSubscriptionAndCompletesTheOrder()
    {
        var (ordine, session, email) = await PaidOrder(rateale: true, consegne: 3);
        await Send("checkout.session.completed", session);

        // Each paid invoice advances RataCorrente by one. At this point the customer has exactly
        // one mail, the one for rate 2 of 3.
        await Send("invoice.payment_succeeded", Invoice(ordine));
        Assert.Equal(2L, Order(ordine)["RataCorrente"]);
        Assert.Contains("Rata 2/3 pagata con successo!", Assert.Single(Mailbox.To(email)).Body);

        await Send("invoice.payment_succeeded", Invoice(ordine));
        // The third rate completes the order, and the subscription is expected to be canceled on
        // the payment server.
        Assert.Equal((3L, 1L), ((long)Order(ordine)["RataCorrente"], (long)Order(ordine)["CompletamentePagato"]));
        Assert.Contains("tutti i 3 pagamenti rateali", Mailbox.To(email).Last().Body);
        var subscription = await ShopTests.Stripe("GET", "/v1/subscriptions/" + session["subscription"].GetValue<string>());
        Assert.Equal("canceled", subscription.GetProperty("status").GetString());
    }

    [Fact]
    public async Task AFailedInstalmentIsMailedToTheCustomer()
    {
        var (ordine, session, email) = await PaidOrder(rateale: true, consegne: 2);
        await Send("checkout.session.completed", session);

        await Send("invoice.payment_failed", Invoice(ordine));

        Assert.Contains("Il pagamento della rata 2/2 non è andato a buon fine", Assert.Single(Mailbox.To(email)).Body);
        // A failed rate mails the customer about the next rate and leaves the counter at 1.
        Assert.Equal(1L, Order(ordine)["RataCorrente"]);
    }

    [Fact]
    public async Task AnEventWithAWrongSignatureChangesNothing()
    {
        var (ordine, session, _) = await PaidOrder(rateale: false);

        await Send("checkout.session.completed", session, signed: false);

        // The refused event leaves the order unpaid; the success page is never visited in this
        // test.
        Assert.Equal(0L, Order(ordine)["Pagato"]);
    }
}
