/*
 * Adds the site's personal, billing and partner fields to the identity user, together with the
 * user's orders and referral code.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using QuanoVex.Models;
using System.Collections.Generic;

namespace Quanovex.Models
{
    /// <summary>
    /// Customer, agency or partner account, stored in AspNetUsers.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string RagioneSociale { get; set; }
        public string PartitaIVA { get; set; }
        public string SDI { get; set; }
        public string Città { get; set; }
        public string Indirizzo { get; set; }
        public string CAP { get; set; }
        public string Provincia { get; set; }
        public bool Azienda { get; set; }
        /// <summary>
        /// The partner delete action switches this flag and the referral's flag together, from 1/1
        /// to 0/0 and back.
        /// </summary>
        public bool IsAttivo { get; set; }
        /// <summary>
        /// Commission percentage of a partner: 10 when the tests create one, 12.5 after they edit
        /// it.
        /// </summary>
        public decimal? PercentualeReferral { get; set; }

        public virtual Referral Referral { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new user has no orders rather than a null list.
        /// </summary>
        public virtual List<Ordine> Ordine { get; set; } = new List<Ordine>();
    }
}
