using Quanovex.Dto;
using System;
using System.Runtime.Caching;
using System.Web.Http;

namespace QuanoVex.Api.Controllers
{
    /// <summary>
    /// Partner intake: a partner site hands in the customer's and deceased's data, and gets the
    /// link to the mourning catalogue that carries them.
    /// </summary>
    public class ExternalDataController : ApiController
    {
        public IHttpActionResult Post([FromBody] ExternalDataDto dto)
        {
            if (dto == null || !ModelState.IsValid)
                return BadRequest(ModelState);

            var externalKey = Guid.NewGuid().ToString("N");
            MemoryCache.Default.Add(externalKey, dto, DateTimeOffset.Now.AddHours(6));

            return Ok(new Uri(Request.RequestUri, "/Home/Prodotti?section=Lutto&externalKey=" + externalKey).ToString());
        }
    }
}
