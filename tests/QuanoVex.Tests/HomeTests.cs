/*
 * Exercises the public pages by inserting products and articles straight into the database and
 * loading pages as an anonymous visitor. Each test then checks the rendered markup, the rows
 * stored and the mail written to the folder Mailbox reads. AddProduct is also used by the shop and
 * webhook tests to create catalogue rows with fresh ids.
 */
using System.Net;

namespace QuanoVex.Tests;

public class HomeTests
{
    /// <summary>
    /// Inserts an active product with a new Guid id and a fixed image, and answers the id. A null
    /// consegne is stored as NULL by passing DBNull.
    /// </summary>
    public static string AddProduct(string nome, decimal prezzo, int categoria, bool promo = false, string descrizione = "Fiori freschi.", int? consegne = null)
    {
        var id = Guid.NewGuid().ToString();
        Db.Rows("INSERT INTO Prodottoes (Id, Nome, Descrizione, Prezzo, Immagine, Categoria, Promo, Attivo, NumeroConsegneAbbonamento) " +
                "VALUES ($id, $nome, $descrizione, $prezzo, '/Content/img/prodotto.png', $categoria, $promo, 1, $consegne)",
            ("$id", id), ("$nome", nome), ("$descrizione", descrizione), ("$prezzo", prezzo), ("$categoria", categoria),
            ("$promo", promo), ("$consegne", (object)consegne ?? DBNull.Value));
        return id;
    }

    [Fact]
    public async Task HomeShowsTheReviewsOfPlacesAndThePromotedProductWithItsShortenedDescription()
    {
        // 290 r's followed by " fine" make 295 characters. The page is expected to cut to 280
        // characters plus "...", so the cut lands inside the run of r's and " fine" must vanish.
        var id = AddProduct("Rose della settimana", 45m, 0, promo: true, descrizione: new string('r', 290) + " fine");

        var page = await new Browser().Page("/");

        Assert.Contains("Composizione splendida, consegnata puntuale.", page);
        Assert.Contains("Giulia Rossi - 5/5", page);
        Assert.Contains("Rose della settimana", page);
        Assert.Contains(new string('r', 280) + "...", page);
        Assert.DoesNotContain(" fine", page);
        Assert.Contains($"/Home/Dettaglio/{id}", page);
    }

    [Fact]
    public async Task BlogListsTheArticleWithATruncatedPreviewAndArticleShowsItWhole()
    {
        var id = Guid.NewGuid().ToString();
        // Twelve 25-character sentences make 300 characters of text, so a 150-character preview
        // stops well before the bold last line.
        var testo = "<p>" + string.Concat(Enumerable.Repeat("Come curare le orchidee. ", 12)) + "<b>Ultima riga.</b></p>";
        Db.Rows("INSERT INTO ArticoloBlogs (Id, Immagine, Testo, DataCreazione, Titolo, TipologiaArticolo) " +
                "VALUES ($id, '/Content/img/a.png', $testo, '2026-12-01 10:00:00', 'Orchidee in casa', 0)", ("$id", id), ("$testo", testo));
        var browser = new Browser();

        var blog = await browser.Page("/Home/Blog");
        Assert.Contains("Orchidee in casa", blog);
        Assert.Contains($"/Home/Article/{id}", blog);
        // Substring(3, 150) skips the leading <p>, so the preview is expected to start at the text
        // itself and hold exactly 150 characters.
        Assert.Contains(testo.Substring(3, 150) + "...", blog);
        Assert.DoesNotContain("Ultima riga", blog);

        var article = await browser.Page($"/Home/Article/{id}");
        Assert.Contains("<b>Ultima riga.</b>", article);
        Assert.Contains("name=\"Email\"", article);
    }

    [Fact]
    public async Task SubscribeStoresAnEmailAndRefusesItAgainAndAnEmptyOne()
    {
        var browser = new Browser();
        var email = $"lettore{Guid.NewGuid():N}@example.com";

        // This is posted with no form page, so it goes without an anti-forgery token.
        var page = await browser.PostForm(null, "/Home/Subscribe", ("Email", email));
        Assert.Contains("Grazie per esserti iscritto alla newsletter!", page);
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM Newsletters WHERE Email = $e", ("$e", email)));

        page = await browser.PostForm(null, "/Home/Subscribe", ("Email", email));
        // The page is decoded because the accented letter may be rendered as an HTML entity; the
        // count stays at 1, so the repeat stores nothing.
        Assert.Contains("Email già registrata!", WebUtility.HtmlDecode(page));
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM Newsletters WHERE Email = $e", ("$e", email)));

        // An empty email is refused as well.
        page = await browser.PostForm(null, "/Home/Subscribe", ("Email", ""));
        Assert.Contains("Errore durante la registrazione!", page);
    }

    [Fact]
    public async Task ContactMailsStaffWithTheFieldsEncoded()
    {
        // Counting first and skipping that many afterwards isolates the mail this post produces;
        // Assert.Single then requires exactly one new message.
        var before = Mailbox.All().Count;
        var messaggio = $"Vorrei un preventivo {Guid.NewGuid():N}";

        var page = await new Browser().PostForm(null, "/Home/Contact",
            ("NomeCompleto", "Anna & Co < Fiori"), ("Email", "anna@example.com"), ("Telefono", "3331234567"), ("Messaggio", messaggio));

        Assert.Contains("Grazie per averci contattato!", page);
        var mail = Assert.Single(Mailbox.All().Skip(before));
        Assert.Contains("ordini@quanovex.example", mail.To);
        // The name's & and < are expected HTML-encoded in the mail body.
        Assert.Contains("Utente: Anna &amp; Co &lt; Fiori", mail.Body);
        Assert.Contains(messaggio, mail.Body);
    }

    [Fact]
    public async Task AgencySignUpStoresTheAgencyMailsStaffAndOffersThePdf()
    {
        var browser = new Browser();
        var email = $"agenzia{Guid.NewGuid():N}@example.com";

        var page = await browser.PostForm("/Home/Agency", "/Home/NewAgency",
            ("Nome", "Paolo"), ("Cognome", "Verdi"), ("Email", email), ("RagioneSociale", "Onoranze Verdi"),
            ("PartitaIva", "01234567890"), ("SDI", "ABC1234"), ("PhoneNumber", "061234567"));

        Assert.Contains("Grazie per aver compilato il form!", page);
        Assert.Equal("Onoranze Verdi", Db.Scalar("SELECT RagioneSociale FROM AspNetUsers WHERE Email = $e AND Azienda = 1", ("$e", email)));
        Assert.Contains(Mailbox.To("ordini@quanovex.example"), m => m.Body.Contains("Agenzia: Onoranze Verdi") && m.Body.Contains(email));

        var pdf = await browser.Get("/Home/DownloadFile");
        Assert.Equal(HttpStatusCode.OK, pdf.StatusCode);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // %PDF is the header a PDF file begins with.
        Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AgencySignUpWithoutAnEmailStoresNothing()
    {
        var page = await new Browser().PostForm("/Home/Agency", "/Home/NewAgency", ("Nome", "Paolo"), ("Cognome", "Senzamail"));

        Assert.Contains("Errore durante la registrazione!", page);
        // No user with that surname may exist after the refused sign-up.
        Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM AspNetUsers WHERE Cognome = 'Senzamail'"));
    }
}
