/*
 * Defines a catalog product. It has a required name, description and Categoria, a nullable price,
 * four image paths, promo and active flags, and an optional delivery count.
 */
using QuanoVex.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace QuanoVex.Models
{
    public class Prodotto
    {
        [Key]
        public Guid Id { get; set; }

        [Required(ErrorMessage = "Il campo Nome è obbligatorio")]
        public string Nome { get; set; } = string.Empty;

        [Required(ErrorMessage = "Il campo Descrizione è obbligatorio")]
        public string Descrizione { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a product can exist without a price, and readers must handle null.
        /// </summary>
        public decimal? Prezzo { get; set; }

        public string Immagine { get; set; }
        public string Immagine1 { get; set; }
        public string Immagine2 { get; set; }
        public string Immagine3 { get; set; }
        [Required(ErrorMessage = "Il campo Categoria è obbligatorio")]
        public Categoria Categoria { get; set; }
        public bool Promo { get; set; }
        public bool Attivo { get; set; }
        /// <summary>
        /// Null by default; the label shown for it is "N° Consegne Abbonamento".
        /// </summary>
        [Display(Name = "N° Consegne Abbonamento")]
        public int? NumeroConsegneAbbonamento { get; set; } = null;
    }
}
