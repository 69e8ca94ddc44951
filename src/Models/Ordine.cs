using Quanovex.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace QuanoVex.Models
{
    /// <summary>
    /// Order header; totals and payment state live here, items in Dettaglio.
    /// </summary>
    public class Ordine
    {
        [Key]
        public Guid Id { get; set; }
        public int Quantita { get; set; }
        public decimal Totale { get; set; }
        public DateTime DataOrdine { get; set; }
        public bool Pagato { get; set; }
        public bool DaPartner {  get; set; }
        public string ReferralCode { get; set; }
        public bool Gestito { get; set; }
        /// <summary>
        /// Empty string by default, so an order can exist without a linked user.
        /// </summary>
        public string ApplicationUserId { get; set; } = string.Empty;

        /// <summary>
        /// Indica se l'ordine prevede un pagamento rateale.
        /// </summary>
        public bool PagamentoRateale { get; set; }

        /// <summary>
        /// Numero di rate in cui è suddiviso il pagamento.
        /// </summary>
        public int TotaleRate { get; set; } = 1;

        /// <summary>
        /// Indica la rata attualmente in corso.
        /// </summary>
        public int RataCorrente { get; set; } = 1;

        /// <summary>
        /// Indica se il pagamento rateale è stato completamente saldato.
        /// </summary>
        public bool CompletamentePagato { get; set; } = false;

        /// <summary>
        /// Null when payment does not go through a Stripe subscription.
        /// </summary>
        public string StripeSubscriptionId { get; set; }

        public virtual ApplicationUser ApplicationUser { get; set; }
        public virtual List<Dettaglio> Dettaglio { get; set; } = new List<Dettaglio>();
    }
}
