/*
 * Maps each Categoria value to a short label and to a one-sentence Italian description for
 * display. Both methods switch over the same five members. Any other value falls back to the
 * enum's ToString text.
 */
namespace QuanoVex.Enums
{
    public static class CategoriaExtensions
    {
        /// <summary>
        /// Some labels differ from the member names: Altro gives "Accessori" and Lutto gives "Lutto
        /// e Camera Ardente".
        /// </summary>
        public static string GetDisplayName(this Categoria categoria)
        {
            switch (categoria)
            {
                case Categoria.Bouquet:
                    return "Bouquet";
                case Categoria.Carnet:
                    return "Carnet";
                case Categoria.Abbonamento:
                    return "Abbonamenti";
                case Categoria.Lutto:
                    return "Lutto e Camera Ardente";
                case Categoria.Altro:
                    return "Accessori";
                // An undefined value cast to Categoria returns its number as text. For example,
                // (Categoria)99 gives "99".
                default:
                    return categoria.ToString();
            }
        }

        /// <summary>
        /// Each case here matches one in GetDisplayName, so every labelled category also has a
        /// description.
        /// </summary>
        public static string GetDescription(this Categoria categoria)
        {
            switch (categoria)
            {
                case Categoria.Bouquet:
                    return "Soluzioni floreali di qualità, con fiori freschi e la massima attenzione al dettaglio.";
                case Categoria.Carnet:
                    return "Servizio prepagato per omaggi floreali periodici, ideale per ricorrenze e commemorazioni.";
                case Categoria.Abbonamento:
                    return "Consegne regolari di composizioni floreali, per un ricordo costante e duraturo nel tempo.";
                case Categoria.Lutto:
                    return "Composizioni floreali eleganti e rispettose, per esprimere cordoglio e vicinanza nei momenti di dolore.";
                case Categoria.Altro:
                    return "Accessori e complementi come lumini, biglietti e oggetti commemorativi per personalizzare l'omaggio.";
                default:
                    return categoria.ToString();
            }
        }
    }
}
