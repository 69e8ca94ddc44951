/*
 * Pairs a product identifier with a single date as plain data.
 */
using System;
using System.Web;

namespace QuanoVex.Dto
{
	public class DateAbbonamentoDto
	{
		public Guid ProdottoId { get; set; }
		public DateTime Data { get; set; }
	}
}
