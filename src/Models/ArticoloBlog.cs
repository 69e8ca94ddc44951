/*
 * Describes one blog article: a Guid key, title, creation date, image, body text, and a
 * TipologiaArticolo shown under the label Categoria.
 */
using QuanoVex.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace QuanoVex.Models
{
    public class ArticoloBlog
    {
        [Key]
        public Guid Id { get; set; }
        public string Immagine { get; set; }

        /// <summary>
        /// AllowHtml lets MVC bind markup in the body instead of rejecting it through request
        /// validation.
        /// </summary>
        [AllowHtml]
        public string Testo { get; set; } = string.Empty;

        public DateTime DataCreazione { get; set; }
        public string Titolo { get; set; } = string.Empty;

        [Display(Name = "Categoria")]
        public TipologiaArticolo TipologiaArticolo { get; set; }
    }
}
