/*
 * Persists one order line. It holds the product and order keys, quantity, price, an optional
 * colour, subscription data, recipient and note fields, and its DateAbbonamento rows.
 */
using QuanoVex.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace QuanoVex.Models
{
    public class Dettaglio
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ProdottoId { get; set; }
        public Guid OrdineId { get; set; }
        public int Quantita { get; set; }
        public decimal Prezzo { get; set; }
        /// <summary>
        /// A nullable enum here, while DettaglioDto keeps the colour as a string, so callers must
        /// convert between them.
        /// </summary>
        public Colore? Colore { get; set; }
        /// <summary>
        /// Null by default; it is set only when a line refers to a subscription.
        /// </summary>
        public Guid? AbbonamentoId { get; set; } = null;
        public bool Abbonamento { get; set; } = false;

        public string Messaggio { get; set; } = string.Empty;
        public string NotaFiori { get; set; } = string.Empty;
        public string NotaConsegna { get; set; } = string.Empty;
        public string Indirizzo { get; set; } = string.Empty;
        public string NomeDestinatario { get; set; } = string.Empty;
        public string CognomeDestinatario { get; set; } = string.Empty;
        /// <summary>
        /// The weekday is stored as free text.
        /// </summary>
        public string Giorno { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty rather than null, so dates can be added to a new line without a check.
        /// </summary>
        public virtual List<DateAbbonamento> DateAbbonamento { get; set; } = new List<DateAbbonamento>();
        public DateTime? DataNascita { get; set; }
        public DateTime? DataMorte { get; set; }
        public virtual Prodotto Prodotto { get; set; }
        public virtual Ordine Ordine { get; set; }
    }
}
