/*
 * Records one newsletter signup: a Guid key, signup date, and an Email that validation requires.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace QuanoVex.Models
{
    public class Newsletter
    {
        [Key]
        public Guid Id { get; set; }

        public DateTime DataIscrizione { get; set; }
        /// <summary>
        /// The empty default fails this check until an address is set.
        /// </summary>
        [Required(ErrorMessage = "Il campo Email è obbligatorio")]
        public string Email { get; set; } = string.Empty;
    }
}
