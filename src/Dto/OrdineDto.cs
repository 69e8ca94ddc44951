/*
 * Groups an item count and a total with the product lines that make up one order.
 */
using System.Collections.Generic;
using System.Web;

namespace QuanoVex.Dto
{
    public class OrdineDto
    {
        public int Quantita { get; set; }
        public decimal Totale { get; set; }
        public List<DettaglioDto> SelectedProducts { get; set; } = new List<DettaglioDto>();
    }
}
