/*
 * Pairs two plain strings, RagioneSociale and CodiceReferral, without validation.
 */
using System.Web;

namespace Quanovex.Dto
{
    public class ReferralDto
    {
        public string RagioneSociale { get; set; }
        public string CodiceReferral { get; set; }
    }
}
