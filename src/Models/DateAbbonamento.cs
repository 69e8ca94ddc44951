/*
 * Stores one date that belongs to a Dettaglio, linked through DettaglioId and a virtual navigation
 * property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace QuanoVex.Models
{
	public class DateAbbonamento
	{
		[Key]
		public Guid Id { get; set; }

		public DateTime Data { get; set; }

		public Guid DettaglioId { get; set; }
		public virtual Dettaglio Dettaglio { get; set; }
	}
}
