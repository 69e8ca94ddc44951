namespace QuanoVex.Enums
{
    /// <summary>
    /// Product category; the cart treats Altro (4) as accessories.
    /// </summary>
    public enum Categoria
    {
        Bouquet,
        Carnet,
        Abbonamento,
        Lutto,
        Altro
    }

    /// <summary>
    /// Flower colour chosen on the product page; Nessuno when none is chosen.
    /// </summary>
    public enum Colore
    {
        Nessuno,
        Bianco,
        Rosso,
        Rosa,
        Giallo,
        Misto
    }

    public enum TipologiaArticolo
    {
        Notizia,
        Consiglio
    }
}
