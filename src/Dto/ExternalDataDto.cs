/*
 * Holds data sent in from outside the app: optional contact fields for a user, the deceased's
 * required names with optional dates, a delivery address, and a required referral code, redirect
 * URL and partner email, plus free-form Info. The Required attributes take effect only where
 * data-annotation validation is run on the object.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Quanovex.Dto
{
    public class ExternalDataDto
    {
        // Dati utente
        public string NomeUtente { get; set; }
        public string CognomeUtente { get; set; }
        public string TelefonoUtente { get; set; }
        public string IndirizzoUtente { get; set; }
        public string CittaUtente { get; set; }
        public string ProvinciaUtente { get; set; }
        public string CAPUtente { get; set; }
        public string CodiceFiscaleUtente { get; set; }
        public string EmailUtente { get; set; }

        // Dati defunto
        [Required]
        public string NomeDefunto { get; set; }
        [Required]
        public string CognomeDefunto { get; set; }
        /// <summary>
        /// Nullable, so a date that is left out stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? DataNascita { get; set; }
        public DateTime? DataMorte { get; set; }

        public string IndirizzoConsegna { get; set; }

        // Referral
        [Required]
        public string CodiceReferral { get; set; }

        // Gestione esterna
        [Required]

        public string RedirectUrl { get; set; }
        /// <summary>
        /// The Required above the blank line still applies to RedirectUrl.
        /// </summary>
        [Required]
        public string EmailAziendaPartner { get; set; }
        public string Info { get; set; }
    }
}
