/*
 * Carries the form fields of a customer, agency or partner. Only Nome, Cognome and Email are
 * required, and Email must also have the form of an address; every other field may stay empty.
 */
using System.ComponentModel.DataAnnotations;

namespace QuanoVex.Dto
{
    /// <summary>
    /// Customer, agency and partner form data.
    /// </summary>
    public class ApplicationUserDto
    {
        [Required]
        public string Nome { get; set; }
        [Required]
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string RagioneSociale { get; set; }
        /// <summary>
        /// PartitaIva and Citta are spelt differently from ApplicationUser's PartitaIVA and Città,
        /// so values must be copied property by property.
        /// </summary>
        public string PartitaIva { get; set; }
        public string SDI { get; set; }
        [Required]
        [EmailAddress]
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Citta { get; set; }
        public string Indirizzo { get; set; }
        public string CAP { get; set; }
        public string Provincia { get; set; }
        public bool Azienda { get; set; }
        public bool Newsletter { get; set; }
        public string MessaggioBiglietto { get; set; }
        public decimal? PercentualeReferral { get; set; }
    }
}
