/*
 * Carries one chosen product line between the views and the order code. It holds price, quantity,
 * options, recipient details, notes and an optional list of dated entries.
 */
using QuanoVex.Enums;
using System;
using System.Collections.Generic;
using System.Web;

namespace QuanoVex.Dto
{
    public class DettaglioDto
    {
        public Guid ProdottoId { get; set; }
        public decimal Prezzo { get; set; }
        /// <summary>
        /// String fields default to empty rather than null, so they can be read without null
        /// checks.
        /// </summary>
        public string Immagine { get; set; } = string.Empty;
        public string NomeProdotto { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 1, so a newly built line counts one item.
        /// </summary>
        public int Quantita { get; set; } = 1;
        public string Colore { get; set; } = string.Empty;
        /// <summary>
        /// Held as a plain int, while Prodotto.Categoria uses the Categoria enum.
        /// </summary>
        public int Categoria { get; set; }
        public bool Abbonamento { get; set; } = false;
        public Guid? AbbonamentoId { get; set; } = null;
        /// <summary>
        /// Starts as an empty list, so dates can be added straight away.
        /// </summary>
        public List<DateAbbonamentoDto> SelectedDates { get; set; } = new List<DateAbbonamentoDto>();
        public string SelectedWeekday { get; set; } = string.Empty;
        /// <summary>
        /// Null means no delivery count was given.
        /// </summary>
        public int? NumeroConsegneAbbonamento { get; set; } = null;

        public string Indirizzo { get; set; } = string.Empty;
        public string NomeDestinatario { get; set; } = string.Empty;
        public string CognomeDestinatario { get; set; } = string.Empty;
        public string NotaFiori { get; set; } = string.Empty;
        public string NotaConsegna { get; set; } = string.Empty;
        public string Messaggio { get; set; } = string.Empty;
        public string NomeDettaglioProdotto { get; set; } = string.Empty;
        public DateTime? DataNascita { get; set; }
        public DateTime? DataMorte { get; set; }
        public Guid? SelProduct { get; set; }
    }
}
